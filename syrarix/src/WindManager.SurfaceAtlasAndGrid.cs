/*
 * Turns context and analysis meshes into inputs for the wind solver and the display conduit.
 * Context meshes are copied into simulation space and voxelized. Analysis meshes are rasterized
 * into per-surface grids, packed as tiles into one shared atlas, and each valid raster cell is
 * mapped to a probe slot whose position, area and mask go to the solver and the conduit. Display
 * meshes are copies of the source meshes whose UVs are remapped onto their own atlas tile.
 * Per-kind visibility and clip rules then decide which surfaces the conduit draws and clips. The
 * atlas layout from CreateGrid (_gridWidth, _gridHeight, AtlasX, AtlasY) must be set before any UV
 * transform or probe index is computed.
 */
#nullable enable

using syrarix.Core.Geometry;
using syrarix.Data.Interfaces;
using syrarix.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI.Gumball;
using SkiaSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Color = System.Drawing.Color;
using CoreMesh = syrarix.Core.Geometry.CoreMesh;
using CoreBoundingBox = syrarix.Core.Geometry.BoundingBox;
using Mesh = Rhino.Geometry.Mesh;
using Point = Rhino.Geometry.Point;
using Point2d = Rhino.Geometry.Point2d;
using Point3d = Rhino.Geometry.Point3d;
using Transform = Rhino.Geometry.Transform;
namespace syrarix
{
    internal partial class WindManager : AnalysisManager, IWindManager
    {
        /// <summary>
        /// Voxelizes every context mesh that is not also an analysis mesh, after moving a copy of
        /// it into simulation space. On success it records the ids it sent, which
        /// AnyAnalysisMeshWasPreviouslyVoxelized later checks.
        /// </summary>
        private void VoxelizeContextMeshesLocked(Transform localToSimulation)
        {
            AnalysisMesh[] analysisMeshesCache = AnalysisMeshesCache;
            BaseMesh[] contextMeshesCache = BaseMeshesCache;
            // Analysis mesh ids are gathered first so a mesh that is being sampled is never also
            // voxelized as context.
            HashSet<Guid> analysisMeshIds = new();
            if (analysisMeshesCache != null)
            {
                for (int i = 0; i < analysisMeshesCache.Length; i++)
                    analysisMeshIds.Add(analysisMeshesCache[i].Id);
            }

            // The transform is flattened to 16 doubles in row-major order, the form
            // CoreMesh.Transform takes here.
            var meshToSimulation = localToSimulation.ToDoubleArray(true);
            var solverMeshes = new List<CoreMesh>(contextMeshesCache.Length);
            var voxelizedIds = new HashSet<Guid>();
            try
            {
                for (int i = 0; i < contextMeshesCache.Length; i++)
                {
                    var contextMesh = contextMeshesCache[i];
                    if (contextMesh?.CoreMesh == null || analysisMeshIds.Contains(contextMesh.Id))
                        continue;
                    // RhinoMesh must be authoritative for boundary condition updates. No-op unless
                    // the context geometry was edited after the native CoreMesh was created.
                    if (contextMesh.VoxelizationGeometryDirty)
                    {
                        // The flag is cleared only after Refresh; if the refresh leaves no
                        // CoreMesh, the mesh is skipped rather than voxelized with stale geometry.
                        contextMesh.Refresh();
                        contextMesh.VoxelizationGeometryDirty = false;
                        if (contextMesh.CoreMesh == null)
                            continue;
                    }
                    // A duplicate is transformed so the cached CoreMesh stays in local coordinates
                    // for later calls.
                    CoreMesh coreMesh = contextMesh.CoreMesh.Duplicate();
                    // The duplicate joins the list before it is transformed, so the finally block
                    // disposes it even if Transform throws.
                    solverMeshes.Add(coreMesh);
                    coreMesh.Transform(meshToSimulation);
                    voxelizedIds.Add(contextMesh.Id);
                }

                _solver!.VoxelizeMeshes(solverMeshes.ToArray(), type: 1);
                // The recorded id set is replaced only after VoxelizeMeshes returns. If it throws,
                // the previous set stays.
                _voxelizedContextIds = voxelizedIds;
            }
            finally
            {
                // Every duplicate is disposed whether or not voxelization succeeded.
                foreach (var coreMesh in solverMeshes)
                    coreMesh.Dispose();
            }
        }
        /// <summary>
        /// Reports whether the last voxelized context set contains any current analysis mesh,
        /// matched either by its own id or by the SourceObjectId of its runtime state. Returns
        /// false when nothing has been voxelized yet or there are no analysis meshes.
        /// </summary>
        private bool AnyAnalysisMeshWasPreviouslyVoxelized()
        {
            var voxelizedIds = _voxelizedContextIds;
            AnalysisMesh[] analysisMeshes = AnalysisMeshesCache;
            if (voxelizedIds.Count == 0 || analysisMeshes == null)
                return false;

            for (int i = 0; i < analysisMeshes.Length; i++)
            {
                Guid analysisMeshId = analysisMeshes[i].Id;
                if (voxelizedIds.Contains(analysisMeshId))
                    return true;
                // Runtime analysis meshes have their own ids, so the object they were built from
                // is checked as well.
                if (_runtimeAnalysisMeshes.TryGetValue(analysisMeshId, out RuntimeAnalysisMeshState? state) &&
                    state != null &&
                    state.SourceObjectId != Guid.Empty &&
                    voxelizedIds.Contains(state.SourceObjectId))
                    return true;
            }
            return false;
        }
        private void RevoxelizeContextMeshesLocked()
        {
            if (_solver is null)
                return;
            // RhinoCommon applies the right-hand factor first, so points go scene to world and
            // then world to simulation.
            Transform localToSimulation = _currentSimulationTransform
                * GetSceneToWorldTransform();
            VoxelizeContextMeshesLocked(localToSimulation);
            // Voxel geometry changed, so cached averages are reset after the new voxelization.
            ResetAverageCachesForRuntimeParameterChangeLocked();
        }
        /// <summary>
        /// Packs surface grids into rows of an atlas, left to right, with a one-cell gutter between
        /// tiles and between rows, and writes AtlasX/AtlasY into each surface. Example with
        /// surfaces 4x3, 4x3 and 2x5: padded area 20+20+18=58, target width 8. Tiles land at (0,0),
        /// (0,4) after wrapping, and (5,4), giving an atlas of 7x9.
        /// </summary>
        private static void PackSurfaceAtlas(
            IList<WindAnalysisSurfaceState> surfaces,
            out int atlasWidth,
            out int atlasHeight)
        {
            atlasWidth = 0;
            atlasHeight = 0;
            if (surfaces == null || surfaces.Count == 0)
                return;

            int maxWidth = 0;
            long totalCellArea = 0;
            for (int i = 0; i < surfaces.Count; i++)
            {
                maxWidth = Math.Max(maxWidth, surfaces[i].GridWidth);
                // Each tile is counted with its gutter column and row, so the square-root target
                // leaves room for the padding.
                totalCellArea += (long)(surfaces[i].GridWidth + 1) * (surfaces[i].GridHeight + 1);
            }

            // The target is never narrower than the widest tile, so any single tile fits on a row.
            int targetAtlasWidth = Math.Max(maxWidth, (int)Math.Ceiling(Math.Sqrt((double)totalCellArea)));
            int x = 0;
            int y = 0;
            int rowHeight = 0;
            int packedWidth = 0;
            for (int i = 0; i < surfaces.Count; i++)
            {
                WindAnalysisSurfaceState surface = surfaces[i];
                // The x > 0 test makes an oversized tile start its own row rather than wrap
                // forever.
                if (x > 0 && x + surface.GridWidth > targetAtlasWidth)
                {
                    x = 0;
                    y += rowHeight + 1;
                    rowHeight = 0;
                }

                surface.AtlasX = x;
                surface.AtlasY = y;
                x += surface.GridWidth + 1;
                rowHeight = Math.Max(rowHeight, surface.GridHeight);
                // x - 1 drops the trailing gutter so it does not widen the atlas.
                packedWidth = Math.Max(packedWidth, x - 1);
            }

            // Both dimensions are at least 1, even when every tile has zero size.
            atlasWidth = Math.Max(1, packedWidth);
            atlasHeight = Math.Max(1, y + rowHeight);
        }

