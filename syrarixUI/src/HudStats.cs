using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Data.Statistics;
using syrarix.UI.Core;
using SkiaSharp;
using System;
using System.Drawing;

namespace syrarix.UI;

/// <summary>
/// Static front for one statistics panel. Every call goes to the panel from the latest Build and
/// does nothing before Build.
/// </summary>
public static class HudStats
{
    /// <summary>
    /// The height the app reserves for the statistics panel.
    /// </summary>
    public const float ReservedFootprintHeight = 640f;

    /// <summary>
    /// Replaced on each Build; earlier panels stop receiving updates.
    /// </summary>
    private static HudStatsPanel _hudPanel;

    public static Panel Build(int padding, BooleanBinding displayBinding, IClipboardService clipboardService,
        Func<AnalysisStatisticsResult> currentStatisticsProvider = null)
    {
        _hudPanel = new HudStatsPanel(padding, displayBinding, clipboardService, currentStatisticsProvider)
        {
            BackgroundColor = SKColors.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        return _hudPanel;
    }

    public static void SetAreaUnitLabel(string areaUnitLabel)
    {
        if (_hudPanel != null)
            _hudPanel.AreaUnitLabel = areaUnitLabel;
    }

    /// <summary>
    /// Update the statistics displayed on the HUD.
    /// </summary>
    /// <param name="result">The statistics result to display</param>
    /// <param name="headerLabel">Optional label displayed at the top of the statistics panel (e.g., "Viewport", "Selection")</param>
    /// <param name="copyDocumentationId">Optional documentation identifier passed on to the panel</param>
    public static void UpdateStatistics(AnalysisStatisticsResult result, string headerLabel = "", string copyDocumentationId = null)
    {
        _hudPanel?.UpdateStatistics(result, headerLabel, copyDocumentationId);
    }

    public static void UpdateStatisticsImmediately(AnalysisStatisticsResult result, string headerLabel = "", string copyDocumentationId = null)
    {
        _hudPanel?.UpdateStatisticsImmediately(result, headerLabel, copyDocumentationId);
    }

    public static void UpdateStatisticsCollapsedForAvailability(AnalysisStatisticsResult result, string headerLabel = "", string copyDocumentationId = null)
    {
        _hudPanel?.UpdateStatisticsCollapsedForAvailability(result, headerLabel, copyDocumentationId);
    }

    public static void ExpandForAvailability()
    {
        _hudPanel?.ExpandForAvailability();
    }

    /// <summary>
    /// With no panel, onComplete is still invoked at once, so callers waiting on the collapse are
    /// never left waiting.
    /// </summary>
    public static void CollapseForAvailability(Action onComplete = null)
    {
        if (_hudPanel == null)
        {
            onComplete?.Invoke();
            return;
        }

        _hudPanel.CollapseForAvailability(onComplete);
    }

    public static void HideContentForPendingUpdate()
    {
        _hudPanel?.HideContentForPendingUpdate();
    }

    public static void HideContentImmediatelyForPendingUpdate()
    {
        _hudPanel?.HideContentImmediatelyForPendingUpdate();
    }

    /// <summary>
    /// With no panel, this returns false, so the point falls through to the view behind it.
    /// </summary>
    public static bool ContainsInteractivePoint(PointF localPoint)
    {
        return _hudPanel?.ContainsInteractivePoint(localPoint) ?? false;
    }
}
