/*
 * Lets the user set the wind manager's simulation domain with an interactive box selector, then
 * rebuilds the manager's inputs from it. Execute either reuses a non-degenerate existing domain or
 * places a new selector with a live preview. It then waits for Enter or Cancel while selector
 * edits update a pending box. Cancel restores the domain captured at the start. Acceptance goes to
 * SetDomain, which commits the box, ensures a domain analysis mesh, replaces non-runtime base
 * meshes with objects crossing the domain, and triggers analysis only when something changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using syrarix.Data;
using syrarix.Telemetry;
using syrarix.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace syrarix.Commands
{
    public class SyrarixAddSimulationDomain : Command
    {
        public override string EnglishName => "syrarixAddSimulationDomain";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Execute(doc);
        }

        internal static Result Execute(RhinoDoc doc, AnalysisManager manager = null, bool startFromExistingDomain = true)
        {
            UsageLogger.Instance.Log("AddSimulationDomainCmd");

            // previousDomain serves both as the value restored on cancel and as the initial
            // pending domain.
            var windManager = manager as WindManager ?? SyrarixData.AnalysisManagerCollection.WindManager;
            var previousDomain = windManager.SimulationDomain;
            WindDiagnostics.Log("DomainCommand.Start", $"startFromExisting={startFromExistingDomain}; previous={WindDiagnostics.FormatBoundingBox(previousDomain)}");
            WindDiagnostics.LogDocumentViews(doc, "DomainCommand.Views.Start");

            SyrarixSelector selector = null;
            // IsDegenerate returns 0 only for a box with size in all three directions, so flat,
            // linear, point or invalid domains fall through to placing a new one.
            if (startFromExistingDomain && windManager.SimulationDomain.IsDegenerate(RhinoMath.ZeroTolerance) == 0)
            {
                WindDiagnostics.Log("DomainCommand.Selector", "using existing simulation domain");
                selector = new SyrarixSelector(windManager.SimulationDomain);
                doc.Objects.AddRhinoObject(selector);
            }
            else
            {
                var point = new Point3d(0, 0, 0);
                // During placement the new selector is only previewed through the conduit. It is
                // added to the document after a point is accepted.
                selector = new SyrarixSelector(point, doc);
                SyrarixData.SelectorConduit?.TrackPreview(selector);
                WindDiagnostics.Log("DomainCommand.Selector", "placing new simulation domain");

                try
                {
                    using (var placementContext = new SyrarixSelectorPlacementContext(doc))
                    {
                        System.Drawing.Point? lastWindowPoint = null;
                        RhinoViewport lastViewport = null;
                        var gp = new GetPoint();
                        gp.SetCommandPrompt("Set point to create domain");
                        // MouseMove records the last window point and viewport, so each
                        // DynamicDraw pass and the final rebuild can reconstruct the selector from
                        // the cursor position.
                        gp.MouseMove += (s, e) =>
                        {
                            lastWindowPoint = e.WindowPoint;
                            lastViewport = e.Viewport;
                        };
                        gp.DynamicDraw += (s, e) =>
                        {
                            lastViewport = e.Viewport;
                            placementContext.ReconstructSelector(selector, e.Viewport, lastWindowPoint, e.CurrentPoint, e);
                        };
                        var getResult = gp.Get();
                        // Returning here still disposes the placement context and untracks the
                        // preview through finally. The selector is never added to the document on
                        // this path.
                        if (getResult != GetResult.Point || gp.CommandResult() != Result.Success)
                        {
                            WindDiagnostics.Log("DomainCommand.PlacePoint", $"result={getResult}; commandResult={gp.CommandResult()}");
                            return gp.CommandResult();
                        }

                        point = gp.Point();
                        WindDiagnostics.Log("DomainCommand.PlacePoint", $"point=({WindDiagnostics.FormatDouble(point.X)},{WindDiagnostics.FormatDouble(point.Y)},{WindDiagnostics.FormatDouble(point.Z)}); viewport={lastViewport?.Name ?? "<null>"}");
                        // A final rebuild at the picked point with no draw event args. It prefers
                        // the active viewport of the view the point came from and falls back to
                        // the last viewport seen.
                        placementContext.ReconstructSelector(selector, gp.View()?.ActiveViewport ?? lastViewport, lastWindowPoint, point, null);
                    }
                    doc.Objects.AddRhinoObject(selector);
                }
                finally
                {
                    SyrarixData.SelectorConduit?.UntrackPreview(selector);
                }
            }

            doc.Views.Redraw();

            var accepted = false;
            // Starts as the old domain, so pressing Enter without editing submits the old box. If
            // that box is invalid or degenerate, SetDomain rejects it with Failure.
            var pendingDomain = previousDomain;
            try
            {
                // Grip mouse handling is enabled only while the domain is being edited; the
                // finally block below turns it off on every exit.
                SyrarixData.ObjectGripsMouseCallback.Enabled = true;
                SyrarixData.SelectorConduit?.RefreshEnabled();
                // Each selector change stores the new box in pendingDomain. Only the diagnostic
                // log call is throttled.
                selector.ActionToRun = box =>
                {
                    pendingDomain = box;
                    WindDiagnostics.LogThrottled("DomainCommand.PendingDomain", "DomainCommand.PendingDomain", WindDiagnostics.FormatBoundingBox(box), 500);
                };
                selector.TriggerChange();

                var go = new GetOption();
                go.SetCommandPrompt("Set simulation domain");
                go.AcceptNothing(true);

                GetResult result;
                // Enter (Nothing) accepts, Cancel aborts, and any other result prompts again.
                while (true)
                {
                    result = go.Get();
                    if (result == GetResult.Nothing)
                    {
                        accepted = true;
                        WindDiagnostics.Log("DomainCommand.Accept", WindDiagnostics.FormatBoundingBox(pendingDomain));
                        break;
                    }

                    if (result == GetResult.Cancel)
                    {
                        WindDiagnostics.Log("DomainCommand.Cancel", WindDiagnostics.FormatBoundingBox(pendingDomain));
                        break;
                    }
                }
            }
            finally
            {
                // Detaches the handler and purges the selector on accept, cancel or exception
                // alike.
                selector.ActionToRun = null;
                doc.Objects.Purge(selector);
                SyrarixData.ObjectGripsMouseCallback.Enabled = false;
                SyrarixData.SelectorConduit?.RefreshEnabled();
            }

            if (!accepted)
            {
                WindDiagnostics.Log("DomainCommand.RestoreAfterCancel", WindDiagnostics.FormatBoundingBox(previousDomain));
                // Reapplies the domain captured at the start through OnBoundingBoxChanged before
                // returning Cancel.
                windManager.OnBoundingBoxChanged(previousDomain, false);
                doc.Views.Redraw();
                WindDiagnostics.LogDocumentViews(doc, "DomainCommand.Views.Cancel");
                return Result.Cancel;
            }

            return SetDomain(doc, windManager, pendingDomain);
        }

        /// <summary>
        /// Returns Failure for a null document or manager and for an invalid or degenerate box,
        /// before touching the manager.
        /// </summary>
        internal static Result SetDomain(RhinoDoc doc, WindManager windManager, BoundingBox pendingDomain)
        {
            if (doc == null || windManager == null || !pendingDomain.IsValid || pendingDomain.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
                return Result.Failure;

            var previousDomain = windManager.SimulationDomain;
            WindDiagnostics.Log("DomainCommand.Commit", WindDiagnostics.FormatBoundingBox(pendingDomain));
            windManager.OnBoundingBoxChanged(pendingDomain, false);
            var analysisMeshChanged = windManager.EnsureDomainAnalysisMesh(doc, false, out var domainMeshId);
            WindDiagnostics.Log("DomainCommand.EnsureMesh", $"changed={analysisMeshChanged}; id={WindDiagnostics.FormatGuid(domainMeshId)}; analysisMeshCount={windManager.AnalysisMeshesIds.Count()}");
            // If no analysis mesh exists after ensuring one, the commit is rolled back: the
            // previous domain is reapplied and its mesh ensured again before returning Failure.
            if (!windManager.AnalysisMeshesIds.Any())
            {
                RhinoApp.WriteLine("Could not create a wind analysis mesh for the simulation domain.");
                WindDiagnostics.Log("DomainCommand.EnsureMeshFailed", "restoring previous domain");
                windManager.OnBoundingBoxChanged(previousDomain, false);
                windManager.EnsureDomainAnalysisMesh(doc, false, out _);
                doc.Views.Redraw();
                WindDiagnostics.LogDocumentViews(doc, "DomainCommand.Views.Failure");
                return Result.Failure;
            }

            // The new base mesh candidates are the filtered objects crossing the new domain, minus
            // current analysis meshes and the domain mesh itself.
            var selectedIds = windManager
                .FilterObjectIdsToSimulationDomain(doc, doc.GetObjectIdsCrossingBox(windManager.SimulationDomain, ObjectType.None));
            var objectUpdatesIds = selectedIds
                .Except(windManager.AnalysisMeshesIds)
                .ToHashSet();
            if (domainMeshId != Guid.Empty)
                objectUpdatesIds.Remove(domainMeshId);
            WindDiagnostics.Log("DomainCommand.Selection", $"selected={selectedIds.Count()}; currentBaseCandidates={objectUpdatesIds.Count}; domainMesh={WindDiagnostics.FormatGuid(domainMeshId)}");

            var baseMeshes = new List<BaseMesh>();
            foreach (var id in objectUpdatesIds)
            {
                var baseMesh = new BaseMesh(id);
                baseMeshes.Add(baseMesh);
            }

            var baseMeshChanged = baseMeshes.Count > 0;
            // This is true whenever base meshes existed before, so dropping the old set counts as
            // a base-mesh change even when nothing new is found.
            var changed = windManager.BaseMeshesIds.Any() || baseMeshChanged;

            // Every base mesh except runtime ones is removed, including ids whose GetBaseMesh
            // lookup returns null.
            var obsoleteBaseMeshIds = windManager.BaseMeshesIds
                .Where(id => windManager.GetBaseMesh(id)?.IsRuntimeMesh != true)
                .ToArray();
            windManager.Remove(obsoleteBaseMeshIds, false);

            if (baseMeshChanged)
                windManager.Add(baseMeshes, false);
            else
                RhinoApp.WriteLine("Couldn't find any objects in simulation domain.");

            // Compares the committed domain with the one captured before the commit, using the
            // model tolerance.
            var domainChanged = HasDomainChanged(previousDomain, windManager.SimulationDomain, doc.ModelAbsoluteTolerance);
            WindDiagnostics.Log("DomainCommand.Trigger", $"analysisMeshChanged={analysisMeshChanged}; baseMeshChanged={changed}; domainChanged={domainChanged}; newBaseMeshes={baseMeshes.Count}");
            // Analysis is triggered once, with flags saying which of analysis mesh, base meshes
            // and domain changed.
            if (analysisMeshChanged || changed || domainChanged)
                windManager.TriggerAnalysis(new ObjectManagementEventArgs {AnalysisMeshChanged = analysisMeshChanged, BaseMeshChanged = changed, DomainChanged = domainChanged});

            doc.Views.Redraw();
            WindDiagnostics.LogDocumentViews(doc, "DomainCommand.Views.Success");
            return Result.Success;
        }

        /// <summary>
        /// A change in validity counts as a change, and two invalid boxes count as unchanged.
        /// Otherwise the domain has changed if either corner moved farther than the tolerance,
        /// floored at ZeroTolerance. Squared distances avoid square roots: with tolerance 0.01 the
        /// limit is 0.0001, so a corner shift of 0.005 gives 0.000025 (unchanged) and 0.02 gives
        /// 0.0004 (changed).
        /// </summary>
        private static bool HasDomainChanged(BoundingBox previousDomain, BoundingBox currentDomain, double tolerance)
        {
            if (previousDomain.IsValid != currentDomain.IsValid)
                return true;

            if (!previousDomain.IsValid)
                return false;

            var effectiveTolerance = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var toleranceSquared = effectiveTolerance * effectiveTolerance;
            return previousDomain.Min.DistanceToSquared(currentDomain.Min) > toleranceSquared
                || previousDomain.Max.DistanceToSquared(currentDomain.Max) > toleranceSquared;
        }
    }
}