        /// <summary>
        /// Builds the UV transform that places a display mesh's texture coordinates on the cell
        /// centres of its atlas tile, with V flipped so the first raster row sits at the top of the
        /// tile. It tries three routes: invert the source mesh's UV transform, match the current UV
        /// box to the recorded source UV box, or stretch 0..1 UVs across the tile's cells.
        /// </summary>
        private Transform CreateAtlasUvTransform(WindAnalysisSurfaceState surface, Mesh mesh)
        {
            // With no atlas yet there is no tile to map into, so UVs are left unchanged.
            if (_gridWidth <= 0 || _gridHeight <= 0)
                return Transform.Identity;

            // Preferred route. Undoing the source mesh's UVXform recovers raw UVs, and
            // CreateRawUvToAtlasTransform maps those to cells. The step checks keep the divisions
            // there from reaching zero.
            if (surface.UStep > 0.0f &&
                surface.VStep > 0.0f &&
                surface.SourceMesh?.UVXform.TryGetInverse(out Transform sourceMeshUvInverse) == true)
            {
                return CreateRawUvToAtlasTransform(surface) * sourceMeshUvInverse;
            }

            // Used when the source UV transform can't be inverted but the mesh's current UVs can
            // be related to the source UV box by a per-axis scale and offset.
            if (surface.UStep > 0.0f &&
                surface.VStep > 0.0f &&
                surface.SourceUvBoundingBox.IsValid &&
                TryGetTextureCoordinateBoundingBox(mesh, out BoundingBox currentUv))
            {
                double currentWidth = Math.Abs(currentUv.Max.X - currentUv.Min.X);
                double currentHeight = Math.Abs(currentUv.Max.Y - currentUv.Min.Y);
                double sourceWidth = Math.Abs(surface.SourceUvBoundingBox.Max.X - surface.SourceUvBoundingBox.Min.X);
                double sourceHeight = Math.Abs(surface.SourceUvBoundingBox.Max.Y - surface.SourceUvBoundingBox.Min.Y);
                const double minUvAxisLength = RhinoMath.ZeroTolerance;
                // Every axis must have a nonzero extent, because the widths are divisors below.
                if (currentWidth > minUvAxisLength &&
                    currentHeight > minUvAxisLength &&
                    sourceWidth > minUvAxisLength &&
                    sourceHeight > minUvAxisLength)
                {
                    double scaleU = sourceWidth / currentWidth;
                    double scaleV = sourceHeight / currentHeight;
                    // Together with the scale this gives sourceU = currentU * scaleU + translateU,
                    // so the current UV box lands exactly on the source UV box.
                    double translateU = surface.SourceUvBoundingBox.Min.X - currentUv.Min.X * scaleU;
                    double translateV = surface.SourceUvBoundingBox.Min.Y - currentUv.Min.Y * scaleV;
                    // These fold the box match into the raw-UV-to-atlas mapping of
                    // CreateRawUvToAtlasTransform, so both routes give the same atlas position for
                    // the same source UV.
                    double rawScaleU = scaleU / (surface.UStep * _gridWidth);
                    double rawScaleV = -scaleV / (surface.VStep * _gridHeight);
                    double atlasU = (surface.AtlasX + 0.5 + (translateU - surface.RasterUOffset) / surface.UStep) / _gridWidth;
                    double atlasV = (AtlasTileVOrigin(surface) + surface.GridHeight - 0.5 - (translateV - surface.RasterVOffset) / surface.VStep) / _gridHeight;
                    Transform sourceUvToAtlas = Transform.Scale(Plane.WorldXY, rawScaleU, rawScaleV, 1.0);
                    return Transform.Translation(atlasU, atlasV, 0.0) * sourceUvToAtlas;
                }
            }

            // Fallback. For GridWidth 4, AtlasX 0 and atlas width 7, u=0 maps to 0.5/7 (centre of
            // column 0) and u=1 to 3.5/7 (centre of column 3). A one-cell tile gets zero scale and
            // maps every UV to that one cell centre.
            double meshWidth = Math.Max(1, surface.GridWidth);
            double meshHeight = Math.Max(1, surface.GridHeight);
            double atlasScaleU = Math.Max(0.0, meshWidth - 1.0) / _gridWidth;
            // V is negated, so v=0 lands on the top row of the tile and v=1 on its bottom row.
            double atlasScaleV = -Math.Max(0.0, meshHeight - 1.0) / _gridHeight;
            double atlasTranslationU = (surface.AtlasX + 0.5) / _gridWidth;
            double atlasTranslationV = (AtlasTileVOrigin(surface) + meshHeight - 0.5) / _gridHeight;

            Transform atlasScale = Transform.Scale(Plane.WorldXY, atlasScaleU, atlasScaleV, 1.0);
            return Transform.Translation(atlasTranslationU, atlasTranslationV, 0.0) * atlasScale;
        }

