/*
 * Draws modifier-stack result meshes in place of their input meshes, and feeds cutter-curve drags
 * back into the stacks. A background worker hands finished meshes to UpdateResult under _lock.
 * PostDrawObjects later drains the upload queue on the drawing thread, builds GPU buffers through
 * ModStackBuffers, and draws each mesh as a filled pass and then a wire pass. PreDrawObject hides
 * the input meshes and records selection and live drag transforms, so results follow the gumball
 * until the recomputed mesh arrives. Curve drags are queued there and re-sampled by PreDrawObjects
 * at most once per interval, which then asks the scene manager to re-run the affected stacks.
 */
using Eto.Forms;
using syrarix.Core.Geometry;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.Utils;
using OpenGL;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Timers;

namespace syrarix
{
  internal class ModStackConduit : DisplayConduit
  {
    // Track IDs of input meshes for hiding + selection tinting
    private bool _isDynamicallyDragging = false;

    /// <summary>
    /// GPU buffers per input mesh id. They are created and used only in PostDrawObjects, freed by
    /// RemoveResult and ClearResult, and never touched under _lock.
    /// </summary>
    private readonly Dictionary<Guid, ModStackBuffers> _buffersByMesh = [];
    /// <summary>
    /// Ids whose Rhino objects are hidden and replaced by a result mesh. UpdateResult fills this
    /// set, so an input mesh stays visible until its first result arrives.
    /// </summary>
    private readonly HashSet<Guid> _inputMeshIds = [];
    /// <summary>
    /// Ticks only while a drag is in progress, forcing view redraws so the drag preview keeps
    /// updating without mouse events.
    /// </summary>
    private readonly System.Timers.Timer _timer;
    /// <summary>
    /// 33 ms, about 30 per second. This one value sets both the timer period and the minimum gap
    /// between curve re-samplings.
    /// </summary>
    private const int ProcessIntervalMs = 33;
    // Track which input meshes are currently selected
    private readonly HashSet<Guid> _selectedMeshIds = [];

    // Live transforms for dynamic gumball drag — one per input mesh
    private readonly Dictionary<Guid, Transform> _dynamicMeshTransforms = [];

    // Pending results from background thread + which ones need GPU upload
    private readonly Dictionary<Guid, CoreMesh> _pendingMeshes = [];
    /// <summary>
    /// An entry is only overwritten by a non-null gradient, so a later result without a gradient
    /// keeps the previous coloring.
    /// </summary>
    private readonly Dictionary<Guid, GradientBinding?> _pendingGradients = [];
    /// <summary>
    /// Ids whose pending mesh has not yet been sent to the GPU. PostDrawObjects takes a snapshot of
    /// this set and clears it.
    /// </summary>
    private readonly HashSet<Guid> _meshesNeedingUpload = [];
    /// <summary>
    /// Taken around every access to the pending collections and around every write to
    /// _inputMeshIds, since the background worker writes them while the draw thread reads.
    /// </summary>
    private readonly object _lock = new();

    // Live transforms for dynamic cutter drag — one per cutter curve
    private readonly Dictionary<Guid, Transform> _dynamicCurveTransforms = [];

    // Input Mesh Transform Dictionary
    private readonly Dictionary<Guid, Transform> _holdingTransforms = [];

    // Runtime serial of each input mesh while it is dragged; a committed drag replaces the object
    private readonly Dictionary<Guid, uint> _dragSerials = [];

    // Cutter ids pending re-sampling on rhino update thread
    private readonly HashSet<Guid> _pendingCurveIds = [];

    // Frame debounce for heavy trim-stack re-sampling
    private DateTime _lastProcessTime = DateTime.MinValue;

