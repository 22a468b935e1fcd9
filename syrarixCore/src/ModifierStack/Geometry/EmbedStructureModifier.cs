/*
 * Embeds a structure mesh into each incoming terrain mesh through a native embedding session,
 * which is kept alive between runs while the base and structure meshes stay the same instances.
 * Each run builds options from the six bindings. With no live transform it calls TryUpdate; with
 * one it calls TryUpdateTransformed. On success it wraps the result in a new MeshDataState. On a
 * reported failure or an exception it records LastStatus and LastError, writes a diagnostic and
 * returns a clone of the input. The setters and the binding handlers call MarkDirty so that
 * ModifierBase.Process runs OnExecute again instead of returning its cached result.
 */
using syrarix.Core.Geometry;
using syrarix.Data;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace syrarix.Core.ModifierStack.Geometry
{
    /// <summary>
    /// Maintains the structure's native representation and converts
    /// the incoming CoreMesh into a CoreMesh with the structure embedded.
    /// </summary>
    public sealed class EmbedStructureModifier : ModifierBase, IDisposable
    {
        /// <summary>
        /// Owned by this modifier: it is disposed when SetStructure replaces it, when
        /// ClearStructure runs and when the modifier is disposed, so a caller must not keep using a
        /// mesh it has handed to SetStructure.
        /// </summary>
        private CoreMesh _structureMesh;
        /// <summary>
        /// The session is reused only while _sessionBase and _sessionStructure are the very same
        /// instances as the current base and structure meshes, compared by reference rather than by
        /// content.
        /// </summary>
        private TerrainStructureEmbeddingSession _session;
        private CoreMesh _sessionBase;
        private CoreMesh _sessionStructure;
        /// <summary>
        /// A private copy of 16 row-major values. When it is null, runs use the untransformed
        /// TryUpdate path.
        /// </summary>
        private double[] _liveStructureTransform;
        /// <summary>
        /// Incremented once per OnExecute, success or failure. Its only use is as the sequence
        /// number in failure diagnostics, to tell runs apart.
        /// </summary>
        private long _executionSequence;
        /// <summary>
        /// Once set, SetStructure and SetLiveStructureTransform throw ObjectDisposedException,
        /// while ClearStructure and ClearLiveStructureTransform quietly return.
        /// </summary>
        private bool _disposed;

        [JsonIgnore]
        public CoreMesh StructureMesh => _structureMesh;

        /// <summary>
        /// A mesh whose native pointer is zero counts as no structure, so OnExecute passes the
        /// input through untouched.
        /// </summary>
        [JsonIgnore]
        public bool HasStructure =>
            _structureMesh != null && _structureMesh.NativePtr != IntPtr.Zero;

        [JsonIgnore]
        public bool HasLiveStructureTransform => _liveStructureTransform != null;

        public NumericalBinding CutSlopeAngle { get; set; }
        public NumericalBinding FillSlopeAngle { get; set; }
        public BooleanBinding FuseEnabled { get; set; }
        public NumericalBinding FuseWidth { get; set; }
        public NumericalBinding FuseSegments { get; set; }
        public NumericalBinding FusePinch { get; set; }

        /// <summary>
        /// Taken from the session's out flag after a successful update. It is false after a failed
        /// update, an exception or ResetSession.
        /// </summary>
        [JsonIgnore]
        public bool TopologyReusedLastUpdate { get; private set; }

        /// <summary>
        /// Each binding's PropertyChanged handler only marks the modifier dirty, so a slider change
        /// forces the next Process call to recompute rather than return the cached state.
        /// </summary>
        public EmbedStructureModifier()
        {
            Name = "Embed Structure";
            CutSlopeAngle = new NumericalBinding
            {
                Name = "Cut Slope",
                CurrentValue = 45.0,
                MinValue = 1.0,
                MaxValue = 90.0,
                Increment = 1.0,
                Unit = Unit.Degree
            };
            FillSlopeAngle = new NumericalBinding
            {
                Name = "Fill Slope",
                CurrentValue = 45.0,
                MinValue = 1.0,
                MaxValue = 90.0,
                Increment = 1.0,
                Unit = Unit.Degree
            };
            FuseEnabled = new BooleanBinding
            {
                Active = false
            };
            FuseWidth = new NumericalBinding
            {
                Name = "Falloff",
                CurrentValue = 2.0,
                MinValue = 0.1,
                MaxValue = 20.0,
                Increment = 0.1,
                Unit = Unit.Meter
            };
            // OnExecute truncates this value to an int, so for example 4.7 is sent to the session
            // as 4 segments.
            FuseSegments = new NumericalBinding
            {
                Name = "Segments",
                CurrentValue = 4.0,
                MinValue = 1.0,
                MaxValue = 16.0,
                Increment = 1.0
            };
            FusePinch = new NumericalBinding
            {
                Name = "Pinch",
                CurrentValue = 0.0,
                MinValue = -1.0,
                MaxValue = 1.0,
                Increment = 0.05
            };

            CutSlopeAngle.PropertyChanged += (_, _) => MarkDirty();
            FillSlopeAngle.PropertyChanged += (_, _) => MarkDirty();
            FuseEnabled.PropertyChanged += (_, _) => MarkDirty();
            FuseWidth.PropertyChanged += (_, _) => MarkDirty();
            FuseSegments.PropertyChanged += (_, _) => MarkDirty();
            FusePinch.PropertyChanged += (_, _) => MarkDirty();
        }

        public Guid StructureObjectId { get; set; } = Guid.Empty;

        /// <summary>
        /// LastError and LastStatus describe the most recent run. Setting or clearing the structure
        /// resets them to an empty message and Success.
        /// </summary>
        [JsonIgnore]
        public string LastError { get; private set; } = string.Empty;

        [JsonIgnore]
        public EmbedStructureStatus LastStatus { get; private set; }

        /// <summary>
        /// Sets the structure mesh used for embedding.
        /// </summary>
        public void SetStructure(CoreMesh mesh, Guid objectId)
        {
            // The null check comes before the disposed check, so a null mesh raises
            // ArgumentNullException even on a disposed modifier.
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }

            ThrowIfDisposed();

            // The session is disposed before the old structure mesh it was created from, so no
            // live session is left referring to a disposed mesh.
            ResetSession();
            _structureMesh?.Dispose();
            _structureMesh = mesh;
            // A new structure starts without a live transform, so the next run uses the plain
            // TryUpdate path until one is supplied.
            _liveStructureTransform = null;
            StructureObjectId = objectId;
            LastStatus = EmbedStructureStatus.Success;
            LastError = string.Empty;
            MarkDirty();
            // HasStructure is computed, so its change must be announced explicitly. ModifierStack
            // forwards any item PropertyChanged as PipelineChanged.
            OnPropertyChanged(nameof(HasStructure));
        }

        /// <summary>
        /// Clears structure mesh.
        /// </summary>
        public void ClearStructure()
        {
            if (_disposed)
            {
                return;
            }

            ResetSession();
            _structureMesh?.Dispose();
            _structureMesh = null;
            _liveStructureTransform = null;
            StructureObjectId = Guid.Empty;
            LastStatus = EmbedStructureStatus.Success;
            LastError = string.Empty;
            MarkDirty();
            OnPropertyChanged(nameof(HasStructure));
        }

        /// <summary>
        /// Supplies a transient row-major transform for the live embedded object.
        /// The source mesh is not edited.
        /// </summary>
        public void SetLiveStructureTransform(double[] rowMajorTransform)
        {
            if (rowMajorTransform == null)
            {
                throw new ArgumentNullException(nameof(rowMajorTransform));
            }

            if (rowMajorTransform.Length != 16)
            {
                throw new ArgumentException(
                    "A row-major 4x4 matrix requires exactly 16 values.",
                    nameof(rowMajorTransform));
            }

            ThrowIfDisposed();

            // A transform equal to the stored one (within 1e-10 per element) returns early without
            // MarkDirty, so repeating the same matrix while dragging causes no recompute.
            if (TransformsEqual(_liveStructureTransform, rowMajorTransform))
            {
                return;
            }

            // Cloned so that later edits to the caller's array cannot change the stored transform
            // without MarkDirty being called.
            _liveStructureTransform = (double[])rowMajorTransform.Clone();
            MarkDirty();
        }

        /// <summary>
        /// Clears the transient transform. The source mesh remains authoritative.
        /// </summary>
        public void ClearLiveStructureTransform()
        {
            // Nothing to clear means no MarkDirty, so the cached result stays valid.
            if (_disposed || _liveStructureTransform == null)
            {
                return;
            }

            _liveStructureTransform = null;
            MarkDirty();
        }

        protected override IStackDataState OnExecute(IStackDataState input)
        {
            // A non-mesh input, or no usable structure, is returned as the same instance, keeping
            // its DataSignature for the modifiers that follow.
            if (input is not MeshDataState meshState || !HasStructure)
            {
                return input;
            }

            ThrowIfDisposed();

            // The options are rebuilt from the bindings on every run. Options not set here keep
            // whatever TerrainStructureEmbeddingOptions starts with, and the failure diagnostic
            // still reports them.
            var options = new TerrainStructureEmbeddingOptions
            {
                CutAngleDegrees = (float)CutSlopeAngle.CurrentValue,
                FillAngleDegrees = (float)FillSlopeAngle.CurrentValue,
                FuseToe = FuseEnabled.Active,
                FuseWidth = (float)FuseWidth.CurrentValue,
                FuseSegments = (int)FuseSegments.CurrentValue,
                FusePinch = (float)FusePinch.CurrentValue
            };
            // Incremented before the try block, so a run that throws still gets its own number in
            // the diagnostic.
            long execution = ++_executionSequence;
            try
            {
                // A new session is needed when none exists or either mesh instance differs. For
                // example, when only this modifier's slider changes, an upstream modifier returns
                // its cached state, the base instance is the same and the session is reused. When
                // an upstream modifier recomputes, it produces a new CoreMesh and the session is
                // rebuilt.
                if (_session == null
                    || !ReferenceEquals(_sessionBase, meshState.CoreMesh)
                    || !ReferenceEquals(_sessionStructure, _structureMesh))
                {
                    // The old session is disposed first, and the tracked references are set only
                    // after creation succeeds. If CreateEmbeddingSession throws, _session stays
                    // null and the next run tries again.
                    ResetSession();
                    _session = meshState.CoreMesh.CreateEmbeddingSession(_structureMesh);
                    _sessionBase = meshState.CoreMesh;
                    _sessionStructure = _structureMesh;
                }

                CoreMesh result;
                EmbedStructureStatus status;
                string error;
                bool topologyReused;
                // The live transform chooses between the two update paths. Both report the result,
                // status, error and topology-reuse flag through out parameters.
                bool updated = _liveStructureTransform == null
                    ? _session.TryUpdate(
                        out result,
                        out status,
                        out error,
                        out topologyReused,
                        options)
                    : _session.TryUpdateTransformed(
                        _liveStructureTransform,
                        out result,
                        out status,
                        out error,
                        out topologyReused,
                        options,
                        false);

                // A failure reported by the native side keeps its status and message, a null
                // message becomes empty, and the caller gets a duplicate of the unmodified base
                // mesh.
                if (!updated)
                {
                    LastStatus = status;
                    LastError = error ?? string.Empty;
                    TopologyReusedLastUpdate = false;
                    WriteFailureDiagnostic(
                        execution,
                        "native update",
                        meshState.CoreMesh,
                        options,
                        status,
                        LastError,
                        null);
                    // Return a clone of the base mesh on failure
                    return meshState.Clone();
                }

                // On success the error state is cleared, and the new MeshDataState gets a fresh
                // signature, which makes downstream modifiers recompute.
                LastStatus = EmbedStructureStatus.Success;
                LastError = string.Empty;
                TopologyReusedLastUpdate = topologyReused;
                return new MeshDataState(result);
            }
            catch (Exception exception)
            {
                // Any exception, including one from session creation, is reported as
                // NumericalFailure with the exception's message, and the caller gets the same
                // base-mesh clone fallback.
                LastStatus = EmbedStructureStatus.NumericalFailure;
                LastError = exception.Message;
                TopologyReusedLastUpdate = false;
                WriteFailureDiagnostic(
                    execution,
                    "managed session",
                    meshState.CoreMesh,
                    options,
                    LastStatus,
                    LastError,
                    exception);
                // Return a clone of the base mesh on exception
                return meshState.Clone();
            }
        }

        /// <summary>
        /// A single static listener is shared by all instances. The lock on it keeps diagnostics
        /// written from different threads from interleaving, and Flush makes each one appear
        /// immediately.
        /// </summary>
        private static readonly System.Diagnostics.DefaultTraceListener
            VisualStudioDebugOutput = new System.Diagnostics.DefaultTraceListener();

        /// <summary>
        /// Emits a synchronous, flushed diagnostic when a Terrain edit fails.
        /// This deliberately includes the frozen inputs that a native reproducer
        /// would require, rather than only the surfaced native error string.
        /// </summary>
        private void WriteFailureDiagnostic(
            long execution,
            string phase,
            CoreMesh baseMesh,
            TerrainStructureEmbeddingOptions options,
            EmbedStructureStatus status,
            string errorMessage,
            Exception exception)
        {
            // Floats use the G9 format, which is enough digits to round-trip a float exactly, so
            // the logged options can reproduce the failing inputs bit for bit.
            string diagnostic = string.Concat(
                "[syrarix][EmbedStructure] FAILED ",
                $"utc={DateTime.UtcNow:O} sequence={execution} ",
                $"thread={Environment.CurrentManagedThreadId} phase={phase}{Environment.NewLine}",
                $"status={status} nativeMessage={errorMessage}{Environment.NewLine}",
                $"cutAngleDeg={options.CutAngleDegrees:G9} ",
                $"fillAngleDeg={options.FillAngleDegrees:G9} ",
                $"snapTolerance={options.SnapTolerance:G9} ",
                $"cornerStepDeg={options.CornerAngleStepDegrees:G9} ",
                $"maxProjectionDistance={options.MaxProjectionDistance:G9} ",
                $"parallel={options.Parallel} ",
                $"fuseToe={options.FuseToe} fuseWidth={options.FuseWidth:G9} ",
                $"fuseSegments={options.FuseSegments} fusePinch={options.FusePinch:G9}{Environment.NewLine}",
                $"base={DescribeMesh(baseMesh)}{Environment.NewLine}",
                $"structureObjectId={StructureObjectId} ",
                $"structure={DescribeMesh(_structureMesh)}",
                FormatLiveTransform(),
                exception == null ? string.Empty : $"{Environment.NewLine}exception={exception}");
            lock (VisualStudioDebugOutput)
            {
                VisualStudioDebugOutput.WriteLine(diagnostic);
                VisualStudioDebugOutput.Flush();
            }
        }

        /// <summary>
        /// Never throws: it reports "null", a zero native pointer, or the type and message of any
        /// exception raised while reading counts and bounds.
        /// </summary>
        private static string DescribeMesh(CoreMesh mesh)
        {
            if (mesh == null)
            {
                return "null";
            }

            if (mesh.NativePtr == IntPtr.Zero)
            {
                return "disposed/native-null";
            }

            try
            {
                var bounds = mesh.BoundingBoxWorld;
                return $"vertices={mesh.VertexCount}, triangles={mesh.TriangleCount}, " +
                    $"bounds=[{bounds.Min} .. {bounds.Max}]";
            }
            catch (Exception observationException)
            {
                return $"unavailable ({observationException.GetType().Name}: " +
                    $"{observationException.Message})";
            }
        }

        /// <summary>
        /// The two arrays are equal when they are the same reference or both null. A null paired
        /// with a non-null array, or arrays of different lengths, are unequal. Otherwise every
        /// element must differ by at most 1e-10; for example 1.0 and 1.00000000001 count as equal.
        /// </summary>
        private static bool TransformsEqual(double[] left, double[] right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (Math.Abs(left[i] - right[i]) > 1e-10)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string when no live transform is set. Otherwise it returns a new line
        /// followed by the 16 values joined with commas, appended at the end of the diagnostic.
        /// </summary>
        private string FormatLiveTransform()
        {
            if (_liveStructureTransform == null)
            {
                return string.Empty;
            }
            return Environment.NewLine + "liveStructureTransform=[" +
                string.Join(",", _liveStructureTransform) + "]";
        }

        /// <summary>
        /// Also clears the tracked mesh references, so the next OnExecute always creates a fresh
        /// session.
        /// </summary>
        private void ResetSession()
        {
            _session?.Dispose();
            _session = null;
            _sessionBase = null;
            _sessionStructure = null;
            TopologyReusedLastUpdate = false;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(EmbedStructureModifier));
            }
        }

        /// <summary>
        /// Can be called more than once: later calls return at once. The session is released before
        /// the structure mesh it was built from.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            ResetSession();
            _structureMesh?.Dispose();
            _structureMesh = null;
            _liveStructureTransform = null;
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        ~EmbedStructureModifier()
        {
            Dispose();
        }
    }
}
