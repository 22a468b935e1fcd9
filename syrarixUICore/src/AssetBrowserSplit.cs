/*
 * Lays out three child controls side by side, with a drag handle between each pair and a corner
 * toggle that collapses or reopens each side pane. Handle drags and the setters store the side
 * widths as fractions of the width left after the two handles. ResolveWidths turns those fractions
 * and each pane's open factor (0 to 1) into point widths, and both MeasureChildren and Arrange use
 * it, so sizing and placement agree. A toggle click flips the expanded state and starts a tween;
 * AnimationManager then calls UpdateAnimation, which advances the open factors and requests layout
 * on each tick. The two panes share one AnimationManager registration, and after the children
 * draw, a scrollable panel's scrollbar inside each side pane is painted and hit-tested above
 * everything else.
 */
using System.Drawing;
using System.Reactive;
using SkiaSharp;
using static syrarix.UI.Core.Common.Helpers;

namespace syrarix.UI.Core
{
    /// <summary>Three-pane split: outliner, browser and properties panes with resize handles and collapse toggles on the side panes.</summary>
    internal sealed class AssetBrowserSplit : Panel
    {
        /// <summary>
        /// Starting side fractions: at a usable width of 980, 0.2 gives 196 points per side pane
        /// before the point clamps in ResolveWidths.
        /// </summary>
        public const float DefaultOutlinerFraction = 0.2f;
        public const float DefaultPropertiesFraction = 0.2f;
        /// <summary>
        /// Bounds used by ClampSide for drag and setter fractions; the 0.72 cap there can limit one
        /// side further, depending on the other.
        /// </summary>
        public const float MinSideFraction = 0.1f;
        public const float MaxSideFraction = 0.4f;
        /// <summary>
        /// The drag handle shrinks to half the split's width when the split is under 20 wide (see
        /// ResolveWidths).
        /// </summary>
        public const float HandleWidth = 10f;

        /// <summary>Inset of the side panes from the outer edges and the bottom of the split.</summary>
        public const float PaneInset = 6f;

        /// <summary>Floor (points) for the outliner and properties panes and the minimum room the pair leaves for the browser.</summary>
        public const float MinOutlinerWidth = 100f;
        /// <summary>
        /// These floors apply only when the usable width is at least 400 (100 + 200 + 100); below
        /// that, ResolveWidths uses the fractions unclamped.
        /// </summary>
        public const float MinBrowserWidth = 200f;
        public const float MinPropertiesWidth = 100f;

        private readonly PaneTwirlHandle _outlinerToggle;
        private readonly PaneTwirlHandle _propertiesToggle;

        /// <summary>
        /// Fractions are of the usable width, not of the whole split, and ClampSide keeps their sum
        /// at or below 0.72.
        /// </summary>
        public float OutlinerFraction { get; private set; } = DefaultOutlinerFraction;
        public float PropertiesFraction { get; private set; } = DefaultPropertiesFraction;
        /// <summary>
        /// The expanded flag flips at once on a toggle, while the pane's drawn width follows its
        /// open factor as that tweens.
        /// </summary>
        public bool IsOutlinerExpanded { get; private set; } = true;
        public bool IsPropertiesExpanded { get; private set; } = true;

        // Pane open factor (1 = open, 0 = collapsed) and its tween state.
        private float _outlinerOpen = 1f, _outlinerStart = 1f, _outlinerTarget = 1f;
        private float _propertiesOpen = 1f, _propertiesStart = 1f, _propertiesTarget = 1f;
        /// <summary>
        /// Each pane tweens on its own: elapsed time since its tween began, in the units
        /// UpdateAnimation receives, and whether that tween is still running.
        /// </summary>
        private float _outlinerElapsed;
        private bool _outlinerAnimating;
        private float _propertiesElapsed;
        private bool _propertiesAnimating;

        public Control Left { get; }
        public Control Center { get; }
        public Control Right { get; }
        public ResizeHandleControl LeftHandle { get; }
        public ResizeHandleControl RightHandle { get; }
        /// <summary>
        /// Raised after each fraction change and after each expanded-state change that passes the
        /// early return, but not on animation ticks.
        /// </summary>
        public Action? SplitChanged { get; set; }

