/*
 * Expander shows a header Button above a content StackPanel and animates how much of the content
 * shows along Orientation through a fraction from 0 to 1. The IsExpanded setter, header clicks,
 * the BooleanBinding and style animation changes all reach UpdateTargetFraction and/or
 * StartAnimationIfNeeded, which set the target and register with AnimationManager. UpdateAnimation
 * moves _currentFraction by wall-clock time and requests layout on each tick. Measure and Arrange
 * then give the content the fraction times its full measured size. The header button's IsOn holds
 * the expanded state. Children added to the Expander go into the content panel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reactive.Linq;
using syrarix.Data;
using syrarix.UI.Core.Common;
using SkiaSharp;
using System.Linq;

namespace syrarix.UI.Core
{
    /// <summary>
    /// An expandable panel with a header and content area.
    /// The header button toggles expansion, and an arrow rotates with animation.
    /// </summary>
    public class Expander : Panel
    {
        /// <summary>
        /// Created through the virtual CreateHeaderButton; its IsOn is the store behind IsExpanded.
        /// </summary>
        private readonly Button _headerButton;
        /// <summary>
        /// Assigned in InitializeCommon. The AddChild override forwards to it, so it must exist
        /// before any caller adds children.
        /// </summary>
        private StackPanel _content;
        /// <summary>
        /// Created the first time the arrow is shown and kept after it is hidden, so showing it
        /// again reuses the same icon.
        /// </summary>
        private Icon _arrow;

        /// <summary>
        /// Set on each Measure; Arrange and the animated size use the value from the latest
        /// Measure.
        /// </summary>
        private float _fullContentSize = 0f;       // Full size of content
        private float _currentFraction = 0f;       // 0.0 to 1.0 animated fraction
        /// <summary>
        /// Where the current animation started, so reversing midway carries on from the present
        /// fraction instead of jumping to an end.
        /// </summary>
        private float _startFraction = 0f;       // 0.0 to 1.0 animated fraction
        private float _targetFraction = 0f;

        /// <summary>
        /// Wall-clock start; UpdateAnimation measures progress from this rather than from the
        /// deltaTime it is given.
        /// </summary>
        private DateTime _animationStartTime;
        private bool _isAnimating = false;
        /// <summary>
        /// Read through AutoToggleOnHeaderClick; it decides the button's IsToggle and whether
        /// InitializeCommon subscribes to Clicked.
        /// </summary>
        private bool _toggleOnHeaderClick = true; // click on header toggles expanding and collapse

        private bool _showArrow;
        private BooleanBinding? _binding;

        /// <summary>
        /// Current expansion fraction (0.0 = collapsed, 1.0 = fully expanded).
        /// Protected to allow tests to inspect animated state without reflection.
        /// </summary>
        protected float CurrentFraction => _currentFraction;

        /// <summary>
        /// Hook used by tests and derived types to know whether the header should auto-toggle.
        /// </summary>
        protected virtual bool AutoToggleOnHeaderClick => _toggleOnHeaderClick;

        public Orientation Orientation { get; set; } = Orientation.Vertical;

        public HeaderPlacement HeaderPlacement { get; set; } = HeaderPlacement.Top;

        public bool ShowArrow
        {
            get => _showArrow;
            set
            {
                // Setting the same value does nothing, so no layout pass is requested.
                if (_showArrow == value)
                    return;
                _showArrow = value;
                // Inserts the arrow into the header row or takes it out, then requests layout
                // because the header width changes.
                UpdateHeaderArrow();
                NeedsLayout?.Invoke();
                MarkDirty();
            }
        }

        public string HeaderText
        {
            // The text lives in the first Label inside the header StackPanel. A header built from
            // other content has no such label, so the getter returns "" and the setter does
            // nothing.
            get =>
                _headerButton.Content is StackPanel header &&
                header.Children.FirstOrDefault(c => c is Label) is Label label
                    ? label.Text
                    : "";
            set
            {
                if (_headerButton.Content is StackPanel header &&
                    header.Children.FirstOrDefault(c => c is Label) is Label label)
                {
                    label.Text = value;
                    NeedsLayout?.Invoke();
                    MarkDirty();
                }
            }
        }

        public virtual bool IsExpanded
        {
            get => _headerButton.IsOn;
            set
            {
                // An unchanged value returns early, so no animation restarts.
                if (_headerButton.IsOn == value)
                    return;

                _headerButton.IsOn = value;
                // The target must come from the new IsOn, and the binding be pushed, before the
                // animation starts toward it.
                UpdateTargetFraction();
                StartAnimationIfNeeded();
            }
        }

        /// <summary>
        /// Expandable content area. 
        /// </summary>
        public StackPanel Content => _content;

        /// <summary>
        /// Header button. Users can customize it.
        /// </summary>
        public Button Header => _headerButton;

        /// <summary>
        /// returns true if the point is over the arrow.
        /// </summary>
        public bool IsArrowHit(PointF headerLocal)
        {
            if (!_showArrow) return false;

            // The hit area runs from the header's left edge through its left padding plus 10 for
            // the arrow and 6 more. Example: left padding 8 accepts X from 0 to 24, and Y up to
            // the header height, at least 16.
            float arrowLeft = _headerButton.Padding.Left;   // arrow starts after this
            if (headerLocal.X >= 0 &&
                headerLocal.X <= arrowLeft + 10 + 6 &&       // width + padding
                headerLocal.Y >= 0 &&
                headerLocal.Y <= Math.Max(_headerButton.Bounds.Height, 16))
                return true;

            return false;
        }

        /// <summary>
        /// Optional bidirectional binding. Must be IsOn of header button.
        /// </summary>
        public BooleanBinding? Binding
        {
            get => _binding;
            set
            {
                // Goes through SetBinding, so assigning the property snaps the state just as
                // calling the method does.
                SetBinding(value);
            }
        }

        /// <summary>
        /// Initialize Expander with optional toggleOnHeaderClick parameter.
        /// We do this setting before creating the header button and calling AddChild(...)
        /// virtual core methods so tests and derived classes observe the override.
        /// </summary>
        public Expander(string headerText = "", bool toggleOnHeaderClick = true)
        {
            // Must be set before CreateHeaderButton, because the default implementation reads
            // AutoToggleOnHeaderClick to choose IsToggle.
            _toggleOnHeaderClick = toggleOnHeaderClick;

            var headerContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Spacing = 8,
            };

            var label = new Label(headerText)
            {
                IsEditable = false,
                Alignment = TextAlignment.Left,
                Padding = new Padding(0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Font = LabelFont.Header2
            };
            headerContent.AddChild(label);

            // The label sits inside a StackPanel, which is the shape HeaderText and
            // UpdateHeaderArrow look for.
            _headerButton = CreateHeaderButton(headerContent);

            InitializeCommon();
        }

        /// <summary>
        /// CreateHeaderButton uses AutoToggleOnHeaderClick to decide IsToggle default.
        /// Derived classes may override CreateHeaderButton to construct
        /// the header button with their own toggle policy if needed.
        /// </summary>
        public Expander(Control headerContent)
        {
            // HeaderText and the arrow only work here if headerContent is a StackPanel, and for
            // the text, one that holds a Label.
            _headerButton = CreateHeaderButton(headerContent);
            InitializeCommon();
        }

        /// <summary>
        /// CreateHeaderButton
        /// derived classes may override to inject their own header button class.
        /// Default implementation constructs a Button using AutoToggleOnHeaderClick.
        /// </summary>
        protected virtual Button CreateHeaderButton(Control headerContent)
        {
            // Passes null as the second argument and sets IsToggle from AutoToggleOnHeaderClick.
            return new Button(headerContent, null)
            {
                IsToggle = AutoToggleOnHeaderClick,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
        }

        private void InitializeCommon()
        {

            // When the header does not auto-toggle, clicks never change expansion and code must
            // set IsExpanded.
            if (AutoToggleOnHeaderClick)
            {
                // If the header button is a toggle we can listen to its Clicked subject.
                _headerButton.Clicked.Subscribe(_ =>
                {
                    // Reads IsExpanded, meaning the header button's IsOn at click time, to set the
                    // target, then animates toward it.
                    UpdateTargetFraction
                    ();
                    StartAnimationIfNeeded();
                });
            }



            // Create stack panel containing header and content stacked vertcially
            _content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };



            // Add the groupped header and content panels to the Expander panel as direct children
            base.AddChild(_headerButton);
            // base.AddChild is needed here: the override would put the header and content inside
            // _content itself.
            base.AddChild(_content);

            // Initially no items, header only
            this.IsExpanded = false;
            // Initial state
            _currentFraction = 0f;
            // Forced to zero so the expander starts collapsed with no animation, even when the
            // IsExpanded assignment above returned early.
            _targetFraction = 0f;


            // OnAnimationChanged compares against this key to react only to changes in the
            // expansion animation style.
            this.AnimationKey = AnimationKey.Expansion;
            // A static event subscription; it keeps this instance reachable until Dispose removes
            // it.
            StyleManager.AnimationChanged += OnAnimationChanged;
            UpdateHeaderArrow();
        }

        private void UpdateHeaderArrow()
        {
            // Only a StackPanel header can hold the arrow; any other header content is left alone.
            if (_headerButton.Content is not StackPanel headerContent)
                return;

            if (ShowArrow)
            {
                if (_arrow == null)
                {
                    _arrow = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.chevron.right.svg");
                }
                _arrow.FixedWidth = 10;
                _arrow.FixedHeight = 10;
                _arrow.TintColor = StyleManager.GetColor(ColorKey.IconColor);
                _arrow.VerticalAlignment = VerticalAlignment.Center;
                // Sets the resting rotation, 90 when expanded and 0 when collapsed; while the
                // fraction animates, UpdateAnimation writes Rotation directly.
                _arrow.TargetRotation = IsExpanded ? 90 : 0;

                if (!headerContent.Children.Contains(_arrow))
                {
                    // Inserted at index 0 so the arrow sits before the label at the header's left
                    // edge, where IsArrowHit expects it.
                    headerContent.InsertChild(0, _arrow);
                }
            }
            else if (_arrow != null)
            {
                if (headerContent.Children.Contains(_arrow))
                {
                    headerContent.Children.Remove(_arrow);
                    // Clears the parent link as well, so the detached arrow does not still point
                    // at the header row.
                    _arrow.SetParent(null);
                }
            }
        }

        public override void AddChild(Control child)
        {
            // Children go into the content panel, so the expand and collapse animation shows and
            // hides them.
            _content.AddChild(child);

            NeedsLayout?.Invoke();
            MarkDirty();
        }


        /// <summary>
        /// Measure step: record and measure header button and content
        /// </summary>
        /// <param name="availableSize"></param>
        public override void Measure(SizeF availableSize)
        {
            if (!Visible)
            {
                // A hidden expander takes no space.
                DesiredSize = SizeF.Empty;
                return;
            }

            // Subtract panel padding
            var innerSize = new SizeF(
               availableSize.Width - Padding.Left - Padding.Right,
                               availableSize.Height - Padding.Top - Padding.Bottom);

            // Measure header
            var headerMeasure = Orientation == Orientation.Vertical
                  ? new SizeF(innerSize.Width, float.PositiveInfinity)
                  : new SizeF(float.PositiveInfinity, innerSize.Height);
            // The header is given unbounded room along the animation axis.
            _headerButton.Measure(headerMeasure);

            // Measure content with infinite space along the animation axis
            var contentMeasure = Orientation == Orientation.Vertical
                ? new SizeF(innerSize.Width, float.PositiveInfinity)
                : new SizeF(float.PositiveInfinity, innerSize.Height);
            // Unbounded along the animation axis, so the content reports its natural full size
            // even while collapsed.
            _content.Measure(contentMeasure);

            // Compute full content size
            _fullContentSize = Orientation == Orientation.Vertical
                ? _content.DesiredSize.Height
                : _content.DesiredSize.Width;

            // Current animated size
            var animatedContentSize = _currentFraction * _fullContentSize;

            // Result size
            if (Orientation == Orientation.Vertical)
            {
                float headerHeight = _headerButton.DesiredSize.Height;
                float width = Math.Max(_headerButton.DesiredSize.Width, _content.DesiredSize.Width)
                              + Padding.Left + Padding.Right;
                // Example: a header of 30, full content of 200, fraction 0.25 and padding 4 top
                // and bottom give 30 + 50 + 8 = 88.
                float height = headerHeight + animatedContentSize + Padding.Top + Padding.Bottom;
                DesiredSize = new SizeF(width, height);
            }
            else
            {
                // Horizontal case: the animated size adds to the width, and the height is the
                // larger of header and content.
                float width = Padding.Left + _headerButton.DesiredSize.Width + animatedContentSize + Padding.Right;
                float height = Math.Max(_headerButton.DesiredSize.Height, _content.DesiredSize.Height)
                               + Padding.Top + Padding.Bottom;
                DesiredSize = new SizeF(width, height);
            }
        }



        /// <summary>
        /// Arrange step: arrange header at the top, content below animated to its fraction.
        /// </summary>
        /// <param name="finalRect"></param>
        public override void Arrange(RectangleF finalRect)
        {
            // A hidden expander skips arrange and keeps its previous Bounds.
            if (!Visible)
                return;

            Bounds = finalRect;

            // Inner area (apply panel padding)
            float x = Padding.Left;
            float y = Padding.Top;
            float width = Bounds.Width - Padding.Left - Padding.Right;
            float height = Bounds.Height - Padding.Top - Padding.Bottom;

            if (Orientation == Orientation.Vertical)
            {
                // Header
                var headerHeight = _headerButton.DesiredSize.Height;
                var headerRect = new RectangleF(x, y, width, headerHeight);
                float contentY = y;
                if (HeaderPlacement == HeaderPlacement.Top)
                    contentY += headerHeight;
                else if (HeaderPlacement == HeaderPlacement.Center)
                {
                    // Center shrinks the header to its desired width and centers it, with the
                    // content below as for Top.
                    headerRect.Width = Math.Min(width, _headerButton.DesiredSize.Width);
                    headerRect.X = x + (width - headerRect.Width) / 2;
                    contentY += headerHeight;
                }
                else if (HeaderPlacement == HeaderPlacement.Bottom)
                {
                    // Bottom pins the header to the bottom of the inner area and starts the
                    // content at the top.
                    headerRect.Y = y + height - headerHeight;
                    contentY = y;
                }

                _headerButton.Arrange(headerRect);

                // Content 
                var animatedContentSize = _currentFraction * _fullContentSize;
                // The content is arranged shorter than it measured, so it is cut to the animated
                // height.
                var contentRect = new RectangleF(x, contentY, width, animatedContentSize);
                _content.Arrange(contentRect);
            }
            else
            {
                // Header
                var headerWidth = _headerButton.DesiredSize.Width;
                var headerRect = new RectangleF(x, y, headerWidth, height);
                float contentX = x;
                // In horizontal mode, Left and Top both put the header first with the content
                // after it.
                if (HeaderPlacement == HeaderPlacement.Left || HeaderPlacement == HeaderPlacement.Top)
                    contentX += headerWidth;
                else if (HeaderPlacement == HeaderPlacement.Center)
                {
                    headerRect.Height = Math.Min(height, _headerButton.DesiredSize.Height);
                    headerRect.Y = y + (height - headerRect.Height) / 2;
                    contentX += headerWidth;
                }
                else if (HeaderPlacement == HeaderPlacement.Right)
                {
                    // Right pins the header to the right edge and starts the content at the left.
                    headerRect.X = x + width - headerWidth;
                    contentX = x;
                }
                _headerButton.Arrange(headerRect);

                // Content 
                var animatedContentSize = _currentFraction * _fullContentSize;
                var contentRect = new RectangleF(contentX, y, animatedContentSize, height);
                _content.Arrange(contentRect);
            }
        }



        protected void UpdateTargetFraction()
        {
            // The binding is written only when it differs, so the change event that follows sets
            // IsExpanded to a matching value, which returns early and ends the loop.
            _targetFraction = IsExpanded ? 1f : 0f;
            if (_binding != null && _binding.Active != IsExpanded)
            {
                _binding.Active = IsExpanded; // update binding
            }

        }

        protected void StartAnimationIfNeeded()
        {
            // The animation always starts from the present fraction, so an animation that cuts
            // into another carries on smoothly.
            _startFraction = _currentFraction;
            // A gap of 0.001 or less counts as already there: no animation runs, only a layout
            // pass.
            if (Math.Abs(_startFraction - _targetFraction) > 0.001f)
            {
                _animationStartTime = DateTime.Now;
                _isAnimating = true;
                AnimationManager.Register(this);
                NeedsAnimation?.Invoke();
            }
            else
            {
                NeedsLayout?.Invoke();
                MarkDirty();
            }
        }

        /// <summary>
        /// Animate current fraction toward target fraction.
        /// </summary>
        public override bool UpdateAnimation(float deltaTime)
        {
            bool baseChanged = base.UpdateAnimation(deltaTime);

            if (!_isAnimating)
                return baseChanged;

            // Uses wall-clock time, so a late frame still lands at the right point in the
            // animation.
            double elapsed = (DateTime.Now - _animationStartTime).TotalSeconds;
            float duration = GetEffectiveDuration();
            // A zero duration ends the animation at once.
            float normalizedTime = duration > 0f ? (float)Math.Clamp(elapsed / duration, 0.0, 1.0) : 1f;

            float easedFraction = Helpers.ApplyEasing(normalizedTime, GetEffectiveEasing());
            // Example: from 0.2 toward 1 with eased progress 0.5 gives 0.2 + 0.5 × 0.8 = 0.6.
            _currentFraction = _startFraction + easedFraction * (_targetFraction - _startFraction);

            if (ShowArrow && _arrow != null)
            {
                // The arrow turns with the fraction, from 0° collapsed to 90° expanded.
                _arrow.Rotation = _currentFraction * 90f;
            }

            // Measure depends on the fraction, so each tick needs a new layout and not just a
            // redraw.
            NeedsLayout?.Invoke();
            MarkDirty();

            bool animationContinues = normalizedTime < 1f;
            if (!animationContinues)
                _isAnimating = false;

            return baseChanged || animationContinues;
        }

        // --- Bidirectional binding ---
        public void SetBinding(BooleanBinding? binding)
        {
            // The old binding is unhooked first, so it no longer drives this expander.
            if (_binding != null)
                _binding.PropertyChanged -= OnBindingChanged;

            _binding = binding;

            if (_binding != null)
            {
                // A new binding's value overrides the current state and is applied at once, with
                // no animation; setting IsOn directly skips the IsExpanded setter.
                _headerButton.IsOn = _binding.Active;
                _currentFraction = _binding.Active ? 1f : 0f;
                _startFraction = _currentFraction;
                _targetFraction = _currentFraction;
                _isAnimating = false;
                UpdateHeaderArrow();
                NeedsLayout?.Invoke();
                MarkDirty();

                // Subscribed last, after the state already matches the binding.
                _binding.PropertyChanged += OnBindingChanged;
            }
        }

        private void OnBindingChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other property changes on the binding are ignored.
            if (e.PropertyName == nameof(BooleanBinding.Active))
            {
                if (_binding != null)
                    IsExpanded = _binding.Active;
            }
        }


        private void OnAnimationChanged(AnimationKey changedKey)
        {
            // Reacts only to changes for this key, and only when the control overrides neither
            // duration nor easing. It restarts from the current fraction so new timing takes
            // effect, or just relays out if already at the target.
            if (changedKey == this.AnimationKey && !this.OverrideDuration.HasValue && !this.OverrideEasing.HasValue)
            {
                StartAnimationIfNeeded();
                MarkDirty();
            }
        }
        /// <summary>
        /// Dispose event handlers to prevent memory leaks.
        /// </summary>
        public override void Dispose()
        {
            if (_binding != null)
                _binding.PropertyChanged -= OnBindingChanged;
            StyleManager.AnimationChanged -= OnAnimationChanged;
            // Unregistering stops AnimationManager from ticking a disposed control.
            AnimationManager.Unregister(this);

            base.Dispose();
        }
    }
}