        /// <summary>
        /// Maps raw UVs to atlas UVs. A raw U of RasterUOffset + k * UStep lands on the centre of
        /// tile column k. A raw V of RasterVOffset + k * VStep lands on row k counted down from the
        /// top of the tile. This matches the row flip in TryMapRasterIndexToProbeIndex.
        /// </summary>
        private Transform CreateRawUvToAtlasTransform(WindAnalysisSurfaceState surface)
        {
            double rawScaleU = 1.0 / (surface.UStep * _gridWidth);
            double rawScaleV = -1.0 / (surface.VStep * _gridHeight);
            double rawTranslateU = (surface.AtlasX + 0.5 - surface.RasterUOffset / surface.UStep) / _gridWidth;
            double rawTranslateV = (AtlasTileVOrigin(surface) + surface.GridHeight - 0.5 + surface.RasterVOffset / surface.VStep) / _gridHeight;
            Transform rawUvToAtlas = Transform.Scale(Plane.WorldXY, rawScaleU, rawScaleV, 1.0);
            return Transform.Translation(rawTranslateU, rawTranslateV, 0.0) * rawUvToAtlas;
        }

        /// <summary>
        /// Computes the 2D box of a mesh's texture coordinates, ignoring any coordinate that is not
        /// a valid double. Z is always 0.
        /// </summary>
        private static bool TryGetTextureCoordinateBoundingBox(Mesh? mesh, out BoundingBox uvBox)
        {
            uvBox = BoundingBox.Empty;
            if (mesh == null || mesh.TextureCoordinates.Count <= 0)
                return false;

            double min_x = double.PositiveInfinity;
            double min_y = double.PositiveInfinity;
            double max_x = double.NegativeInfinity;
            double max_y = double.NegativeInfinity;
            for (int i = 0; i < mesh.TextureCoordinates.Count; i++)
            {
                Point2f uv = mesh.TextureCoordinates[i];
                if (RhinoMath.IsValidDouble(uv.X) && RhinoMath.IsValidDouble(uv.Y))
                {
                    min_x = Math.Min(min_x, uv.X);
                    min_y = Math.Min(min_y, uv.Y);
                    max_x = Math.Max(max_x, uv.X);
                    max_y = Math.Max(max_y, uv.Y);
                }
            }

            // Fails when no coordinate was valid, since the bounds would still be infinite, or
            // when either axis has no extent. CreateAtlasUvTransform divides by both extents.
            if (!RhinoMath.IsValidDouble(min_x) ||
                !RhinoMath.IsValidDouble(min_y) ||
                !RhinoMath.IsValidDouble(max_x) ||
                !RhinoMath.IsValidDouble(max_y) ||
                max_x <= min_x ||
                max_y <= min_y)
            {
                return false;
            }

            uvBox = new BoundingBox(min_x, min_y, 0.0, max_x, max_y, 0.0);
            return uvBox.IsValid;
        }

        /// <summary>
        /// Copies the override mesh, or else the source mesh's RhinoMesh, so the source geometry is
        /// not changed. It then gives the copy atlas UVs and refreshes the surface's bounds.
        /// Returns null when neither mesh exists.
        /// </summary>
        private Mesh? CreateDisplayMeshForSurface(WindAnalysisSurfaceState surface, Mesh? sourceMeshOverride = null)
        {
            Mesh? mesh = sourceMeshOverride?.DuplicateMesh() ?? surface.SourceMesh?.RhinoMesh?.DuplicateMesh();
            if (mesh == null)
                return null;

            // Planar UVs must exist before the atlas transform, because the transform only moves
            // texture coordinates that are already there.
            EnsureDisplayMeshLocalUvs(mesh, surface);
            mesh.TransformUVs(CreateAtlasUvTransform(surface, mesh));
            // The base box is taken before DisplayTransform is applied, and
            // UpdateSurfaceDisplayBounds derives the world box from it.
            surface.BaseWorldBoundingBox = mesh.GetBoundingBox(false);
            UpdateSurfaceDisplayBounds(surface);
            return mesh;
        }