        internal PaneTwirlHandle OutlinerToggle => _outlinerToggle;
        internal PaneTwirlHandle PropertiesToggle => _propertiesToggle;
        internal Icon OutlinerTwirlIcon => _outlinerToggle.Chevron;
        internal Icon PropertiesTwirlIcon => _propertiesToggle.Chevron;

        public AssetBrowserSplit(Control left, Control center, Control right)
        {
            // Selects the animation setting that drives the collapse tween; OnAnimationChanged
            // compares incoming changes against this key.
            AnimationKey = Core.AnimationKey.Expansion;
            Left = left;
            Center = center;
            Right = right;
            // Drag deltas are in points, so dividing by the usable width turns them into a
            // fraction change: 98 points at a usable width of 980 adds 0.1. Drags on a collapsed
            // pane are ignored.
            LeftHandle = CreateHandle(delta =>
            {
                if (!IsOutlinerExpanded) return;
                SetOutlinerFraction(OutlinerFraction + delta / UsableWidth());
            });
            // Dragging the right handle rightward shrinks the properties pane, hence the
            // subtraction.
            RightHandle = CreateHandle(delta =>
            {
                if (!IsPropertiesExpanded) return;
                SetPropertiesFraction(PropertiesFraction - delta / UsableWidth());
            });
            // These rotations equal OutlinerTwirlRotation(true) and PropertiesTwirlRotation(true),
            // which match the initial expanded state.
            _outlinerToggle = CreateTwirl(stickOutRight: true, expandedRotation: 180f);
            _propertiesToggle = CreateTwirl(stickOutRight: false, expandedRotation: 0f);
            _outlinerToggle.Clicked.Subscribe(_ => ToggleOutliner());
            _propertiesToggle.Clicked.Subscribe(_ => ToggleProperties());

            UpdateTwirlTooltips();

            // Toggles are added last so their hit rects draw and receive clicks above the panes.
            AddChild(Left);
            AddChild(LeftHandle);
            AddChild(Center);
            AddChild(RightHandle);
            AddChild(Right);
            AddChild(_outlinerToggle);
            AddChild(_propertiesToggle);

            StyleManager.ColorChanged += OnColorChanged;
            StyleManager.AnimationChanged += OnAnimationChanged;
        }

