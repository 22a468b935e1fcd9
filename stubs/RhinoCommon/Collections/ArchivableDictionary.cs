// Stand-in for Rhino's ArchivableDictionary (RhinoCommon Rhino.Collections): a string-keyed dictionary of
// simple values, written to and read from archives.
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>(StringComparer.Ordinal);
        public ArchivableDictionary() { }
        public int Count => _items.Count;
        public string[] Keys => _items.Keys.ToArray();
        public object[] Values => _items.Values.ToArray();
        public object this[string key] { get => _items[key]; set => _items[key] = value; }
        public bool ContainsKey(string key) => _items.ContainsKey(key);
        public bool Remove(string key) => _items.Remove(key);
        public void Clear() => _items.Clear();
        public bool ReplaceContentsWith(ArchivableDictionary source)
        {
            if (source == null) return false;
            _items.Clear();
            foreach (var kv in source.Clone()) _items[kv.Key] = kv.Value;
            return true;
        }

        public bool Set(string key, string value) => SetValue(key, value);
        public bool Set(string key, bool value) => SetValue(key, value);
        public bool Set(string key, int value) => SetValue(key, value);
        public bool Set(string key, double value) => SetValue(key, value);
        public bool Set(string key, float value) => SetValue(key, value);
        public bool Set(string key, Guid value) => SetValue(key, value);
        public bool Set(string key, Point3d value) => SetValue(key, value);
        public bool Set(string key, Vector3d value) => SetValue(key, value);
        public bool Set(string key, ArchivableDictionary value) => SetValue(key, value);
        public bool Set(string key, IEnumerable<Guid> value) => SetValue(key, value.ToArray());
        public bool Set(string key, IEnumerable<double> value) => SetValue(key, value.ToArray());
        public bool Set(string key, IEnumerable<int> value) => SetValue(key, value.ToArray());
        public bool Set(string key, IEnumerable<string> value) => SetValue(key, value.ToArray());
        public bool Set(string key, BoundingBox value) => SetValue(key, value);
        private bool SetValue(string key, object value) { if (key == null) return false; _items[key] = value; return true; }

        private T Get<T>(string key) => _items.TryGetValue(key, out var v) && v is T t ? t : throw new KeyNotFoundException(key);
        public string GetString(string key) => Get<string>(key);
        public string GetString(string key, string defaultValue) => TryGetString(key, out var v) ? v : defaultValue;
        public bool GetBool(string key) => Get<bool>(key);
        public bool GetBool(string key, bool defaultValue) => TryGetBool(key, out var v) ? v : defaultValue;
        public int GetInteger(string key) => Get<int>(key);
        public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out var v) ? v : defaultValue;
        public double GetDouble(string key) => Get<double>(key);
        public double GetDouble(string key, double defaultValue) => TryGetDouble(key, out var v) ? v : defaultValue;
        public Guid GetGuid(string key) => Get<Guid>(key);
        public ArchivableDictionary GetDictionary(string key) => Get<ArchivableDictionary>(key);

        private bool TryGet<T>(string key, out T value)
        {
            if (key != null && _items.TryGetValue(key, out var v) && v is T t) { value = t; return true; }
            value = default; return false;
        }
        public bool TryGetString(string key, out string value) => TryGet(key, out value);
        public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
        public bool TryGetInteger(string key, out int value) => TryGet(key, out value);
        public bool TryGetDouble(string key, out double value)
        {
            if (TryGet(key, out value)) return true;
            if (TryGet(key, out int i)) { value = i; return true; }
            if (TryGet(key, out float f)) { value = f; return true; }
            return false;
        }
        public bool TryGetGuid(string key, out Guid value) => TryGet(key, out value);
        public bool TryGetPoint3d(string key, out Point3d value) => TryGet(key, out value);
        public bool TryGetVector3d(string key, out Vector3d value) => TryGet(key, out value);
        public bool TryGetDictionary(string key, out ArchivableDictionary value) => TryGet(key, out value);
        public bool TryGetValue(string key, out object value) => _items.TryGetValue(key, out value);

        public ArchivableDictionary Clone()
        {
            var d = new ArchivableDictionary();
            foreach (var kv in _items) d._items[kv.Key] = kv.Value is ArchivableDictionary sub ? sub.Clone() : kv.Value is Array a ? a.Clone() : kv.Value;
            return d;
        }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