        /// <summary>
        /// Converts AtlasY, counted down from the top in rows, into the V of the tile's lower edge,
        /// counted up from the bottom. Example: atlas height 9, tile height 3 at AtlasY 0 gives 6,
        /// so the tile spans V rows 6 to 9.
        /// </summary>
        private double AtlasTileVOrigin(WindAnalysisSurfaceState surface)
        {
            return _gridHeight - surface.GridHeight - surface.AtlasY;
        }

        /// <summary>
        /// Gives a mesh planar 0..1 UVs when its texture coordinates don't match its vertex count
        /// one to one. Meshes that already have one UV per vertex, or have no usable planar axes,
        /// are left as they are.
        /// </summary>
        private static void EnsureDisplayMeshLocalUvs(Mesh mesh, WindAnalysisSurfaceState surface)
        {
            if (mesh == null || surface == null || mesh.Vertices.Count == 0)
                return;

            if (mesh.TextureCoordinates.Count == mesh.Vertices.Count)
                return;

            if (!TryGetPlanarDisplayMeshAxes(mesh, out Point3d origin, out Vector3d uAxis, out Vector3d vAxis, out double uLength, out double vLength))
                return;

            mesh.TextureCoordinates.Clear();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Vector3d delta = (Point3d)mesh.Vertices[i] - origin;
                // The position along each axis is divided by the mesh's extent on that axis. A
                // vertex 2.5 along a 10-long U axis gets u = 0.25. Clamping keeps rounding from
                // leaving the 0..1 range.
                double u = Math.Clamp((delta * uAxis) / uLength, 0.0, 1.0);
                double v = Math.Clamp((delta * vAxis) / vLength, 0.0, 1.0);
                mesh.TextureCoordinates.Add((float)u, (float)v);
            }
        }

        /// <summary>
        /// Derives projection axes from the first face's A→B and A→D edges. It then moves the
        /// origin to the minimum corner of all vertices projected onto those axes, so projections
        /// start at 0. Fails on empty meshes, zero-length edges or zero extent.
        /// </summary>
        private static bool TryGetPlanarDisplayMeshAxes(
            Mesh mesh,
            out Point3d origin,
            out Vector3d uAxis,
            out Vector3d vAxis,
            out double uLength,
            out double vLength)
        {
            origin = Point3d.Unset;
            uAxis = Vector3d.Unset;
            vAxis = Vector3d.Unset;
            uLength = 0.0;
            vLength = 0.0;

            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
                return false;

            MeshFace firstFace = mesh.Faces[0];
            origin = mesh.Vertices[firstFace.A];
            Vector3d rawU = (Point3d)mesh.Vertices[firstFace.B] - origin;
            // RhinoCommon stores triangles with D equal to C, so for a triangle first face this is
            // the A→C edge.
            Vector3d rawV = (Point3d)mesh.Vertices[firstFace.D] - origin;
            if (rawU.Length <= RhinoMath.ZeroTolerance || rawV.Length <= RhinoMath.ZeroTolerance)
                return false;

            if (!rawU.Unitize() || !rawV.Unitize())
                return false;

            double uMin = double.PositiveInfinity;
            double uMax = double.NegativeInfinity;
            double vMin = double.PositiveInfinity;
            double vMax = double.NegativeInfinity;
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Vector3d delta = (Point3d)mesh.Vertices[i] - origin;
                double u = delta * rawU;
                double v = delta * rawV;
                uMin = Math.Min(uMin, u);
                uMax = Math.Max(uMax, u);
                vMin = Math.Min(vMin, v);
                vMax = Math.Max(vMax, v);
            }

            if (!RhinoMath.IsValidDouble(uMin) ||
                !RhinoMath.IsValidDouble(uMax) ||
                !RhinoMath.IsValidDouble(vMin) ||
                !RhinoMath.IsValidDouble(vMax))
            {
                return false;
            }

            // After this shift, a projected vertex runs from 0 to uLength and 0 to vLength, which
            // is what EnsureDisplayMeshLocalUvs divides by.
            origin = origin + (rawU * uMin + rawV * vMin);
            uAxis = rawU;
            vAxis = rawV;
            uLength = uMax - uMin;
            vLength = vMax - vMin;
            return uLength > RhinoMath.ZeroTolerance && vLength > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// Returns a runtime analysis surface to its untransformed state. It resets the grid offset
        /// and display transform with an identity analysis transform, and rebuilds the display mesh
        /// from the source mesh instead of a preview mesh.
        /// </summary>
        private void RestoreRuntimeAnalysisSurfaceDisplayMesh(WindAnalysisSurfaceState? surface)
        {
            if (surface == null)
                return;

            UpdateSurfaceGridOffsetAndDisplayTransform(
                surface,
                Transform.Identity,
                GetCurrentWindCellSizeUnits(),
                GetSceneToWorldTransform());
            surface.DisplayMesh = CreateDisplayMeshForSurface(surface);
            surface.UsesPreviewDisplayMesh = false;
            UpdateSurfaceDisplayBounds(surface);
        }

