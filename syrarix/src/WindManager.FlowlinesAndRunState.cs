/*
 * Maps surface UV samples to cells of a shared probe atlas. It also drives the solver's surface
 * flowline particles and the display conduit, and builds RGBA color tables for the active
 * presentation mode. The rest handles binding changes for recording, timeline scrubbing, live
 * following, the wind and microclimate toggles, the shadow overlay and resolution edits. Solver
 * and conduit changes made by these handlers run inside lock(_solverLock), and redraw requests are
 * issued after the lock is released. _surfaceFlowlinesActive, _activeParticleCount and
 * _activeTrailLength mirror what was last sent to the solver and conduit, so the enable, disable
 * and resize paths keep all three in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading;
using Newtonsoft.Json;
using Rhino.Geometry;
using Rhino;
using Rhino.Display;
using System.ComponentModel;
using System.Drawing.Imaging;
using syrarix.Utils;
using Rhino.Input;
using static Rhino.RhinoMath;
using Rhino.Commands;
using Rhino.UI;
using syrarix.Data;
using Rhino.Render;
using syrarix.Data.Interfaces;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Rhino.Render.ChangeQueue;
using SkiaSharp;
using Timer = System.Threading.Timer;
using Size = System.Drawing.Size;

namespace syrarix
{
  internal partial class WindManager : AnalysisManager, IWindManager
  {
    /// <summary>
    /// Converts a UV on one analysis surface into a row-major index into the whole _gridWidth by
    /// _gridHeight atlas. The surface's local cell is offset by its AtlasX/AtlasY. With
    /// requireIncluded left true, cells rejected by IsSurfaceProbeIncluded also return false.
    /// </summary>
    private bool TryMapUvToProbeIndex(WindAnalysisSurfaceState surface, float u, float v, out int index, bool requireIncluded = true)
    {
      index = -1;
      // Early failures leave index at -1. A failure from the final range or inclusion check
      // instead leaves the computed index in the out value.
      if (_gridWidth <= 0 || _gridHeight <= 0 || surface == null || !surface.LocalUvBoundingBox.IsValid)
      {
        return false;
      }

      int localIndexX;
      int localIndexY;
      // Adding 0.5 before flooring rounds to the nearest cell center. With RasterUOffset 0.05 and
      // UStep 0.1, u = 0.36 gives 3.1 + 0.5 → 3, while u = 0.41 gives 3.6 + 0.5 → 4.
      if (surface.UStep > 0f && surface.VStep > 0f)
      {
        // Raster probes store cell centers. Invert the UV/grid mapping by
        // adding half a probe spacing before restoring the atlas offset.
        localIndexX = Math.Clamp((int)Math.Floor((u - surface.RasterUOffset) / surface.UStep + 0.5f), 0, surface.GridWidth - 1);
        localIndexY = Math.Clamp((int)Math.Floor((v - surface.RasterVOffset) / surface.VStep + 0.5f), 0, surface.GridHeight - 1);
      }
      else
      {
        // Fallback when no raster spacing is known: the local UV bounding box is divided evenly
        // into GridWidth by GridHeight cells.
        float uSize = (float)Math.Abs(surface.LocalUvBoundingBox.Max.X - surface.LocalUvBoundingBox.Min.X);
        float vSize = (float)Math.Abs(surface.LocalUvBoundingBox.Max.Y - surface.LocalUvBoundingBox.Min.Y);
        // A degenerate box would divide by zero below, so it is rejected.
        if (uSize <= 0f || vSize <= 0f)
        {
          return false;
        }

        float normalizedU = (u - (float)surface.LocalUvBoundingBox.Min.X) / uSize;
        float normalizedV = (v - (float)surface.LocalUvBoundingBox.Min.Y) / vSize;
        // Truncation picks the cell containing the point. For example, normalizedU 0.55 with
        // GridWidth 10 gives column 5. A u exactly at the box maximum gives 10 and is clamped to
        // 9, and points outside the box clamp to the edge cells.
        localIndexX = Math.Clamp((int)(normalizedU * surface.GridWidth), 0, surface.GridWidth - 1);
        localIndexY = Math.Clamp((int)(normalizedV * surface.GridHeight), 0, surface.GridHeight - 1);
      }
      // Only the row goes through FlipProbeRow before the atlas Y offset is added; the column is
      // used as computed.
      int localIndexYFromTop = FlipProbeRow(localIndexY, surface.GridHeight);
      int atlasIndexY = surface.AtlasY + localIndexYFromTop;
      int atlasIndexX = surface.AtlasX + localIndexX;
      // Row-major flattening. For example, with AtlasX 4, AtlasY 2, local column 3, flipped row 1
      // and _gridWidth 20, the index is (2 + 1) * 20 + (4 + 3) = 67.
      index = atlasIndexY * _gridWidth + atlasIndexX;
      return index >= 0 && index < (_gridWidth * _gridHeight) && (!requireIncluded || IsSurfaceProbeIncluded(index));
    }

    /// <summary>
    /// Stops all solver particles and resets the particle bookkeeping and the conduit's particle
    /// display. Without a solver it returns without touching the conduit.
    /// </summary>
    private void DisableParticlesLocked()
    {
      if (_solver == null)
      {
        return;
      }

      _solver.DisableParticles();
      _activeParticleCount = 0;
      _emitterParticleRanges.Clear();
      // The particle count drops to zero, but the last trail length is kept so the conduit's trail
      // layout stays unchanged.
      _conduit?.SetSimulationState(0, _activeTrailLength);
      if (_conduit != null)
      {
        _conduit.SetVisibleStreamlineRuns(null);
        _conduit.ParticleTransform = Transform.Identity;
      }
    }

    /// <summary>
    /// Offsets particle drawing by two lattice cells converted to model units. The offset applies
    /// only while streamlines or surface flowlines are running; otherwise the transform is reset to
    /// identity.
    /// </summary>
    private void SyncParticleTransformLocked()
    {
      if (_conduit == null)
      {
        return;
      }

      if (_solver == null || (!StreamlinesMode.Active && !_surfaceFlowlinesActive))
      {
        _conduit.ParticleTransform = Transform.Identity;
        return;
      }

      // With no active document, one model unit is treated as one meter.
      double modelMetersPerUnit = RhinoDoc.ActiveDoc != null
        ? RhinoMath.MetersPerUnit(RhinoDoc.ActiveDoc.ModelUnitSystem)
        : 1d;
      if (modelMetersPerUnit <= 0d)
      {
        _conduit.ParticleTransform = Transform.Identity;
        return;
      }

      // Example: a 0.5 m cell in a millimeter model (0.001 m per unit) gives 0.5 / 0.001 * 2 =
      // 1000. The translation is then -1000 on each axis.
      double offsetLattice = (_solver.CellSizeMeters / modelMetersPerUnit) * 2d;
      _conduit.ParticleTransform = Transform.Translation(-offsetLattice, -offsetLattice, -offsetLattice);
    }

    /// <summary>
    /// Surface flowlines appear only during a live run at the solver's target resolution, with a
    /// valid grid and at least one visible surface that has samples. They also need every other
    /// presentation mode and recording capture to be off, and no recorded frame on display.
    /// </summary>
    private bool ShouldShowSurfaceFlowlinesLocked()
    {
      return _isRunning &&
             _solver != null &&
             _conduit != null &&
             SurfaceFlowlines.Active &&
             !StreamlinesMode.Active &&
             !WindComfortMode.Active &&
             !UtciMode.Active &&
             !MicroclimateToggle.Active &&
             !IsRecordingCaptureModeLocked() &&
             _displayedFrame == null &&
             _analysisSurfaceStates.Count > 0 &&
             HasVisibleAnalysisSurfaceSamplesLocked() &&
             _gridWidth > 0 &&
             _gridHeight > 0 &&
             _solver.IsAtTargetResolution;
    }

    /// <summary>
    /// Returns true as soon as one non-null surface with ValidCount above zero has a runtime
    /// analysis mesh visible for display. Null or empty surfaces are skipped.
    /// </summary>
    private bool HasVisibleAnalysisSurfaceSamplesLocked()
    {
      for (int i = 0; i < _analysisSurfaceStates.Count; i++)
      {
        WindAnalysisSurfaceState surface = _analysisSurfaceStates[i];
        if (surface == null || surface.ValidCount <= 0)
        {
          continue;
        }
        if (IsRuntimeAnalysisMeshVisibleForDisplay(surface.Id))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Reconciles the flowline state with ShouldShowSurfaceFlowlinesLocked. Enable or Disable runs
    /// only on a transition, so repeated calls do not restart the particles.
    /// </summary>
    private void UpdateSurfaceFlowlinesLocked()
    {
      if (_conduit == null)
      {
        return;
      }

      bool shouldShow = ShouldShowSurfaceFlowlinesLocked();
      // With no transition, only the draw flag is reasserted so the conduit stays consistent with
      // the current state.
      if (shouldShow == _surfaceFlowlinesActive)
      {
        _conduit.DrawSurfaceStreamlines = shouldShow;
        return;
      }

      if (shouldShow)
      {
        EnableSurfaceFlowlinesLocked();
      }
      else
      {
        DisableSurfaceFlowlinesLocked();
      }
    }

    /// <summary>
    /// Forces a fresh particle set. Active flowlines are torn down first so the following update
    /// sees a transition and re-enables them with current settings, provided the show conditions
    /// still hold.
    /// </summary>
    private void ReseedSurfaceFlowlinesLocked()
    {
      if (_surfaceFlowlinesActive)
      {
        DisableSurfaceFlowlinesLocked();
      }

      UpdateSurfaceFlowlinesLocked();
    }

    /// <summary>
    /// Starts the surface particles, then applies the speed parameters, then records the new state
    /// and sizes the conduit to match. SyncParticleTransformLocked runs after
    /// _surfaceFlowlinesActive is set, because the transform depends on that flag.
    /// </summary>
    private void EnableSurfaceFlowlinesLocked()
    {
      if (_solver == null)
      {
        return;
      }

      // The count is clamped to the binding's own range before the cast to ulong, so an
      // out-of-range value cannot request more particles than allowed.
      ulong count = (ulong)Math.Clamp(SurfaceFlowlineCount.CurrentValue, SurfaceFlowlineCount.MinValue, SurfaceFlowlineCount.MaxValue);
      int segments = SurfaceFlowlineNodeCount();
      float lifespanFrames = SurfaceFlowlineLifespanFrames;
      // Trail length (segments) and grid dimensions are fixed when the particles are enabled.
      // Later length changes go through GenerateTrailsOnGPU instead.
      _solver.EnableSurfaceParticles(count, lifespanFrames, segments, _gridWidth, _gridHeight);
      ApplySurfaceFlowParamsLocked();
      _surfaceFlowlinesActive = true;
      _activeParticleCount = (int)count;
      _activeTrailLength = segments;
      _conduit.SetSimulationState(_activeParticleCount, _activeTrailLength);
      // Cell size in conduit units is the inverse of the current scale, so a scale of 4 gives
      // 0.25.
      _conduit.SetCellSize((float)(1.0 / _currentScale));
      _conduit.SetSurfaceLineThickness((float)SurfaceFlowlineThickness.CurrentValue);
      SyncParticleTransformLocked();
      _conduit.DrawSurfaceStreamlines = true;
    }

    /// <summary>
    /// Stops drawing first. Solver particles are released only if flowlines were active, and
    /// _activeTrailLength is left as it was.
    /// </summary>
    private void DisableSurfaceFlowlinesLocked()
    {
      _conduit.DrawSurfaceStreamlines = false;
      // The active check avoids disabling particles that belong to a different mode when flowlines
      // were never enabled.
      if (_surfaceFlowlinesActive && _solver != null)
      {
        _solver.DisableParticles();
      }
      _surfaceFlowlinesActive = false;
      _activeParticleCount = 0;
      _conduit.SetSimulationState(0, _activeTrailLength);
      _conduit.ParticleTransform = Transform.Identity;
    }

    /// <summary>
    /// Reacts only to Active changes. The state is recomputed under the solver lock, and the redraw
    /// happens after the lock is released.
    /// </summary>
    private void SurfaceFlowlines_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(BooleanBinding.Active))
      {
        return;
      }

      lock (_solverLock)
      {
        UpdateSurfaceFlowlinesLocked();
      }

      // Without an active document there is no viewport to redraw.
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null)
      {
        return;
      }
      doc.RedrawFast();
    }

    /// <summary>
    /// Maps a UI percentage linearly onto an internal speed starting at 0.15 with a 0.75 span. 1%
    /// gives 0.15 and 100% gives 0.90, where the maximum allows it; 50% gives 0.15 + (49 / 99) *
    /// 0.75 ≈ 0.521.
    /// </summary>
    private static float SurfaceFlowlinePercentToInternalSpeed(double percent)
    {
      const double slow = 0.15f;
      const double speedRange = 0.75d;
      // Values below 1% clamp to 1%. The divisor is fixed at 99 whatever
      // SurfaceFlowlineSpeedPercentMax is.
      double normalized = (Math.Clamp(percent, 1d, SurfaceFlowlineSpeedPercentMax) - 1d) / 99d;
      return (float)(slow + (normalized * speedRange));
    }

    /// <summary>
    /// Derives the number of trail segments by dividing the requested flowline length by the
    /// distance a particle moves in one frame, in model units.
    /// </summary>
    private int SurfaceFlowlineNodeCount()
    {
      double modelMetersPerUnit = RhinoDoc.ActiveDoc != null
        ? RhinoMath.MetersPerUnit(RhinoDoc.ActiveDoc.ModelUnitSystem)
        : 1d;
      // A non-positive scale falls back to 1. For example, scale 2 in a meter model gives 0.5.
      double latticeMetersPerUnit = (_currentScale > 0d ? 1d / _currentScale : 1d) * modelMetersPerUnit;
      double internalSpeedModelUnitsPerFrame = SurfaceFlowlinePercentToInternalSpeed(SurfaceFlowlineSpeed.CurrentValue) * latticeMetersPerUnit;
      // Continuing that example at 50% speed: 0.521 * 0.5 ≈ 0.26 per frame, so a length of 10
      // gives round(38.4) = 38 segments. A near-zero speed uses the 250 maximum.
      int segments = internalSpeedModelUnitsPerFrame > 1e-9
        ? (int)Math.Round(SurfaceFlowlineLength.CurrentValue / internalSpeedModelUnitsPerFrame)
        : 250;
      // The result always lies between 4 and 250 segments.
      return Math.Clamp(segments, 4, 250);
    }

    /// <summary>
    /// Sends the current speed mapping to the solver together with a fixed 0.5 second parameter.
    /// </summary>
    private void ApplySurfaceFlowParamsLocked()
    {
      if (_solver == null)
      {
        return;
      }

      float internalSpeed = SurfaceFlowlinePercentToInternalSpeed(SurfaceFlowlineSpeed.CurrentValue);
      _solver.SetSurfaceFlowParams(internalSpeed, 0.5f);
    }

    /// <summary>
    /// Regenerates trails only when the derived segment count differs from the active one. It
    /// returns true only when something changed, so callers can skip an unneeded redraw.
    /// </summary>
    private bool ApplySurfaceTrailLengthLocked()
    {
      if (_solver == null || _conduit == null || !_surfaceFlowlinesActive)
      {
        return false;
      }

      int segments = SurfaceFlowlineNodeCount();
      // Small length edits that round to the same segment count cause no GPU work.
      if (segments == _activeTrailLength)
      {
        return false;
      }

      _activeTrailLength = segments;
      // Trails are rebuilt for the existing particle count. The conduit is then resized and marked
      // ready so the next draw uses the new buffers.
      _solver.GenerateTrailsOnGPU((ulong)_activeParticleCount, _activeTrailLength);
      _conduit.SetSimulationState(_activeParticleCount, _activeTrailLength);
      _conduit.MarkTrailFrameReady();
      return true;
    }

    /// <summary>
    /// Redraw is requested outside the lock and only if the trail length actually changed.
    /// </summary>
    private void SurfaceFlowlineLength_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
      {
        return;
      }

      bool redraw;
      lock (_solverLock)
      {
        redraw = ApplySurfaceTrailLengthLocked();
      }

      if (redraw)
      {
        AnalysisViewportUpdateScheduler.RequestRedraw(null, false, false);
      }
    }

    /// <summary>
    /// A speed change affects both the flow parameters and the segment count, which is derived from
    /// speed, so both are reapplied in that order.
    /// </summary>
    private void SurfaceFlowlineParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
      {
        return;
      }

      // The redraw check below reads _surfaceFlowlinesActive after this lock has been released.
      lock (_solverLock)
      {
        ApplySurfaceFlowParamsLocked();
        ApplySurfaceTrailLengthLocked();
      }

      if (_surfaceFlowlinesActive)
      {
        AnalysisViewportUpdateScheduler.RequestRedraw(null, false, false);
      }
    }

    /// <summary>
    /// The UiDebouncer is created once on the first change with a 150 value and
    /// ApplySurfaceFlowlineCountChange as its action. Each later change calls Schedule on that same
    /// instance.
    /// </summary>
    private void SurfaceFlowlineCount_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
      {
        return;
      }

      (_surfaceFlowCountDebounce ??= new UiDebouncer(150, ApplySurfaceFlowlineCountChange)).Schedule();
    }

    /// <summary>
    /// Applies a new particle count to running flowlines. The buffers are resized in place instead
    /// of re-enabling, then trails are regenerated with the existing trail length.
    /// </summary>
    private void ApplySurfaceFlowlineCountChange()
    {
      bool redraw = false;
      lock (_solverLock)
      {
        if (_solver != null && _conduit != null && _surfaceFlowlinesActive)
        {
          ulong count = (ulong)Math.Clamp(SurfaceFlowlineCount.CurrentValue, SurfaceFlowlineCount.MinValue, SurfaceFlowlineCount.MaxValue);
          // Uses the same clamp as EnableSurfaceFlowlinesLocked so both paths agree on the allowed
          // count range.
          _solver.ResizeParticles(count);
          _activeParticleCount = (int)count;
          SyncParticleTransformLocked();
          _solver.GenerateTrailsOnGPU(count, _activeTrailLength);
          _conduit.SetSimulationState(_activeParticleCount, _activeTrailLength);
          _conduit.MarkTrailFrameReady();
          redraw = true;
        }
      }

      if (redraw)
      {
        AnalysisViewportUpdateScheduler.RequestRedraw(null, false, false);
      }
    }

    /// <summary>
    /// Packs each emitter rectangle into flat GPU-style arrays. Positions, normals and right
    /// vectors take 3 floats per rectangle, and sizes take 2. Callers must size the arrays to at
    /// least 3 × count and 2 × count.
    /// </summary>
    private static void FillEmitterBuffers(
      IReadOnlyList<Rectangle3d> emitterRects,
      Transform xform,
      double scale,
      bool useLatticeUnits,
      float[] positions,
      float[] normals,
      float[] rights,
      float[] sizes)
    {
      // Rectangle3d is a struct, so each indexed element is a copy and the transform does not
      // alter the caller's list.
      for (int i = 0; i < emitterRects.Count; i++)
      {
        var rect = emitterRects[i];
        rect.Transform(xform);
        rect.Plane.Normal.Unitize();
        var plane = rect.Plane;
        plane.XAxis.Unitize();

        var center = rect.Center;
        double width = rect.Width;
        double height = rect.Height;
        // Lattice mode scales only the center and the extents. Normal and right directions are
        // left unscaled.
        if (useLatticeUnits)
        {
          center *= scale;
          width *= scale;
          height *= scale;
        }

        // Rectangle i occupies floats 3i to 3i+2, so rectangle 2 starts at 6.
        var basePos = i * 3;
        positions[basePos] = (float)center.X;
        positions[basePos + 1] = (float)center.Y;
        positions[basePos + 2] = (float)center.Z;

        normals[basePos] = (float)rect.Plane.Normal.X;
        normals[basePos + 1] = (float)rect.Plane.Normal.Y;
        normals[basePos + 2] = (float)rect.Plane.Normal.Z;

        rights[basePos] = (float)plane.XAxis.X;
        rights[basePos + 1] = (float)plane.XAxis.Y;
        rights[basePos + 2] = (float)plane.XAxis.Z;

        // Sizes use a stride of 2: width, then height.
        var sizeIndex = i * 2;
        sizes[sizeIndex] = (float)width;
        sizes[sizeIndex + 1] = (float)height;
      }
    }

    /// <summary>
    /// Uploads emitter seed points to the solver after transforming them by xform. An empty seed
    /// set turns particles off entirely. The scale argument only sets the conduit's cell size here.
    /// </summary>
    private void UpdateEmitters(Transform xform, double scale, bool reseed = false)
    {
      EnsureEmitterGrid();
      // Re-project the baked seeds through the current transform. When `reseed`
      // is true, the particles are re-enabled so the buffers are re-sized.
      float[] source = BuildSeedPositions(out int total);

      lock (_solverLock)
      {
        if (_solver == null)
        {
          return;
        }

        // Zero seeds would give zero-length buffers, so particles are disabled instead.
        if (total == 0)
        {
          DisableParticlesLocked();
          return;
        }

        var seeds = new float[total * 3];
        for (int i = 0; i < total; i++)
        {
          var seed = new Point3d(source[i * 3], source[i * 3 + 1], source[i * 3 + 2]);
          seed.Transform(xform);
          seeds[i * 3] = (float)seed.X;
          seeds[i * 3 + 1] = (float)seed.Y;
          seeds[i * 3 + 2] = (float)seed.Z;
        }

        // Both calls use PERMANENT_LIFESPAN. The choice here only decides between enabling fresh
        // buffers and updating existing ones.
        if (reseed)
        {
          _solver.EnableParticlesPinned((ulong)total, PERMANENT_LIFESPAN, seeds);
        }
        else
        {
          _solver.UpdateParticlesPinned((ulong)total, PERMANENT_LIFESPAN, seeds);
        }

        _activeParticleCount = total;
        _conduit?.SetSimulationState(_activeParticleCount, _activeTrailLength);
        _conduit?.SetCellSize((float)(1.0 / scale));
        UpdateVisibleStreamlineRuns();
        SyncParticleTransformLocked();
      }
    }

    /// <summary>
    /// Samples the main gradient into COLOR_TABLE_SIZE entries and applies the filter range with
    /// the muted color. It stores the result as normalized RGBA floats, for example R 255 → 1.0 and
    /// R 128 → ≈0.502.
    /// </summary>
    private void GenerateColors()
    {
      // Unlike the UTCI and speedup variants, this one only rebuilds _colorTableFlat and does not
      // push it to the solver or conduit.
      var colors = Gradient.ToArray(COLOR_TABLE_SIZE);
      syrarix.Data.GradientBinding.ApplyFilter(colors, Gradient.FilterStart.CurrentValue, Gradient.FilterEnd.CurrentValue, _mutedColor);
      // Four floats per color, in R, G, B, A order.
      _colorTableFlat = new float[colors.Length * 4];
      for (int i = 0; i < colors.Length; i++)
      {
        _colorTableFlat[i * 4] = colors[i].R / 255f;
        _colorTableFlat[i * 4 + 1] = colors[i].G / 255f;
        _colorTableFlat[i * 4 + 2] = colors[i].B / 255f;
        _colorTableFlat[i * 4 + 3] = colors[i].A / 255f;
      }
    }

    /// <summary>
    /// Builds the UTCI color table the same way and pushes it to the solver and conduit if a
    /// simulation is running.
    /// </summary>
    private void GenerateUtciColors()
    {
      var colors = UtciGradient.ToArray(COLOR_TABLE_SIZE);
      syrarix.Data.GradientBinding.ApplyFilter(colors, UtciGradient.FilterStart.CurrentValue, UtciGradient.FilterEnd.CurrentValue, _mutedColor);
      _colorTableFlat = new float[colors.Length * 4];
      for (int i = 0; i < colors.Length; i++)
      {
        _colorTableFlat[i * 4] = colors[i].R / 255f;
        _colorTableFlat[i * 4 + 1] = colors[i].G / 255f;
        _colorTableFlat[i * 4 + 2] = colors[i].B / 255f;
        _colorTableFlat[i * 4 + 3] = colors[i].A / 255f;
      }

      // _solver is checked again inside the lock because it can change between the unlocked check
      // and taking the lock.
      if (_isRunning && _solver != null)
      {
        lock (_solverLock)
        {
          if (_solver != null)
          {
            _solver.SetColors(_colorTableFlat);
            _conduit.SetColors(_colorTableFlat);
          }
        }
      }
    }

    /// <summary>
    /// Speedup table, built and pushed exactly like the UTCI table.
    /// </summary>
    private void GenerateSpeedupColors()
    {
      var colors = SpeedupGradient.ToArray(COLOR_TABLE_SIZE);
      syrarix.Data.GradientBinding.ApplyFilter(colors, SpeedupGradient.FilterStart.CurrentValue, SpeedupGradient.FilterEnd.CurrentValue, _mutedColor);
      _colorTableFlat = new float[colors.Length * 4];
      for (int i = 0; i < colors.Length; i++)
      {
        _colorTableFlat[i * 4] = colors[i].R / 255f;
        _colorTableFlat[i * 4 + 1] = colors[i].G / 255f;
        _colorTableFlat[i * 4 + 2] = colors[i].B / 255f;
        _colorTableFlat[i * 4 + 3] = colors[i].A / 255f;
      }

      if (_isRunning && _solver != null)
      {
        lock (_solverLock)
        {
          if (_solver != null)
          {
            _solver.SetColors(_colorTableFlat);
            _conduit.SetColors(_colorTableFlat);
          }
        }
      }
    }

    /// <summary>
    /// Mode precedence is UTCI, then wind comfort, then speedup, with speedup only when streamlines
    /// are off. Anything else falls back to the main gradient.
    /// </summary>
    private void GenerateActivePresentationColors()
    {
      if (UtciMode.Active)
      {
        GenerateUtciColors();
      }
      else if (WindComfortMode.Active)
      {
        GenerateComfortColors();
      }
      else if (SpeedupMode.Active && !StreamlinesMode.Active)
      {
        GenerateSpeedupColors();
      }
      else
      {
        GenerateColors();
      }
    }

    /// <summary>
    /// Locks or unlocks the cached analysis mesh objects in the active document. Objects no longer
    /// found are skipped, and only meshes whose lock state differs are touched.
    /// </summary>
    private void SetAnalysisMeshLocked(bool locked)
    {
      if (AnalysisMeshesCache == null || AnalysisMeshesCache.Length == 0) { return; }

      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null) { return; }

      for (int i = 0; i < AnalysisMeshesCache.Length; i++)
      {
        Guid meshId = AnalysisMeshesCache[i].Id;
        var rhinoObject = doc.Objects.FindId(meshId);
        if (rhinoObject == null) { continue; }

        // Newly locked meshes are also deselected.
        if (locked && !rhinoObject.IsLocked)
        {
          doc.Objects.Lock(meshId, true);
          doc.Objects.Select(meshId, false);
        }
        else if (!locked && rhinoObject.IsLocked)
        {
          doc.Objects.Unlock(meshId, true);
        }
      }
    }


    /// <summary>
    /// Recording capture uses a fixed 24 fps (≈41.67 ms). Otherwise the interval comes from
    /// FramesPerSecond, so 30 fps gives ≈33.33 ms.
    /// </summary>
    private void UpdateTimerInterval()
    {
      if (IsRecordingCaptureModeLocked())
      {
        _timer.Interval = 1000d / 24d;
        return;
      }

      double fps = FramesPerSecond.CurrentValue;
      // A zero or negative rate is treated as 1 fps (1000 ms) to avoid dividing by zero.
      if (fps <= 0d) { fps = 1d; }
      _timer.Interval = 1000d / fps;
    }

    /// <summary>
    /// Turns streamlines off if they are on, printing the reason only when it is not blank. When
    /// streamlines are already off, nothing is printed.
    /// </summary>
    private void DisableStreamlinesMode(string unavailableReason = null)
    {
      if (!StreamlinesMode.Active)
      {
        return;
      }

      if (!string.IsNullOrWhiteSpace(unavailableReason))
      {
        RhinoApp.WriteLine(unavailableReason);
      }

      StreamlinesMode.Active = false;
    }

    /// <summary>
    /// Stops and restarts a running simulation while keeping displayed results, and keeping comfort
    /// results and streamlines when those modes are active. It does nothing if not running.
    /// </summary>
    private void RestartSimulationForRuntimeChange(
      bool preserveUiRunningState = false,
      Action beforeRestart = null,
      bool? recordingRequested = null)
    {
      if (!_isRunning)
      {
        return;
      }

      // The recording choice is read before StopSimulation, so the restart uses the value in
      // effect before the stop. beforeRestart runs between the stop and the start.
      bool restartAsRecording = recordingRequested ?? _recordingCaptureEnabled;
      StopSimulation(clearDisplayedResults: false, preserveWindComfortResults: WindComfortMode.Active, preserveStreamlines: StreamlinesMode.Active, preserveUiRunningState: preserveUiRunningState);
      beforeRestart?.Invoke();
      StartSimulation(restartAsRecording);
    }

    /// <summary>
    /// Reacts to the recording mode toggle. It clears any capture request, resets playback, and
    /// either stops a running simulation (recording on) or retimes the timer (recording off).
    /// </summary>
    private void IsRecordingMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(BooleanBinding.Active))
      {
        return;
      }

      // Entering recording mode turns streamlines off first, since offline mode plays back
      // surfaces only.
      if (IsRecordingMode.Active)
      {
        DisableStreamlinesMode("Wind offline mode currently supports surface playback only. Switching flowlines off.");
      }

      _recordingCaptureEnabled = false;
      bool needsRestart = false;
      lock (_solverLock)
      {
        // Playback uses the interop texture only when not capturing.
        ResetRecordingPlayback(useInteropTexture: !IsRecordingCaptureModeLocked());
        SyncNativeAveragingLocked();
        if (_isRunning)
        {
          if (IsRecordingMode.Active)
          {
            needsRestart = true;
          }
          else
          {
            UpdateTimerInterval();
          }
        }
      }

      // StopSimulation runs after the lock is released.
      if (needsRestart)
      {
        StopSimulation();
        RhinoApp.WriteLine("Recording mode selected. Press Record to begin recording from a clean simulation.");
      }
      RefreshLiveStatistics();
      RequestViewportRedraw();
    }

    /// <summary>
    /// Seeks recorded playback to the timeline time. It is ignored while the live path is writing
    /// the timeline itself, or while playback handlers are suppressed.
    /// </summary>
    private void TimelinePosition_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(NumericalBinding.CurrentValue) || _isLiveFollowing || _suppressPlaybackBindingHandlers) { return; }

      lock (_solverLock)
      {
        if (_recordedFrames.Count == 0)
        {
          return;
        }

        double currentTime = Math.Max(0d, TimelinePosition.CurrentValue);
        // The 1e-9 keeps a product meant to be whole but computed just below it, such as
        // 11.9999999, flooring to 12. Negative times clamp to frame 0.
        long targetFrameIndex = Math.Max(0L, (long)Math.Floor(currentTime * OFFLINE_PLAYBACK_FRAMES_PER_SECOND + 1e-9));
        int targetIndex = FindRecordedFrameIndexAtOrBeforeLocked(targetFrameIndex);
        if (targetIndex < 0)
        {
          return;
        }

        // Frames shown through a recorded average must refresh when the timeline frame changes
        // even if the recorded frame index stays the same.
        bool needsSubFrameRefresh =
          targetIndex >= 0 &&
          targetIndex < _recordedFrames.Count &&
          ShouldUseRecordedAverageLocked(_recordedFrames[targetIndex]) &&
          _displayedTimelineFrameIndex != targetFrameIndex;

        if (targetIndex == _lastDisplayedFrameIndex && !needsSubFrameRefresh)
        {
          return;
        }

        // While live (not scrubbing), a seek to any frame but the newest just switches live off.
        // IsLive_PropertyChanged's non-live branch then sets _isScrubbing and re-raises this
        // change so the seek goes through. The nested lock is allowed because C# monitors are
        // reentrant.
        bool scrubbing = _isScrubbing || !IsLive.Active;
        if (!scrubbing && targetIndex < _recordedFrames.Count - 1)
        {
          IsLive.Active = false;
          return;
        }

        if (!scrubbing)
        {
          return;
        }

        _lastDisplayedFrameIndex = targetIndex;
        _displayedFrame = _recordedFrames[targetIndex];
        _displayedTimelineFrameIndex = targetFrameIndex;
        UpdateManagedPresentationLocked(_displayedFrame);
      }

      RefreshLiveStatistics();
      RequestViewportRedraw();
    }

    /// <summary>
    /// Binary search for the last recorded frame whose PlaybackFrameIndex is at or before the
    /// target. It requires frames ordered by that index. For indices [0, 5, 10] and target 7, high
    /// ends at 1.
    /// </summary>
    private int FindRecordedFrameIndexAtOrBeforeLocked(long targetFrameIndex)
    {
      if (_recordedFrames.Count == 0)
      {
        return -1;
      }

      int low = 0;
      int high = _recordedFrames.Count - 1;
      while (low <= high)
      {
        int mid = low + ((high - low) / 2);
        if (_recordedFrames[mid].PlaybackFrameIndex <= targetFrameIndex)
        {
          low = mid + 1;
        }
        else
        {
          high = mid - 1;
        }
      }

      // A target before the first frame leaves high at -1, which falls back to the first frame
      // instead of failing.
      return high >= 0 ? high : 0;
    }

    /// <summary>
    /// Going live shows the newest recorded frame, or builds one from the solver, or clears the
    /// texture or falls back to interop. Leaving live switches to scrubbing and replays the
    /// timeline seek.
    /// </summary>
    private void IsLive_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(BooleanBinding.Active) || _suppressPlaybackBindingHandlers) { return; }

      bool disableOfflineFollow = false;
      lock (_solverLock)
      {
        if (IsLive.Active)
        {
          _isScrubbing = false;
          // Resetting the cached indices to -1 ensures the next seek is not mistaken for the frame
          // already on screen.
          _lastDisplayedFrameIndex = -1;
          _displayedTimelineFrameIndex = -1L;
          if (_recordedFrames.Count > 0)
          {
            _displayedFrame = _recordedFrames[_recordedFrames.Count - 1];
            _lastDisplayedFrameIndex = _recordedFrames.Count - 1;
            _displayedTimelineFrameIndex = _displayedFrame.PlaybackFrameIndex;
            UpdateManagedPresentationLocked(_displayedFrame);
            // _isLiveFollowing is set around the timeline write so
            // TimelinePosition_PropertyChanged ignores this programmatic move.
            _isLiveFollowing = true;
            TimelinePosition.CurrentValue = _displayedFrame.PlaybackTimeSeconds;
            _isLiveFollowing = false;
          }
          else
          {
            if (InitializeRecordedPresentationFromSolverLocked())
            {
              _lastDisplayedFrameIndex = _recordedFrames.Count - 1;
            }
            else
            {
              _displayedFrame = null;
              _displayedTimelineFrameIndex = -1L;
              if (IsOfflineSurfaceRecordingModeLocked())
              {
                _conduit.ClearManagedTexture();
              }
              else
              {
                _conduit.UseInteropTexture();
              }
            }
          }

          // Offline surface recording cannot follow live while running. Live is switched back off
          // below, after the lock is released.
          disableOfflineFollow = IsOfflineSurfaceRecordingModeLocked() && _isRunning;
        }
        else
        {
          // Re-raising CurrentValue runs the timeline handler, which now sees scrubbing and shows
          // the frame at the current time.
          _isScrubbing = true;
          _lastDisplayedFrameIndex = -1;
          _displayedTimelineFrameIndex = -1L;
          ((BindableBase)TimelinePosition).InvokePropertyChange(nameof(NumericalBinding.CurrentValue));
        }
      }

      RefreshLiveStatistics();
      RequestViewportRedraw();
      // Suppression keeps this handler and the timeline handler from reacting to the forced switch
      // back.
      if (disableOfflineFollow)
      {
        _suppressPlaybackBindingHandlers = true;
        try
        {
          IsLive.Active = false;
        }
        finally
        {
          _suppressPlaybackBindingHandlers = false;
        }
      }
    }

    /// <summary>
    /// Runs for any property on the wind toggle. When turning off, the simulation state is
    /// evaluated before the active collection updates; when turning on, after it.
    /// </summary>
    private void IsWindActive_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Evaluating first on turn-off lets the simulation be cancelled before this manager's active
      // status changes.
      if (!Toggle.Active)
      {
        EvaluateSimulationState();
      }

      SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
      if (Toggle.Active)
      {
        EvaluateSimulationState();
      }

      // Clear shared analysis-object lock when no wind module remains active.
      if (!Toggle.Active)
      {
        SetAnalysisMeshLocked(false);
      }
      RefreshLiveStatistics();
      RefreshAutomaticHelperObjectDisplay();
      // When the manager is no longer Enabled, runtime analysis mesh handles are cleared.
      if (!Enabled)
      {
        SyrarixData.RuntimeAnalysisMeshHandleConduit?.Clear();
      }
      SyrarixData.EmitterSphereHandleConduit?.RefreshEnabled();
      RhinoDoc.ActiveDoc.RedrawFast();
    }

    /// <summary>
    /// Handles the microclimate toggle. Turning it on forces UTCI mode and turns off flowlines.
    /// Turning it off clears UTCI and the shadow overlay. Evaluation is ordered around these
    /// changes, as in IsWindActive_PropertyChanged.
    /// </summary>
    private void MicroclimateToggle_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(BooleanBinding.Active))
      {
        return;
      }

      if (!MicroclimateToggle.Active)
      {
        EvaluateSimulationState();
      }
      // Evaluating after UTCI is switched on means any start sees the microclimate presentation
      // already selected.
      if (MicroclimateToggle.Active)
      {
        UtciMode.Active = true;
        DisableStreamlinesMode("Microclimate analysis currently supports surface mode only. Switching flowlines off.");
      }
      else
      {
        UtciMode.Active = false;
        _conduit.ClearShadowOverlay();
      }
      if (MicroclimateToggle.Active)
      {
        EvaluateSimulationState();
      }

      SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
      RefreshLiveStatistics();
      RefreshAutomaticHelperObjectDisplay();
      if (!Enabled)
      {
        SyrarixData.RuntimeAnalysisMeshHandleConduit?.Clear();
      }
      RhinoDoc.ActiveDoc.RedrawFast();
    }

    /// <summary>
    /// When the overlay is turned on during a running microclimate analysis, shadow factors are
    /// recomputed from a fresh sun vector and sent to the solver under the lock. The conduit
    /// overlay is built outside the lock.
    /// </summary>
    private void ShadowOverlay_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (MicroclimateShadowOverlay.Active)
      {
        if (!_isRunning || !MicroclimateToggle.Active)
        {
          return;
        }

        lock (_solverLock)
        {
          if (_solver == null)
          {
            return;
          }

          UpdateSunVector();
          _displayShadowFactors = ComputeShadowFactors();
          _solver.SetUtciShadowFactors(_displayShadowFactors);
        }

        // The early returns above skip this and the redraw, so turning the overlay on while idle
        // shows nothing until it is toggled again.
        _conduit.UpdateShadowOverlay(_displayShadowFactors, _gridWidth, _gridHeight, MicroclimateShadowOverlayColor.Color);
      }
      else
      {
        _conduit.ClearShadowOverlay();
      }

      RhinoDoc.ActiveDoc.RedrawFast();
    }

    /// <summary>
    /// Color changes apply only while the overlay is shown.
    /// </summary>
    private void ShadowOverlayColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (MicroclimateShadowOverlay.Active)
      {
        _conduit.SetShadowColor(MicroclimateShadowOverlayColor.Color);
        RhinoDoc.ActiveDoc.RedrawFast();
      }
    }

    /// <summary>
    /// Decides whether the simulation should run. It does if the wind toggle and feature, or the
    /// microclimate toggle and feature, are both on, and recording mode is not on. It starts,
    /// cancels or leaves it as is, then restores recorded playback when recording mode is idle.
    /// </summary>
    private void EvaluateSimulationState()
    {
      // Either analysis pair on its own is enough to want the simulation active.
      bool desiredActive = (Toggle.Active && Feature.Active) || (MicroclimateToggle.Active && MicroclimateFeature.Active);
      if (!desiredActive) { ClearPendingSimulationStart(); }
      bool stateChanged = desiredActive;
      // Recording mode never auto-starts; capture is started explicitly.
      bool shouldRun = desiredActive && !IsRecordingMode.Active;
      if (shouldRun && !_isRunning) { StartSimulation(); }
      else if (!shouldRun && _isRunning)
      {
        // An active recording capture is left running unless the analysis itself was turned off.
        if (!IsRecordingCaptureModeLocked() || !desiredActive)
        {
          QueueCancelSimulation();
          SetAnalysisMeshLocked(false);
        }
      }

      // stateChanged equals desiredActive, so this path runs whenever nothing should be active and
      // it hides the conduit.
      if (!stateChanged)
      {
        if (_conduit != null) { _conduit.Enabled = false; }
        return;
      }

      if (Toggle.Active || MicroclimateToggle.Active)
      {
        if (IsRecordingMode.Active && !_isRunning)
        {
          ActivateExpandedRecordingIfNeeded();
          RestoreRecordingPlaybackConduitIfVisible();
        }
      }
    }

    /// <summary>
    /// Loads a recording for playback when nothing is running or capturing and no recorded content
    /// is already on screen.
    /// </summary>
    private void ActivateExpandedRecordingIfNeeded()
    {
      if (_isRunning || _recordingCaptureEnabled)
      {
        return;
      }

      // An active entry that already has a displayed frame or recorded frames is kept as it is.
      if (_activeRecordingEntry != null && (_displayedFrame != null || _recordedFrames.Count > 0))
      {
        return;
      }

      // The first expanded recording takes priority, and the current active entry is the fallback.
      var expandedRecording = Recordings.FirstOrDefault(recording => recording.IsExpanded.Active) ?? _activeRecordingEntry;
      if (expandedRecording != null)
      {
        ActivateRecording(expandedRecording);
      }
    }

    /// <summary>
    /// Switches the conduit to playback of the current or last recorded frame. The solver is
    /// detached and only the mesh is drawn, with both flowline kinds off.
    /// </summary>
    private void RestoreRecordingPlaybackConduitIfVisible()
    {
      if (_conduit == null)
      {
        return;
      }

      lock (_solverLock)
      {
        if (_displayedFrame == null)
        {
          if (_recordedFrames.Count == 0)
          {
            return;
          }

          // A _lastDisplayedFrameIndex of -1 clamps to 0, so the first frame is used when none was
          // shown.
          _displayedFrame = _recordedFrames[Math.Clamp(_lastDisplayedFrameIndex, 0, _recordedFrames.Count - 1)];
          _displayedTimelineFrameIndex = _displayedFrame.PlaybackFrameIndex;
        }

        // Clearing _surfaceFlowlinesActive together with the draw flags keeps the flowline state
        // in step with the conduit.
        _conduit.DetachSolver();
        _conduit.DrawMesh = true;
        _conduit.DrawStreamlines = false;
        _conduit.DrawSurfaceStreamlines = false;
        _surfaceFlowlinesActive = false;
        _conduit.SetGridDimensions(_displayedFrame.Width, _displayedFrame.Height);
        UpdateConduitAnalysisMeshes();
        UpdateManagedPresentationLocked(_displayedFrame);
        _conduit.Enabled = _analysisSurfaceStates.Count > 0;
      }
    }

    /// <summary>
    /// A resolution change always resets averaging caches. It triggers a rebuild only while
    /// running, and is held back during an explicit resolution edit.
    /// </summary>
    private void Resolution_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != nameof(NumericalBinding.CurrentValue))
      {
        return;
      }

      // Skips the change while the resolution itself is being written back after a GPU limit.
      if (_restoringResolutionAfterGpuLimit)
      {
        return;
      }

      lock (_solverLock)
      {
        ResetAverageCachesForRuntimeParameterChangeLocked();
      }

      if (!_isRunning)
      {
        return;
      }

      // During an edit the change is only remembered, and EndResolutionEdit schedules one rebuild.
      lock (_resolutionRebuildLock)
      {
        if (_resolutionEditActive)
        {
          _resolutionEditPending = true;
          return;
        }
      }

      ScheduleResolutionRebuild();
    }

    /// <summary>
    /// Opens an edit window that drops any pending rebuild and stops the rebuild timer. After that,
    /// resolution changes only set a pending flag.
    /// </summary>
    public void BeginResolutionEdit()
    {
      if (_isDisposed)
      {
        return;
      }

      lock (_resolutionRebuildLock)
      {
        _resolutionEditActive = true;
        _resolutionEditPending = false;
        _resolutionRebuildPending = false;
        // The version is bumped whenever rebuild scheduling changes.
        _resolutionRebuildVersion++;
        _resolutionRebuildTimer?.Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    /// <summary>
    /// Closes the edit window and schedules one rebuild only if a change arrived during it and the
    /// simulation is still running.
    /// </summary>
    public void EndResolutionEdit()
    {
      bool shouldRebuild;
      lock (_resolutionRebuildLock)
      {
        // Requiring _resolutionEditActive ignores an End call that had no matching Begin.
        shouldRebuild = _resolutionEditActive && _resolutionEditPending;
        _resolutionEditActive = false;
        _resolutionEditPending = false;
      }

      if (shouldRebuild && _isRunning)
      {
        ScheduleResolutionRebuild();
      }
    }

    /// <summary>
    /// Debounces rebuilds: each call restarts a 250 ms one-shot timer, so rapid changes within that
    /// window lead to a single OnResolutionRebuildTimerElapsed call.
    /// </summary>
    private void ScheduleResolutionRebuild()
    {
      if (_isDisposed)
      {
        return;
      }

      lock (_resolutionRebuildLock)
      {
        _resolutionRebuildPending = true;
        _resolutionRebuildVersion++;
        // The timer is created lazily. A Timeout.Infinite period makes it fire once per Change.
        if (_resolutionRebuildTimer == null)
        {
          _resolutionRebuildTimer = new Timer(OnResolutionRebuildTimerElapsed, null,
            250, Timeout.Infinite);
        }
        else
        {
          _resolutionRebuildTimer.Change(250, Timeout.Infinite);
        }
      }
    }
  }
}
