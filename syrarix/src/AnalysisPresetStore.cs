using System;
using System.Collections.Generic;
using System.IO;
using syrarix.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace syrarix
{
    /// <summary>
    /// Named analysis presets on disk: one JSON object of binding values per preset, in a folder
    /// per scope under the local application data folder.
    /// </summary>
    internal static class AnalysisPresetStore
    {
        internal static string RootDirectory { get; set; } = Path.Combine(Constants.LocalAppDataPath, "Presets");

        internal static JsonSerializer CreateSerializer() => JsonSerializer.Create(new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        });

        internal static IReadOnlyList<string> GetPresetNames(string scope)
        {
            string directory = ScopeDirectory(scope);
            if (!Directory.Exists(directory))
                return Array.Empty<string>();
            return Directory.GetFiles(directory, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Writes the values under the name with characters a file name cannot hold replaced, and
        /// returns that name. A preset of the same name is overwritten.
        /// </summary>
        internal static string Save(string scope, string name, IEnumerable<KeyValuePair<string, object>> values)
        {
            string fileName = string.Concat(name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            if (fileName.Length == 0)
                throw new ArgumentException("A preset needs a name.", nameof(name));
            var serializer = CreateSerializer();
            var bindings = new JObject();
            foreach (var pair in values)
                bindings[pair.Key] = JToken.FromObject(pair.Value, serializer);
            Directory.CreateDirectory(ScopeDirectory(scope));
            File.WriteAllText(PresetPath(scope, fileName), bindings.ToString(Formatting.Indented));
            return fileName;
        }

        internal static JObject LoadBindings(string scope, string presetName)
        {
            string path = PresetPath(scope, presetName);
            if (!File.Exists(path))
                throw new FileNotFoundException($"No {scope} preset named '{presetName}'.", path);
            return JObject.Parse(File.ReadAllText(path));
        }

        private static string ScopeDirectory(string scope) => Path.Combine(RootDirectory, scope);

        private static string PresetPath(string scope, string name) => Path.Combine(ScopeDirectory(scope), name + ".json");
    }
}