        public void SetOutlinerFraction(float fraction)
        {
            // The clamp uses the current properties fraction, so one side's growth can be capped
            // by the other's width.
            OutlinerFraction = ClampSide(fraction, PropertiesFraction);
            SplitChanged?.Invoke();
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public void SetPropertiesFraction(float fraction)
        {
            PropertiesFraction = ClampSide(fraction, OutlinerFraction);
            SplitChanged?.Invoke();
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public void ToggleOutliner() => SetOutlinerExpanded(!IsOutlinerExpanded, animate: true);
        public void ToggleProperties() => SetPropertiesExpanded(!IsPropertiesExpanded, animate: true);

        /// <summary>
        /// Either starts a tween from the current open factor or snaps straight to the target. A
        /// reversal in the middle of a tween starts from where the pane is, so the pane does not
        /// jump.
        /// </summary>
        public void SetOutlinerExpanded(bool expanded, bool animate)
        {
            float target = expanded ? 1f : 0f;
            // This returns early only when both the flag and the open factor already match. A call
            // for the current state during a tween still runs and restarts that tween from its
            // current position.
            if (IsOutlinerExpanded == expanded && Math.Abs(_outlinerOpen - target) <= 0.001f) return;
            IsOutlinerExpanded = expanded;
            _outlinerTarget = target;
            if (animate)
            {
                _outlinerStart = _outlinerOpen;
                _outlinerElapsed = 0f;
                // A tween starts only if there is distance left to cover.
                _outlinerAnimating = Math.Abs(_outlinerStart - _outlinerTarget) > 0.001f;
                if (_outlinerAnimating)
                {
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();
                }
                _outlinerToggle.Chevron.TargetRotation = OutlinerTwirlRotation(expanded);
            }
            else
            {
                _outlinerOpen = target;
                _outlinerStart = target;
                _outlinerElapsed = 0f;
                _outlinerAnimating = false;
                _outlinerToggle.Chevron.SetRotationImmediate(OutlinerTwirlRotation(expanded));
                // Both panes share one registration, so it is dropped only when the properties
                // tween is not running as well.
                if (!_propertiesAnimating) AnimationManager.Unregister(this);
            }
            UpdateTwirlTooltips();
            SplitChanged?.Invoke();
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public void SetPropertiesExpanded(bool expanded, bool animate)
        {
            float target = expanded ? 1f : 0f;
            if (IsPropertiesExpanded == expanded && Math.Abs(_propertiesOpen - target) <= 0.001f) return;
            IsPropertiesExpanded = expanded;
            _propertiesTarget = target;
            if (animate)
            {
                _propertiesStart = _propertiesOpen;
                _propertiesElapsed = 0f;
                _propertiesAnimating = Math.Abs(_propertiesStart - _propertiesTarget) > 0.001f;
                if (_propertiesAnimating)
                {
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();
                }
                _propertiesToggle.Chevron.TargetRotation = PropertiesTwirlRotation(expanded);
            }
            else
            {
                _propertiesOpen = target;
                _propertiesStart = target;
                _propertiesElapsed = 0f;
                _propertiesAnimating = false;
                _propertiesToggle.Chevron.SetRotationImmediate(PropertiesTwirlRotation(expanded));
                // This mirrors the outliner case: the registration stays while the outliner is
                // still tweening.
                if (!_outlinerAnimating) AnimationManager.Unregister(this);
            }
            UpdateTwirlTooltips();
            SplitChanged?.Invoke();
            NeedsLayout?.Invoke();
            MarkDirty();
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // NaN, infinite or non-positive sizes count as 0. The split asks for all the space it
            // is offered, and children are measured only when both sides are positive.
            float width = IsFinitePositive(availableSize.Width) ? availableSize.Width : 0f;
            float height = IsFinitePositive(availableSize.Height) ? availableSize.Height : 0f;
            if (width > 0f && height > 0f)
                MeasureChildren(width, height);
            DesiredSize = new SizeF(width, height);
        }

        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            float width = Math.Max(0f, Bounds.Width);
            float height = Math.Max(0f, Bounds.Height);
            var (leftW, handleW, centerW, rightW) = ResolveWidths(width);
            var (leftInset, rightInset, contentTop, contentH) = PaneInsets(height, leftW, rightW);
            // Children are measured again at the arranged size, which can differ from the size
            // Measure saw, so each child is arranged into the size it was measured for.
            if (width > 0f && height > 0f)
                MeasureChildren(width, height);
            // Side panes lose their outer inset. With a 196-wide outliner and a height of 600, the
            // left pane is placed at (6, 0) with a size of 190 by 594.
            float leftPaneW = Math.Max(0f, leftW - leftInset);
            float rightPaneW = Math.Max(0f, rightW - rightInset);
            // The x offsets accumulate from left to right: pane, handle, browser, handle, pane.
            float separatorX2 = leftW + handleW;
            float rightSeparatorX = separatorX2 + centerW + handleW;

            Left.Arrange(new RectangleF(leftInset, contentTop, leftPaneW, contentH));
            LeftHandle.Arrange(new RectangleF(leftW, 0f, handleW, height));
            Center.Arrange(new RectangleF(separatorX2, 0f, centerW, height));
            RightHandle.Arrange(new RectangleF(separatorX2 + centerW, 0f, handleW, height));
            Right.Arrange(new RectangleF(rightSeparatorX, contentTop, rightPaneW, contentH));
            // The toggles take contentTop as their y, and PaneInsets keeps that at 0, so they sit
            // on the top edge.
            ArrangeToggles(leftW, rightSeparatorX, width, contentTop);
        }

        private void MeasureChildren(float width, float height)
        {
            var (leftW, handleW, centerW, rightW) = ResolveWidths(width);
            var (leftInset, rightInset, _, contentH) = PaneInsets(height, leftW, rightW);
            Left.Measure(new SizeF(Math.Max(0f, leftW - leftInset), contentH));
            LeftHandle.Measure(new SizeF(handleW, height));
            Center.Measure(new SizeF(centerW, height));
            RightHandle.Measure(new SizeF(handleW, height));
            Right.Measure(new SizeF(Math.Max(0f, rightW - rightInset), contentH));
            _outlinerToggle.Measure(new SizeF(PaneTwirlHandle.HandleWidth, PaneTwirlHandle.HandleHeight));
            _propertiesToggle.Measure(new SizeF(PaneTwirlHandle.HandleWidth, PaneTwirlHandle.HandleHeight));
        }

        /// <summary>Each side pane's padded region: an outer horizontal inset (never wider than the pane) and a bottom inset, both dropped when the split is too short.</summary>
        private static (float LeftInset, float RightInset, float ContentTop, float ContentHeight) PaneInsets(float height, float leftW, float rightW)
        {
            // A split 12 points tall or less gets no inset. A taller split gets 6 on each outer
            // side and 6 at the bottom, and a side pane 6 or narrower loses its whole width to the
            // inset.
            float inset = height > PaneInset * 2f ? PaneInset : 0f;
            float leftInset = Math.Min(inset, leftW);
            float rightInset = Math.Min(inset, rightW);
            float contentTop = 0f;
            float contentHeight = Math.Max(0f, height - contentTop - inset);
            return (leftInset, rightInset, contentTop, contentHeight);
        }

        /// <summary>Twirls sit at the top of their pane's inner edge, overlapping the pane by the corner overlap and kept within the split.</summary>
        private void ArrangeToggles(float leftW, float rightX, float width, float topInset)
        {
            float size = PaneTwirlHandle.HandleSize;
            float overlap = PaneTwirlHandle.CornerOverlap;
            float inset = size - overlap;
            float y = topInset;
            // The 22-point outliner toggle spans leftW - 6 to leftW + 16, overlapping its pane by
            // 6. A collapsed outliner (leftW 0) clamps it to x 0, so it stays reachable. The
            // properties toggle mirrors this and ends 6 past the start of the right pane.
            float leftX = Math.Clamp(leftW - overlap, 0f, Math.Max(0f, width - size));
            float rightTwirlX = Math.Clamp(rightX - inset, 0f, Math.Max(0f, width - size));

            _outlinerToggle.Arrange(new RectangleF(leftX, y, size, size));
            _propertiesToggle.Arrange(new RectangleF(rightTwirlX, y, size, size));
        }

        public override void Draw(SKCanvas canvas)
        {
            base.Draw(canvas);
            // Scrollbars draw above the whole glue (separators included), clipped to
            // their pane but allowed to span the full usable height.
            OverlayPaneScrollbar(canvas, Left);
            OverlayPaneScrollbar(canvas, Right);
        }

        protected internal override Control? HitTest(PointF localPoint)
        {
            // A pane scrollbar drawn above the separators receives its events first.
            if (HitPaneScrollbar(Left, localPoint, out var hit)
                || HitPaneScrollbar(Right, localPoint, out hit))
                return hit;
            return base.HitTest(localPoint);
        }

        internal static bool ShouldOverlayPaneScrollbar(Control pane)
        {
            var panel = FindScrollablePanel(pane);
            // A collapsed pane (zero width) or a panel with no room for a scrollbar gets no
            // overlay.
            return panel != null && pane.Bounds.Width > 0f && panel.HasRoomForScrollbar();
        }

        private void OverlayPaneScrollbar(SKCanvas canvas, Control pane)
        {
            if (!ShouldOverlayPaneScrollbar(pane)) return;
            // This cannot be null, because ShouldOverlayPaneScrollbar just found the panel.
            var panel = FindScrollablePanel(pane)!;
            // The scrollbar may run the panel's full height (past the inset
            // rounded corners); clip only to its own width.
            PointF paneOrigin = panel.ToGlobal(PointF.Empty);
            // The difference between the two global origins moves the canvas from split
            // coordinates into panel coordinates. Save and Restore keep that translation and the
            // clip out of later drawing.
            PointF splitOrigin = ToGlobal(PointF.Empty);
            canvas.Save();
            canvas.Translate(paneOrigin.X - splitOrigin.X, paneOrigin.Y - splitOrigin.Y);
            canvas.ClipRect(new SKRect(0, 0, panel.Bounds.Width, panel.Bounds.Height));
            panel.DrawScrollbarOverlay(canvas);
            canvas.Restore();
        }

        private bool HitPaneScrollbar(Control pane, PointF splitLocal, out Control? hit)
        {
            hit = null;
            if (!ShouldOverlayPaneScrollbar(pane)) return false;
            var panel = FindScrollablePanel(pane)!;
            // The point passes through global coordinates to reach the panel's local space,
            // because the panel may be nested at any depth inside the pane.
            PointF panelLocal = panel.ToLocal(ToGlobal(splitLocal));
            if (!panel.HitTestScrollbar(panelLocal)) return false;
            // The scrollable panel itself becomes the hit target, so it receives the scrollbar's
            // mouse events.
            hit = panel;
            return true;
        }

        /// <summary>The pane's first scrollable panel, searched depth-first from the pane itself.</summary>
        internal static Panel? FindScrollablePanel(Control root)
        {
            // The root is returned when it qualifies itself. Otherwise, children are tried in
            // order, and the first match at any depth wins.
            if (root is Panel panel && panel.IsScrollable) return panel;
            foreach (var child in root.Children)
            {
                var found = FindScrollablePanel(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Distributes the width into [outliner][gap][browser][gap][properties]. When the pane is wide enough, each side pane is clamped to its minimum width while the browser keeps its own minimum; on a window too narrow for that, the fractions apply directly (panes may reach zero). Collapsing panes scale by their open factor.</summary>
        private (float Left, float Handle, float Center, float Right) ResolveWidths(float width)
        {
            // Each handle takes at most half the width. At a width of 16, both handles are 8,
            // usable is 0, and every pane gets 0.
            float handle = Math.Min(HandleWidth, Math.Max(0f, width * 0.5f));
            float usable = Math.Max(0f, width - handle * 2f);
            if (usable <= 0f) return (0f, handle, 0f, 0f);

            // Example: at a usable width of 980 with both fractions at 0.2, left and right are
            // 196. That lies inside the clamps (100 to 680, then 100 to 584) and leaves 588 for
            // the browser.
            float left = usable * OutlinerFraction;
            float right = usable * PropertiesFraction;
            if (usable >= MinOutlinerWidth + MinPropertiesWidth + MinBrowserWidth)
            {
                // Right is clamped after left, using left's final value, so the browser keeps at
                // least 200 even when both sides sit at their caps.
                left = Math.Clamp(left, MinOutlinerWidth, usable - MinBrowserWidth - MinPropertiesWidth);
                right = Math.Clamp(right, MinPropertiesWidth, usable - left - MinBrowserWidth);
            }
            else
            {
                // Narrow case, for example a usable width of 280: left and right are 56 each, the
                // browser gets 168, and no floor applies.
                left = Math.Clamp(left, 0f, usable);
                right = Math.Clamp(right, 0f, Math.Max(0f, usable - left));
            }

            // Collapse scales the already-clamped width, so a half-open, 196-wide outliner shows
            // 98 and the browser absorbs the other 98.
            left *= _outlinerOpen;
            right *= _propertiesOpen;
            return (left, handle, Math.Max(0f, usable - left - right), right);
        }

        /// <summary>
        /// Drag conversion assumes the full 10-point handles and floors the result at 1, so the
        /// drag division never divides by zero, even on a tiny split.
        /// </summary>
        private float UsableWidth() => Math.Max(1f, Bounds.Width - HandleWidth * 2f);

        private static float ClampSide(float fraction, float other) =>
            Math.Clamp(fraction, MinSideFraction, Math.Min(MaxSideFraction, 0.72f - other));

        private static ResizeHandleControl CreateHandle(Action<float> onDrag)
        {
            var handle = new ResizeHandleControl
            {
                Orientation = SplitOrientation.Columns,
                ShowGrip = false,
                OnDragDelta = onDrag
            };
            handle.ApplyOrientationMetrics();
            return handle;
        }

        private static PaneTwirlHandle CreateTwirl(bool stickOutRight, float expandedRotation) => new(stickOutRight, expandedRotation)
        {
            TooltipAnchor = Anchor.BottomCenter,
            TooltipOffset = new SizeF(0, 4f)
        };

        private void UpdateTwirlTooltips()
        {
            // Each tooltip names the action a click would take, so it flips with the expanded
            // state.
            _outlinerToggle.TooltipText = IsOutlinerExpanded ? "Hide outliner" : "Show outliner";
            _propertiesToggle.TooltipText = IsPropertiesExpanded ? "Hide properties" : "Show properties";
        }

        /// <summary>
        /// For the same state the two chevrons turn opposite ways: expanded is 180 on the outliner
        /// and 0 on properties.
        /// </summary>
        private static float OutlinerTwirlRotation(bool expanded) => expanded ? 180f : 0f;
        private static float PropertiesTwirlRotation(bool expanded) => expanded ? 0f : 180f;

        public override bool UpdateAnimation(float deltaTime)
        {
            // The base animation advances first. The result keeps the control driven while the
            // base animation, the outliner tween or the properties tween is still running.
            bool keepDriving = base.UpdateAnimation(deltaTime);
            float duration = GetEffectiveDuration();
            EasingType easing = GetEffectiveEasing();
            bool needsLayout = false;

            if (_outlinerAnimating)
                _outlinerAnimating = TickPane(deltaTime, duration, easing, _outlinerStart, _outlinerTarget, ref _outlinerElapsed, ref _outlinerOpen, ref needsLayout);
            if (_propertiesAnimating)
                _propertiesAnimating = TickPane(deltaTime, duration, easing, _propertiesStart, _propertiesTarget, ref _propertiesElapsed, ref _propertiesOpen, ref needsLayout);

            // A single layout request per tick covers both panes.
            if (needsLayout)
            {
                NeedsLayout?.Invoke();
                MarkDirty();
            }
            return keepDriving || _outlinerAnimating || _propertiesAnimating;
        }

        private static bool TickPane(float deltaTime, float duration, EasingType easing, float start, float target, ref float elapsed, ref float open, ref bool needsLayout)
        {
            // Negative deltas are ignored, so elapsed time never runs backwards.
            elapsed = elapsed + Math.Max(0f, deltaTime);
            // A duration of zero or less finishes in one tick. Example: with start 1, target 0,
            // duration 0.25 and 0.1 elapsed, normalized is 0.4 and open becomes 1 - eased(0.4).
            float normalized = duration <= 0f ? 1f : Math.Clamp(elapsed / duration, 0f, 1f);
            float eased = Common.Helpers.ApplyEasing(normalized, easing);
            open = start + eased * (target - start);
            needsLayout = true;
            if (normalized < 1f) return true;
            // The final tick snaps exactly to the target, so the early-return check in the expand
            // setters sees the pane at rest.
            open = target;
            return false;
        }

        private void OnColorChanged(ColorKey changedKey)
        {
            // PaneTwirlHandle.ApplyTheme reads exactly these two keys, so other colour changes
            // leave the toggles alone.
            switch (changedKey)
            {
                case ColorKey.IconColor:
                case ColorKey.DialogBackground:
                    _outlinerToggle.ApplyTheme();
                    _propertiesToggle.ApplyTheme();
                    break;
            }
        }

        private void OnAnimationChanged(AnimationKey changedKey)
        {
            // Only a change to this control's own key matters, and even that is ignored while an
            // override duration or easing is set.
            if (changedKey != AnimationKey || OverrideDuration != null || OverrideEasing != null) return;
            if (_outlinerAnimating)
            {
                // A running tween restarts from where it is, with elapsed reset, so the new
                // duration takes over without a jump. Otherwise the old elapsed time divided by a
                // shorter duration could leap forward.
                _outlinerStart = _outlinerOpen;
                _outlinerElapsed = 0f;
            }
            if (_propertiesAnimating)
            {
                _propertiesStart = _propertiesOpen;
                _propertiesElapsed = 0f;
            }
            if (_outlinerAnimating || _propertiesAnimating)
            {
                // Re-registers the control and asks for animation, so the restarted tweens keep
                // being driven.
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }
        }

        public override void Dispose()
        {
            // Detaching the StyleManager handlers and the animation registration stops callbacks
            // from reaching a disposed split.
            StyleManager.ColorChanged -= OnColorChanged;
            StyleManager.AnimationChanged -= OnAnimationChanged;
            AnimationManager.Unregister(this);
            base.Dispose();
        }

        /// <summary>
        /// NaN, either infinity, zero and negative values all return false.
        /// </summary>
        private static bool IsFinitePositive(float value) => !float.IsNaN(value)
                                                          && !float.IsInfinity(value)
                                                          && value > 0f;
    }
}
