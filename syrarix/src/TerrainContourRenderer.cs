/*
 * Draws contour lines and elevation labels for terrain meshes with OpenGL inside Rhino's viewport
 * drawing. Each Draw call compiles its shader programs lazily, rebuilds per-face plateau masks
 * when mesh geometry changes, and extracts contour sections per mesh on the GPU, reading them
 * back. It joins those sections on the CPU into a layout and places label anchors. It then marks
 * visible anchors, runs GPU declutter rounds, paints a per-pixel gap grid, draws lines that skip
 * their own label's pixels, and finally draws label text from a font atlas. Per-terrain state
 * lives in GroupCache entries keyed by terrain id, per-mesh sections live on each mesh, and
 * scratch buffers are fields reused across terrains. Shaders and C# agree on storage buffer
 * binding slots 0 to 7, which StorageScope restores afterwards.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.Core.Geometry;
using Rhino;
using Rhino.Geometry;
using SkiaSharp;
using OpenGL;
using static OpenGL.GLWrapper;

namespace syrarix;

/// <summary>Draws next-gen contour lines and labels on the GPU.</summary>
internal sealed class TerrainContourRenderer : IDisposable
{
    /// <summary>
    /// _redrawQueued keeps QueueRedraw to one pending redraw, and _disposed stops both drawing and
    /// redraw scheduling once Dispose has run.
    /// </summary>
    bool _redrawQueued, _disposed;
    /// <summary>
    /// Each program stays null until Draw first needs it; the Program constructor only starts
    /// compilation, and readiness is polled through Ready.
    /// </summary>
    Program? _lines, _labels;
    Program? _sections;
    Program? _visibility;
    Program? _gaps;
    Program? _plateaus;
    Program? _resolveLabels;
    readonly Dictionary<Guid, GroupCache> _groups = [];
    /// <summary>
    /// Chained hash table shared by all terrains and rebuilt whenever any terrain's plateau masks
    /// are rebuilt: one head word per power-of-two bucket and one 32-byte edge entry per face.
    /// </summary>
    uint _plateauHeads, _plateauEntries;
    /// <summary>
    /// Scratch buffers: sections of one mesh during extraction (binding 3), one word per viewport
    /// pixel for gaps (binding 5), and one declutter state word per anchor (binding 6).
    /// </summary>
    uint _sectionBuffer, _gapBuffer, _rejectionBuffer;
    /// <summary>
    /// Capacities are element counts; the matching buffers are reallocated only when a larger count
    /// is needed, so they grow and never shrink.
    /// </summary>
    int _rejectionCapacity, _gapCapacity;
    /// <summary>
    /// One word per anchor, set to 1 by the visibility pass when the anchor centre survives culling
    /// and the depth test (binding 4).
    /// </summary>
    uint _visibilityBuffer;
    int _visibilityCapacity;
    /// <summary>
    /// _counter is the 8-byte count and overflow word pair used by section extraction, _atlas is
    /// the glyph texture and _timer is a time query created the first time Measure is on.
    /// </summary>
    uint _counter, _atlas, _timer;
    /// <summary>
    /// True while a program still compiles or a needed label program is not ready; Draw keeps
    /// queuing redraws until it clears.
    /// </summary>
    internal bool PendingPrograms { get; private set; }

    /// <summary>
    /// When false, PrepareSections ignores each mesh's cached sections and PrepareAnchors re-places
    /// anchors on every draw.
    /// </summary>
    internal bool ReuseAnchors { get; set; } = true;
    /// <summary>
    /// Static, so the glyph set is rasterized once on a thread-pool thread and shared by every
    /// renderer instance.
    /// </summary>
    static readonly Task<FontAtlas> FontPixels = Task.Run(RasterizeFont);
    /// <summary>
    /// Reading the static field makes sure its initializer, and so the background rasterization,
    /// has started by the time the renderer exists.
    /// </summary>
    internal TerrainContourRenderer() => _ = FontPixels;
    internal double LastExtractMilliseconds { get; private set; }
    internal double LastJoinMilliseconds { get; private set; }
    internal int LastSectionCount { get; private set; }
    internal double LastLayoutMilliseconds { get; private set; }
    /// <summary>
    /// Set only when CaptureAnchors is on, from a CPU rebuild of the same joined sections for
    /// inspection.
    /// </summary>
    internal ContourLayout? LastLayout { get; private set; }
    internal ContourLayout.Anchor[]? LastLayoutAnchors { get; private set; }
    /// <summary>Releases CPU and GPU caches for a terrain removed from the document.</summary>
    internal void RemoveTerrain(Guid id)
    {
        // Disposing the removed cache queues its anchor and plateau mask buffers for deletion; an
        // unknown id is ignored.
        if (_groups.Remove(id, out var cache)) cache.Dispose();
    }
    internal long AnchorBuildCount { get; private set; }
    internal long PathBuildCount { get; private set; }
    internal uint LastGlError { get; private set; }
    internal long DrawCount { get; private set; }
    internal bool Measure { get; set; }
    internal bool CaptureAnchors { get; set; }
    internal float[]? LastAnchors { get; private set; }
    internal int[]? LastVisibility { get; private set; }
    internal int[]? LastRejections { get; private set; }
    internal double LastGpuMilliseconds { get; private set; }
    internal int LastLabelCount { get; private set; }
    internal double LastLabelDensityScale { get; private set; }
    /// <summary>
    /// Once set, every later Draw call returns at its first check, so a failing program or budget
    /// error is reported once and not retried each frame.
    /// </summary>
    internal string? Error { get; private set; }

    /// <summary>Draws every mesh of a terrain sharing one interval/label group.</summary>
    internal unsafe void Draw(Guid terrainId, IReadOnlyList<TerrainMeshBuffers> meshes,
        TerrainContourStyle style, double unitsPerMeter)
    {
        // Nothing is drawn for hidden styles, empty mesh lists or after a latched error.
        if (_disposed || !style.Visible || meshes.Count == 0 || Error != null) return;
        // Tracks whether the timer query has begun, so the finally block can end it when an
        // exception interrupts the frame.
        bool queryOpen = false;
        DrawCount++;
        try
        {
            _lines ??= new Program(LineVertex, LineFragment);
            _plateaus ??= new Program(null, null, PlateauCompute);
            // Skip raster/atlas/gap work when no label can be large enough on screen.
            bool canShowLabels = style.Labels &&
                (CaptureAnchors || LabelsCanBeVisible(meshes, style.LabelSize * unitsPerMeter));
            // EnsureAtlas returns false while the font is still rasterizing; labels are then
            // skipped for this frame and a redraw is queued.
            bool labelsReady = canShowLabels && EnsureAtlas();
            if (labelsReady)
            {
                _labels ??= new Program(LabelVertex, LabelFragment);
                _gaps ??= new Program(LabelVertex, GapFragment);
                _visibility ??= new Program(VisibilityVertex, VisibilityFragment);
                _sections ??= new Program(null, null, SectionCompute);
                // Resolves one declutter round per label. Example states: 0 (no conflict) becomes
                // 2, accepted; 4 (lost to another candidate) returns to 0 for the next round; any
                // state with bit 1 stays 1 for good; 2 stays 2.
                _resolveLabels ??= new Program(null, null, """
                    #version 430
                    layout(local_size_x=128) in;
                    layout(std430,binding=6) buffer Rejections { uint rejected[]; };
                    uniform int count;
                    void main() {
                        uint id=gl_GlobalInvocationID.x;
                        if(id>=uint(count)) return;
                        uint state=rejected[id];
                        // 0 undecided; 1 blocked by an accepted label; 2 accepted; 4 lost this round.
                        rejected[id]=(state&1u)!=0u?1u:(state==4u?0u:2u);
                    }
                    """);
                // Ready throws if a program failed to link, which lands in the catch below and
                // latches Error.
                labelsReady = _labels.Ready && _gaps.Ready && _visibility.Ready
                    && _sections.Ready && _resolveLabels.Ready;
            }
            bool linesReady = _lines.Ready && _plateaus.Ready;
            // The && binds tighter than ||, so labels only hold this flag up when they were wanted
            // this frame.
            PendingPrograms = !linesReady || canShowLabels && !labelsReady;
            if (PendingPrograms) QueueRedraw();
            // Lines are mandatory; until their programs finish compiling, nothing of the terrain's
            // contours is drawn.
            if (!linesReady) return;
            if (Measure && _timer == 0) { glGenQueries(1, out uint[] queries); _timer = queries[0]; }
            // glFinish drains earlier commands first, so the elapsed time covers only this
            // renderer's GPU work.
            if (Measure) { glFinish(); glBeginQuery(GL_TIME_ELAPSED, _timer); queryOpen = true; }
            // Captures storage bindings 0 to 7 now and restores them when the method exits,
            // including through the catch path.
            using var storageState = new StorageScope();
            // Depth is tested but not written, so contours and labels never hide each other or
            // geometry Rhino draws later.
            glEnable(GL_DEPTH_TEST); glDepthFunc(GL_LEQUAL); glDepthMask(0);
            glDisable(GL_CULL_FACE);
            // Plain alpha compositing preserves Rhino's highlighting and display color data.
            glEnable(GL_BLEND);
            glBlendFunc(GL_SRC_ALPHA, GL_ONE_MINUS_SRC_ALPHA);
            glPolygonMode(GL_FRONT_AND_BACK, GL_FILL);
            float[] viewport = new float[4];
            glGetFloatv(GL_VIEWPORT, viewport);
            // Viewport origin and size, used to turn gl_FragCoord into an index into the per-pixel
            // gap grid.
            int[] vp = Array.ConvertAll(viewport, x => (int)x);
            // Reset so the statistics describe this frame only, even when labels are skipped.
            LastSectionCount = 0; LastLabelCount = 0;
            LastExtractMilliseconds = LastJoinMilliseconds = LastLayoutMilliseconds = 0;
            // Label construction mutates these caches and must precede every draw below.
            GroupCache? anchors = null;
            // Runs even without labels because the line fragment shader reads the plateau masks
            // bound at slot 7.
            PreparePlateaus(terrainId, meshes, unitsPerMeter);
            if (labelsReady)
            {
                // Must come before the line loop because section extraction rebinds slots 0 to 3
                // and the label passes rely on anchors at slot 3.
                anchors = PrepareAnchors(terrainId, meshes, style, unitsPerMeter);
                MarkVisibleAnchors(anchors, (float)(style.LabelSize * unitsPerMeter));
                // One word per viewport pixel; for example, an 800 by 600 viewport needs 480,000
                // words.
                EnsureGapBuffer(vp[2] * vp[3]);
                SetLabelUniforms(_gaps!, style, unitsPerMeter);
                // gapPass 2 makes the label vertex shader emit unpadded quads one size tall, the
                // footprint used for collision tests.
                glUniform1i(_gaps!["gapPass"], 2);
                glUniform4i(_gaps["viewport"], vp[0], vp[1], vp[2], vp[3]);
                // Collisions are judged on whole label quads, so depth must not clip any of their
                // fragments during declutter.
                glDisable(GL_DEPTH_TEST);
                // Every anchor starts undecided (state 0).
                EnsureRejectionBuffer(anchors.Count);
                glUniform1i(_gaps["declutterReady"], 0);
                const int clear = 0;
                const int selection = 2;
                // Six declutter rounds. Mode 1 makes each candidate write its priority into its
                // pixels with atomicMax, while accepted labels write the all-ones sentinel. Mode 2
                // makes each candidate check its pixels: the sentinel sets bit 1, and another
                // priority sets bit 4. Example: A (priority 7) overlaps B (priority 3). In round
                // one, B sees 7 and A sees only itself, so A becomes accepted and B resets to 0.
                // In round two, B meets A's sentinel and is blocked. Labels still undecided after
                // six rounds are not drawn.
                for (int pass = 0; pass < 6; pass++)
                {
                    glBindBuffer(GL_SHADER_STORAGE_BUFFER, _gapBuffer);
                    glMemoryBarrier(GL_BUFFER_UPDATE_BARRIER_BIT);
                    // The grid is cleared at the start of each round so priorities from the
                    // previous round cannot win pixels.
                    glClearBufferData(GL_SHADER_STORAGE_BUFFER, GL_R32UI, GL_RED_INTEGER,
                        GL_UNSIGNED_INT, IntPtr.Zero);
                    glUseProgram(_gaps.Id);
                    // Runs modes 1 and 2 only; mode 0 (clear) is the painting mode used after the
                    // loop.
                    for (int mode = clear + 1; mode <= selection; mode++)
                    {
                        glUniform1i(_gaps["gapMode"], mode);
                        glUniform1i(_gaps["selectionPass"], mode);
                        WithColorWritesDisabled(() =>
                            glDrawArrays(GL_TRIANGLES, 0, anchors.Count * 6));
                        // Mode 2 must read the final per-pixel maxima, so mode 1's atomic writes
                        // are made visible first.
                        glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
                    }
                    glUseProgram(_resolveLabels!.Id);
                    glUniform1i(_resolveLabels["count"], anchors.Count);
                    // One invocation per anchor in groups of 128; for example, 300 anchors
                    // dispatch 3 groups.
                    glDispatchCompute((uint)((anchors.Count + 127) / 128), 1, 1);
                    glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
                }
                // Paint into the cleared grid so the GPU never uploads or reads it back.
                glUseProgram(_gaps.Id);
                glBindBuffer(GL_SHADER_STORAGE_BUFFER, _gapBuffer);
                glMemoryBarrier(GL_BUFFER_UPDATE_BARRIER_BIT);
                glClearBufferData(GL_SHADER_STORAGE_BUFFER, GL_R32UI, GL_RED_INTEGER,
                    GL_UNSIGNED_INT, IntPtr.Zero);
                glUniform1i(_gaps["gapMode"], 0);
                // Mode 0 with declutterReady 1 paints only accepted labels, storing each label's
                // level key (level index bits plus one, so 0 means empty) into its pixels.
                glUniform1i(_gaps["declutterReady"], 1);
                // gapPass 1 enlarges quads by 0.22 cap heights per side and to 1.3 tall, so lines
                // stop short of the text.
                glUniform1i(_gaps["gapPass"], 1);
                WithColorWritesDisabled(() => glDrawArrays(GL_TRIANGLES, 0, anchors.Count * 6));
                glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
            }
            glEnable(GL_DEPTH_TEST);
            glEnable(GL_POLYGON_OFFSET_FILL);
            // A negative offset moves line fragments toward the camera, so they pass LEQUAL
            // against the terrain's own depth.
            glPolygonOffset(-1, -1); // draw in front of terrain, behind labels and geometry
            SetCommon(_lines, style, unitsPerMeter);
            // With gaps on, a line fragment is discarded only where the grid holds its own level's
            // key, so other contours still cross a label's area.
            glUniform1i(_lines["gapEnabled"], labelsReady ? 1 : 0);
            glUniform4i(_lines["viewport"], vp[0], vp[1], vp[2], vp[3]);
            glUniform1f(_lines["thickness"], (float)style.Thickness);
            // The same units * 1e-6 tolerance as the plateau and section passes, so lines and
            // extracted sections exclude exactly the same plateau levels.
            glUniform1f(_lines["plateauTolerance"], (float)(unitsPerMeter * 1e-6));
            // Plateau masks are indexed across the whole terrain; for example, meshes with 300 and
            // 600 indices start at face 0 and face 100.
            int faceOffset = 0;
            foreach (var mesh in meshes)
            {
                glUniform1i(_lines["faceOffset"], faceOffset);
                faceOffset += mesh.IndexCount / 3;
                // Positions and indices are bound so the fragment shader can fetch its triangle's
                // three heights through gl_PrimitiveID.
                glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 0, mesh.VboVertices);
                glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 1, mesh.Ibo);
                glBindVertexArray(mesh.VaoId);
                glDrawElements(GL_TRIANGLES, mesh.IndexCount, GL_UNSIGNED_INT, IntPtr.Zero);
            }
            glDisable(GL_POLYGON_OFFSET_FILL);
            // The final pass draws only labels in state 2, since declutterReady is 1.
            if (labelsReady && anchors != null)
            {
                SetLabelUniforms(_labels!, style, unitsPerMeter);
                glUniform1i(_labels!["gapPass"], 0);
                glUniform1i(_labels["declutterReady"], 1);
                glActiveTexture(GL_TEXTURE0);
                glBindTexture(GL_TEXTURE_2D, _atlas);
                glUniform1i(_labels["atlas"], 0);
                // Label vertices come from storage buffers alone, so no vertex array is bound.
                glBindVertexArray(0);
                // With depth off, labels that passed visibility and declutter are never cut by
                // terrain in front of their quads.
                glDisable(GL_DEPTH_TEST);
                glDrawArrays(GL_TRIANGLES, 0, anchors.Count * 6);
                LastLabelCount = anchors.Count;
                LastLabelDensityScale = anchors.DensityScale;
                // Diagnostic readback, which stalls the GPU. Each section has 12 floats (point,
                // point, normal, each padded to four), and each segment takes floats 0 to 2, 4 to
                // 6 and 8 to 10.
                if (CaptureAnchors)
                {
                    var segments = new List<ContourLayout.Segment>();
                    foreach (float[] sections in anchors.Inputs!)
                        for (int s = 0; s < sections.Length; s += 12)
                            segments.Add(new(new(sections[s], sections[s + 1], sections[s + 2]),
                                new(sections[s + 4], sections[s + 5], sections[s + 6]),
                                new(sections[s + 8], sections[s + 9], sections[s + 10])));
                    // Rebuilds a CPU layout with the same units * 1e-5 tolerance that
                    // PrepareAnchors passes to the prepared layout.
                    LastLayout = ContourLayout.Build(segments, unitsPerMeter * 1e-5);
                    LastLayoutAnchors = new ContourLayout.Anchor[anchors.Count];
                    for (int i = 0; i < anchors.Count; i++)
                    {
                        // Each anchor has 12 floats: position, tangent and normal, whose fourth
                        // components carry an integer field, a float field and a signed value
                        // whose sign is also passed as a flag.
                        int o = i * 12; float[] p = anchors.Anchors!;
                        LastLayoutAnchors[i] = new(new(p[o], p[o + 1], p[o + 2]),
                            new(p[o + 4], p[o + 5], p[o + 6]), new(p[o + 8], p[o + 9], p[o + 10]),
                            (int)p[o + 3], p[o + 7], Math.Abs(p[o + 11]), p[o + 11] < 0f);
                    }
                    LastVisibility = new int[anchors.Count];
                    glBindBuffer(GL_SHADER_STORAGE_BUFFER, _visibilityBuffer);
                    glMemoryBarrier(GL_BUFFER_UPDATE_BARRIER_BIT);
                    // glGetBufferSubData waits for the visibility pass to finish before copying.
                    fixed (int* visible = LastVisibility)
                        glGetBufferSubData(GL_SHADER_STORAGE_BUFFER, IntPtr.Zero,
                            LastVisibility.Length * 4, (IntPtr)visible);
                    LastRejections = new int[anchors.Count];
                    glBindBuffer(GL_SHADER_STORAGE_BUFFER, _rejectionBuffer);
                    fixed (int* rejected = LastRejections)
                        glGetBufferSubData(GL_SHADER_STORAGE_BUFFER, IntPtr.Zero,
                            LastRejections.Length * 4, (IntPtr)rejected);
                    // The GPU states collapse to 0 for accepted labels and 1 for every label the
                    // final draw skipped.
                    for (int i = 0; i < LastRejections.Length; i++)
                        LastRejections[i] = LastRejections[i] == 2 ? 0 : 1;
                    // Homogeneous positions with w set to 1, four floats per anchor.
                    LastAnchors = new float[anchors.Count * 4];
                    for (int i = 0; i < anchors.Count; i++)
                    {
                        var p = LastLayoutAnchors[i].Position;
                        LastAnchors[i * 4] = p.X; LastAnchors[i * 4 + 1] = p.Y;
                        LastAnchors[i * 4 + 2] = p.Z; LastAnchors[i * 4 + 3] = 1;
                    }
                }
            }
            if (Measure)
            {
                glEndQuery(GL_TIME_ELAPSED); queryOpen = false;
                // Querying the result blocks until the GPU finishes; nanoseconds divided by 1e6
                // give milliseconds, so 2,500,000 becomes 2.5.
                glGetQueryObjectuiv(_timer, GL_QUERY_RESULT, out uint[] elapsed);
                LastGpuMilliseconds = elapsed[0] / 1e6;
            }
        }
        catch (Exception ex) // keep a background plugin exception from crashing Rhino
        {
            // The full exception text is kept in Error; only the message goes to the command line.
            Error = ex.ToString();
            RhinoApp.WriteLine("syrarix terrain contours: " + ex.Message);
        }
        finally
        {
            // Ends a query left open by an exception, so the next frame can begin one.
            if (queryOpen) glEndQuery(GL_TIME_ELAPSED);
            // Only read while measuring, since glGetError also clears the error flag.
            if (Measure) LastGlError = glGetError();
            // Unbinds the last mesh's vertex array so Rhino's later calls cannot change it.
            glBindVertexArray(0);
        }
    }

    /// <summary>Whether labels of this size can reach a readable pixel height in the current view.</summary>
    static bool LabelsCanBeVisible(IReadOnlyList<TerrainMeshBuffers> meshes, double size)
    {
        // Reads the fixed-function matrices, stored column-major.
        float[] view = new float[16], projection = new float[16], viewport = new float[4];
        glGetFloatv(GL_MODELVIEW_MATRIX, view);
        glGetFloatv(GL_PROJECTION_MATRIX, projection);
        glGetFloatv(GL_VIEWPORT, viewport);
        // clip holds row 3 of projection times modelview: clip[r] sums P[3][c] * V[c][r]. The dot
        // product with (x, y, z, 1) gives a point's clip-space W.
        double[] clip = new double[4];
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
                clip[row] += projection[column * 4 + 3] * view[row * 4 + column];
        foreach (var mesh in meshes)
        {
            var b = mesh.Bounds;
            // Smallest clip W reached by any corner of the box.
            double w = clip[3] + clip[0] * (clip[0] >= 0 ? b.Min.X : b.Max.X)
                + clip[1] * (clip[1] >= 0 ? b.Min.Y : b.Max.Y)
                + clip[2] * (clip[2] >= 0 ? b.Min.Z : b.Max.Z);
            // A box that reaches the camera plane or behind it has no bounded scale, so labels are
            // assumed visible.
            if (w <= 0 || !double.IsFinite(w)) return true;
            // projection[5] is the Y scale, so this is the on-screen height in pixels at the
            // nearest corner, the largest possible. Example: 2 * 1 / 100 * 800 * 0.5 = 8 pixels,
            // which passes the same 3-pixel limit used by the visibility shader.
            if (Math.Abs(projection[5] * size / w) * viewport[3] * .5 >= 3) return true;
        }
        // False only when every mesh fails the test, which skips atlas, visibility and declutter
        // work entirely.
        return false;
    }

    /// <summary>Reused by minimum-gap and final draws to bind one layout uniform set.</summary>
    void SetLabelUniforms(Program program, TerrainContourStyle style, double units)
    {
        // Must run first: SetCommon makes the program current, and the glUniform calls below
        // target the current program.
        SetCommon(program, style, units);
        // Callers reach this only after EnsureAtlas returned true, so the task has already
        // completed.
        FontAtlas atlas = FontPixels.Result;
        glUniform1f(program["size"], (float)(style.LabelSize * units));
        glUniform1f(program["unitsPerMeter"], (float)units);
        // The atlas cell height in cap heights, used as the quad height in the final text pass;
        // for example, 128 / 58 is about 2.2.
        glUniform1f(program["atlasHeight"], atlas.Height / atlas.CapHeight);
        glUniform1f(program["capHeight"], atlas.CapHeight);
        // Glyph widths in cap heights, indexed by glyph slot; slots beyond the rasterized set stay
        // zero.
        glUniform1fv(program["advances"], 16, atlas.Advances);
        // One decimal when interval times 10 is within 1e-7 of an integer, else two. Example: 0.5
        // gives 5 and one place, while 0.25 gives 2.5 and two places.
        glUniform1i(program["decimalPlaces"], Math.Abs(style.Interval * 10 - Math.Round(style.Interval * 10)) < 1e-7 ? 1 : 2);
    }

    /// <summary>Run a draw that only writes storage buffers, with colour writes masked.</summary>
    static void WithColorWritesDisabled(Action draw)
    {
        // The current mask is saved as floats and restored in finally, even if the draw throws.
        float[] mask = new float[4];
        glGetFloatv(GL_COLOR_WRITEMASK, mask);
        try { glColorMask(0, 0, 0, 0); draw(); }
        finally { glColorMask((byte)mask[0], (byte)mask[1], (byte)mask[2], (byte)mask[3]); }
    }

    /// <summary>Per-label declutter state, cleared for a new round of selection.</summary>
    void EnsureRejectionBuffer(int count)
    {
        if (_rejectionBuffer == 0) { glGenBuffers(1, out uint[] buffers); _rejectionBuffer = buffers[0]; }
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, _rejectionBuffer);
        // At least one element, so an empty anchor set still gets a valid, non-empty buffer.
        if (_rejectionCapacity < Math.Max(count, 1))
        {
            _rejectionCapacity = Math.Max(count, 1);
            glBufferData(GL_SHADER_STORAGE_BUFFER, _rejectionCapacity * 4,
                IntPtr.Zero, GL_DYNAMIC_DRAW);
        }
        glMemoryBarrier(GL_BUFFER_UPDATE_BARRIER_BIT);
        // Clears the whole buffer, so all anchors, including stale slots past count, start
        // undecided.
        glClearBufferData(GL_SHADER_STORAGE_BUFFER, GL_R32UI, GL_RED_INTEGER,
            GL_UNSIGNED_INT, IntPtr.Zero);
        // Slot 6 is shared by the gap fragment shader, the label vertex shader and the resolve
        // compute shader.
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 6, _rejectionBuffer);
    }

    /// <summary>One word per viewport pixel, cleared before the gap passes.</summary>
    void EnsureGapBuffer(int pixels)
    {
        if (_gapBuffer == 0) { glGenBuffers(1, out uint[] buffers); _gapBuffer = buffers[0]; }
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, _gapBuffer);
        // Grows only. After a viewport shrink the larger buffer is kept, and indices pixel.y *
        // width + pixel.x stay within it.
        if (_gapCapacity < pixels)
        {
            _gapCapacity = pixels;
            glBufferData(GL_SHADER_STORAGE_BUFFER, pixels * 4, IntPtr.Zero, GL_DYNAMIC_DRAW);
        }
        // Pending shader writes must land before the clear, so this frame's gap passes start from
        // zero.
        glMemoryBarrier(GL_BUFFER_UPDATE_BARRIER_BIT);
        glClearBufferData(GL_SHADER_STORAGE_BUFFER, GL_R32UI, GL_RED_INTEGER,
            GL_UNSIGNED_INT, IntPtr.Zero);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 5, _gapBuffer);
    }

    /// <summary>Draw conservative centre points to identify likely on-screen anchors.</summary>
    void MarkVisibleAnchors(GroupCache anchors, float size)
    {
        if (_visibilityBuffer == 0) { glGenBuffers(1, out uint[] buffers); _visibilityBuffer = buffers[0]; }
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, _visibilityBuffer);
        // Same grow-only rule with a minimum of one element as the rejection buffer.
        if (_visibilityCapacity < Math.Max(anchors.Count, 1))
        {
            _visibilityCapacity = Math.Max(anchors.Count, 1);
            glBufferData(GL_SHADER_STORAGE_BUFFER, _visibilityCapacity * 4,
                IntPtr.Zero, GL_DYNAMIC_DRAW);
        }
        glMemoryBarrier(GL_BUFFER_UPDATE_BARRIER_BIT);
        // 0 means not visible; only the visibility fragment shader sets entries to 1.
        glClearBufferData(GL_SHADER_STORAGE_BUFFER, GL_R32UI, GL_RED_INTEGER,
            GL_UNSIGNED_INT, IntPtr.Zero);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 3, anchors.Buffer);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 4, _visibilityBuffer);
        glUseProgram(_visibility!.Id);
        var viewport = new float[4];
        glGetFloatv(GL_VIEWPORT, viewport);
        glUniform1f(_visibility["size"], size);
        glUniform1f(_visibility["viewportHeight"], viewport[3]);
        glBindVertexArray(0);
        var mask = new float[4];
        glGetFloatv(GL_COLOR_WRITEMASK, mask);
        // One point per anchor. The vertex shader moves anchors behind the camera, or smaller than
        // 3 pixels, outside the clip volume at (2, 2, 2, 1), and pulls the rest slightly forward
        // by 2e-6 * w. Under Draw's LEQUAL depth test, only anchors whose centre is not hidden by
        // closer geometry reach the fragment shader and mark themselves. Colour writes stay masked
        // throughout.
        try { glColorMask(0, 0, 0, 0); glEnable(GL_PROGRAM_POINT_SIZE); glDrawArrays(GL_POINTS, 0, anchors.Count); }
        finally { glColorMask((byte)mask[0], (byte)mask[1], (byte)mask[2], (byte)mask[3]); }
        // The label and gap passes read visible[] as soon as this pass's writes are visible.
        glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
    }

    /// <summary>Classify flat faces and the plateau boundaries they share across the whole terrain.</summary>
    void PreparePlateaus(Guid id, IReadOnlyList<TerrainMeshBuffers> meshes, double units)
    {
        // Binds one mesh's positions and indices at slots 0 and 1 and sets its face count and
        // global face offset for the plateau shader.
        void Bind(TerrainMeshBuffers mesh, int faceOffset)
        {
            glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 0, mesh.VboVertices);
            glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 1, mesh.Ibo);
            glUniform1i(_plateaus!["faceCount"], mesh.IndexCount / 3);
            glUniform1i(_plateaus["faceOffset"], faceOffset);
        }
        if (!_groups.TryGetValue(id, out GroupCache? cache)) _groups.Add(id, cache = new());
        // A missing key array makes the length test fail, so a new terrain, a changed mesh count
        // or a changed unit scale always rebuilds.
        bool dirty = cache.GeometryKeys?.Length != meshes.Count ||
            cache.PlateauTolerance != units * 1e-6;
        // Any mesh whose ContourGeometryVersion differs from the recorded key also forces a
        // rebuild.
        for (int i = 0; i < meshes.Count && !dirty; i++) dirty = cache.GeometryKeys![i] != meshes[i].ContourGeometryVersion;
        if (dirty)
        {
            int faces = meshes.Sum(m => m.IndexCount / 3);
            // Smallest power of two not below the face count, so hashMask = buckets - 1 acts as a
            // modulo; for example, 1000 faces give 1024 buckets and mask 1023. checked throws
            // instead of wrapping.
            int buckets = 1; while (buckets < faces) buckets = checked(buckets * 2);
            // Heads are cleared because 0 ends a chain; entries are 32 bytes each to match the
            // std430 Edge struct, and masks need no clear because stage 0 writes every face's
            // mask.
            EnsureBuffer(ref _plateauHeads, buckets * 4L, 3, true);
            EnsureBuffer(ref _plateauEntries, faces * 32L, 4, false);
            EnsureBuffer(ref cache.PlateauMask, faces * 4L, 7, false);
            glUseProgram(_plateaus!.Id);
            glUniform1i(_plateaus["hashMask"], buckets - 1);
            glUniform1f(_plateaus["tolerance"], (float)(units * 1e-6));
            int offset = 0;
            // Stage 0 marks flat faces (z range within tolerance) with mask 3. Each sloped face
            // pushes its first horizontal edge onto its bucket chain, tagged bit 1 if at the
            // face's low and bit 2 if at its high. Links are stored as index + 1, so 0 terminates
            // a chain.
            foreach (var mesh in meshes)
            {
                Bind(mesh, offset);
                glUniform1i(_plateaus["stage"], 0);
                glDispatchCompute((uint)((mesh.IndexCount / 3 + 127) / 128), 1, 1);
                // All meshes must finish inserting before any flat face searches the chains in
                // stage 1.
                glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
                offset += mesh.IndexCount / 3;
            }
            offset = 0;
            // Stage 1 lets each flat, non-degenerate face look up its three edges and OR the
            // stored tag into the matching sloped face's mask. Example: a slope whose top edge
            // borders a plateau gets bit 2, so contours exactly at its top are dropped and the
            // plateau rim is not outlined.
            foreach (var mesh in meshes)
            {
                Bind(mesh, offset);
                glUniform1i(_plateaus["stage"], 1);
                glDispatchCompute((uint)((mesh.IndexCount / 3 + 127) / 128), 1, 1);
                offset += mesh.IndexCount / 3;
                // Sections depend on the plateau masks and must be extracted again.
                mesh.ContourSections.Clear();
            }
            glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT);
            // Keys are recorded only after both stages were dispatched, so an exception leaves the
            // cache dirty for the next frame.
            cache.GeometryKeys = [.. meshes.Select(m => m.ContourGeometryVersion)];
            cache.PlateauTolerance = units * 1e-6;
        }
        // Rebound every draw because another terrain may have left its own masks at slot 7.
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 7, cache.PlateauMask);
    }

    /// <summary>Build label anchors per terrain group and spacing.</summary>
    unsafe GroupCache PrepareAnchors(Guid id, IReadOnlyList<TerrainMeshBuffers> meshes,
        TerrainContourStyle style, double units)
    {
        if (!_groups.TryGetValue(id, out GroupCache? cache)) _groups.Add(id, cache = new());
        // Style values are in metres; multiplying by units gives model units.
        double interval = style.Interval * units;
        double spacing = style.LabelSpacing * units;
        double size = style.LabelSize * units;
        var total = Stopwatch.StartNew();
        LastExtractMilliseconds = LastJoinMilliseconds = 0;

        var extracted = new float[meshes.Count][];
        // Parameters are the stable input identity and survive terrain refreshes.
        bool sectionInputHit = cache.RequestedInterval == interval &&
            cache.Inputs?.Length == meshes.Count;
        if (sectionInputHit)
            for (int i = 0; i < meshes.Count && sectionInputHit; i++)
                sectionInputHit = meshes[i].ContourSections.Data == cache.Inputs![i];
        // On a hit, the density found last time is reused, so a coarsened interval is not searched
        // again from 1 on every frame.
        double density = sectionInputHit ? cache.SectionDensity : 1;
        // Extracts every mesh at interval * density. If the total exceeds 2,000,000 sections, or
        // any mesh had to coarsen on the GPU, density grows by max(2, largest mesh scale).
        // Example: a mesh scale of 4 makes the next attempt use four times the interval.
        for (int attempt = 0; ; attempt++)
        {
            long sections = 0;
            int faceOffset = 0;
            double overflowScale = 1;
            for (int i = 0; i < meshes.Count; i++)
            {
                extracted[i] = PrepareSections(meshes[i], interval * density, faceOffset,
                    units * 1e-6);
                sections += extracted[i].Length / 12;
                overflowScale = Math.Max(overflowScale, meshes[i].ContourSections.DensityScale);
                faceOffset += meshes[i].IndexCount / 3;
            }
            // Coarsen the interval until all sections fit the 2M-section budget.
            if (sections <= 2_000_000 && overflowScale == 1) break;
            if (attempt >= 64)
                throw new InvalidOperationException("Contour sections exceed the allocation budget.");
            density *= Math.Max(2, overflowScale);
        }
        // PrepareSections returns its cached array when nothing changed, so reference inequality
        // means at least one mesh produced new sections.
        bool inputChanged = cache.Inputs is null || cache.Inputs.Length != meshes.Count;
        for (int i = 0; i < extracted.Length && !inputChanged; i++)
            inputChanged = extracted[i] != cache.Inputs![i];
        cache.RequestedInterval = interval;
        cache.SectionDensity = density;
        LastExtractMilliseconds = total.Elapsed.TotalMilliseconds;
        LastSectionCount = extracted.Sum(values => values.Length) / 12;
        if (inputChanged)
        {
            PathBuildCount++;
            var joined = Stopwatch.StartNew();
            // Concatenates the 12-float sections of all meshes in mesh order, so the layout joins
            // lines across mesh borders.
            var sections = new float[extracted.Sum(values => values.Length)];
            int o = 0;
            foreach (float[] values in extracted) { Array.Copy(values, 0, sections, o, values.Length); o += values.Length; }
            cache.Layout?.Dispose();
            cache.Layout = new PreparedContourLayout(sections, units * 1e-5);
            cache.Inputs = extracted;
            LastJoinMilliseconds = joined.Elapsed.TotalMilliseconds;
        }
        // Anchors are placed again when the joined paths changed, reuse is off, no GPU buffer
        // exists yet, or spacing or size changed.
        if (inputChanged || !ReuseAnchors || cache.Buffer == 0 ||
            cache.Spacing != spacing || cache.Size != size)
        {
            AnchorBuildCount++;
            double densityScale = 0;
            // Place reports its own density factor through densityScale, which is combined with
            // the section coarsening for diagnostics.
            cache.Anchors = cache.Layout!.Place(spacing, size, ref densityScale, interval);
            cache.DensityScale = densityScale * density;
            if (cache.Buffer == 0) { glGenBuffers(1, out uint[] buffers); cache.Buffer = buffers[0]; }
            glBindBuffer(GL_SHADER_STORAGE_BUFFER, cache.Buffer);
            fixed (float* anchors = cache.Anchors)
                // A short-lived empty surface can produce no anchors; retain one slot.
                glBufferData(GL_SHADER_STORAGE_BUFFER, Math.Max(cache.Anchors.Length * 4, 16),
                    (IntPtr)anchors, GL_DYNAMIC_DRAW);
            // Twelve floats per anchor, read on the GPU as three vec4 values: anchors[id*3],
            // [id*3+1] and [id*3+2].
            cache.Count = cache.Anchors.Length / 12;
            cache.Spacing = spacing;
            cache.Size = size;
            // Measured from the start of the method, so it includes extraction and joining; it is
            // set only when anchors were rebuilt.
            LastLayoutMilliseconds = total.Elapsed.TotalMilliseconds;
        }
        return cache;
    }

    /// <summary>One section per interval crossing, preserving the face-gradient normal.</summary>
    unsafe float[] PrepareSections(TerrainMeshBuffers mesh, double interval, int faceOffset,
        double plateauTolerance)
    {
        var cache = mesh.ContourSections;
        // The cached array is returned only for an exactly equal requested interval;
        // PreparePlateaus clears this cache whenever the masks change.
        if (ReuseAnchors && cache.Data != null && cache.Interval == interval) return cache.Data;
        glUseProgram(_sections!.Id);
        glUniform1i(_sections["faceCount"], mesh.IndexCount / 3);
        glUniform1i(_sections["faceOffset"], faceOffset);
        glUniform1f(_sections["plateauTolerance"], (float)plateauTolerance);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 0, mesh.VboVertices);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 1, mesh.Ibo);
        if (_counter == 0) { glGenBuffers(1, out uint[] buffers); _counter = buffers[0]; }
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, _counter);
        // reset zeroes the count and overflow words, state receives them back, and section becomes
        // the count used for allocation.
        ulong reset = 0;
        ulong state = 0;
        uint section = 0;
        // The counter is 8 bytes: the low word counts sections and the high word is the overflow
        // flag, bound at slot 2.
        glBufferData(GL_SHADER_STORAGE_BUFFER, 8, (IntPtr)(&reset), GL_DYNAMIC_DRAW);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 2, _counter);
        // Pass one only counts. Each face contributes the number of levels strictly above its low
        // and at or below its high.
        glUniform1i(_sections["writeSections"], 0);
        // One invocation per face in groups of 128; for example, 1000 faces give 8 groups.
        uint workGroups = (uint)((mesh.IndexCount / 3 + 127) / 128);
        double gpuDensity = 1;
        // The counter's high word is the overflow flag raised by the shader.
        for (int attempt = 0; attempt < 128; attempt++)
        {
            glUniform1f(_sections["interval"], (float)(interval * gpuDensity));
            // The reciprocal is taken of the float-rounded interval, so level numbering agrees
            // with the float interval used to compute level heights.
            glUniform1d(_sections["inverseInterval"], 1d / (float)(interval * gpuDensity));
            glBufferSubData(GL_SHADER_STORAGE_BUFFER, IntPtr.Zero, 8, (IntPtr)(&reset));
            glDispatchCompute(workGroups, 1, 1);
            glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT | GL_BUFFER_UPDATE_BARRIER_BIT);
            // The readback waits for the dispatch. A raised overflow word, set for a face with
            // over 65,536 levels, non-finite values or a total beyond capacity, forces a retry
            // with double the interval.
            glGetBufferSubData(GL_SHADER_STORAGE_BUFFER, IntPtr.Zero, 8, (IntPtr)(&state));
            section = state >> 32 != 0 ? 2_000_001 : (uint)state;
            if (section <= 2_000_000) break;
            gpuDensity *= 2;
        }
        // If 128 doublings never fit, the mesh gets no sections rather than a partial set.
        if (section > 2_000_000) section = 0;
        if (_sectionBuffer == 0) { glGenBuffers(1, out uint[] buffers); _sectionBuffer = buffers[0]; }
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, _sectionBuffer);
        // Three vec4 values per section, with room for at least one so the buffer is never empty.
        glBufferData(GL_SHADER_STORAGE_BUFFER, (IntPtr)(Math.Max(section, 1) * 12 * 4),
            IntPtr.Zero, GL_DYNAMIC_DRAW);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, 3, _sectionBuffer);
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, _counter);
        // Restarting the counter makes the write pass claim slots from zero again; the total
        // matches the count just measured.
        glBufferSubData(GL_SHADER_STORAGE_BUFFER, IntPtr.Zero, 8, (IntPtr)(&reset));
        glUniform1i(_sections["writeSections"], 1);
        // Pass two writes each level's segment. Tangencies, degenerate faces and plateau-boundary
        // levels get zeroed slots, so counts and writes stay equal.
        if (section != 0) glDispatchCompute(workGroups, 1, 1);
        glMemoryBarrier(GL_SHADER_STORAGE_BARRIER_BIT | GL_BUFFER_UPDATE_BARRIER_BIT);
        // Sections come back to the CPU because joining and anchor placement run in managed code.
        float[] sectionData = new float[(int)section * 12];
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, _sectionBuffer);
        fixed (float* data = sectionData)
            glGetBufferSubData(GL_SHADER_STORAGE_BUFFER, IntPtr.Zero, sectionData.Length * 4, (IntPtr)data);
        // The requested interval is stored, not the coarsened one. Example: requested 1 with
        // gpuDensity 4 hits the cache next time and reports scale 4 to PrepareAnchors.
        cache.Data = sectionData; cache.Interval = interval; cache.DensityScale = gpuDensity;
        return sectionData;
    }

    /// <summary>
    /// Makes the program current and sets the interval in model units and the style colour,
    /// converted from ARGB to the 0 to 1 range; used by line, gap and label programs.
    /// </summary>
    static void SetCommon(Program program, TerrainContourStyle style, double unitsPerMeter)
    {
        glUseProgram(program.Id);
        glUniform1f(program["interval"], (float)(style.Interval * unitsPerMeter));
        var color = System.Drawing.Color.FromArgb(style.ColorArgb);
        glUniform4f(program["color"],
            color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
    }

    /// <summary>Glyph cells of the label font and their advances in cap heights.</summary>
    sealed record FontAtlas(int Width, int Height, byte[] Pixels, float[] Advances, float CapHeight);

    /// <summary>Rasterize this fixed glyph set once, off Rhino's UI thread.</summary>
    static FontAtlas RasterizeFont()
    {
        // A glyph's position in this string is its atlas cell index, which the shaders' glyphAt
        // uses: 0 to 9 are digits, 10 the point, 11 the minus and 12 the metre suffix.
        const string glyphs = "0123456789.-m ";
        // Sixteen 128 by 128 cells in one row; the label fragment shader assumes this 2048-pixel
        // width.
        using var bitmap = new SKBitmap(16 * 128, 128, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        using var font = new SKFont(StyleManager.GetTypeface(StyleManager.Regular), 80);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        // The bounds of "0" define the cap height that every advance and the vertical centring are
        // measured against.
        font.MeasureText("0", out var capBounds);
        float capHeight = capBounds.Height;
        float[] advances = new float[16];
        canvas.Clear(SKColors.Transparent);
        for (int n = 0; n < glyphs.Length; n++)
        {
            string glyph = new(glyphs[n], 1);
            // Advances are stored in cap heights, so the shaders can scale them by label size
            // directly.
            advances[n] = font.MeasureText(glyph) / capHeight;
            // Each glyph starts 4 pixels into its cell and is centred vertically. Example: cap
            // height 58 and top -58 give baseline 35 + 58 = 93.
            canvas.DrawText(glyph, n * 128 + 4, (128 - capHeight) * .5f - capBounds.Top, font, paint);
        }
        byte[] pixels = new byte[bitmap.ByteCount];
        // Copies the premultiplied BGRA bytes into a managed array, so the GL thread can upload
        // them later without SkiaSharp.
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        return new FontAtlas(bitmap.Width, bitmap.Height, pixels, advances, capHeight);
    }

    /// <summary>Upload the prepared atlas.</summary>
    unsafe bool EnsureAtlas()
    {
        // The texture is uploaded once and then reused for the renderer's lifetime.
        if (_atlas != 0) return true;
        // Never waits on the rasterizing task; the next queued redraw tries again.
        if (!FontPixels.IsCompleted) { QueueRedraw(); return false; }
        FontAtlas atlas = FontPixels.GetAwaiter().GetResult();
        uint[] tex = new uint[1];
        glGenTextures(1, tex);
        _atlas = tex[0];
        glActiveTexture(GL_TEXTURE0);
        glBindTexture(GL_TEXTURE_2D, _atlas);
        // Trilinear mipmaps keep small labels smooth, and edge clamping stops neighbouring cells
        // or wrap-around from bleeding in.
        glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_LINEAR_MIPMAP_LINEAR);
        glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_LINEAR);
        glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, GL_CLAMP_TO_EDGE);
        glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, GL_CLAMP_TO_EDGE);
        fixed (byte* pixels = atlas.Pixels)
            glTexImage2D(GL_TEXTURE_2D, 0, GL_RGBA8, atlas.Width, atlas.Height, 0,
                GL_BGRA, GL_UNSIGNED_BYTE, (IntPtr)pixels);
        glGenerateMipmap(GL_TEXTURE_2D);
        return true;
    }

    void QueueRedraw()
    {
        // At most one redraw is pending at a time, and none are scheduled after Dispose.
        if (_redrawQueued || _disposed) return;
        _redrawQueued = true;
        // Waits about one frame on the thread pool, then marshals to Rhino's UI thread; the redraw
        // re-enters Draw, which polls programs and the atlas again.
        _ = Task.Delay(16).ContinueWith(_ => RhinoApp.InvokeOnUiThread(() =>
        {
            _redrawQueued = false;
            if (!_disposed) RhinoDoc.ActiveDoc?.Views.Redraw();
        }), TaskScheduler.Default);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _lines?.Dispose();
        _labels?.Dispose();
        _sections?.Dispose();
        _visibility?.Dispose();
        _gaps?.Dispose();
        _plateaus?.Dispose();
        _resolveLabels?.Dispose();
        foreach (var cache in _groups.Values) cache.Dispose();
        _groups.Clear();
        // GL names are queued with GLResourceManager rather than deleted here.
        if (_sectionBuffer is not 0) GLResourceManager.BuffersToDelete.Enqueue(_sectionBuffer);
        if (_gapBuffer is not 0) GLResourceManager.BuffersToDelete.Enqueue(_gapBuffer);
        if (_rejectionBuffer != 0) GLResourceManager.BuffersToDelete.Enqueue(_rejectionBuffer);
        if (_visibilityBuffer != 0) GLResourceManager.BuffersToDelete.Enqueue(_visibilityBuffer);
        if (_counter is not 0) GLResourceManager.BuffersToDelete.Enqueue(_counter);
        if (_plateauHeads is not 0) GLResourceManager.BuffersToDelete.Enqueue(_plateauHeads);
        if (_plateauEntries is not 0) GLResourceManager.BuffersToDelete.Enqueue(_plateauEntries);
        if (_atlas != 0) GLResourceManager.TexturesToDelete.Enqueue(_atlas);
        if (_timer != 0) GLResourceManager.QueriesToDelete.Enqueue(_timer);
        _lines = _labels = _sections = _visibility = _gaps = null;
        _atlas = _timer = _counter = _visibilityBuffer = 0; _visibilityCapacity = 0;
    }

    /// <summary>Allocate a storage buffer of at least four bytes and bind it to a slot.</summary>
    internal static void EnsureBuffer(ref uint buffer, long bytes, uint binding, bool clear = false)
    {
        if (buffer == 0) { glGenBuffers(1, out uint[] buffers); buffer = buffers[0]; }
        glBindBuffer(GL_SHADER_STORAGE_BUFFER, buffer);
        glMemoryBarrier(GL_BUFFER_UPDATE_BARRIER_BIT);
        glBufferData(GL_SHADER_STORAGE_BUFFER, (IntPtr)Math.Max(bytes, 4L), IntPtr.Zero, GL_DYNAMIC_DRAW);
        if (clear)
            glClearBufferData(GL_SHADER_STORAGE_BUFFER, GL_R32UI, GL_RED_INTEGER,
                GL_UNSIGNED_INT, IntPtr.Zero);
        glBindBufferBase(GL_SHADER_STORAGE_BUFFER, binding, buffer);
    }

    /// <summary>A linked GL program with cached uniform locations.</summary>
    sealed class Program : IDisposable
    {
        public readonly uint Id;
        readonly bool _parallel;
        bool _ready;
        readonly Dictionary<string, int> _uniforms = [];

        public Program(string? vertex, string? fragment, string? compute = null)
        {
            // The extension list is padded with spaces so only a whole extension name matches, not
            // a prefix of a longer one.
            _parallel = (" " + glGetString(GL_EXTENSIONS) + " ").Contains(" GL_ARB_parallel_shader_compile ", StringComparison.Ordinal);
            Id = glCreateProgram();
            var shaders = new List<uint>();
            // Compile errors are not checked here; they surface as a link failure when Ready is
            // read.
            void Attach(uint kind, string source)
            {
                uint shader = glCreateShader(kind);
                shaders.Add(shader);
                glShaderSource(shader, 1, new[] { source }, new[] { source.Length });
                glCompileShader(shader);
                glAttachShader(Id, shader);
            }
            try
            {
                if (vertex != null) Attach(GL_VERTEX_SHADER, vertex);
                if (fragment != null) Attach(GL_FRAGMENT_SHADER, fragment);
                if (compute != null) Attach(GL_COMPUTE_SHADER, compute);
                glLinkProgram(Id);
            }
            catch
            {
                // The program name is released before the exception continues to Draw's catch.
                glDeleteProgram(Id);
                throw;
            }
            finally
            {
                // Attached shaders are only flagged for deletion, so the linked program keeps
                // working.
                foreach (uint shader in shaders) glDeleteShader(shader);
            }
        }

        /// <summary>False while a parallel compile is still running; throws on link failure.</summary>
        internal bool Ready
        {
            get
            {
                // Once linked successfully, the result is cached and no further GL queries are
                // made.
                if (_ready) return true;
                if (_parallel)
                {
                    // Without this poll, the link status query below would stall the frame until a
                    // parallel compile finished.
                    glGetProgramiv(Id, GL_COMPLETION_STATUS_ARB, out int completed);
                    if (completed == 0) return false;
                }
                glGetProgramiv(Id, GL_LINK_STATUS, out int linked);
                if (linked == 0)
                {
                    // The log is read into an 8192-character buffer and becomes the exception text
                    // latched in Error.
                    var log = new StringBuilder(8192);
                    glGetProgramInfoLog(Id, log.Capacity, out _, log);
                    throw new InvalidOperationException("Contour program: " + log);
                }
                return _ready = true;
            }
        }

        /// <summary>
        /// Caches every location, including -1 for uniforms the compiler removed; GL ignores
        /// glUniform calls at -1.
        /// </summary>
        public int this[string name]
        {
            get
            {
                if (!_uniforms.TryGetValue(name, out int location))
                    return _uniforms[name] = glGetUniformLocation(Id, name);
                return location;
            }
        }

        /// <summary>
        /// Queues the name for deletion; Id keeps its value afterwards.
        /// </summary>
        public void Dispose() => GLResourceManager.ProgramsToDelete.Enqueue(Id);
    }

    /// <summary>Per-terrain plateau masks, joined sections and label anchors.</summary>
    sealed class GroupCache : IDisposable
    {
        /// <summary>
        /// Buffer holds the uploaded anchors (slot 3), PlateauMask holds one mask word per face
        /// (slot 7), and GeometryKeys holds the mesh versions the masks were built from.
        /// </summary>
        public uint Buffer;
        public uint PlateauMask;
        public long[]? GeometryKeys;
        public double PlateauTolerance;
        /// <summary>
        /// Count, Spacing and Size describe the last anchor placement; DensityScale is the combined
        /// factor reported for diagnostics.
        /// </summary>
        public int Count;
        public double Spacing;
        public double Size;
        public double DensityScale;
        /// <summary>
        /// RequestedInterval and Inputs identify the sections the Layout was joined from; Anchors
        /// is the CPU copy of the uploaded buffer.
        /// </summary>
        public double RequestedInterval;
        public PreparedContourLayout? Layout;
        public float[][]? Inputs;
        public float[]? Anchors;
        /// <summary>
        /// Coarsening factor applied to the interval at the last extraction, starting at 1.
        /// </summary>
        public double SectionDensity = 1;

        public void Dispose()
        {
            Layout?.Dispose();
            // Queued rather than deleted, and zeroed so a second Dispose queues nothing.
            if (Buffer != 0) GLResourceManager.BuffersToDelete.Enqueue(Buffer);
            if (PlateauMask != 0) GLResourceManager.BuffersToDelete.Enqueue(PlateauMask);
            Buffer = PlateauMask = 0;
        }
    }

    /// <summary>Restores Rhino's storage buffer bindings 0-7 after drawing.</summary>
    sealed class StorageScope : IDisposable
    {
        readonly int _buffer;
        readonly int[] _bindings = new int[8];
        readonly long[] _offsets = new long[8];
        readonly long[] _sizes = new long[8];

        internal StorageScope()
        {
            // The general binding point is captured separately because binding indexed slots also
            // changes it.
            glGetIntegerv(GL_SHADER_STORAGE_BUFFER_BINDING, out _buffer);
            for (uint i = 0; i < 8; i++)
            {
                glGetIntegeri_v(GL_SHADER_STORAGE_BUFFER_BINDING, i, out _bindings[i]);
                if (_bindings[i] != 0)
                {
                    // Offset and size are read only for occupied slots; the others are restored as
                    // unbound.
                    glGetInteger64i_v(GL_SHADER_STORAGE_BUFFER_START, i, out _offsets[i]);
                    glGetInteger64i_v(GL_SHADER_STORAGE_BUFFER_SIZE, i, out _sizes[i]);
                }
            }
        }

        public void Dispose()
        {
            for (uint i = 0; i < 8; i++)
            {
                // A positive size means the slot held a range; a size of 0 means a whole-buffer
                // binding, restored with glBindBufferBase.
                if (_bindings[i] != 0 && _sizes[i] > 0)
                    glBindBufferRange(GL_SHADER_STORAGE_BUFFER, i, (uint)_bindings[i],
                        (IntPtr)_offsets[i], (IntPtr)_sizes[i]);
                else
                    glBindBufferBase(GL_SHADER_STORAGE_BUFFER, i, (uint)_bindings[i]);
            }
            // Restored last because glBindBufferRange and glBindBufferBase above overwrite the
            // general binding point.
            glBindBuffer(GL_SHADER_STORAGE_BUFFER, (uint)_buffer);
        }
    }

    /// <summary>
    /// Passes the untransformed vertex position for per-fragment height tests, and sets
    /// gl_ClipVertex so user clip planes apply to contours.
    /// </summary>
    const string LineVertex = """
        #version 330 compatibility
        out vec3 world;
        void main() {
            world = gl_Vertex.xyz;
            gl_ClipVertex = gl_ModelViewMatrix * gl_Vertex;
            gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
        }
        """;

    /// <summary>
    /// Shades terrain fragments that lie near a contour level. fwidth(z) gives the height change
    /// per pixel. Face tests copy the section extractor: levels must be above the triangle's low
    /// and at most its high, and plateau boundaries are excluded. Alpha falls off with distance to
    /// the nearest level. Example: thickness 2 and dz 0.1 give full alpha within 0.05 and none
    /// beyond 0.15, and lines fade out when the interval is under 2 pixels' worth of height change.
    /// </summary>
    const string LineFragment = """
        #version 430 compatibility
        in vec3 world;
        uniform float interval, thickness;
        uniform float plateauTolerance;
        uniform int faceOffset;
        layout(std430,binding=7) readonly buffer PlateauMasks { uint plateauMasks[]; };
        uniform vec4 color;
        layout(std430,binding=0) readonly buffer Positions { float xyz[]; };
        layout(std430,binding=1) readonly buffer Faces { uint indices[]; };
        layout(std430,binding=5) readonly buffer Gaps { uint gaps[]; };
        uniform ivec4 viewport;
        uniform int gapEnabled;
        void main() {
            float dz = fwidth(world.z);
            if(gapEnabled!=0) {
                ivec2 pixel=ivec2(gl_FragCoord.xy)-viewport.xy;
                if(all(greaterThanEqual(pixel,ivec2(0))) && all(lessThan(pixel,viewport.zw))) {
                    uint key=floatBitsToUint(floor(world.z/interval+.5))+1u;
                    if(gaps[pixel.y*viewport.z+pixel.x]==key) discard;
                }
            }
            // Match the section extractor. Plateau ownership is classified across the
            // whole terrain; both the upper and lower flat boundaries are excluded.
            uint f=uint(gl_PrimitiveID)*3u;
            float za=xyz[indices[f]*3u+2u],zb=xyz[indices[f+1u]*3u+2u],zc=xyz[indices[f+2u]*3u+2u];
            float level=floor(world.z/interval+.5)*interval;
            float low=min(za,min(zb,zc)),high=max(za,max(zb,zc));
            if(level==high && int(za==high)+int(zb==high)+int(zc==high)<2) discard;
            uint mask=plateauMasks[uint(faceOffset)+uint(gl_PrimitiveID)];
            if(level<=low || level>high || ((mask&2u)!=0u && abs(level-high)<=plateauTolerance) ||
               ((mask&1u)!=0u && abs(level-low)<=plateauTolerance)) discard;
            // A coplanar face is not a finite contour line.
            if (dz < 1e-7) discard;
            float distance = abs(fract(world.z / interval + .5) - .5) * interval;
            float alpha = 1.0 - smoothstep(max(0.0, thickness * .5 - .5) * dz,
                                          (thickness * .5 + .5) * dz, distance);
            alpha *= smoothstep(.8, 2.0, interval / dz);
            if (alpha < .01) discard;
            gl_FragColor = vec4(color.rgb, color.a * alpha);
        }
        """;

    /// <summary>Shared glyph lookup: digits, decimal point, minus sign and metre suffix.</summary>
    const string GlyphAt = """
        uniform float advances[16];
        uniform int decimalPlaces;
        int glyphAt(int slot,ivec3 number) {
            int value=number.x,digits=number.y,sign=number.z;
            if(slot==digits+sign+1) return 12; // m
            if(sign==1 && slot==0) return 11; // minus
            int i=slot-sign;
            if(i==digits-decimalPlaces) return 10;
            if(i>digits-decimalPlaces) --i;
            int power=1;
            for(int n=0;n<digits-1-i && n<9;++n) power*=10;
            return (value/power)%10;
        }
        """;

    /// <summary>
    /// Builds one text quad per anchor from gl_VertexID. It culls hidden, blocked or
    /// not-yet-accepted labels by moving them outside the clip volume. It flips the normal upward
    /// and turns the tangent so text reads left to right, or upward when the tangent projects
    /// vertically. It also formats the height, sizes the quad by gapPass and emits the same level
    /// key the line shader computes. Example: z 123.45 m with one decimal gives value 1235 and
    /// digits 4.
    /// </summary>
    const string LabelVertex = """
        #version 430 compatibility
        layout(std430,binding=3) readonly buffer Anchors { vec4 anchors[]; };
        layout(std430,binding=4) readonly buffer Visibility { uint visible[]; };
        out vec2 uv;
        flat out uint labelId;
        layout(std430,binding=6) readonly buffer Rejections { uint rejected[]; };
        uniform int declutterReady;
        flat out ivec3 number;
        flat out uint levelKey;
        uniform float size, unitsPerMeter, interval, atlasHeight;
        uniform int gapPass, selectionPass;
        """ + GlyphAt + """
        void main() {
            int id=gl_VertexID/6;
            labelId=uint(id);
            uint state=rejected[id];
            if(visible[id]==0 || (declutterReady!=0 && state!=2u) ||
               (declutterReady==0 && ((state&1u)!=0u || (selectionPass==2 && state==2u)))) {
                uv=vec2(0); number=ivec3(0); levelKey=0u; gl_ClipVertex=vec4(0); gl_Position=vec4(2,2,2,1); return;
            }
            vec3 anchor=anchors[id*3].xyz;
            vec3 tangent=anchors[id*3+1].xyz, normal=anchors[id*3+2].xyz;
            if(normal.z<0 || (normal.z==0 && normal.y<0)) normal=-normal;
            vec3 across=normalize(cross(normal,tangent));
            vec4 center=gl_ModelViewProjectionMatrix*vec4(anchor,1);
            vec4 right=gl_ModelViewProjectionMatrix*vec4(anchor+tangent,1);
            // Keep text readable while its baseline stays on the projected contour tangent.
            if(right.x*center.w-center.x*right.w<0) { tangent=-tangent; across=-across; }
            vec4 up=gl_ModelViewProjectionMatrix*vec4(anchor+across,1);
            if(abs(right.x*center.w-center.x*right.w)<1e-7 && right.y*center.w-center.y*right.w<0) { tangent=-tangent; across=-across; }
            int scale=decimalPlaces==2?100:10;
            int value=int(min(999999990.0,floor(abs(anchor.z/unitsPerMeter)*scale+.5)));
            int digits=decimalPlaces+1;
            for(int n=value;n>=scale*10;n/=10) ++digits;
            int sign=anchor.z<0 && value!=0?1:0;
            number=ivec3(value,digits,sign);
            int chars=digits+sign+2; float width=0;
            for(int i=0;i<chars;++i) width+=advances[glyphAt(i,number)];
            const vec2 corners[6]=vec2[6](vec2(0,0),vec2(1,0),vec2(0,1),vec2(0,1),vec2(1,0),vec2(1,1));
            vec2 corner=corners[gl_VertexID%6];
            // Clearing a line needs padding; deciding whether two texts collide does
            // not. Using the padded gap here used to hide entire neighbouring contours.
            float padding=gapPass==1?.22:0;
            float height=gapPass==1?1.3:(gapPass==2?1.0:atlasHeight);
            uv=vec2(corner.x*(width+padding*2)-padding,corner.y);
            vec3 point=anchor+tangent*(uv.x-width*.5)*size+across*(.5-corner.y)*height*size;
            gl_ClipVertex=gl_ModelViewMatrix*vec4(point,1);
            gl_Position=gl_ModelViewProjectionMatrix*vec4(point,1);
            gl_Position.z-=gl_Position.w*2e-6;
            levelKey=floatBitsToUint(floor(anchor.z/interval+.5))+1u;
            if(center.w<=0) gl_Position=vec4(2,2,2,1);
        }
        """;

    /// <summary>
    /// Walks the glyphs, adding advances until uv.x falls inside one; the last glyph absorbs
    /// padding. The offset in atlas pixels is (uv.x - start) * capHeight, plus the 4-pixel cell
    /// inset. Explicit gradients stop glyph changes between neighbouring pixels from picking the
    /// wrong mip level. Example: value 1235 with digits 4 spells 1, 2, 3, point, 5, then m.
    /// </summary>
    const string LabelFragment = """
        #version 430 compatibility
        in vec2 uv;
        flat in ivec3 number;
        uniform sampler2D atlas;
        uniform vec4 color;
        uniform float capHeight;
        """ + GlyphAt + """
        void main() {
            int chars=number.y+number.z+2;
            float start=0; int glyph=12;
            for(int i=0;i<chars;++i) {
                glyph=glyphAt(i,number);
                float advance=advances[glyph];
                if(uv.x<start+advance || i==chars-1) break;
                start+=advance;
            }
            float local=(uv.x-start)*capHeight;
            vec2 sampleUv=vec2((float(glyph)*128.0+4.0+local)/(128.0*16.0),uv.y);
            vec2 dx=vec2(dFdx(uv.x)*capHeight/(128.0*16.0),dFdx(uv.y));
            vec2 dy=vec2(dFdy(uv.x)*capHeight/(128.0*16.0),dFdy(uv.y));
            float alpha=textureGrad(atlas,sampleUv,dx,dy).a;
            if(alpha<.01) discard;
            gl_FragColor=vec4(color.rgb,alpha*color.a);
        }
        """;

    /// <summary>Reserve every newly labelled pixel before drawing text over it.</summary>

    const string GapFragment = """
        #version 430 compatibility
        layout(std430,binding=5) buffer Gaps { uint gaps[]; };
        flat in uint levelKey, labelId;
        layout(std430,binding=6) buffer Rejections { uint rejected[]; };
        uniform int gapMode;
        uniform ivec4 viewport;
        uint priority(uint id) {
            // Bijective on the 20-bit label budget; zero and the accepted sentinel
            // remain reserved. No two candidates can share a priority.
            id^=id>>10; id=(id*0x7feb3u)&0xfffffu; id^=id>>9;
            return id+1u;
        }
        void main() {
            ivec2 pixel=ivec2(gl_FragCoord.xy)-viewport.xy;
            if(all(greaterThanEqual(pixel,ivec2(0))) && all(lessThan(pixel,viewport.zw))) {
                int index=pixel.y*viewport.z+pixel.x;
                if(gapMode==1) atomicMax(gaps[index],rejected[labelId]==2u?0xffffffffu:priority(labelId));
                else if(gapMode==2) {
                    uint owner=gaps[index];
                    if(owner==0xffffffffu) atomicOr(rejected[labelId],1u);
                    else if(owner!=priority(labelId)) atomicOr(rejected[labelId],4u);
                }
                else atomicExchange(gaps[index],levelKey);
            }
        }
        """;

    /// <summary>Conservative centre-point test before the exact clipped-quad test.</summary>
    const string VisibilityVertex = """
        #version 430 compatibility
        layout(std430,binding=3) readonly buffer Anchors { vec4 anchors[]; };
        flat out int anchorIndex;
        uniform float size, viewportHeight;
        void main() {
            vec4 camera=gl_ModelViewMatrix*vec4(anchors[gl_VertexID*3].xyz,1);
            gl_ClipVertex=camera; gl_Position=gl_ProjectionMatrix*camera;
            gl_Position.z-=gl_Position.w*2e-6;
            gl_PointSize=1; anchorIndex=gl_VertexID;
            float pixels=abs(gl_ProjectionMatrix[1][1]*size/gl_Position.w)*viewportHeight*.5;
            if(pixels<3 || gl_Position.w<=0) gl_Position=vec4(2,2,2,1);
        }
        """;
    /// <summary>
    /// Early fragment tests make the depth test run before the write, so anchor points hidden
    /// behind nearer geometry never mark themselves visible.
    /// </summary>
    const string VisibilityFragment = """
        #version 430 compatibility
        layout(early_fragment_tests) in;
        layout(std430,binding=4) buffer Visibility { uint visible[]; };
        flat in int anchorIndex;
        void main() { atomicExchange(visible[anchorIndex],1); }
        """;

    /// <summary>Count, then write, one section per face and interval crossing.</summary>

    const string SectionCompute = """
        #version 430
        layout(local_size_x=128) in;
        layout(std430,binding=0) readonly buffer Positions { float xyz[]; };
        layout(std430,binding=1) readonly buffer Faces { uint indices[]; };
        layout(std430,binding=2) buffer Counter { uint count; uint overflow; };
        layout(std430,binding=3) writeonly buffer Sections { vec4 sections[]; };
        uniform int faceCount, writeSections;
        uniform int faceOffset;
        uniform float plateauTolerance;
        layout(std430,binding=7) readonly buffer PlateauMasks { uint plateauMasks[]; };
        uniform float interval;
        uniform double inverseInterval;
        const uint capacity=2000000u;
        shared uint groupCount, groupStart;
        dvec3 position(uint i) { return dvec3(xyz[i*3],xyz[i*3+1],xyz[i*3+2]); }
        void main() {
            uint face=gl_GlobalInvocationID.x;
            if(gl_LocalInvocationIndex==0u) groupCount=0u;
            barrier();
            dvec3 p[3]; double first=0; uint levels=0u;
            if(face<uint(faceCount)) {
                bool valid=true;
                for(int i=0;i<3;++i) { p[i]=position(indices[face*3+i]); if(any(isnan(p[i])) || any(isinf(p[i]))) valid=false; }
                if(valid) {
                    double low=min(p[0].z,min(p[1].z,p[2].z)),high=max(p[0].z,max(p[1].z,p[2].z));
                    if(high>low) {
                        first=floor(low*inverseInterval)+1.0;
                        double n=max(0.0,floor(high*inverseInterval)-first+1.0);
                        if(isinf(n) || isnan(n) || n>65536.0) atomicOr(overflow,1u);
                        else levels=uint(n);
                    }
                }
            }
            uint localStart=atomicAdd(groupCount,levels);
            barrier();
            if(gl_LocalInvocationIndex==0u) {
                groupStart=atomicAdd(count,groupCount);
                if(groupStart>capacity || groupCount>capacity || groupStart+groupCount>capacity) atomicOr(overflow,1u);
            }
            barrier();
            if(writeSections==0 || levels==0u) return;
            dvec3 normal=cross(p[1]-p[0],p[2]-p[0]);
            double normalLength=length(normal);
            for(uint k=0u;k<levels;++k) {
                uint slot=groupStart+localStart+k;
                if(slot>=capacity) break;
                double level=(first+double(k))*interval;
                dvec3 hits[2]; int hitCount=0;
                uint mask=plateauMasks[uint(faceOffset)+face];
                double low=min(p[0].z,min(p[1].z,p[2].z)),high=max(p[0].z,max(p[1].z,p[2].z));
                if(((mask&2u)!=0u && abs(level-high)<=plateauTolerance) ||
                   ((mask&1u)!=0u && abs(level-low)<=plateauTolerance)) {
                    sections[slot*3]=vec4(0); sections[slot*3+1]=vec4(0); sections[slot*3+2]=vec4(0);
                    continue;
                }
                for(int edge=0;edge<3;++edge) {
                    dvec3 a=p[edge],b=p[(edge+1)%3];
                    if((a.z<level && b.z>=level) || (b.z<level && a.z>=level)) {
                        if(a.z>b.z) {dvec3 t=a;a=b;b=t;}
                        if(hitCount<2) hits[hitCount++]=mix(a,b,(level-a.z)/(b.z-a.z));
                    }
                }
                // Tangencies occupy a zero-length slot and are discarded by the joiner.
                // Count and write therefore use the same cheap, bounded level enumeration.
                if(hitCount!=2 || normalLength<=0) {
                    sections[slot*3]=vec4(0); sections[slot*3+1]=vec4(0); sections[slot*3+2]=vec4(0);
                } else {
                    sections[slot*3]=vec4(vec2(hits[0].xy),float(level),1);
                    sections[slot*3+1]=vec4(vec2(hits[1].xy),float(level),1);
                    sections[slot*3+2]=vec4(vec3(normal/normalLength),0);
                }
            }
        }
        """;

    /// <summary>Map each horizontal edge to the flat faces that share it across the terrain.</summary>
    const string PlateauCompute = """
        #version 430
        layout(local_size_x=128) in;
        layout(std430,binding=0) readonly buffer Positions { float xyz[]; };
        layout(std430,binding=1) readonly buffer Faces { uint indices[]; };
        layout(std430,binding=3) buffer Heads { uint heads[]; };
        struct Edge { vec3 a; uint next; vec3 b; uint mask; };
        layout(std430,binding=4) buffer Entries { Edge entries[]; };
        layout(std430,binding=7) buffer Masks { uint masks[]; };
        uniform int stage, faceCount, faceOffset;
        uniform int hashMask;
        uniform float tolerance;
        vec3 point(uint i) { return vec3(xyz[i*3],xyz[i*3+1],xyz[i*3+2]); }
        uint mixBits(uint h) { h^=h>>16; h*=0x7feb352du; h^=h>>15; h*=0x846ca68bu; return h^(h>>16); }
        uint pointHash(vec2 p) {
            // Canonicalise signed zero, which compares equal geometrically.
            uvec2 k=floatBitsToUint(vec2(p.x==0?0:p.x,p.y==0?0:p.y));
            return mixBits(k.x^mixBits(k.y));
        }
        uint bucket(vec3 a, vec3 b) { return (pointHash(a.xy)^pointHash(b.xy))&uint(hashMask); }
        bool samePoint(vec3 a, vec3 b) { return all(equal(a.xy,b.xy)) && abs(a.z-b.z)<=tolerance; }
        void markFlatEdge(vec3 a, vec3 b) {
            uint link=heads[bucket(a,b)];
            while(link!=0u) {
                Edge e=entries[link-1u];
                if((samePoint(a,e.a) && samePoint(b,e.b)) || (samePoint(a,e.b) && samePoint(b,e.a)))
                    atomicOr(masks[link-1u],e.mask);
                link=e.next;
            }
        }
        void main() {
            uint id=gl_GlobalInvocationID.x;
            if(id>=uint(faceCount)) return;
            uvec3 f=uvec3(indices[id*3u],indices[id*3u+1u],indices[id*3u+2u]);
            vec3 p[3]=vec3[3](point(f.x),point(f.y),point(f.z));
            float low=min(p[0].z,min(p[1].z,p[2].z)), high=max(p[0].z,max(p[1].z,p[2].z));
            if(stage==0) {
                uint entry=id+uint(faceOffset);
                masks[entry]=high-low<=tolerance?3u:0u;
                if(high-low<=tolerance) return;
                // A non-flat triangle has at most one horizontal edge.
                for(int edge=0;edge<3;++edge) {
                    vec3 a=p[edge],b=p[(edge+1)%3];
                    if(abs(a.z-b.z)>tolerance) continue;
                    uint mask=(abs(a.z-low)<=tolerance?1u:0u)|(abs(a.z-high)<=tolerance?2u:0u);
                    uint previous=atomicExchange(heads[bucket(a,b)],entry+1u);
                    entries[entry]=Edge(a,previous,b,mask);
                    break;
                }
                return;
            }
            if(high-low<=tolerance && length(cross(p[1]-p[0],p[2]-p[0]))>0)
                for(int edge=0;edge<3;++edge) markFlatEdge(p[edge],p[(edge+1)%3]);
        }
        """;

}