    /// <summary>
    /// Only builds the redraw timer, which starts stopped; PostDrawObjects decides when it runs.
    /// </summary>
    internal ModStackConduit()
    {
      _timer = new System.Timers.Timer(ProcessIntervalMs);
      // Each tick redraws every view of the active document.
      _timer.Elapsed += delegate
      {
        // The timer ticks on a pool thread; the views are redrawn on the UI thread.
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
          foreach (var item in RhinoDoc.ActiveDoc?.Views)
            item.Redraw();
        }));
      };
    }

    // Called from BackgroundWorker
    public void UpdateResult(CoreMesh mesh, Guid inputId, GradientBinding? gradient = null)
    {
      // Replaces any earlier pending result for the same id, so if several results arrive between
      // frames only the newest mesh is uploaded.
      lock (_lock)
      {
        _inputMeshIds.Add(inputId);
        _pendingMeshes[inputId] = mesh;
        if (gradient != null) _pendingGradients[inputId] = gradient;
        _meshesNeedingUpload.Add(inputId);
      }
    }

    /// <summary>
    /// Re-queues the stored mesh so the next frame uploads it again and recomputes its colors from
    /// the stored gradient. Ids with no stored result are ignored.
    /// </summary>
    public void RequestRecolor(Guid inputId)
    {
      lock (_lock)
      {
        if (_pendingMeshes.ContainsKey(inputId))
          _meshesNeedingUpload.Add(inputId);
      }
    }

    /// <summary>
    /// Forgets one input mesh entirely: its Rhino object is no longer hidden, its buffers go to
    /// cleanup, and its drag and selection state is dropped.
    /// </summary>
    public void RemoveResult(Guid inputId)
    {
      lock (_lock)
      {
        _pendingMeshes.Remove(inputId);
        _pendingGradients.Remove(inputId);
        _meshesNeedingUpload.Remove(inputId);
        _inputMeshIds.Remove(inputId);
      }
      // CleanupMeshBuffers only queues the buffer ids; PreDrawObjects deletes queued resources on
      // a later frame.
      if (_buffersByMesh.TryGetValue(inputId, out var b))
      {
        b.CleanupMeshBuffers();
        _buffersByMesh.Remove(inputId);
      }
      _dynamicMeshTransforms.Remove(inputId);
      _holdingTransforms.Remove(inputId);
      _dragSerials.Remove(inputId);
      _selectedMeshIds.Remove(inputId);
    }

    /// <summary>
    /// Does what RemoveResult does, for every id at once.
    /// </summary>
    public void ClearResult()
    {
      lock (_lock)
      {
        _pendingMeshes.Clear();
        _pendingGradients.Clear();
        _meshesNeedingUpload.Clear();
        _inputMeshIds.Clear();
      }
      // Dispose all GPU buffers directly — safe at doc lifecycle boundaries
      foreach (var m in _buffersByMesh.Values)
        m.CleanupMeshBuffers();

      _buffersByMesh.Clear();
      _dynamicMeshTransforms.Clear();
      _holdingTransforms.Clear();
      _dragSerials.Clear();
      _selectedMeshIds.Clear();
    }

    /// <summary>
    /// Runs once per frame before any object is drawn. It loads the GL entry points if needed,
    /// frees queued buffers, and resets the drag flag, which PreDrawObject sets again if this frame
    /// sees a drag.
    /// </summary>
    protected override void PreDrawObjects(DrawEventArgs e)
    {
      if (!GLWrapper.Initialized)
        GLWrapper.Initialize();
      GLResourceManager.DeletePendingResources();
      _isDynamicallyDragging = false;
      // Curve edits recorded during earlier frames are applied here, before objects are drawn.
      ScheduleCurveResampling();
    }
    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
      // Exclude when drawing from grips
      if ((e as DrawEventArgs).Display.DrawingGrips)
        return;
      // Every drawn object passes through here. Input meshes are handled first; any other object
      // matters only if the scene manager tracks it as a modifier curve.
      var id = (e.RhinoObject as ModelComponent).Id;
      bool isDynamic = e.RhinoObject.HasDynamicTransform;

      if (_inputMeshIds.Contains(id))
      {
        // The Rhino object is hidden, and the result buffers drawn in PostDrawObjects stand in for
        // it.
        e.DrawObject = false;
        // A value greater than zero means the object is selected in some way. The set drives the
        // wire color in PostDrawObjects.
        if (e.RhinoObject.IsSelected(false) > 0)
          _selectedMeshIds.Add(id);
        else
          _selectedMeshIds.Remove(id);  // just in case

        if (isDynamic)
        {
          _isDynamicallyDragging = true;

          // Get the current live transform and store it
          e.RhinoObject.GetDynamicTransform(out var xform);
          _dynamicMeshTransforms[id] = xform;
          // On release this serial is compared with the current one, which tells a committed drag
          // (the object was replaced) from a cancelled one.
          _dragSerials[id] = e.RhinoObject.RuntimeSerialNumber;
        }
        else
        {
          // On release, the last transform is held until the recomputed result is uploaded, so the
          // mesh does not jump back to its pre-drag position in between. A cancelled drag leaves
          // the same object in place and brings no recomputed result, so nothing is held then.
          if (_dynamicMeshTransforms.TryGetValue(id, out var lastXform))
          {
            // Store in the holding dictionary first
            if (_dragSerials.Remove(id, out var dragSerial) && dragSerial != e.RhinoObject.RuntimeSerialNumber)
              _holdingTransforms[id] = lastXform;

            // Then remove from the live/dynamic dictionary
            _dynamicMeshTransforms.Remove(id);
          }
        }
        return;
      }

      var manager = SyrarixData.SceneElementManager;
      if (manager == null) return;
      var mod = manager.GetTrackedModifier(id);
      if (mod == null) return;

      if (isDynamic)
      {
        _isDynamicallyDragging = true;
        e.RhinoObject.GetDynamicTransform(out var xform);
        _dynamicCurveTransforms[id] = xform;
        // Queued for ScheduleCurveResampling, which samples the curve with this transform on a
        // later frame.
        _pendingCurveIds.Add(id);
      }
      else
      {
        // Drag just released — clean up live entry
        if (_dynamicCurveTransforms.ContainsKey(id))
        {
          _dynamicCurveTransforms.Remove(id);
          _pendingCurveIds.Remove(id); // flush immediately on release
        }
      }
    }

    /// <summary>
    /// Re-samples every queued cutter curve and re-runs the stacks that use them, throttled to once
    /// per ProcessIntervalMs. With calls at 0, 20 and 40 ms, the call at 20 ms returns early.
    /// </summary>
    private void ScheduleCurveResampling()
    {
      if (_pendingCurveIds.Count == 0) return;

      var now = DateTime.UtcNow;
      if ((now - _lastProcessTime).TotalMilliseconds < ProcessIntervalMs) return;
      _lastProcessTime = now;

      var manager = SyrarixData.SceneElementManager;
      if (manager == null) return;

      List<Guid>? processedGuids = null;

      // Ids are not removed from _pendingCurveIds here. A dragged curve is re-sampled on every
      // throttled frame until PreDrawObject sees its drag end.
      foreach (var guid in _pendingCurveIds)
      {
        var mod = manager.GetTrackedModifier(guid);
        if (mod == null) continue;

        _dynamicCurveTransforms.TryGetValue(guid, out Transform xform);

        bool didUpdate = false;
        // Hole cutters and slope cutters use different samplers; other modifier types are skipped.
        if (mod is CutHoleModifier chm)
        {
          var pts = CurveHelper.SampleClosedCurveXY(guid, xform);
          if (pts != null) { chm.SetPolyline(pts, guid); didUpdate = true; }
        }
        else if (mod is SlopeCutModifier smm)
        {
          var pts = CurveHelper.SampleClosedCurveXYZ(guid, xform);
          if (pts != null) { smm.SetPolyline(pts, guid); didUpdate = true; }
        }

        if (didUpdate)
        {
          // The list is created only once something has changed, so a pass where no sample
          // succeeds triggers no re-execution.
          processedGuids ??= new List<Guid>();
          processedGuids.Add(guid);
        }
      }
      // All changed curves go into a single ReExecuteStacksForCurves call.
      if (processedGuids != null)
        manager.ReExecuteStacksForCurves(processedGuids);
    }

    /// <summary>
    /// Runs after Rhino has drawn its objects. It uploads any newly arrived results, then draws
    /// every result mesh.
    /// </summary>
    protected override void PostDrawObjects(DrawEventArgs e)
    {
      if (_isDynamicallyDragging)
      {
        // The timer runs only while this frame saw a drag, so idle views are not redrawn
        // continuously.
        if (!_timer.Enabled) _timer.Start();
      }
      else
      {
        if (_timer.Enabled) _timer.Stop();
      }

      HashSet<Guid>? pending;
      lock (_lock)
      {
        if (_meshesNeedingUpload.Count == 0)
          pending = null;
        else
        {
          // The id set is copied and cleared under the lock so the worker can keep queuing while
          // uploads run. An id queued meanwhile waits for the next frame.
          pending = new HashSet<Guid>(_meshesNeedingUpload);
          _meshesNeedingUpload.Clear();
        }
      }
      if (pending != null)
      {
        foreach (var id in pending)
        {
          CoreMesh? mesh;
          GradientBinding? grad;
          lock (_lock)
          {
            // Meshes stay in _pendingMeshes after upload, which is what lets RequestRecolor upload
            // them again. An id removed since it was queued is skipped.
            if (!_pendingMeshes.TryGetValue(id, out mesh)) continue;
            _pendingGradients.TryGetValue(id, out grad);
          }
          if (mesh != null)
          {
            // Create or reuse buffers for this mesh
            if (!_buffersByMesh.TryGetValue(id, out var data))
            {
              data = new ModStackBuffers();
              _buffersByMesh[id] = data;
            }
            // UploadCoreMesh frees the old buffers first, so reusing an entry only keeps the
            // ModStackBuffers object itself.
            data.UploadCoreMesh(mesh, grad);
            _holdingTransforms.Remove(id);
          }
        }
      }

      if (_buffersByMesh.Count == 0) return;

      var displayPipeline = e.Display;

      foreach (var kvp in _buffersByMesh)
      {
        Guid id = kvp.Key;
        var data = kvp.Value;
        if (data.VaoId == 0) continue;

        // A live drag transform takes priority over a held one; with neither, the mesh draws where
        // it was computed.
        if (
            !_dynamicMeshTransforms.TryGetValue(id, out var moveXform) &&
            !_holdingTransforms.TryGetValue(id, out moveXform)
          )
          moveXform = Transform.Identity;

        displayPipeline.PushModelTransform(moveXform);
        displayPipeline.PushDepthTesting(true);
        displayPipeline.PushDepthWriting(true);
        // Both faces are drawn, so triangles facing away from the camera stay visible.
        displayPipeline.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);

        float[] p;
        // The pipeline's camera matrices are loaded into the legacy projection and modelview
        // stacks that the client-state arrays are drawn through.
        p = displayPipeline.GetOpenGLCameraToClip();
        OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_PROJECTION);
        OpenGL.GLWrapper.glLoadMatrixf(p);
        p = displayPipeline.GetOpenGLWorldToCamera(true);

        OpenGL.GLWrapper.glMatrixMode(OpenGL.GLWrapper.GL_MODELVIEW);
        OpenGL.GLWrapper.glLoadMatrixf(p);

        bool hasColors = data.VboColors != 0;
        OpenGL.GLWrapper.glEnable(GLWrapper.GL_POLYGON_OFFSET_FILL);
        // Pushes filled triangles slightly back in depth, so the wire pass drawn over the same
        // triangles is not hidden by them.
        OpenGL.GLWrapper.glPolygonOffset(1f, 1f);
        if (!hasColors)
          OpenGL.GLWrapper.glColor4f(0.85f, 0.85f, 0.85f, 1f);

        OpenGL.GLWrapper.glBindVertexArray(data.VaoId);
        OpenGL.GLWrapper.glDrawElements(
            OpenGL.GLWrapper.GL_TRIANGLES,
            data.IndexCount,
            OpenGL.GLWrapper.GL_UNSIGNED_INT,
            IntPtr.Zero
        );
        OpenGL.GLWrapper.glDisable(GLWrapper.GL_POLYGON_OFFSET_FILL);

        // The color array is turned off so the single glColor4f below colors the whole wireframe.
        // Because the VAO is still bound, this changes its stored state, so the array is
        // re-enabled before unbinding.
        if (hasColors) OpenGL.GLWrapper.glDisableClientState(GLWrapper.GL_COLOR_ARRAY);

        OpenGL.GLWrapper.glPolygonMode(OpenGL.GLWrapper.GL_FRONT_AND_BACK, OpenGL.GLWrapper.GL_LINE);
        // Wires of selected inputs use Rhino's selection color; all others are dark grey.
        if (_selectedMeshIds.Contains(id))
        {
          var sc = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;
          OpenGL.GLWrapper.glColor4f(sc.R / 255f, sc.G / 255f, sc.B / 255f, 1f);
        }
        else
        {
          OpenGL.GLWrapper.glColor4f(0.15f, 0.15f, 0.15f, 1f);
        }

        OpenGL.GLWrapper.glDrawElements(
            OpenGL.GLWrapper.GL_TRIANGLES,
            data.IndexCount,
            OpenGL.GLWrapper.GL_UNSIGNED_INT,
            IntPtr.Zero
        );
        // Polygon mode and color are reset so Rhino's later drawing is not left in line mode or
        // tinted.
        OpenGL.GLWrapper.glPolygonMode(OpenGL.GLWrapper.GL_FRONT_AND_BACK, OpenGL.GLWrapper.GL_FILL);
        OpenGL.GLWrapper.glColor4f(1f, 1f, 1f, 1f);
        if (hasColors) OpenGL.GLWrapper.glEnableClientState(GLWrapper.GL_COLOR_ARRAY);

        OpenGL.GLWrapper.glBindVertexArray(0);

        // The pops mirror the pushes above, in reverse order.
        displayPipeline.PopCullFaceMode();
        displayPipeline.PopDepthWriting();
        displayPipeline.PopDepthTesting();
        displayPipeline.PopModelTransform();
      }
    }
  }


  /// <summary>
  /// Holds the GPU buffers for one result mesh: positions, normals, optional per-vertex colors and
  /// triangle indices, tied together in a vertex array.
  /// </summary>
  internal class ModStackBuffers : GLBuffersBase
  {
    public uint VboNormals = 0;
    /// <summary>
    /// Zero means there is no color buffer; both ConfigureVAO and the draw code test for this.
    /// </summary>
    public uint VboColors = 0;

    /// <summary>
    /// Size of the gradient lookup table, so color indexes run from 0 to 255.
    /// </summary>
    private const int GradientResolution = 256;

    /// <summary>
    /// Replaces all buffers with the given mesh. An empty mesh leaves no new buffers after the
    /// cleanup.
    /// </summary>
    public void UploadCoreMesh(CoreMesh mesh, GradientBinding? gradient = null)
    {
      CleanupMeshBuffers();
      int vertCount = mesh.VertexCount;
      int triCount = mesh.TriangleCount;

      if (vertCount == 0 || triCount == 0) return;

      OpenGL.GLWrapper.glGenBuffers(1, out var buffers);
      VboVertices = buffers[0];
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboVertices);
      // Three floats per vertex, read from the mesh's native pointer; for example, 100 vertices
      // make 1200 bytes.
      OpenGL.GLWrapper.glBufferData(OpenGL.GLWrapper.GL_ARRAY_BUFFER, vertCount * 3 * sizeof(float), mesh.VertexPointer, OpenGL.GLWrapper.GL_DYNAMIC_DRAW);

      OpenGL.GLWrapper.glGenBuffers(1, out buffers);
      VboNormals = buffers[0];
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboNormals);
      OpenGL.GLWrapper.glBufferData(OpenGL.GLWrapper.GL_ARRAY_BUFFER, vertCount * 3 * sizeof(float), mesh.NormalPointer, OpenGL.GLWrapper.GL_DYNAMIC_DRAW);

      // Colors are built only for a gradient with at least one stop. Otherwise VboColors stays
      // zero after the cleanup and the mesh draws grey.
      if (gradient != null && gradient.Stops.Count > 0)
        UploadElevationColors(mesh, gradient, vertCount);

      // Three indices per triangle: 50 triangles give 150 indices, or 600 bytes.
      IndexCount = triCount * 3;
      OpenGL.GLWrapper.glGenBuffers(1, out buffers);
      Ibo = buffers[0];
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);
      OpenGL.GLWrapper.glBufferData(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, IndexCount * sizeof(uint), mesh.TriangleIndexPointer, OpenGL.GLWrapper.GL_DYNAMIC_DRAW);

      // Must run last, because it reads every buffer id set above.
      ConfigureVAO();
    }

    // Computes per-vertex RGBA colors from world-Z position using the gradient.
    // Must be called on the RHINO rendering thread (GL context active).
    private unsafe void UploadElevationColors(CoreMesh mesh, GradientBinding gradient, int vertCount)
    {
      // Find Z min/max
      float* verts = (float*)mesh.VertexPointer.ToPointer();
      // Makes two passes over the vertex Z values: the first finds their range, the second maps
      // each height into the lookup table.
      float zMin = float.MaxValue, zMax = float.MinValue;
      for (int i = 0; i < vertCount; i++)
      {
        float z = verts[i * 3 + 2];
        if (z < zMin) zMin = z;
        if (z > zMax) zMax = z;
      }

      var lut = gradient.ToArray(GradientResolution);
      float range = zMax - zMin;

      // Build RGBA byte array (4 bytes per vertex)
      var colorData = new byte[vertCount * 4];
      for (int i = 0; i < vertCount; i++)
      {
        float z = verts[i * 3 + 2];
        // Example: with zMin 0, zMax 10 and z 5, the value is 0.5, and 127.5 truncates to index
        // 127. A mesh flatter than 1e-6 maps every vertex to index 0, the first table color.
        float normalized = range > 1e-6f ? (z - zMin) / range : 0f;
        int lutIdx = Math.Clamp((int)(normalized * 255f), 0, 255);

        Color c = lut[lutIdx];
        colorData[i * 4 + 0] = c.R;
        colorData[i * 4 + 1] = c.G;
        colorData[i * 4 + 2] = c.B;
        // Alpha is always opaque.
        colorData[i * 4 + 3] = 255;
      }

      OpenGL.GLWrapper.glGenBuffers(1, out var buffers);
      VboColors = buffers[0];
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboColors);
      // The array is pinned so the runtime cannot move it while GL copies the bytes, 4 per vertex.
      fixed (byte* ptr = colorData)
        OpenGL.GLWrapper.glBufferData(OpenGL.GLWrapper.GL_ARRAY_BUFFER, vertCount * 4, (IntPtr)ptr, OpenGL.GLWrapper.GL_DYNAMIC_DRAW);
    }

    /// <summary>
    /// Records the vertex, normal and optional color array bindings, plus the index buffer binding,
    /// in a new vertex array.
    /// </summary>
    protected override void ConfigureVAO()
    {
      OpenGL.GLWrapper.glGenVertexArrays(1, out var arrays);
      VaoId = arrays[0];
      OpenGL.GLWrapper.glBindVertexArray(VaoId);

      OpenGL.GLWrapper.glEnableClientState(GLWrapper.GL_VERTEX_ARRAY);
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboVertices);
      OpenGL.GLWrapper.glVertexPointer(3, OpenGL.GLWrapper.GL_FLOAT, 0, IntPtr.Zero);

      // IMPORTANT: Normals must be enabled and pointed to the VBO for glDrawElements to work
      OpenGL.GLWrapper.glEnableClientState(GLWrapper.GL_NORMAL_ARRAY);
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboNormals);
      OpenGL.GLWrapper.glNormalPointer(OpenGL.GLWrapper.GL_FLOAT, 0, IntPtr.Zero);

      if (VboColors != 0)
      {
        OpenGL.GLWrapper.glEnableClientState(GLWrapper.GL_COLOR_ARRAY);
        OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, VboColors);
        OpenGL.GLWrapper.glColorPointer(4, OpenGL.GLWrapper.GL_UNSIGNED_BYTE, 0, IntPtr.Zero);
      }

      // The element buffer is bound while the VAO is bound so the VAO keeps it. The unbinds after
      // the VAO is unbound leave its stored state untouched.
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, Ibo);
      OpenGL.GLWrapper.glBindVertexArray(0);
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ARRAY_BUFFER, 0);
      OpenGL.GLWrapper.glBindBuffer(OpenGL.GLWrapper.GL_ELEMENT_ARRAY_BUFFER, 0);
    }

    /// <summary>
    /// Queues buffer ids for deletion instead of deleting them, and zeroes the fields so later
    /// uploads and draws see no buffer.
    /// </summary>
    public override void CleanupMeshBuffers()
    {
      base.CleanupMeshBuffers();
      if (VboNormals != 0)
      {
        GLResourceManager.BuffersToDelete.Enqueue(VboNormals);
        VboNormals = 0;
      }
      if (VboColors != 0)
      {
        GLResourceManager.BuffersToDelete.Enqueue(VboColors);
        VboColors = 0;
      }
    }
  }
}
