/*
 * Stores an object in a Rhino binary archive as a single JSON string written with Newtonsoft.Json,
 * and reads it back as T. Reads must follow the same order as the writes, since each value takes
 * up exactly one archive string.
 */
using Newtonsoft.Json;
using Rhino.FileIO;

namespace syrarix.Data
{
    public static class BinaryArchiveExtensions
    {
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Unlike the write settings, these leave TypeNameHandling off, so T rather than embedded
        /// type names picks the type that is built.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonReadSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            Formatting = Formatting.None
        };

        public static void WriteJson<T>(this BinaryArchiveWriter writer, T obj)
        {
            string json = JsonConvert.SerializeObject(obj, _jsonSettings);
            writer.WriteString(json);
        }

        public static T ReadJson<T>(this BinaryArchiveReader reader)
        {
            string json = reader.ReadString();
            return JsonConvert.DeserializeObject<T>(json, _jsonReadSettings);
        }
    }
}
