using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using syrarix.Core.Geolocation;
using syrarix.Core.Geometry;
using syrarix.Core.GIS.LandCover;
using syrarix.Core.GIS.Providers;
using syrarix.Core.ModifierStack.Geometry;
using syrarix.Data;
using syrarix.GIS;
using syrarix.Utils;

namespace syrarix.Commands
{
    public partial class ImportSiteContextCommand : Command
    {
        /// <summary>
        /// Downloads the point-cloud files the provider offers for the site into the point-cloud
        /// cache, asking the confirmation first when the provider offers it.
        /// </summary>
        private static Task<List<PointCloudProviderFile>> DownloadPointCloudFilesAsync(
            IPointCloudProvider provider,
            double lat,
            double lon,
            double radiusMeters,
            Func<PointCloudDownloadInfo, CancellationToken, Task<bool>>? confirmDownload,
            Action<string> logger,
            CancellationToken token)
        {
            string cacheDir = Path.Combine(Constants.TempDirectoryPath, "PointClouds");
            Directory.CreateDirectory(cacheDir);
            return provider.FetchPointCloudFilesAsync(lat, lon, radiusMeters, cacheDir, logger, null, token, confirmDownload);
        }

        /// <summary>The partition each seeded terrain was classified with, read back when its stack is baked.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CoreMesh, LandCoverPartition> AppliedPartitions = new();

        /// <summary>
        /// Evaluates the land-cover layers over the seeded terrain mesh as a modifier stack, one
        /// layer modifier per class; the result is the terrain with its faces classified.
        /// </summary>
        private static CoreMesh? ApplyLandCoverPartitionToMesh(
            CoreMesh seededTerrain,
            LandCoverPartition partition,
            double lat,
            double lon,
            CoordinateTransformer transformer,
            double metersToDoc,
            Action<string> logger,
            CancellationToken token)
        {
            AppliedPartitions.AddOrUpdate(seededTerrain, partition);
            double cellSize = LandCoverPipeline.OptionsForModelUnits(metersToDoc).CellSize;
            var stack = new syrarix.Core.ModifierStack.ModifierStack();
            foreach (var layer in partition.Layers)
            {
                token.ThrowIfCancellationRequested();
                stack.Add(LandCoverLayerModifier.FromLayer(layer, cellSize));
            }
            var result = stack.Execute(new MeshDataState(seededTerrain.Duplicate()));
            token.ThrowIfCancellationRequested();
            return result switch
            {
                LandCoverMeshState state => state.CoreMesh,
                MeshDataState mesh => mesh.CoreMesh,
                _ => null,
            };
        }

        /// <summary>
        /// The terrain of one import as one undo step: the downloaded meshes are baked first, and
        /// the ground among them (the mesh with most faces) seeds the land-cover stack; the ground
        /// then becomes a terrain element whose stack holds one layer modifier per land-cover
        /// layer, its rings laid down as tracked curves. Runs on the UI thread.
        /// </summary>
        private sealed class AtomicTerrainBake
        {
            private readonly RhinoDoc _doc;
            private readonly ThrottledProgress _progress;
            private readonly Action<string> _logger;
            private Guid _groundId = Guid.Empty;

            public AtomicTerrainBake(RhinoDoc doc, ThrottledProgress progress, Action<string> logger)
            {
                _doc = doc;
                _progress = progress;
                _logger = logger;
            }

            /// <summary>Bakes the meshes; returns the ground as the stack's seed, or null when nothing was baked.</summary>
            public CoreMesh? BakeTerrain(List<Mesh> salvageMeshesAfter)
            {
                uint undo = _doc.BeginUndoRecord("Import site terrain");
                try
                {
                    var ids = SiteContextBaker.BakeTerrain(_doc, salvageMeshesAfter, false);
                    Mesh? ground = null;
                    foreach (var id in ids)
                    {
                        if (_doc.Objects.FindId(id)?.Geometry is Mesh mesh && (ground == null || mesh.Faces.Count > ground.Faces.Count))
                        {
                            ground = mesh;
                            _groundId = id;
                        }
                    }
                    _logger?.Invoke($"Terrain: {ids.Count} meshes added to the drawing.");
                    return ground?.ToCoreMesh();
                }
                finally
                {
                    _doc.EndUndoRecord(undo);
                    _progress.SetComplete();
                }
            }

            /// <summary>
            /// Seeds the ground's terrain element with the layers its stack result was evaluated
            /// from and shows the result; without a result the plain terrain stays. cellSize is
            /// the cell the layers are rasterised with.
            /// </summary>
            public void BakeLandCoverStack(CoreMesh? stackMesh, CoreMesh seededTerrain, double cellSize)
            {
                if (stackMesh == null || _groundId == Guid.Empty || !AppliedPartitions.TryGetValue(seededTerrain, out var partition))
                {
                    _logger?.Invoke("Land cover: no stack result; the plain terrain stays.");
                    return;
                }
                uint undo = _doc.BeginUndoRecord("Import site land cover");
                try
                {
                    var terrain = LandCoverStackSeeder.Seed(_doc, new[] { _groundId }, partition, cellSize, _logger);
                    LandCoverStackSeeder.Publish(terrain, terrain?.GenerateMesh() ?? stackMesh, _logger);
                }
                finally
                {
                    _doc.EndUndoRecord(undo);
                }
            }
        }
    }
}
