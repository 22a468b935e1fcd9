/*
 * Draws a horizontal gradient bar with SkiaSharp from a GradientBinding's colour stops and lets
 * the user edit those stops. In Default mode a click opens a preset drop-down, or the corner gear
 * opens a gradient editor popup. While IsEditing is on, the control animates taller and shows stop
 * handles to drag, clone, delete or type into. In HUD mode it instead shows two filter handles and
 * dims the bar outside them. Binding, stop and filter events all call InvalidateGradient, which
 * makes the next Draw rebuild the cached shader. UpdateAnimation drives the expansion, the gear
 * fade, hover growth and colour cross-fades.
 */
using syrarix.Data;
using syrarix.UI.Core.Common;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NumericalBinding = syrarix.Data.NumericalBinding;
using SkiaSharp;
using SKPaint = SkiaSharp.SKPaint;
namespace syrarix.UI.Core
{
    /// <summary>
    /// Implements IGradientPresetDropTarget through CanAcceptGradientPreset and ApplyGradientPreset
    /// near the end of the class. A dropped preset is either applied to the binding or handed to
    /// the open gradient editor.
    /// </summary>
    public class GradientControl : Control, IGradientPresetDropTarget
    {
        /// <summary>
        /// Handle radius in pixels at rest. DrawStops grows it toward HoverRadius by the stop's
        /// hover progress.
        /// </summary>
        private const float StopRadius = 4f;
        private const float HoverRadius = 7f;
        /// <summary>
        /// Hit radius for GetStopAtLocalPosition. Only its square is used, so distances are
        /// compared without a square root.
        /// </summary>
        private const float HitTargetSize = 7f;
        /// <summary>
        /// 7 × 7 = 49. A press at dx 3, dy 5 from a stop centre gives 34 and is a hit.
        /// </summary>
        private readonly float _hitThresholdSq = HitTargetSize * HitTargetSize;
        private readonly SKColor _handleFill = SKColors.White;
        private readonly SKColor _handleStroke = SKColors.Black.WithAlpha(200);
        private GradientControlMode _mode = GradientControlMode.Default;
        /// <summary>
        /// Callback invoked when the user wants to edit a gradient stop via the popup editor.
        /// </summary>
        public Action<GradientStop>? OnRequestEdit { get; set; }
        /// <summary>
        /// Provider for gradient presets. Returns a list of preset names and their gradient stops.
        /// </summary>
        public Func<(IEnumerable<PresetCategory> Categories, Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool Stepped, float DefaultMin, float DefaultMax)>> GetPresets)>? PresetProvider { get; set; }
        /// <summary>
        /// Gets or sets the display mode (Default or HUD).
        /// </summary>
        public GradientControlMode Mode
        {
            get => _mode;
            set
            {
                // Changing mode rebuilds the shader and asks for layout, because Measure returns a
                // fixed height in HUD mode but an expanding height in Default mode.
                if (_mode != value)
                {
                    _mode = value;
                    InvalidateGradient();
                    NeedsLayout?.Invoke();
                }
            }
        }
        /// <summary>
        /// The default range is 0 to 1, so DrawFilterOverlay dims nothing until a handle moves.
        /// These initial instances are not subscribed to OnFilterChanged; only bindings assigned
        /// through the properties are.
        /// </summary>
        private NumericalBinding _filterStart = new() { CurrentValue = 0.0, MinValue = 0.0, MaxValue = 1.0 };
        private NumericalBinding _filterEnd = new() { CurrentValue = 1.0, MinValue = 0.0, MaxValue = 1.0 };

        /// <summary>
        /// Gets or sets the filter start position (0.0 to 1.0).
        /// </summary>
        public NumericalBinding FilterStart
        {
            get => _filterStart;
            set
            {
                // The change handler moves from the old binding to the new one, so only the
                // current binding triggers redraws. A null value is accepted and leaves nothing
                // subscribed.
                if (_filterStart != value)
                {
                    if (_filterStart is not null)
                        _filterStart.PropertyChanged -= OnFilterChanged;
                    _filterStart = value;
                    if (_filterStart is not null)
                        _filterStart.PropertyChanged += OnFilterChanged;
                    InvalidateGradient();
                }
            }
        }

        /// <summary>
        /// Gets or sets the filter end position (0.0 to 1.0).
        /// </summary>
        public NumericalBinding FilterEnd
        {
            get => _filterEnd;
            set
            {
                // Same hand-over of OnFilterChanged as in FilterStart.
                if (_filterEnd != value)
                {
                    if (_filterEnd is not null)
                        _filterEnd.PropertyChanged -= OnFilterChanged;
                    _filterEnd = value;
                    if (_filterEnd is not null)
                        _filterEnd.PropertyChanged += OnFilterChanged;
                    InvalidateGradient();
                }
            }
        }
        
        private bool _isEditing = false;
        private bool _showValueLabels = true;

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                // In HUD mode editing is never turned on. Any assignment, true or false, leaves
                // IsEditing false and collapses the edit animation if it was running.
                if (_mode == GradientControlMode.HUD)
                {
                    if (_isEditing)
                    {
                        _isEditing = false;
                        StartAnimation();
                    }
                    return;
                }

