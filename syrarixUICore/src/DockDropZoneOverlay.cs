/*
 * Works out and paints thin, translucent rounded bars just inside the faces of a container,
 * showing where a dragged panel would dock. HintRect places a bar along one face,
 * InsetForOccupiedEdges shrinks the container away from edge slices that are already taken,
 * CreateHint bundles a bar with its face and flags, and Draw fills the bars. Hints whose bounds
 * are under one unit on either side are skipped, so a face HintRect cannot place draws nothing.
 */
using System.Collections.Generic;
using System.Drawing;
using System;
using SkiaSharp;

namespace syrarix.UI.Core;

/// Edge hint describing a destination face with the same rule everywhere.
public readonly struct DockDropZoneHint
{
    /// Prospective slice occupied at the destination face.
    public RectangleF Bounds { get; init; }

    /// Destination workspace face.
    public PlaceholderDock Edge { get; init; }

    /// True when the face is already occupied and the payload would share it.
    public bool IsMergeTarget { get; init; }

    /// True for the face currently under the drag center.
    public bool IsActive { get; init; }
}

/// Shared edge-hint visuals for floating-area drops and app nested-dock drops.
public static class DockDropZoneOverlay
{
    /// <summary>
    /// HintThickness is the bar's size across its face, AlongInset caps how far each bar end pulls
    /// in from the container's corners, and EdgeOffset is the gap between the bar and the face
    /// itself.
    /// </summary>
    public const float HintThickness = 10f;
    public const float AlongInset = 56f;
    public const float EdgeOffset = 5f;
    public const float OccupiedClearance = 8f;
    public const float CornerRadius = 4f;

    /// <summary>
    /// Both fills are white; the active hint uses alpha 200 and every other hint alpha 110, so the
    /// face under the drag center stands out.
    /// </summary>
    private static readonly SKColor IdleFill = new SKColor(255, 255, 255, 110);
    private static readonly SKColor ActiveFill = new SKColor(255, 255, 255, 200);

    public static RectangleF HintRect(RectangleF container, PlaceholderDock face)
    {
        // A container under one unit on either side gives RectangleF.Empty, which Draw later
        // skips.
        if (container.Width < 1f || container.Height < 1f)
            return RectangleF.Empty;

        float along = face is PlaceholderDock.Left or PlaceholderDock.Right ? container.Height : container.Width;
        // The inset keeps a bar at least 40 units long where the face allows it. For along = 300,
        // (300 - 40) * 0.5 = 130 is capped to 56, giving a 188-unit bar. For along = 100 the inset
        // is 30 and the bar is 40 long. For along under 40 the inset is 0.
        float inset = Math.Min(AlongInset, Math.Max(0, (along - 40f) * 0.5f));
        // Thickness never exceeds the face length, so on a face 6 units long the bar is 6 thick,
        // not 10.
        float thickness = Math.Min(HintThickness, Math.Max(1f, along));

        // Bottom and Right hints subtract both EdgeOffset and the thickness, so every bar sits 5
        // units inside its face. A face value outside the four edges gives Empty.
        return face switch
        {
            PlaceholderDock.Top => new RectangleF(container.X + inset, container.Y + EdgeOffset, Math.Max(1f, container.Width - inset * 2f), thickness),
            PlaceholderDock.Bottom => new RectangleF(container.X + inset, container.Y + container.Height - EdgeOffset - thickness, Math.Max(1f, container.Width - inset * 2f), thickness),
            PlaceholderDock.Left => new RectangleF(container.X + EdgeOffset, container.Y + inset, thickness, Math.Max(1f, container.Height - inset * 2f)),
            PlaceholderDock.Right => new RectangleF(container.X + container.Width - EdgeOffset - thickness, container.Y + inset, thickness, Math.Max(1f, container.Height - inset * 2f)),
            _ => RectangleF.Empty
        };
    }

    public static RectangleF InsetForOccupiedEdges(
        RectangleF canvas,
        RectangleF? left = null,
        RectangleF? right = null,
        RectangleF? top = null,
        RectangleF? bottom = null)
    {
        // Edges are applied in the order left, right, top, bottom, each clamped to stay inside the
        // rect built so far. Example: canvas X = 0, Width = 800, with a left slice ending at 200
        // gives X = 208 and Width = 592. A right slice starting at 700 then gives Width = 692 -
        // 208 = 484. Slices under one unit wide or high are ignored, and sizes clamp at 0 instead
        // of going negative.
        RectangleF inset = canvas;
        if (left is { Width: >= 1f } leftRect)
        {
            float shift = Math.Max(inset.X, leftRect.Right + OccupiedClearance);
            inset.Width = Math.Max(0, inset.Right - shift);
            inset.X = shift;
        }
        if (right is { Width: >= 1f } rightRect)
        {
            float shift = Math.Min(inset.Right, rightRect.Left - OccupiedClearance);
            inset.Width = Math.Max(0, shift - inset.X);
        }
        if (top is { Height: >= 1f } topRect)
        {
            float shift = Math.Max(inset.Y, topRect.Bottom + OccupiedClearance);
            inset.Height = Math.Max(0, inset.Bottom - shift);
            inset.Y = shift;
        }
        if (bottom is { Height: >= 1f } bottomRect)
        {
            float shift = Math.Min(inset.Bottom, bottomRect.Top - OccupiedClearance);
            inset.Height = Math.Max(0, shift - inset.Y);
        }
        return inset;
    }

    public static DockDropZoneHint CreateHint(RectangleF container, PlaceholderDock destinationEdge, bool isMergeTarget, bool isActive)
        => new()
        {
            Bounds = HintRect(container, destinationEdge),
            Edge = destinationEdge,
            IsMergeTarget = isMergeTarget,
            IsActive = isActive
        };

    /// <summary>
    /// Does nothing for a null canvas or an empty list. One paint is reused for every hint and
    /// freed when the method returns.
    /// </summary>
    public static void Draw(SKCanvas? canvas, IReadOnlyList<DockDropZoneHint>? hints)
    {
        if (canvas == null || hints == null || hints.Count == 0)
            return;

        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        for (int i = 0; i < hints.Count; i++)
        {
            DockDropZoneHint hint = hints[i];
            // Zero-size hints, including the Empty rects from HintRect, are not drawn.
            if (hint.Bounds.Width < 1f || hint.Bounds.Height < 1f)
                continue;

            fill.Color = hint.IsActive ? ActiveFill : IdleFill;
            var rr = new SKRoundRect(
                new SKRect(hint.Bounds.Left, hint.Bounds.Top, hint.Bounds.Right, hint.Bounds.Bottom),
                CornerRadius,
                CornerRadius);
            canvas.DrawRoundRect(rr, fill);
        }
    }
}