        private static void UpdateSurfaceDisplayBounds(WindAnalysisSurfaceState surface)
        {
            if (surface == null || !surface.BaseWorldBoundingBox.IsValid)
                return;

            // The world box follows the surface's display transform without rebuilding the mesh.
            surface.WorldBoundingBox = TransformBoundingBox(surface.BaseWorldBoundingBox, surface.DisplayTransform);
        }

        /// <summary>
        /// Returns the axis-aligned box around the eight transformed corners. Under rotation this
        /// can be larger than a tight box around the geometry.
        /// </summary>
        private static BoundingBox TransformBoundingBox(BoundingBox bounds, Transform transform)
        {
            if (!bounds.IsValid)
                return BoundingBox.Empty;

            // Identity and unset transforms return the box as it is, skipping the corner work.
            if (transform == Transform.Identity || transform == Transform.Unset)
                return bounds;

            BoundingBox transformed = BoundingBox.Empty;
            Point3d[] corners = bounds.GetCorners();
            for (int i = 0; i < corners.Length; i++)
            {
                Point3d corner = corners[i];
                corner.Transform(transform);
                transformed.Union(corner);
            }
            return transformed;
        }

        /// <summary>
        /// Sends the conduit one display entry per surface that is visible under
        /// IsRuntimeAnalysisMeshVisibleForDisplay, each with its clip flag. The domain clip is
        /// refreshed first so it matches the meshes being sent.
        /// </summary>
        private void UpdateConduitAnalysisMeshes()
        {
            if (_conduit == null)
                return;

            UpdateConduitDomainClip();
            // The list is sized for every surface state, even though hidden ones are skipped.
            var meshes = new List<WindDisplayMesh>(_analysisSurfaceStates!.Count);
            for (int i = 0; i < _analysisSurfaceStates.Count; i++)
            {
                WindAnalysisSurfaceState surface = _analysisSurfaceStates[i];
                if (!IsRuntimeAnalysisMeshVisibleForDisplay(surface.Id))
                    continue;

                meshes.Add(new WindDisplayMesh(
                    surface.Id,
                    surface.DisplayMesh,
                    surface.WorldBoundingBox,
                    surface.DisplayTransform,
                    ShouldClipRuntimeAnalysisMeshToSimulationDomain(surface.Id)));
            }
            WindDiagnostics.LogThrottled(
                "WindManager.UpdateConduitAnalysisMeshes",
                "WindManager.UpdateConduitAnalysisMeshes",
                $"surfaceStates={_analysisSurfaceStates.Count}; displayMeshes={meshes.Count}; runtimeMeshes={_runtimeAnalysisMeshes.Count}; domainVisible={_runtimeDomainAnalysisMeshVisible}");
            // The selection is set before UpdateMeshes, so the new meshes are drawn with the
            // current selection.
            _conduit.SetRuntimeAnalysisSelection(_selectedRuntimeAnalysisMeshIds);
            // The inverse translation is applied first, then the inverse rotation.
            _conduit.UpdateMeshes(meshes, _inverseRotationXform * _inverseTranslationXform);
        }