                if (_isEditing != value)
                {
                    // Entering editing records the stops. Leaving compares against that record and
                    // saves a custom preset only when something changed, through
                    // SnapshotCustomPreset.
                    bool wasEditing = _isEditing;
                    _isEditing = value;
                    if (!wasEditing && value) CaptureEditSnapshot();
                    else if (wasEditing && !value) SnapshotCustomPreset();
                    StartAnimation();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether value labels are displayed below the gradient control.
        /// </summary>
        public bool ShowValueLabels
        {
            get => _showValueLabels;
            set
            {
                if (_showValueLabels != value)
                {
                    _showValueLabels = value;
                    // The value is written back to the binding. Its ShowLabels change raises
                    // OnBindingChanged, which assigns this property again; the equality check
                    // above ends that round trip because the field already holds the new value.
                    if (_binding != null && _binding.ShowLabels != value)
                        _binding.ShowLabels = value;
                    MarkDirty();
                    NeedsLayout?.Invoke();
                }
            }
        }

        private GradientBinding? _binding;
        private float _cornerRadius;

        /// <summary>
        /// Together with _lastBoundsWidth, decides when DrawGradientBackground must rebuild the
        /// cached shader. The width of -1 guarantees a build on the first draw.
        /// </summary>
        private bool _isGradientDirty = true;
        private float _lastBoundsWidth = -1f;
        private SKShader? _cachedGradientShader;

        /// <summary>
        /// Per-stop hover growth from 0 to 1, keyed by stop instance. UpdateAnimation adds entries
        /// lazily, and the map is cleared whenever the binding or the stop collection changes.
        /// </summary>
        private Dictionary<GradientStop, float> _stopHoverProgress = new();
        /// <summary>
        /// Edit expansion from 0 (collapsed) to 1 (editing), eased from _startFraction to
        /// _targetFraction. Layout and drawing mostly read it through SnappedFraction.
        /// </summary>
        private float _currentFraction = 0.0f; 
        private float _startFraction = 0.0f;
        private float _targetFraction = 0f;
        private DateTime _animationStartTime;

        // Gradient transition
        private float _gradientTransitionFraction = 1.0f;
        /// <summary>
        /// The gradient as it was drawn before an appearance change, already expanded into
        /// hard-edge pairs if it was stepped. DrawGradientBackground blends from it to the new
        /// stops while _gradientTransitionFraction runs from 0 to 1.
        /// </summary>
        private SKColor[]? _previousColors;
        private float[]? _previousPositions;
        private bool _previousStepped;
        private DateTime _gradientTransitionStartTime;

        // Cached paints
        private SKPaint? _paint;
        /// <summary>
        /// Paints are created lazily on the first Draw, reused every frame and released in Dispose.
        /// </summary>
        private SKPaint? _labelPaint;
        private SKPaint? _filterOverlayPaint;
        private SKPaint? _handleFillPaint;

        private GradientStop? _hoveredStop;
        private GradientStop? _draggingStop;
        private bool _isDragging = false;
        /// <summary>
        /// Set when a press lands on an end stop at position 0 or 1. The first horizontal move of
        /// more than 5 px from _dragStartPos then drags a new copy, and the end stop stays where it
        /// is.
        /// </summary>
        private bool _isClonePending = false;
        private PointF _dragStartPos = PointF.Empty;

        /// <summary>
        /// The expansion fraction with its outer 1 % snapped to 0 or 1, so measured height and
        /// label placement settle on exact values.
        /// </summary>
        private float SnappedFraction => SnapFraction(_currentFraction);
        private float _currentGearOpacity = 0.0f;
        private float _startGearOpacity = 0.0f;
        private float _targetGearOpacity = 0.0f;
        private bool _isHovering = false;
        /// <summary>
        /// Set when a click off the stops ends editing, so the gear does not fade back in under a
        /// cursor that has not moved. The next mouse move clears it.
        /// </summary>
        private bool _suppressGearUntilMove = false;
        private bool _isApplyingPreset;
        /// <summary>
        /// Positions and colours in collection order at the moment editing began; null when there
        /// were fewer than two stops.
        /// </summary>
        private List<(float Position, System.Drawing.Color Color)>? _editStartSnapshot;

        /// <summary>
        /// Values under 0.01 become 0 and values over 0.99 become 1; others pass through. For
        /// example 0.005 → 0, 0.995 → 1 and 0.5 → 0.5.
        /// </summary>
        private static float SnapFraction(float fraction)
        {
            if (fraction < 0.01f) return 0f;
            if (fraction > 0.99f) return 1f;
            return fraction;
        }

        /// <summary>
        /// Gets or sets the corner radius for the gradient control.
        /// </summary>
        public float CornerRadius
        {
            get => _cornerRadius;
            set
            {
                if (_cornerRadius != value)
                {
                    _cornerRadius = value;
                    MarkDirty();
                }
            }
        }

        // Stop editor popup state
        private bool _isStopEditPopupVisible = false;
        /// <summary>
        /// Each popup keeps a fixed id, so a later hide request targets the same popup that was
        /// shown.
        /// </summary>
        private Guid _stopEditPopupId = Guid.NewGuid();

        // Gradient editor popup state
        private readonly Guid _gradientEditorId = Guid.NewGuid();
        private GradientEditorPanel? _gradientEditor;
        private bool _gradientEditorOpen;

        /// <summary>
        /// Source for loading, saving and deleting custom presets. The drop-down, the edit-end save
        /// and the gradient editor all use it.
        /// </summary>
        public GradientPresetStore CustomPresetStore { get; set; }
            = GradientPresetStore.Shared;

        // Filter overlay state
        private enum FilterDragHandle { None, Start, End }
        /// <summary>
        /// HUD drag state: which handle the press grabbed, if any. The two hover values are only 0
        /// or 1, and a change in either triggers a redraw.
        /// </summary>
        private FilterDragHandle _filterDragHandle = FilterDragHandle.None;
        private bool _isFilterDragging = false;
        private float _filterHoverStart = 0f;
        private float _filterHoverEnd = 0f;

        // Focus loss cancellation
        private CancellationTokenSource? _focusLossCts;

        // Expert mode icon for hover-revealed affordance
        private Icon? _expertModeIcon;

        // Remembers last picked gradient category so the 1D picker doesn't reset on every open.
        private int _lastSelectedCategory;

        public GradientControl()
            : base()
        {
            // The 24 px fixed height is the collapsed bar. Measure adds toolbar and label space on
            // top of it while editing.
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            FixedHeight = 24f;
            AnimationKey = AnimationKey.Default;

            // Configure unified drop-down support
            DropDownContentFactory = CreateGradientDropdown;
            // The drop-down content comes from CreateGradientDropdown whenever the base drop-down
            // support asks for it, anchored below the control's centre.
            DropDownAnchor = Anchor.BottomCenter;
        }

        public GradientControl(GradientBinding binding) : this()
        {

            Binding = binding;
        }
        /// <summary>
        /// Gets or sets the gradient binding (color stops)
        /// </summary>
        public GradientBinding Binding
        {
            get => _binding;
            set
            {
                if (_binding != value)
                {
                    // An open editor works on the old binding, so it is closed before the switch.
                    HideGradientEditor();
                    // Called while _binding is still the old binding, so the cross-fade starts
                    // from the old gradient. It only runs when both the old and the new binding
                    // have stops.
                    if (_binding != null && _binding.Stops.Count > 0 && value != null && value.Stops.Count > 0)
                        StartGradientTransition();
                    // Detaches from the old binding, its collection and every stop, so events from
                    // it no longer reach this control.
                    if (_binding != null)
                    {
                        _binding.PropertyChanged -= OnBindingChanged;
                        _binding.Stops.CollectionChanged -= OnStopsCollectionChanged;
                        foreach (var s in _binding.Stops)
                        {
                            s.PropertyChanged -= OnStopPropertyChanged;
                        }
                    }

                    _binding = value;

                    if (_binding != null)
                    {
                        _binding.PropertyChanged += OnBindingChanged;
                        _binding.Stops.CollectionChanged += OnStopsCollectionChanged;
                        foreach (var s in _binding.Stops)
                        {
                            s.PropertyChanged += OnStopPropertyChanged;
                        }

                        // Read straight into the field, bypassing ShowValueLabels, so the value is
                        // not written back to the new binding.
                        _showValueLabels = _binding.ShowLabels;
                        // Only in HUD mode does the filter range come from the binding, replacing
                        // the control's own filter bindings through the property setters.
                        if (_mode == GradientControlMode.HUD)
                        {
                            FilterStart = _binding.FilterStart;
                            FilterEnd = _binding.FilterEnd;
                        }
                    }

                    _stopHoverProgress.Clear();
                    InvalidateGradient();
                }
            }
        }

        private void StartAnimation()
        {
            // Restarts one shared timer for both the expansion and the gear fade, starting from
            // their current values. Reversing mid-animation therefore continues from where it is
            // instead of jumping.
            _startFraction = _currentFraction;
            _targetFraction = _isEditing ? 1f : 0f;
            _startGearOpacity = _currentGearOpacity;
            // The gear targets full opacity only while hovered, not editing, not suppressed and
            // not in HUD mode; otherwise it fades to 0.
            bool gearEligible = _isHovering && !_isEditing && !_suppressGearUntilMove
                                && _mode != GradientControlMode.HUD;
            _targetGearOpacity = gearEligible ? 1f : 0f;
            _animationStartTime = DateTime.Now;

            // Registration keeps UpdateAnimation running each frame until it returns false.
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            // Returns true while anything still moves: the base animation, the expansion or gear
            // timer, a stop's hover growth or the gradient cross-fade.
            bool baseAnimating = base.UpdateAnimation(deltaTime);

            float prevFraction = _currentFraction;
            float prevGear = _currentGearOpacity;

            // Expansion and gear share one elapsed time, duration and easing. With an assumed 0.3
            // s duration and 0.15 s elapsed, tGear is 0.5 before easing.
            double elapsedGearSeconds = (DateTime.Now - _animationStartTime).TotalSeconds;
            float durationGear = GetEffectiveDuration();
            float tGear = (float)Math.Clamp(elapsedGearSeconds / durationGear, 0.0, 1.0);
            float easedGear = Helpers.ApplyEasing(tGear, GetEffectiveEasing());

            _currentFraction = _startFraction + (_targetFraction - _startFraction) * easedGear;
            _currentGearOpacity = _startGearOpacity + (_targetGearOpacity - _startGearOpacity) * easedGear;

            bool isOpacityAnimating = tGear < 1.0f;
            if (!isOpacityAnimating)
            {
                // Once the timer ends, both values are set exactly to their targets so easing
                // round-off cannot leave them short.
                _currentFraction = _targetFraction;
                _currentGearOpacity = _targetGearOpacity;
            }

            bool hoverAnimating = false;
            if (_binding != null)
            {
                // Hover growth is linear at 10 units per second, so 0 to 1 takes 0.1 s. At a
                // deltaTime of 0.016 that is 0.16 per frame, about seven frames.
                float hoverSpeed = 10f * deltaTime;
                foreach (var stop in _binding.Stops)
                {
                    if (!_stopHoverProgress.ContainsKey(stop))
                        _stopHoverProgress[stop] = 0f;

                    float current = _stopHoverProgress[stop];
                    // A stop grows while it is hovered or dragged and shrinks otherwise. Within
                    // 0.01 of its target it snaps there and stops counting as animating.
                    float target = (stop == _hoveredStop) || (stop == _draggingStop) ? 1f : 0f;

                    if (Math.Abs(current - target) > 0.01f)
                    {
                        if (current < target) current = Math.Min(target, current + hoverSpeed);
                        else current = Math.Max(target, current - hoverSpeed);
                        _stopHoverProgress[stop] = current;
                        hoverAnimating = true;
                    }
                    else
                    {
                        _stopHoverProgress[stop] = target;
                    }
                }
            }

            // Layout is only requested when the snapped fraction moves, so the outer 1 % of the
            // expansion does not trigger relayout.
            float prevSnapped = SnapFraction(prevFraction);
            float currSnapped = SnapFraction(_currentFraction);
            bool isLayoutAnimating = Math.Abs(currSnapped - prevSnapped) > 0.001f;

            bool isGearAnimating = Math.Abs(_currentGearOpacity - prevGear) > 0.001f;

            // Gradient transition animation
            bool isGradientTransitioning = false;
            if (_gradientTransitionFraction < 1.0f)
            {
                // The cross-fade uses the same duration and easing as the expansion. It marks the
                // shader dirty every frame so DrawGradientBackground re-blends with the new
                // fraction.
                double elapsedGT = (DateTime.Now - _gradientTransitionStartTime).TotalSeconds;
                float durationGT = GetEffectiveDuration();
                float linearTGT = (float)Math.Clamp(elapsedGT / durationGT, 0.0, 1.0);
                float easedTGT = Helpers.ApplyEasing(linearTGT, GetEffectiveEasing());
                _gradientTransitionFraction = easedTGT;
                isGradientTransitioning = linearTGT < 1.0f;
                _isGradientDirty = true;
                MarkDirty();
            }

            // A height change needs layout as well as a redraw; hover and gear changes only need a
            // redraw.
            if (isLayoutAnimating)
            {
                NeedsLayout?.Invoke();
                MarkDirty();
            }
            else if (hoverAnimating || isGearAnimating)
            {
                MarkDirty();
            }

            return baseAnimating || isOpacityAnimating || hoverAnimating || isGearAnimating || isGradientTransitioning;
        }

        public override void Measure(SizeF availableSize)
        {
            float w = FixedWidth.HasValue ? Math.Min(FixedWidth.Value, availableSize.Width) : availableSize.Width;
            // An unbounded available width is measured as 0 instead of infinity.
            if (float.IsInfinity(w)) w = 0f;

            // When FixedHeight is cleared, the collapsed height falls back to 24 and ignores the
            // available height.
            float h = FixedHeight.HasValue ? Math.Min(FixedHeight.Value, availableSize.Height) : 24f;

            if (_mode == GradientControlMode.HUD)
            {
                DesiredSize = new SizeF(w, h);
                return;
            }

            const float labelHeightTarget = 15f;
            float currentLabelHeight = ShowValueLabels ? (labelHeightTarget * SnappedFraction) : 0f;
            // The toolbar space equals the bar height scaled by the expansion. With h = 24, labels
            // on and full expansion: 24 + 24 + 15 = 63.
            float currentToolbarHeight = h * SnappedFraction;

            float totalH = h + currentToolbarHeight + currentLabelHeight; 

            DesiredSize = new SizeF(w, totalH);
        }

        /// <summary>
        /// Opts in to every input event the handlers below use. CanFocus lets OnMouseDown take
        /// focus, which Escape handling and OnLostFocus rely on.
        /// </summary>
        protected override bool HandlesKeyDown => true;
        protected override bool HandlesMouseDown => true;
        protected override bool HandlesMouseMove => true;
        protected override bool HandlesMouseUp => true;
        protected override bool HandlesMouseDoubleClick => true;
        protected override bool HandlesMouseClick => true;
        public override bool CanFocus => true;

        /// <summary>
        /// Gets the bounds of the settings icon for hit testing.
        /// Positioned at the right edge, vertically centered.
        /// </summary>
        private SKRect GetIconRect()
        {
            float iconSize = 16f;
            float margin = 6f;
            // Centred on the full control height, not the bar. For a 200 × 24 control the rect is
            // (178, 4, 194, 20).
            float y = (Bounds.Height - iconSize) / 2;

            return new SKRect(
                Bounds.Width - iconSize - margin,
                y,
                Bounds.Width - margin,
                y + iconSize);
        }

        protected override void OnMouseEnter(MouseEvent e)
        {
            // Hovering alone changes only the gear target, which StartAnimation recomputes.
            _isHovering = true;
            StartAnimation();
            MarkDirty();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseDown(MouseEvent e)
        {
            // Focus is requested before anything else, so later loss of focus can close an open
            // drop-down.
            SetFocus(); // Explicitly request focus
            base.OnMouseDown(e);

            if (_binding == null) return;

            if (_mode == GradientControlMode.HUD)
            {
                // Filter mode: check if clicking on a filter handle
                float x = e.Location.X;
                // Handles are hit-tested by x only, within 10 px of each position.
                float startX = (float)_filterStart.CurrentValue * Bounds.Width;
                float endX = (float)_filterEnd.CurrentValue * Bounds.Width;

                bool isHoverStart = Math.Abs(x - startX) < 10f;
                bool isHoverEnd = Math.Abs(x - endX) < 10f;
                // When both handles are in reach, the nearer one wins and a tie goes to the start
                // handle. At width 200 with start 0.5 and end 0.55, the handles sit at 100 and
                // 110; a press at 104 is 4 from start and 6 from end, so it takes the start
                // handle.
                if (isHoverStart && isHoverEnd)
                {
                    if (Math.Abs(x - startX) <= Math.Abs(x - endX))
                        isHoverEnd = false;
                    else
                        isHoverStart = false;
                }

                if (isHoverStart)
                {
                    _filterDragHandle = FilterDragHandle.Start;
                    _isFilterDragging = true;
                    // The mouse is captured so moves and the release still arrive when the pointer
                    // leaves the bar during a drag.
                    CaptureMouse();
                    e.Handled = true;
                }
                else if (isHoverEnd)
                {
                    _filterDragHandle = FilterDragHandle.End;
                    _isFilterDragging = true;
                    CaptureMouse();
                    e.Handled = true;
                }
            }
            else if (!_isEditing)
            {
                // Default mode, non-editing state
                // Check if clicking on settings icon
                var iconRect = GetIconRect();
                // Outside editing, a press on the gear area opens the gradient editor and any
                // other press toggles the preset drop-down. The gear rect is tested even while the
                // gear is faded out.
                if (iconRect.Contains(new SKPoint(e.Location.X, e.Location.Y)))
                {
                    ShowGradientEditor(e.Location);
                    e.Handled = true;
                }
                else
                {
                    ToggleDropDown();
                    e.Handled = true;
                }
            }
            else if (_currentFraction > 0.5f)
            {
                // Default mode, editing state: check if clicking on a stop
                var stop = GetStopAtLocalPosition(e.Location);
                // Presses only get here once the expansion is past halfway; presses earlier in the
                // expand or collapse are ignored. A hit selects the stop and starts a drag, and
                // the animation is registered so the stop's hover growth runs.
                if (stop != null)
                {
                    SelectStop(stop);
                    _draggingStop = stop;
                    _isDragging = true;
                    _dragStartPos = e.Location;
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();

                    // End stops at 0 or 1, within 0.001, are not moved directly. The drag becomes
                    // a pending clone, resolved in OnMouseMove.
                    if (Math.Abs(stop.Position - 0f) < 0.001f || Math.Abs(stop.Position - 1f) < 0.001f)
                    {
                        _isClonePending = true;
                    }
                    else
                    {
                        _isClonePending = false;
                    }

                    CaptureMouse();
                    e.Handled = true;
                    MarkDirty();
                }
                else
                {
                    // A press on the bar but off every stop leaves editing. It also holds the gear
                    // hidden until the mouse next moves.
                    _suppressGearUntilMove = true;
                    IsEditing = false;
                    e.Handled = true;
                }
            }
        }

        protected override void OnMouseMove(MouseEvent e)
        {
            base.OnMouseMove(e);

            // The first move after such a click allows the gear again and restarts the fade toward
            // it.
            if (_suppressGearUntilMove)
            {
                _suppressGearUntilMove = false;
                StartAnimation();
            }

            if (_binding == null) return;
            if (_mode == GradientControlMode.HUD)
            {
                if (_isFilterDragging)
                {
                    // Dragging filter handle
                    float localX = e.Location.X;

                    // Local x as a fraction of the width, clamped to 0 to 1.
                    float newFraction = localX / Bounds.Width;
                    newFraction = Math.Max(0, Math.Min(1, newFraction));

                    if (_filterDragHandle == FilterDragHandle.Start)
                    {
                        // Each handle stays at least 0.01 from the other. With end at 0.6,
                        // dragging start to 0.8 leaves start at 0.59.
                        float endLimit = (float)_filterEnd.CurrentValue - 0.01f;
                        _filterStart.CurrentValue = Math.Min(newFraction, endLimit);
                    }
                    else if (_filterDragHandle == FilterDragHandle.End)
                    {
                        float startLimit = (float)_filterStart.CurrentValue + 0.01f;
                        _filterEnd.CurrentValue = Math.Max(newFraction, startLimit);
                    }

                    e.Handled = true;
                    MarkDirty();
                }
                else
                {
                    // Hovering: update filter handle hover state
                    float localX = e.Location.X;
                    float startX = (float)_filterStart.CurrentValue * Bounds.Width;
                    float endX = (float)_filterEnd.CurrentValue * Bounds.Width;

                    float prevHoverStart = _filterHoverStart;
                    float prevHoverEnd = _filterHoverEnd;

                    // Hover state is only 0 or 1 here, and a redraw is requested only when it
                    // flips.
                    _filterHoverStart = Math.Abs(localX - startX) < 10f ? 1f : 0f;
                    _filterHoverEnd = Math.Abs(localX - endX) < 10f ? 1f : 0f;

                    if (prevHoverStart != _filterHoverStart || prevHoverEnd != _filterHoverEnd)
                    {
                        MarkDirty();
                    }
                }
                return; // Skip stop dragging logic in filter mode
            }

            // Outside editing, with no drag in progress, moves do nothing further.
            if (!_isEditing && !_isDragging) return;

            if (_isDragging && _draggingStop != null)
            {
                float localX = e.Location.X;
                float newPos = localX / Bounds.Width;
                float newPosClamped = Math.Max(0, Math.Min(1, newPos));

                // Snap to one decimal of the binding's value range
                if (_binding != null)
                {
                    // The position is snapped so the value it stands for has one decimal. With min
                    // 0, max 10 and x at 0.437 of the width, the value 4.37 rounds to 4.4 and the
                    // stop moves to 0.44. The rounding uses the unclamped position and clamps the
                    // result.
                    double range = _binding.MaxValue.CurrentValue - _binding.MinValue.CurrentValue;
                    if (range > 0)
                    {
                        double actualValue = _binding.MinValue.CurrentValue + (newPos * range);
                        double snappedValue = Math.Round(actualValue, 1);
                        float snappedPos = Math.Max(0, Math.Min(1, (float)((snappedValue - _binding.MinValue.CurrentValue) / range)));
                        newPosClamped = snappedPos;
                    }
                }

                // A pending clone waits until the pointer has moved more than 5 px horizontally.
                // The copy takes the end stop's colour, is added to the binding and becomes the
                // selected, dragged stop, with its hover state handed over from the original.
                if (_isClonePending)
                {
                    // Start dragging a clone as soon as the mouse moves
                    if (Math.Abs(e.Location.X - _dragStartPos.X) > 5f)
                    {
                        var originalStop = _draggingStop;
                        var newStop = new GradientStop(newPosClamped, _draggingStop.Color);
                        _binding.AddStop(newStop);
                        _stopHoverProgress[newStop] = 1f;
                        if (originalStop != null)
                        {
                            _stopHoverProgress[originalStop] = 0f;
                        }
                        _hoveredStop = null;
                        SelectStop(newStop);
                        _draggingStop = newStop;
                        _isClonePending = false;
                    }
                    else
                    {
                        return; // Wait for actual drag movement
                    }
                }

                // The stop is only written when its snapped position changes. A moved stop loses
                // any numeric label, and the shader is rebuilt.
                if (_draggingStop.Position != newPosClamped)
                {
                    _draggingStop.Position = newPosClamped;
                    ClearStaleNumericLabel(_draggingStop);
                    InvalidateGradient();
                }
            }
            else
            {
                var prevHovered = _hoveredStop;
                // Without a drag, moves only track which stop is under the pointer, so
                // UpdateAnimation can grow it.
                _hoveredStop = GetStopAtLocalPosition(e.Location);
                if (prevHovered != _hoveredStop)
                {
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();
                    MarkDirty();
                }
            }
        }

        protected override void OnMouseUp(MouseEvent e)
        {
            base.OnMouseUp(e);

            if (_mode == GradientControlMode.HUD && _isFilterDragging)
            {
                _isFilterDragging = false;
                _filterDragHandle = FilterDragHandle.None;
                ReleaseMouse();
                e.Handled = true;
                return;
            }

            if (_isDragging && _draggingStop != null)
            {
                // Releasing a stop within 0.01 of either end deletes it, as long as more than two
                // stops remain. An end stop pressed and released without moving is still a pending
                // clone and is kept.
                if (_binding.Stops.Count > 2 && !_isClonePending
                    && (_draggingStop.Position <= 0.01f || _draggingStop.Position >= 0.99f))
                {
                    _binding.Stops.Remove(_draggingStop);
                }
                _isDragging = false;
                _draggingStop = null;
                _isClonePending = false;
                ReleaseMouse();
                // Sorting after every drag keeps collection order matching positions.
                // DrawValueLabels pairs Stops[i] with Stops[i + 1], and the edit snapshot is
                // compared in order.
                _binding.Sort();
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
                InvalidateGradient();
            }
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);
            // Leaving fades the gear out and drops any stop hover. During a drag the hovered stop
            // is kept, because the pointer is captured.
            _isHovering = false;
            _suppressGearUntilMove = false;
            StartAnimation();
            MarkDirty();
            if (_hoveredStop != null && !_isDragging)
            {
                _hoveredStop = null;
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }
        }

        protected override void OnMouseDoubleClick(MouseEvent e)
        {
            base.OnMouseDoubleClick(e);
            // Double-clicks open the value popup only while editing and only on a stop.
            if (_binding == null || !_isEditing) return;

            var stop = GetStopAtLocalPosition(e.Location);
            if (stop != null)
            {
                ShowStopValueEditor(stop, e.Location);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows a popup to edit a stop's position as a snapped value through the normal
        /// Label editor popup path.
        /// </summary>
        private void ShowStopValueEditor(GradientStop stop, PointF localPos)
        {
            if (_binding == null) return;

            // The stop's position is shown as a value in the binding's range. With min 0, max 100
            // and position 0.25, the popup starts at 25 with an increment of 1. With a range of 0
            // or less, the raw position is shown and the increment is 0.01.
            double min = _binding.MinValue.CurrentValue;
            double max = _binding.MaxValue.CurrentValue;
            double range = max - min;

            // Current value derived from stop position
            double currentValue = range > 0 ? min + (range * stop.Position) : stop.Position;

            var valueBinding = new NumericalBinding
            {
                MinValue = min,
                MaxValue = max,
                Increment = range > 0 ? (range / 100.0) : 0.01,
                CurrentValue = Math.Round(currentValue, 2),
            };

            var valueLabel = new Label(valueBinding)
            {
                Font = LabelFont.Default,
                Alignment = TextAlignment.Center,
                IsEditable = true,
                FixedWidth = 60f,
                FixedHeight = 24f,
                Padding = new Padding(4, 2, 4, 2),
            };

            var capturedStop = stop;
            // When editing ends, the typed value is mapped back to a position and clamped to 0 to
            // 1. With min 0 and max 100, typing 40 moves the stop to 0.4. With no positive range
            // the edit is discarded, but the popup still closes.
            valueLabel.EditingEnded += (s, _) =>
            {
                if (_binding != null && range > 0)
                {
                    double raw = valueBinding.CurrentValue;
                    float newPos = (float)((raw - min) / range);
                    capturedStop.Position = Math.Max(0f, Math.Min(1f, newPos));
                    ClearStaleNumericLabel(capturedStop);
                    InvalidateGradient();
                }
                HideStopValueEditor();
            };

            // Wrap the Label in a container for proper measure/draw hierarchy
            var container = new StackPanel
            {
                Padding = new Padding(0f),
                CornerRadius = 4f,
                BackgroundColor = StyleManager.GetColor(ColorKey.InputFieldBackground),
            };
            // The container is measured and arranged here, before being handed over, so the popup
            // receives content that already has a size.
            container.AddChild(valueLabel);
            container.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
            container.Arrange(new RectangleF(0, 0, container.DesiredSize.Width, container.DesiredSize.Height));

            // Placed 30 px left of the pointer, half the 60 px label width, and 4 px below the
            // control, in visual coordinates.
            var position = GetVisualPosition(new PointF(localPos.X - 30f, Bounds.Height + 4f));

            var args = new PopupRequestEventArgs
            {
                Id = _stopEditPopupId,
                Content = container,
                Position = position,
                DesiredWidth = 60f,
                DesiredHeight = 24f,
                OnClosed = () => { _isStopEditPopupVisible = false; }
            };
            RaisePopupRequested(args);

            // The popup only counts as visible, and the label only enters edit mode, when a host
            // handled the request.
            if (args.Handled)
            {
                _isStopEditPopupVisible = true;
                valueLabel.StartEditing();
            }
        }

        /// <summary>
        /// A label that parses as an invariant-culture number is cleared when its stop moves. A
        /// non-numeric label is kept.
        /// </summary>
        private static void ClearStaleNumericLabel(GradientStop stop)
        {
            if (stop.Label != null && double.TryParse(stop.Label,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out _))
            {
                stop.Label = null;
            }
        }

        private void HideStopValueEditor()
        {
            // Nothing is raised unless this control showed the popup.
            if (!_isStopEditPopupVisible) return;
            var args = new PopupHideRequestEventArgs { Id = _stopEditPopupId };
            RaisePopupHideRequested(args);
            _isStopEditPopupVisible = false;
        }

        protected override void OnKeyDown(KeyEvent e)
        {
            base.OnKeyDown(e);
            if (_binding == null) return;

            // Escape first leaves editing; only when not editing does it close an open drop-down.
            if (e.Key == ControlKey.Escape)
            {
                if (_isEditing)
                {
                    IsEditing = false;
                    e.Handled = true;
                }
                else if (_isDropDownVisible)
                {
                    HideDropDown();
                    e.Handled = true;
                }
            }
        }

        protected override void OnMouseClick(MouseEvent e)
        {
            // Clicks are handled in OnMouseDown; this only forwards to the base class.
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Creates the dropdown content for selecting gradient presets.
        /// </summary>
        private Control CreateGradientDropdown()
        {
            // Use the provider if set, otherwise fall back to built-in presets
            IEnumerable<PresetCategory> categories;
            // Each preset entry is a name, stops, a stepped flag and default min and max values.
            // PresetProvider, when set, replaces the built-in GradientPresets source entirely.
            Func<PresetCategory, List<(string Name, List<GradientStop> Stops, bool Stepped, float DefaultMin, float DefaultMax)>> getPresets;

            if (PresetProvider != null)
            {
                var (cats, fn) = PresetProvider();
                categories = cats;
                getPresets = fn;
            }
            else
            {
                categories = GradientPresets.AllCategories();
                getPresets = GradientPresets.GetByCategory;
            }

            // The remembered category is clamped to the current list. A saved index of 3 with only
            // two categories opens category 1, and an empty list gives 0.
            var presetCategories = categories.ToList();

            // First category is the source of truth on first open. After a category
            // is picked, remember it for the lifetime of the control instance.
            int selectedCategory = presetCategories.Count > 0
                ? Math.Clamp(_lastSelectedCategory, 0, presetCategories.Count - 1)
                : 0;
            _lastSelectedCategory = selectedCategory;

            // Drives the SwapPanel, so setting CurrentValue switches the visible category body.
            var categoryBinding = new NumericalBinding
            {
                CurrentValue = selectedCategory,
                MinValue = 0,
                MaxValue = Math.Max(0, presetCategories.Count - 1)
            };

            var outerStack = new StackPanel
            {
                Spacing = 0f,
                Padding = new Padding(0f)
            };
            // The drop-down matches the control's current width.
            outerStack.FixedWidth = Bounds.Width;

            if (presetCategories.Count > 0)
            {
                var tabBar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4f,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    ChildAlignment = LayoutAlignment.SpaceBetween,
                    FixedHeight = 28f,
                    Padding = new Padding(4f, 4f, 4f, 2f),
                };
                var tabButtons = new List<Button>();
                for (int i = 0; i < presetCategories.Count; i++)
                {
                    var category = presetCategories[i];
                    int capturedIndex = i;
                    var tab = new Button(GradientPresets.GetCategoryName(category))
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Padding = new Padding(8f, 2f),
                        CornerRadius = 4f,
                        IsToggle = true,
                        IsOn = i == selectedCategory,
                        Font = LabelFont.Default,
                    };
                    tab.MouseClick.Subscribe(e =>
                    {
                        // Clicking inside the drop-down can take focus from this control.
                        // Cancelling the pending focus-loss close keeps the drop-down open.
                        _focusLossCts?.Cancel();
                        categoryBinding.CurrentValue = capturedIndex;
                        _lastSelectedCategory = capturedIndex;
                        // The tabs behave as a radio group: only the clicked tab stays on.
                        for (int j = 0; j < tabButtons.Count; j++)
                            tabButtons[j].IsOn = j == capturedIndex;
                        e.Handled = true;
                    });
                    tabButtons.Add(tab);
                    tabBar.AddChild(tab);
                }
                outerStack.AddChild(tabBar);
            }

            // A swap panel is only built for two or more categories. A single category adds its
            // list straight to the stack.
            SwapPanel? swapBody = presetCategories.Count > 1
                ? new SwapPanel(categoryBinding, 0f, presetCategories.Count)
                : null;

            for (int c = 0; c < presetCategories.Count; c++)
            {
                var category = presetCategories[c];
                var presetsInCategory = getPresets(category);

                // Each row takes about 28 px, capped at 268 and scrolling beyond that. Five
                // presets give 5 × 28 + 4 = 144 px.
                var stack = new StackPanel
                {
                    Spacing = 4f,
                    Padding = new Padding(4f),
                    IsScrollable = true,
                    FixedHeight = Math.Min(268, presetsInCategory.Count * 28 + 4),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };

                foreach (var (name, stops, stepped, defMin, defMax) in presetsInCategory)
            {
                // A binding whose FixedStepped is set overrides each preset's own stepped flag, so
                // thumbnails match how the binding will draw.
                bool presetStepped = _binding?.FixedStepped ?? stepped;
                var sortedStops = stops.OrderBy(s => s.Position).ToList();
                List<SKColor> thumbColors;
                List<float> thumbPositions;
                if (presetStepped && sortedStops.Count > 1)
                {
                    thumbColors = new List<SKColor>();
                    thumbPositions = new List<float>();
                    for (int i = 0; i < sortedStops.Count - 1; i++)
                    {
                        var s = sortedStops[i];
                        var e = sortedStops[i + 1];
                        var sc = new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A);
                        thumbColors.Add(sc);
                        thumbPositions.Add(s.Position);
                        thumbColors.Add(sc);
                        thumbPositions.Add(e.Position);
                    }
                }
                else
                {
                    thumbColors = sortedStops.Select(s => new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A)).ToList();
                    thumbPositions = sortedStops.Select(s => s.Position).ToList();
                }

                var preview = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    FixedHeight = 24f,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    CornerRadius = 4f,
                    BackgroundGradientType = Panel.GradientType.Linear,
                    GradientStart = new SKPoint(0, 0),
                    GradientEnd = new SKPoint(1, 0),
                    GradientColors = thumbColors,
                    GradientPositions = thumbPositions,
                };

                // The name is drawn at the left end, so its colour contrasts with the first stop's
                // colour.
                var firstStopColor = sortedStops.First().Color;
                var labelColor = StyleManager.GetContrastingTextColor(
                    new SKColor(firstStopColor.R, firstStopColor.G, firstStopColor.B, firstStopColor.A));
                var label = new Label(name)
                {
                    Font = LabelFont.Default,
                    Alignment = TextAlignment.Left,
                    Padding = new Padding(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsEditable = false,
                    OverrideTextColor = labelColor,
                };
                preview.AddChild(label);

                // Add click handler to apply preset
                var currentStops = stops;
                // Loop values are copied into locals for the click handler below.
                var currentName = name;
                var currentStepped = presetStepped;
                float currentMin = defMin;
                float currentMax = defMax;
                preview.MouseClick.Subscribe(_ =>
                {
                    if (_binding != null)
                    {
                        // The cross-fade is captured before CopyFrom changes the binding. The
                        // preset carries its own default min and max and keeps the binding's Unit.
                        StartGradientTransition();
                        var preset = new GradientBinding(currentStops, currentName, currentStepped) { Unit = _binding.Unit };
                        preset.MinValue.CurrentValue = currentMin;
                        preset.MaxValue.CurrentValue = currentMax;
                        // _isApplyingPreset is raised only for the duration of the copy.
                        _isApplyingPreset = true;
                        _binding.CopyFrom(preset);
                        _isApplyingPreset = false;
                        InvalidateGradient();
                    }
                    HideDropDown();
                });

                stack.AddChild(preview);
            }

                if (swapBody != null)
                {
                    swapBody.AddPanelContent(c, stack);
                }
                else
                {
                    outerStack.AddChild(stack);
                }
            }

            if (swapBody != null)
            {
                outerStack.AddChild(swapBody);
            }

            IReadOnlyList<CustomGradientPreset> customPresets;
            try
            {
                // A store failure of the listed kinds shows a notice with the error as tooltip,
                // and built-in presets stay usable.
                customPresets = CustomPresetStore.Load();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                customPresets = Array.Empty<CustomGradientPreset>();
                outerStack.AddChild(new Label("Could not load custom gradients.")
                {
                    IsEditable = false,
                    TooltipText = ex.Message,
                    Padding = new Padding(8f, 4f),
                });
            }

            // The Custom header and list are only added when at least one custom preset loaded.
            if (customPresets.Count > 0)
            {
                var customStack = new StackPanel
                {
                    Spacing = 4f,
                    Padding = new Padding(4f, 2f, 4f, 4f),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsScrollable = true,
                };

                var customHeader = new Label("Custom")
                {
                    Font = LabelFont.DefaultBold,
                    IsEditable = false,
                    Padding = new Padding(8f, 6f),
                };
                outerStack.AddChild(customHeader);
                // Rows take 28 px, capped at 160. Four custom presets give 4 × 28 + 6 = 118 px.
                customStack.FixedHeight = Math.Min(
                    160,
                    customPresets.Count * 28 + 6);

                foreach (var (customId, customName, customStops, customStepped) in customPresets)
                {
                    // Custom presets with fewer than two stops get no row.
                    bool presetStepped = _binding?.FixedStepped ?? customStepped;
                    if (customStops.Count < 2) continue;
                    var sortedStops = customStops.OrderBy(s => s.Position).ToList();
                    List<SKColor> thumbColors;
                    List<float> thumbPositions;
                    if (presetStepped && sortedStops.Count > 1)
                    {
                        thumbColors = new List<SKColor>();
                        thumbPositions = new List<float>();
                        for (int i = 0; i < sortedStops.Count - 1; i++)
                        {
                            var s = sortedStops[i];
                            var e = sortedStops[i + 1];
                            var sc = new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A);
                            thumbColors.Add(sc);
                            thumbPositions.Add(s.Position);
                            thumbColors.Add(sc);
                            thumbPositions.Add(e.Position);
                        }
                    }
                    else
                    {
                        thumbColors = sortedStops.Select(s => new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A)).ToList();
                        thumbPositions = sortedStops.Select(s => s.Position).ToList();
                    }

                    var outer = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        FixedHeight = 24f,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Spacing = 0f,
                    };

