/*
 * Shows a drop-down form for editing a slider's minimum, maximum, increment, decimal places and
 * display unit, and hands the result to the slider's TryApplySettings. Numbers are kept in the
 * slider's SettingsBaseUnit and shown in the selected display unit. Each field caches the text it
 * was last given and the exact base value behind it, so text the user leaves unchanged reads back
 * without conversion loss. A field is normalized when editing ends. Apply and unit changes
 * normalize every field first, then read and validate them. The theme subscription made in the
 * constructor is removed in Dispose.
 */
using syrarix.Data;
using System.Globalization;
namespace syrarix.UI.Core;
internal sealed class SliderSettingsEditor : DropDownPanel
    {

    internal const float BodyWidth = 264;
    /// <summary>
    /// Equals the body padding of 6 plus half of the 24-pixel row height: 6 + 12 = 18.
    /// </summary>
    internal const float FirstFieldCenterY = 18;

    public override bool CanFocus => true;

    private readonly SliderBase _slider;
    private readonly Action _close;
    internal readonly TextDropDown UnitSelector;
    internal readonly TextBox Minimum = Field(), Maximum = Field(), Increment = Field(), Decimals = Field();
    private readonly Button _apply;
    private readonly Control[] _tabStops;
    /// <summary>
    /// Entry 0 is null and stands for the slider's default display unit, so UnitSelector index i
    /// always maps to _units[i].
    /// </summary>
    private readonly List<Unit?> _units;
    /// <summary>
    /// Maps each numeric field to the text LoadNumber wrote and the base-unit value behind it.
    /// ReadBase returns that value while the text is untouched.
    /// </summary>
    private readonly Dictionary<TextBox, (string Text, double? Value)> _loadedNumbers = new();
    /// <summary>
    /// Null means the slider's DefaultDisplayUnit, both in conversions and in the settings written
    /// back.
    /// </summary>
    private Unit? _selectedUnit;

    /// <summary>
    /// Empty when there is no error. SetError also mirrors it into the Apply button's tooltip.
    /// </summary>
    internal string ValidationError { get; private set; } = string.Empty;

    public SliderSettingsEditor(SliderBase slider, Action close) : base(new StackPanel())
        {

        _slider = slider;
        _close = close;
        AnimateResizing = false;
        CornerRadius = 4;
        ShadowDx = 0;
        ShadowDy = 2;
        ShadowSigmaX = ShadowSigmaY = 2;
        ShadowColor = SkiaSharp.SKColors.Black.WithAlpha(55);
        // The StackPanel passed to the base constructor is read back here as the first child.
        StackPanel body = (StackPanel)Children[0];
        body.FixedWidth = BodyWidth;
        body.Padding = new Padding(6);
        body.Spacing = 4;
        // When customization is off, the form is dimmed to 0.4 opacity and SettingsForm swallows
        // pointer input.
        SettingsForm form = new(slider) { Spacing = 2, Opacity = slider.AllowCustomization ? 1 : 0.4f };
        body.AddChild(form);
        UnitSelector = new UnitField(this) { MaxVisibleItems = 8, Padding = new Padding(0), ChromeBackgroundColor = SkiaSharp.SKColors.Transparent };
        _units = [null, .. slider.GetAvailableDisplayUnits()];
        UnitSelector.SetItems([.. _units.Select(unit => unit == null ? $"Default ({UnitName(slider.DefaultDisplayUnit)})" : UnitName(unit.Value))]);
        UnitSelector.ItemGroupProvider = index => _units[index] is { } unit ? SliderBase.DisplayUnitGroup(unit) : null;
        AddRow(form, "Minimum", Minimum);
        AddRow(form, "Maximum", Maximum);
        AddRow(form, "Increment", Increment);
        AddRow(form, "Decimals", Decimals);
        AddRow(form, "Display unit", UnitSelector);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 4, FixedHeight = 24 };
        // Reset only fills the fields with the defaults. Nothing reaches the slider until Apply.
        AddButton(buttons, "Reset", () => Load(_slider.GetDefaultSettings())).IsEnabled = slider.AllowCustomization;
        AddButton(buttons, "Cancel", close);
        _apply = AddButton(buttons, "Apply", () => Apply());
        _apply.IsEnabled = slider.AllowCustomization;
        body.AddChild(buttons);
        // Gives the Tab order, which wraps around. Only the text boxes get the handlers below,
        // because UnitField handles its own keys.
        _tabStops = [Minimum, Maximum, Increment, Decimals, UnitSelector];
        foreach (TextBox field in _tabStops.OfType<TextBox>())
            {
            field.KeyDown += (_, e) => HandleKey(e);
            field.EditingEnded += (_, _) => NormalizeField(field);
            }
        UnitSelector.SelectionChanged += (_, index) => ChangeUnit(index);
        ApplyTheme();
        // The static event holds a delegate to this editor, so Dispose must unsubscribe it.
        StyleManager.ColorChanged += OnThemeChanged;
        // Runs after _apply is assigned, because Load calls SetError, which writes the Apply
        // button's tooltip.
        Load(slider.GetSettings());
        }

    private static TextBox Field()
        => new() { MaxVisibleLines = 1, Padding = new Padding(0), HorizontalAlignment = HorizontalAlignment.Stretch };

    private static string UnitName(Unit unit)
        {

        return unit == Unit.None ? "None" : Units.GetUnitAbbreviation(unit).Trim();
        }

    private static void AddRow(Panel parent, string title, Control input)
        {

        // The 80-pixel label, 8 pixels of spacing and the 164-pixel field make 252 pixels. That is
        // BodyWidth 264 minus 6 pixels of padding on each side.
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8, FixedHeight = 24 };
        row.AddChild(new Label(title) { FixedWidth = 80, Padding = new Padding(0), IsEditable = false, VerticalAlignment = VerticalAlignment.Center });
        FieldSurface field = new()
            {
            FixedWidth = 164,
            FixedHeight = 24,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(6, 0),
            CornerRadius = 3,
            ChildAlignment = LayoutAlignment.Center
            };
        input.HorizontalAlignment = HorizontalAlignment.Stretch;
        input.VerticalAlignment = VerticalAlignment.Center;
        field.AddChild(input);
        row.AddChild(field);
        parent.AddChild(row);
        }

    private static Button AddButton(Panel parent, string text, Action clicked)
        {

        Button button = new Button(text) { HorizontalAlignment = HorizontalAlignment.Stretch, FixedHeight = 24, Padding = new Padding(4, 2), CornerRadius = 3,
            OffColor = SkiaSharp.SKColors.Transparent, OnColor = SkiaSharp.SKColors.Transparent };
        button.Clicked.Subscribe(_ => clicked());
        parent.AddChild(button);
        return button;
        }

    internal void Load(SliderSettings settings)
        {

        // The unit is set before the numbers because LoadNumber converts through ToDisplay, which
        // reads _selectedUnit.
        _selectedUnit = settings.DisplayUnit;
        // Null finds entry 0, the Default item.
        UnitSelector.SelectedIndex = _units.IndexOf(_selectedUnit);
        LoadNumber(Minimum, settings.Minimum);
        LoadNumber(Maximum, settings.Maximum);
        LoadNumber(Increment, settings.Increment);
        Decimals.Text = settings.DecimalPlaces?.ToString(CultureInfo.CurrentCulture) ?? "Auto";
        SetError(string.Empty);
        }

    internal bool Apply()
        {

        // Normalizing first applies clamping and min/max ordering before reading. On failure the
        // panel stays open and shows the error. On success it closes.
        NormalizeFields();
        if (!TryRead(out SliderSettings settings, out string error) || !_slider.TryApplySettings(settings, out error))
            {
            SetError(error);
            return false;
            }
        _close();
        return true;
        }

    private bool TryRead(out SliderSettings settings, out string error)
        {

        // Starting from the slider's current settings keeps every property the form doesn't edit.
        // The preset message is used when parsing fails.
        settings = _slider.GetSettings();
        error = "Enter valid numbers. Steps and decimals also accept Auto.";
        // Minimum and maximum must be numbers, since "Auto" fails TryNumber. Decimals must be a
        // whole number from 0 to 12, so "13" and "2.5" are rejected.
        if (!TryNumber(Minimum.Text, out double minimum) || !TryNumber(Maximum.Text, out double maximum)
            || !TryOptional(Increment.Text, out double? increment)
            || !TryOptional(Decimals.Text, out double? decimals)
            || decimals is { } value && (!double.IsFinite(value) || value < 0 || value > 12 || value != Math.Truncate(value)))
            return false;
        settings = settings with
            {
            Minimum = ReadBase(Minimum, minimum)!.Value,
            Maximum = ReadBase(Maximum, maximum)!.Value,
            Increment = ReadBase(Increment, increment),
            DisplayUnit = _selectedUnit,
            DecimalPlaces = decimals is { } places ? (int)places : null
            };
        return true;
        }

    private void SetError(string error)
        {

        ValidationError = error;
        _apply.TooltipText = error;
        }

    private void NormalizeFields()
        {

        foreach (TextBox field in _tabStops.OfType<TextBox>())
            NormalizeField(field);
        }

    /// <summary>
    /// Rewrites one field's text into canonical form. It does nothing when customization is off or
    /// the editor is disposed.
    /// </summary>
    private void NormalizeField(TextBox field)
        {

        if (!_slider.AllowCustomization || IsDisposed)
            return;
        if (field == Decimals)
            {
            // "Auto" and numbers are rounded and clamped; for example "15" becomes "12", "-1"
            // becomes "0", and "2.5" becomes "2" by round-half-to-even. NaN and unparseable text
            // are left for TryRead to reject.
            if (TryOptional(field.Text, out double? decimals) && (decimals is not { } entered || !double.IsNaN(entered)))
                field.Text = decimals is { } places ? Math.Clamp(Math.Round(places), 0, 12).ToString(CultureInfo.CurrentCulture) : "Auto";
            return;
            }
        // Unparseable text is left as typed. "Auto" is normalized only in Increment, the one
        // numeric field where it is valid.
        if (!TryOptional(field.Text, out double? parsed) || field != Increment && parsed == null)
            return;
        double? normalized = ReadBase(field, parsed);
        if (field == Increment)
            {
            // A zero, negative or infinite step reverts to the last loaded value. Load fills the
            // cache entry in the constructor.
            if (normalized is { } candidate && (!double.IsFinite(candidate) || candidate <= 0))
                normalized = _loadedNumbers[field].Value;
            LoadNumber(field, normalized);
            return;
            }
        if (normalized == null || double.IsNaN(normalized.Value))
            return;
        bool minimum = field == Minimum;
        (double allowedMinimum, double allowedMaximum) = _slider.GetSettingsBoundLimits(minimum);
        TextBox peer = minimum ? Maximum : Minimum;
        // If the other bound can't be parsed, no ordering check is made.
        double? peerValue = TryNumber(peer.Text, out double parsedPeer) ? ReadBase(peer, parsedPeer) : null;
        double value = Math.Clamp(normalized.Value, allowedMinimum, allowedMaximum);
        // Keeps the minimum strictly below the maximum. With Maximum 10 and Increment 1, entering
        // Minimum 12 gives 9, if the limits allow it.
        if (peerValue is { } opposite && (minimum ? value >= opposite : value <= opposite))
            {
            double? increment = TryOptional(Increment.Text, out double? parsedIncrement) ? ReadBase(Increment, parsedIncrement) : null;
            // NaN fails the > 0 pattern, so it also falls back to the slider's current Increment.
            double step = increment is > 0 and var stored && double.IsFinite(stored) ? stored : _slider.Increment;
            double revised = minimum ? opposite - step : opposite + step;
            // When subtracting the step changes nothing, as 1e20 - 1 == 1e20 in double, or when it
            // overflows, the neighbouring representable double is used.
            if (!double.IsFinite(revised) || revised == opposite)
                revised = minimum ? Math.BitDecrement(opposite) : Math.BitIncrement(opposite);
            value = Math.Clamp(revised, allowedMinimum, allowedMaximum);
            }
        LoadNumber(field, value);
        SetError(string.Empty);
        }

    /// <summary>
    /// Changing the unit re-reads the fields in the old unit and reloads them in the new one, so
    /// base values stay the same and only the display changes. If the fields are invalid, the
    /// selector reverts to the previous unit and the error is shown.
    /// </summary>
    internal void ChangeUnit(int index)
        {

        if (!_slider.AllowCustomization || index < 0 || index >= _units.Count)
            return;
        NormalizeFields();
        if (!TryRead(out SliderSettings settings, out string error))
            {
            UnitSelector.SelectedIndex = _units.IndexOf(_selectedUnit);
            SetError(error);
            return;
            }
        Load(settings with { DisplayUnit = _units[index] });
        }

    /// <summary>
    /// A failed conversion shows the value unconverted.
    /// </summary>
    private double ToDisplay(double value)
        => Units.ConvertUnit(value, _slider.SettingsBaseUnit, _selectedUnit ?? _slider.DefaultDisplayUnit, out double result) ? result : value;

    private double ToBase(double value)
        => Units.ConvertUnit(value, _selectedUnit ?? _slider.DefaultDisplayUnit, _slider.SettingsBaseUnit, out double result) ? result : value;

    private double? ToBase(double? value)
        => value == null ? null : ToBase(value.Value);

    /// <summary>
    /// A value exactly representable as float is displayed through float's shortest string. For
    /// example, 0.10000000149011612 shows as "0.1", but the cache keeps the original, so unchanged
    /// text reads back exactly.
    /// </summary>
    private void LoadNumber(TextBox field, double? value)
        {

        double? stored = value;
        if (value is { } number && double.IsFinite(number) && number == (float)number)
            stored = double.Parse(((float)number).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        field.Text = stored is { } actual ? Format(ToDisplay(actual)) : "Auto";
        _loadedNumbers[field] = (field.Text, value);
        }

    /// <summary>
    /// Edited text is converted from the display unit to the base unit.
    /// </summary>
    private double? ReadBase(TextBox field, double? parsed)
        => _loadedNumbers.TryGetValue(field, out (string Text, double? Value) loaded) && field.Text == loaded.Text ? loaded.Value : ToBase(parsed);

    /// <summary>
    /// Infinities become the ∞ forms TryNumber accepts. Values that are exact as floats print with
    /// float precision, and others with 12 significant digits, so 1/3 gives 0.333333333333.
    /// </summary>
    private static string Format(double value)
        {

        if (double.IsPositiveInfinity(value))
            return "∞";
        if (double.IsNegativeInfinity(value))
            return "-∞";
        if (value == (float)value)
            return ((float)value).ToString("G", CultureInfo.CurrentCulture);
        return value.ToString("G12", CultureInfo.CurrentCulture);
        }

    private static bool TryNumber(string text, out double value)
        {

        text = text.Trim();
        if (text is "∞" or "+∞")
            {
            value = double.PositiveInfinity;
            return true;
            }
        if (text == "-∞")
            {
            value = double.NegativeInfinity;
            return true;
            }
        // The current culture is tried first, then the invariant one. Under German formatting
        // "1.5" fails, because Float style disallows group separators, and then parses as 1.5
        // invariantly.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

    private static bool TryOptional(string text, out double? value)
        {

        value = null;
        // "Auto" in any letter case yields null and success.
        if (string.Equals(text.Trim(), "Auto", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!TryNumber(text, out double number))
            return false;
        value = number;
        return true;
        }

    protected override bool HandlesKeyDown => true;

    protected override void OnKeyDown(KeyEvent e)
        => HandleKey(e);

    /// <summary>
    /// Shared by the panel and the text fields, and ignores events already marked handled. Escape
    /// closes without applying. Enter and Tab do nothing when customization is off, apart from
    /// being marked handled.
    /// </summary>
    private void HandleKey(KeyEvent e)
        {

        if (e.Handled)
            return;
        if (e.Key == ControlKey.Escape)
            {
            e.Handled = true;
            _close();
            }
        else if (e.Key == ControlKey.Enter)
            {
            e.Handled = true;
            if (_slider.AllowCustomization)
                Apply();
            }
        else if (e.Key == ControlKey.Tab)
            {
            e.Handled = true;
            if (!_slider.AllowCustomization)
                return;
            int current = Array.IndexOf(_tabStops, FocusedControl);
            // With five stops, Shift+Tab from stop 0 gives (0 - 1 + 5) % 5 = 4, the unit selector.
            // With nothing focused, Tab goes to 0 and Shift+Tab to 4.
            int next = current < 0 ? (e.Shift ? _tabStops.Length - 1 : 0) : (current + (e.Shift ? -1 : 1) + _tabStops.Length) % _tabStops.Length;
            if (_tabStops[next] is TextBox field)
                field.StartEditing(true);
            else
                _tabStops[next].SetFocus();
            }
        }

    private void ApplyTheme()
        {

        BackgroundColor = StyleManager.GetColor(ColorKey.SearchBackground);
        UnitSelector.DropDownBackgroundColor = BackgroundColor;
        }

    /// <summary>
    /// Only a change to the SearchBackground color re-themes the panel.
    /// </summary>
    private void OnThemeChanged(ColorKey key)
        {

        if (key == ColorKey.SearchBackground)
            ApplyTheme();
        }

    /// <summary>
    /// When customization is off, hits inside the form resolve to the form itself and mouse-downs
    /// are marked handled, so the inputs get no pointer interaction.
    /// </summary>
    private sealed class SettingsForm : StackPanel
        {

        private readonly SliderBase _slider;

        public SettingsForm(SliderBase slider)
            => _slider = slider;

        protected internal override Control? HitTest(System.Drawing.PointF point)
            {

            Control? hit = base.HitTest(point);
            return hit == null || _slider.AllowCustomization ? hit : this;
            }

        protected override bool HandlesMouseDown => true;

        protected override void OnMouseDown(MouseEvent e)
            {

            if (!_slider.AllowCustomization)
                e.Handled = true;
            }
        }

    /// <summary>
    /// The background is chosen on each draw and shows the focus color while the focused control
    /// lies inside this surface.
    /// </summary>
    private sealed class FieldSurface : StackPanel
        {

        public override void Draw(SkiaSharp.SKCanvas canvas)
            {

            BackgroundColor = StyleManager.GetColor(IsWithinSubtree(FocusedControl, this) ? ColorKey.Focus : ColorKey.SearchBackground);
            base.Draw(canvas);
            }
        }

    /// <summary>
    /// When customization is off, every key is ignored without being marked handled. Tab hides the
    /// list and then goes to the base handling.
    /// </summary>
    private sealed class UnitField : TextDropDown
        {

        private readonly SliderSettingsEditor _editor;

        public UnitField(SliderSettingsEditor editor)
            => _editor = editor;

        protected override void OnKeyDown(KeyEvent e)
            {

            if (!_editor._slider.AllowCustomization)
                return;
            if (e.Key == ControlKey.Tab)
                HideDropDown();
            if (e.Key is ControlKey.ArrowUp or ControlKey.ArrowDown)
                {
                // Arrow keys step the unit and stop at the ends of the list without wrapping.
                // ChangeUnit may restore the previous index if the fields are invalid.
                _editor.ChangeUnit(Math.Clamp(SelectedIndex + (e.Key == ControlKey.ArrowDown ? 1 : -1), 0, _editor._units.Count - 1));
                e.Handled = true;
                }
            else if (e.Key == ControlKey.Enter)
                {
                ToggleDropDown();
                e.Handled = true;
                }
            else
                base.OnKeyDown(e);
            }
        }

    /// <summary>
    /// Removes the static theme subscription before the base disposal.
    /// </summary>
    public override void Dispose()
        {

        StyleManager.ColorChanged -= OnThemeChanged;
        base.Dispose();
        }
    }