        private bool IsRuntimeDomainAnalysisMesh(Guid id)
        {
            return _runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState state) &&
                string.Equals(state.Kind, RuntimeAnalysisMeshKindDomainTerrainOffset, StringComparison.Ordinal);
        }

        private bool IsRuntimeAnalysisMesh(Guid id)
        {
            return _runtimeAnalysisMeshes.ContainsKey(id);
        }

        /// <summary>
        /// Only runtime meshes of the vertical, domain-terrain-offset and horizontal kinds are
        /// clipped to the simulation cylinder. Ids with no runtime state are never clipped.
        /// </summary>
        private bool ShouldClipRuntimeAnalysisMeshToSimulationDomain(Guid id)
        {
            if (!_runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState? state) || state == null)
                return false;

            return string.Equals(state.Kind, RuntimeAnalysisMeshKindVertical, StringComparison.Ordinal)
                || string.Equals(state.Kind, RuntimeAnalysisMeshKindDomainTerrainOffset, StringComparison.Ordinal)
                || string.Equals(state.Kind, RuntimeAnalysisMeshKindHorizontal, StringComparison.Ordinal);
        }

        internal bool IsDocumentBackedRuntimeAnalysisMesh(Guid id)
        {
            return _runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState? state) &&
                state != null &&
                state.DocumentBacked;
        }

        /// <summary>
        /// When the conduit is missing or disabled nothing is drawn, so nothing can be hit.
        /// </summary>
        internal bool IsRuntimeAnalysisMeshVisibleForHitTesting(Guid id)
        {
            if (_conduit?.Enabled != true)
                return false;

            return IsRuntimeAnalysisMeshVisibleForDisplay(id);
        }

        /// <summary>
        /// Ids with no runtime state follow their document object's visibility, and count as
        /// visible when there is no active document or no such object. Runtime meshes must be
        /// flagged visible, must not be document-backed with a hidden document object, and if they
        /// are domain meshes they also need the domain visibility switch.
        /// </summary>
        private bool IsRuntimeAnalysisMeshVisibleForDisplay(Guid id)
        {
            if (!_runtimeAnalysisMeshes.TryGetValue(id, out RuntimeAnalysisMeshState? state) || state == null)
                return RhinoDoc.ActiveDoc?.Objects.FindId(id)?.Visible ?? true;
            if (!state.IsVisible)
                return false;
            if (state.DocumentBacked && RhinoDoc.ActiveDoc?.Objects.FindId(id)?.Visible == false)
                return false;
            return _runtimeDomainAnalysisMeshVisible || !IsRuntimeDomainAnalysisMesh(id);
        }

        /// <summary>
        /// Clips the conduit to the simulation cylinder when one exists and clears the clip
        /// otherwise.
        /// </summary>
        private void UpdateConduitDomainClip()
        {
            if (_conduit == null)
                return;

            if (TryGetSimulationCylinder(out Point3d center, out double radius, out double minZ, out double maxZ))
            {
                double displayRadius = radius;
                double cellSize = GetCurrentWindCellSizeUnits();
                if (cellSize > 0.0 && RhinoMath.IsValidDouble(cellSize))
                    displayRadius = Math.Max(radius - cellSize, radius * 0.5);
                WindDiagnostics.LogThrottled(
                    "WindManager.DomainClip",
                    "WindManager.DomainClip",
                    $"set center=({WindDiagnostics.FormatDouble(center.X)},{WindDiagnostics.FormatDouble(center.Y)},{WindDiagnostics.FormatDouble(center.Z)}); radius={WindDiagnostics.FormatDouble(radius)}; displayRadius={WindDiagnostics.FormatDouble(displayRadius)}; z=({WindDiagnostics.FormatDouble(minZ)},{WindDiagnostics.FormatDouble(maxZ)})");
                _conduit.SetCylinderClip(center, displayRadius, minZ, maxZ);
            }
            else
            {
                WindDiagnostics.LogThrottled(
                    "WindManager.DomainClip",
                    "WindManager.DomainClip",
                    "clear");
                _conduit.ClearCylinderClip();
            }
        }

        /// <summary>
        /// Rebuilds the probe atlas from the analysis meshes. Each mesh is packed and rasterized at
        /// spacing 1/scale, tiles are packed unless the locked layout can be reused, and each
        /// visible valid raster cell becomes a probe. Positions, areas and mask are then sent to
        /// the solver and conduit. On failure all probe state is cleared.
        /// </summary>
        private void CreateGrid(double scale, bool lockDimensions = false)
        {
            if (AnalysisMeshesCache == null || AnalysisMeshesCache.Length == 0 || _solver == null)
                return;

            // Dynamic transforms already committed are dropped here, so only uncommitted ones feed
            // AnalysisTransform below.
            if (_committedDynamicAnalysisTransformIds.Count > 0)
            {
                foreach (Guid id in _committedDynamicAnalysisTransformIds)
                    _dynamicAnalysisMeshTransforms.Remove(id);
                _committedDynamicAnalysisTransformIds.Clear();
            }

            // Scale 2 gives spacing 0.5. A non-positive scale, or one that rounds spacing to zero,
            // falls back to 1.
            float spacing = scale > 0.0 ? (float)(1.0 / scale) : 1.0f;
            if (spacing <= 0.0f)
                spacing = 1.0f;

            bool worldTransformIsValid = _currentSimulationTransform.TryGetInverse(out Transform worldTransformInverse);
            AnalysisMesh[] analysisMeshesToSample = AnalysisMeshesCache;
            // Packing is checked before EnsureAnalysisMeshPackedForWindSpacing runs, so if any
            // mesh still needs repacking at this spacing the locked layout is not reused.
            bool reuseCurrentLayout = lockDimensions &&
                AreAnalysisMeshesPackedForWindSpacing(analysisMeshesToSample, spacing) &&
                CanReuseLockedSurfaceLayout(analysisMeshesToSample, spacing);
            // Meters per model unit, so square units become square meters. It is 1 with no active
            // document.
            double meterScale = RhinoDoc.ActiveDoc is null ? 1.0 : RhinoMath.MetersPerUnit(RhinoDoc.ActiveDoc.ModelUnitSystem);
            var sampledSurfaceStates = new List<WindAnalysisSurfaceState>(analysisMeshesToSample!.Length);
            for (int i = 0; i < analysisMeshesToSample.Length; i++)
            {
                AnalysisMesh analysisMesh = analysisMeshesToSample[i];
                if (analysisMesh?.CoreMesh == null || analysisMesh.RhinoMesh == null)
                    continue;

                EnsureAnalysisMeshPackedForWindSpacing(analysisMesh, spacing);

                int requestedWidth = 0;
                int requestedHeight = 0;
                int previousAtlasX = 0;
                int previousAtlasY = 0;
                // When the layout is reused, the previous tile size is requested from the
                // rasterizer and the previous atlas position is kept, so the probe indices stay
                // where they were.
                if (reuseCurrentLayout && TryGetAnalysisSurfaceState(analysisMesh.Id, out WindAnalysisSurfaceState? previousState))
                {
                    requestedWidth = previousState!.GridWidth;
                    requestedHeight = previousState.GridHeight;
                    previousAtlasX = previousState.AtlasX;
                    previousAtlasY = previousState.AtlasY;
                }

                if (!RasterizeSamplingMesh(
                    analysisMesh.CoreMesh,
                    spacing,
                    requestedWidth,
                    requestedHeight,
                    reuseCurrentLayout,
                    out int gridWidth,
                    out int gridHeight,
                    out CoreBoundingBox localUvBox,
                    out float rasterU,
                    out float rasterV,
                    out float rasterUOffset,
                    out float rasterVOffset))
                {
                    continue;
                }

                int validPointCount = analysisMesh.CoreMesh.ValidPointCount;
                int[] validIndices = analysisMesh.CoreMesh.GetValidIndices();
                float[] validPoints = analysisMesh.CoreMesh.GetValidPoints();
                float[] validAreaWeights = analysisMesh.CoreMesh.GetValidAreaWeights();
                // Skipped unless the point, index and coordinate arrays agree: one index per valid
                // point and three floats per point.
                if (validPointCount <= 0 || validIndices.Length != validPointCount || validPoints.Length != validPointCount * 3)
                {
                    RhinoApp.WriteLine($"Wind Analysis Warning: Analysis mesh {analysisMesh.Id} produced no valid probes and will be skipped.");
                    continue;
                }

                float probeAreaM2 = (float)(meterScale * meterScale);
                // Cell area in m². With millimetres (0.001 m) and 500x500 steps: 250000 × 1e-6 =
                // 0.25 m².
                float gridAreaSqM = rasterU * rasterV * probeAreaM2;
                float[] validProbeAreas = CreateValidProbeAreas(validAreaWeights, validPointCount, gridAreaSqM, probeAreaM2);

                CoreBoundingBox sourceUvBox = analysisMesh.CoreMesh.BoundingBoxUV;
                Transform analysisTransform = _dynamicAnalysisMeshTransforms.TryGetValue(analysisMesh.Id, out Transform transform) ? transform : Transform.Identity;
                var sampledSurface = new WindAnalysisSurfaceState
                {
                    Id = analysisMesh.Id,
                    EngineId = analysisMesh.EngineId,
                    SourceMesh = analysisMesh,
                    GridWidth = gridWidth,
                    GridHeight = gridHeight,
                    AtlasX = previousAtlasX,
                    AtlasY = previousAtlasY,
                    ProbeAreaSqM = gridAreaSqM,
                    LocalUvBoundingBox = new BoundingBox(localUvBox.Min.X, localUvBox.Min.Y, 0.0, localUvBox.Max.X, localUvBox.Max.Y, 0.0),
                    SourceUvBoundingBox = new BoundingBox(sourceUvBox.Min.X, sourceUvBox.Min.Y, 0.0, sourceUvBox.Max.X, sourceUvBox.Max.Y, 0.0),
                    UStep = rasterU,
                    VStep = rasterV,
                    RasterUOffset = rasterUOffset,
                    RasterVOffset = rasterVOffset,
                    AnalysisTransform = analysisTransform,
                    ValidCount = validPointCount,
                    ValidIndices = validIndices,
                    ValidPoints = validPoints,
                    ValidAreaSqM = validProbeAreas
                };
                sampledSurfaceStates.Add(sampledSurface);
            }

            if (sampledSurfaceStates.Count == 0)
            {
                RhinoApp.WriteLine("Wind Analysis Error: No valid analysis meshes were available for wind sampling.");
                ClearSurfaceProbeMasks();
                _probePositionsWorld = null;
                _probeAreaSqM = null;
                _analysisSurfaceStates.Clear();
                return;
            }

            // A reused layout keeps _gridWidth and _gridHeight from the previous build.
            if (!reuseCurrentLayout)
                PackSurfaceAtlas(sampledSurfaceStates, out _gridWidth, out _gridHeight);

            if (!TryValidateSurfaceProbeCount(_gridWidth, _gridHeight, "Combined analysis atlas", out int gridSize))
            {
                ClearSurfaceProbeMasks();
                _probePositionsWorld = null;
                _probeAreaSqM = null;
                _analysisSurfaceStates.Clear();
                return;
            }

            float[] probePositionsLocal = new float[gridSize * 3];
            // Slots that no probe fills keep the invalid marker in the array sent to the solver.
            FillInvalidProbePositions(probePositionsLocal);
            float[] probePositions = new float[gridSize * 3];
            bool[] rasterMask = new bool[gridSize];
            float[] probeAreas = new float[gridSize];
            int[] probeSurfaceIds = new int[gridSize];
            Transform sceneToWorld = GetSceneToWorldTransform();

            for (int surfaceIndex = 0; surfaceIndex < sampledSurfaceStates.Count; surfaceIndex++)
            {
                WindAnalysisSurfaceState surface = sampledSurfaceStates[surfaceIndex];
                // The grid offsets and display transform are refreshed before probes are placed,
                // because the probe positions below add those offsets.
                UpdateSurfaceGridOffsetAndDisplayTransform(surface, surface.AnalysisTransform, spacing, sceneToWorld);
                // Hidden surfaces add no probes, but they still get a display mesh below.
                if (IsRuntimeAnalysisMeshVisibleForDisplay(surface.Id))
                {
                    for (int i = 0; i < surface.ValidCount; i++)
                    {
                        if (!TryMapRasterIndexToProbeIndex(surface, surface.ValidIndices[i], out int probeIndex))
                            continue;

                        int srcOffset = i * 3;
                        int dstOffset = probeIndex * 3;
                        Point3d localProbe = new Point3d(surface.ValidPoints[srcOffset], surface.ValidPoints[srcOffset + 1], surface.ValidPoints[srcOffset + 2]);
                        // Order: scene to world, then the surface's analysis transform, then
                        // simulation space, then the grid offset in simulation units.
                        localProbe.Transform(sceneToWorld);
                        localProbe.Transform(surface.AnalysisTransform);
                        Point3d worldProbe = localProbe;
                        worldProbe.Transform(_currentSimulationTransform);
                        worldProbe.X += surface.GridOffsetXUnits;
                        worldProbe.Y += surface.GridOffsetYUnits;
                        worldProbe.Z += surface.GridOffsetZUnits;
                        // The filter point is the offset simulation point mapped back out of
                        // simulation space, so the offset is included. If the simulation transform
                        // has no inverse, the point before simulation is used instead.
                        Point3d worldForFilter = localProbe;
                        if (worldTransformIsValid)
                        {
                            worldForFilter = worldProbe;
                            worldForFilter.Transform(worldTransformInverse);
                        }
                        if (!ShouldIncludeProbeAtWorldPoint(worldForFilter))
                            continue;

                        // The solver gets simulation-space coordinates, while _probePositionsWorld
                        // gets the scene-space point of the same probe.
                        probePositionsLocal[dstOffset] = (float)worldProbe.X;
                        probePositionsLocal[dstOffset + 1] = (float)worldProbe.Y;
                        probePositionsLocal[dstOffset + 2] = (float)worldProbe.Z;
                        Point3d scenePoint = ToScenePoint(worldForFilter);
                        probePositions[dstOffset] = (float)scenePoint.X;
                        probePositions[dstOffset + 1] = (float)scenePoint.Y;
                        probePositions[dstOffset + 2] = (float)scenePoint.Z;
                        rasterMask[probeIndex] = true;
                        probeAreas[probeIndex] = GetSurfaceProbeArea(surface, i);
                        // Every filled probe gets surface id 1, and unfilled slots stay 0.
                        probeSurfaceIds[probeIndex] = 1;
                    }
                }

                // The display mesh is built only after the atlas position is final, because its
                // UVs depend on it.
                surface.DisplayMesh = CreateDisplayMeshForSurface(surface);
            }

            _analysisSurfaceStates.Clear();
            _analysisSurfaceStates.AddRange(sampledSurfaceStates);
            _surfaceRasterProbeMask = rasterMask;
            // -1 marks the mask as not refined for any level, so later refinement starts over.
            _surfaceProbeMaskRefinementLevel = -1;
            _probePositionsWorld = probePositions;
            _probeAreaSqM = probeAreas;
            // Positions are sent before surface ids and before the mask refresh, which reads
            // statuses back from the solver for all gridSize slots.
            _solver.SetSelectedPoints(probePositionsLocal, (ulong)gridSize);
            _solver.SetSelectedPointSurfaceIds(probeSurfaceIds, gridSize);
            RefreshSurfaceProbeMaskFromNativeStatuses(gridSize, force: true);
            _conduit.SetGridDimensions(_gridWidth, _gridHeight);
            RefreshConduitProbeLevels();
        }

        /// <summary>
        /// True when every mesh that has a CoreMesh already matches the spacing. A null array
        /// counts as packed.
        /// </summary>
        private static bool AreAnalysisMeshesPackedForWindSpacing(AnalysisMesh[] analysisMeshes, float spacing)
        {
            if (analysisMeshes == null)
                return true;

            for (int i = 0; i < analysisMeshes.Length; i++)
            {
                AnalysisMesh? analysisMesh = analysisMeshes[i];
                if (analysisMesh?.CoreMesh != null && !IsAnalysisMeshPackedForWindSpacing(analysisMesh, spacing))
                    return false;
            }
            return true;
        }

        private static bool IsAnalysisMeshPackedForWindSpacing(AnalysisMesh analysisMesh, float spacing)
        {
            if (analysisMesh == null || spacing <= 0.0f)
                return true;

            // Relative tolerance of 1e-4 of the larger magnitude, with a floor of 1e-5. Spacing
            // 0.5 gives a tolerance of 5e-5.
            double tolerance = Math.Max(1.0e-5, Math.Max(Math.Abs(analysisMesh.GridSpacing), Math.Abs(spacing)) * 1.0e-4);
            return Math.Abs(analysisMesh.GridSpacing - spacing) <= tolerance;
        }

        private static void EnsureAnalysisMeshPackedForWindSpacing(AnalysisMesh analysisMesh, float spacing)
        {
            if (analysisMesh == null || IsAnalysisMeshPackedForWindSpacing(analysisMesh, spacing))
                return;

            // UVXform is rebuilt after packing, because CreateAtlasUvTransform inverts it to
            // recover raw UVs.
            analysisMesh.PackUVs(spacing);
            analysisMesh.UpdateUVXForm();
        }

        /// <summary>
        /// Row 0 becomes gridHeight - 1, so raster rows run bottom-up while atlas rows run
        /// top-down.
        /// </summary>
        private static int FlipProbeRow(int row, int gridHeight)
        {
            return gridHeight - 1 - row;
        }

        /// <summary>
        /// Raster indices are column-major within a tile: index / GridHeight is the column and
        /// index % GridHeight is the row. Example: tile 2x5 at (5,4) in a 7-wide atlas, index 7
        /// gives column 1 and row 2, flipped to 2, so the probe index is (4+2)*7 + (5+1) = 48.
        /// </summary>
        private bool TryMapRasterIndexToProbeIndex(WindAnalysisSurfaceState surface, int rasterIndex, out int probeIndex)
        {
            probeIndex = -1;
            if (_gridWidth <= 0 || _gridHeight <= 0 || surface == null || surface.GridWidth <= 0 || surface.GridHeight <= 0)
                return false;

            int cellCount = surface.GridWidth * surface.GridHeight;
            if (rasterIndex < 0 || rasterIndex >= cellCount)
                return false;

            int u = rasterIndex / surface.GridHeight;
            int rawRow = rasterIndex % surface.GridHeight;
            int globalRow = surface.AtlasY + FlipProbeRow(rawRow, surface.GridHeight);
            int globalCol = surface.AtlasX + u;
            probeIndex = globalRow * _gridWidth + globalCol;
            // Rejects any index that falls outside the atlas, for example when a reused layout no
            // longer fits the current grid.
            return probeIndex >= 0 && probeIndex < _gridWidth * _gridHeight;
        }
    }
}
