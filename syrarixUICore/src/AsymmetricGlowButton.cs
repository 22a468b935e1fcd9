/*
 * Draws a button with two-tone corner glows and an animated hover outline. It also keeps a margin
 * of GlowInsetX by GlowInsetY around the visible body, so the glow has room to spread. Measure
 * adds that margin to the content size. Arrange and Draw place the base button inside the inset
 * visual rect. Mouse enter and leave set a target hover progress and register the control with
 * AnimationManager, and UpdateAnimation then moves the progress toward that target each frame.
 * Draw paints three layers in order: blurred outer glow, the button body, then rim highlights and
 * the tapered hover strokes.
 */
using System;
using System.Drawing;
using SkiaSharp;
using syrarix.Data;

namespace syrarix.UI.Core;

/// <summary>
/// Every layout, hit-test and tooltip rectangle comes from GetVisualRect. Keep them consistent when
/// changing the insets, or the glow margin will start to catch clicks or shift the content.
/// </summary>
public class AsymmetricGlowButton : Button
{
    /// <summary>
    /// When false, both effective insets become zero, so the button takes only its content size and
    /// no glow or hover outline is drawn.
    /// </summary>
    public bool GlowAnimationEnabled { get; set; } = true;
    /// <summary>
    /// Horizontal margin reserved on each side for the glow. Negative values are treated as zero by
    /// GetEffectiveInsetX.
    /// </summary>
    public float GlowInsetX { get; set; } = 14f;
    public float GlowInsetY { get; set; } = 26f;
    /// <summary>
    /// Top-left corner colour. In light themes GetGlowColor blends it a third of the way toward
    /// white before use.
    /// </summary>
    public SKColor MagentaGlow { get; set; } = new SKColor(205, 62, 255);
    /// <summary>
    /// Bottom-right corner colour, handled the same way as MagentaGlow.
    /// </summary>
    public SKColor BlueGlow { get; set; } = new SKColor(84, 88, 255);

    /// <summary>
    /// Fraction of the rim width that the top and bottom edge strokes cover, measured from the
    /// glowing corner. Both the static corner glow and the hover path start at this point.
    /// </summary>
    private const float PrimaryHoverEdgeFraction = 0.58f;
    /// <summary>
    /// Fraction of the width, measured from the same side, at which the hover path ends on the
    /// opposite edge.
    /// </summary>
    private const float OppositeHoverEdgeFraction = 0.26f;
    /// <summary>
    /// Arc-length step in pixels between samples of the tapered hover shape.
    /// </summary>
    private const float HoverSampleLength = 1.2f;
    /// <summary>
    /// Maximum length over which each end of a hover stroke fades in, in pixels.
    /// </summary>
    private const float HoverTaperLength = 44f;

    /// <summary>
    /// True while this control is registered for hover animation, which stops
    /// StartHoverOutlineAnimation from registering it twice.
    /// </summary>
    private bool _hoverOutlineAnimationRegistered;
    /// <summary>
    /// Current hover reveal in the range 0 to 1. It is eased toward _targetHoverOutlineProgress by
    /// UpdateAnimation.
    /// </summary>
    private float _hoverOutlineProgress;
    private float _targetHoverOutlineProgress;

    public AsymmetricGlowButton(string text = "", BooleanBinding? binding = null)
        : base(text, binding)
    {
    }

    /// <summary>
    /// Returns true while either the base animation or the hover progress still needs frames.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        bool active = base.UpdateAnimation(deltaTime);

        // A hidden or glow-disabled button snaps the progress to 0 and drops its registration
        // flag. The target is kept, so the next enter or leave starts from zero.
        if (!GlowAnimationEnabled || !Visible)
        {
            _hoverOutlineAnimationRegistered = false;
            _hoverOutlineProgress = 0f;
            return active;
        }

        bool hoverAnimating = false;
        // The 0.001 tolerance stops the loop from chasing float error.
        if (Math.Abs(_hoverOutlineProgress - _targetHoverOutlineProgress) > 0.001f)
        {
            int direction = Math.Sign(_targetHoverOutlineProgress - _hoverOutlineProgress);
            // Moves at a constant 4.2 units per second. For example, with deltaTime 0.1 the
            // progress goes from 0 to 0.42, and a full reveal takes about 0.24 s.
            _hoverOutlineProgress += direction * deltaTime * 4.2f;
            // Clamping at the target prevents overshoot. Without it a large frame step would carry
            // the progress past 1 or below 0.
            _hoverOutlineProgress = direction > 0
                ? Math.Min(_hoverOutlineProgress, _targetHoverOutlineProgress)
                : Math.Max(_hoverOutlineProgress, _targetHoverOutlineProgress);
            hoverAnimating = Math.Abs(_hoverOutlineProgress - _targetHoverOutlineProgress) > 0.001f;
            // Clearing the flag once the target is reached lets the next mouse event register the
            // control again.
            _hoverOutlineAnimationRegistered = hoverAnimating;
            MarkDirty();
        }
        else
        {
            _hoverOutlineAnimationRegistered = false;
        }

