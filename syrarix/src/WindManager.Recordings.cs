/*
 * Keeps the recorded wind-field frames of a run and drives their playback. Each frame's float
 * values stay in memory up to a byte budget; older frames are written to an append-only temp file
 * and read back on demand, and frames from an opened saved recording are read from that recording
 * instead. When a run ends, RegisterRecordingEntryIfNeeded saves the frames, surface meshes and
 * probe data through SimulationRecordingFiles and activates the new entry. ActivateRecording binds
 * the timeline to a saved entry and, when it has persisted frames, rebuilds the frame list,
 * surfaces and probe data from disk. Timeline bindings are changed on the UI thread, and
 * managed-texture pixels are cached so an unchanged frame is not recolored.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using syrarix.Core.Geometry;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;

namespace syrarix
{
    internal partial class WindManager : AnalysisManager,
        IWindManager,
        IAnalysisManager,
        IAnalysisPresetManager,
        IAnalysisModuleLifecycle,
        ISimulationControllable,
        IPlaybackCapable,
        IAnalysisStatisticsProvider,
        IMicroclimateManager,
        ISimulationRecordingControllable,
        IPlaybackTimingCapable,
        ISimulationRunTimingCapable,
        IRecordingLibraryCapable
    {
        /// <summary>
        /// Finds a frame's values in three places, in this order: values already in memory, the
        /// active persisted recording at PersistedFrameIndex, then the spill file at
        /// SpillOffsetBytes. Values loaded from disk are added to _recordedFrameMemoryBytes and the
        /// budget is enforced at once. This frame, the displayed frame and the newest frame are
        /// passed as pinned, so the values just loaded cannot be spilled before they are returned.
        /// Returns false with an empty array on a null frame, short data, a missing spill file or
        /// any exception.
        /// </summary>
        private bool TryGetFrameValuesLocked(WindFrameSnapshot frame, out float[] values)
        {
            // C# lock is reentrant, so code that already holds _solverLock can call this method.
            lock (_solverLock)
            {
                // The out value has to be set on every path, and callers see an empty array
                // whenever false is returned.
                values = Array.Empty<float>();
                if (frame == null)
                {
                    return false;
                }

                // Fast path: the values are already in memory and no I/O is needed.
                if (frame.TryGetValues(out values))
                {
                    return true;
                }

                if (frame.HasPersistedRecordingValues && _activePersistedWindRecording != null)
                {
                    try
                    {
                        var loadedValues = _activePersistedWindRecording.ReadFrameValues(frame.PersistedFrameIndex);
                        // A persisted frame with fewer values than the frame's ValueCount is
                        // rejected rather than shown in part.
                        if (loadedValues.Length < frame.ValueCount)
                        {
                            return false;
                        }

                        frame.SetValues(loadedValues);
                        // The reloaded frame now counts toward the budget, so enforcing it may
                        // push other, unpinned frames out to the spill file.
                        _recordedFrameMemoryBytes += frame.ValueByteCount;
                        EnforceRecordedFrameMemoryBudgetLocked(
                            frame,
                            _displayedFrame,
                            _recordedFrames.Count > 0 ? _recordedFrames[^1] : null);
                        return frame.TryGetValues(out values);
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Wind recording frame load failed: " + ex.Message);
                        // On failure the frame's in-memory values are released, so the frame
                        // reports no values and a later call tries the load again.
                        frame.ReleaseValues();
                        values = Array.Empty<float>();
                        return false;
                    }
                }

                // A spilled frame can only be reloaded while the spill path is still set and the
                // file exists. After ClearRecordingSpillStorageLocked, frames marked as spilled
                // cannot be restored.
                if (!frame.HasSpilledValues || string.IsNullOrWhiteSpace(_recordingSpillDataPath) || !File.Exists(_recordingSpillDataPath))
                {
                    return false;
                }

                try
                {
                    // The buffer is sized from ValueCount. If the file holds fewer bytes past the
                    // offset, ReadExactly throws and the catch below handles it. For example,
                    // 10,000 values mean 40,000 bytes are read, starting at SpillOffsetBytes.
                    float[] loadedValues = new float[frame.ValueCount];
                    // FileShare.ReadWrite lets this reader open the file while a spill writer has
                    // it open for writing.
                    using (var stream = new FileStream(_recordingSpillDataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.Position = frame.SpillOffsetBytes;
                        // MemoryMarshal.AsBytes views the float buffer as raw bytes, so the file
                        // data lands directly in the floats, in the same layout
                        // TrySpillFrameValuesLocked writes.
                        stream.ReadExactly(MemoryMarshal.AsBytes(loadedValues.AsSpan()));
                        frame.SetValues(loadedValues);
                    }

                    _recordedFrameMemoryBytes += frame.ValueByteCount;
                    EnforceRecordedFrameMemoryBudgetLocked(
                        frame,
                        _displayedFrame,
                        _recordedFrames.Count > 0 ? _recordedFrames[^1] : null);
                    return frame.TryGetValues(out values);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Wind recording cache load failed: " + ex.Message);
                    frame.ReleaseValues();
                    values = Array.Empty<float>();
                    return false;
                }
            }
        }

        /// <summary>
        /// Spills in-memory frames in list order, oldest first, until _recordedFrameMemoryBytes is
        /// at or below MAX_RECORDED_FRAME_MEMORY_BYTES. Null frames, frames without in-memory
        /// values, the newest frame and any pinned frame are skipped. It stops at the first failed
        /// spill, so the total can stay above the budget.
        /// </summary>
        private void EnforceRecordedFrameMemoryBudgetLocked(params WindFrameSnapshot[] pinnedFrames)
        {
            if (_recordedFrameMemoryBytes <= MAX_RECORDED_FRAME_MEMORY_BYTES)
            {
                return;
            }

            var latestFrame = _recordedFrames.Count > 0 ? _recordedFrames[^1] : null;
            // Pinning is tested by reference. The newest frame is always pinned, even when a
            // caller does not pass it.
            bool IsPinned(WindFrameSnapshot candidate)
            {
                if (ReferenceEquals(candidate, latestFrame))
                {
                    return true;
                }

                foreach (var pinnedFrame in pinnedFrames)
                {
                    if (ReferenceEquals(candidate, pinnedFrame))
                    {
                        return true;
                    }
                }

                return false;
            }

            // The budget is checked again after each spill, so the loop ends as soon as enough
            // bytes are freed. For example, with a budget of 100 MB, 104 MB in use and 4 MB
            // frames, spilling the oldest unpinned frame brings the total to 100 MB and the loop
            // ends.
            for (int i = 0; i < _recordedFrames.Count && _recordedFrameMemoryBytes > MAX_RECORDED_FRAME_MEMORY_BYTES; i++)
            {
                var candidate = _recordedFrames[i];
                if (candidate == null || !candidate.HasValuesInMemory || IsPinned(candidate))
                {
                    continue;
                }

                if (!TrySpillFrameValuesLocked(candidate))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Takes one frame's values out of memory. Returns true when there is nothing to do (null
        /// frame or no values in memory). It also returns true when the frame already has a spilled
        /// copy: the memory is simply released and nothing is written again. Otherwise it appends
        /// the values to the spill file, records their offset with MarkPersisted and lowers the
        /// memory counter. Returns false when storage cannot be set up, the values cannot be read
        /// or the write throws.
        /// </summary>
        private bool TrySpillFrameValuesLocked(WindFrameSnapshot frame)
        {
            if (frame == null || !frame.HasValuesInMemory)
            {
                return true;
            }

            if (frame.HasSpilledValues)
            {
                frame.ReleaseValues();
                // Math.Max keeps the counter from going below zero.
                _recordedFrameMemoryBytes = Math.Max(0L, _recordedFrameMemoryBytes - frame.ValueByteCount);
                return true;
            }

            if (!EnsureRecordingSpillStorageLocked())
            {
                return false;
            }

            if (!frame.TryGetValues(out var values))
            {
                return false;
            }

            try
            {
                // The file is created on the first spill. FileShare.Read lets
                // TryGetFrameValuesLocked read it while this writer holds it open.
                using var stream = new FileStream(_recordingSpillDataPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                // Writing at the end gives each frame its own byte range. For example, two frames
                // of 40,000 bytes each land at offsets 0 and 40,000.
                stream.Seek(0, SeekOrigin.End);
                long offsetBytes = stream.Position;
                stream.Write(MemoryMarshal.AsBytes(values.AsSpan()));
                // The offset recorded here is the one TryGetFrameValuesLocked later seeks to when
                // reloading.
                frame.MarkPersisted(offsetBytes);
                _recordedFrameMemoryBytes = Math.Max(0L, _recordedFrameMemoryBytes - frame.ValueByteCount);
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Wind recording cache spill failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the spill storage on first use: a folder named by a new GUID ("N" format, no
        /// dashes) under Constants.TempDirectoryPath, holding frames.bin. A non-blank data path
        /// means the storage is already set up. On failure both fields are reset, so the next call
        /// tries again.
        /// </summary>
        private bool EnsureRecordingSpillStorageLocked()
        {
            if (!string.IsNullOrWhiteSpace(_recordingSpillDataPath))
            {
                return true;
            }

            try
            {
                _recordingSpillDirectory = Path.Combine(
                    Constants.TempDirectoryPath,
                    "wind-recordings",
                    Guid.NewGuid().ToString("N"));
                // CreateDirectory also creates any missing parent folders, such as
                // "wind-recordings".
                Directory.CreateDirectory(_recordingSpillDirectory);
                _recordingSpillDataPath = Path.Combine(_recordingSpillDirectory, "frames.bin");
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Wind recording cache setup failed: " + ex.Message);
                _recordingSpillDirectory = null;
                _recordingSpillDataPath = null;
                return false;
            }
        }

        /// <summary>
        /// Resets the memory counter and forgets the spill paths, then deletes the folder. A failed
        /// delete is only logged, and the folder stays on disk.
        /// </summary>
        private void ClearRecordingSpillStorageLocked()
        {
            _recordedFrameMemoryBytes = 0L;
            // The old folder path is saved before the fields are cleared, so it can still be
            // deleted while any later spill starts a fresh folder.
            string directory = _recordingSpillDirectory;
            _recordingSpillDirectory = null;
            _recordingSpillDataPath = null;

            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            try
            {
                Directory.Delete(directory, true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Wind recording cache cleanup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the current run's frames once per run. It skips when the run is already saved,
        /// when latestTimeSeconds is not positive, or when there are no frames. The new number is
        /// one more than the highest existing number, or 1 when the list is empty; for example,
        /// numbers 1, 2 and 5 give 6.
        /// </summary>
        private void RegisterRecordingEntryIfNeeded(double latestTimeSeconds, double playbackDurationSeconds)
        {
            if (_recordingEntryCreatedForCurrentRun || latestTimeSeconds <= 0.0 || _recordedFrames.Count == 0)
            {
                return;
            }

            try
            {
                int number = Recordings.Count == 0 ? 1 : Recordings.Max(v => v.Number) + 1;
                int frameCount = _recordedFrames.Count;
                var windSurfaceData = CreateWindSurfaceRecordingSurfaceData();
                // The probe arrays are cloned so the saved entry does not share arrays with fields
                // that later code can replace or change.
                bool[] probeMask = _surfaceProbeMask != null
                    ? (bool[])_surfaceProbeMask.Clone()
                    : null;
                float[] probeAreas = _probeAreaSqM != null
                    ? (float[])_probeAreaSqM.Clone()
                    : null;
                // Only frameCount and a callback are passed, so the saver asks for each frame by
                // index. This lets spilled or persisted frames be loaded one at a time through
                // CreateWindSurfaceRecordingFrameData.
                var savedEntry = SimulationRecordingFiles.SaveWindSurfaceRecording(
                    number,
                    0.0,
                    latestTimeSeconds,
                    Unit.Seconds,
                    PlaybackTimeUnitScale,
                    playbackDurationSeconds,
                    _gridWidth,
                    _gridHeight,
                    probeMask,
                    probeAreas,
                    windSurfaceData,
                    frameCount,
                    CreateWindSurfaceRecordingFrameData);
                // The flag is set only after the save returns. If the save throws, the flag stays
                // false and a later call tries again.
                _recordingEntryCreatedForCurrentRun = true;

                // The new entry goes to the top of Recordings and is activated and expanded on the
                // UI thread.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    Recordings.Insert(0, savedEntry);
                    ActivateRecording(savedEntry);
                    savedEntry.IsExpanded.Active = true;
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Wind recording save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Save callback that builds the data for one frame. An index outside the current frame
        /// list throws ArgumentOutOfRangeException. Values come through TryGetFrameValuesLocked, so
        /// spilled frames are read back from disk. A frame that cannot be resolved, or that has
        /// fewer values than ValueCount, throws InvalidDataException.
        /// </summary>
        private SimulationRecordingFiles.WindSurfaceFrameData CreateWindSurfaceRecordingFrameData(int index)
        {
            if (index < 0 || index >= _recordedFrames.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            var frame = _recordedFrames[index];

            if (!TryGetFrameValuesLocked(frame, out var values) || values.Length < frame.ValueCount)
            {
                throw new InvalidDataException($"Wind recording frame {index} could not be resolved.");
            }

            // Kind is stored as its enum name. TryPreparePersistedWindRecordingPlayback parses it
            // back without regard to case.
            return new SimulationRecordingFiles.WindSurfaceFrameData(
                frame.Iteration,
                frame.CaptureTimeSeconds,
                frame.PlaybackFrameIndex,
                frame.PlaybackTimeSeconds,
                frame.Kind.ToString(),
                frame.Width,
                frame.Height,
                values);
        }

        /// <summary>
        /// Collects one entry per analysis surface that has a valid display mesh, skipping the
        /// rest, so the list can be shorter than _analysisSurfaceStates. The mesh is duplicated so
        /// the saved data holds its own copy.
        /// </summary>
        private List<SimulationRecordingFiles.WindSurfaceData> CreateWindSurfaceRecordingSurfaceData()
        {
            var results = new List<SimulationRecordingFiles.WindSurfaceData>(_analysisSurfaceStates.Count);
            for (int i = 0; i < _analysisSurfaceStates.Count; i++)
            {
                var state = _analysisSurfaceStates[i];
                if (state?.DisplayMesh == null || !state.DisplayMesh.IsValid)
                {
                    continue;
                }

                results.Add(new SimulationRecordingFiles.WindSurfaceData(
                    state.Id,
                    state.GridWidth,
                    state.GridHeight,
                    state.AtlasX,
                    state.AtlasY,
                    state.ProbeAreaSqM,
                    state.LocalUvBoundingBox,
                    state.AnalysisTransform,
                    state.BaseWorldBoundingBox,
                    state.WorldBoundingBox,
                    state.DisplayMesh.DuplicateMesh()));
            }

            return results;
        }

        /// <summary>
        /// Removes the position handler from the active entry and clears both fields.
        /// </summary>
        private void DetachActiveRecording()
        {
            bool hadActiveRecording = _activeRecordingEntry != null;
            if (_activeRecordingEntry != null && _activeRecordingPositionChanged != null)
            {
                _activeRecordingEntry.TimelinePosition.PropertyChanged -= _activeRecordingPositionChanged;
            }

            _activeRecordingEntry = null;
            _activeRecordingPositionChanged = null;

            // The collection is refreshed only when an entry was actually attached.
            if (hadActiveRecording)
            {
                SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
            }
        }

        /// <summary>
        /// Detaching first stops the previous entry from driving the timeline before the "Wind"
        /// entries are reloaded into Recordings.
        /// </summary>
        public void LoadRecordingsForActiveDocument()
        {
            DetachActiveRecording();
            SimulationRecordingFiles.LoadEntries("Wind", Recordings);
        }

        /// <summary>
        /// Binds this manager's timeline and duration bindings to the entry and turns off live
        /// mode. If the entry has persisted frames, they are loaded for playback. It then
        /// subscribes so that later CurrentValue changes on entry.TimelinePosition are copied to
        /// TimelinePosition.
        /// </summary>
        public void ActivateRecording(SimulationRecordingEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            // A saved recording with frames replaces the live frame buffer, so a running
            // simulation is stopped first.
            if (entry.HasPersistedFrames && _isRunning)
            {
                StopSimulation();
            }

            DetachActiveRecording();
            _activeRecordingEntry = entry;
            // The flag is set while the bindings are assigned in bulk. The finally block clears it
            // again even if a setter throws.
            _suppressPlaybackBindingHandlers = true;
            try
            {
                TimelinePosition.MinValue = 0.0;
                TimelinePosition.MaxValue = entry.TotalDuration.CurrentValue;
                TimelinePosition.Unit = entry.TimelinePosition.Unit;
                SimulationDuration.MaxValue = entry.TotalDuration.CurrentValue;
                SimulationDuration.CurrentValue = entry.TotalDuration.CurrentValue;
                // The maximum playback duration is never below one offline frame, so the range
                // does not collapse when the entry's duration is 0.
                PlaybackDuration.MaxValue = Math.Max(entry.PlaybackDurationSeconds, OFFLINE_PLAYBACK_FRAME_SECONDS);
                PlaybackDuration.CurrentValue = entry.PlaybackDurationSeconds;
                IsLive.Active = false;
            }
            finally
            {
                _suppressPlaybackBindingHandlers = false;
            }

            if (entry.HasPersistedFrames)
            {
                // The result is not checked. The bindings set above stay in place whether or not
                // the frames load.
                TryPreparePersistedWindRecordingPlayback(entry);
            }
            else
            {
                _activePersistedWindRecording = null;
            }

            // The handler is kept in a field so DetachActiveRecording can remove this exact
            // delegate. It reacts only to CurrentValue changes.
            _activeRecordingPositionChanged = (_, e) =>
            {
                if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
                {
                    TimelinePosition.CurrentValue = entry.TimelinePosition.CurrentValue;
                }
            };
            entry.TimelinePosition.PropertyChanged += _activeRecordingPositionChanged;
            // Initial sync, so the timeline matches the entry before any change event fires.
            TimelinePosition.CurrentValue = entry.TimelinePosition.CurrentValue;
            SyrarixData.AnalysisManagerCollection.UpdateActiveCollection(this);
        }

        /// <summary>
        /// Opens the saved recording and, under _solverLock, replaces the live state. It stops the
        /// refresh timer, disposes the solver, drops the recorded frames and spill storage, and
        /// resets the presentation cache. It then rebuilds the grid size, surfaces, probe data and
        /// a frame list that holds only metadata and PersistedFrameIndex. Values are read later,
        /// when needed, through TryGetFrameValuesLocked. Finally it shows the frame at or before
        /// the current timeline position.
        /// </summary>
        private bool TryPreparePersistedWindRecordingPlayback(SimulationRecordingEntry entry)
        {
            if (!SimulationRecordingFiles.TryOpenWindSurfaceRecording(entry, out var recording))
            {
                return false;
            }

            try
            {
                lock (_solverLock)
                {
                    StopSimulationRefreshTimer();
                    _isRunning = false;
                    IsSimulationRunning.Active = false;
                    IsPaused.Active = false;

                    if (_solver != null)
                    {
                        _solver.Dispose();
                        _solver = null;
                    }

                    foreach (var frame in _recordedFrames)
                    {
                        frame.ReleaseValues();
                    }

                    _recordedFrames.Clear();
                    _displayedFrame = null;
                    _isScrubbing = true;
                    _isLiveFollowing = false;
                    _lastDisplayedFrameIndex = -1;
                    _displayedTimelineFrameIndex = -1;
                    _recordingStartTimeUtc = DateTime.MinValue;
                    _recordingStartIteration = ulong.MaxValue;
                    _recordingSecondsPerIteration = 0.0;
                    _nextRecordingSampleFrameIndex = 0;
                    _lastCapturedIteration = ulong.MaxValue;
                    _lastManagedPresentationFrame = null;
                    _lastManagedPresentationTimelineFrameIndex = -1;
                    _lastManagedPresentationStateHash = 0;
                    _lastManagedPresentationPixels = null;
                    _deferInteropTextureResume = false;
                    ResetRecordedAverageCacheLocked();
                    // The old spill storage is cleared before the recording is attached, so frames
                    // from the earlier run cannot be reloaded afterwards.
                    ClearRecordingSpillStorageLocked();
                    _activePersistedWindRecording = recording;

                    // The recording's grid size is used when it is positive; otherwise the first
                    // frame's size is used.
                    _gridWidth = recording.GridWidth > 0 ? recording.GridWidth : recording.GetWidth(0);
                    _gridHeight = recording.GridHeight > 0 ? recording.GridHeight : recording.GetHeight(0);
                    // checked makes a width × height overflow throw, and the catch below handles
                    // it, so a wrapped negative cell count is never used.
                    int cellCount = checked(_gridWidth * _gridHeight);
                    RestorePersistedWindSurfaceStateLocked(recording);
                    RestorePersistedWindProbeDataLocked(recording, cellCount);

                    for (int i = 0; i < recording.FrameCount; i++)
                    {
                        // An unknown or unparsable kind falls back to Velocity.
                        if (!Enum.TryParse(recording.GetFieldKind(i), true, out RecordedFieldKind kind))
                        {
                            kind = RecordedFieldKind.Velocity;
                        }

                        _recordedFrames.Add(new WindFrameSnapshot
                        {
                            Iteration = recording.GetIteration(i),
                            CaptureTimeSeconds = recording.GetCaptureTimeSeconds(i),
                            PlaybackFrameIndex = recording.GetPlaybackFrameIndex(i),
                            PlaybackTimeSeconds = recording.GetFrameTimeSeconds(i),
                            Kind = kind,
                            Width = recording.GetWidth(i),
                            Height = recording.GetHeight(i),
                            PersistedFrameIndex = i
                        });
                    }

                    // With no frames this returns false, after the live state has already been
                    // cleared, and no frame is displayed.
                    if (_recordedFrames.Count == 0)
                    {
                        return false;
                    }

                    double timeSeconds = TimelinePosition.CurrentValue;
                    // Converts the timeline time to a playback frame index. The 1e-9 absorbs
                    // floating-point error, so a product such as 2.9999999999999996 floors to 3
                    // rather than 2. A negative time gives frame 0.
                    long frameIndex = Math.Max(0L, (long)Math.Floor((timeSeconds * OFFLINE_PLAYBACK_FRAMES_PER_SECOND) + 1e-9));
                    int index = FindRecordedFrameIndexAtOrBeforeLocked(frameIndex);
                    // Clamp keeps the index inside the list whatever the search returns; for
                    // example, a result below 0 becomes the first frame.
                    index = Math.Clamp(index, 0, _recordedFrames.Count - 1);

                    _displayedFrame = _recordedFrames[index];
                    _lastDisplayedFrameIndex = index;
                    _displayedTimelineFrameIndex = frameIndex;
                    // With no solver, the conduit switches to drawing the mesh with a managed
                    // texture, and solver-based streamlines are turned off.
                    _conduit.DetachSolver();
                    _conduit.SetGridDimensions(_gridWidth, _gridHeight);
                    UpdateConduitAnalysisMeshes();
                    _conduit.DrawMesh = true;
                    _conduit.DrawStreamlines = false;
                    _conduit.DrawSurfaceStreamlines = false;
                    _surfaceFlowlinesActive = false;
                    _conduit.SetSimulationState(0, 0);
                    // Drawing is enabled only when at least one surface was restored or was
                    // already present.
                    _conduit.Enabled = _analysisSurfaceStates.Count > 0;
                    UpdateManagedPresentationLocked(_displayedFrame);
                }

                // Statistics and the redraw run after the lock is released.
                RefreshLiveStatistics();
                RequestViewportRedraw();
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Wind recording load failed: " + ex.Message);
                // Clearing the recording means frame loads stop reading from it once loading has
                // failed.
                _activePersistedWindRecording = null;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the analysis surface states from the recording. Surfaces with a missing or
        /// invalid mesh are skipped. An unset transform becomes identity, and invalid bounding
        /// boxes are recomputed from the mesh and that transform. The current states are replaced
        /// only if at least one surface was restored.
        /// </summary>
        private void RestorePersistedWindSurfaceStateLocked(SimulationRecordingFiles.WindSurfaceRecording recording)
        {
            if (recording == null || recording.SurfaceCount <= 0)
            {
                return;
            }

            var restoredStates = new List<WindAnalysisSurfaceState>(recording.SurfaceCount);
            for (int i = 0; i < recording.SurfaceCount; i++)
            {
                var surface = recording.ReadSurface(i);
                if (surface.DisplayMesh == null || !surface.DisplayMesh.IsValid)
                {
                    continue;
                }

                var analysisTransform = surface.AnalysisTransform == Transform.Unset
                    ? Transform.Identity
                    : surface.AnalysisTransform;
                var baseWorldBoundingBox = surface.BaseWorldBoundingBox.IsValid
                    ? surface.BaseWorldBoundingBox
                    : surface.DisplayMesh.GetBoundingBox(false);
                var worldBoundingBox = surface.WorldBoundingBox.IsValid
                    ? surface.WorldBoundingBox
                    : TransformBoundingBox(baseWorldBoundingBox, analysisTransform);

                // Restored states are for display only: no source mesh, EngineId 0, and empty
                // valid-point arrays. The analysis transform is also used as the display
                // transform.
                restoredStates.Add(new WindAnalysisSurfaceState
                {
                    Id = surface.Id,
                    EngineId = 0,
                    SourceMesh = null,
                    GridWidth = surface.GridWidth,
                    GridHeight = surface.GridHeight,
                    AtlasX = surface.AtlasX,
                    AtlasY = surface.AtlasY,
                    ProbeAreaSqM = surface.ProbeAreaSqM,
                    LocalUvBoundingBox = surface.LocalUvBoundingBox,
                    AnalysisTransform = analysisTransform,
                    DisplayTransform = analysisTransform,
                    BaseWorldBoundingBox = baseWorldBoundingBox,
                    WorldBoundingBox = worldBoundingBox,
                    DisplayMesh = surface.DisplayMesh,
                    ValidCount = 0,
                    ValidIndices = Array.Empty<int>(),
                    ValidPoints = Array.Empty<float>()
                });
            }

            if (restoredStates.Count == 0)
            {
                return;
            }

            _analysisSurfaceStates.Clear();
            _analysisSurfaceStates.AddRange(restoredStates);
        }

        /// <summary>
        /// Clears the probe masks and areas, then loads each from the recording when present and at
        /// least cellCount long; shorter arrays are ignored. Read errors are only logged.
        /// _probeAreaSqM is never left null, because a fallback is built when it is missing or too
        /// short.
        /// </summary>
        private void RestorePersistedWindProbeDataLocked(SimulationRecordingFiles.WindSurfaceRecording recording, int cellCount)
        {
            ClearSurfaceProbeMasks();
            _probeAreaSqM = null;

            if (recording != null && recording.HasProbeMask)
            {
                try
                {
                    var probeMask = recording.ReadProbeMask();
                    if (probeMask.Length >= cellCount)
                    {
                        _surfaceProbeMask = probeMask;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Wind recording probe mask load failed: " + ex.Message);
                }
            }

            if (recording != null && recording.HasProbeAreas)
            {
                try
                {
                    var probeAreas = recording.ReadProbeAreas();
                    if (probeAreas.Length >= cellCount)
                    {
                        _probeAreaSqM = probeAreas;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Wind recording probe area load failed: " + ex.Message);
                }
            }

            if (_probeAreaSqM == null || _probeAreaSqM.Length < cellCount)
            {
                _probeAreaSqM = CreateFallbackWindProbeAreasLocked(cellCount);
            }
        }

        /// <summary>
        /// Builds one probe area per atlas cell. With no surfaces or no grid, every cell gets 1.
        /// Otherwise each surface writes its ProbeAreaSqM, or 1 when that is not positive, into its
        /// block of the atlas, with rows flipped by FlipProbeRow. Indices outside the array are
        /// skipped. Cells left at 0 that IsSurfaceProbeIncluded accepts are set to 1.
        /// </summary>
        private float[] CreateFallbackWindProbeAreasLocked(int cellCount)
        {
            float[] probeAreas = new float[cellCount];
            if (_analysisSurfaceStates.Count == 0 || _gridWidth <= 0 || _gridHeight <= 0)
            {
                Array.Fill(probeAreas, 1.0f);
                return probeAreas;
            }

            for (int s = 0; s < _analysisSurfaceStates.Count; s++)
            {
                var surface = _analysisSurfaceStates[s];
                if (surface == null || surface.GridWidth <= 0 || surface.GridHeight <= 0)
                {
                    continue;
                }

                float cellProbeArea = surface.ProbeAreaSqM > 0f ? surface.ProbeAreaSqM : 1.0f;
                for (int x = 0; x < surface.GridWidth; x++)
                {
                    for (int y = 0; y < surface.GridHeight; y++)
                    {
                        int atlasX = surface.AtlasX + x;
                        int atlasY = surface.AtlasY + FlipProbeRow(y, surface.GridHeight);
                        // Row-major atlas index. For example, with _gridWidth 100, atlasX 10 and
                        // atlasY 3, the index is 3 × 100 + 10 = 310.
                        int fieldIndex = (atlasY * _gridWidth) + atlasX;
                        if (fieldIndex >= 0 && fieldIndex < probeAreas.Length)
                        {
                            probeAreas[fieldIndex] = cellProbeArea;
                        }
                    }
                }
            }

            for (int i = 0; i < probeAreas.Length; i++)
            {
                if (probeAreas[i] <= 0f && IsSurfaceProbeIncluded(i))
                {
                    probeAreas[i] = 1.0f;
                }
            }

            return probeAreas;
        }

        /// <summary>
        /// A failed file delete is only logged. The entry is still detached if active and removed
        /// from Recordings.
        /// </summary>
        public void DeleteRecording(SimulationRecordingEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            try
            {
                SimulationRecordingFiles.DeleteEntryFile(entry);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Wind recording delete failed: " + ex.Message);
            }

            if (ReferenceEquals(_activeRecordingEntry, entry))
            {
                DetachActiveRecording();
            }

            if (Recordings.Contains(entry))
            {
                Recordings.Remove(entry);
            }
        }
        /// <summary>
        /// Computes the values on the calling thread and applies them on the UI thread. While
        /// running, SimulationDuration reaches one step past the latest time: one offline frame in
        /// playback-only mode, otherwise the recording playback step. When IsLive is active, the
        /// position follows the latest time, with _isLiveFollowing set only during that assignment.
        /// </summary>
        private void UpdateTimelineBindings(double latestTimeSeconds)
        {
            bool playbackOnlyMode = IsOfflineSurfaceRecordingModeLocked() || _recordedFrames.Count > 0;
            double playbackCoveredTimeSeconds = latestTimeSeconds + (_isRunning
                ? (playbackOnlyMode ? OFFLINE_PLAYBACK_FRAME_SECONDS : GetRecordingPlaybackStepSecondsLocked())
                : 0.0);
            double playbackDurationSeconds = ResolveRecordedPlaybackDurationSecondsLocked(latestTimeSeconds);
            RhinoApp.InvokeOnUiThread(() =>
            {
                TimelinePosition.MaxValue = latestTimeSeconds;
                SimulationDuration.MaxValue = playbackCoveredTimeSeconds;
                SimulationDuration.CurrentValue = playbackCoveredTimeSeconds;
                PlaybackDuration.MaxValue = Math.Max(playbackDurationSeconds, OFFLINE_PLAYBACK_FRAME_SECONDS);
                PlaybackDuration.CurrentValue = playbackDurationSeconds;

                if (IsLive.Active)
                {
                    _isLiveFollowing = true;
                    TimelinePosition.CurrentValue = latestTimeSeconds;
                    _isLiveFollowing = false;
                }
            });
        }

        /// <summary>
        /// Picks the playback duration in this order: the last frame's capture time when positive,
        /// then wall-clock time since recording started while running, otherwise latestTimeSeconds.
        /// Each is at least one offline frame. For example, a last capture at 12.5 s gives 12.5.
        /// </summary>
        private double ResolveRecordedPlaybackDurationSecondsLocked(double latestTimeSeconds)
        {
            if (_recordedFrames.Count > 0)
            {
                double lastCaptureTimeSeconds = _recordedFrames[^1].CaptureTimeSeconds;
                if (lastCaptureTimeSeconds > 0.0)
                {
                    return Math.Max(OFFLINE_PLAYBACK_FRAME_SECONDS, lastCaptureTimeSeconds);
                }
            }

            if (_recordingStartTimeUtc != DateTime.MinValue && _isRunning)
            {
                return Math.Max(OFFLINE_PLAYBACK_FRAME_SECONDS, (DateTime.UtcNow - _recordingStartTimeUtc).TotalSeconds);
            }

            return Math.Max(OFFLINE_PLAYBACK_FRAME_SECONDS, latestTimeSeconds);
        }

        private bool ShouldUseNativeAveragingLocked()
        {
            // The solver averages only when AverageResults is on and recording capture mode is
            // off.
            return AverageResults.Active && !IsRecordingCaptureModeLocked();
        }

        private void SyncNativeAveragingLocked()
        {
            if (_solver == null)
            {
                return;
            }

            bool shouldUseNativeAveraging = ShouldUseNativeAveragingLocked();
            // ToggleAveraging is called only when the solver's state differs from the target.
            // IsAveraging is then also set explicitly to the target.
            if (_solver.IsAveraging != shouldUseNativeAveraging)
            {
                _solver.ToggleAveraging();
            }

            _solver.IsAveraging = shouldUseNativeAveraging;
        }

        /// <summary>
        /// Clears the recorded average cache and the stored presentation hash, then aligns the
        /// solver. If it should average and already does, the accumulated average is reset. If it
        /// should average but does not, or should not but does, the state is synced.
        /// </summary>
        private void ResetAverageCachesForRuntimeParameterChangeLocked()
        {
            ResetRecordedAverageCacheLocked();
            _lastManagedPresentationStateHash = 0;

            if (_solver == null)
            {
                return;
            }

            if (ShouldUseNativeAveragingLocked())
            {
                if (_solver.IsAveraging)
                {
                    _solver.ResetAveraging();
                }
                else
                {
                    SyncNativeAveragingLocked();
                }
                return;
            }

            if (_solver.IsAveraging)
            {
                SyncNativeAveragingLocked();
            }
        }

        /// <summary>
        /// Starts capture only in recording capture mode, with a solver present and offline
        /// recording ready. It stores the wall-clock start, the start iteration and the seconds per
        /// iteration, then captures frame 0 at time 0, so the next sample index is 1. If capture
        /// fails, the display and timeline are cleared and false is returned.
        /// </summary>
        private bool InitializeRecordedPresentationFromSolverLocked()
        {
            if (!IsRecordingCaptureModeLocked() || _solver == null)
            {
                return false;
            }


            if (!IsOfflineRecordingReadyLocked())
            {
                return false;
            }

            var startTimeUtc = DateTime.UtcNow;
            _recordingStartTimeUtc = startTimeUtc;
            var startIteration = _solver.GetIteration();
            _recordingStartIteration = startIteration;
            _recordingSecondsPerIteration = ResolveRecordingSecondsPerIterationLocked();
            _nextRecordingSampleFrameIndex = 1;
            // MaxValue means no iteration has been captured yet. It is replaced by the start
            // iteration once frame 0 is stored.
            _lastCapturedIteration = ulong.MaxValue;

            var initialFrame = CaptureSurfaceFrameLocked(startIteration, 0.0, 0L);
            if (initialFrame == null)
            {
                _displayedFrame = null;
                _lastDisplayedFrameIndex = -1;
                _displayedTimelineFrameIndex = -1;
                _conduit.ClearManagedTexture();
                UpdateTimelineBindings(0.0);
                return false;
            }

            _recordedFrames.Add(initialFrame);
            _displayedFrame = initialFrame;
            _lastDisplayedFrameIndex = 0;
            _displayedTimelineFrameIndex = initialFrame.PlaybackFrameIndex;
            _lastCapturedIteration = startIteration;

            UpdateManagedPresentationLocked(initialFrame);
            UpdateTimelineBindings(initialFrame.PlaybackTimeSeconds);
            return true;
        }

        /// <summary>
        /// Drops every recorded frame, the spill storage, the persisted recording and the
        /// presentation cache. The conduit either switches to the interop texture or has its
        /// managed texture cleared. Then, on the UI thread with handlers suppressed, all three
        /// bindings are reset to 0.
        /// </summary>
        private void ResetRecordingPlayback(bool useInteropTexture)
        {
            foreach (var frame in _recordedFrames)
            {
                frame.ReleaseValues();
            }

            _recordedFrames.Clear();
            _displayedFrame = null;
            _isScrubbing = false;
            _isLiveFollowing = false;
            _lastDisplayedFrameIndex = -1;
            _displayedTimelineFrameIndex = -1;
            _recordingStartTimeUtc = DateTime.MinValue;
            _recordingStartIteration = ulong.MaxValue;
            _recordingSecondsPerIteration = 0.0;
            _nextRecordingSampleFrameIndex = 0;
            _lastCapturedIteration = ulong.MaxValue;
            _lastManagedPresentationFrame = null;
            _lastManagedPresentationTimelineFrameIndex = -1;
            _lastManagedPresentationStateHash = 0;
            _lastManagedPresentationPixels = null;
            _deferInteropTextureResume = false;
            _activePersistedWindRecording = null;
            ResetRecordedAverageCacheLocked();
            ClearRecordingSpillStorageLocked();

            if (useInteropTexture)
            {
                _conduit.UseInteropTexture();
            }
            else
            {
                _conduit.ClearManagedTexture();
            }

            RhinoApp.InvokeOnUiThread(() =>
            {
                _suppressPlaybackBindingHandlers = true;
                try
                {
                    _isLiveFollowing = true;
                    TimelinePosition.MinValue = 0.0;
                    TimelinePosition.MaxValue = 0.0;
                    TimelinePosition.CurrentValue = 0.0;
                    SimulationDuration.MinValue = 0.0;
                    SimulationDuration.MaxValue = 0.0;
                    SimulationDuration.CurrentValue = 0.0;
                    PlaybackDuration.MinValue = 0.0;
                    PlaybackDuration.MaxValue = 0.0;
                    PlaybackDuration.CurrentValue = 0.0;
                    _isLiveFollowing = false;

                    // This runs when the UI-thread callback executes. Live mode is on unless
                    // recording capture mode is active.
                    IsLive.Active = !IsRecordingCaptureModeLocked();
                }
                finally
                {
                    _suppressPlaybackBindingHandlers = false;
                }
            });
        }

        /// <summary>
        /// Pushes a frame's colors to the conduit's managed texture. If the frame object, timeline
        /// index and state hash match the last call and pixels are cached, the cached pixels are
        /// reused, and they are uploaded again only when the conduit is not using the managed
        /// texture. An empty pixel result leaves both the texture and the cache unchanged.
        /// </summary>
        private void UpdateManagedPresentationLocked(WindFrameSnapshot frame)
        {
            if (frame == null)
            {
                return;
            }

            long timelineFrameIndex = GetDisplayedTimelineFrameIndexLocked(frame);
            int stateHash = ComputeManagedPresentationStateHash(frame, timelineFrameIndex);
            if (ReferenceEquals(_lastManagedPresentationFrame, frame) &&
                _lastManagedPresentationTimelineFrameIndex == timelineFrameIndex &&
                _lastManagedPresentationStateHash == stateHash &&
                _lastManagedPresentationPixels != null)
            {
                if (!_conduit.IsUsingManagedTexture)
                {
                    _conduit.SetManagedTexture(_lastManagedPresentationPixels, frame.Width, frame.Height);
                }
                return;
            }

            byte[] pixels = CreateDisplayPixels(frame, null);
            if (pixels.Length == 0)
            {
                return;
            }

            _conduit.SetManagedTexture(pixels, frame.Width, frame.Height);
            _lastManagedPresentationFrame = frame;
            _lastManagedPresentationTimelineFrameIndex = timelineFrameIndex;
            _lastManagedPresentationStateHash = stateHash;
            _lastManagedPresentationPixels = pixels;
        }

        /// <summary>
        /// Setting the pixels to null makes the cache check in UpdateManagedPresentationLocked
        /// fail, so the next call rebuilds the pixels.
        /// </summary>
        private void InvalidateManagedPresentationCacheLocked()
        {
            _lastManagedPresentationFrame = null;
            _lastManagedPresentationTimelineFrameIndex = -1;
            _lastManagedPresentationStateHash = 0;
            _lastManagedPresentationPixels = null;
        }
    }
}
