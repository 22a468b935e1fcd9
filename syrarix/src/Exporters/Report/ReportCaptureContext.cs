using System;
using System.Drawing;
using syrarix.Data;

namespace syrarix.Exporters.Report;

/// <summary>
/// Session state for report export captures: where captured PNGs go and an optional explicit
/// capture size that can be pushed for the duration of a scope.
/// </summary>
internal static class ReportCaptureContext
{
  /// <summary>Folder for captured PNGs. Null outside an export (temp folder is used).</summary>
  public static string? OutputDirectory { get; set; }

  /// <summary>An explicit capture size set through <see cref="PushViewCaptureSize"/>. Null when none
  /// has been pushed.</summary>
  public static Size? ViewCaptureSize { get; private set; }

  /// <summary>Where the PNGs go: <see cref="OutputDirectory"/>, or the temp folder.</summary>
  public static string OutputOrTempRoot =>
    OutputDirectory ?? Constants.TempDirectoryPath;

  /// <summary>
  /// Each dimension is clamped to at least 1 px, so zero or negative input still gives a usable
  /// size.
  /// </summary>
  public static IDisposable PushViewCaptureSize(int width, int height) =>
    new ViewCaptureSizeScope(new Size(Math.Max(1, width), Math.Max(1, height)));

  private sealed class ViewCaptureSizeScope : IDisposable
  {
    /// <summary>
    /// The size in force when the scope opened is restored on dispose. Scopes must be disposed in
    /// reverse order of pushing, or an outer size is restored too early.
    /// </summary>
    private readonly Size? _previousSize;
    private bool _disposed;

    public ViewCaptureSizeScope(Size size)
    {
      _previousSize = ViewCaptureSize;
      ViewCaptureSize = size;
    }

    public void Dispose()
    {
      // Repeat disposal is a no-op, so it cannot clobber a size pushed later.
      if (_disposed) return;
      _disposed = true;
      ViewCaptureSize = _previousSize;
    }
  }
}
