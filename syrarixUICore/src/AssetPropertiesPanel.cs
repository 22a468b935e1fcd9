/*
 * Shows and edits the selected asset preset held in AssetPresetCache: materials and trees get
 * slider, swatch and drop-down rows, and a gradient gets a read-only preview. ShowAsset looks up
 * the preset and calls EnsureFields, which rebuilds the rows only when the layout kind changes.
 * ApplyMaterial or ApplyTree then pushes the preset's values into the row bindings while
 * _suppressWrite is set, so the change handlers ignore those updates. A user edit raises
 * PropertyChanged on a binding, and its handler finds the preset again by SelectedName, changes it
 * and raises MaterialPropertiesChanged. _rows records every control added to the field stack,
 * together with any binding and handler, so DisposeRows can unsubscribe and dispose them.
 * AssetPropertyHelp builds each row's tooltip from the row's caption text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using syrarix.Data;
using SkiaSharp;

namespace syrarix.UI.Core;

public static partial class AssetPresetCache
{
}

/// <summary>
/// The catalog-derived display state of a material preset.
/// </summary>
public sealed class MaterialPropertiesSnapshot
{
    /// <summary>The display name of a custom material; null otherwise.</summary>
    public string CustomName { get; set; }

    /// <summary>
    /// Capture assigns each of these from the preset, so a captured snapshot carries a value in
    /// every one; only CustomName can be left null.
    /// </summary>
    public double? Albedo { get; set; }
    /// <summary>
    /// The packed ARGB integer from Color.ToArgb, with alpha in the top byte.
    /// </summary>
    public int? ColorArgb { get; set; }
    public double? RunoffCoefficient { get; set; }
    public double? Reflectivity { get; set; }
    public double? Opacity { get; set; }
    public double? VisibleTransmittance { get; set; }
    public DaylightOpticalModel? DaylightModel { get; set; }
    public double? EvaporativeFraction { get; set; }

    /// <summary>
    /// The doubles, int and enum are value types, so later edits to the preset do not change a
    /// snapshot already captured.
    /// </summary>
    internal static MaterialPropertiesSnapshot Capture(MaterialPreset preset) => new()
    {
        CustomName = preset.IsCustom ? preset.DisplayName : null,
        Albedo = preset.Albedo,
        ColorArgb = preset.Color.ToArgb(),
        RunoffCoefficient = preset.RunoffCoefficient,
        Reflectivity = preset.Reflectivity,
        Opacity = preset.Opacity,
        VisibleTransmittance = preset.VisibleTransmittance,
        DaylightModel = preset.DaylightModel,
        EvaporativeFraction = preset.EvaporativeFraction
    };
}

/// <summary>
/// The asset properties panel. Materials and trees show their values as editable
/// fields; a gradient has nothing scalar to edit and shows its preview.
/// The panel scrolls vertically inside its slot.
/// </summary>
internal sealed class AssetPropertiesPanel : StackPanel
{
    /// <summary>
    /// The sliders, the colour swatch, the optical-model drop-down and the automatic-reflectance
    /// caption all use this height, so every value control lines up.
    /// </summary>
    private const float FieldHeight = 22f;
    private const float ContentSpacing = 2f;
    /// <summary>
    /// Used for the panel's spacing, its side and bottom padding, and the spacer AddSection inserts
    /// between sections.
    /// </summary>
    private const float SectionSpacing = 10f;
    private const float HeaderSpacing = 5f;
    private readonly Label _title;
    private readonly Label _empty;
    private readonly StackPanel _fields;
    /// <summary>
    /// Every ratio slider shares this display unit, so a stored 0–1 ratio is shown as a percentage;
    /// Opacity 0.65, for example, is shown as 65%.
    /// </summary>
    private readonly UnitBinding _percentUnit = new() { Unit = Unit.Percent };
    /// <summary>
    /// Kept in the order the controls were added to _fields. SetNumeric and the test hooks return
    /// the first row whose binding name matches, and DisposeRows walks this list to tear the rows
    /// down.
    /// </summary>
    private readonly List<PropertyRow> _rows = new();
    /// <summary>
    /// The colour binding and swatch exist only while a material layout is built; DisposeRows sets
    /// both back to null.
    /// </summary>
    private ColorBinding _colorBinding;
    private SolidColor _colorSwatch;
    /// <summary>
    /// Kept here so that a swatch created after the setter runs still receives the callback.
    /// </summary>
    private Action<ColorBinding> _requestEditColor;

    public AssetPropertiesPanel()
    {
        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        IsScrollable = true;
        AutoHideScrollbar = false;
        BackgroundColor = StyleManager.GetColor(ColorKey.DialogBackground);
        CornerRadius = 6f;
        Spacing = SectionSpacing;
        Padding = new Padding(SectionSpacing, 8f, SectionSpacing, SectionSpacing);

        _title = new Label("Properties") { Font = LabelFont.Header2, IsEditable = false, HorizontalAlignment = HorizontalAlignment.Stretch };
        _empty = new Label("Select an asset")
        {
            Font = LabelFont.Default,
            IsEditable = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            OverrideTextColor = StyleManager.GetColor(ColorKey.Text).WithAlpha(160)
        };
        _fields = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = ContentSpacing
        };

        AddChild(_title);
        AddChild(_empty);
        AddChild(_fields);
        // Starts the panel in its empty state: title "Properties", placeholder shown, field stack
        // hidden.
        Clear();
    }

    /// <summary>
    /// For materials and trees this is the name used to look up the preset, and every edit handler
    /// looks the preset up again through it; for a gradient it holds the entry Id.
    /// </summary>
    public string SelectedName { get; private set; }
    public AssetKind? SelectedKind { get; private set; }

    /// <summary>Opens the parent panel's colour editor.</summary>
    public Action<ColorBinding> RequestEditColor
    {
        get => _requestEditColor;
        // The swatch takes a copy of the callback when it is built, so a new value is also pushed
        // into the existing swatch; otherwise it would keep the old callback.
        set
        {
            _requestEditColor = value;
            if (_colorSwatch != null)
            {
                _colorSwatch.OnRequestEdit = value;
            }
        }
    }

    /// <summary>
    /// Raised after a field edit changes a material, carrying its name.
    /// </summary>
    public System.Action<string> MaterialPropertiesChanged {
        // Being an assignable delegate rather than an event, setting it replaces any earlier
        // handler. Slider edits raise it only in a material layout; the colour and optical-model
        // handlers pass the material's Name.
        get;
        set;
    }

    /// <summary>Raised after a colour edit invalidates a thumbnail, carrying the name.</summary>
    public event Action<string> ThumbnailChanged;

    /// <summary>Test hook: sets a named numeric field through its binding — the path a drag takes.</summary>
    internal bool TrySetPropertyForTests(string label, double value)
    {
        // Setting CurrentValue raises PropertyChanged, so the row's handler runs and writes to the
        // preset exactly as a drag does. Returns false when no built row has that caption, for
        // example after a gradient is shown.
        foreach (var row in _rows)
        {
            if (row.Binding != null && string.Equals(row.Binding.Name, label, System.StringComparison.Ordinal))
            {
                row.Binding.CurrentValue = value;
                return true;
            }
        }

        return false;
    }

    /// <summary>Test hook: reads a named numeric field back through the same binding the slider uses.</summary>
    internal bool TryGetPropertyForTests(string label, out double value)
    {
        // Returns the first row whose binding has this name, the same lookup SetNumeric uses.
        foreach (var row in _rows)
        {
            if (row.Binding != null && string.Equals(row.Binding.Name, label, System.StringComparison.Ordinal))
            {
                value = row.Binding.CurrentValue;
                return true;
            }
        }

        // A miss reports 0, which cannot be told apart from a real zero without the return value.
        value = 0;
        return false;
    }

    /// <summary>
    /// Test hook: the visible layout, one entry per row — a row caption, or a
    /// # section header.
    /// </summary>
    internal IEnumerable<string> LayoutForTests =>
        _fields.Children.Where(child => child.Visible).Select(child => child switch
        {
            AssetPropertyRow field => field.Caption.Text,
            Label header => "# " + header.Text,
            _ => null
        }).OfType<string>();

    /// <summary>
    /// Two rows are captioned "Reflectance": the slider and a read-only caption.
    /// ShowAutomaticReflectance makes exactly one of them visible.
    /// </summary>
    private Control _reflectanceRow;
    private Control _automaticReflectanceRow;
    private Label _automaticReflectance;

    /// <summary>
    /// Null whenever the read-only row is hidden or not built, so a test can tell the slider case
    /// from the automatic case.
    /// </summary>
    internal string AutomaticReflectanceForTests =>
        _automaticReflectanceRow is { Visible: true } ? _automaticReflectance?.Text : null;

    /// <summary>Test hook: drives the colour binding the swatch row edits through.</summary>
    internal bool TrySetColorForTests(System.Drawing.Color color)
    {
        // The binding is null unless a material layout is built, which rules out trees, gradients
        // and the state before the first material.
        if (_colorBinding == null)
        {
            return false;
        }

        // Goes through the same PropertyChanged handler as an edit made in the swatch.
        _colorBinding.Color = color;
        return true;
    }

    /// <summary>
    /// Any kind other than Material is looked up as a tree.
    /// </summary>
    public void ShowAsset(string name, AssetKind kind)
    {
        if (kind == AssetKind.Material)
        {
            var preset = AssetPresetCache.FindMaterial(name);
            // An unknown name clears the panel so the previous asset's values are not left on
            // screen.
            if (preset == null) { Clear(); return; }
            SelectedName = name; SelectedKind = kind;
            // A custom material also gets an editable optical model.
            EnsureFields(kind, preset.IsCustom);
            // Fills the rows with the preset's values once the layout matches this asset's kind.
            ApplyMaterial(preset);
        }
        else
        {
            var preset = AssetPresetCache.FindTree(name);
            if (preset == null) { Clear(); return; }
            SelectedName = name; SelectedKind = kind;
            EnsureFields(kind);
            ApplyTree(preset);
        }

        // Materials are titled with their DisplayName, which needs a second lookup; trees are
        // titled with the lookup name itself.
        _title.Text = kind == AssetKind.Material ? AssetPresetCache.FindMaterial(name).DisplayName : name;
        _empty.Visible = false;
        _fields.Visible = true;
        // Each newly shown asset starts scrolled to the top.
        VerticalScrollOffset = 0;
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>Gradients expose no panel properties; show the preview and identity only.</summary>
    public void ShowGradient(AssetCatalogEntry entry)
    {
        // The rows are always discarded here. Setting _builtKind to Gradient makes the next
        // ShowAsset call fail EnsureFields' reuse check and rebuild its fields.
        DisposeRows();
        SelectedName = entry.Id;
        SelectedKind = AssetKind.Gradient;
        _builtKind = AssetKind.Gradient;
        _title.Text = entry.Name;
        var gradient = entry.Gradient;
        var preview = new GradientAssetPreview(gradient) { FixedHeight = 90, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Produces text such as "Parks · 5 stops · Smooth" from the subcategory, the stop count
        // and the stepped flag.
        var meta = new Label($"{entry.Subcategory} · {gradient.Stops.Count} stops · {(gradient.Stepped ? "Stepped" : "Smooth")}")
        {
            IsEditable = false,
            Font = LabelFont.Small
        };
        foreach (Control child in new Control[] { preview, meta })
        {
            _fields.AddChild(child);
            // Recorded without bindings only so that DisposeRows removes and disposes them.
            _rows.Add(new PropertyRow(child, null, null, null, null));
        }
        _empty.Visible = false;
        _fields.Visible = true;
        VerticalScrollOffset = 0;
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Hides the rows but does not dispose them, and leaves _builtKind unchanged, so showing
    /// another asset of the same kind reuses the built rows.
    /// </summary>
    public void Clear()
    {
        SelectedName = null;
        SelectedKind = null;
        _title.Text = "Properties";
        _empty.Visible = true;
        _fields.Visible = false;
        VerticalScrollOffset = 0;
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// Describes the layout that is currently built, so EnsureFields can tell whether the rows must
    /// be rebuilt.
    /// </summary>
    private AssetKind? _builtKind;
    private bool _builtCustomMaterial;
    /// <summary>
    /// True while ApplyMaterial or ApplyTree pushes preset values into the bindings. Every handler
    /// returns early while it is set, so loading a preset never writes back to it or raises change
    /// events.
    /// </summary>
    private bool _suppressWrite;
    /// <summary>
    /// Set only in a custom-material layout; null otherwise.
    /// </summary>
    private TextDropDown _opticalModel;

    private void EnsureFields(AssetKind kind, bool customMaterial = false)
    {
        // Reuses the rows only when both the kind and the custom flag match. Moving from a custom
        // material to a built-in one therefore rebuilds the layout without the optical-model row.
        if (_builtKind == kind && _builtCustomMaterial == customMaterial && _rows.Count > 0)
        {
            return;
        }

        DisposeRows();
        _builtKind = kind;
        _builtCustomMaterial = customMaterial;

        if (kind == AssetKind.Material)
        {
            AddSection(Data.Strings.Daylight_Label);
            if (customMaterial)
            {
                AddOpticalModelRow();
            }

            // For a diffuse transmitter, transmission is capped at 1 − reflectance. With
            // transmission 0.6, setting reflectance 0.5 lowers transmission to min(0.6, 0.5) =
            // 0.5. ApplyMaterial then refreshes every row, including the capped transmission.
            AddRatioRow("Reflectance", 0, value =>
            {
                var material = AssetPresetCache.FindMaterial(SelectedName ?? string.Empty);
                if (material == null) return;
                material.Reflectivity = value;
                if (material.DaylightModel == DaylightOpticalModel.DiffuseTransmitter)
                {
                    material.VisibleTransmittance = System.Math.Min(material.VisibleTransmittance, 1 - value);
                }

                ApplyMaterial(material);
            });
            // _rows[^1] is the slider row just added; it is kept so that it can be swapped for the
            // automatic row.
            _reflectanceRow = _rows[^1].Root;
            AddAutomaticReflectanceRow();
            // The mirror rule: with reflectance 0.7, setting transmission to 0.4 lowers
            // reflectance to 0.3. The refresh also updates the automatic reflectance text, which
            // is derived from transmission.
            AddRatioRow("Transmission", 0, value =>
            {
                var material = AssetPresetCache.FindMaterial(SelectedName ?? string.Empty);
                if (material == null) return;
                material.VisibleTransmittance = value;
                if (material.DaylightModel == DaylightOpticalModel.DiffuseTransmitter)
                {
                    material.Reflectivity = System.Math.Min(material.Reflectivity, 1 - value);
                }

                ApplyMaterial(material);
            });

            AddSection(Data.Strings.Microclimate_Label);
            // Albedo is written through SetAlbedo rather than a setter. The null-conditional call
            // does nothing when the name no longer resolves.
            AddRatioRow("Albedo", 0, value => AssetPresetCache.FindMaterial(SelectedName ?? string.Empty)?.SetAlbedo(value));
            AddRatioRow("Evaporation", 0, value =>
            {
                var material = AssetPresetCache.FindMaterial(SelectedName ?? string.Empty);
                if (material != null) material.EvaporativeFraction = value;
            });
            AddRatioRow("Opacity", 0, value =>
            {
                var material = AssetPresetCache.FindMaterial(SelectedName ?? string.Empty);
                if (material != null) material.Opacity = value;
            });

            AddSection(Data.Strings.Stormwater_Label);
            AddRatioRow("Runoff coefficient", 0, value =>
            {
                var material = AssetPresetCache.FindMaterial(SelectedName ?? string.Empty);
                if (material != null) material.RunoffCoefficient = value;
            });

            AddSection(Data.Strings.Appearance_Label);
            AddColorRow();
            return;
        }

        AddSection(Data.Strings.Geometry_Label);
        // The binding's range is 1–40 m in steps of 0.1. The starting value of 1 is replaced by
        // ApplyTree before the rows are seen.
        AddMetricRow("Height", 1, 1, 40, 0.1, Unit.Meter, value => { var tree = AssetPresetCache.FindTree(SelectedName ?? string.Empty); if (tree != null) tree.Height = value; });
        AddMetricRow("Crown width", 1, 0.5, 20, 0.1, Unit.Meter, value => { var tree = AssetPresetCache.FindTree(SelectedName ?? string.Empty); if (tree != null) tree.CrownWidth = value; });
        AddRatioRow("Bulge", 0, value => { var tree = AssetPresetCache.FindTree(SelectedName ?? string.Empty); if (tree != null) tree.Bulge = value; });
        AddRatioRow("Lift", 0, value => { var tree = AssetPresetCache.FindTree(SelectedName ?? string.Empty); if (tree != null) tree.Lift = value; });

        AddSection(Data.Strings.Wind_Label);
        // Tree edits change the preset but raise no change event, because the slider handler
        // raises MaterialPropertiesChanged only for material layouts.
        AddRatioRow("Porosity", 0, value => { var tree = AssetPresetCache.FindTree(SelectedName ?? string.Empty); if (tree != null) tree.Porosity = value; });
    }

    /// <summary>
    /// The spacer is added only once rows exist, so the first section header sits directly under
    /// the title.
    /// </summary>
    private void AddSection(string title)
    {
        if (_rows.Count > 0)
        {
            AddFieldControl(new Panel { FixedHeight = SectionSpacing });
        }

        AddFieldControl(new Label(title) { Font = LabelFont.Header2, IsEditable = false });
        AddFieldControl(new Panel { FixedHeight = HeaderSpacing });
    }

    private void AddFieldControl(Control control)
    {
        _fields.AddChild(control);
        _rows.Add(new PropertyRow(control, null, null, null, null));
    }

    /// <summary>
    /// Also called from the edit handlers after derived values change, so the rows show values
    /// capped or switched by those handlers.
    /// </summary>
    private void ApplyMaterial(MaterialPreset preset)
    {
        _suppressWrite = true;
        if (_opticalModel != null)
        {
            // Uses the enum value as the drop-down index. This only works while
            // DaylightOpticalModel's order matches the item order "Opaque", "Thin glass", "Diffuse
            // transmitter"; the selection handler casts the index back the same way.
            _opticalModel.SelectedIndex = (int)preset.DaylightModel;
        }
        // A caption that is not built in the current layout is skipped without error.
        SetNumeric("Albedo", preset.Albedo);
        SetNumeric("Reflectance", preset.Reflectivity);
        ShowAutomaticReflectance(preset);
        SetNumeric("Transmission", preset.VisibleTransmittance);
        SetNumeric("Evaporation", preset.EvaporativeFraction);
        SetNumeric("Runoff coefficient", preset.RunoffCoefficient);
        SetNumeric("Opacity", preset.Opacity);
        if (_colorBinding != null)
        {
            var color = preset.Color;
            // The colour reaches the swatch directly, as an SKColor with the same components, and
            // also reaches the binding; the binding's handler ignores it because _suppressWrite is
            // still true.
            var target = new SKColor(color.R, color.G, color.B, color.A);
            _colorSwatch?.SnapToColor(target);
            _colorBinding.Color = color;
        }

        _suppressWrite = false;
    }

    // A material with a set reflectance shows the slider; one whose reflectance is
    // automatic shows the calculated value read-only, derived from its transmission.
    private void ShowAutomaticReflectance(MaterialPreset preset)
    {
        // The reflectance rows exist only in material layouts.
        if (_reflectanceRow == null || _automaticReflectanceRow == null || _automaticReflectance == null)
        {
            return;
        }

        var automatic = preset.UsesAutomaticReflectance;
        if (automatic)
        {
            // The text is refreshed even when visibility does not change, so a transmission edit
            // updates the value shown.
            _automaticReflectance.Text = FormatAutomaticReflectance(preset.VisibleTransmittance);
        }

        // Relayout is requested only when the visible row actually switches.
        if (_automaticReflectanceRow.Visible == automatic)
        {
            return;
        }

        _reflectanceRow.Visible = !automatic;
        _automaticReflectanceRow.Visible = automatic;
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// The fraction is scaled to a percentage with at most one decimal place; a fraction of 0.0812
    /// is shown as "8.1% (automatic)".
    /// </summary>
    private static string FormatAutomaticReflectance(double normalTransmittance) =>
        $"{MaterialPreset.ThinGlassNormalReflectance(normalTransmittance) * 100.0:0.#}% (automatic)";

    private void AddAutomaticReflectanceRow()
    {
        // This read-only caption takes the slider's place and shows the calculated value.
        var caption = new Label(string.Empty)
        {
            IsEditable = false,
            Alignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = FieldHeight
        };
        var row = CreatePropertyRow("Reflectance", caption);
        // Starts hidden; ShowAutomaticReflectance decides which Reflectance row is visible.
        row.Visible = false;
        _automaticReflectance = caption;
        _automaticReflectanceRow = row;
        _fields.AddChild(row);
        // Recorded without a binding, so SetNumeric("Reflectance") always reaches the slider row.
        _rows.Add(new PropertyRow(row, null, null, null, null));
    }

    private void ApplyTree(TreePreset tree)
    {
        _suppressWrite = true;
        SetNumeric("Height", tree.Height);
        SetNumeric("Crown width", tree.CrownWidth);
        SetNumeric("Bulge", tree.Bulge);
        SetNumeric("Lift", tree.Lift);
        SetNumeric("Porosity", tree.Porosity);
        _suppressWrite = false;
    }

    /// <summary>
    /// Only the first row whose binding name matches is set. Callers set _suppressWrite first,
    /// because the assignment raises PropertyChanged.
    /// </summary>
    private void SetNumeric(string label, double value)
    {
        foreach (var row in _rows)
        {
            if (row.Binding != null && string.Equals(row.Binding.Name, label, System.StringComparison.Ordinal))
            {
                row.Binding.CurrentValue = value;
                return;
            }
        }
    }

    private void AddRatioRow(string label, double value, Action<double> apply)
    {
        // The binding runs from 0 to 1 in steps of 0.01 and starts at 0 until ApplyMaterial or
        // ApplyTree sets the real value.
        var binding = new NumericalBinding { Name = label, CurrentValue = value, MinValue = 0, MaxValue = 1, Increment = 0.01, Unit = Unit.Ratio };
        AddSliderRow(label, SliderSettingsLimits.WithSliderSettingsLimits(binding, 0d, 1d), _percentUnit, 0.01, apply);
    }

    private void AddMetricRow(string label, double value, double min, double max, double increment, Unit unit, Action<double> apply)
    {
        var binding = new NumericalBinding { Name = label, CurrentValue = value, MinValue = min, MaxValue = max, Increment = increment, Unit = unit };
        AddSliderRow(label, SliderSettingsLimits.WithSliderSettingsLimits(binding, min, double.PositiveInfinity), new UnitBinding { Unit = unit }, increment, apply);
    }

    /// <summary>
    /// Builds the slider, wires the write-back handler, and records both in _rows so they can be
    /// unsubscribed later.
    /// </summary>
    private void AddSliderRow(string label, NumericalBinding binding, UnitBinding displayUnit, double increment, Action<double> apply)
    {
        var slider = new Slider(binding)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = FieldHeight,
            DisplayUnit = displayUnit,
            AutoAdjustIncrement = false,
            Increment = increment,
            ShowValue = true
        };
        PropertyChangedEventHandler handler = (_, e) =>
        {
            // Skips value loads made under _suppressWrite and binding notifications for any
            // property other than CurrentValue.
            if (_suppressWrite || e.PropertyName != nameof(NumericalBinding.CurrentValue))
            {
                return;
            }

            apply(binding.CurrentValue);
            // Tree layouts write to their preset but raise no change event.
            if (_builtKind == AssetKind.Material && SelectedName != null)
            {
                MaterialPropertiesChanged?.Invoke(SelectedName);
            }
        };
        // The binding keeps a reference to the handler until DisposeRows removes it through the
        // PropertyRow record.
        binding.PropertyChanged += handler;
        var propertyRow = CreatePropertyRow(label, slider);
        _fields.AddChild(propertyRow);
        _rows.Add(new PropertyRow(propertyRow, binding, handler, null, null));
    }

    private void AddColorRow()
    {
        // Only one colour row exists per material layout, so the binding is kept in a field for
        // ApplyMaterial and the test hook.
        var binding = new ColorBinding();
        _colorBinding = binding;
        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (_suppressWrite || e.PropertyName != nameof(ColorBinding.Color))
            {
                return;
            }

            var material = AssetPresetCache.FindMaterial(SelectedName ?? string.Empty);
            if (material == null)
            {
                return;
            }

            // Nothing to do when the stored colour did not actually change.
            var previous = material.HexColor;
            // Comparing the stored hex string before and after decides whether anything changed.
            material.ApplyColor(binding.Color);
            if (string.Equals(previous, material.HexColor, System.StringComparison.Ordinal))
            {
                return;
            }

            // A generated thumbnail still shows the old colour, so it is rebuilt.
            if (string.IsNullOrEmpty(material.Thumbnail))
            {
                AssetPresetCache.InvalidateThumbnail(material.Name);
                ThumbnailChanged?.Invoke(material.Name);
            }

            // Raised after every effective colour change, whether or not the thumbnail was
            // rebuilt.
            MaterialPropertiesChanged?.Invoke(material.Name);
        };
        binding.PropertyChanged += handler;

        // Takes the callback current at build time; later assignments reach it through the
        // RequestEditColor setter.
        var swatch = new SolidColor(binding)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FixedHeight = FieldHeight,
            CornerRadius = 4f,
            AnimateColorChanges = false,
            OnRequestEdit = _requestEditColor
        };
        _colorSwatch = swatch;
        var propertyRow = CreatePropertyRow("Color", swatch);
        _fields.AddChild(propertyRow);
        _rows.Add(new PropertyRow(propertyRow, null, null, binding, handler));
    }

    /// <summary>
    /// The tooltip goes on both the caption and the value control. The material is read through a
    /// lambda, so help text follows the current selection without rebuilding the rows.
    /// </summary>
    private AssetPropertyRow CreatePropertyRow(string label, Control value)
    {
        var row = new AssetPropertyRow(label, value);
        foreach (var control in new Control[] { row.Caption, value })
        {
            control.TooltipAnchor = Anchor.TopCenter;
            control.TooltipOffset = new SizeF(0, -5f);
            // For a caption with no help text, such as the tree captions, Create returns null and
            // the control gets no tooltip.
            control.TooltipDefinition = AssetPropertyHelp.Create(label, () => AssetPresetCache.FindMaterial(SelectedName ?? string.Empty));
        }

        return row;
    }

    private void AddOpticalModelRow()
    {
        var dropDown = new TextDropDown { FixedHeight = FieldHeight };
        dropDown.SetItems(new List<string> { "Opaque", "Thin glass", "Diffuse transmitter" });
        dropDown.SelectionChanged += (_, index) =>
        {
            // Ignores index changes made by ApplyMaterial under _suppressWrite, and any index
            // outside the three items, such as -1 for no selection.
            if (_suppressWrite || index < 0 || index > 2)
            {
                return;
            }

            var material = AssetPresetCache.FindMaterial(SelectedName ?? string.Empty);
            if (material == null)
            {
                return;
            }

            material.DaylightModel = (DaylightOpticalModel)index;
            if (material.DaylightModel == DaylightOpticalModel.DiffuseTransmitter)
            {
                // Switching to a diffuse transmitter caps reflectance at 1 − transmission; with
                // transmission 0.8, a reflectance of 0.3 becomes 0.2.
                material.Reflectivity = System.Math.Min(material.Reflectivity, 1 - material.VisibleTransmittance);
            }

            // A model change can switch between the reflectance slider and the automatic value, so
            // every row is refreshed.
            ApplyMaterial(material);
            MaterialPropertiesChanged?.Invoke(material.Name);
        };
        _opticalModel = dropDown;
        var row = CreatePropertyRow("Optical model", dropDown);
        _fields.AddChild(row);
        _rows.Add(new PropertyRow(row, null, null, null, null));
    }

    /// <summary>
    /// Every row's caption column takes the width of the widest caption, with a minimum of 77. With
    /// captions measuring 60 and 95, all captions become 95 wide and the value controls start at
    /// the same x.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        float width = 77f;
        foreach (var row in _rows)
        {
            if (row.Root is AssetPropertyRow editable)
            {
                width = System.Math.Max(width, editable.MeasureLabelWidth());
            }
        }
        foreach (var row in _rows)
        {
            if (row.Root is AssetPropertyRow editable)
            {
                editable.LabelWidth = width;
            }
        }
        base.Measure(availableSize);
    }

    /// <summary>
    /// Each row is unsubscribed, detached and disposed. The cached references are then cleared, and
    /// _builtKind is reset so the next EnsureFields call rebuilds.
    /// </summary>
    private void DisposeRows()
    {
        foreach (var row in _rows)
        {
            if (row.Binding != null && row.NumericHandler != null)
            {
                row.Binding.PropertyChanged -= row.NumericHandler;
            }

            if (row.ColorBinding != null && row.ColorHandler != null)
            {
                row.ColorBinding.PropertyChanged -= row.ColorHandler;
            }

            // Removed from the field stack before its parent link is cleared.
            if (_fields.Children.Contains(row.Root))
            {
                _fields.Children.Remove(row.Root);
            }

            row.Root.SetParent(null);
            if (!row.Root.IsDisposed)
            {
                row.Root.Dispose();
            }
        }

        _rows.Clear();
        _colorBinding = null;
        _colorSwatch = null;
        _opticalModel = null;
        _reflectanceRow = null;
        _automaticReflectanceRow = null;
        _automaticReflectance = null;
        _builtKind = null;
    }

    /// <summary>
    /// Releases the rows and their binding subscriptions before the base control is disposed.
    /// </summary>
    public override void Dispose()
    {
        DisposeRows();
        base.Dispose();
    }

    /// <summary>
    /// A null binding or handler means the control has nothing to unsubscribe; only slider rows and
    /// the colour row carry them.
    /// </summary>
    private sealed class PropertyRow
    {
        public PropertyRow(Control root, NumericalBinding binding, PropertyChangedEventHandler numericHandler, ColorBinding colorBinding, PropertyChangedEventHandler colorHandler)
        {
            Root = root;
            Binding = binding;
            NumericHandler = numericHandler;
            ColorBinding = colorBinding;
            ColorHandler = colorHandler;
        }

        public Control Root { get; }
        public NumericalBinding Binding { get; }
        public PropertyChangedEventHandler NumericHandler { get; }
        public ColorBinding ColorBinding { get; }
        public PropertyChangedEventHandler ColorHandler { get; }
    }
}

/// <summary>
/// Builds two-stage help tooltips keyed by the exact caption strings the panel uses.
/// </summary>
internal static class AssetPropertyHelp
{
    internal static TooltipDefinition Create(string label, System.Func<MaterialPreset> material)
    {
        // The first lookup only decides whether a tooltip exists at all; the content is rebuilt
        // from the current material each time a stage is shown.
        var text = Text(label, material());
        if (text == null)
        {
            return null;
        }

        // The first stage shows "Target. Action" as wrapped text; the second shows Target as a
        // header above the longer Example.
        var definition = TooltipFactory.Staged(
            () =>
            {
                var help = Text(label, material()).Value;
                return TooltipFactory.CreateWrappedTextContent(help.Target + ". " + help.Action, LabelFont.ToolTip);
            },
            () =>
            {
                var help = Text(label, material()).Value;
                var content = new StackPanel { Spacing = 6f };
                content.AddChild(new Label(help.Target) { Font = LabelFont.Header2, IsEditable = false });
                content.AddChild(TooltipFactory.CreateWrappedTextContent(help.Example, LabelFont.ToolTip));
                return content;
            },
            Anchor.TopCenter,
            new SizeF(0f, -5f),
            350,
            2000);
        definition.BasicMaxWidth = 260f;
        return definition;
    }

    /// <summary>
    /// The keys must match the captions passed to CreatePropertyRow. For a null material,
    /// UsesAutomaticReflectance == true is false, so Reflectance falls back to the set-reflectance
    /// text. Transmission adds the frosted-glass sentence only for a diffuse transmitter.
    /// </summary>
    private static (string Target, string Action, string Example)? Text(string label, MaterialPreset material) => label switch
    {
        "Optical model" => (
            "Used by Daylight",
            "Choose an opaque surface, clear glass, or a diffuse transmitter.",
            "Thin glass passes light through a clear pane. A diffuse transmitter scatters the transmitted light, like frosted glazing. Diffuse reflection and transmission together cannot exceed 100%."),
        "Albedo" => (
            "Used by Microclimate",
            "Pale paving can stay cooler by reflecting more sunlight.",
            "For example, pale paving can stay cooler than dark asphalt because it reflects more of the sun's energy. At 30%, the surface reflects 30% of that energy. Higher values leave less energy available to heat the surface."),
        "Reflectance" => material?.UsesAutomaticReflectance == true
            ? (
                "Used by Daylight",
                "For clear glass, reflections are calculated automatically from the transmission.",
                "Clear glass reflects little light that arrives head-on and much more at grazing angles. Daylight calculates this from the transmission, as Radiance does for glass. The value shown applies to light arriving head-on. Opaque finishes and frosted glass use a set reflectance instead.")
            : (
                "Used by Daylight",
                "A white ceiling bounces more daylight into a room than a dark one.",
                "For example, a white ceiling can help daylight reach farther into a room by reflecting more light than a dark ceiling. At 70%, the surface reflects 70% of the light that reaches it."),
        "Transmission" => (
            "Used by Daylight",
            "At 71%, glazing lets through 71% of the visible light reaching it.",
            "For example, glazing with 71% Transmission lets through 71% of the visible light reaching it. Higher values usually make rooms brighter; lower values reduce the amount of daylight entering." +
            (material?.DaylightModel == DaylightOpticalModel.DiffuseTransmitter ? " Frosted glass spreads the light as it passes through." : string.Empty)),
        "Evaporation" => (
            "Used by Microclimate",
            "Water evaporating from planted areas helps keep them cooler.",
            "For example, watered planting can stay cooler than dry paving because evaporating water takes heat away. Higher values assign more of the absorbed sunlight to evaporation, leaving less to heat the surface. Keep values low for dry surfaces."),
        "Runoff coefficient" => (
            "Used by Stormwater",
            "At 80%, the model treats 8 of every 10 litres of rain as runoff.",
            "For example, if 10 litres of rain fall on paving with an 80% runoff coefficient, the model sends 8 litres into runoff. Lower values represent surfaces that soak up or hold more water; higher values represent surfaces that shed more water towards drainage."),
        "Opacity" => (
            "Used by Microclimate",
            "A window passing 35% of solar energy has 65% Opacity.",
            "For example, if a window passes 35% of the sun's energy, its Opacity is 65%. That 65% includes energy reflected or absorbed by the glass. This setting is used to calculate surface temperature."),
        "Color" => (
            "Used by Assets and Inspect geometry",
            "Color brick red to distinguish it from plaster.",
            "For example, give brick a red preview color and plaster a pale one to make them easy to tell apart when inspecting geometry. This changes the preview color only."),
        _ => null
    };
}
