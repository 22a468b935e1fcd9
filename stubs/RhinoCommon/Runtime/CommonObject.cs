// Stand-in for Rhino's CommonObject base and its JSON round trip (RhinoCommon Rhino.Runtime).
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        private DocObjects.Custom.UserDataList _userData;
        private Collections.ArchivableDictionary _userDictionary;
        public DocObjects.Custom.UserDataList UserData => _userData ??= new DocObjects.Custom.UserDataList();
        public Collections.ArchivableDictionary UserDictionary => _userDictionary ??= new Collections.ArchivableDictionary();
        public bool HasUserData => (_userData?.Count ?? 0) > 0 || (_userDictionary?.Count ?? 0) > 0;
        internal void CopyUserDataFrom(CommonObject from)
        {
            _userDictionary = from._userDictionary?.Clone();
            if (from._userData != null) { _userData = new DocObjects.Custom.UserDataList(); foreach (var u in from._userData) _userData.Add(u); }
        }
        public virtual bool IsValid => true;
        public bool IsDisposed { get; private set; }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { IsDisposed = true; }

        public string ToJSON(FileIO.SerializationOptions options) => new JsonObject
        {
            ["type"] = GetType().Name,
            ["data"] = ToJsonNode(),
        }.ToJsonString();

        public static CommonObject FromJSON(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var node = JsonNode.Parse(json);
                string type = (string)node?["type"];
                var data = node?["data"];
                // Only Mesh and ViewportInfo are rebuilt here, and any other type name gives null;
                // Rhino's FromJSON restores any CommonObject written by ToJSON.
                CommonObject o = type switch
                {
                    nameof(Mesh) => new Mesh(),
                    nameof(DocObjects.ViewportInfo) => new DocObjects.ViewportInfo(),
                    _ => null,
                };
                if (o == null || data == null) return null;
                o.FromJsonNode(data);
                return o;
            }
            catch (JsonException) { return null; }
        }

        internal virtual JsonNode ToJsonNode() => new JsonObject();
        internal virtual void FromJsonNode(JsonNode node) { }

        internal static JsonArray JsonArrayOf(IEnumerable<double> values) => new JsonArray(values.Select(v => (JsonNode)v).ToArray());
        internal static double[] Doubles(JsonNode n) => n?.AsArray().Select(v => (double)v).ToArray() ?? System.Array.Empty<double>();
    }

    /// <summary>Raised when a document that has been closed is used.</summary>
    public class DocumentCollectedException : Exception
    {
        public DocumentCollectedException() : base("The document has been closed.") { }
    }
}
