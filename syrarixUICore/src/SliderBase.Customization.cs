/*
 * Lets a slider's range and presentation be edited from a drop-down settings editor and shares the
 * result among sliders. Each slider joins a shared CustomizationState. Sliders share one state
 * when they have the same customization binding and the same concrete type, so they all see the
 * same stored settings. InitializeCustomization must run before any other step here, because it
 * records this slider's current settings as the defaults. TryApplySettings validates the settings,
 * applies the range to the calling slider and stores them. It then raises Changed, and every
 * subscribed slider re-applies the presentation settings. A right-click opens SliderSettingsEditor
 * in a drop-down placed near the click.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using syrarix.Data;

namespace syrarix.UI.Core
{
    public abstract partial class SliderBase
    {
        /// <summary>
        /// Holds one CustomizationState per concrete slider type for each binding.
        /// ConditionalWeakTable keeps each dictionary only while its binding key is reachable, and
        /// GetOrCreateValue creates an empty dictionary on first lookup.
        /// </summary>
        private static readonly ConditionalWeakTable<NumericalBinding, Dictionary<Type, CustomizationState>> Customizations = new();

        /// <summary>
        /// Null until InitializeCustomization runs, which is also how that method knows it has
        /// already run. After that it is the shared state this slider is subscribed to.
        /// </summary>
        private CustomizationState? _customization;
        /// <summary>
        /// The display unit object in place at initialization. ReadSettings compares against it by
        /// reference to report a null (default) unit, and ApplySettingsPresentation restores this
        /// same object.
        /// </summary>
        private UnitBinding? _defaultDisplayUnit;
        /// <summary>
        /// Point of the last right-click in local coordinates, read by GetDropDownPosition.
        /// </summary>
        private PointF _contextMenuLocation;

        /// <summary>
        /// Key into Customizations; sliders with this binding and the same type share settings.
        /// </summary>
        protected abstract NumericalBinding CustomizationBinding { get; }

        /// <summary>
        /// Applies new limits to this slider only; sliders notified through Changed never get the
        /// range, only the presentation.
        /// </summary>
        protected abstract void ApplySettingsRange(double minimum, double maximum, bool? allowWrapping);

        // The first delivered customization wins. Its range and presentation then become
        // the shared state for this parameter. AllowCustomization only controls editing.
        private sealed class CustomizationState
        {
            public CustomizationState(SliderSettings defaults)
            {
                Defaults = defaults;
            }

            public event Action? Changed;
            /// <summary>
            /// Settings of the slider that created this state; sliders that join later do not
            /// replace them.
            /// </summary>
            public SliderSettings Defaults { get; }
            /// <summary>
            /// Null means no override is stored, so listeners fall back to Defaults.
            /// </summary>
            public SliderSettings? Settings { get; set; }

            public void NotifyChanged() => Changed?.Invoke();
        }

        internal Unit SettingsBaseUnit => BaseUnit;
        /// <summary>
        /// Falls back to the current unit until InitializeCustomization has captured a default.
        /// </summary>
        internal Unit DefaultDisplayUnit => (_defaultDisplayUnit ?? _displayUnit)!.Unit;

        /// <summary>
        /// Called from Measure and from each public entry point, so it must stay idempotent.
        /// _defaultDisplayUnit is set before ReadSettings so that the captured defaults report
        /// DisplayUnit as null.
        /// </summary>
        protected void InitializeCustomization()
        {
            if (_customization != null)
                return;

            _defaultDisplayUnit = _displayUnit;
            var defaults = ReadSettings();
            var byType = Customizations.GetOrCreateValue(CustomizationBinding);
            // If another slider of this type already registered, TryGetValue fills _customization;
            // otherwise this slider's defaults seed a new state.
            if (!byType.TryGetValue(GetType(), out _customization))
                byType[GetType()] = _customization = new CustomizationState(defaults);

            _customization.Changed += OnCustomizationChanged;
            // A slider that joins after the parameter was customized adopts the stored
            // presentation at once. The stored range is not applied here.
            if (AllowCustomization && _customization.Settings != null)
                ApplySettingsPresentation(_customization.Settings);
        }

        public SliderSettings GetSettings()
        {
            InitializeCustomization();
            // Returns this slider's live values, not the stored shared settings.
            return ReadSettings();
        }

        public SliderSettings GetDefaultSettings()
        {
            InitializeCustomization();
            // Defaults of whichever slider created the shared state.
            return _customization!.Defaults;
        }

        private SliderSettings ReadSettings()
        {
            // A null field means Auto or default. Increment is null while AutoAdjustIncrement is
            // on, DecimalPlaces while no manual count is set, and DisplayUnit while the current
            // unit object is the captured default. Fields that belong only to Slider or only to
            // SliderRange are null for the other type.
            return new SliderSettings
            {
                Minimum = Min, Maximum = Max, Increment = AutoAdjustIncrement ? null : Increment,
                DisplayUnit = ReferenceEquals(_displayUnit, _defaultDisplayUnit) ? null : _displayUnit!.Unit,
                DecimalPlaces = _manualDecimalPlaces,
                ShowValue = this is Slider slider ? slider.ShowValue : ((SliderRange)this).ShowValue,
                AllowWrapping = (this as SliderRange)?.AllowWrapping,
                DragUnitsPerPixel = (this as Slider)?.DragUnitsPerPixel,
                WheelIncrement = (this as Slider)?.WheelIncrement
            };
        }

        public bool TryApplySettings(SliderSettings settings, out string error)
        {
            // Checked before InitializeCustomization, so a disposed or locked slider does not
            // subscribe to shared state through this path.
            if (IsDisposed || !AllowCustomization)
            {
                error = IsDisposed ? "This slider is no longer available." : "Settings are fixed for this parameter.";
                return false;
            }

            InitializeCustomization();
            if (!ValidateSettings(settings, out error))
                return false;

            ApplySettingsRange(settings.Minimum, settings.Maximum, settings.AllowWrapping);
            // Settings equal to the defaults, by SliderSettings' == operator, are stored as null
            // so a reset leaves no override.
            _customization!.Settings = settings == _customization.Defaults ? null : settings;
            // Runs OnCustomizationChanged on every slider subscribed to this state, including this
            // one.
            _customization.NotifyChanged();
            return true;
        }

        /// <summary>
        /// Checks run in order, the first failure sets error, and an empty error means valid. For
        /// example, a Minimum of -1e308 and a Maximum of 1e308 are each finite, but their
        /// difference overflows to infinity, so they are rejected. A Minimum of -Infinity with a
        /// finite Maximum passes this check and is left to the slider-specific limits below.
        /// </summary>
        public virtual bool ValidateSettings(SliderSettings settings, out string error)
        {
            error = string.Empty;
            if (IsDisposed) error = "This slider is no longer available.";
            else if (!AllowCustomization) error = "Settings are fixed for this parameter.";
            else if (double.IsNaN(settings.Minimum) || double.IsNaN(settings.Maximum) || settings.Minimum >= settings.Maximum ||
                     (double.IsFinite(settings.Minimum) && double.IsFinite(settings.Maximum) && !double.IsFinite(settings.Maximum - settings.Minimum)))
                error = "Minimum must be less than maximum, with a valid range.";
            else if (!IsPositiveOptional(settings.Increment) || !IsPositiveOptional(settings.WheelIncrement) ||
                     !IsPositiveOptional(settings.DragUnitsPerPixel))
                error = "Increment and sensitivity must be positive numbers, or Auto.";
            else if (settings.DecimalPlaces is < 0 or > 12)
                error = "Decimals must be between 0 and 12, or Auto.";
            else if (settings.DisplayUnit != null && !GetAvailableDisplayUnits().Contains(settings.DisplayUnit.Value))
                error = "Choose a compatible display unit.";
            else
            {
                // Normal sliders edit their one shared range; the existing safety limits apply.
                // Wide binding limits mean an effectively unlimited normal slider.
                if (this is Slider normal && !WithinAllowedRange(normal.Binding, settings))
                    error = "The range exceeds this parameter's allowed limits.";
                else if (this is SliderRange range)
                {
                    // Range readers subscribe to finite shared minimum/maximum edges. This editing
                    // path therefore intentionally does not expose infinite ranges.
                    if (!double.IsFinite(settings.Minimum) || !double.IsFinite(settings.Maximum))
                        error = "Range sliders need finite minimum and maximum values.";
                    else if (!WithinAllowedRange(range.StartBinding, settings) || !WithinAllowedRange(range.EndBinding, settings) ||
                             settings.Minimum < range.MinRangeBounds.MinValue || settings.Minimum > range.MinRangeBounds.MaxValue ||
                             settings.Maximum < range.MaxRangeBounds.MinValue || settings.Maximum > range.MaxRangeBounds.MaxValue ||
                             !AllowedValue(range.MinRangeBounds, settings.Minimum) || !AllowedValue(range.MaxRangeBounds, settings.Maximum))
                        error = "The range exceeds this parameter's allowed limits.";
                }
            }

            return error.Length == 0;
        }

        /// <summary>
        /// Null means Auto; zero, negatives, NaN and infinities fail.
        /// </summary>
        private static bool IsPositiveOptional(double? value) => value == null || (double.IsFinite(value.Value) && value.Value > 0);

        /// <summary>
        /// Returns the interval allowed for the editor's minimum field (minimum true) or maximum
        /// field. For a SliderRange it intersects the customization binding's range, the end
        /// binding's range, the matching bound binding's range and that binding's
        /// MinValue/MaxValue. For example, [-inf, inf], [0, 100] and a pair allowing 10..50 give
        /// [10, 50]. Normal sliders get the binding's range unchanged.
        /// </summary>
        internal (double Minimum, double Maximum) GetSettingsBoundLimits(bool minimum)
        {
            var bounds = SliderSettingsLimits.GetRange(CustomizationBinding);
            if (this is SliderRange range)
            {
                var other = SliderSettingsLimits.GetRange(range.EndBinding);
                var pair = minimum ? range.MinRangeBounds : range.MaxRangeBounds;
                var pairRange = SliderSettingsLimits.GetRange(pair);
                bounds.Minimum = Math.Max(bounds.Minimum, Math.Max(other.Minimum, Math.Max(pairRange.Minimum, pair.MinValue)));
                bounds.Maximum = Math.Min(bounds.Maximum, Math.Min(other.Maximum, Math.Min(pairRange.Maximum, pair.MaxValue)));

                // Preserve the existing convention that effectively infinite bindings are displayed as infinite cards.
                bounds.Minimum = Math.Max(bounds.Minimum, double.MinValue);
                bounds.Maximum = Math.Min(bounds.Maximum, double.MaxValue);
            }

            return bounds;
        }
        /// <summary>
        /// NonNegative adds a lower bound of zero on top of the allowed limits.
        /// </summary>
        private static bool AllowedValue(NumericalBinding binding, double value) =>
            value >= binding.MinAllowedValue && value <= binding.MaxAllowedValue && (!binding.NonNegative || value >= 0);

        /// <summary>
        /// An infinite endpoint passes only when the matching allowed value of the binding is the
        /// extreme double. For -Infinity the binding must also not be NonNegative. Finite endpoints
        /// must satisfy AllowedValue.
        /// </summary>
        private static bool WithinAllowedRange(NumericalBinding binding, SliderSettings settings) =>
            SliderSettingsLimits.AllowsRange(binding, settings) &&
            ((double.IsNegativeInfinity(settings.Minimum) ? !binding.NonNegative && binding.MinAllowedValue == double.MinValue :
                AllowedValue(binding, settings.Minimum)) &&
             (double.IsPositiveInfinity(settings.Maximum) ? binding.MaxAllowedValue == double.MaxValue :
                AllowedValue(binding, settings.Maximum)));

        /// <summary>
        /// None and the base unit are always offered. A unitless base adds only the default display
        /// unit. Otherwise every unit with a linear conversion from the base is added, provided the
        /// binding allows conversion. OrderBy is stable, so ungrouped units come first, then
        /// metric, then imperial, each in enum order.
        /// </summary>
        public IReadOnlyList<Unit> GetAvailableDisplayUnits() => Enum.GetValues<Unit>()
            .Where(unit => unit == Unit.None || unit == BaseUnit || (BaseUnit == Unit.None ? unit == DefaultDisplayUnit :
                SliderSettingsLimits.AllowsUnitConversion(CustomizationBinding) && IsLinearConversion(BaseUnit, unit)))
            .OrderBy(unit => DisplayUnitGroup(unit) switch { "Metric" => 1, "Imperial" => 2, _ => 0 })
            .ToArray();

        internal static string? DisplayUnitGroup(Unit unit) => unit switch
        {
            Unit.Meter or Unit.Centimeter or Unit.Millimeter or Unit.Kilometer or Unit.MeterPerSecond => "Metric",
            Unit.Inch or Unit.Foot or Unit.Yard or Unit.Mile => "Imperial",
            _ => null
        };
        /// <summary>
        /// Converts 1 and 2. The factor must be finite and positive, and doubling the input must
        /// double the output within a relative 1e-10. An offset conversion such as y = 1.8x + 32
        /// gives 33.8 and 35.6 rather than 67.6, so it is excluded.
        /// </summary>
        private static bool IsLinearConversion(Unit from, Unit to) =>
            Units.ConvertUnit(1, from, to, out double one) && double.IsFinite(one) && one > 0 &&
            Units.ConvertUnit(2, from, to, out double two) && Math.Abs(two - (2 * one)) < Math.Abs(one) * 1e-10;

        /// <summary>
        /// Sliders with customization disabled stay subscribed but keep their own presentation.
        /// </summary>
        private void OnCustomizationChanged()
        {
            if (AllowCustomization)
                ApplySettingsPresentation(_customization!.Settings ?? _customization.Defaults);
        }

        private void ApplySettingsPresentation(SliderSettings settings)
        {
            // Set before Increment so that, when an increment is given, the RecalculateFormat call
            // below leaves it in place.
            AutoAdjustIncrement = settings.Increment == null;
            if (settings.Increment != null)
                Increment = settings.Increment.Value;

            // Restoring the captured object rather than a new one keeps ReadSettings reporting the
            // default unit as null.
            DisplayUnit = settings.DisplayUnit == null ? _defaultDisplayUnit! : new UnitBinding { Unit = settings.DisplayUnit.Value };
            // -1 makes the DecimalPlaces setter clear the manual count and switch to automatic
            // decimals.
            DecimalPlaces = settings.DecimalPlaces ?? -1;

            // Apply presentation-only settings directly; the range itself is not re-applied here.
            if (this is Slider slider)
            {
                slider.ShowValue = settings.ShowValue;
                slider.DragUnitsPerPixel = settings.DragUnitsPerPixel;
                slider.WheelIncrement = settings.WheelIncrement;
            }
            else if (this is SliderRange range)
            {
                range.ShowValue = settings.ShowValue;
                // A null AllowWrapping leaves the current wrapping unchanged, whereas the Slider
                // fields above take null as given.
                if (settings.AllowWrapping != null)
                    range.AllowWrapping = settings.AllowWrapping.Value;
            }

            // Recomputes the auto increment and decimals for the new unit before layout and
            // repaint are requested.
            RecalculateFormat();
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        /// <summary>
        /// Opens the settings editor. The menu is available for overridden sliders too.
        /// </summary>
        protected override void OnContextMenu(MouseEvent e)
        {
            if (IsDisposed || _isDragging)
                return;
            // When the drop-down is already open, the right-click is consumed instead of reopening
            // it.
            if (_isDropDownVisible)
            {
                e.Handled = true;
                return;
            }

            Control.ClearFocus();
            HideTooltip();
            _contextMenuLocation = e.Location;
            // The editor is built when the drop-down opens and closes it through HideDropDown.
            DropDownContentFactory = () => new SliderSettingsEditor(this, HideDropDown);
            DropDownMinWidth = 264f;
            DropDownRequestsKeyboardFocus = true;
            ShowDropDown();
            // Marked handled only if the drop-down actually opened.
            e.Handled = _isDropDownVisible;
        }

        protected override PointF GetDropDownPosition(SizeF size, Padding shadow)
        {
            // Places the popup so that the click sits 80% across its visible width and its visible
            // top is 18 units above the click. For example, a visible width of 264 puts the
            // visible left edge 211.2 left of the click. Subtracting the shadow padding keeps the
            // shadow out of that placement.
            var location = GetVisualPosition(_contextMenuLocation);
            float visibleWidth = size.Width - shadow.Left - shadow.Right;
            return new PointF(location.X - visibleWidth * 0.8f - shadow.Left, location.Y - 18f - shadow.Top);
        }
    }
}
