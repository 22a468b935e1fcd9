using System.Diagnostics;
using System.Drawing;
using OpenGL;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using syrarix.Data;
using syrarix.GIS;
using syrarix.SceneGeneration;
using syrarix.Utils;

namespace syrarix
{
    /// <summary>
    /// Inspect geometry mode: draws the geometry of the enabled analyses in one colour per role
    /// (analysis surface, context geometry, terrain, tree) while the analysis conduits stand down.
    /// The geometry is revealed, and dismissed, by a sweep rising through the scene's height
    /// (InspectShaders).
    /// </summary>
    internal sealed class InspectConduit : DisplayConduit
    {
        private const double SweepSeconds = 0.6;

        private enum Role { AnalysisSurface, Context, Terrain, Tree }

        private static readonly Dictionary<Role, (string Description, Color Color)> Roles = new()
        {
            [Role.AnalysisSurface] = ("Analysis surface", Color.FromArgb(255, 140, 60)),
            [Role.Context] = ("Context geometry", Color.FromArgb(170, 175, 185)),
            [Role.Terrain] = ("Terrain", Color.FromArgb(150, 130, 100)),
            [Role.Tree] = ("Tree", Color.FromArgb(90, 170, 80)),
        };

        private readonly Dictionary<Guid, (Mesh Source, InspectMeshBuffers Buffers)> _buffers = new();
        private readonly Stopwatch _sweep = new();
        private bool _dismissing;
        private ShaderProgram _program;

        /// <summary>True while the reveal or dismiss sweep runs.</summary>
        public bool IsAnimating => _sweep.IsRunning;

        public void BeginInspectReveal()
        {
            _dismissing = false;
            _sweep.Restart();
            Enabled = true;
            AnalysisViewportUpdateScheduler.RequestRedraw(null, true);
        }

        public void StartDismiss()
        {
            if (!Enabled)
                return;
            _dismissing = true;
            _sweep.Restart();
            AnalysisViewportUpdateScheduler.RequestRedraw(null, true);
        }

        /// <summary>
        /// The share of the scene height shown: rises from 0 to 1 on reveal and falls back on
        /// dismiss, after which the conduit turns itself off.
        /// </summary>
        private double AdvanceSweep()
        {
            if (!_sweep.IsRunning)
                return 1;

            double t = Math.Min(1, _sweep.Elapsed.TotalSeconds / SweepSeconds);
            if (t < 1)
            {
                // The sweep is a live display loop: it asks for the next frame itself.
                AnalysisViewportUpdateScheduler.RequestRedraw(null, true);
                return _dismissing ? 1 - t : t;
            }

            _sweep.Reset();
            if (_dismissing)
                RhinoApp.InvokeOnUiThread(() => { if (_dismissing && !IsAnimating) Enabled = false; });
            return _dismissing ? 0 : 1;
        }

        /// <summary>Every mesh of the enabled active analyses, with the manager holding it.</summary>
        private static IEnumerable<(AnalysisManager Manager, BaseMesh Mesh)> InspectedMeshes()
        {
            var managers = SyrarixData.AnalysisManagerCollection?.ActiveCollection;
            if (managers == null)
                yield break;

            foreach (AnalysisManager manager in managers.ToList())
            {
                if (manager == null || !manager.Enabled)
                    continue;
                foreach (AnalysisMesh mesh in manager.AnalysisMeshes.ToList())
                    yield return (manager, mesh);
                foreach (BaseMesh mesh in manager.BaseMeshes.ToList())
                    yield return (manager, mesh);
            }
        }

        private static Role GetRole(AnalysisManager manager, Guid id)
        {
            if (manager.AnalysisMeshesContainsKey(id))
                return Role.AnalysisSurface;

            if (TryGetTreePorosity(id).HasValue)
                return Role.Tree;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            return SiteContextBaker.IsImportedTerrainObject(doc, doc?.Objects.FindId(id)) ? Role.Terrain : Role.Context;
        }

        /// <summary>The role of the object in the first enabled active analysis holding it.</summary>
        public string GetRoleDescription(Guid objectId)
        {
            foreach (var (manager, mesh) in InspectedMeshes())
            {
                if (mesh.Id == objectId)
                    return Roles[GetRole(manager, objectId)].Description;
            }
            return string.Empty;
        }

        /// <summary>Tree porosity only acts on the wind, so only the wind analysis shows it.</summary>
        public static bool IsTreePorosityPreviewActive(AnalysisManager manager) => manager is WindManager;

        /// <summary>The porosity of a tree or vegetation object; null for anything else.</summary>
        public static double? TryGetTreePorosity(Guid objectId)
        {
            RhinoObject rhinoObject = RhinoDoc.ActiveDoc?.Objects.FindId(objectId);
            if (rhinoObject == null)
                return null;
            if (VegetationElement.TryGetUserData(rhinoObject, out VegetationUserData vegetation))
                return vegetation.Params.Porosity;
            if (VegetationElement.TryGetLegacyUserData(rhinoObject, out TreeUserData tree))
                return tree.Params.Porosity;
            return null;
        }

