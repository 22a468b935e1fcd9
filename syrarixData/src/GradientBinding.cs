/*
 * Models an editable colour gradient as an observable list of position/colour stops, plus numeric
 * bindings for the data range, decimal places and a normalised filter window. Changes to the stop
 * collection, to any hooked stop or to the numeric bindings are relayed as property-change
 * notifications on the gradient. Bulk operations set _suppressNotifications while editing and then
 * raise one notification at the end. Colours come either from linear interpolation between
 * neighbouring stops or, when stepped, from the last stop reached at each position. AddStop
 * inserts in order and Sort restores ascending order, which the interpolating lookups rely on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace syrarix.Data;

[Serializable]

#region inner classes GradientBinding : BindableBase -------------------

public class GradientBinding : BindableBase
{
    #region public constructors

    /// <summary>
    /// The stop collection is created and hooked first, so every stop added later gets its change
    /// handler attached. In each initializer the bounds are set before CurrentValue, so the
    /// starting value is clamped by them. The data range is effectively unbounded with defaults 0
    /// and 1, decimals run from 0 to 4 starting at 1, and the filter window starts fully open.
    /// Handlers are subscribed only after these values are set, so initialisation raises nothing on
    /// the gradient.
    /// </summary>
    public GradientBinding()
    {
        _stops = [];
        _stops.CollectionChanged += Stops_CollectionChanged;

        Name = "Gradient";

        MinValue = new() { MinValue = double.MinValue, MaxValue = double.MaxValue, Increment = 0.1, CurrentValue = 0 };
        MaxValue = new() { MinValue = double.MinValue, MaxValue = double.MaxValue, Increment = 0.1, CurrentValue = 1 };
        Decimal = new() { MinValue = 0, MaxValue = 4, Increment = 1, CurrentValue = 1 };
        FilterStart = new() { MinValue = 0, MaxValue = 1, Increment = 0.01, CurrentValue = 0 };
        FilterEnd = new() { MinValue = 0, MaxValue = 1, Increment = 0.01, CurrentValue = 1 };

        MinValue.PropertyChanged += MinValue_PropertyChanged;
        MaxValue.PropertyChanged += MaxValue_PropertyChanged;
        Decimal.PropertyChanged += Decimal_PropertyChanged;
        FilterStart.PropertyChanged += FilterStart_PropertyChanged;
        FilterEnd.PropertyChanged += FilterEnd_PropertyChanged;
    }



    /// <summary>
    /// Stops are appended in the given order without sorting. An empty name falls back to
    /// "Gradient".
    /// </summary>
    public GradientBinding(IEnumerable<GradientStop> stops, string name = "", bool stepped = false) : this()
    {
        foreach (GradientStop stop in stops)
            Stops.Add(stop);

        Name = (name != "") ? name : "Gradient";
        Stepped = stepped;
    }

    #endregion

    #region public functions

    /// <summary>
    /// Each of these five handlers re-raises a change in its numeric binding under the gradient's
    /// own property name, so listeners on the gradient see, for example, edits to FilterEnd.
    /// </summary>
    private void Decimal_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange("Decimal");
    }

    private void MaxValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange("MaxValue");
    }

    private void FilterStart_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange("FilterStart");
    }

    private void FilterEnd_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange("FilterEnd");
    }

    private void MinValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange("MinValue");
    }

    /// <summary>
    /// Check if a normalized value (0-1) is in the filter range
    /// </summary>
    public bool IsNormalizedValueInFilter(double normalizedValue)
    {
        // Clamping first means out-of-range inputs are tested as the nearest end; for example, 1.3
        // is tested as 1.0.
        normalizedValue = Math.Clamp(normalizedValue, 0.0, 1.0);
        // While the filter is inactive every value passes. Otherwise both window bounds are
        // inclusive.
        return !IsFilterActive ||
               (normalizedValue >= FilterStart.CurrentValue &&
                normalizedValue <= FilterEnd.CurrentValue);
    }

    /// <summary>
    /// Check if a value (in the data range) is in the filter range
    /// </summary>
    public bool IsValueInFilter(double value)
    {
        // NaN never passes, even when no filter is active.
        if (double.IsNaN(value))
            return false;

        // Normalize the value to 0-1 using current MinValue and MaxValue
        double min = MinValue.CurrentValue;
        double max = MaxValue.CurrentValue;

        // A zero or reversed range passes every value rather than dividing by a zero or negative
        // span.
        if (max <= min)
            return true; // No variation, show all

        // For example, min 10, max 30 and value 25 give 0.75, which is then tested against the
        // filter window.
        double normalizedValue = (value - min) / (max - min);
        return IsNormalizedValueInFilter(normalizedValue);
    }

    /// <summary>
    /// A change to any notifying property of a hooked stop, including Selected, is reported as a
    /// change of Stops.
    /// </summary>
    private void GradientStop_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange("Stops");
    }

    /// <summary>
    /// Detaches the handler from stops the event lists as removed and attaches it to added ones,
    /// then reports the collection change.
    /// </summary>
    private void Stops_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (GradientStop removedItem in e.OldItems)
                removedItem.PropertyChanged -= GradientStop_PropertyChanged;
        }
        if (e.NewItems != null)
        {
            foreach (GradientStop newItem in e.NewItems)
                newItem.PropertyChanged += GradientStop_PropertyChanged;
        }

        InvokePropertyChange("Stops");
    }


    /// <summary>
    /// Generate an array of colors from the gradient stops
    /// </summary>
    /// <param name="numberOfColors">Number of colors to generate</param>
    /// <returns>Array of colors</returns>
    public System.Drawing.Color[] ToArray(int numberOfColors)
    {
        // An empty gradient gives an empty array. Stepped gradients take the discrete path before
        // the count is checked.
        if (Stops.Count == 0)
            return [];

        if (Stepped)
            return GenerateSteppedColors(numberOfColors);

        if (numberOfColors <= 0)
            return [];

        // A single colour takes the first stop directly instead of computing a step size from a
        // zero divisor.
        if (numberOfColors == 1)
        {
            return [Stops[0].Color];
        }

        Color[] colors = new Color[numberOfColors];
        // Samples include both ends: for 5 colours, t is 0, 0.25, 0.5, 0.75 and 1.
        float stepSize = 1.0f / (numberOfColors - 1);

        for (int i = 0; i < numberOfColors; i++)
        {
            float t = i * stepSize;
            colors[i] = GetColorAt(t);
        }

        return colors;
    }

    /// <summary>
    /// Get interpolated color at a specific position (0-1)
    /// </summary>
    public System.Drawing.Color GetColorAt(float t)
    {
        // Positions outside 0–1 are pulled to the nearest end before being compared with the
        // stops.
        t = Math.Max(0, Math.Min(1, t));

        if (Stops.Count == 0)
            return Color.Black;

        // Find the two stops to interpolate between
        GradientStop firstStop = Stops[0];
        GradientStop lastStop = Stops[Stops.Count - 1];

        // Positions at or before the first stop, or at or after the last, take that stop's colour
        // unblended. These checks and the scan below treat the list as sorted by position.
        if (t <= firstStop.Position)
            return firstStop.Color;

        if (t >= lastStop.Position)
            return lastStop.Color;

        // Linear interpolation between two nearest stops
        for (int i = 0; i < Stops.Count - 1; i++)
        {
            GradientStop currentStop = Stops[i];
            GradientStop nextStop = Stops[i + 1];

            // For example, stops at 0.2 (red) and 0.6 (blue) with t = 0.5 give localT = 0.75,
            // three quarters of the way to blue.
            if (t >= currentStop.Position && t <= nextStop.Position)
            {
                float localT = (t - currentStop.Position) / (nextStop.Position - currentStop.Position);
                return InterpolateColor(currentStop.Color, nextStop.Color, localT);
            }
        }

        // Fallback for when no adjacent pair brackets t, which can happen if the stops are out of
        // order.
        return lastStop.Color;
    }

    /// <summary>
    /// Generate colors for stepped (discrete) visualization
    /// </summary>
    private Color[] GenerateSteppedColors(int numberOfColors)
    {
        // Sort stops by position
        List<GradientStop> sortedStops = Stops.OrderBy(s => s.Position).ToList();

        // Positions are sampled as in ToArray, but each sample takes the colour of the last sorted
        // stop it has reached, with no blending.
        Color[] colors = new Color[numberOfColors];

        for (int i = 0; i < numberOfColors; i++)
        {
            float t = (float)i / (numberOfColors - 1);

            // Find the stop color at or before this position (no interpolation)
            Color color = sortedStops[0].Color;

            // The last stop only closes the final band. With red at 0, green at 0.5, blue at 1 and
            // five colours, t = 0 and 0.25 give red, while 0.5, 0.75 and 1 give green.
            for (int j = 0; j < sortedStops.Count - 1; j++)
            {
                if (t >= sortedStops[j].Position)
                    color = sortedStops[j].Color;
                else
                    break;
            }

            colors[i] = color;
        }

        return colors;
    }

    /// <summary>
    /// Stops are copied as new GradientStop objects, so the two gradients do not share stops. Only
    /// the current values of MinValue and MaxValue are copied, not their bounds, and they are
    /// clamped by this gradient's own bounds. Stepped goes through its setter, so this gradient's
    /// FixedStepped still overrides the source. The filter window is reset to fully open rather
    /// than copied.
    /// </summary>
    public void CopyFrom(GradientBinding gradientBinding)
    {
        _suppressNotifications = true;

        Stepped = gradientBinding.Stepped;

        Stops.Clear();
        foreach (GradientStop stop in gradientBinding.Stops)
            Stops.Add(new GradientStop(stop.Position, stop.Color, stop.Label));

        Name = gradientBinding.Name;
        MinValue.CurrentValue = gradientBinding.MinValue.CurrentValue;
        MaxValue.CurrentValue = gradientBinding.MaxValue.CurrentValue;
        MinValue.Unit = gradientBinding.Unit;

        ShowLabels = gradientBinding.ShowLabels;

        // Reset filter when importing - we only want appearance properties to transfer
        FilterStart.CurrentValue = 0.0;
        FilterEnd.CurrentValue = 1.0;

        _suppressNotifications = false;

        InvokePropertyChange("Stops");
    }

    /// <summary>
    /// Copies only the visual/appearance properties from another GradientBinding.
    /// Does NOT copy data-specific properties like min/max values.
    /// Use this when you want to apply a color scheme to different data.
    /// </summary>
    public void CopyAppearanceFrom(GradientBinding source)
    {
        // Snapshot source stops BEFORE any modifications
        var sourceStopsSnapshot = source.Stops.Select(stop => new GradientStop(stop.Position, stop.Color, stop.Label)).ToList();

        // The source stops are snapshotted as fresh copies before any edit, so passing this
        // gradient as its own source still rebuilds from its original stops. The try/finally
        // clears the flag even if an edit throws.
        _suppressNotifications = true;
        try
        {
            Stepped = source.Stepped;
            Name = source.Name;

            // Clear and rebuild stops
            for (int i = Stops.Count - 1; i >= 0; i--)
                Stops.RemoveAt(i);

            // The stops above are removed one at a time instead of with Clear, so each removal
            // reports its old stop and that stop's handler is detached. The snapshot copies are
            // added after that.
            foreach (var stop in sourceStopsSnapshot)
                Stops.Add(stop);
        }
        finally
        {
            _suppressNotifications = false;
        }
        InvokePropertyChange("Stops");
    }

    /// <summary>
    /// Unlike CopyFrom, this copies the full numeric bindings, including bounds, increments and the
    /// filter window. It adds the source's stop objects themselves, so both gradients then hold and
    /// react to the same GradientStop instances.
    /// </summary>
    public void ReadAllValuesFromBinding(GradientBinding gradientBinding)
    {
        _suppressNotifications = true;

        Stepped = gradientBinding.Stepped;
        ShowLabels = gradientBinding.ShowLabels;
        Name = gradientBinding.Name;
        Unit = gradientBinding.Unit;
        MinValue.ReadAllValuesFromBinding(gradientBinding.MinValue);
        MaxValue.ReadAllValuesFromBinding(gradientBinding.MaxValue);
        Decimal.ReadAllValuesFromBinding(gradientBinding.Decimal);
        FilterStart.ReadAllValuesFromBinding(gradientBinding.FilterStart);
        FilterEnd.ReadAllValuesFromBinding(gradientBinding.FilterEnd);

        Stops.Clear();
        foreach (var stop in gradientBinding.Stops)
            Stops.Add(stop);

        _suppressNotifications = false;
        InvokePropertyChange("Stops");
    }

    /// <summary>
    /// Keeps an ordered list ordered. A stop at or past the last position is appended; otherwise it
    /// goes before the first stop with a greater position. For example, adding 0.5 to stops 0, 0.5
    /// and 1 places it after the existing 0.5.
    /// </summary>
    public void AddStop(GradientStop gradientStop)
    {
        if (_stops.Count == 0 || _stops[_stops.Count - 1].Position <= gradientStop.Position)
        {
            _stops.Add(gradientStop);
        }
        else
        {
            for (int i = 0; i < _stops.Count; i++)
            {
                if (_stops[i].Position > gradientStop.Position)
                {
                    _stops.Insert(i, gradientStop);
                    return;
                }
            }
        }
    }

    public void AddStop(float position, System.Drawing.Color color)
    {
        AddStop(new GradientStop(position, color));
    }

    public void RemoveAt(int index)
    {
        _stops.RemoveAt(index);
    }

    /// <summary>
    /// Returns whether the order changed. The existing stop objects are moved rather than replaced,
    /// so their handlers stay attached. OrderBy is stable, so stops with equal positions keep their
    /// relative order.
    /// </summary>
    public bool Sort()
    {
        GradientStop[] sortedStops = [.. _stops.OrderBy(s => s.Position)];

        if (!_stops.SequenceEqual(sortedStops))
        {
            _suppressNotifications = true;

            // Each stop is moved into its sorted slot in turn. For positions 0.8, 0.2, 0.5, moving
            // 0.2 to slot 0 gives 0.2, 0.8, 0.5, and moving 0.5 to slot 1 gives 0.2, 0.5, 0.8.
            int insertIndex = 0;
            foreach (GradientStop stop in sortedStops)
            {
                int currentIndex = Stops.IndexOf(stop);
                if (currentIndex != insertIndex)
                    Stops.Move(currentIndex, insertIndex);
                insertIndex++;
            }

            _suppressNotifications = false;
            InvokePropertyChange("Stops");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Needs at least two stops. It passes the live Stops collection, which the overload copies
    /// before rebuilding.
    /// </summary>
    public void ReclassifyGradient(int numberOfGradientStops)
    {
        if (Stops.Count < 2)
            return;

        ReclassifyGradient(numberOfGradientStops, Stops);
    }

    // Create evenly spaced color stops with interpolated colors from input stops
    public void ReclassifyGradient(int numberOfGradientStops, IList<GradientStop> sourceStops)
    {
        // A request for two or fewer stops leaves the gradient unchanged.
        if (numberOfGradientStops <= 2)
            return;

        if (sourceStops == null || sourceStops.Count < 2)
            return;

        _suppressNotifications = true;
        
        // Create a copy of input stops to avoid modifying the collection we're reading from
        IList<GradientStop> inputGradientStops = sourceStops == Stops ? new List<GradientStop>(sourceStops) : sourceStops;
        var newStops = new List<GradientStop>();

        for (int i = 0; i < numberOfGradientStops; i++)
        {
            // For example, 5 stops land at 0, 0.25, 0.5, 0.75 and 1. Each is coloured by
            // interpolating the source pair that brackets it, and the bracket search expects the
            // source in ascending order.
            float targetPosition = (float)i / (numberOfGradientStops - 1);

            // Find which two input stops we're between
            GradientStop? prevStop = null;
            GradientStop? nextStop = null;

            for (int j = 0; j < inputGradientStops.Count - 1; j++)
            {
                if (targetPosition >= inputGradientStops[j].Position &&
                    targetPosition <= inputGradientStops[j + 1].Position)
                {
                    prevStop = inputGradientStops[j];
                    nextStop = inputGradientStops[j + 1];
                    break;
                }
            }

            // If position is outside range, use the closest endpoint
            if (prevStop == null || nextStop == null)
            {
                // A target outside every bracket takes the first source colour if it lies in the
                // lower half and the last colour otherwise. For example, with sources starting at
                // 0.2, target 0 takes the first colour.
                GradientStop closestStop = targetPosition <= 0.5f ? inputGradientStops[0] : inputGradientStops[^1];
                newStops.Add(new GradientStop(targetPosition, closestStop.Color));
                continue;
            }

            // Interpolate between the two stops
            float segmentSize = nextStop.Position - prevStop.Position;
            // Two stops at the same position give a zero-length segment, so localT falls back to 0
            // and the earlier stop's colour is used.
            float localT = segmentSize > 0 ? (targetPosition - prevStop.Position) / segmentSize : 0;

            Color interpolatedColor = InterpolateColor(prevStop.Color, nextStop.Color, localT);
            newStops.Add(new GradientStop(targetPosition, interpolatedColor));
        }

        // Replace stops - safe because we iterated over the copy
        Stops.Clear();
        foreach (GradientStop stop in newStops)
        {
            Stops.Add(stop);
        }

        _suppressNotifications = false;
        InvokePropertyChange("ReclassifyGradient");
    }

    /// <summary>
    /// Each ARGB channel is blended linearly and truncated toward zero; for example, red from 0 to
    /// 255 at t = 0.5 gives 127.
    /// </summary>
    private Color InterpolateColor(Color color1, Color color2, float t)
    {
        float r = color1.R + (color2.R - color1.R) * t;
        float g = color1.G + (color2.G - color1.G) * t;
        float b = color1.B + (color2.B - color1.B) * t;
        float a = color1.A + (color2.A - color1.A) * t;

        return Color.FromArgb((int)a, (int)r, (int)g, (int)b);
    }

    /// <summary>
    /// Mutes an already sampled colour array in place. A window within 0.001 of both ends counts as
    /// no filter, the same tolerance IsFilterActive uses. Otherwise, 10 colours with a 0.25–0.75
    /// window keep indices 2 to 6 and mute 0, 1, 7, 8 and 9.
    /// </summary>
    public static void ApplyFilter(Color[] colors, double filterStart, double filterEnd, Color mutedColor)
    {
        // If the filter covers the whole range or is disabled, return unchanged
        if (filterStart <= 0.001 && filterEnd >= 0.999)
            return;

        // Calculate the range of colors to mute
        int filterStartIndex = (int)(filterStart * colors.Length);
        int filterEndIndex = (int)(filterEnd * colors.Length);

        // Mute colors outside the filter range
        for (int i = 0; i < colors.Length; i++)
        {
            if (i < filterStartIndex || i >= filterEndIndex)
            {
                colors[i] = mutedColor;
            }
        }
    }

    /// <summary>
    /// Mirrors each stop's position on the existing objects (0.2 becomes 0.8), then Sort restores
    /// ascending order. Sort raises its own Stops notification if the order changed, before the
    /// FlipDirection notification.
    /// </summary>
    public void FlipDirection()
    {
        _suppressNotifications = true;

        // Reverse the gradient stops by flipping their positions
        foreach (GradientStop stop in Stops)
        {
            stop.Position = 1.0f - stop.Position;
        }

        Sort();

        _suppressNotifications = false;
        InvokePropertyChange("FlipDirection");
    }

    #endregion

    #region properties

    /// <summary>
    /// A plain auto-property, so changing it raises no notification.
    /// </summary>
    public string Name { get; set; }

    public NumericalBinding MinValue { get; set; }

    public NumericalBinding MaxValue { get; set; }

    private ObservableCollection<GradientStop> _stops;
    public ObservableCollection<GradientStop> Stops
    {
        get => _stops;
        set => SetProperty(ref _stops, value);
    }

    public NumericalBinding Decimal { get; set; }

    private Unit _unit;
    /// <summary>
    /// Setting the unit also pushes it onto both range bindings, whose relays raise MinValue and
    /// MaxValue before Unit is raised.
    /// </summary>
    public Unit Unit
    {
        get { return _unit; }
        set
        {
            MinValue.Unit = value;
            MaxValue.Unit = value;
            SetProperty(ref _unit, value);
        }
    }

    private bool _stepped;

    /// <summary>
    /// When not null, this overrides whatever stepping is requested through Stepped.
    /// </summary>
    private bool? _fixedStepped;

    /// <summary>
    /// Holds the last value requested through Stepped, so it can be re-applied whenever
    /// FixedStepped changes.
    /// </summary>
    private bool _userStepped;

    // if not null stepped gets ignored and _fixedStepped is used. Used with histogramms
    public bool? FixedStepped
    {
        get { return _fixedStepped; }
        set
        {
            // Re-applying the stored request recomputes the effective state. Setting true forces
            // stepping, and setting null brings back the requested value.
            SetProperty(ref _fixedStepped, value);

            Stepped = _userStepped;
        }
    }

    /// <summary>
    /// The getter returns the effective state, not the last request; with FixedStepped false,
    /// setting true still reads false. A notification is raised only when the effective state
    /// changes.
    /// </summary>
    public bool Stepped
    {
        get { return _stepped; }
        set
        {
            _userStepped = value;
            var effectiveStepped = _fixedStepped ?? value;

            if (_stepped != effectiveStepped)
                SetProperty(ref _stepped, effectiveStepped);
        }
    }

    private bool _showLabels = true;
    public bool ShowLabels
    {
        get { return _showLabels; }
        set { SetProperty(ref _showLabels, value); }
    }

    /// <summary>
    /// Lower bound of the filter range (0.0 = beginning of gradient)
    /// </summary>
    public NumericalBinding FilterStart { get; set; }

    /// <summary>
    /// Upper bound of the filter range (1.0 = end of gradient)
    /// </summary>
    public NumericalBinding FilterEnd { get; set; }

    /// <summary>
    /// Returns true if a filter is active (not the full range 0-1)
    /// </summary>
    public bool IsFilterActive => FilterStart.CurrentValue > 0.001 || FilterEnd.CurrentValue < 0.999;

    #endregion
}

#endregion

#region inner classes GradientStop : BindableBase -------------------

/// <summary>
/// Holds one gradient point. Position, Color, Selected and Label raise change notifications, while
/// PixelLocation, Radius and Hover are plain properties and raise none.
/// </summary>
public class GradientStop : BindableBase
{
    public GradientStop()
    {
        Radius = 4;
    }

    public GradientStop(float position, System.Drawing.Color color, string label = null)
        : this()
    {
        // The fields are written directly, so constructing a stop raises no notifications.
        // Position is not range-checked.
        _position = position;
        _color = color;
        _label = label;
    }

    private float _position;
    public float Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    private System.Drawing.Color _color;
    public System.Drawing.Color Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }

    private bool _selected;
    public bool Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    private string _label;
    /// <summary>
    /// Optional text label for categorical/nominal data. 
    /// When set, this stop represents a category with the associated text value.
    /// </summary>
    public string? Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    // Colorscaleeditor related
    public PointF PixelLocation { get; set; }

    public float Radius { get; set; }

    public bool Hover { get; set; }
}

#endregion
