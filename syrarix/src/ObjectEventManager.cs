/*
 * Turns Rhino document, command and undo/redo notifications into queued change records, then
 * applies them in one deferred pass to the analysis managers, the scene element manager and the
 * wind simulation domain. The handlers only classify each notification. They use shared flags and
 * counters to fold a replacement's delete and add, and a transform's re-added objects, into one
 * record before enqueueing it. OnEndCommand drains the queue when a command or outermost batch
 * ends, on the next Idle after scheduling, or through FlushQueuedEvents. Scheduling and flushing
 * hold off while a command, undo, redo or earlier pass is under way. After draining, it triggers
 * the active analyses, raises AnalysisTriggered and RhinoObjectsChanged, refreshes the wind helper
 * display and redraws; a later Idle callback then re-checks which objects fall inside the wind
 * simulation domain.
 */
using syrarix.Data;
using syrarix.Utils;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace syrarix
{
    public class ObjectEventManager : IDisposable
    {
        /// <summary>
        /// True only while OnEndCommand drains the queue, and reset in its finally block. Any call
        /// to OnEndCommand, scheduling or flushing that arrives meanwhile returns at once, so a
        /// second pass never starts inside the first.
        /// </summary>
        private bool _processingQueue;
        /// <summary>
        /// True while OnProcessQueueIdle is subscribed to RhinoApp.Idle. It keeps the handler from
        /// being added twice and tells CancelScheduledQueueProcessing whether there is anything to
        /// remove.
        /// </summary>
        private bool _queueProcessingScheduled;
        /// <summary>
        /// Set by OnBeginCommand and BeginBatch, and cleared by OnEndCommand, the outermost
        /// EndBatch and the end of an undo or redo. While it is set, events are only queued, never
        /// processed.
        /// </summary>
        private bool _duringCommand;
        /// <summary>
        /// These two flags are set between the begin and end notifications of an undo and of a
        /// redo. During either, undeleted objects that carry Syrarix user data are queued as
        /// Revived, and queue scheduling is held off.
        /// </summary>
        private bool _duringUndo;
        private bool _duringRedo;
        /// <summary>
        /// Set by OnObjectReplaced. The delete that follows is ignored, and the next add or
        /// undelete clears the flag, so a replacement is not also queued as a separate deletion and
        /// addition.
        /// </summary>
        private bool _beingReplaced;
        /// <summary>
        /// Number of object adds still expected from the current transform, set in
        /// OnBeforeTransformObjects. Each OnObjectAdded decrements it whether or not it is
        /// positive, so it can drop below zero. Only values above zero have any effect, and the
        /// next transform resets it.
        /// </summary>
        private int _beingTransformed;
        /// <summary>
        /// Same counting scheme for copies: it is set to the copied object count, and while it is
        /// positive each added object has its display mode override removed.
        /// </summary>
        private int _beingCopied;
        /// <summary>
        /// Nesting depth of open BeginBatch scopes. Selection notifications and queue draining wait
        /// until it is back at zero.
        /// </summary>
        private int _batchDepth;

        /// <summary>
        /// The analysis managers the queue is dispatched to. There is no getter and the setter
        /// rejects null, but the field starts out null, so the code below checks it for null before
        /// use.
        /// </summary>
        private AnalysisManagerCollection _listeners;
        internal AnalysisManagerCollection Listeners
        {
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Listeners cannot be null");
                }
                _listeners = value;
            }
        }

        /// <summary>
        /// Receives changes to tracked scene objects. While it is null, only the analysis managers
        /// see queued records and the tracked count in the progress total is zero.
        /// </summary>
        private syrarix.SceneGeneration.SceneElementManager _sceneElementManager;
        public syrarix.SceneGeneration.SceneElementManager SceneElementManger
        {
            get { return _sceneElementManager; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("SceneElementManger cannot be null");
                }
                _sceneElementManager = value;
            }
        }

        /// <summary>
        /// Opens a scope in which several document edits are treated as one command: selection
        /// notifications are muted and queued records wait. Dispose the returned object, for
        /// example with using, to close the scope. Scopes nest: two calls raise the depth to 2, and
        /// only the second disposal, which brings it back to 0, releases the queue.
        /// </summary>
        public IDisposable BeginBatch()
        {
            _batchDepth++;
            _duringCommand = true;
            return new BatchScope(this);
        }

        /// <summary>
        /// Closes one batch level. Only at depth zero does it clear the command flag, raise a
        /// single SelectionChangedDirect in place of those muted during the batch, and drain
        /// pending records at once through OnEndCommand. The null arguments make that call use the
        /// active document. The clamp keeps an extra disposal from leaving a negative depth.
        /// </summary>
        private void EndBatch()
        {
            _batchDepth--;
            if (_batchDepth <= 0)
            {
                _batchDepth = 0;
                _duringCommand = false;

                SelectionChangedDirect?.Invoke(this, EventArgs.Empty);

                if (_eventHandlingQueue.Count > 0)
                {
                    OnEndCommand(null, null);
                }
            }
        }

        /// <summary>
        /// Raised straight from the Rhino selection handlers, or once when a batch ends, without
        /// going through the queue.
        /// </summary>
        public event EventHandler SelectionChangedDirect;
        /// <summary>
        /// Raised after a queue pass whose progress total is above zero. It carries which mesh
        /// kinds and emitters changed, plus the changed and deleted ids.
        /// </summary>
        public event EventHandler<ObjectManagementEventArgs> AnalysisTriggered;
        /// <summary>
        /// Raised after a queue pass whenever the built argument reports changes, including passes
        /// that involved no analysis work.
        /// </summary>
        public event EventHandler<RhinoObjectsChangedEventArgs> RhinoObjectsChanged;

        /// <summary>
        /// FIFO of pending change records. Handlers append to it, OnEndCommand empties it, and
        /// SimulationDomainUpdate clears it when domain membership changed.
        /// </summary>
        private readonly Queue<EventHandlingArgs> _eventHandlingQueue = new Queue<EventHandlingArgs>();

        /// <summary>
        /// Subscribes to static Rhino events. These hold a reference to this instance until Dispose
        /// removes the handlers, so an undisposed instance stays alive and keeps reacting to
        /// documents.
        /// </summary>
        public ObjectEventManager()
        {
            // Rhino handlers

            RhinoDoc.SelectObjects += OnObjectsSelectionChanged;
            RhinoDoc.DeselectObjects += OnObjectsSelectionChanged;
            RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
            RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
            RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
            RhinoDoc.LayerTableEvent += OnLayerTableEvent;

            Command.BeginCommand += OnBeginCommand;
            Command.EndCommand += OnEndCommand;
            Command.UndoRedo += OnUndoRedo;
        }

        // Rhino Handlers

        private void OnObjectsSelectionChanged(object sender, RhinoObjectSelectionEventArgs e)
        {
            // Selection changes bypass the queue and are forwarded at once, except inside a batch,
            // where EndBatch raises one notification at the end instead.
            if (_batchDepth > 0)
            {
                return;
            }

            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("SelectedChangedEvent");
            }
            SelectionChangedDirect?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handled like an ordinary selection change: muted inside a batch and otherwise forwarded
        /// at once.
        /// </summary>
        private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (_batchDepth > 0)
            {
                return;
            }

            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("DeselectedAllEvent");
            }
            SelectionChangedDirect?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Classifies an added object; the copy counter, the transform counter and the replace flag
        /// are checked in that order. Example: copying 3 objects sets _beingCopied to 3, so the
        /// next three adds see 3, 2 and 1 and lose their display override, and a fourth sees 0 and
        /// leaves the counter at -1. An add not consumed by a transform and not completing a
        /// replacement is queued as Added.
        /// </summary>
        private void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("AddedEvent");
            }

            // Removing display overrides instance defined by just grip transformation for hard copies
            if (_beingCopied-- > 0)
            {
                var attr = e.TheObject.Attributes;
                attr.RemoveDisplayModeOverride();
                RhinoDoc.ActiveDoc.Objects.ModifyAttributes(e.ObjectId, attr, true);
            }

            // Adds counted by a pending transform are dropped, because OnBeforeTransformObjects
            // already queued one Transformed record covering those ids; any leftover replace flag
            // is cleared as well.
            if (_beingTransformed-- > 0)
            {
                _beingReplaced = false;
                return;
            }
            // An add that follows a replacement completes it; that replacement is already queued
            // as Replaced.
            if (_beingReplaced)
            {
                _beingReplaced = false;
                return;
            }

            EnqueueEvent(new EventHandlingArgs() { ObjectIds = new List<Guid> { e.ObjectId }, Operation = OperationEnum.Added });
        }

        /// <summary>
        /// Marks a replacement in progress and queues it under the old object's id. The flag is set
        /// even during a transform, so the delete and add that follow are still folded away. During
        /// a transform nothing more is queued, since the Transformed record is already waiting.
        /// </summary>
        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("ReplacedEvent");
            }

            _beingReplaced = true;

            if (_beingTransformed > 0)
            {
                return;
            }

            EnqueueEvent(new EventHandlingArgs() { ObjectIds = new List<Guid> { e.OldRhinoObject.Id }, Operation = OperationEnum.Replaced });
        }

        /// <summary>
        /// While a replacement is in progress, the deletion belongs to it and is dropped. The flag
        /// stays set for the add or undelete that follows.
        /// </summary>
        private void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine($"DeletedEvent, BeingReplaced ={_beingReplaced}");
            }

            if (_beingReplaced)
            {
                return;
            }

            EnqueueEvent(new EventHandlingArgs() { ObjectIds = new List<Guid> { e.ObjectId }, Operation = OperationEnum.Deleted });
        }

        /// <summary>
        /// Undeletes are queued in two cases. During a replacement, the undelete is queued as
        /// Undeleted and clears the flag. During undo or redo, an object with SyrarixObjectUserData
        /// is queued as Revived together with that data, because processing a Deleted record
        /// removed it from its listener, and only the stored membership can find the owner again.
        /// Any other undelete is ignored.
        /// </summary>
        private void OnUndeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("UndeletedEvent");
            }

            if (_beingReplaced)
            {
                EnqueueEvent(new EventHandlingArgs() { ObjectIds = new List<Guid> { e.ObjectId }, Operation = OperationEnum.Undeleted });
                _beingReplaced = false;
                return;
            }

            if (_duringUndo || _duringRedo)
            {
                if (e.TheObject.HasUserData)
                {
                    var data = e.TheObject.UserData.Find(typeof(SyrarixObjectUserData)) as SyrarixObjectUserData;

                    if (data != null)
                    {
                        EnqueueEvent(new EventHandlingArgs() { ObjectIds = new List<Guid> { e.ObjectId }, UserData = data, Operation = OperationEnum.Revived });
                    }
                }
            }
        }

        /// <summary>
        /// Builds one record for the whole transform before it happens. Owners of moved grips come
        /// first, and SplitIndex marks where they end; object ids follow only when the transform is
        /// valid and not the identity. Example: two moved grips on curve C plus a translation of A
        /// and B give ObjectIds [C, A, B] with SplitIndex 1. Processing then rebuilds only C from
        /// geometry and reuses the transform for A and B.
        /// </summary>
        private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("BeforeTransformEvent");
            }

            var grips = e.Grips;
            var objects = e.Objects;
            // Only grips flagged as moved count, and Distinct lists each owner once however many
            // of its grips moved. Like objectIds below, this is a lazy query that is enumerated
            // again at each use.
            var gripObjectIds = grips
                .Where(g => g.Moved == true)
                .Select(g => g.OwnerId)
                .Distinct();
            // Lazy query over e.Objects; Any, AddRange, ToList and Count below each enumerate it
            // again.
            var objectIds = objects.Select(o => o.Id);

            var eventArgs = new EventHandlingArgs()
            {
                ObjectIds = new List<Guid>(),
                Operation = OperationEnum.Transformed
            };

            // Grips
            if (gripObjectIds.Any())
            {
                eventArgs.ObjectIds.AddRange(gripObjectIds);
                eventArgs.SplitIndex = eventArgs.ObjectIds.Count;
            }

            // Objects
            if (objectIds.Any())
            {
                // An invalid or identity transform adds no object ids and leaves Transform at
                // Unset, so such objects are not treated as transformed.
                if (e.Transform.IsValid
                    && e.Transform != Transform.Identity)
                {
                    var xform = e.Transform;

                    eventArgs.ObjectIds.AddRange(objectIds);
                    eventArgs.Transform = xform;
                }
            }

            // Copy
            if (e.ObjectsWillBeCopied)
            {
                // A copy replaces the record built above. Grip owners are dropped, SplitIndex goes
                // back to 0 and only the ids being copied remain, tagged Copied, with the
                // transform kept if one was set. _beingCopied primes the display override cleanup
                // for the adds that follow. The early return leaves _beingTransformed untouched,
                // so those adds are still queued.
                eventArgs.SplitIndex = 0;
                eventArgs.ObjectIds = objectIds.ToList();
                eventArgs.Operation = OperationEnum.Copied;
                _beingCopied = eventArgs.ObjectIds.Count;
                EnqueueEvent(eventArgs);
                return;
            }

            // Transformation
            if (eventArgs.ObjectIds.Any())
            {
                // Arms the counter with the number of ids, grip owners included, so that many
                // following adds are dropped as parts of this transform. With no ids, nothing is
                // queued and the counter keeps its old value.
                _beingTransformed = eventArgs.ObjectIds.Count;
                EnqueueEvent(eventArgs);
            }
        }

        /// <summary>
        /// Queues an attribute change only when effective visibility or the Syrarix material value
        /// changed. If the layer changed, visibility comes from the old and new layers and the
        /// object's own Visible flag is ignored; otherwise the two Visible flags are compared.
        /// Example: moving a visible object from a shown layer to a hidden one gives wasVisible
        /// true and isVisible false, so it is queued. A colour or name edit alone queues nothing.
        /// </summary>
        private void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine($"AttrModifiedEvent");
            }

            Guid id = e.RhinoObject.Id;
            bool layerChanged = e.OldAttributes.LayerIndex != e.NewAttributes.LayerIndex;
            bool wasVisible = layerChanged
                ? e.Document.Layers[e.OldAttributes.LayerIndex].IsVisible
                : e.OldAttributes.Visible;
            bool isVisible = layerChanged
                ? e.Document.Layers[e.NewAttributes.LayerIndex].IsVisible
                : e.NewAttributes.Visible;
            // Ordinal comparison with null allowed: adding or removing the key counts as a change,
            // because ReadSyrarixMaterial returns null when the key is absent.
            bool materialChanged = !string.Equals(
                ReadSyrarixMaterial(e.OldAttributes),
                ReadSyrarixMaterial(e.NewAttributes),
                StringComparison.Ordinal);

            // The visibility pair and the material difference travel in one record. Processing
            // uses WasVisible and IsVisible to decide between changing BVH membership and only
            // refreshing optical properties.
            if (wasVisible != isVisible || materialChanged)
            {
                EnqueueEvent(new EventHandlingArgs()
                {
                    ObjectIds = new List<Guid> { id },
                    WasVisible = wasVisible,
                    IsVisible = isVisible,
                    Operation = OperationEnum.AttributesChange
                });
            }

            // Sin deslizadores de estaciones activas ya no hay criterios de poda derivados de atributos;
            // el refresco de patrones a nivel documento solo es necesario tras deshacer/rehacer.
            if (_duringUndo || _duringRedo)
            {
                // The check is made per modified object, so an undo that touches several
                // vegetation objects reapplies the season once for each of them.
                if (e.RhinoObject is syrarix.SceneGeneration.VegetationElement)
                {
                    syrarix.SceneGeneration.SeasonResolver.ApplyActiveSeasonToAllTrees();
                }
            }
        }

        /// <summary>
        /// Layer visibility is handled here directly rather than through the queue. Pending
        /// vegetation instances are discarded, the view is redrawn, analysis objects are re-synced
        /// to their effective visibility and, if any changed, the active analyses run again. A
        /// modification that leaves visibility unchanged returns early. Every other layer event
        /// then schedules a non-empty queue when no command is running.
        /// </summary>
        private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
        {
            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("LayerChangedEvent");
            }

            if (e.EventType == LayerTableEventType.Modified)
            {
                bool layerVisibilityChanged = e.OldState.IsVisible != e.NewState.IsVisible;
                if (!layerVisibilityChanged)
                {
                    return;
                }

                syrarix.SceneGeneration.VegetationInstancePool.DiscardPending();
                e.Document?.RedrawFast();

                if (SyncAnalysisVisibility(e.Document))
                {
                    TriggerActiveAnalysisAfterVisibilityChange();
                }
            }

            if (!_duringCommand && _eventHandlingQueue.Count > 0)
            {
                ScheduleQueueProcessingIfReady();
            }
        }

        /// <summary>
        /// Pushes the current visibility of every base and analysis mesh id into its listener, and
        /// returns true if any listener reported a change. ToArray snapshots both id lists before
        /// SetAnalysisObjectVisible is called on the same listener. With no listeners or no
        /// document it returns false at once.
        /// </summary>
        private bool SyncAnalysisVisibility(RhinoDoc doc)
        {
            if (_listeners == null || doc == null)
            {
                return false;
            }

            var analysisChanged = false;
            foreach (var listener in _listeners.Collection)
            {
                foreach (var id in listener.BaseMeshesIds.Concat(listener.AnalysisMeshesIds).ToArray())
                {
                    var isVisible = ResolveAnalysisObjectVisibility(doc, id);
                    if (listener.SetAnalysisObjectVisible(id, isVisible))
                    {
                        analysisChanged = true;
                    }
                }
            }

            return analysisChanged;
        }

        /// <summary>
        /// A visibility registered with the scene element manager for a vegetation object takes
        /// priority. Otherwise visibility is computed from the document object found by id.
        /// </summary>
        private bool ResolveAnalysisObjectVisibility(RhinoDoc doc, Guid id)
        {
            if (_sceneElementManager != null && _sceneElementManager.TryGetRegisteredVegetationVisibility(id, out bool isVisible))
            {
                return isVisible;
            }

            return syrarix.SceneGeneration.VegetationElement.IsEffectivelyVisible(doc.Objects.FindId(id));
        }

        /// <summary>
        /// Re-runs only the active analyses and flags both base and analysis meshes as changed,
        /// since a layer toggle can hide or show either kind.
        /// </summary>
        private void TriggerActiveAnalysisAfterVisibilityChange()
        {
            if (_listeners == null)
            {
                return;
            }

            var eventArgs = new ObjectManagementEventArgs
            {
                BaseMeshChanged = true,
                AnalysisMeshChanged = true
            };
            foreach (var listener in _listeners.ActiveCollection)
            {
                listener.TriggerAnalysis(eventArgs);
            }
        }

        /// <summary>
        /// Enqueueing always succeeds. Processing starts later, from Idle, once no command, undo,
        /// redo or pass is active.
        /// </summary>
        private void EnqueueEvent(EventHandlingArgs args)
        {
            _eventHandlingQueue.Enqueue(args);
            ScheduleQueueProcessingIfReady();
        }

        /// <summary>
        /// Subscribes the Idle handler at most once. If any blocking state holds, it does nothing,
        /// and the queue waits for the end of a command, batch, undo or redo, a layer event or a
        /// flush.
        /// </summary>
        private void ScheduleQueueProcessingIfReady()
        {
            if (_eventHandlingQueue.Count == 0 ||
                _processingQueue ||
                _duringCommand ||
                _duringUndo ||
                _duringRedo ||
                _queueProcessingScheduled)
            {
                return;
            }

            _queueProcessingScheduled = true;
            RhinoApp.Idle += OnProcessQueueIdle;
        }

        /// <summary>
        /// One-shot: the handler removes itself before deciding. If a command, undo, redo or pass
        /// became active since scheduling, or the queue emptied, it calls
        /// ScheduleQueueProcessingIfReady. Under those same conditions that call subscribes
        /// nothing, so the queue waits for the next end-of-command or end-of-undo path. Otherwise
        /// it drains the queue with null arguments, so the active document is used.
        /// </summary>
        private void OnProcessQueueIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnProcessQueueIdle;
            _queueProcessingScheduled = false;

            if (_processingQueue || _duringCommand || _duringUndo || _duringRedo || _eventHandlingQueue.Count == 0)
            {
                ScheduleQueueProcessingIfReady();
                return;
            }

            OnEndCommand(null, null);
        }

        /// <summary>
        /// Removes a pending Idle callback so that a queue drained synchronously is not drained
        /// again on the next Idle. Does nothing when no callback is scheduled.
        /// </summary>
        private void CancelScheduledQueueProcessing()
        {
            if (!_queueProcessingScheduled)
            {
                return;
            }

            RhinoApp.Idle -= OnProcessQueueIdle;
            _queueProcessingScheduled = false;
        }

        /// <summary>
        /// Drains the queue at once, for callers that need the results before Idle. Returns false
        /// without side effects when a pass, command, undo or redo is active or the queue is empty.
        /// Otherwise it cancels the pending Idle callback and returns true after the pass.
        /// </summary>
        internal bool FlushQueuedEvents()
        {
            if (_processingQueue || _duringCommand || _duringUndo || _duringRedo || _eventHandlingQueue.Count == 0)
            {
                return false;
            }

            CancelScheduledQueueProcessing();
            OnEndCommand(null, null);
            return true;
        }

        /// <summary>
        /// Se ejecuta en Idle después de procesar la cola, para que la pertenencia
        /// al dominio de simulación de viento use el BBox ya actualizado.
        /// </summary>
        private void SimulationDomainUpdate(object sender, EventArgs e)
        {
            // Unsubscribes first, so each registration made by OnEndCommand runs only once. When
            // membership changed, the wind manager's Add and Remove were called with analysis
            // triggering enabled. The queue is then cleared, discarding any records queued since
            // the pass.
            RhinoApp.Idle -= SimulationDomainUpdate;
            if (RefreshWindSimulationDomainMembership())
            {
                _eventHandlingQueue.Clear();
            }
        }

        /// <summary>
        /// Recomputes which document objects belong to the wind simulation domain and reconciles
        /// the wind manager's base meshes with them. Candidates are objects crossing the domain
        /// box, filtered by the manager, minus its analysis meshes and runtime analysis sources.
        /// Returns false with no listeners, no active document, a degenerate domain or an unchanged
        /// set; otherwise true.
        /// </summary>
        internal bool RefreshWindSimulationDomainMembership(bool triggerAnalysis = true)
        {
            var listeners = _listeners;
            var doc = RhinoDoc.ActiveDoc;
            if (listeners == null || doc == null)
            {
                return false;
            }

            var windManager = listeners.WindManager;
            var simulationDomain = windManager.SimulationDomain;
            // A nonzero IsDegenerate result means the box is not a proper solid box, and
            // membership is left alone.
            if (simulationDomain.IsDegenerate(2.3283064365386963e-10) != 0)
            {
                return false;
            }

            var baseIds = windManager.BaseMeshesIds.ToHashSet();
            var currentIds = windManager
                .FilterObjectIdsToSimulationDomain(doc, doc.GetObjectIdsCrossingBox(simulationDomain))
                .Except(windManager.AnalysisMeshesIds)
                .Except(windManager.GetRuntimeAnalysisSourceObjectIds())
                .ToHashSet();
            if (baseIds.SetEquals(currentIds))
            {
                return false;
            }

            // Runtime meshes are never removed here, even when outside the domain. Example: base
            // {A, B} against current {B, C} removes A with triggering off, because C is being
            // added. It then adds C with triggering on, so analysis is triggered once rather than
            // twice.
            var idsToRemove = baseIds
                .Where(id => !currentIds.Contains(id) && windManager.GetBaseMesh(id)?.IsRuntimeMesh != true)
                .ToArray();
            var idsToAdd = currentIds.Where(id => !baseIds.Contains(id)).ToList();

            if (idsToRemove.Length > 0)
            {
                windManager.Remove(idsToRemove, triggerAnalysis && idsToAdd.Count == 0);
            }

            if (idsToAdd.Count > 0)
            {
                var baseMeshes = new List<BaseMesh>(idsToAdd.Count);
                foreach (var id in idsToAdd)
                {
                    baseMeshes.Add(new BaseMesh(id));
                }
                windManager.Add(baseMeshes, triggerAnalysis);
            }

            // Returns true whenever the sets differed, even if every removal candidate was a
            // runtime mesh and nothing was actually added or removed.
            return true;
        }

        /// <summary>
        /// Returns null for missing attributes, a missing user dictionary or a missing key, so
        /// absence compares as its own value in OnModifyObjectAttributes.
        /// </summary>
        private static string ReadSyrarixMaterial(ObjectAttributes attributes)
        {
            var dict = attributes?.UserDictionary;
            if (dict == null || !dict.ContainsKey("SyrarixMaterial"))
            {
                return null;
            }

            return dict.GetString("SyrarixMaterial");
        }

        /// <summary>
        /// Reads the object's current attributes from the active document rather than the queued
        /// change, so it answers for the state at processing time. True for terrain objects and for
        /// objects whose user dictionary holds SyrarixMaterial; false when the object no longer
        /// exists.
        /// </summary>
        private static bool IsMaterialOrTerrainAttributeChange(Guid id)
        {
            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            if (obj == null)
            {
                return false;
            }

            if (SceneGeneration.TerrainElement.IsTerrainObject(obj))
            {
                return true;
            }

            var dict = obj.Attributes.UserDictionary;
            return dict != null && dict.ContainsKey("SyrarixMaterial");
        }

        /// <summary>
        /// The meter shows only when there is counted work, the queue is not made up solely of
        /// Transformed records, and at least one analysis is active. Example: a queue of two
        /// Transformed records hides it; adding one Deleted record shows it if an active analysis
        /// exists.
        /// </summary>
        private static bool ShouldShowQueueProgressMeter(AnalysisManagerCollection listeners, int totalCount, IEnumerable<EventHandlingArgs> queuedEvents)
        {
            // Las transformaciones de visualización no deben mostrar la barra de progreso:
            // se completan en milisegundos y la barra introduce una espera visible innecesaria.
            if (totalCount <= 0)
            {
                return false;
            }

            if (queuedEvents != null)
            {
                var isTransformOnly = queuedEvents.All(args => args.Operation == OperationEnum.Transformed);
                if (isTransformOnly)
                {
                    return false;
                }
            }

            // Rendimiento bajo demanda totalmente desactivado: modelo pasivo eliminado.
            // No fabricamos deformación ni mostramos progreso hasta rehacer análisis completo.
            var activeCollection = listeners?.ActiveCollection;
            if (activeCollection == null || activeCollection.Count == 0)
            {
                return false;
            }

            return true;
        }

        // Command Handlers

        private void OnBeginCommand(object sender, CommandEventArgs e)
        {
            // Marks a command in progress; events it raises are only queued until OnEndCommand.
            _duringCommand = true;
        }

        /// <summary>
        /// Drains the queue in one pass. EndBatch, the Idle callback and FlushQueuedEvents also
        /// call it with null arguments, in which case the active document is used. The command flag
        /// and any pending Idle callback are cleared in every case. The pass then stops early if a
        /// batch is open, a pass is already running or the queue is empty.
        /// </summary>
        private void OnEndCommand(object sender, CommandEventArgs e)
        {
            _duringCommand = false;
            CancelScheduledQueueProcessing();
            if (_batchDepth > 0 || _processingQueue || _eventHandlingQueue.Count == 0)
            {
                return;
            }

            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine($"Queue preparation, IsProcessing={_processingQueue}, Count={_eventHandlingQueue.Count}");
            }

            // Built before the loop dequeues anything, so it covers every record of this pass.
            var rhinoObjectsChangedArgs = BuildRhinoObjectsChangedArgs(_eventHandlingQueue);

            // Operaciones visuales
            var hasVisualChanges = _eventHandlingQueue.All(args =>
                args.Operation == OperationEnum.LayerChange ||
                args.Operation == OperationEnum.AttributesChange);

            var listeners = _listeners;
            var doc = e?.Document ?? RhinoDoc.ActiveDoc;
            var baseMeshChanged = false;
            var analysisMeshChanged = false;
            var emitterChanged = false;
            var previousProgress = -1;
            var processedCount = 0;

            // Determinar el porcentaje total
            var queuedIds = _eventHandlingQueue
                .SelectMany(args => args.ObjectIds)
                .Distinct()
                .ToList();
            var revivedCount = listeners != null
                ? _eventHandlingQueue.Count(a => a.Operation == OperationEnum.Revived)
                : 0;
            var emittersCount = listeners != null
                ? queuedIds.Sum(id => listeners.Collection.Count(listener => listener.ContainsEmitter(id)))
                : 0;
            var sceneElementManager = _sceneElementManager;
            var trackedCount = sceneElementManager != null
                ? queuedIds.Count(id => sceneElementManager.ContainsTrackedObject(id))
                : 0;
            // Per distinct id, the total adds the listeners holding it as a mesh, the listeners
            // holding it as an emitter and 1 if the scene element manager tracks it. It then adds
            // the number of Revived records. Example: one id held by two listeners, an emitter of
            // a third and tracked, with no revivals, gives 0 + 1 + 1 + 2 = 4. A total of zero
            // means nothing here refers to the queued ids.
            var totalCount = revivedCount + emittersCount + trackedCount +
                (listeners != null ? queuedIds.Sum(id => listeners.Collection.Count(listener => listener.ContainsKey(id))) : 0);
            var showQueueProgressMeter = ShouldShowQueueProgressMeter(listeners, totalCount, _eventHandlingQueue);

            var logVegetationTiming = ShouldProfileVegetationQueue(_eventHandlingQueue, doc, sceneElementManager);
            var queuedOperationsForLog = logVegetationTiming ? FormatQueueOperations(_eventHandlingQueue) : string.Empty;
            var stopwatchStart = logVegetationTiming ? Stopwatch.GetTimestamp() : 0;

            // Registered before the zero-total shortcut, so the wind domain is re-checked on the
            // next Idle after any pass that gets this far, even one with no analysis work.
            if (listeners != null)
            {
                RhinoApp.Idle += SimulationDomainUpdate;
            }

            // No analysis or scene element refers to the queued ids, so the records are dropped
            // without dispatch. RhinoObjectsChanged is still raised, but AnalysisTriggered, the
            // wind helper refresh and the redraw are skipped.
            if (totalCount == 0)
            {
                var earlyRhinoObjectsChangedTicks = 0L;
                _eventHandlingQueue.Clear();
                if (rhinoObjectsChangedArgs.HasChanges)
                {
                    var rhinoObjectsChangedStart = logVegetationTiming ? Stopwatch.GetTimestamp() : 0;
                    RhinoObjectsChanged?.Invoke(this, rhinoObjectsChangedArgs);
                    if (logVegetationTiming)
                    {
                        earlyRhinoObjectsChangedTicks = Stopwatch.GetTimestamp() - rhinoObjectsChangedStart;
                    }
                }
                if (logVegetationTiming)
                {
                    LogVegetationObjectEventQueue(
                        Stopwatch.GetTimestamp() - stopwatchStart,
                        queuedIds.Count,
                        0,
                        revivedCount,
                        emittersCount,
                        trackedCount,
                        queuedOperationsForLog,
                        0,
                        0,
                        earlyRhinoObjectsChangedTicks,
                        0,
                        0,
                        false);
                }
                return;
            }

            // From here to the finally block, re-entrant calls see a pass in progress and leave
            // new records queued. The while loop re-reads Count, so records added during the pass
            // are handled in this same pass.
            _processingQueue = true;
            var queueTicks = 0L;
            try
            {
                var queueStart = logVegetationTiming ? Stopwatch.GetTimestamp() : 0;
                if (showQueueProgressMeter)
                {
                    StatusBar.ShowProgressMeter(0, 100, "Processing", true, false);
                }

                // Every queued Transformed and Copied event's transform is checked. The result is
                // applied to every Transformed and Copied event in this pass.
                var hasNonUniformTransform = false;
                foreach (var queuedEvent in _eventHandlingQueue)
                {
                    if ((queuedEvent.Operation != OperationEnum.Transformed && queuedEvent.Operation != OperationEnum.Copied)
                        || queuedEvent.Transform == Transform.Unset)
                    {
                        continue;
                    }

                    var xform = queuedEvent.Transform;
                    const double tolerance = 2.3283064365386963e-10;
                    // Each axis scale is the length of one column of the upper-left 3x3 block. The
                    // test flags any scale other than 1, not only unequal ones. A move, rotation
                    // or mirror keeps all three at 1, while a uniform scale by 2 gives 2, 2, 2 and
                    // still sets the flag.
                    var sx = Math.Sqrt(xform.M00 * xform.M00 + xform.M10 * xform.M10 + xform.M20 * xform.M20);
                    var sy = Math.Sqrt(xform.M01 * xform.M01 + xform.M11 * xform.M11 + xform.M21 * xform.M21);
                    var sz = Math.Sqrt(xform.M02 * xform.M02 + xform.M12 * xform.M12 + xform.M22 * xform.M22);
                    hasNonUniformTransform = hasNonUniformTransform
                        || Math.Abs(sx - 1.0) > tolerance
                        || Math.Abs(sy - 1.0) > tolerance
                        || Math.Abs(sz - 1.0) > tolerance;
                }

                if (SyrarixData.CommandLineLogging)
                {
                    RhinoApp.WriteLine($"Entering queue! Processing {totalCount} elements."); 
                }

                // For each record, every listener sees all of its ids first, and then the scene
                // element manager sees the same ids.
                while (_eventHandlingQueue.Count > 0)
                {
                    // Consume and delete element from queue
                    var args = _eventHandlingQueue.Dequeue();

                    // Loop analysis
                    if (listeners != null)
                        foreach (AnalysisManager listener in listeners.Collection)
                        {
                            // Check what type of handling is required
                            AnalysisHandlingFlags flags = listener.AnalysisHandlingFlags;

                            // Loop over all Rhino object inside this args class
                            for (int m = 0; m < args.ObjectIds.Count; m++)
                            {
                                Guid guid = args.ObjectIds[m];

                                // Only update object belonging to a specific analysis
                                if (listener.ContainsKey(guid))
                                {
                                    // Any member id that is not one of the listener's analysis
                                    // meshes is treated as a base mesh, and this choice decides
                                    // which change flag the cases below set.
                                    bool baseMesh = !listener.AnalysisMeshesContainsKey(guid);

                                    switch (args.Operation)
                                    {
                                        case OperationEnum.Deselected:
                                            break;
                                        case OperationEnum.Selected:
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueSelected");
                                            }
                                            break;
                                        case OperationEnum.Replaced:
                                            // Only listeners that handle object modification apply
                                            // replacements. A disabled listener marks the mesh as
                                            // pending instead of rebuilding it.
                                            if ((flags & AnalysisHandlingFlags.ObjectModification) != 0)
                                            {
                                                if (baseMesh) baseMeshChanged = true;
                                                else analysisMeshChanged = true;

                                                if (listener.Enabled) { listener.RefreshAndReplaceInBVH(guid, !baseMesh, true); }
                                                else { listener[guid].HasPendingChanges = true; }
                                            }
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueReplaced");
                                            }
                                            break;
                                        // Deletions are applied whatever the handling flags. The
                                        // display override on an analysis mesh is lifted before
                                        // the mesh is removed without triggering analysis, which
                                        // runs after the pass.
                                        case OperationEnum.Deleted:
                                            // Triggers domain recalculation in the update above
                                            if (baseMesh) baseMeshChanged = true;
                                            else analysisMeshChanged = true;

                                            listener.GetAnalysisMesh(guid)?.OverrideDisplayAttributes(false);
                                            listener.Remove(guid, false);
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueDeleted");
                                            }
                                            break;
                                        // Undeletes also ignore the handling flags; the display
                                        // override is restored only for listeners that use one.
                                        case OperationEnum.Undeleted:
                                            if (listener.Enabled)
                                            {
                                                listener.RefreshAndReplaceInBVH(guid, !baseMesh, true);
                                                if (listener.Enabled && listener.UsesAnalysisMeshDisplayOverride)
                                                {
                                                    listener.GetAnalysisMesh(guid)?.OverrideDisplayAttributes(true);
                                                }
                                            }
                                            else
                                            {
                                                listener[guid].HasPendingChanges = true;
                                            }
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueUndeleted");
                                            }
                                            break;
                                        case OperationEnum.Transformed:
                                            if ((flags & AnalysisHandlingFlags.ObjectModification) != 0)
                                            {
                                                if (listener.Enabled)
                                                {
                                                    if (baseMesh) baseMeshChanged = true;
                                                    else analysisMeshChanged = true;

                                                    var mesh = listener[guid];
                                                    var degenerateTree = syrarix.SceneGeneration.VegetationElement.IsSourceAnchoredVegetation(doc?.Objects.FindId(guid));

                                                    // Clearing the dynamic state and the live transform
                                                    // leaves Xform as the only transform the refresh
                                                    // sees on this mesh.
                                                    mesh.IsDynamic = false;
                                                    mesh.DynamicXform = Transform.Identity;
                                                    // BaseMesh.Transform ya contiene el XForm del xformInfo (ej: TRZscale=3.4).
                                                    // No acumular ObjectTransform/GripTransform aquí: resultaría en scale=3.4²=11.56.
                                                    mesh.LiveAnalysisXform = Transform.Identity;

                                                    // Xform is set to Unset, forcing a rebuild from
                                                    // geometry, for source-anchored vegetation, for grip
                                                    // owners (indices below SplitIndex) and whenever any
                                                    // record in the pass scales. Otherwise the record's
                                                    // rigid transform is reused. Example: ObjectIds [C,
                                                    // A] with SplitIndex 1 and a pure move rebuilds C
                                                    // and moves A.
                                                    if (degenerateTree)
                                                    {
                                                        mesh.Xform = Transform.Unset;
                                                    }
                                                    else if (m < args.SplitIndex)
                                                    {
                                                        mesh.Xform = Transform.Unset;
                                                    }
                                                    else if (hasNonUniformTransform)
                                                    {
                                                        mesh.Xform = Transform.Unset;
                                                    }
                                                    else
                                                    {
                                                        mesh.Xform = args.Transform;
                                                    }

                                                    listener.RefreshAndReplaceInBVH(guid, !baseMesh, true);
                                                }
                                                else
                                                {
                                                    listener[guid].HasPendingChanges = true;
                                                }
                                            }
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueTransformed");
                                            }
                                            break;
                                        case OperationEnum.Copied:
                                            {
                                                // A disabled listener skips copies entirely, with no
                                                // pending mark, and the handling flags are not
                                                // checked. The ids are the copy sources, refreshed
                                                // with Identity unless the pass scales.
                                                if (!listener.Enabled)
                                                {
                                                    break;
                                                }

                                                var mesh = listener[guid];
                                                mesh.IsDynamic = false;
                                                if (hasNonUniformTransform)
                                                {
                                                    // Rhino still operates analysis meshes in unit coordinates.
                                                    // A non-uniform copy must be rebuilt from Rhino geometry rather than
                                                    // reusing the source BVH with two different rigid display transforms.
                                                    mesh.Xform = Transform.Unset;
                                                }
                                                else
                                                {
                                                    mesh.Xform = Transform.Identity;
                                                }
                                                listener.RefreshAndReplaceInBVH(guid, !baseMesh, true);
                                                break;
                                            }
                                        case OperationEnum.AttributesChange:
                                            // When visibility flipped and the listener reports a
                                            // real change, the matching mesh flag is set. Any
                                            // other attribute change, including a material change,
                                            // only refreshes optical properties and does not by
                                            // itself trigger analysis.
                                            if ((flags & AnalysisHandlingFlags.ObjectAttributesModification) != 0)
                                            {
                                                if (args.WasVisible != args.IsVisible && listener.SetAnalysisObjectVisible(guid, args.IsVisible))
                                                {
                                                    if (baseMesh) baseMeshChanged = true;
                                                    else analysisMeshChanged = true;
                                                }
                                                else
                                                {
                                                    listener.RefreshObjectOpticalProperties(guid);
                                                }
                                            }
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueAttrModified");
                                            }
                                            break;
                                        case OperationEnum.LayerChange:
                                            if((flags & AnalysisHandlingFlags.LayerModification) != 0)
                                            {
                                                // Hiding the layer removes the mesh from the BVH and
                                                // marks its user data invisible, and showing it
                                                // reverses both. Other combinations of the two flags
                                                // change nothing.
                                                if (args.WasVisible == true && args.IsVisible == false)
                                                {
                                                    listener[guid].SetUserDataVisibility(false);
                                                    listener.RemoveFromBVH(guid, true);
                                                    if (baseMesh) baseMeshChanged = true;
                                                    else analysisMeshChanged = true;
                                                }
                                                else if (args.WasVisible == false && args.IsVisible == true)
                                                {
                                                    listener[guid].SetUserDataVisibility(true);
                                                    listener.AddToBVH(guid, true);
                                                    if (baseMesh) baseMeshChanged = true;
                                                    else analysisMeshChanged = true;
                                                }
                                            }
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueLayerChanged");
                                            }
                                            break;
                                        default:
                                            if (SyrarixData.CommandLineLogging)
                                            {
                                                RhinoApp.WriteLine($"QueueUnknown EventArgs type: {args.GetType().Name}");
                                            }
                                            break;
                                    }
                                }
                                else
                                {
                                    // For ids the listener does not hold as meshes, the checks run
                                    // in order. An attribute change on a terrain or
                                    // material-tagged object refreshes optical properties. An
                                    // emitter change sets the emitter flag, and a deletion also
                                    // drops the emitter. A Revived record re-adds the object to
                                    // the listener named in its user data.
                                    if (args.Operation == OperationEnum.AttributesChange &&
                                        (flags & AnalysisHandlingFlags.ObjectAttributesModification) != 0 &&
                                        IsMaterialOrTerrainAttributeChange(guid))
                                    {
                                        listener.RefreshObjectOpticalProperties(guid);
                                    }
                                    // Handle objects that are emitters
                                    else if (listener.ContainsEmitter(guid))
                                    {
                                        switch (args.Operation)
                                        {
                                            case OperationEnum.Replaced:
                                                emitterChanged = true;
                                                break;
                                            case OperationEnum.Deleted:
                                                emitterChanged = true;
                                                listener.RemoveEmitter(guid);
                                                break;
                                            case OperationEnum.Transformed:
                                                emitterChanged = true;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    // Revive objects that came back in undo
                                    else if (args.Operation == OperationEnum.Revived &&
                                             args.UserData != null &&
                                             listener.Id == args.UserData.Membership)
                                    {
                                        // Add runs with IgnoreBVH true for an object stored as
                                        // hidden and false for a visible one, and the flag is
                                        // reset to false afterwards.
                                        listener.IgnoreBVH = !args.UserData.Visible;

                                        if (args.UserData.IsBaseMesh)
                                        {
                                            listener.Add(new BaseMesh(guid), false);
                                            baseMeshChanged = true;
                                        }
                                        else
                                        {
                                            // Recreated analysis meshes take the listener's
                                            // current Spacing.
                                            var analysisMesh = new AnalysisMesh(guid, listener.Spacing);
                                            listener.Add(analysisMesh, false);
                                            analysisMeshChanged = true;
                                        }

                                        if (listener.IgnoreBVH)
                                        {
                                            listener.IgnoreBVH = false;
                                        }

                                        if (SyrarixData.CommandLineLogging)
                                        {
                                            RhinoApp.WriteLine($"QueueObjectRevived");
                                        }
                                    }
                                }

                                // The counter advances once for each listener and id visited,
                                // whether or not the listener holds that id.
                                if (showQueueProgressMeter)
                                {
                                    processedCount++;

                                    ExtensionMethods.StatusBarUpdatePercentage(processedCount, totalCount, ref previousProgress, "Processing", "");
                                }
                            }
                        }

                    // Tracked scene objects are updated after the listeners for the same record.
                    // Transformed passes the record's transform, which stays Unset when only grips
                    // moved, and Replaced passes Unset. Attribute and layer changes pass IsVisible
                    // even when only the material changed.
                    if (sceneElementManager != null)
                    {
                        for (int m = 0; m < args.ObjectIds.Count; m++)
                        {
                            Guid guid = args.ObjectIds[m];
                            if (!sceneElementManager.ContainsTrackedObject(guid))
                            {
                                continue;
                            }

                            switch (args.Operation)
                            {
                                case OperationEnum.Replaced:
                                case OperationEnum.Transformed:
                                    sceneElementManager.OnTrackedObjectChanged(
                                        guid,
                                        args.Operation == OperationEnum.Transformed ? args.Transform : Transform.Unset);
                                    break;
                                case OperationEnum.Deleted:
                                    sceneElementManager.OnTrackedObjectDeleted(guid);
                                    break;
                                case OperationEnum.AttributesChange:
                                case OperationEnum.LayerChange:
                                    sceneElementManager.OnTrackedObjectVisibilityChanged(guid, args.IsVisible);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                if (SyrarixData.CommandLineLogging)
                {
                    RhinoApp.WriteLine("Queue done!");
                }

                if (logVegetationTiming)
                {
                    queueTicks = Stopwatch.GetTimestamp() - queueStart;
                }
            }
            finally
            {
                // If the loop threw, queueTicks was never set, so it is measured from the start of
                // the whole call instead.
                if (logVegetationTiming && queueTicks == 0)
                {
                    queueTicks = Stopwatch.GetTimestamp() - stopwatchStart;
                }

                if (SyrarixData.CommandLineLogging)
                {
                    RhinoApp.WriteLine($"Queue finalized!");
                }
                // Reset in finally, so an exception from a listener does not block later passes;
                // the progress meter is hidden here for the same reason.
                _processingQueue = false;

                if (showQueueProgressMeter)
                {
                    StatusBar.HideProgressMeter();
                    StatusBar.ClearMessagePane();
                }
            }

            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine($"Launching after Queue analysis");
            }

            // The ids come from the argument built before the loop, so analyses see the same
            // changed and deleted sets that RhinoObjectsChanged reports.
            var eventArgs = new ObjectManagementEventArgs()
            {
                AnalysisMeshChanged = analysisMeshChanged,
                BaseMeshChanged = baseMeshChanged,
                EmitterChanged = emitterChanged,
                ChangedObjectIds = rhinoObjectsChangedArgs.ChangedObjectIds,
                DeletedObjectIds = rhinoObjectsChangedArgs.DeletedObjectIds
            };

            long analysisTicks = 0;
            long analysisEventsTicks = 0;
            long rhinoObjectsChangedTicks = 0;
            long windHelperTicks = 0;
            long redrawTicks = 0;

            // Active analyses run when some record was not purely visual, or when any change flag
            // was set. Example: a material edit on a member mesh is visual and sets no flag, so
            // only its optical properties were refreshed and no analysis runs. AnalysisTriggered
            // is still raised.
            bool triggersAnalysis = analysisMeshChanged || baseMeshChanged || emitterChanged;
            if (listeners != null && (!hasVisualChanges || triggersAnalysis))
            {
                var analysisStart = logVegetationTiming ? Stopwatch.GetTimestamp() : 0;
                foreach (AnalysisManager activeAnalysis in listeners.ActiveCollection)
                {
                    activeAnalysis.TriggerAnalysis(eventArgs);
                }
                if (logVegetationTiming)
                {
                    analysisTicks = Stopwatch.GetTimestamp() - analysisStart;
                }
            }

            // Each timed step has an untimed twin, so Stopwatch reads happen only while vegetation
            // profiling is on.
            if (logVegetationTiming)
            {
                var analysisEventsStart = Stopwatch.GetTimestamp();
                AnalysisTriggered?.Invoke(this, eventArgs);
                analysisEventsTicks = Stopwatch.GetTimestamp() - analysisEventsStart;
            }
            else
            {
                AnalysisTriggered?.Invoke(this, eventArgs);
            }

            if (rhinoObjectsChangedArgs.HasChanges)
            {
                var rhinoObjectsChangedStart = logVegetationTiming ? Stopwatch.GetTimestamp() : 0;
                RhinoObjectsChanged?.Invoke(this, rhinoObjectsChangedArgs);
                if (logVegetationTiming)
                {
                    rhinoObjectsChangedTicks = Stopwatch.GetTimestamp() - rhinoObjectsChangedStart;
                }
            }

            if (logVegetationTiming)
            {
                var windHelperStart = Stopwatch.GetTimestamp();
                listeners?.WindManager?.RefreshAutomaticHelperObjectDisplay();
                windHelperTicks = Stopwatch.GetTimestamp() - windHelperStart;
            }
            else
            {
                listeners?.WindManager?.RefreshAutomaticHelperObjectDisplay();
            }

            if (logVegetationTiming)
            {
                var redrawStart = Stopwatch.GetTimestamp();
                doc?.RedrawFast();
                redrawTicks = Stopwatch.GetTimestamp() - redrawStart;
            }
            else
            {
                doc?.RedrawFast();
            }

            if (logVegetationTiming)
            {
                LogVegetationObjectEventQueue(
                    Stopwatch.GetTimestamp() - stopwatchStart,
                    queuedIds.Count,
                    totalCount,
                    revivedCount,
                    emittersCount,
                    trackedCount,
                    queuedOperationsForLog,
                    queueTicks,
                    analysisTicks + analysisEventsTicks,
                    rhinoObjectsChangedTicks,
                    windHelperTicks,
                    redrawTicks,
                    showQueueProgressMeter);
            }

            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine("After Queue processing redraw!");
            }
        }

        /// <summary>
        /// Profiling is on only when the vegetation log is enabled and at least one queued id is
        /// vegetation. An id counts as vegetation through the scene element manager, through the
        /// object's type, or through current or legacy vegetation user data, and the search stops
        /// at the first match.
        /// </summary>
        private static bool ShouldProfileVegetationQueue(IEnumerable<EventHandlingArgs> queuedEvents, RhinoDoc doc, syrarix.SceneGeneration.SceneElementManager sceneElementManager)
        {
            if (!syrarix.SceneGeneration.VegetationPerformanceLog.Enabled)
            {
                return false;
            }

            if (queuedEvents == null)
            {
                return false;
            }

            foreach (var objectId in queuedEvents.SelectMany(args => args.ObjectIds))
            {
                if (sceneElementManager?.GetElement<syrarix.SceneGeneration.VegetationElement>(objectId) != null)
                {
                    return true;
                }

                var rhinoObject = doc?.Objects.FindId(objectId);
                if (rhinoObject is syrarix.SceneGeneration.VegetationElement)
                {
                    return true;
                }

                if (syrarix.SceneGeneration.VegetationElement.TryGetUserData(rhinoObject, out _)
                    || syrarix.SceneGeneration.VegetationElement.TryGetLegacyUserData(rhinoObject, out _))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts records per operation in order of first appearance, for example
        /// "Transformed:2,Deleted:1".
        /// </summary>
        private static string FormatQueueOperations(IEnumerable<EventHandlingArgs> queuedEvents)
        {
            if (queuedEvents == null)
            {
                return string.Empty;
            }

            return string.Join(",", queuedEvents
                .GroupBy(args => args.Operation)
                .Select(group => $"{group.Key}:{group.Count()}"));
        }

        /// <summary>
        /// Formats with the invariant culture, so timings always use a dot and three decimals. Any
        /// exception from writing the line is swallowed, so logging cannot break the queue pass.
        /// </summary>
        private static void LogVegetationObjectEventQueue(
            long elapsedTicks,
            int queuedObjectCount,
            int totalCount,
            int revivedCount,
            int emittersCount,
            int trackedCount,
            string operations,
            long queueTicks,
            long analysisTicks,
            long rhinoObjectsChangedTicks,
            long windHelperTicks,
            long redrawTicks,
            bool progressMeter)
        {
                var elapsedMs = TicksToMs(elapsedTicks);
                var message = string.Format(
                    CultureInfo.InvariantCulture,
                    "[Vegetation] object event queue: total={0:0.000} ms; queuedObjects={1}; totalCount={2}; revived={3}; emitters={4}; tracked={5}; ops={6}; queue={7:0.000}; analysisEvents={8:0.000}; rhinoObjectsChanged={9:0.000}; windHelper={10:0.000}; redraw={11:0.000}; progressMeter={12}",
                    elapsedMs,
                    queuedObjectCount,
                    totalCount,
                    revivedCount,
                    emittersCount,
                    trackedCount,
                    operations,
                    TicksToMs(queueTicks),
                    TicksToMs(analysisTicks),
                    TicksToMs(rhinoObjectsChangedTicks),
                    TicksToMs(windHelperTicks),
                    TicksToMs(redrawTicks),
                    progressMeter);
                try
                {
                    RhinoApp.WriteLine(message);
                }
                catch
                {
                }
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second. Example: at a frequency of 10,000,000, 25,000
        /// ticks give 2.5 ms.
        /// </summary>
        private static double TicksToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Begin and end notifications set and clear the undo and redo flags independently. When
        /// either ends, the command flag is cleared too, and the queue held back during the
        /// operation is scheduled for the next Idle.
        /// </summary>
        private void OnUndoRedo(object sender, UndoRedoEventArgs e)
        {
            if (e.IsBeginUndo)
            {
                _duringUndo = true;
            }
            if (e.IsEndUndo)
            {
                _duringUndo = false;
            }

            if (e.IsBeginRedo)
            {
                _duringRedo = true;
            }
            if (e.IsEndRedo)
            {
                _duringRedo = false;
            }

            if (e.IsEndUndo || e.IsEndRedo)
            {
                _duringCommand = false;
                ScheduleQueueProcessingIfReady();
            }

            if (SyrarixData.CommandLineLogging)
            {
                RhinoApp.WriteLine($"BeginUndo {e.IsBeginUndo}, EndUndo {e.IsEndUndo}, BeginRedo {e.IsBeginRedo}, EndRedo {e.IsEndRedo}");
            }
        }

        /// <summary>
        /// Collects the ids of added, replaced, undeleted, revived, transformed and deleted records
        /// into sets, so an id is reported once however many records name it. Deleted ids go into
        /// both arrays. Copied, attribute, layer and selection records contribute nothing.
        /// </summary>
        private static RhinoObjectsChangedEventArgs BuildRhinoObjectsChangedArgs(IEnumerable<EventHandlingArgs> queuedArgs)
        {
            var changedObjectIds = new HashSet<Guid>();
            var deletedObjectIds = new HashSet<Guid>();

            foreach (var queuedArg in queuedArgs)
            {
                switch (queuedArg.Operation)
                {
                    case OperationEnum.Added:
                    case OperationEnum.Replaced:
                    case OperationEnum.Undeleted:
                    case OperationEnum.Revived:
                    case OperationEnum.Transformed:
                        foreach (var objectId in queuedArg.ObjectIds)
                        {
                            changedObjectIds.Add(objectId);
                        }
                        break;

                    case OperationEnum.Deleted:
                        foreach (var objectId in queuedArg.ObjectIds)
                        {
                            changedObjectIds.Add(objectId);
                            deletedObjectIds.Add(objectId);
                        }
                        break;
                }
            }

            return new RhinoObjectsChangedEventArgs
            {
                ChangedObjectIds = changedObjectIds.ToArray(),
                DeletedObjectIds = deletedObjectIds.ToArray()
            };
        }

        /// <summary>
        /// Cancels the pending queue callback and the domain refresh, then removes every handler
        /// the constructor added. Records still in the queue are left unprocessed.
        /// </summary>
        public void Dispose()
        {
            CancelScheduledQueueProcessing();
            RhinoApp.Idle -= SimulationDomainUpdate;

            RhinoDoc.SelectObjects -= OnObjectsSelectionChanged;
            RhinoDoc.DeselectObjects -= OnObjectsSelectionChanged;
            RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.UndeleteRhinoObject -= OnUndeleteRhinoObject;
            RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
            RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;

            Command.BeginCommand -= OnBeginCommand;
            Command.EndCommand -= OnEndCommand;
            Command.UndoRedo -= OnUndoRedo;
        }

        /// <summary>
        /// One queued change. Transform defaults to Unset, which processing treats as having no
        /// reusable transform. SplitIndex counts the leading ids that are grip owners. WasVisible
        /// and IsVisible come from attribute changes, and UserData is set only on Revived records.
        /// </summary>
        private class EventHandlingArgs : EventArgs
        {
            public OperationEnum Operation { get; set; }
            public List<Guid> ObjectIds { get; set; }
            public Transform Transform { get; set; } = Transform.Unset;
            public int SplitIndex { get; set; }
            public bool WasVisible { get; set; }
            public bool IsVisible { get; set; }
            public bool QuitEarly { get; set; }
            public SyrarixObjectUserData UserData { get; set; }
        }

        /// <summary>
        /// Returned by BeginBatch; each Dispose call closes one batch level.
        /// </summary>
        private sealed class BatchScope : IDisposable
        {
            private readonly ObjectEventManager _owner;

            public BatchScope(ObjectEventManager owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner.EndBatch();
            }
        }

        /// <summary>
        /// The operations a queued record can carry; processing switches on them once per listener
        /// and once per tracked scene element.
        /// </summary>
        private enum OperationEnum
        {
            Selected,
            Deselected,
            Added,
            Replaced,
            Deleted,
            Undeleted,
            Revived,
            Transformed,
            Copied,
            AttributesChange,
            LayerChange
        }
    }
}
