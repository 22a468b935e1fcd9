/*
 * Switches the sunlight analysis between live mode and historical scrubbing; entering live mode
 * copies the newest saved day snapshot back into the analysis meshes, and the timeline is moved
 * without starting another restore. Disposal stops the analysis and releases the shadow resources
 * in a fixed order. Small read-only structs carry sun-energy and sky-patch data. A static profiler
 * appends CSV timing lines to a file when environment variables enable it, and a holder class
 * carries isovist mesh arrays with their bounds and geometry version.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Display;
using Rhino.Runtime;
using Eto.Forms;
using IOPath = System.IO.Path;
using RhinoApplication = Rhino.RhinoApp;
using RhinoCommand = Rhino.Commands.Command;
using RhinoResult = Rhino.Commands.Result;
using RhinoUI = Rhino.UI;
using syrarix.Utils;
using EtoApplication = Eto.Forms.Application;
using EtoDialog = Eto.Forms.Dialog;
using EtoWindow = Eto.Forms.Window;
using EtoWindowState = Eto.Forms.WindowState;
using CoreGeometry = syrarix.Core.Geometry;

namespace syrarix
{
    internal partial class SunlightManager : AnalysisManager, ISunlightManager
    {
        /// <summary>
        /// Gray (128,128,128) at alpha 60 of 255, so roughly a quarter opaque.
        /// </summary>
        private static readonly System.Drawing.Color _mutedColor = System.Drawing.Color.FromArgb(60, 128, 128, 128);
        /// <summary>
        /// The three Tregenza arrays line up by index: band i has TregenzaBandCounts[i] patches
        /// between its lower and upper altitude. For example, band 0 has 30 patches from 0 to 12
        /// degrees and band 7 has 1 patch from 84 to 90 degrees, for 145 patches in all.
        /// </summary>
        private static readonly int[] TregenzaBandCounts = { 30, 30, 24, 24, 18, 12, 6, 1 };
        private static readonly double[] TregenzaBandLowerAltitudeDegrees = { 0.0, 12.0, 24.0, 36.0, 48.0, 60.0, 72.0, 84.0 };
        private static readonly double[] TregenzaBandUpperAltitudeDegrees = { 12.0, 24.0, 36.0, 48.0, 60.0, 72.0, 84.0, 90.0 };
        private static readonly double[] PerezLuminanceCoefficients = {

1.3525, -0.2576, -0.269, -1.4366, -0.767, 0.0007, 1.2734, -0.1233, 2.8, 0.6004, 1.2375, 1.0, 1.8734, 0.6297, 0.9738, 0.2809, 0.0356, -0.1246, -0.5718, 0.9938, -1.2219, -0.773, 1.4148, 1.1016, -0.2054, 0.0367, -3.9128, 0.9156, 6.975, 0.1774, 6.4477, -0.1239, -1.5798, -0.5081, -1.7812, 0.108, 0.2624, 0.0672, -0.219, -0.4285, -1.1, -0.2515, 0.8952, 0.0156, 0.2782, -0.1812, -4.5, 1.1766, 24.7219, -13.0812, -37.7, 34.8438, -5.0, 1.5218, 3.9229, -2.6204, -0.0156, 0.1597, 0.4199, -0.5562, -0.5484, -0.6654, -0.2672, 0.7117, 0.7234, -0.6219, -5.6812, 2.6297, 33.3389, -18.3, -62.25, 52.0781, -3.5, 0.0016, 1.1477, 0.1062, 0.4659, -0.3296, -0.0876, -0.0329, -0.6, -0.3566, -2.5, 2.325, 0.2937, 0.0496, -5.6812, 1.8415, 21.0, -4.7656, -21.5906, 7.2492, -3.5, -0.1554, 1.4062, 0.3988, 0.0032, 0.0766, -0.0656, -0.1294, -1.0156, -0.367, 1.0078, 1.4051, 0.2875, -0.5328, -3.85, 3.375, 14.0, -0.9999,-7.1406, 7.5469, -3.4, -0.1078, -1.075, 1.5702, -0.0672, 0.4016, 0.3017, -0.4844, -1.0, 0.0211, 0.5025, -0.5119, -0.3, 0.1922, 0.7023, -1.6317, 19.0, -5.0, 1.2438, -1.9094,-4.0, 0.025, 0.3844, 0.2656, 1.0468, -0.3788, -2.4517, 1.4656, -1.05, 0.0289, 0.426, 0.359, -0.325, 0.1156, 0.7781, 0.0025, 31.0625, -14.5, -46.1148, 55.375, -7.2312, 0.405,13.35, 0.6234, 1.5, -0.6426, 1.8564, 0.5636
};

        /// <summary>
        /// Sets the live flag before the running flag.
        /// </summary>
        private void StartLiveSimulation()
        {
            IsLive.Active = true;
            IsSimulationRunning.Active = true;
        }

        private void IsLive_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every property change on IsLive reaches this handler, so any change other than
            // Active is ignored.
            if (e.PropertyName != nameof(IsLive.Active))
                return;

            if (IsLive.Active)
            {
                // Entering live mode - restore current day's snapshot
                _isScrubbing = false;
                // -1 cannot match any snapshot index, which are 0 or greater, so the next
                // displayed day is never treated as already shown.
                _lastDisplayedDayIndex = -1;

                if (_daySnapshots != null && _daySnapshots.Count > 0)
                {
                    // A stale recording is discarded outright instead of restored.
                    if (!IsSeasonalRecordingCurrent())
                    {
                        ResetSeasonalPlaybackState(clearSnapshots: true);
                        return;
                    }

                    var analysisMeshes = AnalysisMeshesCache;
                    // Snapshots are appended per day, so the last entry is the current day.
                    var todaysSnapshot = _daySnapshots[_daySnapshots.Count - 1];
                    // Back snapshots are used only when both lists have the same length, so that
                    // index i refers to the same day in each; otherwise null is passed and the
                    // restore clears back results.
                    var todaysBackSnapshot = _dayBackSnapshots != null && _dayBackSnapshots.Count == _daySnapshots.Count
                        ? _dayBackSnapshots[_daySnapshots.Count - 1]
                        : null;

                    // On a size or null mismatch, nothing was copied, and the snapshot lists are
                    // discarded.
                    if (!RestoreSeasonalSnapshot(analysisMeshes, todaysSnapshot, todaysBackSnapshot))
                    {
                        ResetSeasonalPlaybackState(clearSnapshots: true);
                        return;
                    }

                    // Update timeline without triggering snapshot restoration
                    _isLiveFollowing = true;
                    // _isLiveFollowing is true only for the duration of this assignment.
                    TimelinePosition.CurrentValue = _daySnapshots.Count - 1;
                    _isLiveFollowing = false;

                    // Redraw is posted to the UI thread, and it is skipped when no document is
                    // active.
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(delegate
                    {
                        RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
                        if (doc == null) return;
                        doc.RedrawFast();
                    }));
                }
            }
            else
            {
                // Entering historical mode - user can now scrub through snapshots
                _isScrubbing = true;
                // Reset for the same reason as on entering live mode.
                _lastDisplayedDayIndex = -1;

                // Force value label to update to current timeline position
                TimelinePosition.InvokePropertyChange(nameof(TimelinePosition.CurrentValue));
            }
        }

        /// <summary>
        /// Works in two passes: the first checks every mesh and returns false on any mismatch, and
        /// the second copies. For example, if three meshes are given and the second one's pixel
        /// buffer differs in length from its snapshot, the method returns false before any mesh is
        /// changed, so a restore is never partial.
        /// </summary>
        private static bool RestoreSeasonalSnapshot(AnalysisMesh[] analysisMeshes, byte[][] snapshot, byte[][] backSnapshot)
        {
            if (analysisMeshes == null || snapshot == null || analysisMeshes.Length != snapshot.Length)
                return false;

            for (int i = 0; i < analysisMeshes.Length; i++)
            {
                if (analysisMeshes[i]?.BitmapPixels == null || snapshot[i] == null)
                    return false;

                if (analysisMeshes[i].BitmapPixels.Length != snapshot[i].Length)
                    return false;

                // A back snapshot is optional for each mesh, but if one is present its length must
                // match the mesh's back buffer.
                byte[] backBitmap = backSnapshot != null && i < backSnapshot.Length ? backSnapshot[i] : null;
                if (backBitmap != null &&
                    (analysisMeshes[i].BackBitmapPixels == null ||
                     analysisMeshes[i].BackBitmapPixels.Length != backBitmap.Length))
                {
                    return false;
                }
            }

            for (int i = 0; i < analysisMeshes.Length; i++)
            {
                Buffer.BlockCopy(snapshot[i], 0, analysisMeshes[i].BitmapPixels, 0, snapshot[i].Length);
                // Without back data, back results are cleared so that the previous day's back
                // pixels are not shown with the restored front.
                if (backSnapshot != null &&
                    i < backSnapshot.Length &&
                    backSnapshot[i] != null &&
                    analysisMeshes[i].BackBitmapPixels != null)
                {
                    Buffer.BlockCopy(backSnapshot[i], 0, analysisMeshes[i].BackBitmapPixels, 0, backSnapshot[i].Length);
                    analysisMeshes[i].BackResultsEnabled = true;
                }
                else
                {
                    analysisMeshes[i].ClearBackResults();
                }
                // The display update is committed only after both buffers for this mesh are
                // written.
                analysisMeshes[i].CommitCurrentBitmapDisplayUpdate();
            }

            return true;
        }

        /// <summary>
        /// The disposed flag and the prewarm flag are set before the stop request, and the conduit
        /// is disabled before the shadow interop and buffers are released; base disposal runs last.
        /// </summary>
        public override void Dispose()
        {
            _isDisposed = true;
            _displayPrewarmRequested = false;
            RequestSeasonalAnalysisStop();
            _conduit.Enabled = false;
            ReleaseShadowInterop();
            ShadowMapBuffers.Cleanup();
            base.Dispose();
        }

        /// <summary>
        /// Null arrays become empty arrays, so readers can use Length without a null check.
        /// </summary>
        private readonly struct SunEnergySeries
        {
            public SunEnergySeries(CoreGeometry.Vector3f[] vectors, float[] weights, double totalEnergy, int morningDirections)
            {
                Vectors = vectors ?? Array.Empty<CoreGeometry.Vector3f>();
                Weights = weights ?? Array.Empty<float>();
                TotalEnergy = totalEnergy;
                MorningDirections = morningDirections;
            }

            public CoreGeometry.Vector3f[] Vectors { get; }
            public float[] Weights { get; }
            public double TotalEnergy { get; }
            public int MorningDirections { get; }
        }

        private readonly struct SunEnergyStep
        {
            public SunEnergyStep(double directNormalEnergy, double diffuseHorizontalEnergy, double horizontalEnergy)
            {
                DirectNormalEnergy = directNormalEnergy;
                DiffuseHorizontalEnergy = diffuseHorizontalEnergy;
                HorizontalEnergy = horizontalEnergy;
            }

            public double DirectNormalEnergy { get; }
            public double DiffuseHorizontalEnergy { get; }
            public double HorizontalEnergy { get; }
        }

        /// <summary>
        /// Holds one sky patch: its direction, solid angle, and its position as a band index plus
        /// an azimuth index out of AzimuthCount.
        /// </summary>
        private readonly struct TregenzaSkyPatch
        {
            public TregenzaSkyPatch(CoreGeometry.Vector3f direction, double solidAngle, int bandIndex, int azimuthIndex, int azimuthCount)
            {
                Direction = direction;
                SolidAngle = solidAngle;
                BandIndex = bandIndex;
                AzimuthIndex = azimuthIndex;
                AzimuthCount = azimuthCount;
            }

            public CoreGeometry.Vector3f Direction { get; }
            public double SolidAngle { get; }
            public int BandIndex { get; }
            public int AzimuthIndex { get; }
            public int AzimuthCount { get; }
        }
    }

    /// <summary>
    /// Logging is a no-op unless enabled, and file writes are serialized by Sync, so marks from
    /// several threads form whole lines.
    /// </summary>
    internal static class SunlightProfiling
    {
        private const string EnabledVariable = "SYRARIX_SUNLIGHT_PROFILE";
        private const string PathVariable = "SYRARIX_SUNLIGHT_PROFILE_PATH";
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly object Sync = new object();
        private static string _initializedPath;

        /// <summary>
        /// The environment is read on each call, so enabling or disabling takes effect at runtime.
        /// Setting the path variable alone enables logging; otherwise only "1" or "true" in any
        /// case enables it, so "yes" leaves it off.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(PathVariable)))
                    return true;

                string enabled = Environment.GetEnvironmentVariable(EnabledVariable);
                return enabled == "1" || string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void Mark(string name, string detail = null)
        {
            if (!Enabled)
                return;

            // Numbers are formatted with the invariant culture, so the decimal separator is always
            // '.', for example 12.345,7,"solve","".
            string path = GetPath();
            string line = string.Join(",",
                Clock.Elapsed.TotalMilliseconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                Thread.CurrentThread.ManagedThreadId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Escape(name),
                Escape(detail));

            lock (Sync)
            {
                // The first mark for a path truncates the file and writes the header. Only one
                // path is remembered, so switching back to an earlier path truncates that file
                // again.
                EnsureInitialized(path);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// startTicks must come from Stopwatch.GetTimestamp. The elapsed time is appended to the
        /// detail after a semicolon, or it becomes the whole detail when none is given.
        /// </summary>
        public static void MarkElapsed(string name, long startTicks, string detail = null)
        {
            if (!Enabled)
                return;

            double ms = TicksToMs(Stopwatch.GetTimestamp() - startTicks);
            Mark(name, string.IsNullOrEmpty(detail) ? $"elapsedMs={ms:0.000}" : $"{detail};elapsedMs={ms:0.000}");
        }

        /// <summary>
        /// For example, at a frequency of 10,000,000 ticks per second, 25,000,000 ticks gives 2500
        /// ms.
        /// </summary>
        public static double TicksToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        private static string GetPath()
        {
            string configured = Environment.GetEnvironmentVariable(PathVariable);
            if (!string.IsNullOrWhiteSpace(configured))
                return configured;
            return IOPath.Combine(IOPath.GetTempPath(), "syrarix-sunlight-profile.csv");
        }

        private static void EnsureInitialized(string path)
        {
            if (string.Equals(_initializedPath, path, StringComparison.OrdinalIgnoreCase))
                return;

            // GetDirectoryName returns null for a root path, and then the temp directory is
            // created instead.
            Directory.CreateDirectory(IOPath.GetDirectoryName(path) ?? IOPath.GetTempPath());
            File.WriteAllText(path, "elapsed_ms,thread,event,detail" + Environment.NewLine);
            _initializedPath = path;
        }

        /// <summary>
        /// Quotes a CSV field: embedded quotes are doubled and line breaks become spaces, so a"b
        /// becomes "a""b". Null or empty input gives an empty, unquoted field.
        /// </summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            return "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }
    }

    /// <summary>
    /// The arrays are stored as given, not copied, so a caller's later writes to them show through.
    /// </summary>
    internal sealed class IsovistDisplayResult
    {
        public IsovistDisplayResult(float[] vertices, int[] indices, BoundingBox bounds, int geometryVersion)
        {
            Vertices = vertices;
            Indices = indices;
            Bounds = bounds;
            GeometryVersion = geometryVersion;
        }

        public float[] Vertices { get; }
        public int[] Indices { get; }
        public BoundingBox Bounds { get; }
        public int GeometryVersion { get; }
    }
}
