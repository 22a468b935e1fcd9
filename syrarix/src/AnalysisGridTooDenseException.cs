/*
 * An InvalidOperationException that carries a grid's width, height and optional recommendation
 * text. PixelCount multiplies the two with checked arithmetic and saturates at long.MaxValue on
 * overflow, so reading it never throws.
 */
using System;

namespace syrarix {
  internal sealed class AnalysisGridTooDenseException : InvalidOperationException {
    public AnalysisGridTooDenseException(
        string message,
        long width,
        long height,
        string recommendation = null)
      : base(message) {
      Width = width;
      Height = height;
      Recommendation = recommendation;
    }

    public long Width { get; }
    public long Height { get; }
    public string Recommendation { get; }

    public long PixelCount {
      get {
        try {
          return checked(Width * Height);
        } catch (OverflowException) {
          return long.MaxValue;
        }
      }
    }
  }
}
