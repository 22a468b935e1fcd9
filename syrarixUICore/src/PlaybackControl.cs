/*
 * Renders a seek bar for a time range starting at Position.MinValue and spanning TotalDuration,
 * with time labels and play/pause, speed, delete and restart buttons, and lets the user drag along
 * the top strip to move Position. The play/pause button is bound to the private _playbackState.
 * Its change handler does one of two things: it hands playback to PlaybackStartRequested, or it
 * advances Position itself inside UpdateAnimation while setting IsPlaying to false. External
 * changes to IsPlaying and the simulation-running binding are copied back onto the button through
 * SetPlaybackButtonActive, which raises a guard flag so that the handler only swaps icons.
 * Position changes refresh the labels and pass through a throttle that redraws at most every 50 ms
 * unless progress jumped or a label changed. Hover changes snapshot the drawn track height, knob
 * opacity and colors, then lerp them toward new targets; Dispose detaches every subscription made
 * in the constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using syrarix.Data;
using syrarix.UI.Core.Common;
using SkiaSharp;

namespace syrarix.UI.Core {
    /// <summary>
    /// A media playback control - play/pause button and settings.
    /// </summary>
    public class PlaybackControl : Panel {
        // --- Time Labels (outside track, above it) ---
        private readonly Label _elapsedLabel;
        /// <summary>
        /// Right-hand label: "-" plus time left in normal mode, empty when a custom formatter is
        /// set, or the end timestamp in start/end mode; hidden in compact layout.
        /// </summary>
        private readonly Label _remainingLabel;
        /// <summary>
        /// Bold centered label with the current position; created hidden and made visible only
        /// through ShowCurrentTimeLabel, sharing the row used by the other two labels.
        /// </summary>
        private readonly Label _positionLabel;
        // --- Play / Pause Button ---
        private readonly Icon _playIcon;
        /// <summary>
        /// Both icons sit stacked in one panel inside the play button, and UpdatePlaybackIcons
        /// switches between them by setting opacity to 0 or 1 rather than replacing content.
        /// </summary>
        private readonly Icon _pauseIcon;
        /// <summary>
        /// Bound to _playbackState, so a click toggles that binding and OnPlaybackStateChanged
        /// carries out the start or pause.
        /// </summary>
        private readonly Button _playPauseButton;
        // --- Playback Speed Button ---
        private readonly Icon _playbackSpeedIcon;
        /// <summary>
        /// Has no binding of its own; its drop-down is rebuilt by CreatePlaybackSpeedDropDown, and
        /// its tooltip shows the effective speed from UpdatePlaybackSpeedButtonState.
        /// </summary>
        private readonly Button _playbackSpeedButton;
        // --- Delete Button ---
        private readonly Icon _deleteIcon;
        /// <summary>
        /// Hidden until ShowDeleteButton is set; a click only raises DeleteRequested.
        /// </summary>
        private readonly Button _deleteButton;
        // --- Restart Button ---
        private readonly Icon _restartIcon;
        /// <summary>
        /// Shown only while CompactLayout is true; a click only raises RestartRequested.
        /// </summary>
        private readonly Button _restartButton;

        // --- Track Styles ---
        private const float TrackY = 8f;
        /// <summary>
        /// The drawn thickness is lerped between these two heights, growing to 6 while the track is
        /// hovered or being dragged.
        /// </summary>
        private const float TrackHeightNormal = 4f;
        private const float TrackHeightHover = 6f;
        private const float TrackCornerRadius = 2f;
        /// <summary>
        /// Also insets the knob's horizontal range by one radius at each end so the circle does not
        /// overhang the track ends.
        /// </summary>
        private const float KnobRadius = 5f;

        // Rectangular hit area covering the track region so the bar is easier to grab on touch screens
        private const float TrackHitAreaHeight = 28f;
        // Playback control layout
        private const float LabelsY = 18f;
        /// <summary>
        /// Also the hover boundary: a pointer above y=34 counts as over the track, a larger zone
        /// than the 28-pixel press zone.
        /// </summary>
        private const float ButtonY = 34f;
        private const float ButtonSize = 24f;
        private const float SpeedButtonSize = 24f;
        private const float IconSize = 16f;
        /// <summary>
        /// While progress moves by less than PositionRedrawProgressDelta, position-driven redraws
        /// happen at most once per 50 ms.
        /// </summary>
        private const double PositionRedrawIntervalSeconds = 0.05;
        /// <summary>
        /// Fraction of the whole track; on a 400-pixel track 0.0025 is one pixel, so any change of
        /// a pixel or more redraws at once.
        /// </summary>
        private const float PositionRedrawProgressDelta = 0.0025f;
        /// <summary>
        /// At speed 1x, the full TotalDuration plays back in this many seconds unless
        /// PlaybackDurationSeconds is changed.
        /// </summary>
        private const double PlaybackDurationSecondsDefault = 30d;

        /// <summary>
        /// Raw multipliers; the drop-down shows each one converted by GetEffectivePlaybackSpeed and
        /// marks the one within 0.001 of _playbackSpeed as selected.
        /// </summary>
        private static readonly double[] PlaybackSpeedOptions = { 0.25, 0.5, 0.75, 1d, 1.25, 1.5, 2d };

        // --- Track State ---
        private bool _isTrackHover;
        /// <summary>
        /// Set by a left press in the track zone and cleared by the left release; while set, mouse
        /// moves drive Position and UpdateHoverTargets treats the track as hovered.
        /// </summary>
        private bool _isScrubbing;

        // Track height animation
        private float _currentTrackHeight = TrackHeightNormal;
        /// <summary>
        /// UpdateAnimation lerps from the start values to the target values; StartHoverAnimation
        /// copies the current values into the start values, so a retarget mid-animation continues
        /// from what is on screen.
        /// </summary>
        private float _startTrackHeight = TrackHeightNormal;
        private float _targetTrackHeight = TrackHeightNormal;

        // Track appearance animation - intentionally same colors, scaffolded for future use
        private SKColor _trackBgColor;
        private SKColor _trackFillColor;
        private SKColor _trackFillHoverColor;
        private SKColor _knobColor;

        /// <summary>
        /// Draw reads only these current colors; the fields above are the style colors they animate
        /// toward.
        /// </summary>
        private SKColor _currentTrackBgColor;
        private SKColor _currentTrackFillColor;

        // Knob (circle indicator) animation
        private float _currentKnobOpacity;
        /// <summary>
        /// Starts at 0, so the knob stays invisible until the pointer hovers the track with
        /// AllowScrubbing on.
        /// </summary>
        private float _startKnobOpacity;
        private float _targetKnobOpacity;

        private SKColor _startTrackBgColor;
        private SKColor _targetTrackBgColor;
        private SKColor _startTrackFillColor;
        private SKColor _targetTrackFillColor;
        /// <summary>
        /// Uses local DateTime.Now; the time since this value divided by the effective duration
        /// gives the animation's progress t.
        /// </summary>
        private DateTime _hoverAnimStartTime;

        // Position redraw throttling
        private bool _positionRedrawPending;
        /// <summary>
        /// MinValue and NaN mean "nothing drawn yet", which makes the first request in
        /// RequestPositionRedraw go through immediately.
        /// </summary>
        private DateTime _lastPositionRedrawUtc = DateTime.MinValue;
        private float _lastRedrawnProgress = float.NaN;

        /// <summary>
        /// An external IsPlaying=true turns the play button on only while this binding is active.
        /// </summary>
        private readonly BooleanBinding _isSimulationRunning;

        // --- Bindings ---
        public NumericalBinding Position { get; }

        /// <summary>
        /// The button's own on/off state, kept separate from IsPlaying: during auto-advance it is
        /// true while IsPlaying has been set to false.
        /// </summary>
        private readonly BooleanBinding _playbackState = new();
        /// <summary>
        /// While true, UpdateAnimation moves Position forward each frame. It is cleared at the end
        /// of the range, on pause, when IsPlaying turns false, or when PlaybackStartRequested takes
        /// over playback.
        /// </summary>
        private bool _isAutoAdvancing;
        /// <summary>
        /// True only around the jump back to Position.MinValue in OnPlaybackStateChanged; during
        /// that time OnIsPlayingChanged returns early.
        /// </summary>
        private bool _isRewindingForReplay;
        /// <summary>
        /// Guard used by SetPlaybackButtonActive, so that setting the button from code does not run
        /// the start or pause logic in OnPlaybackStateChanged.
        /// </summary>
        private bool _syncingPlaybackButtonState;

        public BooleanBinding IsPlaying { get; }
        public NumericalBinding TotalDuration { get; }

        // Controls how a unitless experiment time value is displayed in seconds.
        // A value of 1 means one unit is one second; 60 means one unit is one minute.
        private double _timeUnitScale = 1d;
        /// <summary>
        /// Non-positive values become 1, and changes under 0.001 are ignored. With a scale of 60, a
        /// position of 2.5 becomes 150 seconds and shows as "2:30".
        /// </summary>
        public double TimeUnitScale {
            get => _timeUnitScale;
            set {
                double clampedValue = value > 0d ? value : 1d;
                if (Math.Abs(_timeUnitScale - clampedValue) < 0.001) {
                    return;
                }

                _timeUnitScale = clampedValue;
                UpdateTimeLabels();
                UpdatePlaybackSpeedButtonState();
            }
        }

        private bool _compactLayout;
        /// <summary>
        /// Switches between the 64-pixel layout and a 28-pixel strip with a centered 28x28 play
        /// button (icon padding (28-16)/2 = 6), a restart button on the right, no remaining label
        /// and no drawn track. The setter runs even when the value is unchanged.
        /// </summary>
        public bool CompactLayout {
            get => _compactLayout;
            set {
                _compactLayout = value;
                FixedHeight = value ? 28 : 64;
                Padding = value ? new Padding(0f) : new Padding(8f, 6f, 8f, 4f);
                _playPauseButton.FixedHeight = _playPauseButton.FixedWidth = value ? TrackHitAreaHeight : ButtonSize;
                _playPauseButton.Padding = new Padding(((value ? TrackHitAreaHeight : ButtonSize) - IconSize) / 2f);
                _restartButton.Visible = value;
                _remainingLabel.Visible = !value;
                NeedsLayout?.Invoke();
                MarkDirty();
            }
        }

        private Func<double, string> _formatLabel;
        /// <summary>
        /// Optional formatter for the elapsed and remaining time labels. Receives the time in seconds. If omitted, times are shown as mm:ss or h:mm:ss.
        /// </summary>
        public Func<double, string> FormatLabel {
            get => _formatLabel;
            set {
                _formatLabel = value;
                UpdateTimeLabels();
            }
        }

        // Maximum duration used to calculate the estimated time cost of each playback speed option.
        // The right-most playback speed option represents this maximum duration finishing in 1/24 second.
        private double _playbackDurationSeconds = PlaybackDurationSecondsDefault;
        /// <summary>
        /// Non-positive values become 1/24. UpdateAnimation advances
        /// TotalDuration/PlaybackDurationSeconds units per second at 1x; for example, total 120,
        /// duration 30 and speed 2 give 8 units per second, so playback finishes in 15 s.
        /// </summary>
        public double PlaybackDurationSeconds {
            get => _playbackDurationSeconds;
            set {
                var clampedValue = value > 0d ? value : 1d / 24d;
                if (Math.Abs(_playbackDurationSeconds - clampedValue) < 0.001) {
                    return;
                }

                _playbackDurationSeconds = clampedValue;
                UpdatePlaybackSpeedButtonState();
            }
        }

        private double _playbackSpeed = 1d;
        /// <summary>
        /// Non-positive values become 1, and changes under 0.001 are ignored. UpdateAnimation reads
        /// the value every frame, so a new speed takes effect in the middle of playback.
        /// </summary>
        public double PlaybackSpeed {
            get => _playbackSpeed;
            set {
                var clampedValue = value > 0d ? value : 1d;
                if (Math.Abs(_playbackSpeed - clampedValue) < 0.001) {
                    return;
                }

                _playbackSpeed = clampedValue;
                UpdatePlaybackSpeedButtonState();
            }
        }

        private bool _showPlaybackSpeed = true;
        /// <summary>
        /// Defaults to true. Toggling it asks the parent for a new layout, because Measure and
        /// Arrange skip hidden buttons.
        /// </summary>
        public bool ShowPlaybackSpeed {
            get => _showPlaybackSpeed;
            set {
                if (_showPlaybackSpeed == value) {
                    return;
                }

                _showPlaybackSpeed = value;
                if (_playbackSpeedButton != null) {
                    _playbackSpeedButton.Visible = value;
                }

                NeedsLayout?.Invoke();
                MarkDirty();
            }
        }

        private bool _showDeleteButton;
        public bool ShowDeleteButton {
            get => _showDeleteButton;
            set {
                if (_showDeleteButton == value) {
                    return;
                }

                _showDeleteButton = value;
                if (_deleteButton != null) {
                    _deleteButton.Visible = value;
                }

                NeedsLayout?.Invoke();
                MarkDirty();
            }
        }

        private bool _showStartEndLabels;
        /// <summary>
        /// When true, the side labels show the range's start (Position.MinValue) and end (MinValue
        /// + TotalDuration) instead of elapsed and remaining time.
        /// </summary>
        public bool ShowStartEndLabels {
            get => _showStartEndLabels;
            set {
                if (_showStartEndLabels == value) {
                    return;
                }

                _showStartEndLabels = value;
                UpdateTimeLabels();
                MarkDirty();
            }
        }

        private bool _showCurrentTimeLabel;
        /// <summary>
        /// Requests a new layout because Measure and Arrange only size and place the position label
        /// while it is visible.
        /// </summary>
        public bool ShowCurrentTimeLabel {
            get => _showCurrentTimeLabel;
            set {
                if (_showCurrentTimeLabel == value) {
                    return;
                }

                _showCurrentTimeLabel = value;
                UpdateTimeLabels();
                NeedsLayout?.Invoke();
                MarkDirty();
            }
        }

        /// <summary>
        /// Host callbacks; PlaybackStartRequested is asked whenever the button turns on, and a true
        /// result means the host handles playback, so no auto-advance starts.
        /// </summary>
        public Action DeleteRequested { get; set; }
        public Action PlaybackStarted { get; set; }
        public Action PlaybackPaused { get; set; }
        public Func<bool> PlaybackStartRequested { get; set; }
        public Action RestartRequested { get; set; }
        /// <summary>
        /// When true, pressing on the track sets _playbackState to false, which runs the full pause
        /// path before the drag begins.
        /// </summary>
        public bool PauseOnScrub { get; set; } = true;

        /// <summary>
        /// When false, clicking or dragging the seek track is ignored.
        /// </summary>
        public bool AllowScrubbing { get; set; } = true;

        /// <summary>
        /// The four bindings come from the caller. The constructor subscribes to their
        /// PropertyChanged events and Dispose removes those subscriptions.
        /// </summary>
        public PlaybackControl(NumericalBinding position, BooleanBinding isPlaying, NumericalBinding totalDuration, BooleanBinding isSimulationRunning) {
            Position = position;
            IsPlaying = isPlaying;
            TotalDuration = totalDuration;
            _isSimulationRunning = isSimulationRunning;

            FixedHeight = 64;
            Padding = new Padding(8f, 6f, 8f, 4f);
            CornerRadius = 0f;
            EnableDropShadow = false;
            SuppressDocumentationTooltip = true;

            // Three of these colors come from IconColor; OnColorChanged reloads them when the
            // style changes.
            _trackBgColor = StyleManager.GetColor(ColorKey.ButtonOff);
            _trackFillColor = StyleManager.GetColor(ColorKey.IconColor);
            _trackFillHoverColor = StyleManager.GetColor(ColorKey.IconColor);
            _knobColor = StyleManager.GetColor(ColorKey.IconColor);

            // The start, current and target values are seeded equal, so an animation tick before
            // any hover change leaves everything as it is.
            _currentTrackBgColor = _trackBgColor;
            _currentTrackFillColor = _trackFillColor;

            _startTrackBgColor = _trackBgColor;
            _targetTrackBgColor = _trackBgColor;
            _startTrackFillColor = _trackFillColor;
            _targetTrackFillColor = _trackFillColor;

            // --- Labels ---
            _elapsedLabel = new Label(FormatTime(0)) {
                Font = LabelFont.Small,
                IsEditable = false,
                Alignment = TextAlignment.Left,
                Padding = new Padding(0f)
            };
            AddChild(_elapsedLabel);

            // TotalDuration is already assigned, so FormatTime can read it here; UpdateTimeLabels
            // at the end of the constructor replaces these initial texts.
            _remainingLabel = new Label("-" + FormatTime(totalDuration.CurrentValue)) {
                Font = LabelFont.Small,
                IsEditable = false,
                Alignment = TextAlignment.Right,
                Padding = new Padding(0f)
            };
            AddChild(_remainingLabel);

            _positionLabel = new Label(FormatTime(0)) {
                Font = LabelFont.SmallBold,
                IsEditable = false,
                Alignment = TextAlignment.Center,
                Padding = new Padding(0f),
                Visible = false
            };
            AddChild(_positionLabel);

            // --- Play / Pause Button ---
            _playIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.arrowtriangle.right.fill.svg");
            _playIcon.FixedWidth = IconSize;
            _playIcon.FixedHeight = IconSize;
            _playIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);

            _pauseIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Playback_Pause.svg");
            _pauseIcon.FixedWidth = IconSize;
            _pauseIcon.FixedHeight = IconSize;
            _pauseIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);

            // The initial icon comes from IsPlaying; afterwards UpdatePlaybackIcons drives it from
            // _playbackState.
            _playIcon.Opacity = isPlaying.Active ? 0f : 1f;
            _pauseIcon.Opacity = isPlaying.Active ? 1f : 0f;

            var contentPanel = new Panel {
                FixedWidth = IconSize,
                FixedHeight = IconSize,
                EnableDropShadow = false
            };
            contentPanel.AddChild(_playIcon);
            contentPanel.AddChild(_pauseIcon);

            // (24 - 16) / 2 = 4 pixels of padding on each side centers the 16-pixel icon in the
            // 24-pixel button.
            var playButtonPadding = (ButtonSize - IconSize) / 2f;
            var buttonColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
            // The same hue with alpha 0, so idle buttons show no background and hovered ones show
            // ButtonOffHover.
            var transparentButtonColor = buttonColor.WithAlpha(0);
            // Assigned before _playbackState gets its handler, so copying the initial state does
            // not start or pause anything.
            _playbackState.Active = isPlaying.Active;
            _playPauseButton = new Button(contentPanel, _playbackState) {
                FixedWidth = ButtonSize,
                FixedHeight = ButtonSize,
                CornerRadius = 4f,
                Padding = new Padding(playButtonPadding),
                OffColor = transparentButtonColor,
                OnColor = transparentButtonColor,
                OffHoverColor = buttonColor,
                OnHoverColor = buttonColor
            };
            AddChild(_playPauseButton);

            // --- Playback Speed Button ---
            _playbackSpeedIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Playback_Settings.svg");
            _playbackSpeedIcon.FixedWidth = IconSize;
            _playbackSpeedIcon.FixedHeight = IconSize;
            _playbackSpeedIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
            _playbackSpeedButton = new Button(_playbackSpeedIcon, null) {
                FixedWidth = SpeedButtonSize,
                FixedHeight = SpeedButtonSize,
                CornerRadius = 4f,
                Padding = new Padding(playButtonPadding),
                OffColor = transparentButtonColor,
                OnColor = transparentButtonColor,
                OffHoverColor = buttonColor,
                OnHoverColor = buttonColor,
                DropDownAnchor = Anchor.BottomCenter,
                TooltipAnchor = Anchor.TopCenter,
                TooltipOffset = new SizeF(0f, -5f),
                DropDownContentFactory = CreatePlaybackSpeedDropDown
            };
            AddChild(_playbackSpeedButton);
            // Sets the initial speed tooltip; later changes to speed, scale or duration refresh it
            // again.
            UpdatePlaybackSpeedButtonState();

            // --- Delete Button ---
            _deleteIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Trash_Bin.svg");
            _deleteIcon.FixedWidth = IconSize;
            _deleteIcon.FixedHeight = IconSize;
            _deleteIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);

            _deleteButton = new Button(_deleteIcon, null) {
                FixedWidth = SpeedButtonSize,
                FixedHeight = SpeedButtonSize,
                CornerRadius = 4f,
                Padding = new Padding(playButtonPadding),
                OffColor = transparentButtonColor,
                OnColor = transparentButtonColor,
                OffHoverColor = buttonColor,
                OnHoverColor = buttonColor,
                TooltipText = "Delete recording",
                TooltipAnchor = Anchor.TopCenter,
                TooltipOffset = new SizeF(0f, -5f),
                Visible = false
            };
            _deleteButton.MouseClick.Subscribe(_ => {
                DeleteRequested?.Invoke();
            });
            AddChild(_deleteButton);

            // --- Restart Button ---
            _restartIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Arrow_Counterclockwise.svg");
            _restartIcon.FixedWidth = _restartIcon.FixedHeight = IconSize;
            _restartIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);

            // Sized at 28 pixels to match the compact strip height (TrackHitAreaHeight); padding
            // of 6 centers the 16-pixel icon.
            _restartButton = new Button(_restartIcon, null) {
                FixedWidth = 28,
                FixedHeight = 28,
                CornerRadius = 4f,
                Padding = new Padding(6f),
                Visible = false,
                OffColor = transparentButtonColor,
                OnColor = transparentButtonColor,
                OffHoverColor = buttonColor,
                OnHoverColor = buttonColor,
                TooltipText = "Restart study"
            };
            _restartButton.MouseClick.Subscribe(_ => {
                RestartRequested?.Invoke();
            });
            AddChild(_restartButton);

            // --- Event Wiring ---
            Position.PropertyChanged += OnPositionChanged;
            IsPlaying.PropertyChanged += OnIsPlayingChanged;
            TotalDuration.PropertyChanged += OnTotalDurationChanged;
            _playbackState.PropertyChanged += OnPlaybackStateChanged;
            _isSimulationRunning.PropertyChanged += OnSimulationRunningChanged;
            StyleManager.ColorChanged += OnColorChanged;
            StyleManager.AnimationChanged += OnAnimationChanged;

            // Default animation
            AnimationKey = AnimationKey.Default;

            // Runs after wiring: if a simulation is running and IsPlaying is active, the button
            // turns on through the guarded path; otherwise it turns off.
            SyncPlaybackButtonWithSimulation();
            UpdateTimeLabels();
        }

        /// <summary>
        /// Without a formatter, negative values clamp to 0, are scaled and truncated to whole
        /// seconds. The hour format depends on the total duration, not on the value, so all labels
        /// share one style. For example, with a total of 4000 s, a value of 65 shows as "0:01:05".
        /// </summary>
        private string FormatTime(double value) {
            if (_formatLabel != null) {
                return _formatLabel(value);
            }

            var seconds = (int)(Math.Max(0, value) * TimeUnitScale);

            if (TotalDuration.CurrentValue * TimeUnitScale >= 3600) {
                var h = seconds / 3600;
                var m = (seconds % 3600) / 60;
                var s = seconds % 60;
                return $"{h}:{m:D2}:{s:D2}";
            } else {
                var m = seconds / 60;
                var s = seconds % 60;
                return $"{m}:{s:D2}";
            }
        }

        /// <summary>
        /// Progress is measured from Position.MinValue; a zero or negative duration gives 0. For
        /// example, MinValue 10, position 25 and total 60 give 0.25, clamped to the range 0 to 1.
        /// </summary>
        private float GetProgress() {
            var totalDuration = TotalDuration.CurrentValue;
            if (totalDuration <= 0) return 0;
            return (float)Math.Clamp((Position.CurrentValue - Position.MinValue) / totalDuration, 0, 1);
        }

        /// <summary>
        /// Returns true if any label text or visibility changed. OnPositionChanged uses this to
        /// redraw at once, for example when the displayed second ticks over.
        /// </summary>
        private bool UpdateTimeLabels() {
            bool changed = false;
            var elapsed = Position.CurrentValue;

            // The position label text is refreshed even while hidden, so it is current as soon as
            // ShowCurrentTimeLabel turns it on.
            changed |= SetLabelText(_positionLabel, FormatTime(elapsed));
            changed |= SetVisible(_positionLabel, _showCurrentTimeLabel);

            if (_showStartEndLabels) {
                // Start/End mode: label one end at its actual timestamp and the other at its
                // duration from start (e.g. "18:20" / "42:07"), regardless of where the timebar is.
                changed |= SetLabelText(_elapsedLabel, FormatTime(Position.MinValue));
                changed |= SetLabelText(_remainingLabel, FormatTime(Position.MinValue + TotalDuration.CurrentValue));
                return changed;
            }

            // Remaining time can go negative if Position is past the end, but FormatTime clamps
            // negatives, which makes the label "-0:00".
            var remaining = TotalDuration.CurrentValue - elapsed;

            // With a custom formatter, the remaining time would be meaningless - instead of manually duplicating the time for now, omit remaining time.
            if (_formatLabel != null) {
                changed |= SetLabelText(_elapsedLabel, _formatLabel(elapsed));
                changed |= SetLabelText(_remainingLabel, string.Empty);
            } else {
                changed |= SetLabelText(_elapsedLabel, FormatTime(elapsed));
                changed |= SetLabelText(_remainingLabel, "-" + FormatTime(remaining));
            }

            return changed;
        }

        /// <summary>
        /// Compares the text first, so an unchanged string causes no relayout and reports no change
        /// to UpdateTimeLabels.
        /// </summary>
        private static bool SetLabelText(Label label, string text) {
            if (label.Text == text) {
                return false;
            }

            label.SetTextInFixedBounds(text);
            return true;
        }

        /// <summary>
        /// Same compare-then-set pattern as SetLabelText, returning whether visibility actually
        /// changed.
        /// </summary>
        private static bool SetVisible(Control control, bool visible) {
            if (control.Visible == visible) {
                return false;
            }

            control.Visible = visible;
            return true;
        }

        // --- Layout ---

        public override void Measure(SizeF availableSize) {
            // A hidden control takes no space. Otherwise the width comes from FixedWidth or the
            // available width, and the height from FixedHeight or 64.
            if (!Visible) {
                DesiredSize = SizeF.Empty;
                return;
            }

            var w = FixedWidth ?? availableSize.Width;
            var h = FixedHeight ?? 64f;

            var contentW = w - Padding.Left - Padding.Right;
            // Elapsed and remaining labels each get half the content width at most 20 high; the
            // position label, when shown, may use the full width.
            var halfW = contentW / 2f;
            _elapsedLabel.Measure(new SizeF(halfW, 20));
            _remainingLabel.Measure(new SizeF(halfW, 20));
            if (_positionLabel.Visible) {
                _positionLabel.Measure(new SizeF(contentW, 20));
            }

            // Measures the play button at the size set by CompactLayout so that its desired size
            // matches the box it is later arranged in.
            var playButtonSize = CompactLayout ? TrackHitAreaHeight : ButtonSize;
            _playPauseButton.Measure(new SizeF(playButtonSize, playButtonSize));
            if (_restartButton.Visible) {
                _restartButton.Measure(new SizeF(TrackHitAreaHeight, TrackHitAreaHeight));
            }
            if (_playbackSpeedButton.Visible) {
                _playbackSpeedButton.Measure(new SizeF(SpeedButtonSize, SpeedButtonSize));
            }

            if (_deleteButton.Visible) {
                _deleteButton.Measure(new SizeF(SpeedButtonSize, SpeedButtonSize));
            }
            DesiredSize = new SizeF(w, h);
        }

        public override void Arrange(RectangleF finalRect) {
            if (!Visible) {
                return;
            }

            // A hidden control keeps its old Bounds, since the early return comes before this
            // assignment.
            Bounds = finalRect;

            // Time labels above track
            var cw = Bounds.Width - Padding.Left - Padding.Right;
            var halfW = cw / 2f;
            // In compact mode only the elapsed label, play button and restart button are placed
            // here. The elapsed label is vertically centered on the left; the play button is
            // centered, and the restart button sits flush right.
            if (CompactLayout) {
                _elapsedLabel.Arrange(new RectangleF(
                    0,
                    (Bounds.Height - _elapsedLabel.DesiredSize.Height) / 2f,
                    Math.Max(0, halfW - LabelsY),
                    _elapsedLabel.DesiredSize.Height));
                _playPauseButton.Arrange(new RectangleF((Bounds.Width - TrackHitAreaHeight) / 2f, (Bounds.Height - TrackHitAreaHeight) / 2f, TrackHitAreaHeight, TrackHitAreaHeight));
                _restartButton.Arrange(new RectangleF(Bounds.Width - TrackHitAreaHeight, (Bounds.Height - TrackHitAreaHeight) / 2f, TrackHitAreaHeight, TrackHitAreaHeight));
                return;
            }

            // Labels sit at y=18, just below the track, which Draw centers on y=10; the elapsed
            // label fills the left half and the remaining label the right half.
            _elapsedLabel.Arrange(new RectangleF(
                Padding.Left,
                LabelsY,
                halfW,
                _elapsedLabel.DesiredSize.Height));

            _remainingLabel.Arrange(new RectangleF(
                Padding.Left + halfW,
                LabelsY,
                halfW,
                _remainingLabel.DesiredSize.Height));

            // The centered position label shares the labels' row; because it is added after them,
            // it is drawn later and hit-tested first.
            if (_positionLabel.Visible) {
                _positionLabel.Arrange(new RectangleF(
                    Padding.Left,
                    LabelsY,
                    cw,
                    _positionLabel.DesiredSize.Height));
            }

            // Play / Pause button centered below track
            var btnX = (Bounds.Width - ButtonSize) / 2f;
            // The button's left edge is (Bounds.Width - 24) / 2, so it is centered across the full
            // width, padding included.
            var btnY = ButtonY;
            _playPauseButton.Arrange(new RectangleF(btnX, btnY, ButtonSize, ButtonSize));

            // Playback speed button at bottom left, opposite delete
            var speedBtnY = ButtonY;
            // The speed button sits at the left padding edge and the delete button at the right
            // one, on the same row as the play button.
            if (_playbackSpeedButton.Visible) {
                var speedBtnX = Padding.Left;
                _playbackSpeedButton.Arrange(new RectangleF(speedBtnX, speedBtnY, SpeedButtonSize, SpeedButtonSize));
            }

            if (_deleteButton.Visible) {
                var deleteBtnX = Bounds.Width - Padding.Right - SpeedButtonSize;
                _deleteButton.Arrange(new RectangleF(deleteBtnX, speedBtnY, SpeedButtonSize, SpeedButtonSize));
            }
        }

        // --- Drawing ---

        public override void Draw(SKCanvas canvas) {
            // Compact mode draws only the children; no track or knob is painted, and HitTest in
            // compact mode does not reserve a track zone.
            if (!Visible) return;

            if (CompactLayout) {
                base.Draw(canvas);
                return;
            }

            var trackX = Padding.Left;
            var trackW = Bounds.Width - Padding.Left - Padding.Right;
            // The track is centered on y=10, so it grows evenly up and down as its height animates
            // from 4 to 6.
            var trackCenterY = 10f;
            var trackBaseY = trackCenterY - _currentTrackHeight / 2f;

            if (trackW > 0) {
                // Track Background
                var trackRect = new SKRect(trackX, trackBaseY, trackX + trackW, trackBaseY + _currentTrackHeight);
                using (var bgPaint = new SKPaint { Color = _currentTrackBgColor, IsAntialias = true }) {
                    // Corner radius is 2 on both axes; with a height of 4 this gives fully rounded
                    // ends.
                    canvas.DrawRoundRect(trackRect, 2f, 2f, bgPaint);
                }

                // Fill based on position
                var progress = GetProgress();
                // The fill width is the track width times progress. At zero progress nothing is
                // filled, because SkiaSharp would still draw a sliver for a zero-width rounded
                // rect with antialiasing.
                var fillW = progress * trackW;

                if (fillW > 0) {
                    var fillRect = new SKRect(trackX, trackBaseY, trackX + fillW, trackBaseY + _currentTrackHeight);
                    using (var fillPaint = new SKPaint { Color = _currentTrackFillColor, IsAntialias = true }) {
                        canvas.DrawRoundRect(fillRect, 2f, 2f, fillPaint);
                    }
                }

                // Knob (circle indicator)
                if (_currentKnobOpacity > 0.01f) {
                    // With the track at x=8 and 200 wide, progress 0 puts the knob center at 13,
                    // not 8. If the track is narrower than 10 pixels, the knob is centered
                    // instead.
                    var knobMinX = trackX + KnobRadius;
                    var knobMaxX = trackX + trackW - KnobRadius;
                    var knobX = knobMaxX >= knobMinX
                        ? Math.Clamp(trackX + fillW, knobMinX, knobMaxX)
                        : trackX + trackW / 2f;

                    using (var knobPaint = new SKPaint {
                        Color = _knobColor.WithAlpha((byte)(255 * _currentKnobOpacity)),
                        IsAntialias = true
                    }) {
                        canvas.DrawCircle(knobX, trackCenterY, KnobRadius, knobPaint);
                    }
                }
            }

            // Children are drawn after the track, so the labels and buttons paint over it.
            base.Draw(canvas);
        }

        protected internal override Control HitTest(PointF localPoint) {
            if (!Visible) {
                return null;
            }

            // Points outside the control's own bounds miss, so children that extend past the edges
            // cannot be hit.
            if (localPoint.X < 0 || localPoint.X >= Bounds.Width || localPoint.Y < 0 || localPoint.Y >= Bounds.Height) {
                return null;
            }

            // In full layout every point above y=28 returns this control, so the track captures
            // presses there even over the labels.
            if (!CompactLayout && localPoint.Y < TrackHitAreaHeight) {
                return this;
            }

            // Children are tested last-added first, matching the draw order, so the top-most
            // visible child wins; a miss falls back to this control.
            for (int i = Children.Count - 1; i >= 0; i--) {
                var child = Children[i];
                if (!child.Visible) continue;

                var childLocal = new PointF(localPoint.X - child.Bounds.X, localPoint.Y - child.Bounds.Y);
                var hit = child.HitTest(childLocal);
                if (hit != null) {
                    return hit;
                }
            }

            return this;
        }

        // --- Mouse Input (Scrubbing) ---

        protected override bool HandlesMouseDown => true;
        /// <summary>
        /// Starts a drag only for left presses inside the 28-pixel track zone in full layout with
        /// AllowScrubbing on; other presses are left unhandled.
        /// </summary>
        protected override void OnMouseDown(MouseEvent e) {
            // Only enable track scrubbing when scrubbing is allowed.
            if (!CompactLayout && AllowScrubbing && e.Button == MouseButton.Left && e.Location.Y < TrackHitAreaHeight) {
                _isScrubbing = true;

                // Pause playback if playing
                if (PauseOnScrub) {
                    // Setting the binding false runs the pause path in OnPlaybackStateChanged:
                    // auto-advance stops, PlaybackPaused fires and IsPlaying is set false.
                    _playbackState.Active = false;
                }

                UpdatePositionFromX(e.Location.X);
                // Capturing the mouse keeps move and up events coming while the drag leaves the
                // control, so the position clamps at the ends instead of freezing.
                CaptureMouse();
                e.Handled = true;
            }
        }

        protected override bool HandlesMouseMove => true;
        /// <summary>
        /// While dragging, every move sets Position from x. Otherwise the move only updates the
        /// hover state, and only when the pointer crosses y=34.
        /// </summary>
        protected override void OnMouseMove(MouseEvent e) {
            if (_isScrubbing) {
                UpdatePositionFromX(e.Location.X);
                e.Handled = true;
                return;
            }

            // Hover detection
            var isHoveringTrack = e.Location.Y < ButtonY;
            // Retargets only when crossing the boundary, so movement that stays inside one zone
            // does not restart the hover animation.
            if (isHoveringTrack != _isTrackHover) {
                _isTrackHover = isHoveringTrack;
                UpdateHoverTargets();
                StartHoverAnimation();
                MarkDirty();
            }
        }

        protected override bool HandlesMouseUp => true;
        /// <summary>
        /// Only the left release that matches a started drag ends it; the hover look then follows
        /// the pointer again on the next move.
        /// </summary>
        protected override void OnMouseUp(MouseEvent e) {
            if (_isScrubbing && e.Button == MouseButton.Left) {
                _isScrubbing = false;
                ReleaseMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks the entry point at once so the track enlarges even if no move event follows.
        /// MarkDirty runs even without a state change.
        /// </summary>
        protected override void OnMouseEnter(MouseEvent e) {
            base.OnMouseEnter(e);

            // Immediately check if hovering over track region
            var isHoveringTrack = e.Location.Y < ButtonY;
            if (isHoveringTrack != _isTrackHover) {
                _isTrackHover = isHoveringTrack;
                UpdateHoverTargets();
                StartHoverAnimation();
            }

            MarkDirty();
        }

        /// <summary>
        /// Ends the hover state, though UpdateHoverTargets keeps the enlarged look while a drag is
        /// still in progress.
        /// </summary>
        protected override void OnMouseLeave(MouseEvent e) {
            base.OnMouseLeave(e);

            if (_isTrackHover) {
                _isTrackHover = false;
                UpdateHoverTargets();
                StartHoverAnimation();
            }

            MarkDirty();
        }

        /// <summary>
        /// With 8-pixel padding and a width of 216, the content width is 200; x=58 gives progress
        /// 0.25 and Position = MinValue + 0.25 × total. Setting Position runs OnPositionChanged,
        /// which redraws at once while dragging.
        /// </summary>
        private void UpdatePositionFromX(float x) {
            var contentX = Padding.Left;
            var contentW = Bounds.Width - Padding.Left - Padding.Right;
            if (contentW <= 0) return;

            var clampedX = Math.Clamp(x, contentX, contentX + contentW);
            var progress = (clampedX - contentX) / contentW;
            Position.CurrentValue = Position.MinValue + progress * TotalDuration.CurrentValue;
            MarkDirty();
        }

        /// <summary>
        /// Redraws at once when asked to, when progress moved at least 0.25% since the last redraw,
        /// or when 50 ms have passed. Otherwise it marks one redraw as pending and registers for
        /// animation frames to flush it.
        /// </summary>
        private void RequestPositionRedraw(bool immediate) {
            var now = DateTime.UtcNow;
            var progress = GetProgress();
            var progressDelta = float.IsNaN(_lastRedrawnProgress)
                ? float.MaxValue
                : Math.Abs(progress - _lastRedrawnProgress);
            var elapsedSinceRedraw = _lastPositionRedrawUtc == DateTime.MinValue
                ? double.MaxValue
                : (now - _lastPositionRedrawUtc).TotalSeconds;

            if (immediate || progressDelta >= PositionRedrawProgressDelta || elapsedSinceRedraw >= PositionRedrawIntervalSeconds) {
                MarkPositionRedrawn(now, progress);
                _positionRedrawPending = false;
                MarkDirty();
                return;
            }

            // Only one deferred redraw is queued at a time; later small changes are covered by it,
            // because the flush reads the current progress.
            if (_positionRedrawPending) {
                return;
            }

            _positionRedrawPending = true;
            // Registering keeps UpdateAnimation running, which is where
            // FlushPendingPositionRedrawIfReady eventually clears the pending redraw.
            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        /// <summary>
        /// Called every animation frame; it does nothing until a redraw is pending and 50 ms have
        /// passed since the last one.
        /// </summary>
        private void FlushPendingPositionRedrawIfReady() {
            if (!_positionRedrawPending) {
                return;
            }

            var now = DateTime.UtcNow;
            if ((now - _lastPositionRedrawUtc).TotalSeconds < PositionRedrawIntervalSeconds) {
                return;
            }

            MarkPositionRedrawn(now, GetProgress());
            _positionRedrawPending = false;
            MarkDirty();
        }

        /// <summary>
        /// Records what was last drawn; RequestPositionRedraw compares new progress and time
        /// against these values.
        /// </summary>
        private void MarkPositionRedrawn(DateTime timestampUtc, float progress) {
            _lastPositionRedrawUtc = timestampUtc;
            _lastRedrawnProgress = progress;
        }

        /// <summary>
        /// Raises the guard so OnPlaybackStateChanged only swaps icons, then refreshes the icons
        /// even if the state did not change.
        /// </summary>
        private void SetPlaybackButtonActive(bool active) {
            if (_playbackState.Active != active) {
                _syncingPlaybackButtonState = true;
                try {
                    _playbackState.Active = active;
                }
                finally {
                    _syncingPlaybackButtonState = false;
                }
            }

            UpdatePlaybackIcons();
        }

        /// <summary>
        /// The button is forced on only when a simulation runs and IsPlaying is active. Otherwise
        /// it turns off, unless this control is auto-advancing, in which case the button stays on.
        /// </summary>
        private void SyncPlaybackButtonWithSimulation() {
            // Automatic simulation syncing only works for simulations
            if (_isSimulationRunning.Active && IsPlaying.Active) {
                SetPlaybackButtonActive(true);
                return;
            }

            if (!_isAutoAdvancing) {
                SetPlaybackButtonActive(false);
            }
        }

        /// <summary>
        /// The icons follow _playbackState, not IsPlaying, so the pause icon shows during
        /// auto-advance even though IsPlaying is false.
        /// </summary>
        private void UpdatePlaybackIcons() {
            _playIcon.Opacity = _playbackState.Active ? 0f : 1f;
            _pauseIcon.Opacity = _playbackState.Active ? 1f : 0f;
            MarkDirty();
        }

        // --- Animation ---

        private void UpdateHoverTargets() {
            // The knob only fades in when dragging is allowed; the background target is always the
            // style color, so it changes only when the style does.
            var isHovering = _isTrackHover || _isScrubbing;

            _targetTrackHeight = isHovering ? TrackHeightHover : TrackHeightNormal;
            _targetKnobOpacity = (isHovering && AllowScrubbing) ? 1f : 0f;
            _targetTrackFillColor = isHovering ? _trackFillHoverColor : _trackFillColor;
            _targetTrackBgColor = _trackBgColor;
        }

        private void StartHoverAnimation() {
            // Snapshotting the current values makes a retarget continue smoothly from the drawn
            // state instead of jumping.
            _startTrackHeight = _currentTrackHeight;
            _startKnobOpacity = _currentKnobOpacity;
            _startTrackBgColor = _currentTrackBgColor;
            _startTrackFillColor = _currentTrackFillColor;
            _hoverAnimStartTime = DateTime.Now;

            AnimationManager.Register(this);
            NeedsAnimation?.Invoke();
        }

        public override bool UpdateAnimation(float deltaTime) {
            // Combines four reasons to keep animating: the base class's own request, an unfinished
            // hover lerp, auto-advance, and a deferred position redraw.
            var redrawRequested = base.UpdateAnimation(deltaTime);

            var elapsedTime = (DateTime.Now - _hoverAnimStartTime).TotalSeconds;
            var duration = GetEffectiveDuration();

            // t runs from 0 to 1 over the effective duration; once it reaches 1, the lerps hold at
            // their targets and the hover part stops asking for frames.
            var t = (float)Math.Clamp(elapsedTime / duration, 0, 1);
            var easedT = Helpers.ApplyEasing(t, GetEffectiveEasing());

            _currentTrackHeight = Helpers.Lerp(_startTrackHeight, _targetTrackHeight, easedT);
            _currentKnobOpacity = Helpers.Lerp(_startKnobOpacity, _targetKnobOpacity, easedT);
            _currentTrackBgColor = Helpers.LerpColor(_startTrackBgColor, _targetTrackBgColor, easedT);
            _currentTrackFillColor = Helpers.LerpColor(_startTrackFillColor, _targetTrackFillColor, easedT);

            var isHoverAnimating = t < 1f;
            if (isHoverAnimating) {
                MarkDirty();
            }

            // Auto-advance position during playback
            var isAutoAdvanceAnimating = false;
            if (_isAutoAdvancing) {
                // Speed in position units per second. For example, total 60, playback duration 30
                // and speed 1.5 give 3 units per second.
                var speed = (TotalDuration.CurrentValue / PlaybackDurationSeconds) * PlaybackSpeed;
                Position.CurrentValue += deltaTime * speed;

                var end = Position.MinValue + TotalDuration.CurrentValue;
                // Playback stops at Position.MaxValue or at the end of the range, whichever comes
                // first, within 0.001. Position then snaps to the smaller of the two, and clearing
                // _playbackState runs the pause path.
                var atSimulationMax = Position.CurrentValue >= Position.MaxValue - 0.001;
                var atPlaybackEnd = Position.CurrentValue >= end - 0.001;
                if (atSimulationMax || atPlaybackEnd) {
                    Position.CurrentValue = Math.Min(Position.MaxValue, end);
                    _isAutoAdvancing = false;
                    _playbackState.Active = false;
                }
                else {
                    isAutoAdvanceAnimating = true;
                }

                MarkDirty();
            }

            // Flushes a deferred redraw if due; any redraw still pending keeps the animation loop
            // alive through the return value.
            FlushPendingPositionRedrawIfReady();
            var isRedrawAnimating = _positionRedrawPending;
            return redrawRequested || isHoverAnimating || isAutoAdvanceAnimating || isRedrawAnimating;
        }

        // --- Event Handlers ---

        private void OnPositionChanged(object sender, PropertyChangedEventArgs e) {
            // Reacts only to CurrentValue; changes to other properties such as MinValue do not
            // refresh the labels here.
            if (e.PropertyName == nameof(Position.CurrentValue)) {
                var timeLabelsChanged = UpdateTimeLabels();
                // Dragging or a changed label text forces an immediate redraw; otherwise the
                // throttle decides.
                RequestPositionRedraw(timeLabelsChanged || _isScrubbing);
            }
        }

        /// <summary>
        /// Pulls Position back to the new end if it now lies past it. Resetting the last drawn
        /// progress to NaN and asking for an immediate redraw then refreshes the bar at once.
        /// </summary>
        private void OnTotalDurationChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(TotalDuration.CurrentValue)) {
                // Clamp position if current position exceeds new duration
                if (Position.CurrentValue > Position.MinValue + TotalDuration.CurrentValue) {
                    Position.CurrentValue = Position.MinValue + TotalDuration.CurrentValue;
                }
                UpdateTimeLabels();
                _lastRedrawnProgress = float.NaN;
                RequestPositionRedraw(immediate: true);
            }
        }

        /// <summary>
        /// Runs for user clicks, drags and auto-advance ends. Changes made through
        /// SetPlaybackButtonActive only swap the icons.
        /// </summary>
        private void OnPlaybackStateChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(BooleanBinding.Active)) return;

            if (_syncingPlaybackButtonState) {
                UpdatePlaybackIcons();
                return;
            }

            if (_playbackState.Active) {
                // If the host claims the start, auto-advance is cleared and the button is
                // re-synced: it stays on only while a simulation runs with IsPlaying active.
                if (PlaybackStartRequested?.Invoke() == true) {
                    _isAutoAdvancing = false;
                    SyncPlaybackButtonWithSimulation();
                    return;
                }

                PlaybackStarted?.Invoke();

                // Rewind to start if at or near the end (works for both stopwatch and simulation)
                var end = Position.MinValue + TotalDuration.CurrentValue;
                // Rewinds only at the end of a non-empty range; for example, with MinValue 0 and
                // total 60, a position of 59.9995 restarts at 0.
                if (Position.CurrentValue >= end - 0.001 && TotalDuration.CurrentValue > 0.001) {
                    _isRewindingForReplay = true;
                    Position.CurrentValue = Position.MinValue;
                    _isRewindingForReplay = false;
                }

                // Start auto-advancing for both case types
                _isAutoAdvancing = TotalDuration.CurrentValue > 0.001;
                // Auto-advance needs a range longer than 0.001; in that case the control registers
                // for frames so UpdateAnimation starts moving Position.
                if (_isAutoAdvancing) {
                    // Stop the simulation while we animate the playback control ourselves
                    IsPlaying.Active = false;
                    // But make sure we don't instantly stop ourselves
                    AnimationManager.Register(this);
                    NeedsAnimation?.Invoke();
                }
                else {
                    // Nothing to play - immediately pause again
                    _playbackState.Active = false;
                }
            }
            else {
                // The pause path stops auto-advance, notifies the host and sets IsPlaying to
                // false.
                _isAutoAdvancing = false;
                PlaybackPaused?.Invoke();
                IsPlaying.Active = false;
            }
            UpdatePlaybackIcons();
        }

        /// <summary>
        /// An external start turns the button on only while a simulation runs. An external stop
        /// always ends auto-advance and turns the button off through the guarded setter.
        /// </summary>
        private void OnIsPlayingChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(BooleanBinding.Active)) return;

            // Ignore intermediate IsPlaying transitions while a replay-from-end is in flight.
            // Otherwise the coordinator sees IsPlaying flip to false here and may pause a
            // recording simulation that was just told to restart from its beginning.
            if (_isRewindingForReplay) {
                return;
            }

            if (IsPlaying.Active) {
                // Keep the bound playback control in sync when an external source starts playback (keyboard event or sim control panel)
                if (_isSimulationRunning.Active) {
                    SetPlaybackButtonActive(true);
                }
            }
            else {
                _isAutoAdvancing = false;
                SetPlaybackButtonActive(false);
            }

            MarkDirty();
        }

        /// <summary>
        /// Any change in whether a simulation is running re-applies the button sync rule in
        /// SyncPlaybackButtonWithSimulation.
        /// </summary>
        private void OnSimulationRunningChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(BooleanBinding.Active)) return;

            SyncPlaybackButtonWithSimulation();
        }

        /// <summary>
        /// Only the ButtonOff and IconColor keys affect this control. IconColor also re-tints all
        /// five icons.
        /// </summary>
        private void OnColorChanged(ColorKey changedKey) {
            bool needsUpdate = false;

            if (changedKey == ColorKey.ButtonOff) {
                _trackBgColor = StyleManager.GetColor(changedKey);
                needsUpdate = true;
            }

            if (changedKey == ColorKey.IconColor) {
                var color = StyleManager.GetColor(changedKey);
                _trackFillColor = color;
                _trackFillHoverColor = color;
                _knobColor = color;

                _playIcon.TintColor = color;
                _pauseIcon.TintColor = color;
                _playbackSpeedIcon.TintColor = color;
                _deleteIcon.TintColor = color;
                _restartIcon.TintColor = color;

                needsUpdate = true;
            }

            // Re-target animation if colors changed mid-state
            if (needsUpdate) {
                // Retargeting snapshots the on-screen values, so the new colors fade in over the
                // hover animation rather than jumping.
                UpdateHoverTargets();
                StartHoverAnimation();
                MarkDirty();
            }
        }

        private void OnAnimationChanged(AnimationKey changedKey) {
            // Reacts only when the changed key is this control's own animation key.
            if (changedKey == AnimationKey) {
                // Only update if not using overrides
                if (OverrideDuration == null && OverrideEasing == null) {
                    UpdateHoverTargets();
                    StartHoverAnimation();
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Removes every handler added in the constructor, drops any pending redraw and unregisters
        /// from animation before the base class cleans up.
        /// </summary>
        public override void Dispose() {
            Position.PropertyChanged -= OnPositionChanged;
            IsPlaying.PropertyChanged -= OnIsPlayingChanged;
            TotalDuration.PropertyChanged -= OnTotalDurationChanged;
            _playbackState.PropertyChanged -= OnPlaybackStateChanged;
            _isSimulationRunning.PropertyChanged -= OnSimulationRunningChanged;
            StyleManager.ColorChanged -= OnColorChanged;
            StyleManager.AnimationChanged -= OnAnimationChanged;

            _positionRedrawPending = false;

            AnimationManager.Unregister(this);

            base.Dispose();
        }

        /// <summary>
        /// The tooltip shows the effective rate. For example, total 120 s at scale 1 with a
        /// playback duration of 30 gives "Playback speed: 4x" at 1x.
        /// </summary>
        private void UpdatePlaybackSpeedButtonState() {
            var target = $"Playback speed: {FormatPlaybackSpeed(GetEffectivePlaybackSpeed(_playbackSpeed))}";
            if (_playbackSpeedButton.TooltipText != target) {
                _playbackSpeedButton.TooltipText = target;
            }
        }

        /// <summary>
        /// Rebuilt each time the menu opens, so the selected row and the displayed rates reflect
        /// the current speed, duration and scale.
        /// </summary>
        private Control CreatePlaybackSpeedDropDown() {
            var rows = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2f, Padding = new Padding(4f) };
            var hoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover);
            var selectedColor = hoverColor.WithAlpha(140);
            var normalColor = SKColors.Transparent;

            foreach (var option in PlaybackSpeedOptions) {
                // Each row captures its own isSelected and option, so its hover, leave and click
                // handlers act on that row only.
                var isSelected = Math.Abs(option - _playbackSpeed) < 0.001;

                var row = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Padding = new Padding(8f, 5f),
                    CornerRadius = 2f,
                    BackgroundColor = isSelected ? selectedColor : normalColor,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var label = new Label(FormatPlaybackSpeed(GetEffectivePlaybackSpeed(option))) {
                    IsEditable = false,
                    Font = isSelected ? LabelFont.SmallBold : LabelFont.Small,
                    Alignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                row.AddChild(label);
                row.MouseEnter.Subscribe(_ => {
                    if (!isSelected) {
                        row.BackgroundColor = hoverColor;
                    }
                });
                row.MouseLeave.Subscribe(_ => row.BackgroundColor = isSelected ? selectedColor : normalColor);
                row.MouseClick.Subscribe(_ => {
                    // Picking a row sets PlaybackSpeed, which refreshes the tooltip, and turns the
                    // speed button off.
                    PlaybackSpeed = option;
                    _playbackSpeedButton.IsOn = false;
                });

                rows.AddChild(row);
            }

            // Nested menu: slide open instead of resizing in place
            return new DropDownPanel(rows) { AnimateResizing = false };
        }

        /// <summary>
        /// Converts a multiplier into real time units per wall-clock second. For example, total 600
        /// units at scale 1 with a playback duration of 30 and multiplier 0.5 gives 10. An empty
        /// range returns the multiplier unchanged.
        /// </summary>
        private double GetEffectivePlaybackSpeed(double speedMultiplier) {
            var totalScaledSeconds = Math.Max(0d, TotalDuration.CurrentValue * TimeUnitScale);
            if (totalScaledSeconds <= 0d || PlaybackDurationSeconds <= 0d) {
                return speedMultiplier;
            }

            return (totalScaledSeconds / PlaybackDurationSeconds) * speedMultiplier;
        }

        /// <summary>
        /// Fewer decimals for larger rates: 150 shows as "150x", 12.34 as "12.3x", 0.25 as "0.25x"
        /// and 4 as "4x".
        /// </summary>
        private static string FormatPlaybackSpeed(double speed) {
            if (speed >= 100d) {
                return $"{speed:0}x";
            }
            if (speed >= 10d) {
                return $"{speed:0.#}x";
            }
            return $"{speed:0.##}x";
        }
    }
}
