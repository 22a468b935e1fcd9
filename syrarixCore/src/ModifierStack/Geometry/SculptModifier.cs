using System.Collections.Immutable;
using System.Text.Json.Serialization;
using syrarix.Core.Geometry;

namespace syrarix.Core.ModifierStack.Geometry;

/// <summary>
/// One committed brush stroke: its dabs in the order they were applied.
/// </summary>
public sealed record SculptStroke(ImmutableArray<SculptDab> Dabs);

/// <summary>
/// Modifier that replays the recorded brush strokes on its input mesh. The strokes are the
/// whole state, so the result follows from the input on every run.
/// </summary>
public sealed class SculptModifier : ModifierBase, IDisposable
{
    private ImmutableArray<SculptStroke> _strokes = ImmutableArray<SculptStroke>.Empty;

    public SculptModifier()
    {
        Name = "Sculpt";
    }

    /// <summary>Identifies this sculpt across undo records and stack restores.</summary>
    public Guid SculptId { get; set; } = Guid.NewGuid();

    public ImmutableArray<SculptStroke> Strokes
    {
        get => _strokes;
        set
        {
            _strokes = value.IsDefault ? ImmutableArray<SculptStroke>.Empty : value;
            Revision++;
            MarkDirty();
        }
    }

    [JsonIgnore]
    public int StrokeCount => _strokes.Length;

    /// <summary>Counts changes of <see cref="Strokes"/>, so an edit session can tell it is stale.</summary>
    [JsonIgnore]
    public long Revision { get; private set; }

    public SculptEditSession BeginSession(MeshDataState input) => new(this, input.CoreMesh);

    protected override IStackDataState OnExecute(IStackDataState input)
    {
        if (input is not MeshDataState state || _strokes.Length == 0) return input;
        using var session = new SculptEditSession(this, state.CoreMesh);
        return new MeshDataState(session.Snapshot());
    }

    /// <summary>Nothing native is held; the strokes stay for an undo that brings it back.</summary>
    public void Dispose()
    {
    }
}
