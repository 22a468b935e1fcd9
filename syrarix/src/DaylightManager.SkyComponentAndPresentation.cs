/*
 * Builds the sky inputs for daylight runs, pushes filtered sample buffers to the device, commits
 * colorized results to mesh display buffers, and coalesces progress updates onto one redraw
 * callback. The annual sDA timeline expands the hourly weather year into per-interval sky steps
 * and is cached under `_sdaWeatherCacheLock`. Per-sample filter masks are built per mesh, applied
 * to the mesh, and kept as state maps under `_vscFilterStateLock` for a display overlay. For
 * batched colorization, meshes are first marked for device display, then back sides, and results
 * are committed by those pending flags or through the host buffers. Presentation requests merge
 * under `_presentationLock` until `FlushDaylightPresentation` consumes them on redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using syrarix.Core;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI;
using syrarix.Utils;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Mesh = Rhino.Geometry.Mesh;

namespace syrarix;
using Vector3f = syrarix.Core.Geometry.Vector3f;

internal partial class DaylightManager : AnalysisManager, IDaylightManager
{
    /// <summary>
    /// Returns the flattened list of weather steps for every simulated day, in day order. The
    /// result is cached, and the cache key holds both the array reference and a content hash.
    /// Either a new array or changed contents in the same array therefore forces a rebuild.
    /// </summary>
    private SdaWeatherStep[] BuildSdaWeatherTimeline()
    {
        // A null `GlobalSettings` leaves `hourlyData` null, so the unconditional `GlobalSettings`
        // reads further down run only when settings exist.
        var hourlyData = SyrarixData.GlobalSettings?.HourlyWeatherData;

        if (hourlyData is null
            || hourlyData.Length == 0)
        {
            return Array.Empty<SdaWeatherStep>();
        }

        // Only whole days count, capped at 365. For example, 8,760 hours give 365 days, 8,784
        // hours also give 365, and 20 hours give 0, which returns an empty timeline.
        var dayCount = Math.Min(365, hourlyData.Length / 24);

        if (dayCount <= 0)
        {
            return Array.Empty<SdaWeatherStep>();
        }

        var latitude = SyrarixData.GlobalSettings.Latitude;
        var longitude = SyrarixData.GlobalSettings.Longitude;
        // Values are rounded and then clamped. A resolution of 7.4 becomes 10 minutes, and an hour
        // setting of 23.6 rounds to 24 and clamps to 23.
        var resolution = Math.Clamp((int)Math.Round(TemporalResolution.CurrentValue), 10, 60);
        var startHour = Math.Clamp((int)Math.Round(SdaStartHour
            .CurrentValue), 0, 23);

        var endHour = Math.Clamp((int)Math.Round(SdaEndHour.CurrentValue),
            0, 23);

        // An unset project north counts as no rotation.
        var projectNorth = SyrarixData.GlobalSettings.ProjectNorth
            ?.CurrentValue ?? 0d;
        //
        // continuous daylight metrics use the 8,760-hour EnergyPlus timeline as an
        // annual cycle. The seed day follows the calendar start date so repeated
        // weather days continue across 31 December into 1 January.
        //

        var key = (hourlyData,
            WeatherContentHash(hourlyData), latitude, longitude, resolution,
            startHour, endHour, projectNorth);

        // The lookup and the later store take the lock separately, and the lock is not held during
        // the build. Two callers that both miss can each build a timeline, and the later store
        // replaces the earlier one.
        lock (_sdaWeatherCacheLock)
        {
            // `==` on `data` compares array references. The remaining fields compare by value, and
            // `key.Item2` is the content hash.
            if (_sdaWeatherSteps is not null
                && _sdaWeatherKey.data == key.hourlyData
                && _sdaWeatherKey.hash == key.Item2
                && _sdaWeatherKey.latitude == key.latitude
                && _sdaWeatherKey.longitude == key.longitude
                && _sdaWeatherKey.resolution == key.resolution
                && _sdaWeatherKey.startHour == key.startHour
                && _sdaWeatherKey.endHour == key.endHour
                && _sdaWeatherKey.projectNorth == key.projectNorth)
            {
                return _sdaWeatherSteps;
            }
        }

        // Only the base offset is used, so timestamps are never shifted for daylight saving time.
        var timeZone = Helpers.GetTimeZoneInfoForLocation(latitude,
            longitude);

        var utcOffsetHours = timeZone.BaseUtcOffset.TotalHours;

        // Interval start minutes can exceed one day. The `DivRem` below turns them into a day
        // offset plus a minute of day.
        var intervals = DaylightWeatherSky.OccupiedDayIntervals(startHour,
            endHour, resolution);

        // The dew point history is stateful, so it is fed once in hourly order over the whole
        // year. Its results are stored by hourly index, which lets the parallel loop read them by
        // `sourceIndex` without sharing the history object.
        var dewPointHistory = new DaylightWeatherSky.DewPointHistory();

        var dewPoints = hourlyData
            .Select(weather => dewPointHistory.Add(weather.DewPointTemperature))
            .ToArray();

        // Each parallel iteration writes only its own slot. Flattening afterwards keeps the
        // timeline in chronological order, whatever order the days finish in.
        var days = new SdaWeatherStep[dayCount][];

        Parallel.For(0, dayCount, dayIndex =>
        {
            var day = new List<SdaWeatherStep>(intervals.Length);

            foreach (var (minutes, durationMinutes) in intervals)
            {
                // For example, minutes = 1500 gives dayOffset 1 and minuteOfDay 60. On day 364
                // with 365 days, sourceDay wraps to 0, hourOffset is 1 and sourceIndex is 1.
                var dayOffset = Math.DivRem(minutes, 1440, out var
                    minuteOfDay);

                var sourceDay = (dayIndex + dayOffset) % dayCount;
                var hourOffset = minuteOfDay / 60;
                var sourceIndex = sourceDay * 24 + hourOffset;

                // The unsigned comparison rejects both negative and past-the-end indices, and such
                // an interval is skipped for this day.
                if ((uint)sourceIndex >= (uint)hourlyData.Length)
                {
                    continue;
                }

                var weather = hourlyData[sourceIndex];

                GetWeatherDate(weather, sourceDay, out var month,
                    out var date);

                // A fixed non-leap year pins `DayOfYear` to a 365-day calendar and makes
                // `GetWeatherDate` reject 29 February.
                var timestamp = new DateTime(2001, month, date);

                // The sun position is taken at the midpoint of the interval that starts at this
                // minute and lasts `durationMinutes`.
                var direction = DaylightWeatherSky.SunAtIntervalMidpoint(
                    latitude, longitude, utcOffsetHours,
                    timestamp.AddMinutes(minuteOfDay), durationMinutes);

                direction = Helpers.ApplyProjectNorthRotation(direction,
                    projectNorth);

                // The dew point comes from the pre-computed sequential history at the same hourly
                // index as the weather record.
                var sky = DaylightWeatherSky.Create(weather, direction,
                    timestamp.DayOfYear, sampleCount: 4,
                    dewPointTemperatureCelsius: dewPoints[sourceIndex]);

                // The step timestamp marks the start of the interval, not its midpoint.
                day.Add(new SdaWeatherStep(sky, durationMinutes,
                    timestamp.AddMinutes(minuteOfDay)));
            }

            days[dayIndex] = day.ToArray();
        });

        var timeline = days.SelectMany(day => day).ToArray();

        lock (_sdaWeatherCacheLock)
        {
            _sdaWeatherKey = key;
            _sdaWeatherSteps = timeline;
        }

        return timeline;
    }

    /// <summary>
    /// Mixes the radiation, illuminance, dew point and date fields of every record.
    /// `System.HashCode` is seeded per process, so the value only stays comparable within one run,
    /// which is enough for this in-memory cache.
    /// </summary>
    private static long WeatherContentHash(HourlyWeatherData[] data)
    {
        var hash = new HashCode();

        foreach (var weather in data)
        {
            hash.Add(weather.DirectNormalRadiation);
            hash.Add(weather.DiffuseHorizontalRadiation);
            hash.Add(weather.DirectNormalIlluminance);
            hash.Add(weather.DiffuseHorizontalIlluminance);
            hash.Add(weather.DewPointTemperature);
            hash.Add(weather.Month);
            hash.Add(weather.Day);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Uses the record's own month and day when they form a valid date in 2001. Otherwise it counts
    /// `dayIndex` days from 1 January. For example, month 2 with day 30 on day index 40 falls back
    /// to 10 February.
    /// </summary>
    private static void GetWeatherDate(HourlyWeatherData weather,
        int dayIndex, out int month, out int day)
    {
        if (weather.Month is >= 1 and <= 12
            && weather.Day >= 1
            && weather.Day <= DateTime.DaysInMonth(2001, weather.Month))
        {
            month = weather.Month;
            day = weather.Day;
            return;
        }

        var fallbackDate = new DateTime(2001, 1, 1).AddDays(dayIndex);
        month = fallbackDate.Month;
        day = fallbackDate.Day;
    }

    /// <summary>
    /// Applies the per-sample filters to each mesh, or resets its filters when VSC filters are off.
    /// It refreshes device buffers for meshes with an engine id and returns the total valid sample
    /// count.
    /// </summary>
    private int ApplySampleFiltersAndUpdateBuffers(
        AnalysisMesh[] analysisMeshes,
        bool applyVscFilters)
    {
        var validSampleCount = 0;

        //
        // daylight factor is defined over the upward hemisphere. other objects
        // attached to the receiver are occlusion geometry, not sensors.
        //

        var sceneMaxZ = applyVscFilters
            ? ReceiverEligibilityFilter.GetAttachedSceneMaxZ(BaseMeshesCache,
                analysisMeshes)
            : 0f;

        foreach (var analysisMesh in analysisMeshes)
        {
            // A null mask means no filtering, so the mesh's filters are reset instead.
            byte[] validityMask = null;

            if (applyVscFilters)
            {
                var normalAngleMask = BuildNormalAngleMask(analysisMesh);

                var eligibilityMask =
                    BuildReceiverEligibilityMask(analysisMesh, sceneMaxZ);

                // The separate masks are cached before they are combined, so the overlay can still
                // tell which test each sample failed.
                CacheVscFilterStateMap(analysisMesh, normalAngleMask, eligibilityMask);

                validityMask = CombineEligibilityMasks(normalAngleMask, eligibilityMask);
            }

            var analysisMeshValidSampleCount = validityMask != null
                ? analysisMesh.ApplyValidSampleFilters(0f, 180f, validityMask)
                : analysisMesh.ResetValidSampleFilters();
            
            validSampleCount += analysisMeshValidSampleCount;

            // Meshes with `EngineId == uint.MaxValue` get no device buffers.
            if (analysisMesh.EngineId != uint.MaxValue)
            {
                // The current pointers go in and the four returned pointers are stored together
                // under `DeviceBufferSync`. `RecolorDaylightDeviceBitmap` takes the same lock, so
                // it never sees a half-replaced set.
                lock (analysisMesh.DeviceBufferSync)
                {
                    (analysisMesh.DeviceSamplePointsPtr, analysisMesh
                        .DeviceValidIndicesPtr, analysisMesh.DeviceBitmapPtr,
                        analysisMesh.DeviceLatentPtr) = OptixManager
                        .UpdateDeviceBuffers(analysisMesh.CoreMesh,
                            analysisMesh.BitmapWidth, analysisMesh.BitmapHeight,
                            analysisMesh.DeviceSamplePointsPtr,
                            analysisMesh.DeviceValidIndicesPtr,
                            analysisMesh.DeviceBitmapPtr,
                            analysisMesh.DeviceLatentPtr);
                }
            }
        }

        return validSampleCount;
    }

    /// <summary>
    /// Returns true only when the array is non-empty and every mesh has a core mesh, an engine id,
    /// and device bitmap and latent buffers. Sample and index buffers are required only for meshes
    /// that have at least one valid point.
    /// </summary>
    private static bool CanReuseSkyComponentBuffers(AnalysisMesh[] analysisMeshes)
    {
        if (analysisMeshes is null
            || analysisMeshes.Length == 0)
        {
            return false;
        }

        foreach (var mesh in analysisMeshes)
        {
            if (mesh is null
                || mesh.CoreMesh is null
                || mesh.EngineId == uint.MaxValue)
            {
                return false;
            }

            if (mesh.DeviceBitmapPtr == IntPtr.Zero
                || mesh.DeviceLatentPtr == IntPtr.Zero)
            {
                return false;
            }

            if (Math.Max(0, mesh.CoreMesh.ValidPointCount) > 0)
            {
                if (mesh.DeviceSamplePointsPtr == IntPtr.Zero
                    || mesh.DeviceValidIndicesPtr == IntPtr.Zero)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Skips null meshes and meshes without a core mesh, and counts negative valid counts as zero.
    /// </summary>
    private static int GetCurrentValidSampleCount(AnalysisMesh[] analysisMeshes)
    {
        var total = 0;

        foreach (var mesh in analysisMeshes)
        {
            if (mesh?.CoreMesh is null)
            {
                continue;
            }

            total += Math.Max(0, mesh.CoreMesh.ValidPointCount);
        }

        return total;
    }

    /// <summary>
    /// Cache the per-sample Normal Angle and Min Scene Height verdict for the
    /// VSC 5 display overlay. The map is written and read under the filter
    /// state lock.
    /// </summary>
    private void CacheVscFilterStateMap(
        AnalysisMesh mesh,
        byte[] normalAngleMask,
        byte[] receiverEligibilityMask)
    {
        // When the mesh cannot produce a map, any old map for it is removed so the overlay stops
        // drawing stale state.
        if (mesh?.CoreMesh is null
            || mesh.BitmapWidth <= 0
            || mesh.BitmapHeight <= 0)
        {
            if (mesh is not null)
            {
                lock (_vscFilterStateLock)
                {
                    _vscFilterStateMaps.Remove(mesh.Id);
                }
            }

            return;
        }

        // The `checked` multiplication throws on overflow instead of wrapping to a small or
        // negative size.
        var bitmapSize = checked(mesh.BitmapWidth * mesh.BitmapHeight);
        var map = new float[bitmapSize];
        // NaN marks bitmap cells that have no sample. The map is indexed by latent (bitmap) index,
        // while the masks are indexed by valid index.
        Array.Fill(map, float.NaN);

        var validIndices = mesh.CoreMesh.GetUnfilteredValidIndices();

        if (validIndices.Length == 0)
        {
            lock (_vscFilterStateLock)
            {
                _vscFilterStateMaps.Remove(mesh.Id);
            }

            return;
        }

        //
        // precedence: a sample below the Min Scene Height is marked as such
        // even if it also fails the Normal Angle. Samples that pass both stay
        // unmarked.
        //

        for (var validIndex = 0; validIndex < validIndices.Length; validIndex++)
        {
            // Entries from the unfiltered valid list are used, so samples already rejected still
            // appear in the map with their verdict.
            var latentIndex = validIndices[validIndex];

            if ((uint)latentIndex >= (uint)bitmapSize)
            {
                continue;
            }

            // A missing or too-short mask counts as passing for that sample.
            var respectsEligibility = receiverEligibilityMask == null ||
                validIndex >= receiverEligibilityMask.Length ||
                receiverEligibilityMask[validIndex] != 0;

            var respectsNormalAngle = normalAngleMask == null ||
                validIndex >= normalAngleMask.Length ||
                normalAngleMask[validIndex] != 0;

            // For example, a sample that fails both tests stores 2, one that fails only the normal
            // angle stores 1, and one that passes both stores 0.
            map[latentIndex] = !respectsEligibility
                ? 2f
                : !respectsNormalAngle ? 1f : 0f;
        }

        lock (_vscFilterStateLock)
        {
            _vscFilterStateMaps[mesh.Id] = map;
        }
    }

    /// <summary>
    /// Overlay the cached Normal Angle state on the colorized buffer when VSC 5
    /// is active.
    /// </summary>
    private void ApplyVscFilterStateDisplayOverlay(AnalysisMesh mesh, byte[] buffer)
    {
        // The overlay runs only in facade scope and only when a state map is cached for this mesh.
        if (!IsFacadeScopeActive()
            || mesh == null
            || buffer == null
            || !TryGetVscFilterStateMap(mesh.Id, out var states))
        {
            return;
        }

        // A translucent grey (alpha 60) marks samples that failed the normal-angle test.
        var colorTooSteep = Color.FromArgb(60, 128, 128, 128);

        for (var validIndex = 0; validIndex < states.Length; validIndex++)
        {
            // Only cells with state 1 are painted. Scene-height failures (2), passing samples (0)
            // and empty cells are left as colorized.
            if ((int)states[validIndex] != 1 ||
                !TryMapValidIndexToBitmap(mesh, validIndex, out var bitmapIndex))
            {
                continue;
            }

            // Four bytes per pixel. A pixel whose last byte would fall outside the buffer is
            // skipped.
            var pixelOffset = bitmapIndex * 4;

            if (pixelOffset + 3 >= buffer.Length)
            {
                continue;
            }

            // bitmap is BGRA.
            buffer[pixelOffset] = colorTooSteep.B;
            buffer[pixelOffset + 1] = colorTooSteep.G;
            buffer[pixelOffset + 2] = colorTooSteep.R;
            buffer[pixelOffset + 3] = colorTooSteep.A;
        }
    }

    /// <summary>
    /// The map comes back as the stored array reference, read under the same lock that guards
    /// writes.
    /// </summary>
    private bool TryGetVscFilterStateMap(Guid id, out float[] states)
    {
        lock (_vscFilterStateLock)
        {
            return _vscFilterStateMaps.TryGetValue(id, out states);
        }
    }

    /// <summary>
    /// Fills one slot per mesh in each array. `sampleTransforms` stays null when every live
    /// transform is the identity. Otherwise it is created on first need with identity blocks, and
    /// 12 floats are copied per moved mesh. For example, with 3 meshes where only mesh 1 moved, 36
    /// floats are allocated and indices 12–23 are overwritten.
    /// </summary>
    private static void BuildSkyComponentInputs(
        AnalysisMesh[] analysisMeshes,
        out CoreMesh[] coreMeshes,
        out IntPtr[] deviceValidPoints,
        out IntPtr[] deviceValidIndices,
        out uint[] instanceIds,
        out float[] sampleTransforms)
    {
        var meshCount = analysisMeshes.Length;

        coreMeshes = new CoreMesh[meshCount];
        deviceValidPoints = new IntPtr[meshCount];
        deviceValidIndices = new IntPtr[meshCount];
        instanceIds = new uint[meshCount];
        sampleTransforms = null;

        for (var meshIndex = 0; meshIndex < meshCount; meshIndex++)
        {
            var mesh = analysisMeshes[meshIndex];

            coreMeshes[meshIndex] = mesh.CoreMesh;
            deviceValidPoints[meshIndex] = mesh.DeviceSamplePointsPtr;
            deviceValidIndices[meshIndex] = mesh.DeviceValidIndicesPtr;
            instanceIds[meshIndex] = mesh.EngineId;

            if (mesh.LiveAnalysisXform == Transform.Identity)
            {
                continue;
            }

            sampleTransforms ??= CreateIdentitySampleTransforms(meshCount);
            Array.Copy(mesh.ToSceneTransform3x4(mesh.LiveAnalysisXform),
                0, sampleTransforms, meshIndex * 12, 12);
        }
    }

    private void MarkDeviceBitmapDisplayCandidates(
        AnalysisMesh[] analysisMeshes,
        byte[][] pixelDatas,
        AnalysisMesh[] twoSidedMeshes)
    {
        //
        // live display can be disabled for diagnostics. in that mode we keep
        // generating CPU pixels without marking a device-backed pending frame.
        //

        if (!OptixManager.BitmapInteropEnabled || IsFacadeScopeActive())
        {
            return;
        }

        for (var meshIndex = 0; meshIndex < analysisMeshes.Length; meshIndex++)
        {
            var mesh = analysisMeshes[meshIndex];

            // Meshes with a pending geometry display update or no device bitmap stay on the host
            // pixel path.
            if (mesh is null || mesh.HasPendingGeometryDisplayUpdate
                || mesh.DeviceBitmapPtr == IntPtr.Zero)
            {
                continue;
            }

            var backMesh = Array.IndexOf(twoSidedMeshes, mesh) >= 0;

            // A two-sided mesh whose back device buffers cannot be ensured keeps its host pixels
            // for both sides.
            if (backMesh && !mesh.EnsureBackDeviceDisplayBuffers())
            {
                continue;
            }

            // Clearing the host pixel slot takes this mesh out of CPU pixel output; the device
            // bitmap is shown instead.
            pixelDatas[meshIndex] = null;
            mesh.MarkDeviceBitmapDisplayPending();
        }
    }

    /// <summary>
    /// Must run after `MarkDeviceBitmapDisplayCandidates`, because it only takes meshes already
    /// pending front device display. Their back host slots are cleared and their back device
    /// pointers are put into the arrays.
    /// </summary>
    private static void MarkBackDeviceBitmapDisplayCandidates(
        AnalysisMesh[] twoSidedMeshes,
        byte[][] backPixelDatas,
        IntPtr[] backDeviceBitmaps,
        IntPtr[] backDeviceLatents)
    {
        for (var meshIndex = 0; meshIndex < twoSidedMeshes.Length; meshIndex++)
        {
            var mesh = twoSidedMeshes[meshIndex];

            if (mesh is null
                || !mesh.PendingDeviceBitmapDisplay
                || mesh.BackDeviceBitmapPtr == IntPtr.Zero
                || mesh.BackDeviceLatentPtr == IntPtr.Zero)
            {
                continue;
            }

            backPixelDatas[meshIndex] = null;
            backDeviceBitmaps[meshIndex] = mesh.BackDeviceBitmapPtr;
            backDeviceLatents[meshIndex] = mesh.BackDeviceLatentPtr;
            mesh.MarkBackDeviceBitmapDisplayPending();
        }
    }

    private static void FillUncoveredDeviceBitmaps(
        AnalysisMesh[] analysisMeshes,
        bool backSide = false)
    {
        // Opaque mid grey for bitmap pixels that no sample covers. Only meshes pending device
        // display on the chosen side are filled.
        var fillColor = Color.FromArgb(255, 128, 128, 128);

        foreach (var mesh in analysisMeshes)
        {
            if (backSide
                    ? !mesh.PendingBackDeviceBitmapDisplay
                    : !mesh.PendingDeviceBitmapDisplay)
            {
                continue;
            }

            OptixManager.TryFillUncoveredBitmapPixels(
                backSide ? mesh.BackDeviceBitmapPtr : mesh.DeviceBitmapPtr,
                mesh.BitmapWidth, mesh.BitmapHeight, fillColor);
        }
    }

    /// <summary>
    /// Writes go into the inactive (off-screen) buffer so the visible one is untouched until the
    /// swap in `ApplyNativeDaylightResults`. The device slots always start with the front pointers,
    /// whichever side is chosen.
    /// </summary>
    private static void BuildSkyComponentColorizeInputs(
        AnalysisMesh[] analysisMeshes,
        bool backSide,
        out byte[][] pixelDatas,
        out int[] widths,
        out int[] heights,
        out IntPtr[] deviceBitmaps,
        out IntPtr[] deviceLatents)
    {
        var meshCount = analysisMeshes.Length;

        pixelDatas = new byte[meshCount][];
        widths = new int[meshCount];
        heights = new int[meshCount];
        deviceBitmaps = new IntPtr[meshCount];
        deviceLatents = new IntPtr[meshCount];

        for (var meshIndex = 0; meshIndex < meshCount; meshIndex++)
        {
            var mesh = analysisMeshes[meshIndex];

            pixelDatas[meshIndex] = backSide
                ? mesh.GetInactiveBackBuffer()
                : mesh.GetInactiveBuffer();

            widths[meshIndex] = mesh.BitmapWidth;
            heights[meshIndex] = mesh.BitmapHeight;
            deviceBitmaps[meshIndex] = mesh.DeviceBitmapPtr;
            deviceLatents[meshIndex] = mesh.DeviceLatentPtr;
        }
    }

    private void ColorizeSkyComponentNative(
        CoreMesh[] coreMeshes,
        Vector3f[] directions,
        byte[][] pixelDatas,
        int[] widths,
        int[] heights,
        IntPtr[] deviceBitmaps,
        IntPtr[] deviceValidPoints,
        IntPtr[] deviceValidIndices,
        IntPtr[] deviceLatents,
        uint[] instanceIds,
        float unitsMultiplier,
        float skyDenominatorScale,
        bool invertNormals,
        out uint[] meshValidCounts,
        out uint[] validIndicesOut,
        out float[] latentMap,
        float[] sampleTransforms)
    {
        var gradientBinding = GetActiveDisplayGradient();
        // The gradient is sampled into 256 colors for the native colorizer.
        var gradientColors = gradientBinding.ToArray(256);

        var colorTooSteep =
            Color.FromArgb(60, 128, 128, 128);

        var colorTransparent =
            Color.FromArgb(255, 1, 1, 1);

        var minValue = (float)gradientBinding.MinValue.CurrentValue;
        var maxValue = (float)gradientBinding.MaxValue.CurrentValue;
        var filterMin = minValue;
        var filterMax = maxValue;

        //
        // the chart's high/low nubs live in normalized range space. convert
        // them to score units before handing filtering to the GPU shader.
        //

        if (maxValue > minValue)
        {
            var range = maxValue - minValue;
            // For example, with min 0, max 10, FilterStart 0.2 and FilterEnd 0.8, the filter
            // passes scores from 2 to 8. When max ≤ min, the bounds stay at the raw min and max.
            filterMin = minValue + (float)gradientBinding.FilterStart
                .CurrentValue * range;

            filterMax = minValue + (float)gradientBinding.FilterEnd
                .CurrentValue * range;
        }

        OptixManager.ColorizeSkyComponentBatched(
            coreMeshes,
            directions,
            pixelDatas,
            widths,
            heights,
            gradientColors,
            deviceBitmaps,
            deviceValidPoints,
            deviceValidIndices,
            deviceLatents,
            instanceIds,
            unitsMultiplier,
            skyDenominatorScale,
            invertNormals,
            minValue,
            maxValue,
            gradientBinding.IsFilterActive,
            filterMin,
            filterMax,
            colorTransparent,
            colorTooSteep,
            out latentMap,
            out meshValidCounts,
            out validIndicesOut,
            sampleTransforms);
    }

    /// <summary>
    /// Each mesh gets a 3×4 block with a row stride of four. Offsets 0, 5 and 10 are the diagonal,
    /// and the translation cells stay 0. For mesh 2, the ones sit at 24, 29 and 34.
    /// </summary>
    private static float[] CreateIdentitySampleTransforms(int meshCount)
    {
        var transforms = new float[checked(meshCount * 12)];

        for (var meshIndex = 0; meshIndex < meshCount; meshIndex++)
        {
            var offset = meshIndex * 12;
            transforms[offset] = 1f;
            transforms[offset + 5] = 1f;
            transforms[offset + 10] = 1f;
        }

        return transforms;
    }

    /// <summary>
    /// Meters per model unit, for example 0.001 for a millimetre document. It is 1 when no document
    /// is active.
    /// </summary>
    private static float GetModelUnitsMultiplier()
        => RhinoDoc.ActiveDoc is null
            ? 1f
            : (float)RhinoMath.MetersPerUnit(RhinoDoc.ActiveDoc
                .ModelUnitSystem);

    /// <summary>
    /// The value is rounded and then clamped to 64–4096 directions.
    /// </summary>
    private int GetVscDirectionCount() =>
        Math.Clamp((int)Math.Round(VscDirectionCount.CurrentValue), 64, 4096);

    //
    // scales the native sample sum over all directions to a daylight factor
    // percentage.
    //
    private static float ComputeDaylightFactorSkyScale(int totalDirectionCount)
    {
        // The scale is inversely proportional to the direction count. For example, 256 directions
        // give 314.15927 / 625.526 ≈ 0.502, and doubling the count halves it. Counts below 1 are
        // treated as 1.
        return 314.15927f / (2.4434612f * Math.Max(1, totalDirectionCount));
    }

    /// <summary>
    /// Gives luminance relative to the zenith: 1 straight up, 1/3 at the horizon, and 2/3 at 30°
    /// altitude (sin 0.5). Directions below the horizon are clamped to 1/3.
    /// </summary>
    private static float CieOvercastLuminance(Vector3f direction)
    {
        var sinAltitude = Math.Max(0f, direction.Z);
        return (1f + 2f * sinAltitude) / 3f;
    }

    private void ShowDaylightProgress(string label, int generation)
        => QueueDaylightPresentation(generation, label: label,
            showProgress: true);

    private void HideDaylightProgress(int generation)
        => QueueDaylightPresentation(generation, showProgress: false);

    private void PublishDaylightProgress(string label, int percent,
        int generation)
    {
        // Hover results are turned off before each progress update is queued.
        PublishHoverResults(false);

        QueueDaylightPresentation(generation, label: label, percent: percent);
    }

    /// <summary>
    /// Coalesces presentation requests until the next flush. A request for a different generation
    /// replaces the pending record and drops its fields. Within one generation, non-null label,
    /// percent and show flag overwrite earlier values, while preview and reset are OR-ed in. Only
    /// the first request after a flush schedules a redraw.
    /// </summary>
    private void QueueDaylightPresentation(int generation, string label = null,
        int? percent = null, bool? showProgress = null,
        bool resetAutonomy = false, bool hasPreview = false)
    {
        lock (_presentationLock)
        {
            if (_pendingPresentation?.Generation != generation)
            {
                // The autonomy serial is captured when the record is created, so the flush can
                // tell whether a newer autonomy run has started since then.
                _pendingPresentation = new DaylightPresentation
                {
                    Generation = generation,
                    AutonomySerial = _autonomyRunSerial
                };
            }

            _pendingPresentation.HasPreview |= hasPreview;

            if (label is not null)
            {
                _pendingPresentation.Label = label;
            }

            if (percent is not null)
            {
                _pendingPresentation.Percent = percent;
            }

            if (showProgress is not null)
            {
                _pendingPresentation.ShowProgress = showProgress;
            }

            _pendingPresentation.ResetAutonomy |= resetAutonomy;

            if (_presentationQueued)
            {
                return;
            }

            _presentationQueued = true;
        }

        // The redraw is requested outside the lock. Later requests only update the pending record
        // until the flush clears `_presentationQueued`.
        AnalysisViewportUpdateScheduler
            .RequestRedraw(FlushDaylightPresentation, false, true);
    }

    private void FlushDaylightPresentation()
    {
        DaylightPresentation presentation;

        lock (_presentationLock)
        {
            // Taking and clearing the record under the lock means a request made during this flush
            // schedules a new redraw instead of being lost.
            presentation = _pendingPresentation;
            _pendingPresentation = null;
            _presentationQueued = false;
        }

        if (presentation is null)
        {
            return;
        }

        // pull source frames before any early return for progress hides so
        // throttled refreshes don't leak to stale visuals. terminal frames
        // always refresh. daylight marks progress and preview independently.
        PullLatestDaylightDisplay(presentation.ShowProgress == false);

        // A negative generation is always treated as current.
        var generationCurrent = presentation.Generation < 0
            || IsAnalysisRunCurrent(presentation.Generation);

        var serialCurrent =
            presentation.AutonomySerial == _autonomyRunSerial;

        IsAutonomyRunning.Active = _autonomyActive;

        IsAutonomyPlaying.Active = _autonomyActive
                                   && !_autonomyPauseRequested;

        //
        // a progress presentation queued before its run was abandoned can arrive
        // after the run state has moved on. never let it recreate the meter of a
        // run that is no longer active.
        //

        if (_shownProgressGeneration.HasValue
            && _shownProgressGeneration != presentation.Generation)
        {
            StatusBar.HideProgressMeter();
            StatusBar.ClearMessagePane();
            _shownProgressGeneration = null;
        }

        if (generationCurrent)
        {
            if (presentation.ResetAutonomy && serialCurrent)
            {
                AutonomyProgress.CurrentValue = 0;
            }

            if (presentation.ShowProgress == true)
            {
                StatusBar.ShowProgressMeter(0, 100, presentation.Label,
                    true, false);

                _shownProgressGeneration = presentation.Generation;
            }

            // A preview or a percent refreshes the conduit and raises a "Refresh" change on the
            // gradient.
            if (presentation.HasPreview || presentation.Percent is not null)
            {
                RefreshConduitEnabled(true, true);

                ((BindableBase)Gradient).InvokePropertyChange("Refresh");
            }

            if (presentation.Percent is { } percent)
            {
                // Only sDA progress for the current autonomy serial drives `AutonomyProgress`. Its
                // status text uses `AnnualProgressLabel()` in place of the raw label.
                if (presentation.Label == "sDA"
                    && serialCurrent)
                {
                    AutonomyProgress.CurrentValue = percent;
                }

                // A null show flag still updates the meter; only an explicit hide suppresses it.
                if (presentation.ShowProgress != false)
                {
                    StatusBar.UpdateProgressMeter(
                        $"{(presentation.Label == "sDA"
                            ? AnnualProgressLabel() : presentation.Label)} {percent}%",
                        percent, true);
                }
            }
        }

        //
        // hiding is exempt from generation currency. a new reset can change the
        // current generation before the old generation-0 hide reaches this
        // flush, while near/SDA normally first present after generation 1.
        //

        if (presentation.ShowProgress == false || !generationCurrent)
        {
            if (_shownProgressGeneration == presentation.Generation)
            {
                StatusBar.HideProgressMeter();
                StatusBar.ClearMessagePane();
                _shownProgressGeneration = null;
            }
        }
    }

    /// <summary>
    /// Returns a byte per valid sample: 1 when the normal's angle from +Z lies within the min–max
    /// range, which is reordered if reversed. For example, with 80–100°, a wall normal (1,0,0) at
    /// 90° passes and a roof normal (0,0,1) at 0° fails. A null result means every sample passes.
    /// </summary>
    private byte[] BuildNormalAngleMask(AnalysisMesh mesh)
    {
        var normals = mesh.CoreMesh.GetUnfilteredValidNormals();

        var validCount = normals.Length / 3;

        if (validCount == 0)
        {
            return null;
        }

        //
        // a full span means there is nothing to reject. skip mask construction
        // and let downstream treat null as all true.
        //

        var minimumAngleDegrees = (float)Math.Min(MinNormalAngle.CurrentValue,
            MaxNormalAngle.CurrentValue);

        var maximumAngleDegrees = (float)Math.Max(MinNormalAngle.CurrentValue,
            MaxNormalAngle.CurrentValue);

        if (minimumAngleDegrees <= 0f && maximumAngleDegrees >= 180f)
        {
            return null;
        }

        var mask = new byte[validCount];

        for (var validIndex = 0; validIndex < validCount; validIndex++)
        {
            var normalIndex = validIndex * 3;
            var normalX = normals[normalIndex];
            var normalY = normals[normalIndex + 1];
            var normalZ = normals[normalIndex + 2];

            var length = MathF.Sqrt(normalX * normalX + normalY * normalY +
                                    normalZ * normalZ);

            // A zero-length normal leaves its entry at the default 0, so the sample is rejected.
            if (length <= 1e-6f)
            {
                continue;
            }

            var zenithDegrees = MathF.Acos(Math.Clamp(normalZ / length,
                -1f, 1f)) * 180f / MathF.PI;

            mask[validIndex] = zenithDegrees >= minimumAngleDegrees &&
                zenithDegrees <= maximumAngleDegrees ? (byte)1 : (byte)0;
        }

        return mask;
    }

    private byte[] BuildReceiverEligibilityMask(AnalysisMesh mesh,
        float sceneMaxZ)
    {
        // A cover distance of zero or less disables this filter, and null means every sample
        // passes.
        if (mesh?.CoreMesh is null || ReceiverCoverDistance.CurrentValue <= 0)
        {
            return null;
        }

        // The tolerance scales with `Spacing` but never drops below 1e-6. The distances are given
        // in meters and converted to document units.
        return ReceiverEligibilityFilter.BuildMask(
            OptixManager,
            mesh,
            GetObjectProperties(mesh.Id),
            Math.Max(Spacing * 0.0025f, 1e-6f),
            sceneMaxZ,
            (float)ConvertMetersToDocumentUnitsOrDefault(Math.Max(0,
                ReceiverCoverDistance.CurrentValue)),
            (float)ConvertMetersToDocumentUnitsOrDefault(0.1),
            (float)ConvertMetersToDocumentUnitsOrDefault(0.05),
            null,
            null,
            "Daylight");
    }

    /// <summary>
    /// Null means pass-all, so the other mask is returned unchanged. On a length mismatch only
    /// `first` is used. Otherwise the masks are AND-ed, so [1,0,1] and [1,1,0] give [1,0,0].
    /// </summary>
    private static byte[] CombineEligibilityMasks(byte[] first,
        byte[] second)
    {
        if (first is null)
        {
            return second;
        }

        if (second is null)
        {
            return first;
        }

        if (first.Length != second.Length)
        {
            return first;
        }

        var combined = new byte[first.Length];

        for (var index = 0; index < combined.Length; index++)
        {
            combined[index] = first[index] != 0 && second[index] != 0
                ? (byte)1
                : (byte)0;
        }

        return combined;
    }

    /// <summary>
    /// Forwards to `PublishDaylightDisplayFrames` with the scores, counts, side, scale and
    /// generation.
    /// </summary>
    private void ApplyDaylightResults(AnalysisMesh[] analysisMeshes,
        float[] scores,
        uint[] meshValidCounts,
        uint[] validIndicesOut,
        bool backSide,
        float scoreScale = 1f,
        bool allowDeviceDisplay = true,
        int generation = -1)
        => PublishDaylightDisplayFrames(analysisMeshes, scores, meshValidCounts,
            validIndicesOut, backSide, scoreScale, generation);

    /// <summary>
    /// The flattened map holds each mesh's width×height block in mesh order. For example, 10×10 and
    /// 4×5 meshes start at offsets 0 and 100. Cells not covered by a short or null input stay NaN.
    /// </summary>
    private void ApplyNativeDaylightResults(
        AnalysisMesh[] analysisMeshes,
        float[] flattenedLatentMap,
        uint[] meshValidCounts,
        bool backSide)
    {
        var mapOffset = 0;

        for (var meshIndex = 0; meshIndex < analysisMeshes.Length; meshIndex++)
        {
            var mesh = analysisMeshes[meshIndex];
            // `Math.Max` turns a negative bitmap size into an empty map.
            var bitmapCount = Math.Max(0, mesh.BitmapWidth * mesh.BitmapHeight);

            var latentMap = new float[bitmapCount];
            Array.Fill(latentMap, float.NaN);

            if (flattenedLatentMap is not null
                && mapOffset < flattenedLatentMap.Length)
            {
                Array.Copy(flattenedLatentMap, mapOffset, latentMap, 0,
                    Math.Min(bitmapCount,
                        flattenedLatentMap.Length - mapOffset));
            }

            mapOffset += bitmapCount;

            var validCount = meshValidCounts is not null
                && meshIndex < meshValidCounts.Length
                    ? (int)meshValidCounts[meshIndex]
                    : 0;

            // Meshes pending device display commit their device bitmap and skip the host buffer
            // swap and `CommitPendingUpdates`.
            if (!backSide && mesh.PendingDeviceBitmapDisplay)
            {
                mesh.ValidPointCount = validCount;
                mesh.LatentMap = latentMap;
                mesh.CommitDeviceBitmapDisplay();
                continue;
            }

            if (backSide && mesh.PendingBackDeviceBitmapDisplay)
            {
                mesh.BackLatentMap = latentMap;
                mesh.BackResultsEnabled = true;
                mesh.CommitBackDeviceBitmapDisplay();
                continue;
            }

            // On the host path the inactive buffer is filled and overlaid, and then swapped in so
            // the finished frame becomes visible in one step.
            if (backSide)
            {
                var backBuffer = mesh.GetInactiveBackBuffer();
                FillUncoveredDisplayPixels(backBuffer);
                ApplyVscFilterStateDisplayOverlay(mesh, backBuffer);
                mesh.BackLatentMap = latentMap;
                mesh.BackResultsEnabled = true;
                mesh.SwapBackBuffers();
            }
            else
            {
                var buffer = mesh.GetInactiveBuffer();
                FillUncoveredDisplayPixels(buffer);
                ApplyVscFilterStateDisplayOverlay(mesh, buffer);
                mesh.ValidPointCount = validCount;
                mesh.LatentMap = latentMap;
                mesh.SwapBuffers();
                mesh.MarkHostBitmapAuthoritative();
            }

            mesh.CommitPendingUpdates(true);
        }
    }

    private void RecolorExistingDaylightResults()
    {
        // The atomic bump happens before the early return, so it runs even when no meshes exist.
        Interlocked.Increment(ref _daylightAppearanceVersion);

        var analysisMeshes = AnalysisMeshesCache;

        if (analysisMeshes is null || analysisMeshes.Length == 0)
        {
            return;
        }

        foreach (var mesh in analysisMeshes)
        {
            // Device recoloring is tried only in facade scope. Otherwise, or when it fails, the
            // mesh is recolored on the host, including the back side when back results exist.
            if (!IsFacadeScopeActive() || !TryRecolorDaylightResultOnDevice(mesh))
            {
                RecolorExistingDaylightResult(mesh, false, null);

                if (mesh.HasBackResults && mesh.BackLatentMap != null)
                {
                    RecolorExistingDaylightResult(mesh, true, null);
                }

                mesh.CommitPendingUpdates(true);
            }
        }

        // The conduit stays enabled only while at least one mesh holds a latent map.
        RefreshConduitEnabled(
            analysisMeshes.Any(m => m.LatentMap is not null),
            true);
    }

    /// <summary>
    /// Returns false, which makes the caller fall back to the host path, when the mesh lacks device
    /// display or a latent map, or when either side fails to recolor. Commits happen only after
    /// both sides succeed.
    /// </summary>
    private bool TryRecolorDaylightResultOnDevice(AnalysisMesh mesh)
    {
        if (!mesh.UsesDeviceBitmapDisplay || mesh.LatentMap is null)
        {
            return false;
        }

        var recolorBackBitmap = mesh.UsesBackDeviceBitmapDisplay
            && mesh.BackResultsEnabled;

        if (!RecolorDaylightDeviceBitmap(mesh, false))
        {
            return false;
        }

        if (recolorBackBitmap
            && !RecolorDaylightDeviceBitmap(mesh, true))
        {
            return false;
        }

        mesh.CommitDeviceBitmapDisplay();

        if (recolorBackBitmap)
        {
            mesh.CommitBackDeviceBitmapDisplay();
        }

        return true;
    }

    private bool RecolorDaylightDeviceBitmap(AnalysisMesh mesh, bool backSide)
    {
        // This is the same lock used when device buffers are replaced, so recoloring cannot run
        // against pointers that are being swapped.
        lock (mesh.DeviceBufferSync)
        {
            return RecolorDaylightDeviceBitmapLocked(mesh, backSide);
        }
    }
}
