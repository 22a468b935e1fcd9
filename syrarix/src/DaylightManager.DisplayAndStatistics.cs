/*
 * Turns daylight analysis results into viewport pixels, hover labels and area statistics. Each
 * mesh keeps per-sample float values ("latent" maps) that are colored through the active gradient
 * on one of two paths: on the host, into the mesh's inactive BGRA buffer, which is then swapped
 * in; or on the device, by uploading a Half copy and recoloring with OptixManager. Progressive
 * results are published as generation-tagged snapshots in _latestDaylightDisplay, and a pacer
 * timer guarded by an epoch counter pulls the latest one into the viewport. ComputeStatistics bins
 * area-weighted values into gradient or Pass/Fail classes and raises StatisticsUpdated on the UI
 * thread; the display conduit stays enabled while there is result work or GPU buffers to prewarm.
 */
using System.Diagnostics;
using System.Drawing;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Statistics;
using syrarix.Utils;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace syrarix
{
  internal partial class DaylightManager : AnalysisManager, syrarix.Data.Interfaces.IDaylightManager
  {
    /// <summary>
    /// Recolors one side of the device bitmap from the latent values already on the device, using
    /// the same 256-entry gradient table and the same translucent grey for filtered values as the
    /// host path in FillExactDaylightPixels.
    /// </summary>
    private bool RecolorDaylightDeviceBitmapLocked(AnalysisMesh mesh, bool backSide)
    {
      var bitmapPtr = backSide ? mesh.BackDeviceBitmapPtr : mesh.DeviceBitmapPtr;
      var latentPtr = backSide ? mesh.BackDeviceLatentPtr : mesh.DeviceLatentPtr;
      if (bitmapPtr == IntPtr.Zero || latentPtr == IntPtr.Zero || mesh.BitmapWidth <= 0 || mesh.BitmapHeight <= 0 || IsFacadeScopeActive())
        return false;

      var gradient = GetActiveDisplayGradient();
      var colors = gradient.ToArray(256);
      var transparent = Color.FromArgb(60, 128, 128, 128);
      var uncovered = Color.FromArgb(255, 1, 1, 1);
      var minValue = (float)gradient.MinValue.CurrentValue;
      var maxValue = (float)gradient.MaxValue.CurrentValue;
      var filterStart = minValue;
      var filterEnd = maxValue;
      // Filter bounds are stored as fractions of the gradient range and converted to absolute
      // values here; for example min 0, max 50, FilterStart 0.2 and FilterEnd 0.8 give 10 to 40.
      // When max is not above min, the filter simply spans min to max.
      if (maxValue > minValue)
      {
        var range = maxValue - minValue;
        filterStart = minValue + (float)gradient.FilterStart.CurrentValue * range;
        filterEnd = minValue + (float)gradient.FilterEnd.CurrentValue * range;
      }

      return OptixManager.TryRecolorBitmapFromLatent(
        latentPtr,
        bitmapPtr,
        mesh.BitmapWidth,
        mesh.BitmapHeight,
        colors,
        minValue,
        maxValue,
        gradient.IsFilterActive,
        filterStart,
        filterEnd,
        transparent,
        uncovered);
    }

    /// <summary>
    /// Only the front-side bitmap and latent pointers are checked here; a pending geometry display
    /// update blocks the device path until it has been applied.
    /// </summary>
    private bool CanDisplayDaylightLatentOnDevice(AnalysisMesh mesh)
    {
      return OptixManager.BitmapInteropEnabled
        && !IsFacadeScopeActive()
        && mesh is not null
        && !mesh.HasPendingGeometryDisplayUpdate
        && mesh.DeviceBitmapPtr != IntPtr.Zero
        && mesh.DeviceLatentPtr != IntPtr.Zero;
    }

    /// <summary>
    /// Host path: the front side is always refreshed, and the back side only when back results are
    /// enabled and a back map exists.
    /// </summary>
    private void PublishDaylightResultThroughHostPipeline(AnalysisMesh mesh)
    {
      RecolorExistingDaylightResult(mesh, backSide: false);
      if (mesh.BackResultsEnabled && mesh.BackLatentMap is not null)
        RecolorExistingDaylightResult(mesh, backSide: true);

      // Commit once after every side is ready.
      mesh.CommitPendingUpdates();
    }

    /// <summary>
    /// Holding mesh.DeviceBufferSync keeps this upload and the following recolor from interleaving
    /// with other code that locks the same object.
    /// </summary>
    private bool TryDisplayDaylightLatentOnDevice(AnalysisMesh mesh, float[] latent, bool backSide)
    {
      lock (mesh.DeviceBufferSync)
        return TryDisplayDaylightLatentOnDeviceLocked(mesh, latent, backSide);
    }

    private bool TryDisplayDaylightLatentOnDeviceLocked(AnalysisMesh mesh, float[] latent, bool backSide)
    {
      // The latent must hold exactly one value per bitmap pixel; for example a 64 x 32 bitmap
      // needs 2048 values, otherwise nothing is uploaded.
      if (latent == null || latent.Length != mesh.BitmapWidth * mesh.BitmapHeight)
        return false;

      var latentPtr = backSide ? mesh.BackDeviceLatentPtr : mesh.DeviceLatentPtr;
      if (latentPtr == IntPtr.Zero)
        return false;

      // The device buffer is filled two bytes per element, so values are narrowed to Half;
      // magnitudes above Half's maximum of 65504 become infinity.
      var half = new Half[latent.Length];
      for (int i = 0; i < latent.Length; i++)
        half[i] = (Half)latent[i];

      // Pinning stops the garbage collector from moving the array while its address is in native
      // use; the finally block frees the handle even when the copy fails or throws.
      var pinned = System.Runtime.InteropServices.GCHandle.Alloc(half, System.Runtime.InteropServices.GCHandleType.Pinned);
      try
      {
        if (!OptixManager.TryCopyHostBufferToDevice(pinned.AddrOfPinnedObject(), latentPtr, half.Length * 2L))
          return false;
      }
      finally
      {
        pinned.Free();
      }

      return RecolorDaylightDeviceBitmap(mesh, backSide);
    }

    /// <summary>
    /// The source latent is chosen in order: an explicit snapshot, then the current generation's
    /// preview latent for this mesh and side, then the mesh's stored map. Writing into the inactive
    /// buffer and swapping afterwards means the buffer on screen is not the one being written.
    /// </summary>
    private void RecolorExistingDaylightResult(AnalysisMesh mesh, bool backSide, float[]? snapshotValues = null)
    {
      var latent = snapshotValues ?? CurrentDaylightFrame(mesh, backSide)?.PreviewLatent ?? (backSide ? mesh.BackLatentMap : mesh.LatentMap);
      if (latent is null)
        return;

      var writeBuffer = backSide ? mesh.GetInactiveBackBuffer() : mesh.GetInactiveBuffer();
      if (writeBuffer is null)
        return;

      FillExactDaylightPixels(mesh, latent, writeBuffer);
      if (backSide)
        mesh.SwapBackBuffers();
      else
        mesh.SwapBuffers();
    }

    /// <summary>
    /// Returns a new BGRA array built from the stored map (front side by default); the checked size
    /// throws OverflowException rather than allocating a wrapped length.
    /// </summary>
    internal byte[] CopyExactDaylightPixels(AnalysisMesh mesh, bool backSide = false)
    {
      var pixels = new byte[checked(mesh.BitmapWidth * mesh.BitmapHeight * 4)];
      FillExactDaylightPixels(mesh, backSide ? mesh.BackLatentMap : mesh.LatentMap, pixels);
      return pixels;
    }

    /// <summary>
    /// Every pixel starts as the excluded color, and only finite samples that map inside the bitmap
    /// are overwritten, so a null latent leaves the whole buffer excluded. Bytes are written in B,
    /// G, R, A order.
    /// </summary>
    private void FillExactDaylightPixels(AnalysisMesh mesh, float[]? latent, byte[] buffer)
    {
      FillExcludedDisplayPixels(buffer);
      if (latent is null)
        return;

      var gradient = GetActiveDisplayGradient();
      var colors = gradient.ToArray(256);
      bool filterActive = gradient.IsFilterActive;
      var filteredColor = Color.FromArgb(60, 128, 128, 128);
      for (int i = 0; i < latent.Length; i++)
      {
        var value = latent[i];
        if (!float.IsFinite(value) || !TryMapValidIndexToBitmap(mesh, i, out var bitmapIndex))
          continue;

        // With the legend filter active, out-of-filter values are drawn translucent grey instead
        // of their gradient color.
        var color = filterActive && !gradient.IsValueInFilter(value)
          ? filteredColor
          : SampleGradientColor(gradient, colors, value);
        int offset = bitmapIndex * 4;
        buffer[offset] = color.B;
        buffer[offset + 1] = color.G;
        buffer[offset + 2] = color.R;
        buffer[offset + 3] = color.A;
      }

      // The filter-state overlay is applied last, over the gradient colors.
      ApplyVscFilterStateDisplayOverlay(mesh, buffer);
    }

    /// <summary>
    /// Samples are stored column by column: index / height is the column and index % height the
    /// row, and the row is flipped into bitmap order. Example: width 3, height 4, validIndex 6
    /// gives column 1, row 2, flipped row 4 - 1 - 2 = 1, so bitmapIndex 1 * 3 + 1 = 4. Columns at
    /// or past the width return false.
    /// </summary>
    private static bool TryMapValidIndexToBitmap(AnalysisMesh mesh, int validIndex, out int bitmapIndex)
    {
      bitmapIndex = -1;
      if (mesh.BitmapWidth <= 0 || mesh.BitmapHeight <= 0 || validIndex < 0)
        return false;

      var sampleX = validIndex / mesh.BitmapHeight;
      var sampleY = validIndex % mesh.BitmapHeight;
      if ((uint)sampleX >= (uint)mesh.BitmapWidth)
        return false;

      var x = sampleX;
      var y = mesh.BitmapHeight - 1 - sampleY;
      bitmapIndex = checked(y * mesh.BitmapWidth + x);
      return true;
    }

    /// <summary>
    /// Normalizes the value over the gradient's min to max, clamps it to 0..1 and picks the nearest
    /// table entry; the 1e-6 floor on the range prevents division by zero when min equals max.
    /// Example: min 0, max 10, value 2.5 and 256 colors give 0.25 * 255 = 63.75, which rounds to
    /// entry 64.
    /// </summary>
    private static Color SampleGradientColor(GradientBinding gradient, Color[] colors, float value)
    {
      var min = gradient.MinValue.CurrentValue;
      var max = gradient.MaxValue.CurrentValue;
      var range = Math.Max(1e-6d, max - min);
      var normalized = Math.Clamp((value - min) / range, 0d, 1d);
      var index = Math.Clamp((int)Math.Round(normalized * (colors.Length - 1)), 0, colors.Length - 1);
      return colors[index];
    }

    /// <summary>
    /// Clearing the published snapshot first means CurrentDaylightFrame returns no frame
    /// afterwards. Each mesh is filled with the excluded color, its front and back results are
    /// dropped, and it is swapped and committed individually; hover results are published once at
    /// the end.
    /// </summary>
    private void ClearDaylightResults(AnalysisMesh[] analysisMeshes, bool showVscFilterStates = false)
    {
      _sdaCache = null;
      ClearDaylightDisplayPublication();
      foreach (var mesh in analysisMeshes)
      {
        var displayBuffer = mesh.GetInactiveBuffer();
        FillExcludedDisplayPixels(displayBuffer);
        if (showVscFilterStates)
          ApplyVscFilterStateDisplayOverlay(mesh, displayBuffer);
        mesh.LatentMap = null;
        mesh.ValidPointCount = 0;
        mesh.ClearBackResults();
        mesh.SwapBuffers();
        mesh.CommitPendingUpdates();
      }
      PublishHoverResults();
    }

    /// <summary>
    /// Writes opaque (1, 1, 1) into every complete 4-byte pixel, the same color the device recolor
    /// receives as its uncovered color; trailing bytes of a length that is not a multiple of 4 are
    /// left as they are.
    /// </summary>
    private static void FillExcludedDisplayPixels(byte[] buffer)
    {
      if (buffer == null)
        return;

      for (int i = 0; i + 3 < buffer.Length; i += 4)
      {
        buffer[i] = 1;
        buffer[i + 1] = 1;
        buffer[i + 2] = 1;
        buffer[i + 3] = 255;
      }
    }

    /// <summary>
    /// Only pixels whose alpha byte is 0 become opaque mid-grey; any pixel that already has alpha
    /// keeps its color.
    /// </summary>
    private static void FillUncoveredDisplayPixels(byte[] buffer)
    {
      if (buffer == null)
        return;

      for (int i = 0; i + 3 < buffer.Length; i += 4)
      {
        if (buffer[i + 3] != 0)
          continue;

        buffer[i] = 128;
        buffer[i + 1] = 128;
        buffer[i + 2] = 128;
        buffer[i + 3] = 255;
      }
    }

    public string LookupDaylightValueAtUV(AnalysisMesh mesh, float u, float v)
    {
      return LookupDaylightValueAtUV(mesh, u, v, false);
    }

    public string LookupDaylightValueAtUV(AnalysisMesh mesh, float u, float v, bool backSide)
    {
      // The back map is used only when it is requested and exists; otherwise the front map is
      // used.
      var latent = backSide && mesh.BackLatentMap is not null ? mesh.BackLatentMap : mesh.LatentMap;
      var value = mesh.LookupLatentValueAtUV(latent, u, v);
      var metric = IsDaylightFactorMetric() ? "DF" : IsSpatialDaylightAutonomyMetric() ? "sDA" : "VSC";
      // A NaN sample yields an empty string unless sDA is the metric and the current frame marks
      // the sample as valid but pending.
      if (float.IsNaN(value))
      {
        if (IsSpatialDaylightAutonomyMetric() && TryGetSpatialPreviewLabel(mesh, u, v, backSide, out var pendingLabel))
          return pendingLabel;
        return string.Empty;
      }
      // Pass means the value is at least SdaTargetTime. The "0.#" format shows at most one
      // decimal, so 42.26 prints as 42.3 and 40.0 as 40.
      if (IsSdaPassFailDisplayActive())
        return $"{metric}: {value:0.#}% ({(value >= SdaTargetTime.CurrentValue ? "Pass" : "Fail")})";
      return $"{metric}: {value:0.#}%";
    }

    internal bool TryGetDaylightFilterStateLabelAtUV(AnalysisMesh? mesh, float u, float v, out string label)
    {
      label = string.Empty;
      // Filter-state labels exist only in facade scope; the state map is sampled like a latent map
      // and rounded, so 1 and 2 have labels and any other value, including 0, returns false.
      if (!IsFacadeScopeActive() || mesh is null || !TryGetVscFilterStateMap(mesh.Id, out var states))
        return false;

      var value = mesh.LookupLatentValueAtUV(states, u, v);
      if (float.IsNaN(value))
        return false;

      var state = (int)Math.Round(value);
      if (state == 1)
      {
        label = VscAngleFilteredLabel;
        return true;
      }
      if (state == 2)
      {
        label = VscReceiverExcludedLabel;
        return true;
      }

      return false;
    }

    /// <summary>
    /// The forced pull runs on the next scheduled redraw, and the conduit is enabled from the
    /// already known presence of results so the meshes are not scanned again. Statistics are either
    /// recomputed or cleared, so the panel always follows the new results.
    /// </summary>
    protected override void OnAnalysisCompleted()
    {
      AnalysisViewportUpdateScheduler.RequestRedraw(() => PullLatestDaylightDisplay(force: true));

      var daylightMeshes = AnalysisMeshesCache;
      var hasResults = daylightMeshes is not null && daylightMeshes.Any(m => m.LatentMap is not null);
      // Rhino wouldn't let us draw gpu geometry in postdrawobjects, so prewarming was added to get past that.
      RefreshConduitEnabled(hasResults, hasLatentDataKnown: true);
      if (hasResults)
      {
        RequestDisplayPrewarm();
        AnalysisViewportUpdateScheduler.RequestRedraw(() => Gradient.InvokePropertyChange("Refresh"));
        ComputeStatistics();
      }
      else
      {
        ClearStatistics();
      }
    }

    /// <summary>
    /// Both branches require Toggle.Active, because ShouldPrewarmDisplayBuffers checks it as well.
    /// </summary>
    private void RefreshConduitEnabled(bool hasLatentData = false, bool hasLatentDataKnown = false)
    {
      _conduit.Enabled = (Toggle.Active && HasConduitDisplayWork(hasLatentData, hasLatentDataKnown)) || ShouldPrewarmDisplayBuffers;
    }

    /// <summary>
    /// Callers that already know whether any latent data exists pass it with hasLatentDataKnown to
    /// skip the scan. Point-cloud display counts as work even when no results exist.
    /// </summary>
    private bool HasConduitDisplayWork(bool hasLatentData = false, bool hasLatentDataKnown = false)
    {
      if (!Toggle.Active)
        return false;

      var daylightMeshes = AnalysisMeshesCache;
      if (daylightMeshes is null || daylightMeshes.Length == 0)
        return false;

      if (SyrarixData.GlobalSettings.DisplayPointCloud.Active)
        return true;

      return hasLatentDataKnown ? hasLatentData : daylightMeshes.Any(m => m.LatentMap is not null);
    }

    /// <summary>
    /// Prewarming continues only while it has been requested and some mesh still has GPU buffers to
    /// create or update.
    /// </summary>
    internal bool ShouldPrewarmDisplayBuffers => Toggle.Active && _displayPrewarmRequested && HasDisplayBuffersToPrewarm();

    internal void RefreshDisplayPrewarmState()
    {
      // The request is dropped only once nothing remains to prewarm, and the conduit state is then
      // recomputed so it can switch off.
      if (!_displayPrewarmRequested || HasDisplayBuffersToPrewarm())
        return;

      _displayPrewarmRequested = false;
      RefreshConduitEnabled();
    }

    private void RequestDisplayPrewarm()
    {
      if (!Toggle.Active)
        return;

      var meshes = AnalysisMeshesCache;
      if (meshes is null || meshes.Length == 0)
        return;

      // The flag is set before RefreshConduitEnabled so that ShouldPrewarmDisplayBuffers already
      // sees it; the redraw then gives the conduit a pass to create the buffers.
      _displayPrewarmRequested = true;
      RefreshConduitEnabled();
      AnalysisViewportUpdateScheduler.RequestRedraw();
    }

    /// <summary>
    /// Meshes without host pixels or with an empty bitmap are skipped. Any remaining mesh whose
    /// buffers lack a VAO or texture id, or still have a pending mesh or texture update, needs
    /// prewarming; meshes with null MeshBuffers do not count.
    /// </summary>
    private bool HasDisplayBuffersToPrewarm()
    {
      foreach (var mesh in AnalysisMeshesCache)
      {
        if (mesh?.BitmapPixels is null || mesh.BitmapWidth <= 0 || mesh.BitmapHeight <= 0)
          continue;

        var buffers = mesh.MeshBuffers;
        if (buffers is not null && (buffers.VaoId == 0 || buffers.TextureId == 0 ||
            buffers.MeshUpdate != UpdateType.None || buffers.TextureUpdate != UpdateType.None))
        {
          return true;
        }
      }

      return false;
    }

    protected override DisplayConduit? AnalysisConduit => _conduit;

    private void ClearAnalysisMeshDisplayOverrides()
    {
      foreach (var mesh in AnalysisMeshes)
        mesh.OverrideDisplayAttributes(false);
    }

    protected override void ApplyPendingActions()
    {
      base.ApplyPendingActions();

      CaptureActiveAnalysisIds();
    }

    /// <summary>
    /// LatestStatistics is cleared at once on the calling thread, while listeners receive null
    /// later on the UI thread.
    /// </summary>
    private void ClearStatistics()
    {
      LatestStatistics = null;
      RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, null));
    }

    /// <summary>
    /// Recomputes synchronously; the result is null whenever ComputeStatistics ended in
    /// ClearStatistics.
    /// </summary>
    internal AnalysisStatisticsResult? CaptureBakeStatistics()
    {
      ComputeStatistics();
      return LatestStatistics;
    }

    private void ComputeStatistics()
    {
      var meshes = AnalysisMeshesCache;
      if (meshes is null || meshes.Length == 0)
      {
        ClearStatistics();
        return;
      }

      // A null StatisticsSelection means all meshes; otherwise only meshes whose Id is in it are
      // counted.
      var baseMeshes = StatisticsSelection is null
        ? meshes
        : meshes.Where(m => StatisticsSelection.Contains(m.Id)).ToArray();
      if (baseMeshes.Length == 0)
      {
        ClearStatistics();
        return;
      }

      var gradient = GetActiveDisplayGradient();
      var filterActive = gradient.IsFilterActive;
      var note = filterActive ? "Legend filter active. Percentages still refer to the full model." : null;
      var isDaylightFactor = IsDaylightFactorMetric();
      var isSpatialDaylightAutonomy = IsSpatialDaylightAutonomyMetric();
      var isSdaPassFailDisplay = IsSdaPassFailDisplayActive();
      var sdaTargetLux = (float)Math.Clamp(SdaTargetTime.CurrentValue, 0d, SdaTargetLuxMin);
      float[] thresholds;
      string[] labels;
      float[] representativeValues;
      // Pass/Fail mode uses one threshold: bin 0 is Fail and bin 1 is Pass. The representative
      // values only choose bar colors; with a target of 50 they are 25 and 75.
      if (isSdaPassFailDisplay)
      {
        thresholds = new[] { sdaTargetLux };
        labels = new[] { "Fail", "Pass" };
        representativeValues = new[] { sdaTargetLux * 0.5f, sdaTargetLux + (100f - sdaTargetLux) * 0.5f };
      }
      else
      {
        BuildGradientStatisticsBins(gradient, out thresholds, out labels, out representativeValues);
      }
      var variant = isDaylightFactor ? DaylightFactorVariantKey
        : isSpatialDaylightAutonomy ? SpatialDaylightAutonomyVariantKey
        : VscVariantKey;
      var validPointCount = 0;
      var totalArea = 0d;
      var includedArea = 0d;
      var weightedValueSum = 0d;
      var passArea = 0d;
      var classCounts = new int[labels.Length];
      var classAreas = new double[labels.Length];

      foreach (var mesh in baseMeshes)
      {
        var fallbackAnalyzedArea = AnalysisAreaWeights.GetFallbackPixelArea(mesh, Spacing * Spacing);
        // Front (true) is visited first, then back, and the back side is included only when the
        // mesh has back results.
        foreach (var visibleSide in new[] { true, false })
        {
          var latentMap = visibleSide ? mesh.LatentMap : mesh.HasBackResults ? mesh.BackLatentMap : null;
          if (latentMap is null)
            continue;

          var pixelAreaMap = mesh.PixelAreaMap;
          for (var sampleIndex = 0; sampleIndex < latentMap.Length; sampleIndex++)
          {
            var value = latentMap[sampleIndex];
            // NaN samples and samples with non-positive area are ignored completely.
            if (float.IsNaN(value))
              continue;
            var analyzedArea = AnalysisAreaWeights.GetPixelArea(pixelAreaMap, sampleIndex, fallbackAnalyzedArea);
            if (analyzedArea <= 0d)
              continue;

            validPointCount++;
            totalArea += analyzedArea;
            // Pass area, the count and totalArea accumulate before the filter test, so filtered
            // samples are left out of the bins, includedArea and the average but still count
            // toward the full-model percentages.
            if (isSdaPassFailDisplay && value >= SdaTargetTime.CurrentValue)
              passArea += analyzedArea;
            if (filterActive && !gradient.IsValueInFilter(value))
              continue;

            var thresholdIndex = GetThresholdBin(value, thresholds);
            classCounts[thresholdIndex]++;
            classAreas[thresholdIndex] += analyzedArea;
            includedArea += analyzedArea;
            weightedValueSum += value * analyzedArea;
          }
        }
      }

      if (validPointCount == 0 || totalArea <= 0d)
      {
        ClearStatistics();
        return;
      }

      var classes = new List<AnalysisStatistic>();
      var maxClassArea = classAreas.Length == 0 ? 0d : classAreas.Max();
      var statisticsGradient = GetActiveDisplayGradient();
      var statisticsColors = statisticsGradient.ToArray(256);
      // Empty bins get no row. Bar fill is relative to the largest bin: areas of 20, 50 and 10
      // give fills of 0.4, 1 and 0.2.
      for (int i = 0; i < labels.Length; i++)
      {
        if (classAreas[i] <= 0d)
          continue;

        var percentLux = SdaTargetLuxMin * classAreas[i] / totalArea;
        var barFill = maxClassArea > 0d ? classAreas[i] / maxClassArea : 0d;
        var color = SampleGradientColor(statisticsGradient, statisticsColors, representativeValues[i]).ToArgb();

        classes.Add(new AnalysisStatistic(labels[i], classAreas[i], percentLux, barFill, color));
      }
      // The average covers only the included area; samples of 10 with area 1 and 40 with area 3
      // give (10 + 120) / 4 = 32.5.
      var averageValue = includedArea > 0d ? weightedValueSum / includedArea : 0d;
      // One summary row marked with the trailing true flag follows the class rows: the sDA pass
      // area in Pass/Fail mode, otherwise the weighted average.
      if (isSdaPassFailDisplay)
      {
        var percentApprox = totalArea > 0d ? SdaTargetLuxMin * passArea / totalArea : 0d;
        classes.Add(new AnalysisStatistic(
          $"sDA{SdaTargetIlluminance.CurrentValue:0}/{SdaTargetTime.CurrentValue:0} area",
          passArea,
          percentApprox,
          0,
          0,
          true));
      }
      else
      {
        classes.Add(new AnalysisStatistic(
          $"Average: {averageValue:0.0}%",
          includedArea,
          0,
          0,
          0,
          true));
      }

      // classCounts keeps every bin, including the empty ones that have no row in classes.
      var result = new AnalysisStatisticsResult(
        classes.AsReadOnly(),
        classCounts,
        validPointCount,
        labels.Length,
        note,
        variant);
      LatestStatistics = result;

      RhinoApp.InvokeOnUiThread(() => StatisticsUpdated?.Invoke(this, result));
    }

    /// <summary>
    /// Returns the index of the first threshold strictly above the score, so a score equal to a
    /// threshold goes to the higher bin; with thresholds {10, 20}, 5 gives 0, 10 gives 1 and 25
    /// gives 2.
    /// </summary>
    private static int GetThresholdBin(float score, float[] thresholds)
    {
      for (int i = 0; i < thresholds.Length; i++)
      {
        if (score < thresholds[i])
          return i;
      }

      return thresholds.Length;
    }

    /// <summary>
    /// Gradient stop positions are mapped into min to max, rounded to the legend's decimals,
    /// deduplicated and kept only when strictly inside the range. Example: min 0, max 100, stops 0,
    /// 0.25, 0.5 and 1, decimals 0 give thresholds 25 and 50, labels "0 – 25", "25 – 50" and "50 –
    /// 100", and representative values 12.5, 37.5 and 75.
    /// </summary>
    private static void BuildGradientStatisticsBins(
      GradientBinding gradient,
      out float[] thresholds,
      out string[] labels,
      out float[] representativeValues)
    {
      var min = (float)gradient.MinValue.CurrentValue;
      var max = (float)gradient.MaxValue.CurrentValue;
      var decimals = Math.Max(0, (int)gradient.Decimal.CurrentValue);
      thresholds = gradient.Stops
        .Select(stop => (float)Math.Round(min + (max - min) * stop.Position, decimals))
        .Where(value => value > min && value < max)
        .Distinct()
        .OrderBy(value => value)
        .ToArray();

      var boundaries = new float[thresholds.Length + 2];
      boundaries[0] = min;
      Array.Copy(thresholds, 0, boundaries, 1, thresholds.Length);
      boundaries[^1] = max;

      // Two decimals give the format "0.##", which drops trailing zeros.
      var format = decimals > 0 ? "0." + new string('#', decimals) : "0";
      labels = new string[thresholds.Length + 1];
      representativeValues = new float[thresholds.Length + 1];
      for (int i = 0; i < labels.Length; i++)
      {
        labels[i] = boundaries[i].ToString(format) + "\u2009–\u2009" + boundaries[i + 1].ToString(format);
        representativeValues[i] = (boundaries[i] + boundaries[i + 1]) * 0.5f;
      }
    }

    /// <summary>
    /// Reports 0 when no snapshot has been published.
    /// </summary>
    internal long LatestDaylightDisplaySequence => Volatile.Read(ref _latestDaylightDisplay)?.Sequence ?? 0L;

    internal long DisplayedDaylightDisplaySequence => Volatile.Read(ref _displayedDaylightSequence);

    internal DaylightDisplayQuality? LatestDaylightDisplayQuality => Volatile.Read(ref _latestDaylightDisplay)?.Quality;

    internal string? LastDaylightDisplayError => Volatile.Read(ref _lastDaylightDisplayError);

    /// <summary>
    /// Frames come only from a snapshot whose generation is still current, and are matched by mesh
    /// reference identity and side.
    /// </summary>
    private DaylightDisplayFrame? CurrentDaylightFrame(AnalysisMesh mesh, bool backSide)
    {
      var snapshot = Volatile.Read(ref _latestDaylightDisplay);
      if (snapshot is null || !IsDaylightDisplayGenerationCurrent(snapshot.Generation))
        return null;

      return snapshot.Frames.FirstOrDefault(frame => ReferenceEquals(frame.Mesh, mesh) && frame.BackSide == backSide);
    }

    private bool TryGetSpatialPreviewLabel(AnalysisMesh mesh, float u, float v, bool backSide, out string label)
    {
      label = string.Empty;
      var frame = CurrentDaylightFrame(mesh, backSide);
      // A label is produced only for samples the frame marks as valid; other samples fall back to
      // the caller's empty result.
      if (frame?.ValidPixels is null ||
          !mesh.TryGetLatentMapIndexAtUV(u, v, out var index) ||
          index < 0 || index >= frame.ValidPixels.Length ||
          !frame.ValidPixels[index])
        return false;

      // Absent or non-finite preview, while sDA is enabled and this valid sample is pending.
      var preview = frame.PreviewLatent?[index] ?? float.NaN;
      label = float.IsFinite(preview) ? $"sDA preview: ≈{preview:0.#}% (pending)" : "sDA: Pending";
      return true;
    }

    /// <summary>
    /// Order matters: the old pacer is stopped and its epoch advanced, the previous error is
    /// cleared, snapshots of other generations are dropped, and host bitmaps are marked
    /// authoritative before a new pacer starts. In facade scope no pacer is started.
    /// </summary>
    private void BeginDaylightDisplayPublication(int generation)
    {
      StopDaylightDisplayTimer();
      Volatile.Write(ref _lastDaylightDisplayError, null);
      ClearDaylightDisplayPublication(generation);
      if (IsFacadeScopeActive())
        return;

      foreach (var mesh in AnalysisMeshesCache)
        mesh.MarkHostBitmapAuthoritative();

      // Every later StopDaylightDisplayTimer increments the epoch, which turns this pacer's
      // pending ticks and queued redraws into no-ops.
      var startedEpoch = Volatile.Read(ref _daylightDisplayPacerEpoch);
      var tickQueued = 0;
      var timer = new DaylightDisplayPacer(() =>
      {
        if (startedEpoch != Volatile.Read(ref _daylightDisplayPacerEpoch) ||
            !IsDaylightDisplayGenerationCurrent(generation))
          return;

        var snapshot = Volatile.Read(ref _latestDaylightDisplay);
        // While an autonomy pause is requested, ticks are skipped until a snapshot newer than the
        // displayed sequence exists.
        if (_autonomyPauseRequested &&
            (snapshot is null || snapshot.Sequence == DisplayedDaylightDisplaySequence))
          return;

        // tickQueued allows at most one queued redraw per pacer; the redraw resets it first, so a
        // tick arriving during the pull can queue the next one.
        if (Interlocked.CompareExchange(ref tickQueued, 1, 0) != 0)
          return;

        AnalysisViewportUpdateScheduler.RequestRedraw(() =>
        {
          Interlocked.Exchange(ref tickQueued, 0);
          if (startedEpoch != Volatile.Read(ref _daylightDisplayPacerEpoch) ||
              !IsDaylightDisplayGenerationCurrent(generation))
            return;
          PullLatestDaylightDisplay(force: true);
        }, force: !AnalysisViewportUpdateScheduler.IsUiPriorityActive);
      }, startActive: true, onException: ex =>
      {
        // Errors are recorded only while this pacer's epoch is still current, so a stopped pacer
        // cannot overwrite a newer error.
        if (startedEpoch == Volatile.Read(ref _daylightDisplayPacerEpoch))
          Volatile.Write(ref _lastDaylightDisplayError, ex.ToString());
      });

      // The timer is installed only into an empty slot; if another one got there first, this one
      // is disposed and the existing one kept.
      if (Interlocked.CompareExchange(ref _daylightDisplayTimer, timer, null) is not null)
      {
        timer.Dispose();
        return;
      }

      // Checks again after installing, because a stop or generation change may have happened in
      // between; the slot is cleared only if it still holds this timer.
      if (startedEpoch != Volatile.Read(ref _daylightDisplayPacerEpoch) ||
          !IsDaylightDisplayGenerationCurrent(generation))
      {
        Interlocked.CompareExchange(ref _daylightDisplayTimer, null, timer);
        timer.Dispose();
      }
    }

    private void StopDaylightDisplayTimer()
    {
      // The epoch is advanced before the timer is removed, so ticks already running see the new
      // epoch and return.
      Interlocked.Increment(ref _daylightDisplayPacerEpoch);
      Interlocked.Exchange(ref _daylightDisplayTimer, null)?.Dispose();
    }

    private void ClearDaylightDisplayPublication(int keepGeneration = -1)
    {
      lock (_daylightDisplayPublicationLock)
      {
        var current = Volatile.Read(ref _latestDaylightDisplay);
        // The default of -1 clears any snapshot; otherwise a snapshot is kept only when it belongs
        // to keepGeneration.
        if (keepGeneration < 0 || current?.Generation != keepGeneration)
          Volatile.Write(ref _latestDaylightDisplay, null);
      }
    }

    internal long LastDaylightPendingTicks { get; private set; }

    /// <summary>
    /// Replaces the latest snapshot with a pending version: every value becomes NaN, valid samples
    /// are painted light grey, and all other pixels get the excluded color. Frames whose mesh has
    /// been resized are dropped. Each frame and the snapshot get new sequence numbers, and the
    /// presentation is queued after the lock has been released.
    /// </summary>
    private void PublishPendingDaylightDisplay(int generation)
    {
      lock (_daylightDisplayPublicationLock)
      {
        var exact = Volatile.Read(ref _latestDaylightDisplay);
        if (exact is null || !IsDaylightDisplayGenerationCurrent(generation))
          return;

        var appearanceVersion = Volatile.Read(ref _daylightAppearanceVersion);
        var frames = new List<DaylightDisplayFrame>(exact.Frames.Length);
        foreach (var sourceFrame in exact.Frames)
        {
          var mesh = sourceFrame.Mesh;
          if (mesh.BitmapWidth != sourceFrame.Width || mesh.BitmapHeight != sourceFrame.Height)
            continue;

          var pendingLatent = new float[sourceFrame.Latent.Length];
          Array.Fill(pendingLatent, float.NaN);
          var pendingValid = new bool[pendingLatent.Length];
          var pendingPixels = new byte[sourceFrame.Pixels.Length];
          FillExcludedDisplayPixels(pendingPixels);
          for (int validIndex = 0; validIndex < pendingLatent.Length; validIndex++)
          {
            // Validity comes from the frame's ValidPixels when present, otherwise from whether the
            // exact value is finite.
            var validPixel = sourceFrame.ValidPixels?[validIndex] ?? float.IsFinite(sourceFrame.Latent[validIndex]);
            if (!validPixel ||
                !TryMapValidIndexToBitmap(mesh, validIndex, out var bitmapIndex))
              continue;

            // A fixed neutral lift preserves daylight form in all currently valid geometry while reserving the
            // existing material color exclusively for the authoritative Pass/Fail or gradient state.
            pendingValid[validIndex] = true;
            PaintPendingDisplayPixel(pendingPixels, bitmapIndex);
          }

          frames.Add(new DaylightDisplayFrame(
            mesh,
            sourceFrame.BackSide,
            pendingLatent,
            pendingPixels,
            sourceFrame.ValidCount,
            appearanceVersion,
            Interlocked.Increment(ref _daylightDisplaySequence),
            sourceFrame.Quality with { ResolvedSensors = 0 },
            pendingLatent,
            pendingValid));

          // The mesh receives its own clone because the frame holds pendingLatent as both its
          // latent and its preview, so later writes to the mesh map do not change the frame. Hover
          // lookups and statistics then see NaN until exact values arrive.
          if (sourceFrame.BackSide)
            mesh.BackLatentMap = (float[])pendingLatent.Clone();
          else
            mesh.LatentMap = (float[])pendingLatent.Clone();
        }

        if (frames.Count == 0)
          return;

        Volatile.Write(ref _latestDaylightDisplay, new DaylightDisplaySnapshot(
          generation,
          Interlocked.Increment(ref _daylightDisplaySequence),
          frames.ToArray(),
          exact.Quality with { ResolvedSensors = 0 }));
        LastDaylightPendingTicks = Stopwatch.GetTimestamp();
      }
      QueueDaylightPresentation(generation, null, null, null, false, true);
    }

    /// <summary>
    /// Writes opaque grey 190 into all three color bytes of one BGRA pixel.
    /// </summary>
    private static void PaintPendingDisplayPixel(byte[] pixels, int bitmapIndex)
    {
      var offset = bitmapIndex * 4;
      const byte pendingLift = (byte)190;
      pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = pendingLift;
      pixels[offset + 3] = 255;
    }

    /// <summary>
    /// A negative generation counts as current unless the manager has been disposed.
    /// </summary>
    private bool IsDaylightDisplayGenerationCurrent(int generation) =>
      !_daylightDisposed && (generation < 0 || IsAnalysisRunCurrent(generation));

    private void PublishDaylightDisplayFrames(
      AnalysisMesh[] meshes,
      float[] scores,
      uint[] counts,
      uint[] indices,
      bool backSide,
      float scoreScale,
      int generation)
    {
      // Forwards to the core publisher with both trailing optional arguments null.
      PublishDaylightDisplayFramesCore(
        meshes,
        scores,
        counts,
        indices,
        backSide,
        scoreScale,
        generation,
        null,
        null);
    }
  }
}
