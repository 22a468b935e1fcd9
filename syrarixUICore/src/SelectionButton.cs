/*
 * Draws a keyword-based selection control that looks like one rounded button while collapsed and
 * animates apart into Remove, Add and Clear segments when the pointer enters while the object
 * count is above zero. Hover, move and click handlers set a target for _splitProgress, and
 * StartSplitAnimation plus UpdateAnimation ease it between 0 and 1. Each frame re-arranges the
 * three buttons, fades their text in and the merged label out, and the drawing code reads the same
 * progress to size the gaps and inner corners. Clicks are published on three Subject streams, with
 * the whole surface acting as Add until the split passes halfway. The merged label follows the
 * ObjectCount and PopulatedLabelBinding bindings, and the tooltip switches between a cached merged
 * text and per-segment texts.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reactive;
using Unit = System.Reactive.Unit;
using System.Reactive.Subjects;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core.Common;

namespace syrarix.UI.Core
{
    /// <summary>
    /// A custom control joining three buttons and one label into a single unit without outer border 
    /// when not expanded, showing individual buttons when expanded.
    /// </summary>
    public class SelectionButton : Panel
    {
        /// <summary>
        /// Used in the default merged label texts, for example "Add {keyword}" while empty.
        /// </summary>
        private readonly string _keyword;
        public string Keyword => _keyword;

        /// <summary>
        /// Gap and inner corner radius reached at full split; both are multiplied by
        /// _splitProgress, so they grow from zero as the control opens.
        /// </summary>
        private const float FinalGap = 2f;
        private const float ButtonCornerRadius = 4f;
        /// <summary>
        /// Width Measure falls back to when the available width is infinite and no FixedWidth is
        /// set.
        /// </summary>
        private const float DefaultMeasuredWidth = 120f;

        private readonly Button _removeButton;
        private readonly Button _addButton;
        private readonly Button _clearButton;
        private readonly Label _mergedLabel;

        /// <summary>
        /// Tooltip captured on mouse enter while fully collapsed and restored on leave or when the
        /// count drops to zero, since UpdateDynamicTooltip overwrites TooltipText with segment
        /// texts.
        /// </summary>
        private string _mergedTooltipText;

        private NumericalBinding _objectCount;
        /// <summary>
        /// The setter moves the change handler from the old binding to the new one. It refreshes
        /// the label only when the new value is non-null, so assigning null leaves the current text
        /// in place.
        /// </summary>
        public NumericalBinding ObjectCount
        {
            get => _objectCount;
            set
            {
                if (_objectCount != null)
                    _objectCount.PropertyChanged -= OnObjectCountChanged;
                _objectCount = value;
                if (_objectCount != null)
                {
                    _objectCount.PropertyChanged += OnObjectCountChanged;
                    UpdateMergedLabel();
                }
            }
        }

        public string RemoveTooltipText { get; set; }
        public string AddTooltipText { get; set; }
        public string ClearTooltipText { get; set; }

        private string _emptyLabelText;
        /// <summary>
        /// Equal values are ignored. The text is used only while the count is zero or below; if it
        /// is null, "Add {keyword}" is shown instead.
        /// </summary>
        public string EmptyLabelText
        {
            get => _emptyLabelText;
            set
            {
                if (_emptyLabelText == value) return;
                _emptyLabelText = value;
                UpdateMergedLabel();
            }
        }

        private string _populatedLabelText;
        /// <summary>
        /// Shown while the count is positive, but only when PopulatedLabelBinding has no
        /// non-whitespace text.
        /// </summary>
        public string PopulatedLabelText
        {
            get => _populatedLabelText;
            set
            {
                if (_populatedLabelText == value) return;
                _populatedLabelText = value;
                UpdateMergedLabel();
            }
        }

        private StringBinding _populatedLabelBinding;
        /// <summary>
        /// Equal values return early, so the handler is never attached twice to the same binding;
        /// its Text takes priority over PopulatedLabelText.
        /// </summary>
        public StringBinding PopulatedLabelBinding
        {
            get => _populatedLabelBinding;
            set
            {
                if (_populatedLabelBinding == value) return;
                if (_populatedLabelBinding != null)
                    _populatedLabelBinding.PropertyChanged -= OnPopulatedLabelChanged;
                _populatedLabelBinding = value;
                if (_populatedLabelBinding != null)
                    _populatedLabelBinding.PropertyChanged += OnPopulatedLabelChanged;
                UpdateMergedLabel();
            }
        }

        /// <summary>
        /// Each stream receives Unit.Default from OnMouseClick and is disposed in Dispose, so no
        /// click may be published after that.
        /// </summary>
        public Subject<Unit> RemoveClicked { get; } = new();
        public Subject<Unit> AddClicked { get; } = new();
        public Subject<Unit> ClearClicked { get; } = new();

        /// <summary>
        /// These write straight through to the sub-button text and mark the control dirty only when
        /// the value actually changes.
        /// </summary>
        public string RemoveLabelText
        {
            get => _removeButton.Text;
            set { if (_removeButton.Text != value) { _removeButton.Text = value; MarkDirty(); } }
        }
        public string AddLabelText
        {
            get => _addButton.Text;
            set { if (_addButton.Text != value) { _addButton.Text = value; MarkDirty(); } }
        }
        public string ClearLabelText
        {
            get => _clearButton.Text;
            set { if (_clearButton.Text != value) { _clearButton.Text = value; MarkDirty(); } }
        }

        private bool _isHovered = false;
        /// <summary>
        /// 0 means fully merged and 1 means fully split; layout, colors, text alpha and click
        /// routing all read this value.
        /// </summary>
        private float _splitProgress = 0f;
        /// <summary>
        /// Endpoints of the running transition, interpolated by UpdateAnimation using the elapsed
        /// time since _animationStartTime.
        /// </summary>
        private float _startProgress = 0f;  
        private float _targetProgress = 0f;
        private DateTime _animationStartTime;
        private bool _isAnimating = false;
        /// <summary>
        /// Segment under the pointer, used for the hover fill and for choosing the tooltip text.
        /// </summary>
        private Button _hoveredSubButton = null;
        /// <summary>
        /// Set on enter so the segment tooltip appears once the split reaches halfway, instead of
        /// at the moment the pointer enters.
        /// </summary>
        private bool _pendingTooltip = false;

        // Cache SKPaint
        private SKPaint _cachedShapePaint;

        public SelectionButton(string keyword)
        {
            _keyword = keyword;

            _removeButton = CreateTransparentButton("Remove");
            _addButton = CreateTransparentButton("Add");
            _clearButton = CreateTransparentButton("Clear");

            _mergedLabel = new Label($"Add {keyword}")
            {
                IsEditable = false,
                Alignment = TextAlignment.Center,
                Padding = new Padding(0)
            };

            AddChild(_removeButton);
            AddChild(_addButton);
            AddChild(_clearButton);
            AddChild(_mergedLabel);

            // Sub-button text starts fully transparent, so only the merged label is readable until
            // the split animation fades it in.
            SetSubButtonTextAlpha(0);

            CornerRadius = 0f;
            EnableDropShadow = false;
            BackgroundColor = SKColors.Transparent;
            HorizontalAlignment = HorizontalAlignment.Stretch;

            // A default zero-count binding lets the label and hover logic work before any
            // ObjectCount is assigned.
            _objectCount = new NumericalBinding { CurrentValue = 0 };
            _objectCount.PropertyChanged += OnObjectCountChanged;

            AnimationKey = AnimationKey.Default;
            // These subscriptions are removed in Dispose.
            StyleManager.AnimationChanged += OnAnimationChanged;
            StyleManager.ColorChanged += OnColorChanged;

            EnsureFilterCached();
        }

        /// <summary>
        /// Every state color is transparent, leaving the visible segment fills to
        /// DrawMetaballBackground.
        /// </summary>
        private static Button CreateTransparentButton(string text)
        {
            return new Button(text)
            {
                Padding = new Padding(8, 4),
                CornerRadius = 0f,
                EnableDropShadow = false,
                OffColor = SKColors.Transparent,
                OnColor = SKColors.Transparent,
                OffHoverColor = SKColors.Transparent,
                OnHoverColor = SKColors.Transparent
            };
        }

        protected override bool HandlesMouseClick => true;
        protected override bool HandlesMouseMove => true;

        #region Mouse and Animation Handling

        /// <summary>
        /// With a positive count, the segment is picked by equal thirds of the width, because the
        /// buttons have not moved apart yet. For example, with a width of 120 and X = 50, the
        /// thirds end at 40 and 80, so Add is chosen. With a zero count, no split starts and only
        /// the base handler runs.
        /// </summary>
        protected override void OnMouseEnter(MouseEvent e)
        {
            _isHovered = true;

            // Cache the merged tooltip only if we're fully collapsed (not animating into partial states)
            if (_splitProgress == 0f && !_isAnimating)
            {
                _mergedTooltipText = TooltipText;
            }

            if ((int)(_objectCount?.CurrentValue ?? 0) > 0)
            {
                float totalWidth = Bounds.Width;
                float thirdWidth = totalWidth / 3f;
                if (e.Location.X < thirdWidth)
                {
                    _hoveredSubButton = _removeButton;
                }
                else if (e.Location.X < thirdWidth * 2)
                {
                    _hoveredSubButton = _addButton;
                }
                else
                {
                    _hoveredSubButton = _clearButton;
                }
                _targetProgress = 1f;
                _pendingTooltip = true;
                StartSplitAnimation();
            }
            else
            {
                base.OnMouseEnter(e);
            }
            MarkDirty();
        }

        protected override void OnMouseLeave(MouseEvent e)
        {
            if (e.Location.X < 0 && e.Location.Y < 0)
            {
                // user is mousing over the popup, not actually leaving the hotspot
                return;
            }

            // A leave with any other location, including a non-negative X or Y, runs the full
            // collapse.
            DoMouseLeave(e);
        }

        /// <summary>
        /// Collapses only if the control is split or still animating. It then hides any segment
        /// tooltip and puts the cached merged tooltip back.
        /// </summary>
        private void DoMouseLeave(MouseEvent e)
        {
            base.OnMouseLeave(e);

            _isHovered = false;
            if (_splitProgress > 0 || _isAnimating)
            {
                _targetProgress = 0f;
                StartSplitAnimation();
            }

            HideTooltip();
            TooltipText = _mergedTooltipText;

            _hoveredSubButton = null;
            MarkDirty();
        }

        /// <summary>
        /// Below 0.3 the segments barely overlap their final positions, so hover tracking waits
        /// until then and uses the real arranged bounds. Over a gap GetSubButtonAt returns null,
        /// which clears the hover fill.
        /// </summary>
        protected override void OnMouseMove(MouseEvent e)
        {
            base.OnMouseMove(e);

            if (_splitProgress > 0.3f)
            {
                Button newHovered = GetSubButtonAt(e.Location);
                if (newHovered != _hoveredSubButton)
                {
                    _hoveredSubButton = newHovered;
                    UpdateDynamicTooltip();
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Below half split, the entire surface fires Add, so a zero-count control, which never
        /// splits, always adds. Above half split, the click is routed by the segment bounds, and a
        /// click in a gap fires nothing but is still marked handled.
        /// </summary>
        protected override void OnMouseClick(MouseEvent e)
        {
            if (e.Button != MouseButton.Left || e.Handled) return;

            if (_splitProgress < 0.5f)
            {
                AddClicked.OnNext(Unit.Default);
            }
            else
            {
                Button clicked = GetSubButtonAt(e.Location);
                if (clicked == _removeButton)
                    RemoveClicked.OnNext(Unit.Default);
                else if (clicked == _addButton)
                    AddClicked.OnNext(Unit.Default);
                else if (clicked == _clearButton)
                    ClearClicked.OnNext(Unit.Default);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Starting from the current progress lets a reversal mid-animation continue from where the
        /// split is, instead of jumping to an end.
        /// </summary>
        private void StartSplitAnimation()
        {
            _startProgress = _splitProgress;
            _animationStartTime = DateTime.Now;
            _isAnimating = true;
            AnimationManager.Register(this);
            RequestAnimationLoop();
        }

        /// <summary>
        /// Returns true while either the base animation or the split transition still needs frames.
        /// </summary>
        public override bool UpdateAnimation(float deltaTime)
        {
            bool baseActive = base.UpdateAnimation(deltaTime);

            // If the control is resting open with an expand target but the pointer is no longer
            // over it, this forces the collapse path.
            if (!_isAnimating && _splitProgress > 0 && _targetProgress > 0 && CurrentMouseOver != this)
            {
                DoMouseLeave(new MouseEvent());
                return true;
            }

            if (!_isAnimating) return baseActive;

            // Example: start 0.4, target 0 and an eased value of 0.5 give a split progress of 0.2.
            var elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
            float duration = GetEffectiveDuration();
            float rawT = (float)Math.Clamp(elapsed / duration, 0.0, 1.0);
            float easedT = Helpers.ApplyEasing(rawT, GetEffectiveEasing());
            _splitProgress = Helpers.Lerp(_startProgress, _targetProgress, easedT);

            if (rawT >= 1f)
                _isAnimating = false;

            // Show the sub-button tooltip once the split is at least halfway
            if (_pendingTooltip && _splitProgress >= 0.5f)
            {
                _pendingTooltip = false;
                UpdateDynamicTooltip();
            }

            // The casts truncate, so at progress 0.5 both alphas become 127 and the two texts
            // cross-fade evenly.
            byte subAlpha = (byte)(255 * _splitProgress);
            SetSubButtonTextAlpha(subAlpha);

            byte mergedAlpha = (byte)(255 * (1f - _splitProgress));
            _mergedLabel.OverrideTextColor =
                StyleManager.GetColor(ColorKey.Text).WithAlpha(mergedAlpha);

            // The gap depends on progress, so the children must be re-laid out every frame for
            // their bounds to match the drawn shapes.
            ArrangeChildren();
            MarkDirty();

            return baseActive || rawT < 1f;
        }

        /// <summary>
        /// Resetting only the clock keeps _startProgress, so the running transition is replayed
        /// from its original start with the new timing.
        /// </summary>
        private void OnAnimationChanged(AnimationKey changedKey)
        {
            if (changedKey == AnimationKey && _isAnimating)
            {
                _animationStartTime = DateTime.Now;
                MarkDirty();
            }
        }

        /// <summary>
        /// Only the two colors used by the segment fills need a redraw here.
        /// </summary>
        private void OnColorChanged(ColorKey key)
        {
            if (key == ColorKey.ButtonOff || key == ColorKey.ButtonOffHover)
            {
                MarkDirty();
            }
        }

        /// <summary>
        /// Walks up the parent chain and notifies the first Panel that has a NeedsAnimation
        /// callback, then stops.
        /// </summary>
        private void RequestAnimationLoop()
        {
            Control current = this;
            while (current != null)
            {
                if (current is Panel panel && panel.NeedsAnimation != null)
                {
                    panel.NeedsAnimation();
                    return;
                }
                current = current.Parent;
            }
        }

        /// <summary>
        /// Only buttons whose Content is a Label are tinted.
        /// </summary>
        private void SetSubButtonTextAlpha(byte alpha)
        {
            var color = StyleManager.GetColor(ColorKey.Text).WithAlpha(alpha);
            if (_removeButton.Content is Label rl) rl.OverrideTextColor = color;
            if (_addButton.Content is Label al) al.OverrideTextColor = color;
            if (_clearButton.Content is Label cl) cl.OverrideTextColor = color;
        }

        #endregion

        #region Layout & Drawing

        /// <summary>
        /// At progress 0.5 the gap is 1 and the inner radius is 2.
        /// </summary>
        private float GetCurrentGap() => FinalGap * _splitProgress;
        private float GetInnerCornerRadius() => ButtonCornerRadius * _splitProgress;

        /// <summary>
        /// The background is painted before the children, so the label and button text sit on top
        /// of the fills.
        /// </summary>
        public override void Draw(SKCanvas canvas)
        {
            if (!Visible || Bounds.Width <= 0 || Bounds.Height <= 0) return;

            DrawMetaballBackground(canvas);
            DrawChildrenLabels(canvas);
            IsDirty = false;
        }

        private void DrawMetaballBackground(SKCanvas canvas)
        {
            float totalWidth = Bounds.Width;
            float totalHeight = Bounds.Height;
            float gap = GetCurrentGap();
            float subButtonWidth = (totalWidth - gap * 2f) / 3f;

            float outerRadius = ButtonCornerRadius;
            float innerRadius = GetInnerCornerRadius();

            var baseColor = StyleManager.GetColor(ColorKey.ButtonOff);
            var hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);

            // Ensure cached shape paint
            EnsureFilterCached();

            // Near zero, a single rounded rectangle is drawn. Its fill comes from _removeButton
            // only as a placeholder, because the sub-button hover test fails at zero progress.
            if (_splitProgress < 0.001f)
            {
                _cachedShapePaint.Color = GetButtonDrawColor(_removeButton, baseColor, hoverColor);
                canvas.DrawRoundRect(new SKRect(0, 0, totalWidth, totalHeight), outerRadius, outerRadius, _cachedShapePaint);
                return;
            }

            var outerR = new SKPoint(outerRadius, outerRadius);
            var innerR = new SKPoint(innerRadius, innerRadius);

            float currentX = 0;

            // Remove button shape
            var removeRRect = new SKRoundRect();
            // SkiaSharp radii run upper-left, upper-right, lower-right, lower-left. Remove keeps
            // outer corners on its left, Clear keeps them on its right, and Add is rounded only by
            // the inner radius.
            removeRRect.SetRectRadii(
                new SKRect(currentX, 0, currentX + subButtonWidth, totalHeight),
                new[] { outerR, innerR, innerR, outerR });
            _cachedShapePaint.Color = GetButtonDrawColor(_removeButton, baseColor, hoverColor);
            canvas.DrawRoundRect(removeRRect, _cachedShapePaint);
            currentX += subButtonWidth + gap;

            // Add button shape
            var addRRect = new SKRoundRect();
            addRRect.SetRectRadii(
                new SKRect(currentX, 0, currentX + subButtonWidth, totalHeight),
                new[] { innerR, innerR, innerR, innerR });
            _cachedShapePaint.Color = GetButtonDrawColor(_addButton, baseColor, hoverColor);
            canvas.DrawRoundRect(addRRect, _cachedShapePaint);
            currentX += subButtonWidth + gap;

            // Clear button shape
            var clearRRect = new SKRoundRect();
            clearRRect.SetRectRadii(
                new SKRect(currentX, 0, currentX + subButtonWidth, totalHeight),
                new[] { innerR, outerR, outerR, innerR });
            _cachedShapePaint.Color = GetButtonDrawColor(_clearButton, baseColor, hoverColor);
            canvas.DrawRoundRect(clearRRect, _cachedShapePaint);
        }

        /// <summary>
        /// Each child draws in its own coordinates after the canvas is translated to its bounds;
        /// Save and Restore undo the translation.
        /// </summary>
        private void DrawChildrenLabels(SKCanvas canvas)
        {
            foreach (var child in Children)
            {
                if (!child.Visible) continue;
                canvas.Save();
                canvas.Translate(child.Bounds.X, child.Bounds.Y);
                child.Draw(canvas);
                canvas.Restore();
            }
        }

        /// <summary>
        /// Creates the shared fill paint lazily; its color is overwritten before every shape is
        /// drawn.
        /// </summary>
        private void EnsureFilterCached()
        {
            if (_cachedShapePaint != null) return;
            _cachedShapePaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
        }

        #endregion

        #region Layout Logic

        /// <summary>
        /// Each button is measured at a third of the width, and the label at the full width.
        /// </summary>
        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                DesiredSize = SizeF.Empty;
                return;
            }

            float width = FixedWidth ?? (float.IsInfinity(availableSize.Width) ? DefaultMeasuredWidth : availableSize.Width);
            float height = FixedHeight ?? availableSize.Height;

            float subWidth = width / 3f;

            _removeButton.Measure(new SizeF(subWidth, height));
            _addButton.Measure(new SizeF(subWidth, height));
            _clearButton.Measure(new SizeF(subWidth, height));
            _mergedLabel.Measure(new SizeF(width, height));

            // The desired height is the tallest button unless FixedHeight is set; the label's
            // height is not considered.
            float naturalHeight = Math.Max(_removeButton.DesiredSize.Height,
                Math.Max(_addButton.DesiredSize.Height, _clearButton.DesiredSize.Height));

            DesiredSize = new SizeF(width, FixedHeight ?? naturalHeight);
        }

        public override void Arrange(RectangleF finalRect)
        {
            if (!Visible) return;
            Bounds = finalRect;
            ArrangeChildren();
        }

        /// <summary>
        /// Example: a width of 120 at full split has a gap of 2 and segments of (120 - 4) / 3 ≈
        /// 38.67, placed at X = 0, ≈ 40.67 and ≈ 81.33.
        /// </summary>
        private void ArrangeChildren()
        {
            float totalWidth = Bounds.Width;
            float totalHeight = Bounds.Height;
            float gap = GetCurrentGap();
            float subWidth = (totalWidth - gap * 2f) / 3f;

            float currentX = 0f;
            _removeButton.Arrange(new RectangleF(currentX, 0f, subWidth, totalHeight));
            currentX += subWidth + gap;

            _addButton.Arrange(new RectangleF(currentX, 0f, subWidth, totalHeight));
            currentX += subWidth + gap;

            _clearButton.Arrange(new RectangleF(currentX, 0f, subWidth, totalHeight));

            // The label spans the whole control, overlapping all three buttons.
            _mergedLabel.Arrange(new RectangleF(0f, 0f, totalWidth, totalHeight));
        }

        /// <summary>
        /// Every point inside the bounds resolves to this control and never to a child, so this
        /// class receives all moves and clicks and routes them itself.
        /// </summary>
        protected internal override Control HitTest(PointF localPoint)
        {
            if (!Visible) return null;
            if (localPoint.X >= 0 && localPoint.X < Bounds.Width &&
                localPoint.Y >= 0 && localPoint.Y < Bounds.Height)
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// Tests in order against the arranged bounds; points in a gap or outside return null.
        /// </summary>
        private Button GetSubButtonAt(PointF localPoint)
        {
            if (IsPointInButton(localPoint, _removeButton)) return _removeButton;
            if (IsPointInButton(localPoint, _addButton)) return _addButton;
            if (IsPointInButton(localPoint, _clearButton)) return _clearButton;
            return null;
        }

        private static bool IsPointInButton(PointF point, Button btn)
        {
            return point.X >= btn.Bounds.X && point.X < btn.Bounds.Right &&
                   point.Y >= btn.Bounds.Y && point.Y < btn.Bounds.Bottom;
        }

        #endregion

        #region Dynamic Labels & Tooltips

        /// <summary>
        /// Example: with a count of 3, no populated text and no binding text, the label reads "3
        /// {keyword} objects"; a count of 1 gives "object". The count is cast to int before the
        /// comparison.
        /// </summary>
        private void UpdateMergedLabel()
        {
            int count = (int)(_objectCount?.CurrentValue ?? 0);
            string bindData = !string.IsNullOrWhiteSpace(_populatedLabelBinding?.Text)
                ? _populatedLabelBinding.Text
                : _populatedLabelText;

            _mergedLabel.Text = count <= 0
                ? (_emptyLabelText ?? $"Add {_keyword}")
                : bindData ?? $"{count} {_keyword} {(count == 1 ? "object" : "objects")}";
            MarkDirty();
        }

        /// <summary>
        /// When the count reaches zero while split, it restores the merged tooltip and animates
        /// back to collapsed, because a zero count cannot use Remove or Clear.
        /// </summary>
        private void OnObjectCountChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                UpdateMergedLabel();
                if ((int)_objectCount.CurrentValue == 0 && _splitProgress > 0)
                {
                    HideTooltip();
                    TooltipText = _mergedTooltipText;
                    _targetProgress = 0f;
                    StartSplitAnimation();
                }
            }
        }

        private void OnPopulatedLabelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StringBinding.Text))
            {
                UpdateMergedLabel();
            }
        }

        /// <summary>
        /// Below half split, it returns without touching the tooltip. Otherwise it hides the
        /// current tooltip and shows one only if the hovered segment has non-empty text, so a gap
        /// or an empty text leaves no tooltip shown.
        /// </summary>
        private void UpdateDynamicTooltip()
        {
            if (_splitProgress < 0.5f) return;
            HideTooltip();

            string t = null;
            if (_hoveredSubButton == _removeButton && !string.IsNullOrEmpty(RemoveTooltipText))
                t = RemoveTooltipText;
            else if (_hoveredSubButton == _addButton && !string.IsNullOrEmpty(AddTooltipText))
                t = AddTooltipText;
            else if (_hoveredSubButton == _clearButton && !string.IsNullOrEmpty(ClearTooltipText))
                t = ClearTooltipText;

            if (t != null)
            {
                TooltipText = t;
                ShowTooltip(true);
            }
        }

        /// <summary>
        /// Dispose of control
        /// </summary>
        public override void Dispose()
        {
            // Detaches every handler that was attached, frees the paint, leaves the animation
            // manager and disposes the three click streams before the base cleanup.
            StyleManager.AnimationChanged -= OnAnimationChanged;
            StyleManager.ColorChanged -= OnColorChanged;
            
            if (_objectCount != null) _objectCount.PropertyChanged -= OnObjectCountChanged;
            if (_populatedLabelBinding != null) _populatedLabelBinding.PropertyChanged -= OnPopulatedLabelChanged;

            _cachedShapePaint?.Dispose();
            AnimationManager.Unregister(this);
            RemoveClicked.Dispose();
            AddClicked.Dispose();
            ClearClicked.Dispose();
            base.Dispose();
        }
        #endregion

        /// <summary>
        /// The hovered segment gets the hover fill once progress exceeds 0.3. The merged shape uses
        /// it only while the control is hovered and fully at rest at zero, so the fill stays at the
        /// base color during the early part of the split.
        /// </summary>
        private SKColor GetButtonDrawColor(Button btn, SKColor baseColor, SKColor hoverColor)
        {
            if (btn == _hoveredSubButton && _splitProgress > 0.3f) return hoverColor;
            if (_isHovered && _splitProgress == 0f && !_isAnimating) return hoverColor;
            return baseColor;
        }
    }
}
