/*
 * Declares a sculpting tool that starts on a terrain id with an untyped modifier, stops, undoes
 * strokes and raises Changed for listeners.
 */
using System;

namespace syrarix.Data.Interfaces
{
    public interface ISculptTool
    {
        event EventHandler? Changed;

        SculptBrushSettings Brush { get; }
        object? ActiveModifier { get; }
        string Status { get; }

        void StartSculpt(Guid terrainId, object modifier);
        void StopSculpt();
        void ShowBrushControls();
        void UndoSculptStroke();
    }
}
