/*
 * Supplies the animation math: ApplyEasing reshapes a linear progress value t, and the Lerp
 * helpers blend floats, points and colors by that value, with LerpColor and LerpPoint both built
 * on the scalar Lerp.
 */
namespace syrarix.UI.Core.Common;
using SkiaSharp;

public static class Helpers
{
    public static SKColor LerpColor(SKColor a, SKColor b, float t)
    {
        byte r1 = a.Red;
        byte g1 = a.Green;
        byte b1 = a.Blue;
        byte r2 = b.Red;
        byte g2 = b.Green;
        byte b2 = b.Blue;
    
        // Only ignore RGB if alpha is fully transparent
        if (a.Alpha == 0) { r1 = r2; g1 = g2; b1 = b2; }
        else if (b.Alpha == 0) { r2 = r1; g2 = g1; b2 = b1; }
    
        // Because a fully transparent end takes its RGB from the other end, the blend changes only
        // alpha; e.g. red (255,0,0,255) to transparent black at t = 0.5 gives (255,0,0,127), as
        // the byte cast truncates 127.5.
        return new SKColor(
            (byte)Lerp(r1, r2, t),
            (byte)Lerp(g1, g2, t),
            (byte)Lerp(b1, b2, t),
            (byte)Lerp(a.Alpha, b.Alpha, t)
        );
    }
    public static SKPoint LerpPoint(SKPoint a, SKPoint b, float t)
    {
        return new SKPoint(
            Lerp(a.X, b.X, t),
            Lerp(a.Y, b.Y, t));
    }

    /// <summary>
    /// No clamping: a t outside 0..1, such as EaseOutBack produces, extrapolates past a or b.
    /// </summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    
    /// <summary>
    /// Every curve maps 0 to 0 and 1 to 1, so only the path between the ends differs; unknown
    /// values fall back to linear, and aliases such as Snappy reach the case of the value they
    /// share.
    /// </summary>
    public static float ApplyEasing(float t, EasingType easing) {
        switch (easing) {
            case EasingType.Linear: return t;
            case EasingType.EaseInQuad: return t * t;
            case EasingType.EaseOutQuad: return t * (2 - t);
            // Both halves meet at t = 0.5: 2 * 0.25 = 0.5 and -1 + 3 * 0.5 = 0.5.
            case EasingType.EaseInOutQuad: return t < 0.5f ? 2 * t * t : -1 + (4 - 2 * t) * t;
            case EasingType.EaseInCubic: return t * t * t;
            case EasingType.EaseOutCubic: 
                var t2 = t - 1;
                return t2 * t2 * t2 + 1;
            case EasingType.EaseInOutCubic: return t < 0.5f ? 4 * t * t * t : 1 - MathF.Pow(-2 * t + 2, 3) / 2;
            // Overshoots past 1 (by about 10%) before settling.
            case EasingType.EaseOutBack:
                const float c1 = 1.70158f;
                var t3 = t - 1;
                return 1 + (c1 + 1) * t3 * t3 * t3 + c1 * t3 * t3;
            case EasingType.SineInOut: return -(MathF.Cos(MathF.PI * t) - 1) / 2;
            case EasingType.Smoothstep: return t * t * (3 - 2 * t);
            default: return t;
        }
    }
}