                    var inner = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        CornerRadius = 4f,
                        BackgroundGradientType = Panel.GradientType.Linear,
                        GradientStart = new SKPoint(0, 0),
                        GradientEnd = new SKPoint(1, 0),
                        GradientColors = thumbColors,
                        GradientPositions = thumbPositions,
                    };

                    var firstCustomColor = sortedStops.First().Color;
                    var labelColor = StyleManager.GetContrastingTextColor(
                        new SKColor(firstCustomColor.R, firstCustomColor.G, firstCustomColor.B, firstCustomColor.A));
                    var label = new Label(customName)
                    {
                        Font = LabelFont.Default,
                        Alignment = TextAlignment.Left,
                        Padding = new Padding(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        IsEditable = false,
                        OverrideTextColor = labelColor,
                    };
                    inner.AddChild(label);

                    // The delete button starts hidden at zero width; WidthAnimator grows it to 24
                    // px while the row is hovered.
                    var deleteButton = new Button("×")
                    {
                        Font = LabelFont.Default,
                        FixedWidth = 0f,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Padding = new Padding(0f),
                        CornerRadius = 4f,
                        Visible = false,
                    };

                    var capturedOuter = outer;

                    deleteButton.MouseClick.Subscribe(e =>
                    {
                        _focusLossCts?.Cancel();
                        try
                        {
                            // If deleting fails, the row stays and the button's tooltip reports
                            // the error.
                            CustomPresetStore.Delete(customId);
                        }
                        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                        {
                            deleteButton.TooltipText = $"Could not delete this gradient. {ex.Message}";
                            e.Handled = true;
                            return;
                        }
                        capturedOuter.Visible = false;

                        // Heights are recomputed from the rows still visible. Three remaining rows
                        // give 90 px, and with none left the header and list are hidden.
                        int visibleCount = customStack.Children.Count(child => child.Visible);
                        customStack.FixedHeight = Math.Min(160, visibleCount * 28 + 6);
                        customStack.Visible = customHeader.Visible = visibleCount > 0;
                        customStack.MarkDirty();
                        customStack.NeedsLayout?.Invoke();
                        NeedsRedraw?.Invoke();
                        e.Handled = true;
                    });

                    // Reveal/hide delete button on parent (outer) hover
                    var deleteAnimator = new WidthAnimator(deleteButton, 24f, () =>
                    {
                        capturedOuter.MarkDirty();
                        capturedOuter.NeedsLayout?.Invoke();
                        NeedsRedraw?.Invoke();
                    });

                    // Hover is tracked on the gradient, its label and the button itself, so moving
                    // between them keeps the button shown.
                    inner.MouseEnter.Subscribe(_ => deleteAnimator.Show());
                    inner.MouseLeave.Subscribe(_ => deleteAnimator.Hide());
                    label.MouseEnter.Subscribe(_ => deleteAnimator.Show());
                    label.MouseLeave.Subscribe(_ => deleteAnimator.Hide());
                    deleteButton.MouseEnter.Subscribe(_ => deleteAnimator.Show());
                    deleteButton.MouseLeave.Subscribe(_ => deleteAnimator.Hide());

                    outer.AddChild(inner);
                    outer.AddChild(deleteButton);

                    var capturedStops = customStops.Select(s => new GradientStop(s.Position, s.Color, s.Label)).ToList();
                    // Defensive copy so a mid-edit Sort() can't corrupt the click-payload list.

                    var capturedStepped = presetStepped;
                    // Unlike built-in presets, a custom preset keeps the binding's current min and
                    // max, and CopyAppearanceFrom is used instead of CopyFrom.
                    inner.MouseClick.Subscribe(_ =>
                    {
                        if (_binding != null)
                        {
                            StartGradientTransition();
                            var preset = new GradientBinding(capturedStops, customName, capturedStepped);
                            preset.MinValue.CurrentValue = _binding.MinValue.CurrentValue;
                            preset.MaxValue.CurrentValue = _binding.MaxValue.CurrentValue;
                            _isApplyingPreset = true;
                            _binding.CopyAppearanceFrom(preset);
                            _isApplyingPreset = false;
                            InvalidateGradient();
                        }
                        HideDropDown();
                    });

                    customStack.AddChild(outer);
                }

                outerStack.AddChild(customStack);
            }

            // Resizing is not animated when the content height changes, such as after a delete.
            return new DropDownPanel(outerStack)
            {
                AnimateResizing = false,
            };
        }

        private void DrawSettingsGear(SKCanvas canvas, float opacity)
        {
            // Near-zero opacity skips drawing, including loading the icon.
            if (opacity < 0.01f) return;

            // The icon is loaded on first use and kept until Dispose.
            _expertModeIcon ??= Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Hud_ExpertMode.svg");

            var iconRect = GetIconRect();

            var tintColor = StyleManager.GetColor(ColorKey.Text);
            if (_binding != null && _binding.Stops.Count > 0)
            {
                // The gear sits at the right edge, so its tint contrasts with the colour of the
                // stop with the highest position.
                var lastStop = _binding.Stops.OrderBy(s => s.Position).ToList().Last();
                tintColor = StyleManager.GetContrastingTextColor(
                    new SKColor(lastStop.Color.R, lastStop.Color.G, lastStop.Color.B, lastStop.Color.A));
            }
            _expertModeIcon.TintColor = tintColor;
            _expertModeIcon.Opacity = opacity;

            // The icon is laid out at the origin and moved into place by translating the canvas;
            // Save and Restore undo the translation.
            _expertModeIcon.Arrange(new RectangleF(0, 0, iconRect.Width, iconRect.Height));

            canvas.Save();
            canvas.Translate(iconRect.Left, iconRect.Top);
            _expertModeIcon.Draw(canvas);
            canvas.Restore();
        }

        public override void Draw(SKCanvas canvas)
        {
            if (!Visible) return;

            _paint ??= new SKPaint { IsAntialias = true };
            _labelPaint ??= new SKPaint { IsAntialias = true };
            _filterOverlayPaint ??= new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor(65, 65, 65, 180),
                Style = SKPaintStyle.Fill
            };
            _handleFillPaint ??= new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };

            // Always draw the continuous gradient background as the foundation.
            DrawGradientBackground(canvas);

            // Filter mode: labels first, then dim areas outside the filter range
            if (_mode == GradientControlMode.HUD && ShowValueLabels)
            {
                if (_binding != null) DrawValueLabels(canvas);
            }

            if (_mode == GradientControlMode.HUD)
            {
                DrawFilterOverlay(canvas);
            }

            // Default mode labels
            if (_mode != GradientControlMode.HUD && ShowValueLabels)
            {
                if (_binding != null) DrawValueLabels(canvas);
            }

            // Default mode editing: draw stop handles
            if (_mode == GradientControlMode.Default && _currentFraction > 0.01f && _binding != null)
            {
                DrawStops(canvas);
            }

            // Expert mode: draw the gear icon on top (after labels and stops)
            if (_currentGearOpacity > 0.01f)
            {
                DrawSettingsGear(canvas, _currentGearOpacity);
            }

            // Filter mode: draw handles last so labels can't obscure them
            if (_mode == GradientControlMode.HUD)
            {
                DrawFilterHandles(canvas);
            }

            // Cleared after a full pass so the control counts as up to date until something marks
            // it again.
            IsDirty = false;
        }

        private void DrawGradientBackground(SKCanvas canvas)
        {
            const float labelHeightTarget = 15f;
            float currentLabelHeight = ShowValueLabels ? (labelHeightTarget * SnappedFraction) : 0f;
            // While labels slide below the bar, the bar shrinks by the same 15 px share that
            // Measure added.
            float barH = Bounds.Height - currentLabelHeight;

            // Rebuild cached gradient shader when binding, width, or filter changes
            bool boundsChanged = Math.Abs(Bounds.Width - _lastBoundsWidth) > 0.1f;

            // The shader is rebuilt only when flagged or when the width moved more than 0.1 px,
            // since its end point is the current width.
            if (_isGradientDirty || boundsChanged)
            {
                _cachedGradientShader?.Dispose();
                _cachedGradientShader = null;

                if (_binding != null && _binding.Stops.Count > 0)
                {
                    var sortedStops = _binding.Stops.OrderBy(s => s.Position).ToList();

                    SKColor[] stopColors;
                    float[] stopPositions;

                    // Same hard-edge expansion as the drop-down thumbnails, keeping the drawn bar
                    // and its thumbnail consistent.
                    if (_binding.Stepped && sortedStops.Count > 1)
                    {
                        var stepColors = new List<SKColor>();
                        var stepPositions = new List<float>();
                        for (int i = 0; i < sortedStops.Count - 1; i++)
                        {
                            var s = sortedStops[i];
                            var e = sortedStops[i + 1];
                            var sc = new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A);
                            stepColors.Add(sc);
                            stepPositions.Add(s.Position);
                            stepColors.Add(sc);
                            stepPositions.Add(e.Position);
                        }
                        stopColors = stepColors.ToArray();
                        stopPositions = stepPositions.ToArray();
                    }
                    else
                    {
                        stopColors = sortedStops.Select(s => new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A)).ToArray();
                        stopPositions = sortedStops.Select(s => s.Position).ToArray();
                    }

                    SKColor[] targetColors;
                    float[] targetPositions;
                    // During a cross-fade both gradients are sampled at 64 even positions and
                    // mixed by the fade fraction. At 0.5, old red (255, 0, 0) and new blue (0, 0,
                    // 255) give (127, 0, 127). The channel casts truncate.
                    if (_gradientTransitionFraction < 1.0f && _previousColors != null && _previousPositions != null)
                    {
                        int sampleCount = 64;
                        targetColors = new SKColor[sampleCount];
                        targetPositions = new float[sampleCount];
                        for (int i = 0; i < sampleCount; i++)
                        {
                            float t = (float)i / (sampleCount - 1);
                            targetPositions[i] = t;
                            var colFrom = SampleGradient(_previousColors, _previousPositions, t);
                            var colTo = SampleGradient(stopColors, stopPositions, t);
                            byte r = (byte)(colFrom.Red + (colTo.Red - colFrom.Red) * _gradientTransitionFraction);
                            byte g = (byte)(colFrom.Green + (colTo.Green - colFrom.Green) * _gradientTransitionFraction);
                            byte b = (byte)(colFrom.Blue + (colTo.Blue - colFrom.Blue) * _gradientTransitionFraction);
                            byte a = (byte)(colFrom.Alpha + (colTo.Alpha - colFrom.Alpha) * _gradientTransitionFraction);
                            targetColors[i] = new SKColor(r, g, b, a);
                        }
                    }
                    else
                    {
                        targetColors = stopColors;
                        targetPositions = stopPositions;
                        // Once the fade has finished, the previous gradient is dropped, so later
                        // rebuilds take the direct path.
                        if (_gradientTransitionFraction >= 1.0f)
                        {
                            _previousColors = null;
                            _previousPositions = null;
                        }
                    }

                    _cachedGradientShader = SKShader.CreateLinearGradient(
                        new SKPoint(0, 0),
                        new SKPoint(Bounds.Width, 0),
                        targetColors,
                        targetPositions,
                        SKShaderTileMode.Clamp);
                }

                _lastBoundsWidth = Bounds.Width;

                // The dirty flag only clears when a shader was built or when there are no stops to
                // build one from.
                if (_cachedGradientShader != null || _binding == null || _binding.Stops.Count == 0)
                    _isGradientDirty = false;
            }

            _paint.Shader = _cachedGradientShader;
    
            _paint.Style = SKPaintStyle.Fill;
            // With a shader, an opaque white base leaves the gradient colours unchanged. Without
            // one, the rectangle is drawn transparent.
            if (_paint.Shader != null)
            {
                _paint.Color = SKColors.White;
            }
            else
            {
                _paint.Color = SKColors.Transparent;
            }

            if (CornerRadius > 0)
            {
                var rect = new SKRect(0, 0, Bounds.Width, barH);
                canvas.DrawRoundRect(rect, CornerRadius, CornerRadius, _paint);
            }
            else
            {
                canvas.DrawRect(0, 0, Bounds.Width, barH, _paint);
            }
        }

        private void DrawValueLabels(SKCanvas canvas)
        {
            if (_binding == null) return;

            var preset = StyleManager.GetPreset(LabelFont.Small);
            using var paint = new SKFont(StyleManager.GetTypeface(preset.Style), preset.Size)
            {
                Edging = SKFontEdging.Antialias,
                Subpixel = true
            };
            var textColor = StyleManager.GetColor(ColorKey.Text);

            // Slide labels from the bar center to below the bar as editing expands
            const float labelHeightTarget = 15f;
            // HUD mode never slides labels, so its text stays inside the bar.
            float effectiveFraction = _mode == GradientControlMode.HUD ? 0f : SnappedFraction;
            float currentLabelHeight = ShowValueLabels ? (labelHeightTarget * effectiveFraction) : 0f;
            float barH = Bounds.Height - currentLabelHeight;
            // Text moves from the bar's vertical centre to 11 px below it as the control expands.
            // With barH 24 and a 10 px font, y goes from 15 collapsed to 35 fully expanded.
            float cornerTextYAbs = (barH / 2) + (preset.Size / 2) - 2f;
            float edgeTextYAbs = barH + 2f + 9f;

            float textYAbs = cornerTextYAbs + (edgeTextYAbs - cornerTextYAbs) * effectiveFraction;

            int count = _binding.Stops.Count;

            // Labels are drawn for indices from start up to count - 2, so the last stop never gets
            // a label and, when drawFirst is true, neither does the first. In Default mode a
            // stepped binding starts labelling the first stop only once it is more than half
            // expanded.
            bool drawFirst = _mode == GradientControlMode.HUD
                ? !_binding.Stepped
                : (!_binding.Stepped || SnappedFraction > 0.5f);
            int start = drawFirst ? 1 : 0;
            int end = count - 1;

            var iconRect = GetIconRect();
            float lastLabelRight = float.MinValue;

            for (int i = count > 0 ? start : 0; i < end; i++)
            {
                var stop = _binding.Stops[i];
                string label = GradientLabelFormatter.Format(_binding, stop);

                float posX = stop.Position * Bounds.Width;
                float textWidth = paint.MeasureText(label);

                float drawX;
                var textAlign = SKTextAlign.Center;

                if (_binding.Stepped)
                {
                    var nextStop = _binding.Stops[i + 1];
                    // Stepped labels sit at the midpoint between a stop and the next one and slide
                    // to the stop's own position while expanding. With stops at 0.2 and 0.6 on a
                    // 200 px bar, the midpoint is 80, the stop is at 40, and at 0.5 expansion the
                    // label is at 60.
                    float boundaryX = ((stop.Position + nextStop.Position) * 0.5f) * Bounds.Width;
                    if (effectiveFraction > 0.01f)
                    {
                        float cornerX = posX;
                        drawX = boundaryX + (cornerX - boundaryX) * effectiveFraction;
                    }
                    else
                    {
                        drawX = boundaryX;
                    }
                }
                else
                {
                    drawX = posX;
                }

                float rectX = drawX - textWidth / 2f;
                // A label is skipped if it would start within 4 px of the previous label's right
                // edge, so crowded stops drop labels instead of overlapping.
                if (rectX < lastLabelRight + 4f)
                    continue;

                // Colour starts as a contrast to the stop's colour, for text over the bar, and
                // blends toward the normal text colour as the label moves below the bar.
                var labelSKColor = StyleManager.GetContrastingTextColor(
                    new SKColor(stop.Color.R, stop.Color.G, stop.Color.B, stop.Color.A));

                // Blend from the contrasting color toward the text color as the label moves below the bar
                byte rr = (byte)(labelSKColor.Red + (textColor.Red - labelSKColor.Red) * SnappedFraction);
                byte gg = (byte)(labelSKColor.Green + (textColor.Green - labelSKColor.Green) * SnappedFraction);
                byte bb = (byte)(labelSKColor.Blue + (textColor.Blue - labelSKColor.Blue) * SnappedFraction);
                byte aa = (byte)(labelSKColor.Alpha + (textColor.Alpha - labelSKColor.Alpha) * SnappedFraction);
                // Only labels in the rightmost 100 px are tested against the gear. One that
                // overlaps it fades out as the gear fades in.
                if (rectX > Bounds.Width - 100f)
                {
                    var labelRect = new SKRect(rectX, textYAbs - preset.Size, rectX + textWidth, textYAbs);
                    labelRect.Inflate(2f, 2f);
                    if (labelRect.IntersectsWith(iconRect))
                    {
                        float gearFade = 1.0f - _currentGearOpacity;
                        aa = (byte)(aa * gearFade);
                    }
                }
                _labelPaint!.Color = new SKColor(rr, gg, bb, aa);

                canvas.DrawText(label, drawX, textYAbs, textAlign, paint, _labelPaint);
                lastLabelRight = drawX + textWidth / 2f;
            }
        }

        /// <summary>
        /// Draws dimmed semi-transparent overlays on areas outside the filter range.
        /// </summary>
        private void DrawFilterOverlay(SKCanvas canvas)
        {
            float startFraction = (float)_filterStart.CurrentValue;
            float endFraction = (float)_filterEnd.CurrentValue;

            // Ends within 0.001 of 0 or 1 count as untouched, and nothing is dimmed.
            bool isFilterActive = startFraction > 0.001f || endFraction < 0.999f;
            if (!isFilterActive) return;

            float h = Bounds.Height;
            var paint = _filterOverlayPaint!;

            if (startFraction > 0.001f)
            {
                float startX = startFraction * Bounds.Width;
                var rect = new SKRect(0, 0, startX, h);
                if (CornerRadius > 0)
                    canvas.DrawRoundRect(rect, CornerRadius, CornerRadius, paint);
                else
                    canvas.DrawRect(rect, paint);
            }
            if (endFraction < 0.999f)
            {
                float endX = endFraction * Bounds.Width;
                var rect = new SKRect(endX, 0, Bounds.Width, h);
                if (CornerRadius > 0)
                    canvas.DrawRoundRect(rect, CornerRadius, CornerRadius, paint);
                else
                    canvas.DrawRect(rect, paint);
            }
        }

        /// <summary>
        /// Draws draggable handles at filter start and end positions.
        /// </summary>
        private void DrawFilterHandles(SKCanvas canvas)
        {
            // Handles only show while hovering or dragging.
            if (!_isHovering && !_isFilterDragging) return;

            // Draw handles after any rounded-rect clip so the radius is preserved
            // when the handle is near the control edge.
            float h = Bounds.Height;
            float cornerRadius = Math.Max(CornerRadius, 4f);
            float filterStartX = (float)_filterStart.CurrentValue * Bounds.Width;
            float filterEndX = (float)_filterEnd.CurrentValue * Bounds.Width;
            // Handle x is kept at least one corner radius, never less than 4, from each edge so
            // caps do not fall into the rounded corners.
            float startX = Math.Max(filterStartX, cornerRadius);
            float endX = Math.Min(filterEndX, Bounds.Width - cornerRadius);

            canvas.Save();
            // The round-rect clip keeps caps inside the bar's rounded outline.
            if (CornerRadius > 0)
            {
                var clip = new SKRoundRect(
                    new SKRect(0, 0, Bounds.Width, h),
                    CornerRadius,
                    CornerRadius);
                canvas.ClipRoundRect(clip, SKClipOperation.Intersect, antialias: true);
            }

            DrawFilterHandleCap(canvas, startX, h, CornerRadius, isStart: true);
            DrawFilterHandleCap(canvas, endX, h, CornerRadius, isStart: false);
            canvas.Restore();
        }
        private void DrawFilterHandleCap(SKCanvas canvas, float x, float height, float radius, bool isStart)
        {
            var fillColor = new SKColor(60, 60, 60, 255);
            // The cap colour contrasts with the colour of the last stop at or before x, with no
            // blending. With stops at 0 and 0.5, a handle at 0.4 uses the first stop's colour.
            if (_binding != null && _binding.Stops.Count > 0)
            {
                float fraction = x / Bounds.Width;
                var sortedStops = _binding.Stops.OrderBy(s => s.Position).ToList();
                var color = sortedStops[0].Color;
                foreach (var stop in sortedStops)
                {
                    if (stop.Position <= fraction)
                        color = stop.Color;
                    else
                        break;
                }

                fillColor = StyleManager.GetContrastingTextColor(
                    new SKColor(color.R, color.G, color.B, color.A));
            }

            var handlePaint = _handleFillPaint!;
            handlePaint.Color = fillColor;

            float capRadius = Math.Max(radius, 4f);

            SKRect capRect;
            if (isStart)
            {
                // The start cap is a rounded rect ending at x, and the end cap one starting at x.
                // The clip below keeps one cap radius on each side of x, so each cap shows the
                // rounded end that faces the kept range.
                capRect = new SKRect(x - capRadius * 2, 0, x, height);
            }
            else
            {
                capRect = new SKRect(x, 0, x + capRadius * 2, height);
            }

            canvas.Save();
            canvas.ClipRect(new SKRect(x - capRadius, 0, x + capRadius, height), SKClipOperation.Intersect);
            canvas.DrawRoundRect(capRect, capRadius, capRadius, handlePaint);

            canvas.Restore();
        }

        private void InvalidateGradient()
        {
            // Marks the shader for rebuild, then resets IsDirty and calls MarkDirty to request a
            // repaint. Every binding, stop and filter change goes through here.
            _isGradientDirty = true;
            IsDirty = false;
            MarkDirty();
        }

        private void OnBindingChanged(object sender, PropertyChangedEventArgs e)
        {
            // The binding's label setting is mirrored into the control, which also triggers layout
            // when it differs.
            if (e.PropertyName == nameof(GradientBinding.ShowLabels))
                ShowValueLabels = _binding!.ShowLabels;

            InvalidateGradient();
        }

        private void OnFilterChanged(object sender, PropertyChangedEventArgs e)
        {
            InvalidateGradient();
        }

        private void CaptureEditSnapshot()
        {
            if (_binding == null || _binding.Stops.Count < 2)
            {
                _editStartSnapshot = null;
                return;
            }
            // Tuples keep the positions and colours as they were, so comparing later is unaffected
            // by stops edited in place.
            _editStartSnapshot = _binding.Stops
                .Select(s => (s.Position, s.Color))
                .ToList();
        }

        private void SnapshotCustomPreset()
        {
            if (_binding == null || _binding.Stops.Count < 2) return;

            // When the count matches and every stop equals the snapshot in order, nothing is
            // saved. A different count, or no snapshot, always leads to a save.
            if (_editStartSnapshot != null
                && _editStartSnapshot.Count == _binding.Stops.Count)
            {
                bool unchanged = true;
                for (int i = 0; i < _editStartSnapshot.Count; i++)
                {
                    var (pos, color) = _editStartSnapshot[i];
                    var s = _binding.Stops[i];
                    if (pos != s.Position || color != s.Color)
                    {
                        unchanged = false;
                        break;
                    }
                }
                if (unchanged) return;
            }

            try
            {
                // A save failure of the listed kinds is reported through the control's tooltip
                // instead of being thrown.
                CustomPresetStore.Save(_binding);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                TooltipText = $"Could not save custom gradient. {ex.Message}";
            }
        }

        private void OnStopsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (GradientStop stop in e.NewItems)
                {
                    // Stops added later are watched for property changes just like the initial
                    // ones, and removed stops are released.
                    stop.PropertyChanged += OnStopPropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (GradientStop stop in e.OldItems)
                {
                    stop.PropertyChanged -= OnStopPropertyChanged;
                }
            }

            // Hover state is dropped and rebuilt lazily. Outside editing, the expansion is reset
            // to 0 at once, with no animation.
            _stopHoverProgress.Clear();
            if (!_isEditing)
            {
                _currentFraction = 0f;
                _startFraction = 0f;
                _targetFraction = 0f;
            }
            InvalidateGradient();
        }

        private void OnStopPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InvalidateGradient();
        }

        private void StartGradientTransition()
        {
            // With nothing drawn there is nothing to fade from, so the previous gradient is
            // cleared and no fade starts.
            if (_binding == null || _binding.Stops.Count == 0)
            {
                _previousColors = null;
                _previousPositions = null;
                return;
            }

            // Must run before the binding changes, since it copies the gradient currently shown in
            // the same form DrawGradientBackground uses.
            var sortedStops = _binding.Stops.OrderBy(s => s.Position).ToList();
            _previousStepped = _binding.Stepped;

            if (_previousStepped && sortedStops.Count > 1)
            {
                var colors = new List<SKColor>();
                var positions = new List<float>();
                for (int i = 0; i < sortedStops.Count - 1; i++)
                {
                    var s = sortedStops[i];
                    var e = sortedStops[i + 1];
                    var sc = new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A);
                    colors.Add(sc);
                    positions.Add(s.Position);
                    colors.Add(sc);
                    positions.Add(e.Position);
                }
                _previousColors = colors.ToArray();
                _previousPositions = positions.ToArray();
            }
            else
            {
                _previousColors = sortedStops.Select(s => new SKColor(s.Color.R, s.Color.G, s.Color.B, s.Color.A)).ToArray();
                _previousPositions = sortedStops.Select(s => s.Position).ToArray();
            }
            // Resetting the fraction to 0 makes the next shader rebuild start from the old
            // colours.
            _gradientTransitionFraction = 0f;
            _gradientTransitionStartTime = DateTime.Now;

            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        /// <summary>
        /// Interpolates linearly between the two entries around t. With black at 0 and white at 1,
        /// t = 0.25 gives 63 per channel after truncation. Values before the first or after the
        /// last position return the end colours.
        /// </summary>
        private static SKColor SampleGradient(SKColor[] colors, float[] positions, float t)
        {
            if (colors == null || colors.Length == 0) return SKColors.Transparent;
            t = Math.Max(0f, Math.Min(1f, t));

            if (t <= positions[0]) return colors[0];
            if (t >= positions[positions.Length - 1]) return colors[colors.Length - 1];

            for (int i = 0; i < positions.Length - 1; i++)
            {
                if (t >= positions[i] && t <= positions[i + 1])
                {
                    float range = positions[i + 1] - positions[i];
                    // A zero-width segment, as produced by the stepped expansion, returns its left
                    // colour, keeping the edge hard.
                    if (range < 0.0001f) return colors[i];
                    float localT = (t - positions[i]) / range;
                    var c0 = colors[i];
                    var c1 = colors[i + 1];
                    byte r = (byte)(c0.Red + (c1.Red - c0.Red) * localT);
                    byte g = (byte)(c0.Green + (c1.Green - c0.Green) * localT);
                    byte b = (byte)(c0.Blue + (c1.Blue - c0.Blue) * localT);
                    byte a = (byte)(c0.Alpha + (c1.Alpha - c0.Alpha) * localT);
                    return new SKColor(r, g, b, a);
                }
            }
            return colors[colors.Length - 1];
        }

        /// <summary>
        /// Stop handles sit on the bar's vertical middle, where GetStopAtLocalPosition hit-tests
        /// them. They grow in with the editing fraction, and a hovered or dragged stop grows from
        /// StopRadius to HoverRadius.
        /// </summary>
        private void DrawStops(SKCanvas canvas)
        {
            const float labelHeightTarget = 15f;
            float currentLabelHeight = ShowValueLabels ? (labelHeightTarget * SnappedFraction) : 0f;
            // Handles sit on the bar's vertical centre, which GetStopAtLocalPosition uses for
            // hit-testing.
            float cy = (Bounds.Height - currentLabelHeight) / 2f;
            float grow = Math.Clamp(_currentFraction, 0f, 1f);

            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = _handleStroke };
            foreach (var stop in _binding!.Stops)
            {
                _stopHoverProgress.TryGetValue(stop, out float hover);
                // A fully hovered stop at full expansion has radius (4 + 3 × 1) × 1 = 7. At half
                // expansion a resting stop is 2.
                float radius = (StopRadius + (HoverRadius - StopRadius) * hover) * grow;
                float cx = stop.Position * Bounds.Width;

                _handleFillPaint!.Color = _handleFill;
                // A white ring 1.5 px wider sits under the colour fill. The outline is 1.5 px out,
                // or 2.5 px for the selected stop.
                canvas.DrawCircle(cx, cy, radius + 1.5f, _handleFillPaint);
                _handleFillPaint.Color = new SKColor(stop.Color.R, stop.Color.G, stop.Color.B, stop.Color.A);
                canvas.DrawCircle(cx, cy, radius, _handleFillPaint);
                canvas.DrawCircle(cx, cy, radius + (stop.Selected ? 2.5f : 1.5f), stroke);
            }
        }

        private void SelectStop(GradientStop stopToSelect)
        {
            if (_binding == null) return;

            // Exactly one stop ends up selected, or none if the argument is not in the collection.
            foreach (var stop in _binding.Stops.ToList())
            {
                stop.Selected = (stop == stopToSelect); 
            }
        }
        
        private GradientStop? GetStopAtLocalPosition(PointF localPos)
        {
            if (_binding == null) return null;

            const float labelHeightTarget = 15f;
            float currentLabelHeight = ShowValueLabels ? (labelHeightTarget * SnappedFraction) : 0f;
            float barH = Bounds.Height - currentLabelHeight;
            float cy = barH / 2f; 

            // Stops are tested from last to first, so when handles overlap the later one, drawn on
            // top, is picked.
            for (int i = _binding.Stops.Count - 1; i >= 0; i--)
            {
                var stop = _binding.Stops[i];
                float cx = stop.Position * Bounds.Width;

                float dx = localPos.X - cx;
                float dy = localPos.Y - cy;
                float distance = dx * dx + dy * dy;
                if (distance <= _hitThresholdSq)
                    return stop;
            }
            return null;
        }
        protected override void OnLostFocus()
        {
            base.OnLostFocus();
            _focusLossCts?.Cancel();
            if (_isDropDownVisible)
            {
                _focusLossCts = new System.Threading.CancellationTokenSource();
                var token = _focusLossCts.Token;
                // Closing waits 100 ms and runs on the captured synchronization context. Clicks
                // inside the drop-down cancel the token in the meantime, so moving focus into it
                // does not close it.
                Task.Delay(100, token).ContinueWith(t =>
                {
                    if (t.IsCanceled) return;
                    HideDropDown();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        protected override void HideDropDown()
        {
            base.HideDropDown();
            // The local visible flag is cleared after the base hide, so later checks treat the
            // drop-down as closed.
            _isDropDownVisible = false;
        }

        public override void Dispose()
        {
            HideGradientEditor();

            // Event handlers are removed so the binding and its stops no longer hold a path back
            // to this control.
            if (_binding != null)
            {
                _binding.PropertyChanged -= OnBindingChanged;
                _binding.Stops.CollectionChanged -= OnStopsCollectionChanged;
                
                foreach (var s in _binding.Stops)
                {
                    s.PropertyChanged -= OnStopPropertyChanged;
                }
            }

            // Unregistered first, so no animation frame runs against the released paints and icon.
            AnimationManager.Unregister(this);
            _cachedGradientShader?.Dispose();
            _paint?.Shader?.Dispose();
            _paint?.Dispose();
            _paint = null;
            _labelPaint?.Dispose();
            _labelPaint = null;
            _filterOverlayPaint?.Dispose();
            _filterOverlayPaint = null;
            _handleFillPaint?.Dispose();
            _handleFillPaint = null;
            _expertModeIcon?.Dispose();
            _expertModeIcon = null;
            _focusLossCts?.Cancel();
            _focusLossCts?.Dispose();
            _focusLossCts = null;
            base.Dispose();
        }

        /// <summary>
        /// Animates a control's fixed width between 0 and a maximum.
        /// </summary>
        private class WidthAnimator : IAnimatable
        {
            /// <summary>
            /// Show and hide each take 0.2 s of linear progress, eased with EaseOutCubic.
            /// </summary>
            private const float Duration = 0.2f;
            private const EasingType Easing = EasingType.EaseOutCubic;

            private readonly Control _target;
            private readonly float _maxWidth;
            private readonly Action _onUpdate;
            private float _progress;
            private bool _showing;
            private bool _isRunning = false;

            public WidthAnimator(Control target, float maxWidth, Action onUpdate)
            {
                _target = target;
                _maxWidth = maxWidth;
                _onUpdate = onUpdate;
            }

            public void Show()
            {
                // Don't re-trigger if already animating toward show or fully shown
                if (_showing && _isRunning) return;
                _showing = true;
                _target.Visible = true;
                if (!_isRunning)
                {
                    _isRunning = true;
                    AnimationManager.Instance.Register(this);
                }
            }

            public void Hide()
            {
                // Don't re-trigger if already animating toward hide or fully hidden
                if (!_showing && _isRunning) return;
                _showing = false;
                if (!_isRunning)
                {
                    _isRunning = true;
                    AnimationManager.Instance.Register(this);
                }
            }

            /// <summary>
            /// Returns false to leave the animation manager once the target is disposed or the
            /// progress reaches its end.
            /// </summary>
            public bool UpdateAnimation(float deltaTime)
            {
                if (_target.IsDisposed)
                {
                    _isRunning = false;
                    return false;
                }

                // Progress is time-based. At 60 fps a step is about 0.083, so the full width is
                // reached after 12 frames.
                float step = deltaTime / Duration;
                _progress = _showing
                    ? Math.Min(1f, _progress + step)
                    : Math.Max(0f, _progress - step);

                float eased = Helpers.ApplyEasing(_progress, Easing);
                _target.FixedWidth = _maxWidth * eased;

                // The target is hidden only after it has shrunk to zero width.
                if (!_showing && _progress <= 0f)
                {
                    _target.Visible = false;
                }

                _onUpdate();

                bool done = _showing ? _progress >= 1f : _progress <= 0f;
                if (done)
                {
                    _isRunning = false;
                }
                return !done;
            }
        }

        protected override void OnContextMenu(MouseEvent e)
        {
            // A right-click opens the gradient editor and only counts as handled when the popup
            // was actually shown.
            e.Handled = ShowGradientEditor(e.Location);
        }

        private bool ShowGradientEditor(PointF localPosition)
        {
            // Refused without a binding, with fewer than two stops, or mid-drag. A second request
            // while the editor is open succeeds without opening another.
            if (IsDisposed || _binding is null || _binding.Stops.Count < 2
                || _isDragging || _isFilterDragging)
                return false;

            if (_gradientEditorOpen)
                return true;

            if (_isDropDownVisible)
                HideDropDown();
            HideTooltip();
            // Leaving editing here may save a custom preset first, through SnapshotCustomPreset.
            IsEditing = false;
            ClearFocus();

            var target = _binding;
            GradientEditorPanel editor = null!;
            editor = new GradientEditorPanel(
                target,
                CustomPresetStore,
                draft =>
                {
                    // Drafts are applied only while this control is alive and still bound to the
                    // same binding the editor was opened for.
                    if (!IsDisposed && ReferenceEquals(_binding, target))
                        target.CopyAppearanceFrom(draft);
                },
                HideGradientEditor,
                null)
            {
                EditColorStop = OnRequestEdit,
            };
            _gradientEditor = editor;
            var args = new PopupRequestEventArgs
            {
                Id = _gradientEditorId,
                Content = editor,
                Resizable = true,
                Title = "Gradient Editor",
                RequestKeyboardFocus = true,
                DesiredWidth = 720f,
                DesiredHeight = 196f,
                Position = GetVisualPosition(localPosition),
                OnClosed = () =>
                {
                    _gradientEditorOpen = false;
                    _gradientEditor = null;
                },
            };
            // The flag is set before raising the request so re-entrant calls see the editor as
            // open. It is rolled back, and the editor disposed, when no host handles the popup.
            _gradientEditorOpen = true;
            RaisePopupRequested(args);
            if (!args.Handled)
            {
                _gradientEditorOpen = false;
                _gradientEditor = null;
                editor.Dispose();
            }
            return args.Handled;
        }

        /// <summary>
        /// Presets are refused while disposed, unbound, or while a stop or filter handle is being
        /// dragged.
        /// </summary>
        public bool CanAcceptGradientPreset =>
            !IsDisposed && _binding is not null && !_isDragging && !_isFilterDragging;

        public bool ApplyGradientPreset(GradientBinding preset)
        {
            if (!CanAcceptGradientPreset || !GradientPresetDrop.IsValid(preset))
                return false;
            // While the editor is open it receives the preset, so its draft and the binding stay
            // consistent.
            if (_gradientEditorOpen && _gradientEditor is not null)
                return _gradientEditor.ApplyGradientPreset(preset);

            HideTooltip();
            if (_isDropDownVisible)
                HideDropDown();
            _binding.CopyAppearanceFrom(preset);
            return true;
        }

        private void HideGradientEditor()
        {
            if (!_gradientEditorOpen) return;
            // The flag is cleared before raising the hide request, so a second call does nothing.
            // The popup's OnClosed callback clears the same state.
            _gradientEditorOpen = false;
            RaisePopupHideRequested(new PopupHideRequestEventArgs { Id = _gradientEditorId });
        }
    }
}
