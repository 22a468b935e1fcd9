/*
 * A segmented control that lays out its segment controls side by side using relative width
 * weights. It slides a thumb panel behind the selected segment and fades its background between
 * the hover and resting colors. Selection can come from clicks, from the SelectedIndex or IsOn
 * properties, or from a bound boolean or numeric value, and all of these go through the
 * SelectedIndex setter. That setter restarts the animation and writes the new index back to the
 * attached binding, unless the change came from that binding. Thumb position and width are kept as
 * fractions of the inner width: UpdateAnimation interpolates them each frame and UpdateThumbBounds
 * turns them into pixels. Segments come either from the params constructor or from the three named
 * slots, and the first slot assignment discards the constructor-seeded segments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using syrarix.Data;
using syrarix.UI.Core.Common;
using static syrarix.UI.Core.Common.Helpers;
using SKPaint = SkiaSharp.SKPaint;
using SKCanvas = SkiaSharp.SKCanvas;
using SKColor = SkiaSharp.SKColor;
using SKRect = SkiaSharp.SKRect;
using SKColors = SkiaSharp.SKColors;
using SKShaderTileMode = SkiaSharp.SKShaderTileMode;
using SKBlendMode = SkiaSharp.SKBlendMode;
using SKPoint = SkiaSharp.SKPoint;
using Color = SkiaSharp.SKColor;
using SkiaSharp;
using Svg.Skia;
using System.Drawing;
using System.Linq.Expressions;

namespace syrarix.UI.Core
{
    /// <summary>
    /// A segmented control that displays 2-3 content segments with a fixed switching thumb.
    /// </summary>
    public class SegmentedToggle : Panel
    {
        /// <summary>
        /// Named slot contents. Whenever one is assigned, _segments is rebuilt from the non-null
        /// slots in left, center, right order.
        /// </summary>
        private Control? _leftContent;
        private Control? _centerContent;
        private Control? _rightContent;
        /// <summary>
        /// True while _segments holds controls from the params constructor, so that SetNamedSlot
        /// removes them exactly once before switching to slot-driven segments.
        /// </summary>
        private bool _ctorSeeded;
        private int _selectedIndex;
        private SKColor _hoverColor;
        /// <summary>
        /// Resting background color, used as the animation target when the pointer is not over the
        /// control. It is kept apart from base.BackgroundColor because UpdateAnimation overwrites
        /// that value every frame.
        /// </summary>
        private SKColor _baseBackgroundColor;
        /// <summary>
        /// Set only around UpdateAnimation's own write to BackgroundColor, so the override does not
        /// record interpolated colors as new resting colors.
        /// </summary>
        private bool _isAnimatingColor;
        private float[]? _segmentWeights;
        private float[]? _segmentContentCenters;
        /// <summary>
        /// Created in the constructor and added as a child. Its rectangle comes from
        /// UpdateThumbBounds rather than from the segment loop in Arrange.
        /// </summary>
        private readonly Panel _thumb;
        /// <summary>
        /// At most one binding is attached at a time: the Binding setter and AttachNumericalBinding
        /// each unsubscribe and clear the other kind.
        /// </summary>
        private NumericalBinding? _numBinding;
        private BooleanBinding? _boolBinding;
        /// <summary>
        /// True while a binding's value is being pushed into SelectedIndex. It skips the clamp and
        /// the write-back that would echo the value straight back into the binding.
        /// </summary>
        private bool _syncingFromBinding;
        private bool _invertBinding;
        private bool _isHover;

        /// <summary>
        /// Gets or sets the selected segment index.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Accept the pushed value as-is while syncing from a binding.
                int localClamped = _syncingFromBinding ? value : ClampIndex(value);
                // The animation restarts only on a real change. Assigning the current index still
                // falls through to the write-back below.
                if (_selectedIndex != localClamped)
                {
                    _selectedIndex = localClamped;
                    StartAnimation();
                    MarkDirty();
                }

                // Write-through to whatever drives this toggle so user clicks and prop-driven
                // changes both flow into the bound data.
                if (!_syncingFromBinding)
                {
                    if (_numBinding != null)
                    {
                        // Numeric bindings receive the raw index, for example 2 when the right
                        // segment of three is selected.
                        _numBinding.CurrentValue = _selectedIndex;
                    }
                    if (_boolBinding != null)
                    {
                        // Without inversion any non-zero index maps to Active true; with inversion
                        // only index 0 does, so index 1 yields false.
                        _boolBinding.Active = _invertBinding ? _selectedIndex == 0 : _selectedIndex != 0;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the selected value is the second option.
        /// </summary>
        public bool IsOn
        {
            // Only index 1 counts as on, so index 2 of a three-segment toggle reads as off.
            get => _selectedIndex == 1;
            set => SelectedIndex = value ? 1 : 0;
        }

        /// <summary>
        /// Gets or sets the fill color of the moving thumb.
        /// </summary>
        public SKColor ThumbColor
        {
            get => _thumb.BackgroundColor;
            set
            {
                if (_thumb.BackgroundColor != value)
                {
                    _thumb.BackgroundColor = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets the background color used while hovering.
        /// </summary>
        public SKColor HoverColor
        {
            get => _hoverColor;
            set
            {
                if (_hoverColor != value)
                {
                    _hoverColor = value;
                    // A new hover color needs animating only while it is the current animation
                    // target.
                    if (_isHover)
                    {
                        StartAnimation();
                    }
                }
            }
        }

        /// <summary>
        /// Segment controls in left-to-right order, excluding the thumb. Its count drives layout,
        /// click mapping and index clamping.
        /// </summary>
        private readonly List<Control> _segments = new();
        private Padding _thumbPadding = new Padding(0);

        /// <summary>
        /// Left-pinned content slot. Setting it replaces any segments built from the constructor's params array.
        /// </summary>
        public Control? LeftContent
        {
            get => _leftContent;
            set => SetNamedSlot(ref _leftContent, value);
        }

        /// <summary>
        /// Centered content slot. Setting it replaces any segments built from the constructor's params array.
        /// </summary>
        public Control? CenterContent
        {
            get => _centerContent;
            set => SetNamedSlot(ref _centerContent, value);
        }

        /// <summary>
        /// Right-pinned content slot. Setting it replaces any segments built from the constructor's params array.
        /// </summary>
        public Control? RightContent
        {
            get => _rightContent;
            set => SetNamedSlot(ref _rightContent, value);
        }

        /// <summary>
        /// Gets or sets the control background color with hover-aware animation tracking.
        /// </summary>
        public override SKColor BackgroundColor
        {
            get => base.BackgroundColor;
            set
            {
                // Outside animation frames the value becomes the new resting color. When the
                // control is not hovered it also becomes the current color, so the next animation
                // starts from it.
                if (!_isAnimatingColor)
                {
                    _baseBackgroundColor = value;
                    if (!_isHover)
                    {
                        _currentColor = value;
                    }
                }
                base.BackgroundColor = value;
            }
        }

        /// <summary>
        /// Gets the moving thumb child so consumers can tune shadow, corner radius, or stroke.
        /// Size and position are managed by the toggle.
        /// </summary>
        public Panel Thumb => _thumb;

        /// <summary>
        /// Read-only view of the current segments, in left-to-right creation order.
        /// </summary>
        public IReadOnlyList<Control> Segments => _segments;

        /// <summary>
        /// Optional relative width weights for segments. A weight of 2 is twice as wide as a weight of 1.
        /// </summary>
        public float[]? SegmentWeights
        {
            get => _segmentWeights;
            set
            {
                _segmentWeights = value;
                // Weights change the thumb's ratios, so the metrics are re-seeded and the thumb
                // snaps to its new cell instead of interpolating from stale fractions.
                _thumbMetricsInitialized = false;
                MarkDirty();
                NeedsLayout?.Invoke();
            }
        }

        /// <summary>
        /// Optional center positions, as fractions of the inner width, for each segment.
        /// When set, each segment's content is horizontally centered on this position instead of within its segment cell.
        /// </summary>
        public float[]? SegmentContentCenters
        {
            get => _segmentContentCenters;
            set
            {
                // Content centers move only the segment content and not the thumb, so the thumb
                // metrics are left alone.
                _segmentContentCenters = value;
                MarkDirty();
                NeedsLayout?.Invoke();
            }
        }

        /// <summary>
        /// Gets or sets how far the moving thumb is inset from each animated segment cell.
        /// </summary>
        public Padding ThumbPadding
        {
            get => _thumbPadding;
            set
            {
                // Read by UpdateThumbBounds, which runs during Arrange and on animation frames.
                _thumbPadding = value;
                MarkDirty();
            }
        }

        /// <summary>
        /// Gets or sets whether bool-bound semantics are inverted at the UI seam.
        /// With this flag, a true Active highlights the left segment instead of the right.
        /// </summary>
        public bool InvertBinding
        {
            get => _invertBinding;
            set
            {
                if (_invertBinding == value)
                {
                    return;
                }
                _invertBinding = value;
                if (_boolBinding != null)
                {
                    // Re-derives the index from the current Active value under the new mapping;
                    // for example, Active true moves the selection from index 1 to index 0.
                    SyncFromBoolBinding();
                }
            }
        }

        /// <summary>
        /// Gets or sets the boolean binding that drives the selected segment for an on/off toggle.
        /// Two-way: <see cref="SelectedIndex"/> writes back and the binding observes external updates.
        /// </summary>
        public BooleanBinding? Binding
        {
            get => _boolBinding;
            set
            {
                if (_boolBinding == value)
                {
                    return;
                }

                // Both kinds of binding are detached first, which keeps a single value source
                // driving the selection.
                if (_boolBinding != null)
                {
                    _boolBinding.PropertyChanged -= OnBoolBindingChanged;
                }
                if (_numBinding != null)
                {
                    _numBinding.PropertyChanged -= OnNumBindingChanged;
                    _numBinding = null;
                }

                _boolBinding = value;

                if (_boolBinding != null)
                {
                    _boolBinding.PropertyChanged += OnBoolBindingChanged;
                    // Pulls the binding's value in immediately. No write-back happens because the
                    // sync flag is set during the call.
                    SyncFromBoolBinding();
                }
            }
        }

        /// <summary>
        /// Numeric counterpart of the Binding setter. The params constructor calls it to attach its
        /// binding.
        /// </summary>
        private void AttachNumericalBinding(NumericalBinding? binding)
        {
            if (_numBinding == binding)
            {
                return;
            }

            if (_numBinding != null)
            {
                _numBinding.PropertyChanged -= OnNumBindingChanged;
            }
            if (_boolBinding != null)
            {
                _boolBinding.PropertyChanged -= OnBoolBindingChanged;
                _boolBinding = null;
            }

            _numBinding = binding;

            if (_numBinding != null)
            {
                _numBinding.PropertyChanged += OnNumBindingChanged;
                SyncFromNumBinding();
            }
        }

        private void OnBoolBindingChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other property notifications are ignored, so only changes to Active move the
            // selection.
            if (e.PropertyName == nameof(BooleanBinding.Active))
            {
                SyncFromBoolBinding();
            }
        }

        private void OnNumBindingChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                SyncFromNumBinding();
            }
        }

        /// <summary>
        /// Active differing from the invert flag selects index 1: true with no inversion gives 1,
        /// and true with inversion gives 0. The finally block clears the flag even if the setter
        /// throws, so later clicks still write back.
        /// </summary>
        private void SyncFromBoolBinding()
        {
            _syncingFromBinding = true;
            try
            {
                SelectedIndex = (_boolBinding!.Active != _invertBinding) ? 1 : 0;
            }
            finally
            {
                _syncingFromBinding = false;
            }
        }

        private void SyncFromNumBinding()
        {
            _syncingFromBinding = true;
            try
            {
                // The int cast drops any fractional part of the bound value. ClampIndex does not
                // apply here because the sync flag is set.
                SelectedIndex = (int)_numBinding!.CurrentValue;
            }
            finally
            {
                _syncingFromBinding = false;
            }
        }

        /// <summary>
        /// Initializes a new instance of <see cref="SegmentedToggle"/> with no segments.
        /// Use the named slot properties to populate.
        /// </summary>
        public SegmentedToggle()
        {
            // This assignment goes through the override, which also seeds _baseBackgroundColor.
            BackgroundColor = StyleManager.GetColor(ColorKey.ButtonOff);
            CornerRadius = 4f;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            FixedHeight = 40f;
            Padding = new Padding(0);

            _currentColor = BackgroundColor;
            _hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);

            // The thumb carries a soft drop shadow. UpdateThumbBounds enlarges its rectangle by
            // the shadow padding so the shadow has room to draw.
            _thumb = new Panel
            {
                BackgroundColor = StyleManager.GetColor(ColorKey.ButtonOn),
                CornerRadius = 4f,
                EnableDropShadow = true,
                ShadowDy = 1f,
                ShadowDx = 0f,
                ShadowSigmaY = 1.5f,
                ShadowColor = SKColors.Black.WithAlpha(40)
            };
            // The thumb is added before any segment, so it precedes them in the child list.
            AddChild(_thumb);

            // Dispose removes these handlers along with the binding subscriptions.
            StyleManager.ColorChanged += OnColorChanged;
            StyleManager.AnimationChanged += OnAnimationChanged;
            AnimationKey = AnimationKey.Default;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SegmentedToggle"/> class.
        /// </summary>
        /// <param name="segments">Controls to place inside each segment, from left to right.</param>
        public SegmentedToggle(NumericalBinding binding, params Control[] segments) : this()
        {
            // Marks the following segments as constructor-owned, so the first named-slot
            // assignment removes them.
            _ctorSeeded = true;
            if (segments != null)
            {
                foreach (var c in segments)
                {
                    if (c != null)
                    {
                        // Content is centered within its cell by AlignChildInRect during Arrange.
                        c.HorizontalAlignment = HorizontalAlignment.Center;
                        c.VerticalAlignment = VerticalAlignment.Center;
                        _segments.Add(c);
                        AddChild(c);
                    }
                }
            }
            // Attached after the segments exist, so the binding's current value becomes the
            // initial selection.
            AttachNumericalBinding(binding);
        }

        /// <summary>
        /// Sets a named slot to the given control, replacing any prior content in that slot.
        /// Lazily clears segments seeded by the constructor's params array on the first slot setter call.
        /// </summary>
        private void SetNamedSlot(ref Control? slot, Control? value)
        {
            // Reassigning the same control does nothing, which avoids removing it and adding it
            // back.
            if (ReferenceEquals(slot, value))
            {
                return;
            }

            // Seeded segments are removed from Children as well as from _segments, so they stop
            // being drawn.
            if (_ctorSeeded)
            {
                foreach (var oldSeg in _segments)
                {
                    Children.Remove(oldSeg);
                }
                _segments.Clear();
                _ctorSeeded = false;
            }

            if (slot != null)
            {
                // The old slot control is removed from Children before the new one takes its
                // place.
                Children.Remove(slot);
            }

            slot = value;

            if (value != null)
            {
                value.HorizontalAlignment = HorizontalAlignment.Center;
                value.VerticalAlignment = VerticalAlignment.Center;
                AddChild(value);
            }

            // Indexes shift as slots fill or empty: with only Left and Right set there are two
            // segments, and Right is index 1.
            RebuildSegmentsFromSlots();
            // Slot changes alter the segment count and ratios, so the thumb is re-seeded on its
            // next use.
            _thumbMetricsInitialized = false;
            MarkDirty();
        }

        private void RebuildSegmentsFromSlots()
        {
            _segments.Clear();
            if (_leftContent != null)
            {
                _segments.Add(_leftContent);
            }
            if (_centerContent != null)
            {
                _segments.Add(_centerContent);
            }
            if (_rightContent != null)
            {
                _segments.Add(_rightContent);
            }
        }

        private int ClampIndex(int value)
        {
            // With no segments the range is still 0 to 1, so IsOn works before any content exists.
            // With three segments the range is 0 to 2.
            int maxIndex = _segments.Count > 0 ? _segments.Count - 1 : 1;
            return Math.Clamp(value, 0, maxIndex);
        }

        protected override bool HandlesMouseClick => true;

        protected override void OnMouseClick(MouseEvent e)
        {
            // Ignores non-left buttons, events already handled, and clicks on a toggle with no
            // segments.
            if (e.Button != MouseButton.Left || e.Handled || _segments.Count == 0)
            {
                return;
            }

            float availableWidth = Bounds.Width - Padding.Left - Padding.Right;
            float relativeX = e.Location.X - Padding.Left;
            // Uses the same weight ratios as Arrange: with weights 1 and 3 and a 200-pixel inner
            // width, the boundary is at x = 50.
            int clickedIndex = GetSegmentIndexAt(relativeX, availableWidth);

            if (clickedIndex != SelectedIndex)
            {
                SelectedIndex = clickedIndex;
            }

            // The click is consumed even when it lands on the already selected segment.
            e.Handled = true;
        }

        protected override void OnMouseEnter(MouseEvent e)
        {
            base.OnMouseEnter(e);
            // The guard keeps repeated enter events from restarting the color animation.
            if (!_isHover)
            {
                _isHover = true;
                StartAnimation();
                MarkDirty();
            }
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);
            if (_isHover)
            {
                _isHover = false;
                StartAnimation();
                MarkDirty();
            }
        }

        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            float width = availableSize.Width;
            if (FixedWidth.HasValue)
            {
                width = FixedWidth.Value;
            }

            // At least one cell is counted, so the unbounded width still includes thumb padding
            // when there are no segments.
            int count = Math.Max(1, _segments.Count);
            bool hasFiniteWidth = !float.IsInfinity(width) && !float.IsNaN(width);
            float innerHeight = availableSize.Height - Padding.Top - Padding.Bottom;
            float maxSegHeight = 0;
            float maxSegWidth = 0;

            for (int i = 0; i < _segments.Count; i++)
            {
                Control seg = _segments[i];
                // With a finite width each segment is offered its weighted share of the inner
                // width; otherwise it is measured without a width limit.
                float segWidth = hasFiniteWidth
                    ? Math.Max(0, (width - Padding.Left - Padding.Right) * GetSegmentWidthRatio(i))
                    : float.PositiveInfinity;
                SizeF segSize = new SizeF(segWidth, innerHeight);
                seg.Measure(segSize);
                maxSegHeight = Math.Max(maxSegHeight, seg.DesiredSize.Height);
                maxSegWidth = Math.Max(maxSegWidth, seg.DesiredSize.Width);
            }

            // Unless FixedHeight is set, the height is the tallest segment plus the outer and
            // thumb vertical padding.
            float height = FixedHeight ?? (maxSegHeight + Padding.Top + Padding.Bottom + ThumbPadding.Top + ThumbPadding.Bottom);
            // Unbounded width ignores weights and gives every cell the widest segment's width. For
            // example, a widest segment of 60 with thumb padding 4 on each side across three
            // segments gives 204 plus the outer padding.
            float computedWidth = hasFiniteWidth ? width : (Padding.Left + Padding.Right + (maxSegWidth + ThumbPadding.Left + ThumbPadding.Right) * count);

            DesiredSize = new SizeF(computedWidth, height);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible)
            {
                return;
            }

            Bounds = finalRect;
            // Runs before the empty check; UpdateThumbBounds itself returns early when there are
            // no bounds or no segments.
            UpdateThumbBounds();

            if (_segments.Count == 0)
            {
                return;
            }

            float availableWidth = Bounds.Width - Padding.Left - Padding.Right;
            float innerHeight = Bounds.Height - Padding.Top - Padding.Bottom;

            for (int i = 0; i < _segments.Count; i++)
            {
                var rect = new RectangleF(
                    Padding.Left + availableWidth * GetSegmentStartRatio(i),
                    Padding.Top,
                    availableWidth * GetSegmentWidthRatio(i),
                    innerHeight);

                // A center entry overrides cell alignment only for the indexes the array covers.
                // Later segments stay aligned within their cells.
                if (_segmentContentCenters != null && i < _segmentContentCenters.Length)
                {
                    AlignChildAtCenter(_segments[i], _segmentContentCenters[i], availableWidth, innerHeight);
                }
                else
                {
                    AlignChildInRect(_segments[i], rect);
                }
            }
        }

        private void UpdateThumbBounds()
        {
            if (Bounds.IsEmpty || _segments.Count == 0)
            {
                return;
            }

            EnsureThumbMetrics();

            // The thumb's rectangle is grown by its shadow padding so that its visible body keeps
            // the target size.
            Padding shadowPad = _thumb.GetShadowPadding();
            float availableWidth = Bounds.Width - Padding.Left - Padding.Right;
            float innerHeight = Bounds.Height - Padding.Top - Padding.Bottom;

            // Uses the animated ratio. For example, an inner width of 300, a width ratio of 1/3
            // and thumb padding of 2 on each side give a 96-pixel body.
            float targetWidth = (availableWidth * _currentThumbWidthRatio) - ThumbPadding.Left - ThumbPadding.Right;
            float targetHeight = innerHeight - ThumbPadding.Top - ThumbPadding.Bottom;

            float targetY = Padding.Top + ThumbPadding.Top;
            float targetX = Padding.Left + (availableWidth * _currentThumbStartRatio) + ThumbPadding.Left - shadowPad.Left;

            float finalY = targetY - shadowPad.Top;
            float finalWidth = targetWidth + shadowPad.Left + shadowPad.Right;
            float finalHeight = targetHeight + shadowPad.Top + shadowPad.Bottom;

            _thumb.Arrange(new RectangleF(targetX, finalY, finalWidth, finalHeight));
        }

        /// <summary>
        /// Places the child at its desired size according to its own alignment. Left and Top keep
        /// the cell's origin, and Stretch fills the cell on that axis.
        /// </summary>
        private void AlignChildInRect(Control child, RectangleF rect)
        {
            float childW = child.DesiredSize.Width;
            float childH = child.DesiredSize.Height;

            float childX = rect.X;
            float childY = rect.Y;

            switch (child.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    childX += (rect.Width - childW) / 2;
                    break;
                case HorizontalAlignment.Right:
                    childX += rect.Width - childW;
                    break;
                case HorizontalAlignment.Stretch:
                    childW = rect.Width;
                    break;
            }

            switch (child.VerticalAlignment)
            {
                case VerticalAlignment.Center:
                    childY += (rect.Height - childH) / 2;
                    break;
                case VerticalAlignment.Bottom:
                    childY += rect.Height - childH;
                    break;
                case VerticalAlignment.Stretch:
                    childH = rect.Height;
                    break;
            }

            child.Arrange(new RectangleF(childX, childY, childW, childH));
        }

        /// <summary>
        /// centerRatio is a fraction of the inner width: 0.25 of 200 puts the child's center at
        /// Padding.Left + 50. Vertical placement is always centered, whatever the child's own
        /// alignment.
        /// </summary>
        private void AlignChildAtCenter(Control child, float centerRatio, float totalWidth, float totalHeight)
        {
            float childW = child.DesiredSize.Width;
            float childH = child.DesiredSize.Height;
            float childCenter = Padding.Left + (totalWidth * centerRatio);
            float childX = childCenter - (childW / 2);
            float childY = Padding.Top + ((totalHeight - childH) / 2);
            child.Arrange(new RectangleF(childX, childY, childW, childH));
        }

        /// <summary>
        /// Missing entries weigh 1. Weights are raised to at least 0.0001, so zero or negative
        /// values still yield a sliver of width.
        /// </summary>
        private float GetSegmentWeight(int index)
        {
            if (_segmentWeights == null || index < 0 || index >= _segmentWeights.Length)
            {
                return 1f;
            }
            return Math.Max(0.0001f, _segmentWeights[index]);
        }

        /// <summary>
        /// Sums weights only for existing segments, so extra array entries are ignored. The floor
        /// avoids division by zero.
        /// </summary>
        private float GetSegmentWeightTotal()
        {
            float total = 0f;
            for (int i = 0; i < _segments.Count; i++)
            {
                total += GetSegmentWeight(i);
            }
            return Math.Max(0.0001f, total);
        }

        /// <summary>
        /// Returns the sum of the preceding weights over the total. With weights 1, 2, 1, index 2
        /// starts at 3/4.
        /// </summary>
        private float GetSegmentStartRatio(int index)
        {
            if (_segments.Count == 0)
            {
                return 0f;
            }

            float total = GetSegmentWeightTotal();
            float start = 0f;
            for (int i = 0; i < index && i < _segments.Count; i++)
            {
                start += GetSegmentWeight(i);
            }
            return start / total;
        }

        /// <summary>
        /// With no segments the whole width counts as one cell.
        /// </summary>
        private float GetSegmentWidthRatio(int index)
        {
            if (_segments.Count == 0)
            {
                return 1f;
            }
            return GetSegmentWeight(index) / GetSegmentWeightTotal();
        }

        /// <summary>
        /// Walks the cumulative width ratios and returns the first segment whose right edge is at
        /// or past the point, so a click exactly on a boundary picks the left segment. The final
        /// return covers sums that round slightly below 1.
        /// </summary>
        private int GetSegmentIndexAt(float relativeX, float totalWidth)
        {
            if (_segments.Count <= 1 || totalWidth <= 0)
            {
                return 0;
            }

            float normalized = Math.Clamp(relativeX / totalWidth, 0f, 1f);
            float start = 0f;
            for (int i = 0; i < _segments.Count; i++)
            {
                start += GetSegmentWidthRatio(i);
                if (normalized <= start)
                {
                    return i;
                }
            }
            return _segments.Count - 1;
        }

        /// <summary>
        /// Snaps the current, start and target ratios to the selected cell without animating. It
        /// runs lazily because the ratios depend on segments and weights, and it runs again after
        /// those change.
        /// </summary>
        private void EnsureThumbMetrics()
        {
            if (_thumbMetricsInitialized)
            {
                return;
            }

            _currentThumbStartRatio = GetSegmentStartRatio(_selectedIndex);
            _currentThumbWidthRatio = GetSegmentWidthRatio(_selectedIndex);
            _startThumbStartRatio = _currentThumbStartRatio;
            _startThumbWidthRatio = _currentThumbWidthRatio;
            _targetThumbStartRatio = _currentThumbStartRatio;
            _targetThumbWidthRatio = _currentThumbWidthRatio;
            _thumbMetricsInitialized = true;
        }

        private void StartAnimation()
        {
            EnsureThumbMetrics();

            // Starting from the current interpolated values lets a selection change made mid-slide
            // continue from where the thumb is now.
            _startThumbStartRatio = _currentThumbStartRatio;
            _startThumbWidthRatio = _currentThumbWidthRatio;
            _startColor = _currentColor;

            _targetThumbStartRatio = GetSegmentStartRatio(_selectedIndex);
            _targetThumbWidthRatio = GetSegmentWidthRatio(_selectedIndex);
            // Hover state picks the color target, so enter, leave and selection changes all share
            // this one animation.
            _targetColor = _isHover ? HoverColor : _baseBackgroundColor;

            // Progress is measured against wall-clock time from this moment rather than by
            // accumulating deltaTime.
            _animationStartTime = DateTime.Now;
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        /// <summary>
        /// Thumb geometry as fractions of the inner width. The current values are what gets drawn,
        /// while start and target are the endpoints of the running interpolation.
        /// </summary>
        private float _currentThumbStartRatio;
        private float _currentThumbWidthRatio;
        private float _startThumbStartRatio;
        private float _startThumbWidthRatio;
        private float _targetThumbStartRatio;
        private float _targetThumbWidthRatio;
        private SKColor _currentColor;
        private SKColor _startColor;
        private SKColor _targetColor;
        private DateTime _animationStartTime;
        private bool _thumbMetricsInitialized;

        public override bool UpdateAnimation(float deltaTime)
        {
            bool baseNeedsMore = base.UpdateAnimation(deltaTime);

            EnsureThumbMetrics();

            double elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
            float duration = GetEffectiveDuration();
            // A non-positive duration jumps straight to t = 1. For example, 0.1 s elapsed of a 0.2
            // s duration gives t = 0.5 before easing.
            float t = duration > 0f ? (float)Math.Clamp(elapsed / duration, 0.0, 1.0) : 1f;

            float eased = ApplyEasing(t, GetEffectiveEasing());

            float prevStart = _currentThumbStartRatio;
            float prevWidth = _currentThumbWidthRatio;
            _currentThumbStartRatio = Lerp(_startThumbStartRatio, _targetThumbStartRatio, eased);
            _currentThumbWidthRatio = Lerp(_startThumbWidthRatio, _targetThumbWidthRatio, eased);

            SKColor prevColor = _currentColor;
            _currentColor = LerpColor(_startColor, _targetColor, eased);

            // The flag stops the override from treating this interpolated color as a new resting
            // color.
            _isAnimatingColor = true;
            BackgroundColor = _currentColor;
            _isAnimatingColor = false;

            bool needsMore = t < 1.0f;

            // Anything moved? Update thumb geometry and redraw.
            if (Math.Abs(prevStart - _currentThumbStartRatio) > 0.001f
                || Math.Abs(prevWidth - _currentThumbWidthRatio) > 0.001f
                || prevColor != _currentColor)
            {
                // Changes under the 0.001 threshold skip the re-layout and redraw.
                UpdateThumbBounds();
                MarkDirty();
            }

            // Keeps the control registered while either the base animation or this one is still
            // unfinished.
            return baseNeedsMore || needsMore;
        }

        /// <summary>
        /// Any point inside the bounds returns the toggle itself, so segment children are not
        /// hit-tested through it and clicks reach OnMouseClick.
        /// </summary>
        protected internal override Control? HitTest(PointF localPoint)
        {
            if (!Visible)
            {
                return null;
            }

            if (localPoint.X >= 0 && localPoint.X < Bounds.Width && localPoint.Y >= 0 && localPoint.Y < Bounds.Height)
            {
                return this;
            }

            return null;
        }

        private void OnAnimationChanged(AnimationKey changedKey)
        {
            // A change to the shared animation settings restarts the animation only when this
            // control has no OverrideDuration of its own.
            if (changedKey == AnimationKey && !OverrideDuration.HasValue)
            {
                StartAnimation();
                MarkDirty();
            }
        }

        /// <summary>
        /// Routes style changes to the matching property: ButtonOff sets the background,
        /// ButtonOffHover the hover color, and ButtonOn the thumb color. Only the two background
        /// keys restart the color animation.
        /// </summary>
        private void OnColorChanged(ColorKey changedKey)
        {
            bool backgroundChanged = false;
            switch (changedKey)
            {
                case ColorKey.ButtonOff:
                    BackgroundColor = StyleManager.GetColor(changedKey);
                    backgroundChanged = true;
                    break;
                case ColorKey.ButtonOffHover:
                    HoverColor = StyleManager.GetColor(changedKey);
                    backgroundChanged = true;
                    break;
                case ColorKey.ButtonOn:
                    ThumbColor = StyleManager.GetColor(changedKey);
                    break;
            }

            if (backgroundChanged)
            {
                StartAnimation();
            }

            if (backgroundChanged || changedKey == ColorKey.ButtonOn)
            {
                MarkDirty();
            }
        }

        /// <summary>
        /// Detaches from both kinds of binding, the style events and the animation manager before
        /// the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            if (_boolBinding != null)
            {
                _boolBinding.PropertyChanged -= OnBoolBindingChanged;
            }
            if (_numBinding != null)
            {
                _numBinding.PropertyChanged -= OnNumBindingChanged;
            }
            StyleManager.ColorChanged -= OnColorChanged;
            StyleManager.AnimationChanged -= OnAnimationChanged;
            AnimationManager.Unregister(this);

            base.Dispose();
        }
    }
}
