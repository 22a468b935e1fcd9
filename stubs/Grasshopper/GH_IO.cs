// Stand-in for Grasshopper's GH_IO serialization (GH_IO.Serialization): a chunk of named (and indexed) values
// that objects write to and read from.
namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetInt32(string itemName, int itemValue);
        void SetInt32(string itemName, int itemIndex, int itemValue);
        void SetGuid(string itemName, Guid itemValue);
        void SetGuid(string itemName, int itemIndex, Guid itemValue);
        void SetString(string itemName, string itemValue);
        void SetString(string itemName, int itemIndex, string itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetBoolean(string itemName, bool itemValue);
    }

    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool ItemExists(string itemName, int itemIndex);
        bool TryGetInt32(string itemName, ref int itemValue);
        bool TryGetInt32(string itemName, int itemIndex, ref int itemValue);
        bool TryGetGuid(string itemName, ref Guid itemValue);
        bool TryGetGuid(string itemName, int itemIndex, ref Guid itemValue);
        bool TryGetString(string itemName, ref string itemValue);
        bool TryGetString(string itemName, int itemIndex, ref string itemValue);
        bool TryGetDouble(string itemName, ref double itemValue);
        bool TryGetBoolean(string itemName, ref bool itemValue);
        int GetInt32(string itemName);
        Guid GetGuid(string itemName);
    }

    /// <summary>A chunk that is written and then read back.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        /// <summary>
        /// Values live only in this dictionary, keyed by name and index, with -1 for an item
        /// written without an index. Unlike GH_IO's chunk, this one holds no child chunks and has
        /// no XML or binary serialization.
        /// </summary>
        private readonly Dictionary<(string, int), object> _items = new Dictionary<(string, int), object>();
        public GH_LooseChunk(string name) { Name = name; }
        public string Name { get; }
        public int ItemCount => _items.Count;

        private void Set(string name, int index, object value) => _items[(name, index)] = value;
        private bool TryGet<T>(string name, int index, ref T value)
        {
            if (!_items.TryGetValue((name, index), out var v) || v is not T t) return false;
            value = t;
            return true;
        }

        public void SetInt32(string itemName, int itemValue) => Set(itemName, -1, itemValue);
        public void SetInt32(string itemName, int itemIndex, int itemValue) => Set(itemName, itemIndex, itemValue);
        public void SetGuid(string itemName, Guid itemValue) => Set(itemName, -1, itemValue);
        public void SetGuid(string itemName, int itemIndex, Guid itemValue) => Set(itemName, itemIndex, itemValue);
        public void SetString(string itemName, string itemValue) => Set(itemName, -1, itemValue);
        public void SetString(string itemName, int itemIndex, string itemValue) => Set(itemName, itemIndex, itemValue);
        public void SetDouble(string itemName, double itemValue) => Set(itemName, -1, itemValue);
        public void SetBoolean(string itemName, bool itemValue) => Set(itemName, -1, itemValue);

        public bool ItemExists(string itemName) => _items.ContainsKey((itemName, -1));
        public bool ItemExists(string itemName, int itemIndex) => _items.ContainsKey((itemName, itemIndex));
        public bool TryGetInt32(string itemName, ref int itemValue) => TryGet(itemName, -1, ref itemValue);
        public bool TryGetInt32(string itemName, int itemIndex, ref int itemValue) => TryGet(itemName, itemIndex, ref itemValue);
        public bool TryGetGuid(string itemName, ref Guid itemValue) => TryGet(itemName, -1, ref itemValue);
        public bool TryGetGuid(string itemName, int itemIndex, ref Guid itemValue) => TryGet(itemName, itemIndex, ref itemValue);
        public bool TryGetString(string itemName, ref string itemValue) => TryGet(itemName, -1, ref itemValue);
        public bool TryGetString(string itemName, int itemIndex, ref string itemValue) => TryGet(itemName, itemIndex, ref itemValue);
        public bool TryGetDouble(string itemName, ref double itemValue) => TryGet(itemName, -1, ref itemValue);
        public bool TryGetBoolean(string itemName, ref bool itemValue) => TryGet(itemName, -1, ref itemValue);
        public int GetInt32(string itemName) { int v = 0; return TryGetInt32(itemName, ref v) ? v : throw new KeyNotFoundException(itemName); }
        public Guid GetGuid(string itemName) { var v = Guid.Empty; return TryGetGuid(itemName, ref v) ? v : throw new KeyNotFoundException(itemName); }
    }
}
