/*
 * A binding selects which of several content groups is shown, and changes are animated. Controls
 * are assigned to panel indices. A change of the NumericalBinding value or the BooleanBinding
 * flag, or a NavigateTo call, sets _targetIndex; StartAnimation then makes only the outgoing and
 * incoming panels visible and registers with AnimationManager. UpdateAnimation advances progress
 * by frame time, Measure interpolates the reported height between the two panels' measured
 * heights, and Draw renders both panels offset and faded, preferring per-panel bitmap caches.
 * CompleteTransition leaves only the target panel visible, clears the caches and raises
 * TransitionCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI
{
    /// <summary>
    /// Multi-panel vertical swap container.
    /// Panel 0 is the default, the other panels are alternatives.
    /// The transition slides content horizontally and crossfades opacity.
    /// Driven by a NumericalBinding (preferred) or a BooleanBinding.
    /// </summary>
    public class SwapPanel : Panel
    {
        private readonly NumericalBinding? _intBinding;
        private readonly BooleanBinding? _boolBinding;
        /// <summary>
        /// One bitmap cache per panel, used to draw panels as snapshots during a transition; all of
        /// them are invalidated when a transition starts and when it ends.
        /// </summary>
        private readonly ControlBitmapCache[] _panelCaches;
        /// <summary>
        /// Per-panel heights from the last Measure. Only the current and target entries are
        /// refreshed; they size the cache snapshots and drive NeedsAnimatedLayout.
        /// </summary>
        private readonly float[] _lastMeasuredPanelHeights;
        private readonly int _panelCount;

        private bool _isAnimating;
        /// <summary>
        /// Panel that was shown when the current transition began; Draw treats it as the outgoing
        /// side.
        /// </summary>
        private int _animStartIndex;
        private const float SlideOffset = 150f;
        private const float TransitionDurationSeconds = 0.3f;

        private readonly List<List<Control>> _panels = new();
        /// <summary>
        /// _currentIndex is the settled panel and only changes when a transition completes;
        /// _targetIndex is the requested panel, reported by CurrentIndex, and equals _currentIndex
        /// when idle.
        /// </summary>
        private int _currentIndex;
        private int _targetIndex;
        /// <summary>
        /// _animFraction is the eased progress used for drawing; _animLinearT is the raw 0 to 1
        /// progress, from which Measure derives its own easing when shrinking.
        /// </summary>
        private float _animFraction;
        private float _animLinearT;
        /// <summary>
        /// Wall-clock start time, used only by Measure to force completion once the duration has
        /// passed.
        /// </summary>
        private DateTime _animStartTime;
		private float _spacing;

        public event Action<int>? TransitionCompleted;

        public bool IsAnimating => _isAnimating;

        /// <summary>
        /// Optional explicit, per-panel available width used during <see cref="Measure"/> and arrangement.
        /// When set the returned width replaces the width passed by the parent.
        /// </summary>
        public Func<int, float>? PanelWidthProvider { get; set; }

        /// <summary>
        /// When set, cached panel bitmaps are not invalidated while their content is dirty during a transition.
        /// </summary>
        public bool FreezeTransitionSnapshots { get; set; }

        // ---------------------------------------------------------------
        // Constructors
        // ---------------------------------------------------------------

        /// <param name="spacing">Vertical gap between child controls (matches other containers, default 0).</param>
        public SwapPanel(NumericalBinding binding, float spacing, int panelCount)
        {
            if (panelCount < 2)
                throw new ArgumentException("SwapPanel requires at least 2 panels", nameof(panelCount));

            _intBinding = binding;
			_spacing = spacing;
            _panelCount = panelCount;
            for (int i = 0; i < panelCount; i++)
                _panels.Add(new List<Control>());
            _panelCaches = CreatePanelCaches(panelCount);
            _lastMeasuredPanelHeights = new float[panelCount];

            // The int cast truncates and the result is clamped, so 1.7 selects panel 1, and 5 with
            // three panels selects panel 2.
            _targetIndex = Math.Clamp((int)_intBinding.CurrentValue, 0, _panelCount - 1);
            // Both indices start equal, so the bound panel is shown at construction without
            // animating.
            _currentIndex = _targetIndex;

            HorizontalAlignment = HorizontalAlignment.Stretch;
            _intBinding.PropertyChanged += OnIntBindingChanged;
        }

        /// <param name="spacing">Vertical gap between child controls (matches other containers, default 0).</param>
        public SwapPanel(BooleanBinding binding, float spacing = 0f)
        {
            _boolBinding = binding;
			_spacing = spacing;
            _panelCount = 2;
            _panels.Add(new List<Control>());
            _panels.Add(new List<Control>());
            _panelCaches = CreatePanelCaches(_panelCount);
            _lastMeasuredPanelHeights = new float[_panelCount];

            _targetIndex = _boolBinding.Active ? 1 : 0;
            _currentIndex = _targetIndex;

            HorizontalAlignment = HorizontalAlignment.Stretch;
            _boolBinding.PropertyChanged += OnBoolBindingChanged;
        }

        // ---------------------------------------------------------------
        // Content Management
        // ---------------------------------------------------------------

        public void AddPanelContent(int panelIndex, Control control)
        {
            if (panelIndex < 0 || panelIndex >= _panelCount)
                throw new ArgumentOutOfRangeException(nameof(panelIndex));
            _panels[panelIndex].Add(control);
            AddChild(control);
            // Only content of the currently settled panel starts visible.
            control.Visible = (panelIndex == _currentIndex);
        }

        public void AddDefaultControl(Control control) => AddPanelContent(0, control);
        public void AddOptionControl(Control control) => AddPanelContent(1, control);

        // ---------------------------------------------------------------
        // Navigation
        // ---------------------------------------------------------------

        public void NavigateTo(int index)
        {
            if (index < 0 || index >= _panelCount || index == _targetIndex)
                return;
            // _targetIndex is set before writing to the binding, so if the binding raises
            // PropertyChanged during the write, the handler finds the value already matches and
            // starts no second animation.
            _targetIndex = index;
            if (_intBinding != null)
                _intBinding.CurrentValue = index;
            else if (_boolBinding != null)
                _boolBinding.Active = index == 1;
            StartAnimation();
        }

        public int PanelCount => _panelCount;
        public int CurrentIndex => _targetIndex;

        // ---------------------------------------------------------------
        // Binding Event
        // ---------------------------------------------------------------

        private void OnIntBindingChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                // Out-of-range values are clamped to the nearest panel, not ignored.
                int incoming = Math.Clamp((int)_intBinding!.CurrentValue, 0, _panelCount - 1);
                if (incoming != _targetIndex)
                {
                    _targetIndex = incoming;
                    StartAnimation();
                }
            }
        }

        private void OnBoolBindingChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BooleanBinding.Active))
            {
                int incoming = _boolBinding!.Active ? 1 : 0;
                if (incoming != _targetIndex)
                {
                    _targetIndex = incoming;
                    StartAnimation();
                }
            }
        }

        // ---------------------------------------------------------------
        // Animation
        // ---------------------------------------------------------------

        private void StartAnimation()
        {
            // If the target changes again mid-transition, the animation restarts from zero, with
            // _currentIndex (still the original panel) as its start.
            if (_currentIndex == _targetIndex && !_isAnimating)
                return;

            _isAnimating = true;
            _animStartTime = DateTime.Now;
            _animStartIndex = _currentIndex;
            _animFraction = 0f;
            _animLinearT = 0f;
            // Clears any snapshots left from an earlier transition.
            InvalidatePanelCaches();

            for (int i = 0; i < _panelCount; i++)
            {
                // Only the two panels taking part are made visible; any other panel stays hidden
                // during the transition.
                bool isParticipant = i == _animStartIndex || i == _targetIndex;
                SetPanelVisibility(i, isParticipant);
            }

            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
            // The parent is asked to relayout because this panel's height starts changing.
            Parent?.NeedsLayout?.Invoke();
        }

        public override bool UpdateAnimation(float deltaTime)
        {
            bool hasAnimation = base.UpdateAnimation(deltaTime);
            if (!_isAnimating)
                return hasAnimation;

            // Progress advances by frame time over 0.3 s; at 60 fps each frame adds about 0.056,
            // so a transition takes about 18 frames.
            _animLinearT = Math.Clamp(_animLinearT + deltaTime / TransitionDurationSeconds, 0f, 1f);
            // Evaluated before CompleteTransition clears _isAnimating, so the final frame still
            // requests the relayout that settles the height.
            bool animatedLayout = NeedsAnimatedLayout();
            _animFraction = Helpers.ApplyEasing(_animLinearT, EasingType.EaseOutCubic);

            if (_animLinearT >= 1f)
                CompleteTransition();

            if (animatedLayout)
                Parent?.NeedsLayout?.Invoke();

            IsDirty = true;
            Parent?.MarkDirty();
            // Keeps receiving updates while the transition runs or while the base class still
            // reports animation.
            return _isAnimating || hasAnimation;
        }

        private void CompleteTransition()
        {
            _animFraction = 1f;
            // Once _currentIndex equals the target, Measure measures the same panel twice, which
            // ends the height interpolation.
            _currentIndex = _targetIndex;
            _isAnimating = false;
            UpdateIdleVisibility();
            InvalidatePanelCaches();
            // Raised after visibility and caches are updated, with the settled index.
            TransitionCompleted?.Invoke(_currentIndex);
        }

        private void UpdateIdleVisibility()
        {
            for (int i = 0; i < _panelCount; i++)
                SetPanelVisibility(i, i == _targetIndex);
        }

        private void SetPanelVisibility(int panelIndex, bool visible)
        {
            foreach (var child in _panels[panelIndex])
            {
                if (child.Visible != visible)
                    child.Visible = visible;
            }
        }

        // ---------------------------------------------------------------
        // Layout
        // ---------------------------------------------------------------

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            // Safety: force-complete the animation once its duration has elapsed
            if (_isAnimating && (DateTime.Now - _animStartTime).TotalSeconds >= TransitionDurationSeconds)
                CompleteTransition();

            // When idle both calls measure the same panel, so the lerp returns that height
            // whatever the fraction is.
            float startH = MeasurePanel(_currentIndex, availableSize);
            float endH = MeasurePanel(_targetIndex, availableSize);
            _lastMeasuredPanelHeights[_currentIndex] = startH;
            _lastMeasuredPanelHeights[_targetIndex] = endH;

            // Shrinking uses an ease-in curve on raw progress and growing uses the ease-out
            // fraction, so the height changes slowly at first when shrinking and quickly at first
            // when growing.
            float heightFraction = endH < startH
                ? Helpers.ApplyEasing(_animLinearT, EasingType.EaseInCubic)
                : _animFraction;

            // Example: growing from 100 to 200 with fraction 0.5 reports 150.
            float targetHeight = Helpers.Lerp(startH, endH, heightFraction);
            DesiredSize = new SizeF(availableSize.Width, targetHeight);
        }

        private float MeasurePanel(int panelIndex, SizeF availableSize)
        {
            if (panelIndex < 0 || panelIndex >= _panelCount)
                return 0f;

            // availableSize is a struct copy, so this width override affects only this panel's
            // measurement.
            if (PanelWidthProvider != null)
                availableSize.Width = Math.Max(1f, PanelWidthProvider(panelIndex));

            float height = 0f;
            bool anyVisible = false;
            foreach (var child in _panels[panelIndex])
            {
                child.Measure(availableSize);
                // Zero-height children add neither height nor spacing, and the trailing gap is
                // removed afterwards. Example: heights 20, 0 and 30 with spacing 4 give 20 + 4 +
                // 30 + 4 - 4 = 54.
                if (child.DesiredSize.Height > 0f)
                {
                    height += child.DesiredSize.Height + _spacing;
                    anyVisible = true;
                }
            }

            if (anyVisible)
                height -= _spacing;

            return height;
        }

        public override void Arrange(RectangleF finalRect)
        {
            Bounds = finalRect;
            // Every panel is arranged, hidden ones included, so their bounds are ready when a
            // transition makes them visible.
            for (int p = 0; p < _panelCount; p++)
                ArrangePanel(p);
        }

        private void ArrangePanel(int panelIndex)
        {
            if (panelIndex < 0 || panelIndex >= _panelCount)
                return;

            float y = 0;
            foreach (var child in _panels[panelIndex])
            {
                float childWidth = PanelWidthProvider == null
                    ? Bounds.Width
                    : Math.Max(1f, PanelWidthProvider(panelIndex));
                child.Arrange(new RectangleF(0f, y, childWidth, child.DesiredSize.Height));
                // Matches MeasurePanel: a zero-height child is placed at the current y without
                // advancing it.
                if (child.DesiredSize.Height > 0f)
                    y += child.DesiredSize.Height + _spacing;
            }
        }

        // ---------------------------------------------------------------
        // Drawing
        // ---------------------------------------------------------------

        public override void Draw(SKCanvas canvas)
        {
            if (!_isAnimating)
            {
                // Idle drawing shows only the target panel, with no clip, offset or fade.
                DrawPanelSimple(canvas, _targetIndex);
                IsDirty = false;
                return;
            }

            canvas.Save();
            canvas.ClipRect(new SKRect(0f, 0f, Bounds.Width, Bounds.Height));

            // Moving to a higher index slides content left; moving to a lower index slides it
            // right.
            int direction = _targetIndex > _animStartIndex ? 1 : -1;

            // Outgoing Panel: slides and fades OUT
            float xOffsetOut = direction * -SlideOffset * _animFraction;
            // Example at fraction 0.5 moving forward: the outgoing panel is at x -75 with opacity
            // 0.5, and the incoming panel at x +75 with opacity 0.5.
            float opacityOut = 1f - _animFraction;
            DrawPanel(canvas, _animStartIndex, xOffsetOut, opacityOut);

            // Incoming Panel: slides and fades IN
            float xOffsetIn = direction * SlideOffset * (1f - _animFraction);
            float opacityIn = _animFraction;
            DrawPanel(canvas, _targetIndex, xOffsetIn, opacityIn);

            canvas.Restore();
            IsDirty = false;
        }

        private void DrawPanelSimple(SKCanvas canvas, int panelIndex)
        {
            if (panelIndex < 0 || panelIndex >= _panelCount)
                return;

            foreach (var child in _panels[panelIndex])
            {
                if (!child.Visible)
                    continue;
                canvas.Save();
                canvas.Translate(child.Bounds.Left, child.Bounds.Top);
                child.Draw(canvas);
                canvas.Restore();
            }
        }

        private void DrawPanel(SKCanvas canvas, int panelIndex, float xOffset, float opacity)
        {
            if (panelIndex < 0 || panelIndex >= _panelCount)
                return;
            // Nearly transparent panels are skipped entirely.
            if (opacity <= 0.01f)
                return;

            if (TryDrawCachedPanel(canvas, panelIndex, xOffset, opacity))
                return;

            // Push canvas transforms and a SaveLayer down into the children via recursion.
            using var layerPaint = new SKPaint { Color = SKColors.White.WithAlpha((byte)(255f * opacity)) };
            // The layer applies the paint's alpha to everything drawn inside it, fading the panel
            // as a whole instead of each child separately.
            canvas.SaveLayer(new SKRect(0, 0, Bounds.Width, Bounds.Height), layerPaint);

            canvas.Translate(xOffset, 0f);
            foreach (var child in _panels[panelIndex])
            {
                canvas.Save();
                canvas.Translate(child.Bounds.Left, child.Bounds.Top);
                child.Draw(canvas);
                canvas.Restore();
            }
            // One Restore pops the layer together with the translate applied inside it and
            // composites the faded panel.
            canvas.Restore();
        }

        private bool TryDrawCachedPanel(SKCanvas canvas, int panelIndex, float xOffset, float opacity)
        {
            if (Bounds.Width <= 0f || Bounds.Height <= 0f)
                return false;

            // Dirty descendants invalidate the snapshot so changing content stays current, unless
            // FreezeTransitionSnapshots keeps the snapshot as captured.
            if (!FreezeTransitionSnapshots && HasDirtyPanelDescendant(panelIndex))
                _panelCaches[panelIndex].Invalidate();

            // Snapshot height comes from the last Measure, not from Bounds, so each snapshot holds
            // its panel's full height while this control's Bounds animate.
            float panelHeight = _lastMeasuredPanelHeights[panelIndex];
            float width = PanelWidthProvider == null
                ? Bounds.Width
                : Math.Max(1f, PanelWidthProvider(panelIndex));
            var cacheSize = new SizeF(width, panelHeight);
            // Only the horizontal offset moves the snapshot; it is drawn from the top at full size
            // and clipped by the rectangle set in Draw.
            var destination = new SKRect(xOffset, 0f, xOffset + cacheSize.Width, cacheSize.Height);
            // The callback renders the panel into the cache canvas; the result decides whether
            // DrawPanel falls back to direct layered drawing.
            return _panelCaches[panelIndex].Draw(canvas, cacheSize, cacheCanvas =>
            {
                DrawPanelContent(cacheCanvas, panelIndex);
            }, destination, opacity, 0f, false);
        }

        private void DrawPanelContent(SKCanvas canvas, int panelIndex)
        {
            foreach (var child in _panels[panelIndex])
            {
                canvas.Save();
                canvas.Translate(child.Bounds.Left, child.Bounds.Top);
                child.Draw(canvas);
                canvas.Restore();
            }
        }

        private bool NeedsAnimatedLayout()
        {
            if (!_isAnimating)
                return false;
            if (_animStartIndex < 0 || _animStartIndex >= _panelCount
                || _targetIndex < 0 || _targetIndex >= _panelCount)
                return false;

            // A height difference over half a pixel requires a relayout on every frame while
            // animating; panels of equal height only repaint.
            return Math.Abs(_lastMeasuredPanelHeights[_animStartIndex] -
                            _lastMeasuredPanelHeights[_targetIndex]) > 0.5f;
        }

        private bool HasDirtyPanelDescendant(int panelIndex)
        {
            foreach (var child in _panels[panelIndex])
            {
                if (ControlBitmapCache.HasDirtyDescendant(child))
                    return true;
            }

            return false;
        }

        private void InvalidatePanelCaches()
        {
            foreach (var cache in _panelCaches)
                cache.Invalidate();
        }

        private static ControlBitmapCache[] CreatePanelCaches(int panelCount)
        {
            var caches = new ControlBitmapCache[panelCount];
            for (int i = 0; i < caches.Length; i++)
                caches[i] = new ControlBitmapCache();
            return caches;
        }

        public override void Dispose()
        {
            foreach (var cache in _panelCaches)
                cache.Dispose();
            // Handlers are detached so the bindings stop calling into a disposed panel.
            if (_intBinding != null)
                _intBinding.PropertyChanged -= OnIntBindingChanged;
            if (_boolBinding != null)
                _boolBinding.PropertyChanged -= OnBoolBindingChanged;
            AnimationManager.Unregister(this);
            base.Dispose();
        }
    }
}
