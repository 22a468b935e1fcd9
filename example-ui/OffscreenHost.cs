using System.Drawing;
using SkiaSharp;
using syrarix.UI.Core;

namespace syrarix.ExampleUI;

/// <summary>
/// Hosts a screen the way the plug-in's Skia panel does, without a window: a size in DIPs, the
/// panel's layout, redraw and animation requests, frame ticks for the animation manager, mouse
/// input in panel coordinates, work the host runs between frames (idle), and a raster surface
/// that is written out as PNG.
/// </summary>
public sealed class OffscreenHost
{
    private const float FrameSeconds = 1f / 60f;

    private readonly Action? _idle;

    public OffscreenHost(Panel panel, float width, float height, float scale = 1f, Action? idle = null)
    {
        Panel = panel;
        _idle = idle;
        Size = new SizeF(width, height);
        Scale = scale;
        panel.NeedsRedraw = () => NeedsRender = true;
        panel.NeedsRedrawRect = _ => NeedsRender = true;
        panel.NeedsAnimation = () => NeedsRender = true;
        panel.PropagateAnimationHandlers(() => NeedsRender = true, () => NeedsRender = true);
        panel.PropagateDirtyRegionHandler(_ => NeedsRender = true);
        panel.PropagateNeedsLayout(() => NeedsLayout = true);
        Layout();
    }

    public Panel Panel { get; }
    public SizeF Size { get; }
    public float Scale { get; }
    public bool NeedsLayout { get; private set; }
    public bool NeedsRender { get; private set; } = true;

    public void Layout()
    {
        NeedsLayout = false;
        Panel.Measure(Size);
        Panel.Arrange(new RectangleF(PointF.Empty, Size));
    }

    /// <summary>
    /// Runs frames of the animation clock, laying out again and drawing whenever a frame asks.
    /// </summary>
    public void Tick(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            _idle?.Invoke();
            AnimationManager.Instance.Tick(FrameSeconds);
            if (NeedsLayout)
                Layout();
            if (NeedsRender)
                Render().Dispose();
        }
    }

    /// <summary>
    /// Lets animations and deferred work run their course for the given time: frames run until that
    /// time has passed on the clock, since transitions measure their progress in wall-clock time.
    /// </summary>
    public void Settle(float seconds = 1f)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        do Tick(); while (DateTime.Now < end);
    }

    public void MoveMouse(PointF at)
    {
        Panel.ProcessMouseMove(at, false, false, false);
        Tick();
    }

    public void Click(PointF at)
    {
        Panel.ProcessMouseMove(at, false, false, false);
        Panel.ProcessMouseDown(at, MouseButton.Left, false, false, false);
        Panel.ProcessMouseUp(at, MouseButton.Left, false, false, false);
        Panel.ProcessMouseClick(at, MouseButton.Left, false, false, false);
        Tick();
    }

    public static PointF CenterOf(Control control)
    {
        var origin = control.GetVisualPosition();
        return new PointF(origin.X + control.Bounds.Width / 2, origin.Y + control.Bounds.Height / 2);
    }

    public SKBitmap Render()
    {
        if (NeedsLayout)
            Layout();
        var bitmap = new SKBitmap((int)Math.Ceiling(Size.Width * Scale), (int)Math.Ceiling(Size.Height * Scale));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(StyleManager.GetColor(ColorKey.BackgroundPanel));
        canvas.Scale(Scale);
        Panel.Draw(canvas);
        NeedsRender = false;
        return bitmap;
    }

    public void SavePng(string path)
    {
        using var bitmap = Render();
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }
}
