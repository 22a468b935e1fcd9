/*
 * Holds a notifying numeric value with a display range, an outer allowed range, an optional
 * non-negative rule, a step increment and a unit. MinValue and MaxValue clamp against each other,
 * and CurrentValue is clamped first to that range and then to the allowed range. The copy paths
 * set the bounds before the current value, so the new range clamps it, and they widen MinValue
 * first so an old minimum cannot pull a new maximum up. SaveDefaultValues records one snapshot
 * that RestoreDefaultValues returns to.
 */
using System;
using System.Collections.Generic;

namespace syrarix.Data;

[Serializable]
public class NumericalBinding : BindableBase
{
    #region Properties

    private string _name;

    public string Name
    {
        get { return _name; }
        set { SetProperty(ref _name, value); }
    }

    /// <summary>
    /// Takes effect only the next time a bound or the current value is assigned; setting it does
    /// not adjust existing values.
    /// </summary>
    public bool NonNegative { get; set; }

    /// <summary>
    /// These outer limits are applied after MinValue and MaxValue and, unlike those, do not clamp
    /// each other.
    /// </summary>
    public double MinAllowedValue { get; set; } = double.MinValue;
    public double MaxAllowedValue { get; set; } = double.MaxValue;

    private double? _increment;

    public double? Increment
    {
        get { return _increment; }
        set { SetProperty(ref _increment, value); }
    }
    private double _currentValue = 50;
    /// <summary>
    /// Both bounds start infinite, so a fresh binding accepts any current value. The current value
    /// itself starts at 50.
    /// </summary>
    private double _maxValue = double.PositiveInfinity;

    public double MaxValue
    {
        get { return _maxValue; }
        set
        {            
            // A new maximum below the current minimum is raised to it; for example, with min 5,
            // setting max to 2 gives max 5.
            if (value < MinValue)
                value = MinValue;
            
            if (NonNegative && value < 0)
                value = 0;
            
            SetProperty(ref _maxValue, value);
        }
    }

    private double _minValue = double.NegativeInfinity;

    public double MinValue
    {
        get { return _minValue; }
        set
        {
            // Mirror of the maximum rule: a new minimum above the current maximum is lowered to
            // it.
            if (value > MaxValue)
                value = MaxValue;
            
            if (NonNegative && value < 0)
                value = 0;
            
            SetProperty(ref _minValue, value);
        }
    }

    public double CurrentValue
    {
        get { return _currentValue; }
        // For a range of 0–10 and allowed limits 2–100, assigning 12 becomes 10 and stays 10,
        // while assigning 1 stays 1 after the first clamp and then becomes 2.
        set
        {
            // Apply MinValue/MaxValue boundaries
            var newValue = Math.Max(MinValue, Math.Min(value, MaxValue));

            // Apply MinAllowedValue/MaxAllowedValue boundaries
            newValue = Math.Max(MinAllowedValue, Math.Min(newValue, MaxAllowedValue));

            // Apply NonNegative constraint if needed
            if (NonNegative && newValue < 0) newValue = 0;

            // Compared before SetProperty overwrites the field, so varying mode ends only when the
            // clamped value really differs.
            var valueChanged = newValue != _currentValue;
            
            SetProperty(ref _currentValue, newValue);

            // Automatically exit varying mode when the value changes
            if (_isVarying && valueChanged)
                IsVarying = false;

            // Without an increment, one is derived from the range width, or from the current value
            // when the width is infinite; a fresh binding therefore uses 50. Once set, the
            // increment is kept.
            if (!Increment.HasValue)
            {
                var rangeValue = Math.Abs(MaxValue - MinValue);
                if (double.IsInfinity(rangeValue)) rangeValue = _currentValue;

                Increment = Units.CalculateRequiredIncrement(rangeValue, out _);
            }
        }
    }

    private bool _isVarying;

    public bool IsVarying
    {
        get { return _isVarying; }
        set { SetProperty(ref _isVarying, value); }
    }

    /// <summary>
    /// Null until SaveDefaultValues runs; then it holds the snapshot keyed by name.
    /// </summary>
    private IDictionary<string, double> _defaultSettings;

    private Unit _unit;
    public Unit Unit
    {
        get { return _unit; }
        set { SetProperty(ref _unit, value); }
    }

    #endregion

    #region Constructors

    public NumericalBinding()
    {
    }

    /// <summary>
    /// NonNegative is copied before the bounds so it applies to them. MaxValue is set while
    /// MinValue is still negative infinity, so the copied maximum is not clamped, and CurrentValue
    /// comes last so the copied bounds apply to it.
    /// </summary>
    public NumericalBinding(NumericalBinding numericalBinding)
    {
        Name = numericalBinding.Name;
        NonNegative = numericalBinding.NonNegative;
        MinAllowedValue = numericalBinding.MinAllowedValue;
        MaxAllowedValue = numericalBinding.MaxAllowedValue;
        Increment = numericalBinding.Increment;
        MaxValue = numericalBinding.MaxValue;
        MinValue = numericalBinding.MinValue;
        Unit = numericalBinding.Unit;
        CurrentValue = numericalBinding.CurrentValue;
    }

    /// <summary>
    /// MinValue is reset to negative infinity before the bounds are copied, so an old minimum of
    /// 100 cannot clamp an incoming maximum of 50.
    /// </summary>
    public void ReadAllValuesFromBinding(NumericalBinding numericalBinding)
    {
        Name = numericalBinding.Name;
        NonNegative = numericalBinding.NonNegative;
        MinAllowedValue = numericalBinding.MinAllowedValue;
        MaxAllowedValue = numericalBinding.MaxAllowedValue;
        Increment = numericalBinding.Increment;
        MinValue = double.NegativeInfinity;
        MaxValue = numericalBinding.MaxValue;
        MinValue = numericalBinding.MinValue;
        Unit = numericalBinding.Unit;
        CurrentValue = numericalBinding.CurrentValue;
    }
    #endregion

    #region Methods

    /// <summary>
    /// The maximum is scaled first so a growing minimum is not clamped by the old maximum. For
    /// example, factor 2 on 1–5 with value 3 gives 2–10 with value 6.
    /// </summary>
    public void Rescale(double factor)
    {
        MaxValue *= factor;
        MinValue *= factor;
        CurrentValue *= factor;
    }
    /// <summary>
    /// Only the first call records anything; later calls leave the snapshot untouched. A missing
    /// increment is first derived from the current value.
    /// </summary>
    public void SaveDefaultValues()
    {
        if (_defaultSettings == null)
        {
            if (!Increment.HasValue)
                Increment = Units.CalculateRequiredIncrement(_currentValue, out _);

            _defaultSettings = new Dictionary<string, double>
            {
                {"MaxValue", MaxValue},
                {"MinValue", MinValue},
                {"InitialValue", CurrentValue},
                {"Increment", Increment.Value}

            };
        }
    }

    public void RestoreDefaultValues()
    {
        // Does nothing until SaveDefaultValues has run.
        if (_defaultSettings != null)
        {
            Increment = _defaultSettings["Increment"];
            // The bounds are restored before the current value, so it is clamped by the restored
            // bounds. MinValue is cleared first so the current min cannot clamp the restored max.
            MinValue = double.NegativeInfinity;
            MaxValue = _defaultSettings["MaxValue"];
            MinValue = _defaultSettings["MinValue"];
            CurrentValue = _defaultSettings["InitialValue"];
        }
    }

    #endregion
}
