/*
 * Gathers vegetation instance transforms from many enrollments in a frame into buckets keyed by
 * prototype, reference point and opacity, then draws each bucket with one pooled instanced call
 * per pass. TryEnroll fills the shared static state (_buckets, _activeBuckets, _enrolledDrawData).
 * A flush walks the active buckets through surface, wire and selection passes, with opaque and
 * transparent handled separately. ResetEnrollments then empties the frame's state but keeps
 * buckets and their arrays for reuse. FlushOpaque keeps enrollments for a following
 * FlushTransparent when transparent buckets exist, Flush does both at once, and DiscardPending
 * drops them undrawn. The opaque flush can also tag tree samples in a stencil bit and restores
 * stencil state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using Rhino.Display;
using Rhino.Geometry;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// Viewport-wide accumulator for vegetation instances. Elements enroll the
    /// instance transforms of their tree variants, and each variant is then drawn
    /// in one instanced pass per flush instead of many small per-element calls.
    /// Opaque and transparent instances are flushed separately, and selected
    /// instances get their own pass in the selection color.
    /// </summary>
    internal static class VegetationInstancePool
    {
        /// <summary>
        /// One bucket per prototype, reference point and opacity. It stays in _buckets across
        /// frames and is cleared only by Reset, so its grown arrays are reused rather than
        /// reallocated each frame.
        /// </summary>
        sealed class VariantBucket
        {
            public VegetationMeshGeometry Prototype;
            public Point3d ReferencePoint;
            /// <summary>
            /// Below byte.MaxValue the bucket is drawn only in transparent passes; at 255 it is
            /// drawn only in opaque ones.
            /// </summary>
            public byte Opacity = byte.MaxValue;
            /// <summary>
            /// Packed instance transforms, TransformFloatCount floats each. Only the first
            /// FloatCount entries hold this frame's data; the rest is spare capacity from earlier
            /// growth.
            /// </summary>
            public float[] Transforms = Array.Empty<float>();
            public int FloatCount;
            /// <summary>
            /// Running hash of the appended source arrays' identities and draw-data versions,
            /// passed to the pooled pass's Draw as its stamp. It changes when a different array or
            /// version is appended, barring hash collisions.
            /// </summary>
            public int ContentStamp;
            public bool Active;

            // Surface and wire flags accumulate across enrollments; both passes
            // draw the same collected transforms.
            public bool DrawSurfaces;
            public bool DrawWires;

            // Selected instances are also collected separately for the selection pass.
            public float[] SelectionTransforms = Array.Empty<float>();
            /// <summary>
            /// Follows the same capacity rule as FloatCount: only this prefix of
            /// SelectionTransforms holds the frame's selected instances.
            /// </summary>
            public int SelectionFloatCount;
            public int SelectionContentStamp;

            /// <summary>
            /// Flags are merged on every call, but transforms are copied only when appendTransforms
            /// is set. Repeated enrollments of the same draw data in one frame can therefore widen
            /// what is drawn without duplicating instances.
            /// </summary>
            public void Append(float[] source, bool surfaces, bool wires, bool selected, int contentVersion, bool appendTransforms)
            {
                DrawSurfaces |= surfaces;
                DrawWires |= wires;
                if (!appendTransforms)
                    return;
                Transforms = AppendRange(Transforms, ref FloatCount, source);

                // Each append multiplies the previous stamp by 31, so the same arrays appended in
                // a different order usually give a different stamp. Overflow wraps because of
                // unchecked.
                ContentStamp = unchecked(ContentStamp * 31
                    + RuntimeHelpers.GetHashCode(source));
                ContentStamp = unchecked(ContentStamp * 31 + contentVersion);
                // Selected instances stay in Transforms as well, so they draw in the normal passes
                // and again in the selection pass.
                if (selected)
                {
                    SelectionTransforms = AppendRange(
                        SelectionTransforms,
                        ref SelectionFloatCount,
                        source);
                    SelectionContentStamp = unchecked(SelectionContentStamp * 31
                        + RuntimeHelpers.GetHashCode(source));
                    SelectionContentStamp = unchecked(SelectionContentStamp * 31 + contentVersion);
                }
            }

            /// <summary>
            /// Only counts, stamps and flags are cleared. Arrays, prototype, reference point and
            /// opacity remain, and the last three still match the bucket's dictionary key.
            /// </summary>
            public void Reset()
            {
                FloatCount = 0;
                SelectionFloatCount = 0;
                ContentStamp = 0;
                SelectionContentStamp = 0;
                Active = false;
                DrawSurfaces = false;
                DrawWires = false;
            }

            /// <summary>
            /// Copies source after the first count entries of target, growing it to the largest of
            /// required, 64 and double its length. Example: an empty target and a 48-float source
            /// give required 48 and size 64; a second 48-float append needs 96, so the size becomes
            /// max(96, 128) = 128.
            /// </summary>
            static float[] AppendRange(float[] target, ref int count, float[] source)
            {
                int required = count + source.Length;

                if (target.Length < required)
                {
                    int newSize = Math.Max(required, Math.Max(64, target.Length * 2));
                    Array.Resize(ref target, newSize);
                }

                Array.Copy(source, 0, target, count, source.Length);
                count = required;
                return target;
            }
        }

        /// <summary>
        /// Dictionary key for buckets: prototype by reference identity, the reference point matched
        /// exactly, and the opacity byte.
        /// </summary>
        readonly struct VariantBucketKey : IEquatable<VariantBucketKey>
        {
            public VariantBucketKey(
                VegetationMeshGeometry prototype,
                Point3d referencePoint,
                byte opacity)
            {
                Prototype = prototype;
                ReferencePoint = referencePoint;
                Opacity = opacity;
            }

            public VegetationMeshGeometry Prototype { get; }
            public Point3d ReferencePoint { get; }
            public byte Opacity { get; }

            /// <summary>
            /// Compares each coordinate with double.Equals, so points must match exactly. Even a
            /// tiny difference in reference point yields a separate bucket and a separate draw
            /// call.
            /// </summary>
            public bool Equals(VariantBucketKey other) =>
                ReferenceEquals(Prototype, other.Prototype)
                && Opacity == other.Opacity
                && ReferencePoint.X.Equals(other.ReferencePoint.X)
                && ReferencePoint.Y.Equals(other.ReferencePoint.Y)
                && ReferencePoint.Z.Equals(other.ReferencePoint.Z);

            public override bool Equals(object obj) =>
                obj is VariantBucketKey other && Equals(other);

            /// <summary>
            /// Mixes the same fields that Equals compares, using the prototype's identity hash so
            /// it agrees with the ReferenceEquals check.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = RuntimeHelpers.GetHashCode(Prototype);
                    hash = (hash * 397) ^ Opacity;
                    hash = (hash * 397) ^ ReferencePoint.X.GetHashCode();
                    hash = (hash * 397) ^ ReferencePoint.Y.GetHashCode();
                    return (hash * 397) ^ ReferencePoint.Z.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Floats per instance transform. The flush divides float counts by this to report instance
        /// counts.
        /// </summary>
        const int TransformFloatCount = 16;

        /// <summary>
        /// Set once any TryEnroll call enrolls a variant. Flushes and DiscardPending return early
        /// while it is false.
        /// </summary>
        static bool _hasEnrollments;

        /// <summary>
        /// Never pruned, so every key seen stays here with its arrays across frames.
        /// </summary>
        static readonly Dictionary<VariantBucketKey, VariantBucket> _buckets
            = new Dictionary<VariantBucketKey, VariantBucket>();
        /// <summary>
        /// Buckets touched since the last reset, in first-enrollment order. Every pass iterates
        /// this list rather than the whole dictionary.
        /// </summary>
        static readonly List<VariantBucket> _activeBuckets = new List<VariantBucket>();
        /// <summary>
        /// Identity set of the TransformsByVariant arrays already appended this frame. Arrays
        /// compare by reference here, so two draw data sharing one array are counted once.
        /// </summary>
        static readonly HashSet<float[][]> _enrolledDrawData = new HashSet<float[][]>();

        /// <summary>
        /// Whether the next opaque flush marks the samples trees write with the tree
        /// stencil bit; cleared once the mark has been made.
        /// </summary>
        internal static bool MarkTreeStencilThisFrame;

        /// <summary>The tree stencil bit.</summary>
        internal const uint TreeStencilBit = 128;

        /// <summary>
        /// True when the instancing renderer can serve the pool.
        /// </summary>
        public static bool PoolingAvailable { get; set; }

        /// <summary>
        /// Enrolls one line scene's vegetation: each variant prototype's instance
        /// transforms (shared across multi-line scenes — enrolled once per draw
        /// data) join its viewport-wide bucket.
        /// </summary>
        public static bool TryEnroll(
            VegetationMeshGeometry[] variants,
            VegetationElement.VegetationInstanceDrawData drawData,
            bool drawingSurfaces,
            bool drawingWires,
            bool isSelected,
            byte opacity = 255)
        {
            // Returns false without touching state when pooling is off, inputs are missing, or
            // scales are not already baked into the transforms.
            if (!PoolingAvailable || variants == null || drawData?.TransformsByVariant == null
                || !drawData.ScalesBakedIntoTransforms)
                return false;

            // HashSet.Add returns false for an array already enrolled this frame, and that flag
            // decides whether transforms are copied below.
            bool firstForFrame = _enrolledDrawData.Add(drawData.TransformsByVariant);

            bool enrolled = false;
            // Variants and transform arrays are paired by index; extra entries in the longer array
            // are ignored.
            int n = Math.Min(variants.Length, drawData.TransformsByVariant.Length);
            for (int v = 0; v < n; v++)
            {
                var prototype = variants[v];
                var source = drawData.TransformsByVariant[v];
                // Missing prototypes and null or empty transform arrays are skipped and do not
                // count as an enrollment.
                if (prototype == null || source == null || source.Length == 0)
                    continue;

                // The same prototype at the same reference point and opacity shares a bucket
                // across enrollments, so they merge into one draw call.
                var key = new VariantBucketKey(prototype, drawData.ReferencePoint, opacity);
                if (!_buckets.TryGetValue(key, out var bucket))
                {
                    bucket = new VariantBucket
                    {
                        Prototype = prototype,
                        ReferencePoint = drawData.ReferencePoint,
                        Opacity = opacity
                    };
                    _buckets[key] = bucket;
                }

                // Active stops the same bucket from being added to _activeBuckets twice in a
                // frame.
                if (!bucket.Active)
                {
                    bucket.Active = true;
                    _activeBuckets.Add(bucket);
                }
                // On a repeat enrollment (firstForFrame false) only the surface and wire flags
                // merge, and isSelected has no effect.
                bucket.Append(
                    source,
                    drawingSurfaces,
                    drawingWires,
                    isSelected,
                    drawData.Version,
                    firstForFrame);
                enrolled = true;
            }

            if (enrolled)
                VegetationDrawTelemetry.RecordEnrollment();
            // ORed in so that a call enrolling nothing does not clear enrollments from earlier
            // calls.
            _hasEnrollments |= enrolled;
            return enrolled;
        }

        /// <summary>
        /// Drops the frame's enrollments without drawing; does nothing if nothing was enrolled.
        /// </summary>
        public static void DiscardPending()
        {
            if (!_hasEnrollments)
                return;
            ResetEnrollments();
        }

        /// <summary>
        /// Flushes the frame's opaque enrolled instances. The enrollments are reset
        /// only when no transparent instances remain for a later transparent flush.
        /// </summary>
        public static void FlushOpaque(DrawEventArgs e)
        {
            // If transparent buckets remain, the active buckets and the enrolled-data set survive
            // for FlushTransparent, which resets afterwards.
            FlushCore(e, includeOpaque: true, includeTransparent: false, reset: !HasTransparentEnrollments());
        }

        public static void FlushTransparent(DrawEventArgs e)
        {
            // Reset is unconditional here, so calling this without a prior opaque flush discards
            // opaque buckets without drawing them.
            FlushCore(e, includeOpaque: false, includeTransparent: true, reset: true);
        }

        // Flushes opaque and transparent enrollments together and resets them.
        public static void Flush(DrawEventArgs e)
        {
            FlushCore(e, includeOpaque: true, includeTransparent: true, reset: true);
        }

        static void FlushCore(
        DrawEventArgs e,
        bool includeOpaque,
        bool includeTransparent,
        bool reset)
        {
            // Returns before any GL state changes, so MarkTreeStencilThisFrame stays set when
            // nothing was enrolled.
            if (!_hasEnrollments)
                return;
            long timestamp = VegetationDrawTelemetry.Timestamp();
            int drawCalls = 0;
            int instances = 0;

            // Only an opaque flush on a context with stencil support marks trees; without support
            // the request flag stays set.
            bool wantStencil = includeOpaque
                && MarkTreeStencilThisFrame && OpenGL.GLWrapper.HasStencilSupport;
            if (wantStencil)
                MarkTreeStencilThisFrame = false; // mark once; the transparent flush won't redo it

            if (wantStencil)
            {
                // Tree-private stencil bit on a cleared buffer: every sample a tree
                // writes gets the tree bit.
                OpenGL.GLWrapper.glStencilMask(TreeStencilBit);
                // glClear honours the stencil write mask, so only the tree bit is cleared and
                // other stencil bits keep their values.
                OpenGL.GLWrapper.glClear(OpenGL.GLWrapper.GL_STENCIL_BUFFER_BIT);
                OpenGL.GLWrapper.glEnable(OpenGL.GLWrapper.GL_STENCIL_TEST);
                // The test always passes, with the tree bit as both reference and mask.
                OpenGL.GLWrapper.glStencilFunc(OpenGL.GLWrapper.GL_ALWAYS, (int)TreeStencilBit, TreeStencilBit);
                // Keeps the stencil value on stencil or depth failure and replaces it on depth
                // pass, so only samples that survive depth testing get the tree bit.
                OpenGL.GLWrapper.glStencilOp(
                    OpenGL.GLWrapper.GL_KEEP,
                    OpenGL.GLWrapper.GL_KEEP,
                    OpenGL.GLWrapper.GL_REPLACE);
            }

            try
            {
                // Pending GL resource deletions run before any pooled draw uses the context.
                GLResourceManager.DeletePendingResources();
                if (includeOpaque)
                {
                    DrawPass(e, PoolPass.Surfaces, transparent: false, ref drawCalls, ref instances);
                    DrawPass(e, PoolPass.Wires, transparent: false, ref drawCalls, ref instances);
                    // The selection pass runs last in each opacity group, after surfaces and
                    // wires.
                    if (HasSelectionEnrollments(false))
                        DrawPass(e, PoolPass.Selection, transparent: false, ref drawCalls, ref instances);
                }
                if (includeTransparent)
                {
                    DrawPass(e, PoolPass.Surfaces, transparent: true, ref drawCalls, ref instances);
                    DrawPass(e, PoolPass.Wires, transparent: true, ref drawCalls, ref instances);
                    if (HasSelectionEnrollments(true))
                        DrawPass(e, PoolPass.Selection, transparent: true, ref drawCalls, ref instances);
                }
            }
            finally
            {
                // Finish the flush even if drawing fails: a stencil test or write
                // mask left enabled would corrupt every later object.
                VegetationDrawTelemetry.RecordFlush(
                    timestamp,
                    _activeBuckets.Count,
                    instances,
                    drawCalls);
                // Restores the full stencil write mask and disables the test that the marking step
                // enabled.
                if (wantStencil)
                {
                    OpenGL.GLWrapper.glDisable(OpenGL.GLWrapper.GL_STENCIL_TEST);
                    OpenGL.GLWrapper.glStencilMask(0xFFFFFFFFu);
                }
                // Reset happens even after a failed draw, so a throwing flush does not carry
                // enrollments into the next frame.
                if (reset)
                    ResetEnrollments();
            }
        }

        /// <summary>
        /// Clears only the buckets touched this frame, then clears the identity set so the next
        /// frame's first enrollments copy transforms again.
        /// </summary>
        static void ResetEnrollments()
        {
            foreach (var bucket in _activeBuckets)
                bucket.Reset();
            _activeBuckets.Clear();
            _enrolledDrawData.Clear();
            _hasEnrollments = false;
        }

        enum PoolPass
        {
            Surfaces,
            Wires,
            Selection
        }

        static void DrawPass(
        DrawEventArgs e,
        PoolPass kind,
        bool transparent,
        ref int drawCalls,
        ref int instances)
        {
            // Skips opening a pooled pass when no bucket would draw in it.
            if (!HasBuckets(kind, transparent))
                return;

            bool surfaces = kind == PoolPass.Surfaces;

            bool selection = kind == PoolPass.Selection;
            var slot = selection
                ? VegetationInstanceRenderer.PooledSlot.Selection
                : VegetationInstanceRenderer.PooledSlot.Main;
            // Surfaces are filled and lit, while wires and selection are neither. Blending applies
            // only to transparent passes that are not selection passes.
            using var pass = VegetationInstanceRenderer.BeginPooledPass(
                e,
                slot,
                fill: surfaces,
                useLighting: surfaces,
                1.0f,
                blend: transparent && !selection);
            // A null pass means the renderer started none; the pass is skipped without drawing or
            // counting.
            if (pass == null)
                return;
            var selectionColor = Rhino.ApplicationSettings.AppearanceSettings
                .SelectedObjectColor;
            var baseSurfaceColor = selection
                ? selectionColor
                : VegetationInstanceRenderer.PooledTrunkColor;
            var baseWireColor = selection
                ? selectionColor
                : VegetationInstanceRenderer.PooledCrownColor;
            foreach (var bucket in _activeBuckets)
            {
                // Opacity decides which half of the flush draws the bucket: 255 in opaque passes,
                // anything lower in transparent ones.
                if ((bucket.Opacity < byte.MaxValue) != transparent)
                    continue;
                var transforms = selection ? bucket.SelectionTransforms : bucket.Transforms;
                int floatCount = selection
                    ? bucket.SelectionFloatCount
                    : bucket.FloatCount;
                int stamp = selection
                    ? bucket.SelectionContentStamp
                    : bucket.ContentStamp;
                // Selection passes ignore DrawSurfaces and DrawWires and need only selected
                // transforms.
                if (floatCount <= 0 || (kind == PoolPass.Surfaces && !bucket.DrawSurfaces))
                    continue;
                if (kind == PoolPass.Wires && !bucket.DrawWires)
                    continue;

                // Colors outside selection take the bucket opacity as alpha; for example, opacity
                // 128 gives trunk and crown colors at alpha 128. Selection keeps the selection
                // color's own alpha.
                var surfaceColor = selection
                    ? baseSurfaceColor
                    : Color.FromArgb(bucket.Opacity, baseSurfaceColor);
                var wireColor = selection
                    ? baseWireColor
                    : Color.FromArgb(bucket.Opacity, baseWireColor);
                bool drew = pass.Draw(
                    bucket.Prototype,
                    transforms,
                    floatCount,
                    bucket.ReferencePoint,
                    stamp,
                    surfaceColor,
                    wireColor);

                // Draws that report failure are not counted in telemetry.
                if (!drew)
                    continue;

                drawCalls++;
                // For example, 48 floats count as 3 instances.
                instances += floatCount / TransformFloatCount;
            }
        }

        /// <summary>
        /// Applies the same opacity, flag and count filters as DrawPass, before a pass is opened.
        /// </summary>
        static bool HasBuckets(PoolPass kind, bool transparent)
        {
            foreach (var bucket in _activeBuckets)
            {
                if ((bucket.Opacity < byte.MaxValue) != transparent)
                    continue;
                if (kind == PoolPass.Selection)
                {
                    if (bucket.SelectionFloatCount > 0)
                        return true;
                }
                else if (kind == PoolPass.Surfaces && bucket.DrawSurfaces && bucket.FloatCount > 0)
                    return true;
                else if (kind == PoolPass.Wires && bucket.DrawWires && bucket.FloatCount > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when selected instances exist in the requested opacity class.
        /// </summary>
        static bool HasSelectionEnrollments(bool transparent)
        {
            foreach (var bucket in _activeBuckets)
                if ((bucket.Opacity < byte.MaxValue) == transparent
                    && bucket.SelectionFloatCount > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Counts only transparent buckets holding transforms and ignores the surface and wire
        /// flags. FlushOpaque uses it to decide whether to keep enrollments.
        /// </summary>
        static bool HasTransparentEnrollments()
        {
            foreach (var bucket in _activeBuckets)
                if (bucket.Opacity < byte.MaxValue && bucket.FloatCount > 0)
                    return true;
            return false;
        }
    }
}
