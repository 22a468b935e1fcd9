/*
 * Shows a caption and a thin progress bar for a site context import, hidden until a caller starts
 * it or reports progress. Begin, SetProgress and Fail all go through Update, which sets the text
 * and fill and then shows the strip; Hide only hides it. Bar colors follow the theme and are
 * reapplied when a relevant theme color changes.
 */
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.UI;

internal sealed class SiteImportProgressStrip : StackPanel
{
  private readonly Label _stageLabel;
  private readonly ProgressBar _progressBar;

  public SiteImportProgressStrip()
  {
    this.Orientation = Orientation.Vertical;
    this.Spacing = Settings.SpaceHalf;
    this.HorizontalAlignment = HorizontalAlignment.Fill;
    this.Padding = new Padding(0, Settings.SpaceHalf, 0, 0);
    this.Visible = false;

    _stageLabel = new Label("Preparing context")
    {
      Font = LabelFont.SmallCaption,
      HorizontalAlignment = HorizontalAlignment.Fill,
      Alignment = TextAlignment.Start,
      IsEditable = false,
    };

    _progressBar = new ProgressBar
    {
      FixedHeight = 3,
      CornerRadius = 1.5f,
      ShowHighlight = false,
    };

    ApplyThemeColors();
    StyleManager.ColorChanged += OnColorChanged;
    // Detaches the handler on dispose so the shared color event stops calling into this strip
    // afterwards.
    this.TrackDispose(() => StyleManager.ColorChanged -= OnColorChanged);

    this.AddChild(_stageLabel);
    this.AddChild(_progressBar);
  }

  private void OnColorChanged(ColorKey key)
  {
    // Only the three keys that ApplyThemeColors reads cause a recolor.
    if (
      key == ColorKey.Highlight ||
      key == ColorKey.SurfaceDim ||
      key == ColorKey.Primary
    )
      ApplyThemeColors();
  }

  private void ApplyThemeColors()
  {
    // Dark mode fills with translucent white over a Highlight track, and light mode fills with
    // Primary over a SurfaceDim track. The start alpha is higher than the end alpha, so the fill
    // fades along its length.
    if (StyleManager.CurrentTheme.IsDarkMode)
    {
      _progressBar.TrackColor = StyleManager
        .GetColor(ColorKey.Highlight)
        .WithAlpha(110);
      _progressBar.FillStartColor = SkiaSharp.SKColors.White.WithAlpha(190);
      _progressBar.FillEndColor = SkiaSharp.SKColors.White.WithAlpha(130);
    }
    else
    {
      _progressBar.TrackColor = StyleManager
        .GetColor(ColorKey.SurfaceDim)
        .WithAlpha(135);
      _progressBar.FillStartColor = StyleManager
        .GetColor(ColorKey.Primary)
        .WithAlpha(180);
      _progressBar.FillEndColor = StyleManager
        .GetColor(ColorKey.Primary)
        .WithAlpha(120);
    }

    MarkDirty();
  }

  public void Begin() => Update("Preparing context", 0);

  public void SetProgress(SiteContextImportProgress? progress)
  {
    // A null report leaves the current text, progress and visibility unchanged.
    if (progress == null)
      return;

    Update(progress.Stage, progress.Progress);
  }

  public void Fail() => Update("Setup failed", 0);

  public void Hide() => SetVisible(false);

  private void Update(string stage, double progress)
  {
    // A blank or whitespace stage falls back to the default caption, so the label is never empty.
    _stageLabel.Text = string.IsNullOrWhiteSpace(stage)
      ? "Preparing context"
      : stage;
    _progressBar.Progress = (float)progress;
    SetVisible(true);
  }

  private void SetVisible(bool visible)
  {
    // Layout is requested only when visibility actually changes, because showing or hiding changes
    // the space the strip takes. A repaint is requested on every call.
    if (Visible != visible)
    {
      Visible = visible;
      NeedsLayout?.Invoke();
    }

    MarkDirty();
  }
}
