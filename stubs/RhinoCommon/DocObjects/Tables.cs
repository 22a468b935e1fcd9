// Stand-in for Rhino's document tables (RhinoCommon Rhino.DocObjects, Rhino.DocObjects.Tables): layers,
// materials, document strings, groups, lights, hatch patterns, block definitions and named views, in memory.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class Layer
    {
        internal RhinoDoc Doc;
        private readonly HashSet<Guid> _hiddenInViewports = new HashSet<Guid>();
        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        public int RenderMaterialIndex { get; set; } = -1;
        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Doc?.Layers.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + Tables.LayerTable.PathSeparator + Name;
            }
        }
        public bool PerViewportIsVisible(Guid viewportId) => IsVisible && !_hiddenInViewports.Contains(viewportId);
        public void SetPerViewportVisible(Guid viewportId, bool visible) { if (visible) _hiddenInViewports.Remove(viewportId); else _hiddenInViewports.Add(viewportId); }
        public bool CommitChanges() => Doc != null && Doc.Layers.Modify(this, Index, true);
        internal Layer Copy() => (Layer)MemberwiseClone();
    }

    public enum TextureType { None = 0, Bitmap = 1, Bump = 2, Transparency = 3, Emap = 86, PBR_BaseColor = 1 }
    public enum TextureFilter { Nearest = 0, Linear = 1 }
    public class Texture
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string FileName { get; set; }
        public TextureType TextureType { get; set; } = TextureType.Bitmap;
        public TextureFilter MagFilter { get; set; } = TextureFilter.Linear;
        public TextureFilter MinFilter { get; set; } = TextureFilter.Linear;
        public bool Enabled { get; set; } = true;
    }

    public class Material
    {
        private readonly Dictionary<TextureType, Texture> _textures = new Dictionary<TextureType, Texture>();
        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        public Guid Id { get; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public Color AmbientColor { get; set; } = Color.Black;
        public Color EmissionColor { get; set; } = Color.Black;
        public Color SpecularColor { get; set; } = Color.White;
        public Color ReflectionColor { get; set; } = Color.White;
        public Color TransparentColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Reflectivity { get; set; }
        public double Shine { get; set; }
        public bool DisableLighting { get; set; }
        public bool SetTexture(Texture texture, TextureType which) { if (texture == null) return false; texture.TextureType = which; _textures[which] = texture; return true; }
        public bool SetBitmapTexture(string filename) => SetTexture(new Texture { FileName = filename }, TextureType.Bitmap);
        public bool SetBitmapTexture(Texture texture) => SetTexture(texture, TextureType.Bitmap);
        public bool SetTransparencyTexture(string filename) => SetTexture(new Texture { FileName = filename }, TextureType.Transparency);
        public Texture GetTexture(TextureType which) => _textures.TryGetValue(which, out var t) ? t : null;
        public Texture GetBitmapTexture() => GetTexture(TextureType.Bitmap);
        public Texture[] GetTextures() => _textures.Values.ToArray();
        /// <summary>
        /// Returns true without writing anything to the document's material table, unlike Rhino,
        /// which commits the changed settings to the table.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class Group
    {
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class HatchPattern
    {
        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        public static class Defaults
        {
            public static HatchPattern Solid => new HatchPattern { Name = "Solid" };
        }
    }

    /// <summary>A font named by its face name.</summary>
    public class Font
    {
        public Font(string familyName) { FaceName = familyName; FamilyName = familyName; PostScriptName = familyName; }
        private Font(string familyName, string postScriptName) : this(familyName) { PostScriptName = postScriptName; }
        public string PostScriptName { get; }
        public bool IsInstalled { get; private set; }
        /// <summary>
        /// Fixed false in this stub.
        /// </summary>
        public bool IsSimulated => false;
        public string FaceName { get; }
        public string FamilyName { get; }
        public string QuartetName => FamilyName;
        public string RichTextFontName => FamilyName;
        public bool Bold { get; set; }
        /// <summary>The system's font families.</summary>
        public static Font[] InstalledFonts() => InstalledFonts(null);
        /// <summary>
        /// This stub finds fonts by scanning font folders for files whose extension ends in "tf".
        /// It takes the family as the file name up to the first '-', so "Arial-Bold" gives family
        /// "Arial". Rhino asks the operating system's font list instead.
        /// </summary>
        public static Font[] InstalledFonts(string familyName)
        {
            var names = new List<string>();
            foreach (var dir in new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) })
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    names.AddRange(Directory.EnumerateFiles(dir, "*.*tf", SearchOption.AllDirectories).Select(Path.GetFileNameWithoutExtension));
            return names.Distinct().Select(n => new Font(n.Split('-')[0], n) { IsInstalled = true })
                .Where(f => familyName == null || f.FamilyName == familyName).ToArray();
        }
        public bool Italic { get; set; }
    }

    /// <summary>A named view: a name and the camera it restores.</summary>
    public class ViewInfo
    {
        public string Name { get; set; } = "";
        public ViewportInfo Viewport { get; set; } = new ViewportInfo();
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        public const string PathSeparator = "::";
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();
        private int _current;
        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        public int CurrentLayerIndex => _current;
        public Layer CurrentLayer => this[_current];
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (this[layerIndex] == null || _layers[layerIndex].IsDeleted) return false;
            _current = layerIndex;
            _doc.RaiseLayer(LayerTableEventType.Current, layerIndex, null, _layers[layerIndex]);
            return true;
        }

        /// <summary>Adds a copy of the layer; -1 if a sibling already has its name.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var copy = layer.Copy();
            copy.Doc = _doc;
            copy.Index = _layers.Count;
            if (copy.Id == Guid.Empty || FindId(copy.Id) != null) copy.Id = Guid.NewGuid();
            _layers.Add(copy);
            layer.Index = copy.Index;
            _doc.RaiseLayer(LayerTableEventType.Added, copy.Index, null, copy);
            return copy.Index;
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var old = this[layerIndex];
            if (old == null || newSettings == null) return false;
            var copy = newSettings.Copy();
            copy.Doc = _doc; copy.Index = layerIndex; copy.Id = old.Id;
            _layers[layerIndex] = copy;
            _doc.RaiseLayer(LayerTableEventType.Modified, layerIndex, old, copy);
            return true;
        }
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || layerIndex == _current || l.IsDeleted) return false;
            var old = l.Copy();
            l.IsDeleted = true;
            foreach (var o in _doc.Objects.FindByLayer(l)) _doc.Objects.Delete(o.Id, true);
            _doc.RaiseLayer(LayerTableEventType.Deleted, layerIndex, old, l);
            return true;
        }

        public Layer FindId(Guid layerId) => _layers.FirstOrDefault(l => l.Id == layerId && !l.IsDeleted);
        public Layer FindIndex(int index) => this[index];
        public Layer FindName(string layerName) => _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
            => _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable : IEnumerable<Material>
    {
        private readonly List<Material> _materials = new List<Material>();
        internal MaterialTable(RhinoDoc doc) { }
        public int Count => _materials.Count;
        public Material this[int index] => index >= 0 && index < _materials.Count ? _materials[index] : null;
        public int Add() => Add(new Material());
        /// <summary>
        /// This stub stores the passed instance itself and overwrites that instance's Index. Modify
        /// does the same. In Rhino, the table keeps its own entry, separate from the argument.
        /// </summary>
        public int Add(Material material) { material.Index = _materials.Count; _materials.Add(material); return material.Index; }
        public int Find(string materialName, bool ignoreDeletedMaterials)
            => _materials.FirstOrDefault(m => (!ignoreDeletedMaterials || !m.IsDeleted) && string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;
        public bool Modify(Material newSettings, int materialIndex, bool quiet)
        {
            if (this[materialIndex] == null) return false;
            newSettings.Index = materialIndex; _materials[materialIndex] = newSettings; return true;
        }
        public IEnumerator<Material> GetEnumerator() => _materials.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's key/value strings, by section and entry.</summary>
    public class StringTable
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        internal StringTable(RhinoDoc doc) { }
        private static string Key(string section, string entry) => section + "\\" + entry;
        public int Count => _values.Count;
        public string SetString(string key, string value) => SetString(null, key, value);
        public string SetString(string section, string entry, string value)
        {
            string k = section == null ? entry : Key(section, entry);
            _values.TryGetValue(k, out var previous);
            if (value == null) _values.Remove(k); else _values[k] = value;
            return previous;
        }
        public string GetValue(string key) => _values.TryGetValue(key, out var v) ? v : null;
        public string GetValue(string section, string entry) => GetValue(Key(section, entry));
        public void Delete(string key) => _values.Remove(key);
        public void Delete(string section, string entry) => _values.Remove(Key(section, entry));
        internal IEnumerable<KeyValuePair<string, string>> All => _values;
    }

    public class GroupTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<Group> _groups = new List<Group>();
        private readonly Dictionary<int, HashSet<Guid>> _members = new Dictionary<int, HashSet<Guid>>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _groups.Count;
        public int Add() => Add((string)null);
        public int Add(string groupName)
        {
            if (groupName != null && FindName(groupName) != null) return -1;
            var g = new Group { Name = groupName ?? "Group" + (_groups.Count + 1).ToString("00"), Index = _groups.Count };
            _groups.Add(g);
            _members[g.Index] = new HashSet<Guid>();
            return g.Index;
        }
        public int Add(IEnumerable<Guid> objectIds) => Add(null, objectIds);
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            int i = Add(groupName);
            if (i >= 0) foreach (var id in objectIds) _members[i].Add(id);
            return i;
        }
        public Group FindName(string groupName) => _groups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
        public RhinoObject[] GroupMembers(int groupIndex)
            => _members.TryGetValue(groupIndex, out var ids) ? ids.Select(_doc.Objects.FindId).Where(o => o != null).ToArray() : Array.Empty<RhinoObject>();
    }

    public class LightTable
    {
        internal LightTable(RhinoDoc doc) { }
        public Render.Sun Sun { get; } = new Render.Sun();
        /// <summary>
        /// Fixed at zero, because this stub holds no lights. Rhino counts the document's lights.
        /// </summary>
        public int Count => 0;
    }

    public class HatchPatternTable
    {
        private readonly List<HatchPattern> _patterns = new List<HatchPattern>();
        internal HatchPatternTable(RhinoDoc doc) { Add(HatchPattern.Defaults.Solid); }
        public int Count => _patterns.Count;
        public HatchPattern this[int index] => index >= 0 && index < _patterns.Count ? _patterns[index] : null;
        public int Add(HatchPattern pattern)
        {
            if (pattern == null || FindName(pattern.Name) != null) return -1;
            pattern.Index = _patterns.Count; _patterns.Add(pattern); return pattern.Index;
        }
        public HatchPattern FindName(string name) => _patterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Find(string name, bool ignoreDeleted) => FindName(name)?.Index ?? -1;
    }

    public class InstanceDefinitionTable
    {
        internal InstanceDefinitionTable(RhinoDoc doc) { }
        /// <summary>
        /// Fixed at zero, because this stub stores no block definitions.
        /// </summary>
        public int Count => 0;
    }

    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        private readonly RhinoDoc _doc;
        private readonly List<ViewInfo> _views = new List<ViewInfo>();
        internal NamedViewTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _views.Count;
        public ViewInfo this[int index] => index >= 0 && index < _views.Count ? _views[index] : null;
        public int FindByName(string name) => _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>Saves the camera of a viewport of the document under a name.</summary>
        public int Add(string name, Guid viewportId)
        {
            var vp = _doc.Views.GetViewList(true, false).Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == viewportId) ?? _doc.Views.ActiveView?.ActiveViewport;
            if (vp == null) return -1;
            return Add(new ViewInfo { Name = name, Viewport = new ViewportInfo(vp) });
        }
        public int Add(ViewInfo view)
        {
            int i = FindByName(view.Name);
            if (i >= 0) { _views[i] = view; return i; }
            _views.Add(view); return _views.Count - 1;
        }
        public bool Delete(int index) { if (this[index] == null) return false; _views.RemoveAt(index); return true; }
        public bool Restore(int index, Display.RhinoViewport viewport)
        {
            var v = this[index];
            if (v == null || viewport == null) return false;
            viewport.SetCamera(v.Viewport);
            return true;
        }
        public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