        /// <summary>The material assigned to a non-tree object of the analysis; null when none.</summary>
        public static string GetMaterialPreviewName(AnalysisManager manager, Guid objectId)
        {
            if (manager == null || !manager.ContainsKey(objectId) || TryGetTreePorosity(objectId).HasValue)
                return null;
            var userKeys = RhinoDoc.ActiveDoc?.Objects.FindId(objectId)?.Attributes.UserDictionary;
            if (userKeys == null || !userKeys.ContainsKey("SyrarixMaterial"))
                return null;
            string name = userKeys.GetString("SyrarixMaterial");
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (var (_, mesh) in InspectedMeshes())
                e.IncludeBoundingBox(mesh.WorldBoundingBox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            AnalysisViewportUpdateScheduler.ConsumePendingValueLabelRefresh();
            double reveal = AdvanceSweep();

            var meshes = InspectedMeshes().ToList();
            ReleaseBuffersOfRemovedMeshes(meshes);

            if (!GLWrapper.Initialized)
                GLWrapper.Initialize();
            if (!GLWrapper.IsAvailable || meshes.Count == 0 || reveal <= 0)
                return;

            var bounds = BoundingBox.Empty;
            foreach (var (_, mesh) in meshes)
                bounds.Union(mesh.WorldBoundingBox);
            float zMin = (float)bounds.Min.Z;
            float zRange = (float)Math.Max(bounds.Max.Z - bounds.Min.Z, 1e-3);
            // The sweep front wobbles by up to 0.27 of the range (InspectShaders), so it starts
            // that far below and ends that far above the scene.
            float revealZ = zMin - 0.3f * zRange + (float)reveal * 1.6f * zRange;

            _program ??= OpenGLPipeline.CompileProgram(InspectShaders.RevealVertexShader, InspectShaders.RevealFragmentShader);
            using var state = new OpenGLStateScope(true);
            using var clip = new OpenGLClippingPlaneScope(e);

            GLWrapper.glMatrixMode(GLWrapper.GL_PROJECTION);
            GLWrapper.glLoadMatrixf(e.Display.GetOpenGLCameraToClip());
            GLWrapper.glMatrixMode(GLWrapper.GL_MODELVIEW);
            GLWrapper.glLoadMatrixf(e.Display.GetOpenGLWorldToCamera(true));
            GLWrapper.glEnable(GLWrapper.GL_DEPTH_TEST);
            GLWrapper.glDepthFunc(GLWrapper.GL_LEQUAL);
            GLWrapper.glDisable(GLWrapper.GL_BLEND);
            GLWrapper.glPolygonMode(GLWrapper.GL_FRONT_AND_BACK, GLWrapper.GL_FILL);
            GLWrapper.glUseProgram(_program.Id);
            GLWrapper.glUniform1f(GLWrapper.glGetUniformLocation(_program.Id, "uRevealZ"), revealZ);
            GLWrapper.glUniform1f(GLWrapper.glGetUniformLocation(_program.Id, "uObjZMin"), zMin);
            GLWrapper.glUniform1f(GLWrapper.glGetUniformLocation(_program.Id, "uObjZRange"), zRange);
            int colorLocation = GLWrapper.glGetUniformLocation(_program.Id, "uColor");

            foreach (var (manager, mesh) in meshes)
            {
                InspectMeshBuffers buffers = GetBuffers(mesh);
                if (buffers == null || buffers.IndexCount == 0)
                    continue;
                Color color = Roles[GetRole(manager, mesh.Id)].Color;
                GLWrapper.glUniform3f(colorLocation, color.R / 255f, color.G / 255f, color.B / 255f);
                GLWrapper.glBindVertexArray(buffers.VaoId);
                GLWrapper.glDrawElements(GLWrapper.GL_TRIANGLES, buffers.IndexCount, GLWrapper.GL_UNSIGNED_INT, IntPtr.Zero);
            }
            GLWrapper.glBindVertexArray(0);
            GLWrapper.glUseProgram(0);
        }

        /// <summary>
        /// Uploads the mesh in world coordinates, which the reveal shader sweeps through; the
        /// upload is redone when the analysis replaces the mesh.
        /// </summary>
        private InspectMeshBuffers GetBuffers(BaseMesh mesh)
        {
            Mesh source = mesh.SceneMesh;
            if (_buffers.TryGetValue(mesh.Id, out var cached) && ReferenceEquals(cached.Source, source))
                return cached.Buffers;

            InspectMeshBuffers buffers = cached.Buffers ?? new InspectMeshBuffers();
            Mesh world = mesh.DuplicateSceneMesh();
            world?.Transform(mesh.ComposeDisplayTransform(Transform.Identity));
            buffers.Upload(world);
            _buffers[mesh.Id] = (source, buffers);
            return buffers;
        }

        private void ReleaseBuffersOfRemovedMeshes(List<(AnalysisManager Manager, BaseMesh Mesh)> meshes)
        {
            var shown = meshes.Select(item => item.Mesh.Id).ToHashSet();
            foreach (Guid id in _buffers.Keys.Where(id => !shown.Contains(id)).ToList())
            {
                _buffers[id].Buffers.Cleanup();
                _buffers.Remove(id);
            }
        }
    }
}
