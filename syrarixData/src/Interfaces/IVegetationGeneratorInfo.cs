/*
 * Describes vegetation generators for panel binding with two readonly structs. Both are generic
 * over the parameter type. The list form carries a name, a visibility flag and a source-missing
 * flag. The selection form carries only the editable placement settings, with defaults. Both
 * constructors copy their arguments unchanged and check nothing.
 */
using System;

namespace syrarix.Data.Interfaces;

/// <summary>
/// Lightweight descriptor of a vegetation generator for UI binding (panel lists).
/// </summary>
public readonly struct VegetationGeneratorInfo<TParameters>
{
    /// <summary>
    /// Nothing is validated here: a null name stays null, and ScaleMin above ScaleMax is kept as
    /// given.
    /// </summary>
    public VegetationGeneratorInfo(
        Guid id,
        string name,
        TParameters parameters,
        VegetationMode mode,
        double spacing,
        double jitter,
        double scaleMin,
        double scaleMax,
        int count,
        bool isVisible,
        bool sourceMissing)
    {
        Id = id;
        Name = name;
        Params = parameters;
        Mode = mode;
        Spacing = spacing;
        Jitter = jitter;
        ScaleMin = scaleMin;
        ScaleMax = scaleMax;
        Count = count;
        IsVisible = isVisible;
        SourceMissing = sourceMissing;
    }

    public Guid Id { get; }
    public string Name { get; }
    public TParameters Params { get; }
    public VegetationMode Mode { get; }
    public double Spacing { get; }
    public double Jitter { get; }
    public double ScaleMin { get; }
    public double ScaleMax { get; }
    public int Count { get; }
    public bool IsVisible { get; }
    public bool SourceMissing { get; }
}

/// <summary>
/// Lightweight descriptor of a vegetation generator for UI binding (panel controls).
/// </summary>
public readonly struct VegetationSelectionInfo<TParameters>
{
    /// <summary>
    /// The defaults are Point mode, zero spacing and jitter, scale 0.8 to 1.2, and count 1. Note
    /// that default(VegetationSelectionInfo&lt;T&gt;) skips this constructor and yields scale 0 to
    /// 0, count 0, and the enum's zero mode.
    /// </summary>
    public VegetationSelectionInfo(
        Guid id,
        TParameters parameters,
        VegetationMode mode = VegetationMode.Point,
        double spacing = 0,
        double jitter = 0,
        double scaleMin = 0.8,
        double scaleMax = 1.2,
        int count = 1)
    {
        Id = id;
        Params = parameters;
        Mode = mode;
        Spacing = spacing;
        Jitter = jitter;
        ScaleMin = scaleMin;
        ScaleMax = scaleMax;
        Count = count;
    }

    public Guid Id { get; }
    public TParameters Params { get; }
    public VegetationMode Mode { get; }
    public double Spacing { get; }
    public double Jitter { get; }
    public double ScaleMin { get; }
    public double ScaleMax { get; }
    public int Count { get; }
}
