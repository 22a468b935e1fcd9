/*
 * Keeps a modifier stack and a draggable list of expander views in step, and builds the settings
 * panel for each kind of modifier. Changes to the stack's collection (add, remove, replace, move,
 * reset) are mirrored into the view list by index. Drag reorders in the view list are pushed back
 * into the stack. Two suppression flags stop each side from echoing the other's change back. Edits
 * that change a modifier record an undo snapshot through the undo service first: toggling,
 * removing, clearing, dragging a slider and adding. SetInput stores the data state and runs the
 * stack on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using syrarix.Core.ModifierStack;
using syrarix.Core.ModifierStack.Geometry;
using SkiaSharp;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Controls;
using syrarix.UI.Core;
using Control = syrarix.UI.Core.Control;
using Label = syrarix.UI.Core.Label;
using Panel = syrarix.UI.Core.Panel;

namespace syrarix.UI.Adapters
{
    /// <summary>
    /// Sits between a ModifierStack and a Draggable list. The constructor only wires events and
    /// builds no views, so modifiers already in the stack get views through RebuildViews. The
    /// index-based handlers assume that view i in _uiControl.Items belongs to stack item i.
    /// </summary>
    public class StackUiAdapter
    {
        /// <summary>
        /// Decides the modifier order; the view list is rebuilt from it and kept aligned with it by
        /// index.
        /// </summary>
        private readonly ModifierStack _stack;
        /// <summary>
        /// Its Items collection holds one view per modifier, in stack order, each made by
        /// CreateModifierView.
        /// </summary>
        private readonly Draggable _uiControl;
        private readonly IStackUndoService _undoService;
        /// <summary>
        /// Cleans up document geometry and selects objects. Sculpt and road features are reached
        /// only when it also implements ISculptTool or IRoadEditingAdapter.
        /// </summary>
        private readonly ITerrainAdapter _terrainAdapter;


        // Callbacks invoked when the user picks curves or structures for a modifier.
        private readonly Action<CutHoleModifier> _onPickCutCurve;
        private readonly Action<SlopeCutModifier> _onPickSlopeCutCurve;
        private readonly Action<EmbedStructureModifier> _onPickStructure;
        /// <summary>
        /// May be null because the constructor parameter defaults to null; every call site uses
        /// ?.Invoke.
        /// </summary>
        private readonly Action<LandCoverLayerModifier> _onPickLandCoverCurves;

        // Input data state — set externally, not part of the modifier stack.
        private IStackDataState _currentState;

        // Flag to prevent circular updates between Stack and UI
        private bool _suppressStackEvents;
        /// <summary>
        /// _suppressUiEvents is set while this class edits _uiControl.Items itself, so
        /// OnUiCollectionChanged ignores those edits. _suppressStackEvents is set while a UI drag
        /// is being copied into the stack, so OnStackCollectionChanged ignores the resulting stack
        /// event.
        /// </summary>
        private bool _suppressUiEvents;

        /// <summary>
        /// Stores the collaborators, attaches the undo service to the stack, then subscribes to
        /// both collections. The land cover pick callback is optional; the others are invoked
        /// null-conditionally as well.
        /// </summary>
        public StackUiAdapter(
            ModifierStack stack,
            Draggable uiControl,
            IStackDataState initialState,
            IStackLogService logger,
            IStackUndoService undoService,
            ITerrainAdapter terrainAdapter,
            Action<CutHoleModifier> onPickCutCurve,
            Action<SlopeCutModifier> onPickSlopeCutCurve,
            Action<EmbedStructureModifier> onPickStructure,
            Action<LandCoverLayerModifier>? onPickLandCoverCurves = null)
        {
            _stack = stack;
            _uiControl = uiControl;
            _currentState = initialState;
            _undoService = undoService;
            _terrainAdapter = terrainAdapter;
            _onPickCutCurve = onPickCutCurve;
            _onPickSlopeCutCurve = onPickSlopeCutCurve;
            _onPickStructure = onPickStructure;
            _onPickLandCoverCurves = onPickLandCoverCurves;
            // Attached before any handler can fire, so the first recorded edit already has a stack
            // to snapshot.
            _undoService.Attach(_stack);

            _stack.CollectionChanged += OnStackCollectionChanged;
            _uiControl.Items.CollectionChanged += OnUiCollectionChanged;
        }

        /// <summary>
        /// Reverses the two subscriptions made in the constructor, then disposes every view.
        /// Because unsubscription comes first, the Clear inside DisposeViews no longer reaches
        /// OnUiCollectionChanged.
        /// </summary>
        public void Detach()
        {
            _stack.CollectionChanged -= OnStackCollectionChanged;
            _uiControl.Items.CollectionChanged -= OnUiCollectionChanged;
            DisposeViews();
        }

        /// <summary>
        /// Disposes every view, then empties the list. The loop walks a ToArray snapshot, not the
        /// live Items collection.
        /// </summary>
        private void DisposeViews()
        {
            foreach (var child in _uiControl.Items.ToArray())
                child.Dispose();
            _uiControl.Items.Clear();
        }

        /// <summary>
        /// Discards all views and creates one per modifier in stack order. Unlike the Add path in
        /// OnStackCollectionChanged, these views are not forced open.
        /// </summary>
        public void RebuildViews()
        {
            // Raised for the whole rebuild so that the Clear and Add calls are not read as user
            // edits.
            _suppressUiEvents = true;
            try
            {
                DisposeViews();
                foreach (var mod in _stack)
                {
                    _uiControl.Items.Add(CreateModifierView(mod));
                }
            }
            finally
            {
                _suppressUiEvents = false;
            }
        }

        /// <summary>
        /// Mirrors one stack change into the view list, keeping the view at index i paired with
        /// stack item i. UI events are suppressed throughout so these edits are not pushed back
        /// into the stack.
        /// </summary>
        private void OnStackCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A stack Move started by a UI drag lands here. The view list already has that order,
            // so repeating it would displace another view.
            if (_suppressStackEvents) return;

            _suppressUiEvents = true;
            try
            {
                if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
                {
                    // Consecutive items go to consecutive slots. For example, two modifiers added
                    // at index 0 get views at 0 and 1. A negative start index, or one past the end
                    // of the list, appends the view instead.
                    int index = e.NewStartingIndex;
                    foreach (IModifier mod in e.NewItems)
                    {
                        Control view = CreateModifierView(mod);
                        // Modifiers added while the adapter is live open expanded, so a newly
                        // added modifier shows its settings immediately.
                        if (view is DraggableExpander dexp) dexp.IsExpanded = true;
                        if (index >= 0 && index <= _uiControl.Items.Count)
                            _uiControl.Items.Insert(index++, view);
                        else
                            _uiControl.Items.Add(view);
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
                {
                    // Each removed item takes out the view at OldStartingIndex. For a block of two
                    // removed at index 3, the first pass removes view 3 and the second removes the
                    // view that has just shifted into slot 3.
                    foreach (object item in e.OldItems)
                    {
                        var _ = (IModifier)item;
                        // Remove corresponding UI control at same index
                        if (e.OldStartingIndex >= 0 && e.OldStartingIndex < _uiControl.Items.Count)
                        {
                            // Dispose runs while the view is still in the list, then the slot is
                            // removed. Out-of-range indices are skipped.
                            _uiControl.Items[e.OldStartingIndex].Dispose();
                            _uiControl.Items.RemoveAt(e.OldStartingIndex);
                        }
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Replace)
                {
                    // Each replaced modifier gets a fresh view at NewStartingIndex + i. The old
                    // view is disposed and its slot overwritten. Slots outside the current list
                    // are left as they are.
                    if (e.NewItems != null && e.OldItems != null)
                    {
                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            var newMod = (IModifier)e.NewItems[i];
                            int idx = e.NewStartingIndex + i;
                            if (idx >= 0 && idx < _uiControl.Items.Count)
                            {
                                var view = CreateModifierView(newMod);
                                _uiControl.Items[idx].Dispose();
                                _uiControl.Items[idx] = view;
                            }
                        }
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Move)
                {
                    // Moves the existing view rather than rebuilding it, so its bindings and
                    // expanded state travel with the modifier.
                    _uiControl.Items.Move(e.OldStartingIndex, e.NewStartingIndex);
                }
                else if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    // Views are only disposed here. Views for whatever the stack holds afterwards
                    // come from a later RebuildViews.
                    DisposeViews();
                }
            }
            finally
            {
                _suppressUiEvents = false;
            }
        }

        /// <summary>
        /// Only Move is copied back into the stack. Removal is driven from the stack side: the
        /// remove button calls _stack.Remove, and OnStackCollectionChanged then drops the view.
        /// </summary>
        private void OnUiCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_suppressUiEvents) return;

            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // Reorder in Stack
                _undoService.RecordUndo("Reorder Modifiers");
                // Without this flag the stack's own Move event would call Items.Move again. After
                // a drag from 2 to 0, that second Move(2, 0) would shift a different view to the
                // top.
                _suppressStackEvents = true;
                try
                {
                    _stack.Move(e.OldStartingIndex, e.NewStartingIndex);
                }
                finally
                {
                    _suppressStackEvents = false;
                }
            }
        }

        // --- Helper to create UI Control from Modifier ---

        public Control CreateModifierView(IModifier mod)
        {
            // Builds the non-editable, default-font option labels used by the fuse segmented
            // toggle.
            Label FuseOptionLabel(string text) => new Label(text)
            {
                Font = LabelFont.Default,
                IsEditable = false
            };

            // Name label
            var nameLabel = new Label(mod.Name)
            {
                IsEditable = false,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                OverrideTextColor = StyleManager.GetColor(ColorKey.TextPrimary),
                Font = LabelFont.Highlight,
            };
            // The braced block below is only a scope; it sets sizing, tint and alignment on the
            // icon instance just created.
            var eyeIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Modifier_Eye.svg");
            {
                eyeIcon.FixedWidth = 10;
                eyeIcon.FixedHeight = 10;
                eyeIcon.TintColor = StyleManager.GetColor(ColorKey.TextSecondary);
                eyeIcon.VerticalAlignment = VerticalAlignment.Center;
                eyeIcon.HorizontalAlignment = HorizontalAlignment.Center;
            }
            var enableBtn = new Button(eyeIcon)
            {
                IsToggle = true,
                FixedWidth = 20,
                FixedHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                OffColor = SKColors.Transparent,
                Padding = new Padding(3),
                CornerRadius = 4,
            };
            // A click records a snapshot. The toggle's on/off state itself comes from
            // mod.EnabledBinding through SetBinding.
            enableBtn.Clicked.Subscribe(_ => _undoService.RecordUndo("Toggle Modifier"));
            enableBtn.SetBinding(mod.EnabledBinding);

            // Remove button
            var removeIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Modifier_Delete.svg");
            {
                removeIcon.FixedWidth = 8;
                removeIcon.FixedHeight = 8;
                removeIcon.TintColor = StyleManager.GetColor(ColorKey.TextSecondary);
                removeIcon.VerticalAlignment = VerticalAlignment.Center;
                removeIcon.HorizontalAlignment = HorizontalAlignment.Center;
            }
            var removeBtn = new Button(removeIcon)
            {
                FixedWidth = 20,
                FixedHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                OffColor = SKColors.Transparent,
                Padding = new Padding(3),
                CornerRadius = 4,
            };

            // Records undo, then releases what the modifier holds outside the stack according to
            // its concrete type, then removes it from the stack. The stack's Remove event reaches
            // OnStackCollectionChanged, which disposes this expander.
            removeBtn.Clicked.Subscribe(_ =>
            {
                _undoService.RecordUndo("Remove Modifier");
                // Clean up stale edit curve / embedded structure before removing
                // the modifier — otherwise the backing geometry keeps visualizing orphaned
                // geometry on screen.
                if (mod is CutHoleModifier cutMod)
                {
                    // Cut-hole and slope-cut modifiers both release their curve through
                    // CleanUpCutModifier, keyed by CurveObjectId.
                    _terrainAdapter?.CleanUpCutModifier(cutMod.CurveObjectId);
                }
                else if (mod is SlopeCutModifier slopeMod)
                {
                    _terrainAdapter?.CleanUpCutModifier(slopeMod.CurveObjectId);
                }
                else if (mod is EmbedStructureModifier embedMod)
                {
                    _terrainAdapter?.CleanUpStructureModifier(embedMod.StructureObjectId);
                    // The structure is cleaned up by id before Dispose, while StructureObjectId
                    // can still be read.
                    embedMod.Dispose();
                }
                else if (mod is CorridorModifier roadMod)
                {
                    // ToList hands the adapter a separate list of ids rather than the modifier's
                    // own sequence.
                    _terrainAdapter?.CleanUpRoadCurves(roadMod.CurveObjectIds.ToList());
                }
                else if (mod is SculptModifier sculptMod)
                {
                    // Stop a live sculpt session on this modifier before the stack drops it.
                    if (_terrainAdapter is ISculptTool sculptTool &&
                        ReferenceEquals(sculptTool.ActiveModifier, sculptMod))
                        sculptTool.StopSculpt();
                    // Stopping the session first means the tool's ActiveModifier no longer refers
                    // to the modifier being disposed.
                    sculptMod.Dispose();
                }
                // Runs last, after all cleanup, so handlers reacting to the stack change see a
                // modifier that has already been released.
                _stack.Remove(mod);
            });

            // Header row: enable and remove buttons on the right
            var headerRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 2
            };
            headerRow.AddChild(enableBtn);
            headerRow.AddChild(removeBtn);

            var headerContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4,
                ChildAlignment = LayoutAlignment.Stretch,
            };
            headerContent.AddChild(nameLabel);
            headerContent.AddChild(headerRow);

            // The header holds the name and the enable/remove buttons; Content receives the rows
            // specific to the modifier type. The method returns this expander as the view.
            // OnStackCollectionChanged and GetOrCreateRoadNetwork open it by testing for
            // DraggableExpander.
            var expander = new DraggableExpander(headerContent)
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.Surface).WithAlpha(120),
                CornerRadius = 4,
                Padding = new Padding(0, 4, 8, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };

            expander.Content.Spacing = Settings.ContentSpacing;
            expander.Content.Padding = new Padding(8, 4, 0, 0);

            // The sculpt panel is built only when the terrain adapter also implements ISculptTool;
            // otherwise a sculpt modifier gets an empty content area.
            if (mod is SculptModifier sculpt && _terrainAdapter is ISculptTool sculptTool)
            {
                var label = new Label("") { IsEditable = false };
                var actionLabel = new Label("Sculpt") { IsEditable = false };
                var button = new Button(actionLabel)
                {
                    FixedHeight = Settings.SliderHeight
                };

                // Recomputes both texts from the tool's active modifier and the stroke count.
                // Inactive with 3 strokes gives "Resume sculpting" and "3 strokes". With 0 strokes
                // it gives "Start sculpting" and "0 strokes". When active it shows "Done" and the
                // tool's Status.
                void Update(object? sender, EventArgs args)
                {
                    var isActive = ReferenceEquals(sculptTool.ActiveModifier, sculpt);
                    actionLabel.Text = isActive
                        ? "Done"
                        : sculpt.StrokeCount > 0 ? "Resume sculpting" : "Start sculpting";
                    label.Text = isActive
                        ? sculptTool.Status
                        : $"{sculpt.StrokeCount} strokes";
                }

                // A single button toggles the session: it stops sculpting if this modifier is
                // active, otherwise it starts on the adapter's selected mesh.
                button.Clicked.Subscribe(_ =>
                {
                    if (ReferenceEquals(sculptTool.ActiveModifier, sculpt))
                        sculptTool.StopSculpt();
                    else
                        sculptTool.StartSculpt(_terrainAdapter.SelectedMeshId, sculpt);
                });

                // Refreshes the texts whenever the tool changes; the matching unsubscription is
                // handed to the expander's TrackDispose.
                sculptTool.Changed += Update;
                expander.TrackDispose(() => sculptTool.Changed -= Update);

                // The PropertyChanged adapter is kept in a variable so the same delegate instance
                // can be removed in the tracked disposal.
                PropertyChangedEventHandler update = (_, __) => Update(null, EventArgs.Empty);
                sculpt.PropertyChanged += update;
                expander.TrackDispose(() => sculpt.PropertyChanged -= update);

                expander.Content.AddChild(label);
                expander.Content.AddChild(button);
                // Initial call so the texts are right before either event fires.
                Update(null, EventArgs.Empty);
            }
            else if (mod is RemeshModifier remesh)
            {
                // Slider limits are a target edge length from 0.1 m with no upper bound, 1 to 10
                // iterations, and a crease angle from 0 to 180 degrees.
                expander.Content.AddLabelAndSlider(remesh.TargetEdgeLength.Name, remesh.TargetEdgeLength.WithSliderSettingsLimits(0.1, double.PositiveInfinity), new UnitBinding { Unit = Unit.Meter }, 0.01f);
                expander.Content.AddLabelAndSlider(remesh.Iterations.Name, remesh.Iterations.WithSliderSettingsLimits(1, 10));
                expander.Content.AddLabelAndSlider(remesh.CreaseAngle.Name, remesh.CreaseAngle.WithSliderSettingsLimits(0, 180), new UnitBinding { Unit = Unit.Degree });
            }
            else if (mod is EmbedStructureModifier embedMod)
            {
                // A 0/1 count that tells the SelectionButton whether a structure is set.
                var structureCount = new NumericalBinding
                {
                    CurrentValue = embedMod.HasStructure ? 1 : 0,
                    MinValue = 0,
                    MaxValue = 1
                };
                var selectStructureBtn = new SelectionButton("structure")
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    FixedHeight = Settings.SliderHeight,
                    ObjectCount = structureCount,
                    TooltipAnchor = Anchor.Bottom,
                    TooltipOffset = new SizeF(0f, -5f),
                    TooltipText = "Select an open structure mesh",
                    RemoveTooltipText = "Replace structure",
                    AddTooltipText = "Select structure",
                    ClearTooltipText = "Clear structure",
                };
                // Both remove and add hand the modifier to the pick callback, so replacing a
                // structure means picking a new one.
                selectStructureBtn.RemoveClicked.Subscribe(_ => _onPickStructure?.Invoke(embedMod));
                selectStructureBtn.AddClicked.Subscribe(_ => _onPickStructure?.Invoke(embedMod));
                // Cleans up by the current StructureObjectId before ClearStructure, then zeroes
                // the count so the button shows the empty state at once.
                selectStructureBtn.ClearClicked.Subscribe(_ =>
                {
                    _undoService.RecordUndo("Clear Embedded Structure");
                    _terrainAdapter?.CleanUpStructureModifier(embedMod.StructureObjectId);
                    embedMod.ClearStructure();
                    structureCount.CurrentValue = 0;
                });
                // Updates the count when HasStructure changes by other routes, such as the pick
                // callback.
                embedMod.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(EmbedStructureModifier.HasStructure))
                        structureCount.CurrentValue = embedMod.HasStructure ? 1 : 0;
                };

                expander.Content.AddLabelAndControls("Structure", selectStructureBtn);
                expander.Content.AddLabelAndSlider(embedMod.CutSlopeAngle.Name, embedMod.CutSlopeAngle.WithSliderSettingsLimits(1, 90), new UnitBinding { Unit = Unit.Degree });
                expander.Content.AddLabelAndSlider(embedMod.FillSlopeAngle.Name, embedMod.FillSlopeAngle.WithSliderSettingsLimits(1, 90), new UnitBinding { Unit = Unit.Degree });

                // Fuse selector — presented as an off/active choice.
                var fuseMode = new NumericalBinding
                {
                    CurrentValue = embedMod.FuseEnabled.Active ? 1 : 0,
                    MinValue = 0,
                    MaxValue = 1,
                    Increment = 1
                };
                // A guard shared by the two handlers below. Choosing Active sets the flag, records
                // undo and sets FuseEnabled.Active; the flag then makes FuseEnabled's change
                // notification return without writing fuseMode back.
                bool fuseSyncing = false;
                fuseMode.PropertyChanged += (_, __) =>
                {
                    if (fuseSyncing) return;
                    fuseSyncing = true;
                    _undoService.RecordUndo("Toggle Fuse");
                    // Maps the toggle's 0/1 value to a boolean with a 0.5 threshold, so 1 means
                    // active.
                    embedMod.FuseEnabled.Active = fuseMode.CurrentValue >= 0.5;
                    fuseSyncing = false;
                };
                embedMod.FuseEnabled.PropertyChanged += (_, __) =>
                {
                    if (fuseSyncing) return;
                    fuseSyncing = true;
                    fuseMode.CurrentValue = embedMod.FuseEnabled.Active ? 1 : 0;
                    fuseSyncing = false;
                };
                var fuseSelector = new SegmentedToggle(fuseMode,
                    FuseOptionLabel("Off"),
                    FuseOptionLabel("Active"))
                {
                    FixedHeight = Settings.SliderHeight,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                expander.Content.AddLabelAndControls("Fuse", fuseSelector);

                // Width row appears only once the fuse is active.
                int fuseDetailStart = expander.Content.Children.Count;
                // Overwrites the falloff binding's name and range each time a view is built. The
                // current value is clamped into 0 to 2, so a stored 3.5 becomes 2.
                embedMod.FuseWidth.Name = "Falloff";
                embedMod.FuseWidth.MinValue = 0;
                embedMod.FuseWidth.MaxValue = 2;
                embedMod.FuseWidth.Increment = 0.01;
                embedMod.FuseWidth.CurrentValue = Math.Clamp(embedMod.FuseWidth.CurrentValue, 0, 2);
                expander.Content.AddLabelAndSlider(embedMod.FuseWidth.Name, embedMod.FuseWidth.WithSliderSettingsLimits(0, double.PositiveInfinity),
                    out var fuseWidthSlider, new UnitBinding { Unit = Unit.Meter }, 0.01f);
                fuseWidthSlider.DecimalPlaces = 2;
                // Captures the children added after fuseDetailStart, which are the falloff row
                // from AddLabelAndSlider. Only those rows are shown or hidden with the fuse.
                var fuseDetailRows = expander.Content.Children.Skip(fuseDetailStart).ToList();
                // Sets each captured row visible only while the fuse is active, then asks the
                // content panel for a new layout and a repaint.
                void ApplyFuseVisibility()
                {
                    foreach (var control in fuseDetailRows)
                        control.Visible = embedMod.FuseEnabled.Active;
                    expander.Content.NeedsLayout?.Invoke();
                    expander.Content.MarkDirty();
                }
                ApplyFuseVisibility();
                PropertyChangedEventHandler fuseVisibilityHandler = (_, __) => ApplyFuseVisibility();
                embedMod.FuseEnabled.PropertyChanged += fuseVisibilityHandler;
                // The unsubscription is tracked on the content panel rather than on the expander.
                expander.Content.TrackDispose(() => embedMod.FuseEnabled.PropertyChanged -= fuseVisibilityHandler);
            }
            else if (mod is LandCoverLayerModifier landCoverMod)
            {
                // Color swatch + class instead of a full-width name repeat.
                var swatchAndName = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ChildAlignment = LayoutAlignment.Start,
                };
                // A ViewColorArgb of 0 counts as unset and falls back to the taxonomy color for
                // the modifier's class. SKColor reads the uint as ARGB.
                uint argb = landCoverMod.ViewColorArgb != 0
                    ? landCoverMod.ViewColorArgb
                    : syrarix.Data.LandCover.LandCoverTaxonomy.GetColorArgb(landCoverMod.Class);
                var swatch = new Panel
                {
                    FixedWidth = 14,
                    FixedHeight = 14,
                    CornerRadius = 3,
                    BackgroundColor = new SKColor(argb),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Reports curves when the modifier has them, otherwise outlines. Area uses the N0
                // format, so 1234.6 prints as "1,235" in a culture that groups with commas.
                string LandCoverInfo() => landCoverMod.HasCurves
                    ? $"{landCoverMod.CurveCount} curves, {landCoverMod.Area:N0} m2, material {landCoverMod.MaterialName}"
                    : $"{landCoverMod.PolygonCount} outlines, {landCoverMod.Area:N0} m2, material {landCoverMod.MaterialName}";
                var info = new Label(LandCoverInfo())
                {
                    IsEditable = false,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                swatchAndName.AddChild(swatch);
                swatchAndName.AddChild(info);
                expander.AddChild(swatchAndName);

                var curveCount = new NumericalBinding
                {
                    CurrentValue = landCoverMod.CurveCount,
                    MinValue = 0,
                    MaxValue = 100000
                };
                // The curve count, capped at 100000, drives the button's empty or filled state.
                var selectCurvesBtn = new SelectionButton("curves")
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ObjectCount = curveCount,
                    TooltipAnchor = Anchor.Bottom,
                    TooltipOffset = new SizeF(0f, -5f),
                    TooltipText = "Add curves",
                    RemoveTooltipText = "Select curves in the document",
                    AddTooltipText = "Add curves",
                    ClearTooltipText = "Clear curves",
                };
                selectCurvesBtn.AddClicked.Subscribe(_ => _onPickLandCoverCurves?.Invoke(landCoverMod));
                // The remove action selects the layer's curves in the document rather than
                // removing them, which its tooltip reflects.
                selectCurvesBtn.RemoveClicked.Subscribe(_ =>
                {
                    _terrainAdapter?.SelectObjects(landCoverMod.CurveObjectIds);
                });
                selectCurvesBtn.ClearClicked.Subscribe(_ =>
                {
                    _undoService.RecordUndo("Clear Land Cover Curves");
                    // Curves are cleaned up from a copied id list before ClearCurves, then the
                    // count is zeroed.
                    _terrainAdapter?.CleanUpLandCoverCurves(landCoverMod.CurveObjectIds.ToList());
                    landCoverMod.ClearCurves();
                    curveCount.CurrentValue = 0;
                });
                // Only IsDirty notifications refresh the count and the info text.
                landCoverMod.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(LandCoverLayerModifier.IsDirty)) return;
                    curveCount.CurrentValue = landCoverMod.CurveCount;
                    info.Text = LandCoverInfo();
                };

                expander.AddChild(selectCurvesBtn);
            }
            else if (mod is CorridorModifier corridorMod)
            {
                // Road network editor embedded in the Roads modifier panel.
                var networkEditor = new RoadNetworkEditor(corridorMod, _terrainAdapter, _undoService);
                // The road editor records its own undo, so WireUndoOnSliders skips it.
                expander.Content.AddChild(networkEditor);

                // When the selected road belongs to this Roads modifier, expand its
                // panel in the stack.
                if (_terrainAdapter is IRoadEditingAdapter roadSelection)
                {
                    // Opens this panel when the road selected in the editing adapter belongs to
                    // this modifier, compared by Id, then asks the outer list to lay out again.
                    void RevealIfOwned(object? sender, EventArgs args)
                    {
                        if (roadSelection.SelectedRoadModifierId != corridorMod.Id) return;
                        expander.IsExpanded = true;
                        _uiControl.NeedsLayout?.Invoke();
                    }

                    roadSelection.RoadSelectionChanged += RevealIfOwned;
                    // Removes the selection handler when the expander is disposed.
                    expander.TrackDispose(() =>
                        roadSelection.RoadSelectionChanged -= RevealIfOwned);
                }
            }
            else if (mod is CutHoleModifier cutMod)
            {
                // A 0/1 count that tells the SelectionButton whether the cut has a polyline.
                var curveCount = new NumericalBinding
                {
                    CurrentValue = cutMod.HasPolyline ? 1 : 0,
                    MinValue = 0,
                    MaxValue = 1
                };
                var selectCurveBtn = new SelectionButton("curve")
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ObjectCount = curveCount,
                    TooltipAnchor = Anchor.Bottom,
                    TooltipOffset = new SizeF(0f, -5f),
                    TooltipText = "Add curve",
                    RemoveTooltipText = "Remove curve",
                    AddTooltipText = "Replace curve",
                    ClearTooltipText = "Clear curve",
                };
                // Remove and add both go to the pick callback; a new pick replaces the curve.
                selectCurveBtn.RemoveClicked.Subscribe(_ => _onPickCutCurve?.Invoke(cutMod));
                selectCurveBtn.AddClicked.Subscribe(_ => _onPickCutCurve?.Invoke(cutMod));
                // Undo, curve cleanup by the current CurveObjectId, then ClearPolyline, with the
                // count reset last.
                selectCurveBtn.ClearClicked.Subscribe(_ =>
                {
                    _undoService.RecordUndo("Clear Cut Curve");
                    _terrainAdapter?.CleanUpCutModifier(cutMod.CurveObjectId);
                    cutMod.ClearPolyline();
                    curveCount.CurrentValue = 0;
                });
                cutMod.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(CutHoleModifier.IsDirty))
                        curveCount.CurrentValue = cutMod.HasPolyline ? 1 : 0;
                };

                expander.AddChild(selectCurveBtn);

                // Bound directly to cutMod.KeepInterior, so choosing Interior or Exterior writes
                // straight to the modifier.
                var keepInterior = new SegmentedToggle()
                {
                    Binding = cutMod.KeepInterior,
                    FixedHeight = Settings.SliderHeight,
                    LeftContent = new Label("Interior") { Font = LabelFont.Highlight, IsEditable = false },
                    RightContent = new Label("Exterior") { Font = LabelFont.Highlight, IsEditable = false }
                };
                expander.AddChild(keepInterior);
            }
            else if (mod is SlopeCutModifier slopeMod)
            {
                // Curve picker — the picked curve becomes the cut boundary; the toggle
                // switches which side of the curve is retained.
                var curveRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start };
                var curveLabel = new Label("Curve") { FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false };
                curveRow.AddChild(curveLabel);
                var pickBtn = new Button("Pick", null) { FixedWidth = 50, FixedHeight = Settings.SliderHeight, VerticalAlignment = VerticalAlignment.Center };
                // Picking is delegated to the callback supplied at construction; this row shows no
                // curve state.
                pickBtn.Clicked.Subscribe(_ => _onPickSlopeCutCurve?.Invoke(slopeMod));
                curveRow.AddChild(pickBtn);
                expander.AddChild(curveRow);

                // The slope angle slider runs from 0 to 90 degrees.
                expander.Content.AddLabelAndSlider("Slope", slopeMod.SlopeAngle.WithSliderSettingsLimits(0, 90), new UnitBinding { Unit = Unit.Degree });

                var keepRow = new StackPanel { Orientation = Orientation.Horizontal, ChildAlignment = LayoutAlignment.Start };
                var keepLabel = new Label("Interior") { FixedWidth = Settings.LabelWidth, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Alignment = TextAlignment.Left, IsEditable = false };
                keepRow.AddChild(keepLabel);
                var keepSwitch = new ToggleSwitch { PreferredWidth = Settings.ToggleWidth, PreferredHeight = Settings.ToggleHeight, VerticalAlignment = VerticalAlignment.Center };
                // Undo is recorded when interaction starts, before the bound KeepInterior value
                // changes.
                keepSwitch.InteractionStarted += (s, e) => _undoService.RecordUndo("Toggle Keep Interior");
                keepSwitch.Binding = slopeMod.KeepInterior;
                keepRow.AddChild(keepSwitch);
                expander.AddChild(keepRow);
            }

            // Runs after every row is in place. Sliders added to the content later are not wired.
            WireUndoOnSliders(expander.Content, mod);
            return expander;
        }

        /// <summary>
        /// Recursively wires <see cref="Slider.InteractionStarted"/> on all Sliders
        /// found within the panel tree to record an undo snapshot.
        /// </summary>
        private void WireUndoOnSliders(Panel panel, IModifier mod)
        {
            // Walks the content tree depth-first and hooks each slider's InteractionStarted to
            // record undo. It recurses into nested panels except RoadNetworkEditor.
            foreach (var child in panel.Children)
            {
                if (child is Slider slider)
                {
                    // mod.Name is read when the drag starts, so the undo label follows any rename
                    // made after the view was built.
                    slider.InteractionStarted += (s, e) => _undoService.RecordUndo("Change " + mod.Name);
                }
                else if (child is Panel childPanel && child is not RoadNetworkEditor)
                {
                    // Recurse into nested panels except the RoadNetworkEditor, which
                    // owns its own undo recording.
                    WireUndoOnSliders(childPanel, mod);
                }
            }
        }

        /// <summary>
        /// Records undo, inserts at the top of the stack, and lets the stack's Add event create an
        /// expanded view at index 0. New sculpt modifiers then start a session when the adapter
        /// supports sculpting.
        /// </summary>
        public void AddModifier(IModifier mod)
        {
            _undoService.RecordUndo("Add Modifier");
            // Insert at index 0 (top of stack) to match UI behavior
            _stack.Insert(0, mod);

            if (mod is SculptModifier && _terrainAdapter is ISculptTool sculptTool)
            {
                // New sculpt layers start sculpting right away.
                sculptTool.StartSculpt(_terrainAdapter.SelectedMeshId, mod);
            }
        }

        /// <summary>
        /// Finds an existing Roads modifier on the stack, creating one if absent, and expands
        /// its UI panel if present. Returns the modifier.
        /// </summary>
        public CorridorModifier GetOrCreateRoadNetwork()
        {
            // Reuses the first corridor modifier in stack order, if there is one.
            var modifier = _stack.OfType<CorridorModifier>().FirstOrDefault();
            if (modifier == null)
            {
                modifier = new CorridorModifier();
                AddModifier(modifier);
            }

            // Finds the view through the shared index. A newly added modifier sits at 0, and its
            // view is already open from the Add handler.
            int index = _stack.IndexOf(modifier);
            if (index >= 0 && index < _uiControl.Items.Count && _uiControl.Items[index] is DraggableExpander expander)
            {
                expander.IsExpanded = true;
                _uiControl.NeedsLayout?.Invoke();
            }

            return modifier;
        }

        // Trigger pipeline.
        public void SetInput(IStackDataState input)
        {
            // Stores the state even when it is null; the stack is executed only for a non-null
            // state.
            _currentState = input;
            if (_currentState != null)
                _stack.Execute(_currentState);
        }
    }
}
