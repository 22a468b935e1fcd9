/*
 * A freehand trace surface: pointer input starts and extends user strokes, erases whole strokes
 * near the pointer, or reports a spot for typing, depending on the selected tool. Agent or user
 * strokes can also be added directly through AddStroke. All strokes share one ordered list. The
 * stroke being dragged is also held in _activeStroke, so move and release events extend a stroke
 * that is already listed and drawn. Each stroke renders as a smoothed quadratic path over an
 * offset, translucent shadow copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using SkiaSharp;

namespace syrarix.UI.Core;

/// <summary>
/// Draw and Erase are aliases with the same values as Pen and Eraser, so a switch case on Pen also
/// matches Draw.
/// </summary>
public enum TraceCanvasTool
{
    Pen,
    Eraser,
    Type,
    Draw = Pen,
    Erase = Eraser
}

public enum TraceParticipant
{
    User,
    Agent
}

/// <summary>
/// Color and width are fixed at construction, but Points stays a mutable list so the canvas can
/// append to it during a drag.
/// </summary>
public sealed class TraceStroke
{
    public TraceStroke(TraceParticipant participant, IEnumerable<PointF> points, SKColor color, float width)
    {
        Participant = participant;
        // ToList builds a new list, so later changes to the caller's sequence do not reach the
        // stroke.
        Points = points.ToList();
        Color = color;
        Width = width;
    }

    public TraceParticipant Participant { get; }
    public List<PointF> Points { get; }
    public SKColor Color { get; }
    public float Width { get; }
}

public class TraceCanvas : Control
{
    /// <summary>
    /// Oldest first; Draw walks this order, so later strokes paint over earlier ones.
    /// </summary>
    private readonly List<TraceStroke> _strokes = new();
    /// <summary>
    /// Set only from a pen press until release, and always refers to the last stroke added to
    /// _strokes at that time.
    /// </summary>
    private TraceStroke? _activeStroke;
    private TraceCanvasTool _tool = TraceCanvasTool.Pen;

    public SKColor UserColor { get; set; } = new(245, 120, 44);
    public SKColor AgentColor { get; set; } = new(40, 150, 220);
    public float UserStrokeWidth { get; set; } = 3.5f;
    public float AgentStrokeWidth { get; set; } = 3f;
    public float EraserRadius { get; set; } = 22f;

    public event Action<PointF>? TypePlacementRequested;
    public event Action<PointF>? PointerMoved;
    public event Action? ExitRequested;

    /// <summary>
    /// A read-only view of the live list, so it reflects strokes added or erased later.
    /// </summary>
    public IReadOnlyList<TraceStroke> Strokes => _strokes;

    public TraceCanvasTool Tool
    {
        get => _tool;
        set
        {
            // Returning early skips the cursor update and MarkDirty when the tool is unchanged.
            if (_tool == value)
            {
                return;
            }

            _tool = value;
            UpdateCursor();
            MarkDirty();
        }
    }

    /// <summary>
    /// Updated on press and move only; the release position is clamped separately and not stored
    /// here.
    /// </summary>
    public PointF LastPointerPosition { get; private set; }

    public TraceCanvas()
    {
        UpdateCursor();
    }

    public override bool CanFocus => true;
    protected override bool HandlesMouseDown => true;
    protected override bool HandlesMouseMove => true;
    protected override bool HandlesMouseUp => true;
    protected override bool HandlesKeyDown => true;

    protected override void OnMouseDown(MouseEvent e)
    {
        SetFocus();
        LastPointerPosition = ClampPoint(e.Location);
        PointerMoved?.Invoke(LastPointerPosition);

        // Type does not capture the mouse, so later moves neither draw nor erase.
        switch (Tool)
        {
            case TraceCanvasTool.Pen:
                StartStroke(TraceParticipant.User, LastPointerPosition);
                // Pen and Eraser both capture; for Eraser, OnMouseMove uses capture ownership to
                // tell a drag from a hover.
                CaptureMouse();
                e.Handled = true;
                break;

            case TraceCanvasTool.Eraser:
                EraseAt(LastPointerPosition);
                CaptureMouse();
                e.Handled = true;
                break;

            case TraceCanvasTool.Type:
                TypePlacementRequested?.Invoke(LastPointerPosition);
                e.Handled = true;
                break;
        }
    }

    protected override void OnMouseMove(MouseEvent e)
    {
        LastPointerPosition = ClampPoint(e.Location);
        PointerMoved?.Invoke(LastPointerPosition);
        UpdateCursor();

        // An active pen stroke takes priority over erasing.
        if (_activeStroke is not null)
        {
            AddPointToStroke(_activeStroke, LastPointerPosition);
            e.Handled = true;
            return;
        }

        // Erasing happens only while this canvas owns capture, so hovering with the eraser removes
        // nothing.
        if (ReferenceEquals(MouseCaptureOwner, this) && Tool == TraceCanvasTool.Eraser)
        {
            EraseAt(LastPointerPosition);
            e.Handled = true;
        }
    }

    protected override void OnMouseUp(MouseEvent e)
    {
        if (_activeStroke is not null)
        {
            // The release point is appended under the same one-unit spacing rule as moves.
            AddPointToStroke(_activeStroke, ClampPoint(e.Location));
            _activeStroke = null;
            ReleaseMouse();
            e.Handled = true;
            return;
        }

        if (ReferenceEquals(MouseCaptureOwner, this))
        {
            ReleaseMouse();
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEvent e)
    {
        if (e.Key == ControlKey.Escape)
        {
            ExitRequested?.Invoke();
            e.Handled = true;
        }
    }

    /// <summary>
    /// When the list is empty, _activeStroke must already be null, so the early return never leaves
    /// a live stroke behind.
    /// </summary>
    public void Clear()
    {
        if (_strokes.Count == 0)
        {
            return;
        }

        _strokes.Clear();
        _activeStroke = null;
        MarkDirty();
    }

    /// <summary>
    /// Points are clamped but not thinned by distance, unlike dragged strokes. Color always follows
    /// the participant; width follows it unless overridden, e.g. Agent with a null width gets 3.
    /// </summary>
    public void AddStroke(TraceParticipant participant, IEnumerable<PointF> points, float? width = null)
    {
        var clampedPoints = points.Select(ClampPoint).ToList();
        if (clampedPoints.Count == 0)
        {
            return;
        }

        var stroke = new TraceStroke(
            participant,
            clampedPoints,
            participant == TraceParticipant.Agent ? AgentColor : UserColor,
            width ?? (participant == TraceParticipant.Agent ? AgentStrokeWidth : UserStrokeWidth));

        _strokes.Add(stroke);
        MarkDirty();
    }

    public override void Measure(SizeF availableSize)
    {
        DesiredSize = availableSize;
    }

    public override void Arrange(RectangleF finalRect)
    {
        Bounds = finalRect;
    }

    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible)
        {
            return null;
        }

        // The right and bottom edges are excluded here, although ClampPoint allows points exactly
        // at Width and Height.
        if (localPoint.X < 0 || localPoint.Y < 0 || localPoint.X >= Bounds.Width || localPoint.Y >= Bounds.Height)
        {
            return null;
        }

        return this;
    }

    public override void Draw(SKCanvas canvas)
    {
        if (!Visible)
        {
            return;
        }

        foreach (var stroke in _strokes)
        {
            DrawStroke(canvas, stroke);
        }

        // Clears the dirty flag set by MarkDirty once every stroke is painted.
        IsDirty = false;
    }

    private void StartStroke(TraceParticipant participant, PointF point)
    {
        _activeStroke = new TraceStroke(
            participant,
            new[] { point },
            participant == TraceParticipant.Agent ? AgentColor : UserColor,
            participant == TraceParticipant.Agent ? AgentStrokeWidth : UserStrokeWidth);

        _strokes.Add(_activeStroke);
        MarkDirty();
    }

    private void AddPointToStroke(TraceStroke stroke, PointF point)
    {
        // A stroke with an empty point list takes the first point without a spacing check.
        if (stroke.Points.Count == 0)
        {
            stroke.Points.Add(point);
            MarkDirty();
            return;
        }

        var last = stroke.Points[^1];
        var dx = point.X - last.X;
        var dy = point.Y - last.Y;
        // Squared distance avoids a square root. From (10,10), the point (10.5,10.5) gives 0.5 and
        // is skipped; (11,10) gives 1 and is added.
        if ((dx * dx) + (dy * dy) < 1f)
        {
            return;
        }

        stroke.Points.Add(point);
        MarkDirty();
    }

    private void EraseAt(PointF point)
    {
        var changed = false;
        // Walking backward keeps RemoveAt from shifting strokes that have not been visited. Every
        // stroke in range is removed whole.
        for (var i = _strokes.Count - 1; i >= 0; i--)
        {
            if (!IsStrokeNearPoint(_strokes[i], point, EraserRadius))
            {
                continue;
            }

            _strokes.RemoveAt(i);
            changed = true;
        }

        if (changed)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Only recorded points are tested, not the segments between them. Distance equal to the radius
    /// counts as a hit. With radius 22 the limit is 484, so an offset of (20,10), giving 500,
    /// misses.
    /// </summary>
    private static bool IsStrokeNearPoint(TraceStroke stroke, PointF point, float radius)
    {
        var radiusSquared = radius * radius;
        foreach (var strokePoint in stroke.Points)
        {
            var dx = strokePoint.X - point.X;
            var dy = strokePoint.Y - point.Y;
            if ((dx * dx) + (dy * dy) <= radiusSquared)
            {
                return true;
            }
        }

        return false;
    }

    private void DrawStroke(SKCanvas canvas, TraceStroke stroke)
    {
        if (stroke.Points.Count == 0)
        {
            return;
        }

        // The shadow is 1.25 wider with a third of the alpha and at least 40: opaque 255 gives 85,
        // and alpha 90 gives 30, raised to 40.
        using var shadowPaint = CreatePaint(stroke.Color.WithAlpha((byte)Math.Max(40, stroke.Color.Alpha / 3)), stroke.Width + 1.25f);
        using var paint = CreatePaint(stroke.Color, stroke.Width);
        using var shadowPath = CreatePath(stroke.Points, 1.35f, -0.85f);
        using var path = CreatePath(stroke.Points, 0f, 0f);

        // The shadow is drawn first so the main stroke paints over it.
        canvas.DrawPath(shadowPath, shadowPaint);
        canvas.DrawPath(path, paint);
    }

    private static SKPaint CreatePaint(SKColor color, float strokeWidth)
    {
        return new SKPaint
        {
            Color = color,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = strokeWidth
        };
    }

    private static SKPath CreatePath(IReadOnlyList<PointF> points, float jitterX, float jitterY)
    {
        var path = new SKPath();

        // A single point becomes a 0.1 diagonal segment so the round caps show a dot.
        if (points.Count == 1)
        {
            var point = Offset(points[0], jitterX, jitterY);
            path.MoveTo(point);
            path.LineTo(point.X + 0.1f, point.Y + 0.1f);
            return path;
        }

        var first = Offset(points[0], jitterX, jitterY);
        path.MoveTo(first);

        // Each segment uses the previous point as control and ends at the midpoint. For A,B,C the
        // path is: move to A, curve to mid(A,B), curve via B to mid(B,C), then a line to C. The
        // first curve is straight because its control equals its start.
        for (var i = 1; i < points.Count; i++)
        {
            var previous = Offset(points[i - 1], jitterX, jitterY);
            var current = Offset(points[i], jitterX, jitterY);
            var mid = new SKPoint((previous.X + current.X) * 0.5f, (previous.Y + current.Y) * 0.5f);
            path.QuadTo(previous, mid);
        }

        var last = Offset(points[^1], jitterX, jitterY);
        path.LineTo(last);
        return path;
    }

    private static SKPoint Offset(PointF point, float x, float y)
    {
        return new SKPoint(point.X + x, point.Y + y);
    }

    private PointF ClampPoint(PointF point)
    {
        // Before layout gives a positive size, points pass through unclamped.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return point;
        }

        return new PointF(
            Math.Clamp(point.X, 0, Bounds.Width),
            Math.Clamp(point.Y, 0, Bounds.Height));
    }

    private void UpdateCursor()
    {
        // The Type tool shows an I-beam; every other tool shows a crosshair.
        CursorChanged?.Invoke(Tool switch
        {
            TraceCanvasTool.Type => CursorType.IBeam,
            _ => CursorType.Crosshair
        });
    }

    public void RefreshCursor()
    {
        UpdateCursor();
    }
}