        return active || hoverAnimating;
    }

    /// <summary>
    /// Draws the glow behind the body, the body itself, then the rims and hover outline on top, so
    /// the highlights are not covered by the base fill.
    /// </summary>
    public override void Draw(SKCanvas canvas)
    {
        SKRect rect = GetVisualRect();
        if (CanDrawGlow)
        {
            DrawOuterGlow(canvas, rect);
        }

        // The base Draw works from Bounds, so Bounds is swapped to a zero-origin rect of the
        // visual size while the canvas is translated. Both are restored afterwards, so layout
        // still sees the full outer bounds.
        RectangleF oldBounds = Bounds;
        canvas.Save();
        canvas.Translate(rect.Left, rect.Top);
        Bounds = new RectangleF(0f, 0f, rect.Width, rect.Height);
        base.Draw(canvas);
        Bounds = oldBounds;
        canvas.Restore();

        if (CanDrawGlow)
        {
            DrawRimHighlights(canvas, rect);
        }

        // The 0.01 threshold skips drawing when the outline would be invisible, for example during
        // the last frames of a fade-out.
        if (_hoverOutlineProgress > 0.01f)
        {
            DrawHoverOutline(canvas, rect);
        }
    }

    /// <summary>
    /// Needs more than 8 pixels in each dimension, measured on the full outer Bounds rather than
    /// the inset rect.
    /// </summary>
    private bool CanDrawGlow => GlowAnimationEnabled && Visible && Bounds.Width > 8f && Bounds.Height > 8f;

    /// <summary>
    /// Reports the content size plus the glow margin on each side, capped to the available size, or
    /// the fixed size when one is set.
    /// </summary>
    public override void Measure(SizeF availableSize)
    {
        if (!Visible)
        {
            DesiredSize = SizeF.Empty;
            return;
        }

        float insetX = GetEffectiveInsetX();
        float insetY = GetEffectiveInsetY();
        // A fixed size is still capped by the available space while the content is being measured.
        float boundsWidth = FixedWidth.HasValue ? Math.Min(FixedWidth.Value, availableSize.Width) : availableSize.Width;
        float boundsHeight = FixedHeight.HasValue ? Math.Min(FixedHeight.Value, availableSize.Height) : availableSize.Height;
        // Example: with 300x100 available and insets 14 and 26, the content area is 272x48. It is
        // clamped at zero when the insets exceed the space.
        float width = Math.Max(0f, boundsWidth - insetX * 2f);
        float height = Math.Max(0f, boundsHeight - insetY * 2f);

        // Padding is subtracted inside the inset area, so Content never sees the glow margin.
        Content.Measure(new SizeF(Math.Max(0, width - Padding.Left - Padding.Right), Math.Max(0, height - Padding.Top - Padding.Bottom)));

        // A fixed width gives the content everything inside the insets. Otherwise it gets its
        // desired size plus padding, capped to the inset width.
        float contentWidth = FixedWidth.HasValue ? Math.Max(0f, FixedWidth.Value - insetX * 2f) : Math.Min(Content.DesiredSize.Width + Padding.Left + Padding.Right, width);
        float contentHeight = FixedHeight.HasValue ? Math.Max(0f, FixedHeight.Value - insetY * 2f) : Math.Min(Content.DesiredSize.Height + Padding.Top + Padding.Bottom, height);

        // A fixed dimension is reported as is, even if it exceeds availableSize. Only the
        // content-driven case is capped.
        DesiredSize = new SizeF(
            FixedWidth.HasValue ? FixedWidth.Value : Math.Min(contentWidth + insetX * 2f, availableSize.Width),
            FixedHeight.HasValue ? FixedHeight.Value : Math.Min(contentHeight + insetY * 2f, availableSize.Height));
    }

    /// <summary>
    /// Content is arranged in coordinates relative to the visual rect, because Draw translates the
    /// canvas to that rect before the base button draws.
    /// </summary>
    public override void Arrange(RectangleF finalRect)
    {
        if (!Visible) return;

        Bounds = finalRect;
        SKRect rect = GetVisualRect();

        Content.Arrange(new RectangleF(Padding.Left, Padding.Top, Math.Max(0f, rect.Width - Padding.Left - Padding.Right), Math.Max(0f, rect.Height - Padding.Top - Padding.Bottom)));
    }

    /// <summary>
    /// The target is set before StartHoverOutlineAnimation so that the next UpdateAnimation already
    /// moves toward it.
    /// </summary>
    protected override void OnMouseEnter(MouseEvent e)
    {
        _targetHoverOutlineProgress = 1f;
        StartHoverOutlineAnimation();
        base.OnMouseEnter(e);
        MarkDirty();
    }

    protected override void OnMouseLeave(MouseEvent e)
    {
        _targetHoverOutlineProgress = 0f;
        StartHoverOutlineAnimation();
        base.OnMouseLeave(e);
        MarkDirty();
    }

    /// <summary>
    /// Registers once per animation run. UpdateAnimation clears the flag when the progress reaches
    /// its target.
    /// </summary>
    private void StartHoverOutlineAnimation()
    {
        // Hidden or disabled buttons are not registered. UpdateAnimation resets the progress for
        // them anyway.
        if (_hoverOutlineAnimationRegistered || !GlowAnimationEnabled || !Visible)
        {
            return;
        }

        _hoverOutlineAnimationRegistered = true;
        AnimationManager.Register(this);
        // Signals any subscriber that a frame loop is needed, after registration.
        NeedsAnimation?.Invoke();
    }

    /// <summary>
    /// Returns the body rect inside the glow margin, in local coordinates.
    /// </summary>
    private SKRect GetVisualRect()
    {
        float insetX = GetEffectiveInsetX();
        float insetY = GetEffectiveInsetY();
        // Right and bottom never fall below left and top. Example: Bounds 20x40 with inset 14
        // gives right = max(14, 6) = 14, so the rect is zero wide rather than inverted.
        return new SKRect(insetX, insetY, Math.Max(insetX, Bounds.Width - insetX), Math.Max(insetY, Bounds.Height - insetY));
    }

    /// <summary>
    /// Tooltips anchor to the visible body, not to the glow margin.
    /// </summary>
    protected override RectangleF GetTooltipAnchorBounds()
    {
        SKRect rect = GetVisualRect();
        return new RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    private float GetEffectiveInsetX()
    {
        return GlowAnimationEnabled ? Math.Max(0f, GlowInsetX) : 0f;
    }

    private float GetEffectiveInsetY()
    {
        return GlowAnimationEnabled ? Math.Max(0f, GlowInsetY) : 0f;
    }

    /// <summary>
    /// Wide, strongly blurred corner strokes, drawn before the body so the glow appears to come
    /// from behind it.
    /// </summary>
    private void DrawOuterGlow(SKCanvas canvas, SKRect rect)
    {
        float radius = Math.Max(CornerRadius, 4f);
        SKRect innerRect = GetRimRect(rect);
        DrawCornerGlow(canvas, innerRect, radius, CornerQuadrant.TopLeft, GetGlowColor(MagentaGlow), ThemeAlpha(38f, 48f), 12f, 5.2f);
        DrawCornerGlow(canvas, innerRect, radius, CornerQuadrant.BottomRight, GetGlowColor(BlueGlow), ThemeAlpha(36f, 46f), 12f, 5.3f);
    }

    /// <summary>
    /// Narrow, lightly blurred strokes plus a sharp core, drawn over the body edge.
    /// </summary>
    private void DrawRimHighlights(SKCanvas canvas, SKRect rect)
    {
        float radius = Math.Max(CornerRadius, 4f);
        SKRect innerRect = GetRimRect(rect);
        DrawCornerGlow(canvas, innerRect, radius, CornerQuadrant.TopLeft, GetGlowColor(MagentaGlow), ThemeAlpha(46f, 56f), 2.8f, 1.7f, true);
        DrawCornerGlow(canvas, innerRect, radius, CornerQuadrant.BottomRight, GetGlowColor(BlueGlow), ThemeAlpha(44f, 54f), 3f, 1.9f, true);
    }

    /// <summary>
    /// The alpha of 104 is the base for both layers. DrawHoverPath scales it per theme.
    /// </summary>
    private void DrawHoverOutline(SKCanvas canvas, SKRect rect)
    {
        float radius = Math.Max(CornerRadius, 4f);
        byte alpha = ToAlpha(104f);
        SKRect innerRect = GetRimRect(rect);
        DrawTopLeftHoverOutline(canvas, innerRect, radius, _hoverOutlineProgress, alpha);
        DrawBottomRightHoverOutline(canvas, innerRect, radius, _hoverOutlineProgress, alpha);
    }

    /// <summary>
    /// Pulls the left and right sides in by half a pixel so strokes sit on the body edge rather
    /// than just outside it.
    /// </summary>
    private static SKRect GetRimRect(SKRect rect)
    {
        const float outlineGapX = 0.5f;
        return new SKRect(rect.Left + outlineGapX, rect.Top, rect.Right - outlineGapX, rect.Bottom);
    }

    /// <summary>
    /// Draws the left-side hover arc. It runs from 58% along the top edge, around the top-left
    /// corner, down the left side, and ends 26% along the bottom.
    /// </summary>
    private static void DrawTopLeftHoverOutline(SKCanvas canvas, SKRect rect, float radius, float progress, byte alpha)
    {
        progress = Math.Clamp(progress, 0f, 1f);
        if (progress <= 0f)
        {
            return;
        }

        // start and fullEnd match the two ends of CreateTopLeftRimPath. They set the reach of the
        // radial fade centred on the corner.
        SKPoint start = new SKPoint(rect.Left + rect.Width * PrimaryHoverEdgeFraction, rect.Top);
        SKPoint fullEnd = new SKPoint(rect.Left + rect.Width * OppositeHoverEdgeFraction, rect.Bottom);
        SKPoint cornerPeak = new SKPoint(rect.Left, rect.Top);
        using SKPath path = CreateTopLeftRimPath(rect, radius);
        DrawHoverPath(canvas, path, start, fullEnd, cornerPeak, progress, alpha);
    }

    /// <summary>
    /// Mirror of the top-left outline. It starts on the bottom edge near the bottom-right corner
    /// and rises along the right side to the top edge.
    /// </summary>
    private static void DrawBottomRightHoverOutline(SKCanvas canvas, SKRect rect, float radius, float progress, byte alpha)
    {
        progress = Math.Clamp(progress, 0f, 1f);
        if (progress <= 0f)
        {
            return;
        }

        SKPoint start = new SKPoint(rect.Right - rect.Width * PrimaryHoverEdgeFraction, rect.Bottom);
        SKPoint fullEnd = new SKPoint(rect.Right - rect.Width * OppositeHoverEdgeFraction, rect.Top);
        SKPoint cornerPeak = new SKPoint(rect.Right, rect.Bottom);
        using SKPath path = CreateBottomRightRimPath(rect, radius);
        DrawHoverPath(canvas, path, start, fullEnd, cornerPeak, progress, alpha);
    }

    /// <summary>
    /// Draws a soft blurred layer and then a thin sharp line along the same revealed length of the
    /// path. Both layers are brightest near the corner.
    /// </summary>
    private static void DrawHoverPath(
        SKCanvas canvas,
        SKPath path,
        SKPoint start,
        SKPoint fullEnd,
        SKPoint cornerPeak,
        float progress,
        byte alpha)
    {
        using SKPathMeasure measure = new SKPathMeasure(path, false, 1f);
        float fullLength = measure.Length;
        // The reveal grows from the path start, so at progress 0.5 only the first half of the arc,
        // near the primary corner, is drawn.
        float revealLength = fullLength * Math.Clamp(progress, 0f, 1f);
        if (fullLength <= 0f || revealLength < 0.5f)
        {
            return;
        }

        SKColor color = GetHoverOutlineColor();
        // Example in dark mode: 104 * 0.42 = 43.68, which ToAlpha truncates to 43.
        float glowAlpha = IsDarkMode ? alpha * 0.42f : alpha * 0.22f;
        using SKShader glowShader = CreateCornerPeakShader(cornerPeak, start, fullEnd, color, ToAlpha(glowAlpha));
        // Arc-length position nearest the corner point. GetHoverWidthScale uses it to make the
        // stroke widest there.
        float cornerDistance = FindClosestDistanceOnPath(measure, fullLength, cornerPeak);
        DrawTaperedHoverPath(canvas, measure, fullLength, revealLength, cornerDistance, 2.3f, 1.1f, glowShader);

        using SKShader lineShader = CreateCornerPeakShader(cornerPeak, start, fullEnd, color, IsDarkMode ? alpha : ToAlpha(132f));
        // In light mode the line uses a fixed alpha of 132 instead of the passed alpha.
        DrawTaperedHoverPath(canvas, measure, fullLength, revealLength, cornerDistance, 0.85f, 0f, lineShader);
    }

    /// <summary>
    /// Fills a variable-width outline of the revealed path with the given shader. A positive
    /// blurSigma softens it into a glow.
    /// </summary>
    private static void DrawTaperedHoverPath(
        SKCanvas canvas,
        SKPathMeasure measure,
        float fullLength,
        float revealLength,
        float cornerDistance,
        float maxStrokeWidth,
        float blurSigma,
        SKShader shader)
    {
        // The tapers take up at most 48% of the length at each end, so short paths still reach
        // full width in the middle.
        float fullTaperLength = Math.Min(HoverTaperLength, fullLength * 0.48f);
        // Tapers the moving head of the stroke. It is at least 1 pixel so the SmoothStep range
        // stays non-degenerate.
        float revealTaperLength = Math.Min(HoverTaperLength, Math.Max(1f, revealLength * 0.48f));
        float peakDistance = Math.Clamp(cornerDistance, 0f, fullLength);
        using SKPath? path = CreateTaperedHoverShape(
            measure,
            fullLength,
            revealLength,
            peakDistance,
            fullTaperLength,
            revealTaperLength,
            maxStrokeWidth);
        if (path == null)
        {
            return;
        }

        using SKImageFilter? blur = blurSigma > 0f ? SKImageFilter.CreateBlur(blurSigma, blurSigma) : null;
        using SKPaint paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            ImageFilter = blur,
            BlendMode = GlowBlendMode,
            Shader = shader,
        };
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Builds a closed polygon by offsetting sampled points to each side along the path normal. It
    /// walks forward along one side and back along the other. Returns null with fewer than two
    /// usable samples.
    /// </summary>
    private static SKPath? CreateTaperedHoverShape(
        SKPathMeasure measure,
        float fullLength,
        float revealLength,
        float cornerDistance,
        float taperLength,
        float revealTaperLength,
        float maxStrokeWidth)
    {
        // Example: a reveal of 120 gives ceil(100) = 100 samples, or 101 points. The count is held
        // between 8 and 640.
        int samples = Math.Clamp((int)Math.Ceiling(revealLength / HoverSampleLength), 8, 640);
        SKPoint[] leftPoints = new SKPoint[samples + 1];
        SKPoint[] rightPoints = new SKPoint[samples + 1];
        int pointCount = 0;

        for (int i = 0; i <= samples; i++)
        {
            float distance = revealLength * i / samples;
            // Samples the measure fails to return, or those with a zero tangent, are skipped.
            // pointCount then counts only the stored pairs.
            if (!measure.GetPositionAndTangent(distance, out SKPoint point, out SKPoint tangent))
            {
                continue;
            }

            float length = MathF.Sqrt(tangent.X * tangent.X + tangent.Y * tangent.Y);
            if (length <= 0.001f)
            {
                continue;
            }

            float halfWidth = maxStrokeWidth * GetHoverWidthScale(distance, fullLength, revealLength, cornerDistance, taperLength, revealTaperLength) * 0.5f;
            // Rotates the unit tangent by 90 degrees to get the offset direction for the two
            // sides.
            float normalX = -tangent.Y / length;
            float normalY = tangent.X / length;
            leftPoints[pointCount] = new SKPoint(point.X + normalX * halfWidth, point.Y + normalY * halfWidth);
            rightPoints[pointCount] = new SKPoint(point.X - normalX * halfWidth, point.Y - normalY * halfWidth);
            pointCount++;
        }

        if (pointCount < 2)
        {
            return null;
        }

        // The shape runs out along the left points and back along the right points, forming a
        // single loop.
        SKPath shape = new SKPath { FillType = SKPathFillType.Winding };
        shape.MoveTo(leftPoints[0]);
        for (int i = 1; i < pointCount; i++)
        {
            shape.LineTo(leftPoints[i]);
        }
        for (int i = pointCount - 1; i >= 0; i--)
        {
            shape.LineTo(rightPoints[i]);
        }
        shape.Close();
        return shape;
    }

    /// <summary>
    /// Returns the stroke width factor at a given arc length, in the range 0 to 1. It combines end
    /// tapers with a bulge centred on the corner.
    /// </summary>
    private static float GetHoverWidthScale(
        float distance,
        float fullLength,
        float revealLength,
        float cornerDistance,
        float taperLength,
        float revealTaperLength)
    {
        // Any non-positive length gives zero width, which also keeps the divisions below away from
        // zero.
        if (fullLength <= 0f || revealLength <= 0f || taperLength <= 0f || revealTaperLength <= 0f)
        {
            return 0f;
        }

        float startTaper = SmoothStep(0f, taperLength, distance);
        float endTaper = SmoothStep(0f, taperLength, fullLength - distance);
        // The head taper applies only while the path is not fully revealed, that is, more than 0.5
        // px is still hidden.
        float revealTaper = revealLength < fullLength - 0.5f ? SmoothStep(0f, revealTaperLength, revealLength - distance) : 1f;
        float baseScale = Math.Min(startTaper, Math.Min(endTaper, revealTaper));
        if (baseScale <= 0f)
        {
            return 0f;
        }

        // The bulge falls off over at least 55% of the path length.
        float peakInfluenceLength = Math.Max(taperLength, fullLength * 0.55f);
        float peakDistanceFactor = Math.Abs(distance - cornerDistance) / peakInfluenceLength;
        // Ranges from 1.0 at the corner down to 0.62 far from it. Example: at distance 0 from the
        // corner the factor is 0.62 + 0.38 = 1.
        float peakMultiplier = 0.62f + 0.38f * (1f - SmoothStep(0f, 1f, peakDistanceFactor));
        return baseScale * peakMultiplier;
    }

    /// <summary>
    /// Coarse search by uniform sampling. It returns the sampled arc length whose point is nearest
    /// the target, or 0 when no sample succeeds.
    /// </summary>
    private static float FindClosestDistanceOnPath(SKPathMeasure measure, float length, SKPoint target)
    {
        // Example: a length of 200 gives 50 samples spaced 4 px apart. The count is held between 8
        // and 180.
        int samples = Math.Clamp((int)Math.Ceiling(length / 4f), 8, 180);
        float bestDistance = 0f;
        float bestDistanceSquared = float.MaxValue;
        for (int i = 0; i <= samples; i++)
        {
            float distance = length * i / samples;
            if (!measure.GetPositionAndTangent(distance, out SKPoint point, out _))
            {
                continue;
            }

            float dx = point.X - target.X;
            float dy = point.Y - target.Y;
            float distanceSquared = dx * dx + dy * dy;
            if (distanceSquared < bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                bestDistance = distance;
            }
        }

        return bestDistance;
    }

    /// <summary>
    /// Hermite smoothstep. Example: SmoothStep(0, 44, 22) gives factor 0.5 and returns 0.5 * 0.5 *
    /// (3 - 1) = 0.5.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float value)
    {
        // Edges closer than 0.001 apart become a hard step, which avoids dividing by near zero.
        if (Math.Abs(edge1 - edge0) < 0.001f)
        {
            return value >= edge1 ? 1f : 0f;
        }

        float factor = Math.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return factor * factor * (3f - 2f * factor);
    }

    private enum CornerQuadrant
    {
        TopLeft,
        BottomRight
    }

    /// <summary>
    /// Draws one corner as three strokes. With drawCore set, a second unblurred 0.95 px stroke goes
    /// on top.
    /// </summary>
    private static void DrawCornerGlow(
        SKCanvas canvas,
        SKRect rect,
        float radius,
        CornerQuadrant quadrant,
        SKColor color,
        byte alpha,
        float blurStrokeWidth = 3f,
        float blurSigma = 2.5f,
        bool drawCore = false)
    {
        DrawCornerSegments(canvas, rect, radius, quadrant, color, alpha, blurStrokeWidth, blurSigma);

        if (drawCore)
        {
            // The core is 14 units more opaque, capped at 92. Example: 46 + 14 = 60.
            DrawCornerSegments(canvas, rect, radius, quadrant, color, (byte)Math.Min(alpha + 14, 92), 0.95f, 0f);
        }
    }

    private static void DrawCornerSegments(
        SKCanvas canvas,
        SKRect rect,
        float radius,
        CornerQuadrant quadrant,
        SKColor color,
        byte alpha,
        float strokeWidth,
        float blurSigma)
    {
        if (quadrant == CornerQuadrant.TopLeft)
        {
            DrawTopLeftSegments(canvas, rect, radius, color, alpha, strokeWidth, blurSigma);
        }
        else
        {
            DrawBottomRightSegments(canvas, rect, radius, color, alpha, strokeWidth, blurSigma);
        }
    }

    /// <summary>
    /// The stroke runs from 92% of the way down the left edge, through a quadratic corner, to 58%
    /// along the top. The straight parts fade toward their far ends, and the corner is drawn at
    /// full alpha.
    /// </summary>
    private static void DrawTopLeftSegments(SKCanvas canvas, SKRect rect, float radius, SKColor color, byte alpha, float strokeWidth, float blurSigma)
    {
        // Measured from the top, so the vertical run covers most of the left edge.
        SKPoint verticalStart = new SKPoint(rect.Left, rect.Top + rect.Height * 0.92f);
        SKPoint cornerStart = new SKPoint(rect.Left, rect.Top + radius);
        SKPoint cornerEnd = new SKPoint(rect.Left + radius, rect.Top);
        SKPoint horizontalEnd = new SKPoint(rect.Left + rect.Width * PrimaryHoverEdgeFraction, rect.Top);

        using (SKPath verticalPath = new SKPath())
        {
            verticalPath.MoveTo(verticalStart.X, verticalStart.Y);
            verticalPath.LineTo(cornerStart.X, cornerStart.Y);
            DrawPathWithShader(canvas, verticalPath, strokeWidth, blurSigma, CreateRampShader(verticalStart, cornerStart, color, alpha, true));
        }

        using (SKPath cornerPath = new SKPath())
        {
            cornerPath.MoveTo(cornerStart.X, cornerStart.Y);
            // Uses the rect corner as control point, giving a rounded corner of the given radius.
            cornerPath.QuadTo(rect.Left, rect.Top, cornerEnd.X, cornerEnd.Y);
            DrawPathWithColor(canvas, cornerPath, strokeWidth, blurSigma, color.WithAlpha(alpha));
        }

        using (SKPath horizontalPath = new SKPath())
        {
            horizontalPath.MoveTo(cornerEnd.X, cornerEnd.Y);
            horizontalPath.LineTo(horizontalEnd.X, horizontalEnd.Y);
            DrawPathWithShader(canvas, horizontalPath, strokeWidth, blurSigma, CreateRampShader(cornerEnd, horizontalEnd, color, alpha, false));
        }
    }

    /// <summary>
    /// Mirror of DrawTopLeftSegments. It runs along the bottom edge, around the bottom-right
    /// corner, and up the right side.
    /// </summary>
    private static void DrawBottomRightSegments(SKCanvas canvas, SKRect rect, float radius, SKColor color, byte alpha, float strokeWidth, float blurSigma)
    {
        SKPoint horizontalStart = new SKPoint(rect.Right - rect.Width * PrimaryHoverEdgeFraction, rect.Bottom);
        SKPoint cornerStart = new SKPoint(rect.Right - radius, rect.Bottom);
        SKPoint cornerEnd = new SKPoint(rect.Right, rect.Bottom - radius);
        SKPoint verticalEnd = new SKPoint(rect.Right, rect.Bottom - rect.Height * 0.92f);

        using (SKPath horizontalPath = new SKPath())
        {
            horizontalPath.MoveTo(horizontalStart.X, horizontalStart.Y);
            horizontalPath.LineTo(cornerStart.X, cornerStart.Y);
            DrawPathWithShader(canvas, horizontalPath, strokeWidth, blurSigma, CreateRampShader(horizontalStart, cornerStart, color, alpha, true));
        }

        using (SKPath cornerPath = new SKPath())
        {
            cornerPath.MoveTo(cornerStart.X, cornerStart.Y);
            cornerPath.QuadTo(rect.Right, rect.Bottom, cornerEnd.X, cornerEnd.Y);
            DrawPathWithColor(canvas, cornerPath, strokeWidth, blurSigma, color.WithAlpha(alpha));
        }

        using (SKPath verticalPath = new SKPath())
        {
            verticalPath.MoveTo(cornerEnd.X, cornerEnd.Y);
            verticalPath.LineTo(verticalEnd.X, verticalEnd.Y);
            DrawPathWithShader(canvas, verticalPath, strokeWidth, blurSigma, CreateRampShader(cornerEnd, verticalEnd, color, alpha, false));
        }
    }

    /// <summary>
    /// Round-capped stroke of the path with a gradient shader. A blurSigma of zero skips the blur
    /// filter.
    /// </summary>
    private static void DrawPathWithShader(SKCanvas canvas, SKPath path, float strokeWidth, float blurSigma, SKShader shader)
    {
        using SKImageFilter? blur = blurSigma > 0f ? SKImageFilter.CreateBlur(blurSigma, blurSigma) : null;
        using SKPaint paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = strokeWidth,
            ImageFilter = blur,
            BlendMode = GlowBlendMode,
            Shader = shader,
        };
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Same stroke as DrawPathWithShader, but with a solid colour for the corner arc.
    /// </summary>
    private static void DrawPathWithColor(SKCanvas canvas, SKPath path, float strokeWidth, float blurSigma, SKColor color)
    {
        using SKImageFilter? blur = blurSigma > 0f ? SKImageFilter.CreateBlur(blurSigma, blurSigma) : null;
        using SKPaint paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = strokeWidth,
            ImageFilter = blur,
            BlendMode = GlowBlendMode,
            Color = color,
        };
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Open path for the left-side hover outline. Its start and end match the points used in
    /// DrawTopLeftHoverOutline.
    /// </summary>
    private static SKPath CreateTopLeftRimPath(SKRect rect, float radius)
    {
        // The radius is limited to half the smaller side, so the two corner arcs never overlap on
        // a short button.
        radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) * 0.5f);
        SKPath path = new SKPath();
        path.MoveTo(rect.Left + rect.Width * PrimaryHoverEdgeFraction, rect.Top);
        path.LineTo(rect.Left + radius, rect.Top);
        path.QuadTo(rect.Left, rect.Top, rect.Left, rect.Top + radius);
        path.LineTo(rect.Left, rect.Bottom - radius);
        path.QuadTo(rect.Left, rect.Bottom, rect.Left + radius, rect.Bottom);
        path.LineTo(rect.Left + rect.Width * OppositeHoverEdgeFraction, rect.Bottom);
        return path;
    }

    /// <summary>
    /// Open path for the right-side hover outline, mirroring CreateTopLeftRimPath.
    /// </summary>
    private static SKPath CreateBottomRightRimPath(SKRect rect, float radius)
    {
        radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) * 0.5f);
        SKPath path = new SKPath();
        path.MoveTo(rect.Right - rect.Width * PrimaryHoverEdgeFraction, rect.Bottom);
        path.LineTo(rect.Right - radius, rect.Bottom);
        path.QuadTo(rect.Right, rect.Bottom, rect.Right, rect.Bottom - radius);
        path.LineTo(rect.Right, rect.Top + radius);
        path.QuadTo(rect.Right, rect.Top, rect.Right - radius, rect.Top);
        path.LineTo(rect.Right - rect.Width * OppositeHoverEdgeFraction, rect.Top);
        return path;
    }

    /// <summary>
    /// Euclidean distance between two points. CreateCornerPeakShader uses it to size its gradient.
    /// </summary>
    private static float Distance(SKPoint start, SKPoint end)
    {
        float dx = end.X - start.X;
        float dy = end.Y - start.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Linear fade along a segment. A rising ramp goes from 0 to alpha, passing 48% of alpha at the
    /// 0.55 stop. A falling ramp goes from alpha to 0, passing 42%.
    /// </summary>
    private static SKShader CreateRampShader(SKPoint start, SKPoint end, SKColor color, byte alpha, bool rising)
    {
        SKColor[] colors = rising
            ? new[] { color.WithAlpha(0), color.WithAlpha(ToAlpha(alpha * 0.48f)), color.WithAlpha(alpha) }
            : new[] { color.WithAlpha(alpha), color.WithAlpha(ToAlpha(alpha * 0.42f)), color.WithAlpha(0) };

        return SKShader.CreateLinearGradient(
            start,
            end,
            colors,
            new[] { 0f, 0.55f, 1f },
            SKShaderTileMode.Clamp);
    }

    /// <summary>
    /// Light themes lighten the colour. Example: the green 62 of MagentaGlow becomes round(62 + 193
    /// * 0.33) = 126.
    /// </summary>
    private static SKColor GetGlowColor(SKColor color)
    {
        return IsDarkMode ? color : Mix(color, SKColors.White, 0.33f);
    }

    /// <summary>
    /// White on dark themes and a dark grey on light ones.
    /// </summary>
    private static SKColor GetHoverOutlineColor()
    {
        return IsDarkMode ? SKColors.White : new SKColor(99, 99, 105);
    }

    /// <summary>
    /// Linear blend per channel. The alpha of the first colour is kept.
    /// </summary>
    private static SKColor Mix(SKColor from, SKColor to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return new SKColor(
            (byte)Math.Round(from.Red + (to.Red - from.Red) * amount),
            (byte)Math.Round(from.Green + (to.Green - from.Green) * amount),
            (byte)Math.Round(from.Blue + (to.Blue - from.Blue) * amount),
            from.Alpha);
    }

    private static byte ThemeAlpha(float darkAlpha, float lightAlpha)
    {
        return ToAlpha(IsDarkMode ? darkAlpha : lightAlpha);
    }

    /// <summary>
    /// Radial fade centred on the corner, reaching zero at the farther of the two path ends, so
    /// each stroke fades out toward its tips.
    /// </summary>
    private static SKShader CreateCornerPeakShader(SKPoint cornerPeak, SKPoint start, SKPoint end, SKColor color, byte alpha)
    {
        // Floored at 1 so that a degenerate rect still yields a valid gradient radius.
        float radius = Math.Max(Distance(cornerPeak, start), Distance(cornerPeak, end));
        radius = Math.Max(radius, 1f);

        return SKShader.CreateRadialGradient(
            cornerPeak,
            radius,
            new[]
            {
                color.WithAlpha(alpha),
                color.WithAlpha(ToAlpha(alpha * 0.82f)),
                color.WithAlpha(ToAlpha(alpha * 0.28f)),
                color.WithAlpha(0)
            },
            new[] { 0f, 0.2f, 0.64f, 1f },
            SKShaderTileMode.Clamp);
    }

    /// <summary>
    /// Read from the current theme on every call, so colours follow theme changes without any
    /// cached state.
    /// </summary>
    private static bool IsDarkMode => StyleManager.CurrentTheme.IsDarkMode;

    /// <summary>
    /// Screen brightens the pixels underneath on dark themes. Light themes use normal alpha
    /// compositing.
    /// </summary>
    private static SKBlendMode GlowBlendMode => IsDarkMode ? SKBlendMode.Screen : SKBlendMode.SrcOver;

    /// <summary>
    /// Clamps to 0 through 255 and then truncates any fraction.
    /// </summary>
    private static byte ToAlpha(float value) => (byte)Math.Clamp(value, 0f, 255f);

    /// <summary>
    /// Only the visual rect hits. Points inside the glow margin return null, so they fall through
    /// to whatever lies beneath.
    /// </summary>
    protected internal override Control? HitTest(PointF localPoint)
    {
        if (!Visible) return null;

        SKRect glowRect = GetVisualRect();
        // Left and top edges are inclusive, right and bottom exclusive, so adjacent rects never
        // both claim a point.
        if (localPoint.X >= glowRect.Left && localPoint.X < glowRect.Right &&
            localPoint.Y >= glowRect.Top && localPoint.Y < glowRect.Bottom)
        {
            return this;
        }

        return null;
    }
}
