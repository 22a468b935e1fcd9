/*
 * Drives a simulation manager from a vertical panel: play/pause/reset buttons and a throttled
 * elapsed-time or metric readout, plus, when a playback object is supplied, a Live/Recording
 * switch, a record/stop button and a list of expandable recording entries. The constructor
 * type-tests the manager for optional timing, recording-library and recording-start capabilities,
 * subscribes to its IsPaused, IsSimulationRunning and IsRecordingMode bindings, and builds one of
 * two layouts. Those bindings and each entry's IsExpanded and IsLive bindings are the shared
 * state, and their handlers resync icons, tooltips and label visibility. Delayed work (recording
 * activation, and starting a recording after a collapse animation) captures a version counter when
 * scheduled and does nothing if the counter has moved by the time it runs. Readout refreshes are
 * limited to one per 0.1 seconds through the animation loop, and Dispose removes the subscriptions
 * the constructor made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using SkiaSharp;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.UI.Core;

namespace syrarix.UI;

/// <summary>
/// Transport and metric panel for one simulation document. Live mode owns play/pause/reset;
/// playback-capable documents add a live/recording mode switch and recording list.
/// </summary>
public partial class SimulationControlPanel : StackPanel
{
    /// <summary>
    /// Required manager whose bindings drive every button and readout in the panel.
    /// </summary>
    private readonly ISimulationControllable _manager;
    /// <summary>
    /// Each of these three fields is the manager itself type-tested against an optional capability,
    /// or null when it does not implement it. A null value turns off the matching feature: the
    /// run-time readout, the recording list, or the dedicated recording start.
    /// </summary>
    private readonly ISimulationRunTimingCapable? _runTiming;
    private readonly IRecordingLibraryCapable? _recordingLibrary;
    private readonly ISimulationRecordingControllable? _recordingController;
    private const float ModeToggleHeight = 22f;
    private const float ButtonSize = 28f;
    private const float IconSize = 16f;
    private const float DefaultSpacing = 2f;
    private const float RecordIconSize = 28f;
    /// <summary>
    /// Minimum gap between readout refreshes, so the labels change at most ten times per second
    /// however often the bound value changes.
    /// </summary>
    private const double StatusUpdateIntervalSeconds = 0.1;
    private readonly Icon _playIcon;
    private readonly Icon _pauseIcon;
    private readonly Icon _resetIcon;
    private readonly Button _playPauseButton;
    private readonly Button _resetButton;
    /// <summary>
    /// These controls are created only by CreateRecordButtonRow, so they stay null when no playback
    /// object was passed, and SyncRecordButtonState checks for that.
    /// </summary>
    private Icon? _recordIcon;
    private Icon? _stopRecordIcon;
    private Button? _recordStopButton;
    private readonly Label _elapsedLabel;
    private readonly Label _recordingElapsedLabel;
    /// <summary>
    /// Non-null only when both a playback object and the recording-library capability exist.
    /// </summary>
    private StackPanel? _recordingList;
    /// <summary>
    /// Maps each recording to its animated wrapper so RequestDeleteRecording can collapse it before
    /// deleting. The map is cleared and refilled on every rebuild.
    /// </summary>
    private readonly Dictionary<SimulationRecordingEntry, AnimatedHeightContainer> _recordingEntryContainers = new();
    /// <summary>
    /// Recordings whose delete animation is running. A failed Add means a delete is already under
    /// way, which stops a second request for the same entry.
    /// </summary>
    private readonly HashSet<SimulationRecordingEntry> _pendingDeleteEntries = new();
    /// <summary>
    /// True only between this panel starting a recording run and that run ending, a mode switch, or
    /// the user playing an existing clip.
    /// </summary>
    private bool _recordingRunActive;
    /// <summary>
    /// True from a record click until the delayed start runs or is cancelled. While it is set,
    /// recording entries cannot be activated.
    /// </summary>
    private bool _recordingStartPending;
    private bool _statusUpdatePending;
    /// <summary>
    /// MinValue means the readout has never been refreshed, and RequestElapsedLabelsUpdate treats
    /// that as overdue.
    /// </summary>
    private DateTime _lastStatusUpdateUtc = DateTime.MinValue;
    /// <summary>
    /// Incremented to cancel every activation queued through ScheduleRecordingActivation, since
    /// each one compares its captured value with this field.
    /// </summary>
    private int _recordingActivationVersion;
    /// <summary>
    /// Incremented to cancel a pending StartRecording callback queued by
    /// StartRecordingAfterEntryCollapse.
    /// </summary>
    private int _recordingStartVersion;
    private static readonly SKColor RecordColor = new(220, 50, 50);
    private readonly string? _recordingModeDocumentationId;

    public SimulationControlPanel(ISimulationControllable manager, IPlaybackCapable? playback = null, string? recordingModeDocumentationId = null)
    {
        _recordingModeDocumentationId = recordingModeDocumentationId;
        _manager = manager;
        _runTiming = manager as ISimulationRunTimingCapable;
        _recordingLibrary = manager as IRecordingLibraryCapable;
        _recordingController = manager as ISimulationRecordingControllable;
        Orientation = Orientation.Vertical;
        Spacing = DefaultSpacing;
        EnableDropShadow = false;
        CornerRadius = 0;
        SuppressDocumentationTooltip = true;
        _elapsedLabel = CreateElapsedLabel();
        _recordingElapsedLabel = CreateElapsedLabel();
        // Fill both readouts before the first layout so they do not start out empty.
        UpdateElapsedLabels();

        var buttonHoverFill = StyleManager.GetColor(ColorKey.ButtonOffHover);
        var borderlessButtonNormal = buttonHoverFill.WithAlpha(0);
        const float buttonIconMargin = 6f;

        _playIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.arrowtriangle.right.fill.svg");
        _playIcon.FixedWidth = IconSize;
        _playIcon.FixedHeight = IconSize;
        _playIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        // Play shows while stopped or paused, and pause shows only while running unpaused. Both
        // icons sit stacked in one panel and are switched by opacity.
        var showPlayIcon = !manager.IsSimulationRunning.Active || manager.IsPaused.Active;
        _playIcon.Opacity = showPlayIcon ? 1f : 0f;

        _pauseIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Playback_Pause.svg");
        _pauseIcon.FixedWidth = IconSize;
        _pauseIcon.FixedHeight = IconSize;
        _pauseIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);
        _pauseIcon.Opacity = showPlayIcon ? 0f : 1f;

        var playPauseIcons = new Panel
        {
            FixedWidth = IconSize,
            FixedHeight = IconSize,
            EnableDropShadow = false
        };
        playPauseIcons.AddChild(_playIcon);
        playPauseIcons.AddChild(_pauseIcon);

        // The button is bound to manager.IsPaused and gets no click handler here. Its effect
        // therefore runs through that binding, and OnIsPausedChanged does the starting, pausing
        // and resuming.
        _playPauseButton = new Button(playPauseIcons, manager.IsPaused)
        {
            FixedWidth = ButtonSize,
            FixedHeight = ButtonSize,
            CornerRadius = 4,
            Padding = new Padding(buttonIconMargin),
            OffColor = borderlessButtonNormal,
            OnColor = borderlessButtonNormal,
            OffHoverColor = buttonHoverFill,
            OnHoverColor = buttonHoverFill,
            TooltipText = showPlayIcon ? "Start simulation" : "Pause simulation"
        };

        _resetIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Arrow_Counterclockwise.svg");
        _resetIcon.FixedWidth = IconSize;
        _resetIcon.FixedHeight = IconSize;
        _resetIcon.TintColor = StyleManager.GetColor(ColorKey.IconColor);

        _resetButton = new Button(_resetIcon, null)
        {
            FixedWidth = ButtonSize,
            FixedHeight = ButtonSize,
            CornerRadius = 4,
            Padding = new Padding(buttonIconMargin),
            OffColor = borderlessButtonNormal,
            OnColor = borderlessButtonNormal,
            OffHoverColor = buttonHoverFill,
            OnHoverColor = buttonHoverFill,
            TooltipText = "Restart simulation"
        };

        // Restart has no binding and calls StartSimulation, the same call the Start button and a
        // stopped play click use.
        _resetButton.MouseClick.Subscribe(_ => manager.StartSimulation());

        // Only one readout source is subscribed: run elapsed time when available, otherwise the
        // live metric. Dispose makes the same choice when unsubscribing.
        if (_runTiming != null)
        {
            _runTiming.RunElapsedTime.PropertyChanged += OnRunElapsedTimeChanged;
        }
        else
        {
            manager.LiveMetric.PropertyChanged += OnLiveMetricChanged;
        }
        manager.IsPaused.PropertyChanged += OnIsPausedChanged;
        manager.IsSimulationRunning.PropertyChanged += OnSimulationRunningChanged;
        manager.IsRecordingMode.PropertyChanged += OnRecordingModeChanged;

        // With playback, the toggle and the SwapPanel share IsRecordingMode, switching between the
        // live row (default) and the recording panel (option). Without playback, the SwapPanel
        // keys on IsSimulationRunning instead, showing a Start button until a run begins and the
        // live row after.
        if (playback != null)
        {
            var modeToggle = new SegmentedToggle
            {
                Binding = manager.IsRecordingMode,
                FixedHeight = ModeToggleHeight,
                LeftContent = new Label("Live") { Font = LabelFont.Header2, IsEditable = false },
                RightContent = new Label("Recording") { Font = LabelFont.Header2, IsEditable = false }
            };
            // The extended documentation tooltip is attached only when a non-blank id was given.
            if (!string.IsNullOrWhiteSpace(_recordingModeDocumentationId))
            {
                modeToggle.DocumentationId = _recordingModeDocumentationId;
                modeToggle.ShowExtendedDocumentationTooltip = true;
            }

            AddChild(modeToggle);

            var swapPanel = new SwapPanel(manager.IsRecordingMode, DefaultSpacing);
            var livePanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 0f,
                HorizontalAlignment = Core.HorizontalAlignment.Stretch,
                EnableDropShadow = false
            };
            livePanel.AddChild(CreateLiveButtonRow());
            swapPanel.AddDefaultControl(livePanel);
            swapPanel.AddOptionControl(BuildRecordingPanel(manager, playback));
            AddChild(swapPanel);
        }
        else
        {
            var startToggle = new SwapPanel(manager.IsSimulationRunning, DefaultSpacing);
            startToggle.AddDefaultControl(CreateStartButton(manager));
            startToggle.AddOptionControl(CreateLiveButtonRow());

            AddChild(startToggle);
        }

        StyleManager.ColorChanged += OnColorChanged;
        // Initial sync so the icons match the manager's state at construction. Because
        // _recordingRunActive starts false, SyncRecordingRunState hides the recording readout.
        SyncLiveButtonState();
        SyncRecordingRunState();
    }

    /// <summary>
    /// Factory for both readouts. UpdateElapsedLabels always gives the two labels the same text.
    /// </summary>
    private Label CreateElapsedLabel()
    {
        return new Label(string.Empty)
        {
            Font = LabelFont.Small,
            IsEditable = false,
            Alignment = TextAlignment.Left,
            Padding = new Padding(0),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Builds the record row and, when the library capability exists, the recording list.
    /// Recordings for the active document are loaded before subscribing and before the first
    /// rebuild. The ListChanged unsubscription is registered with TrackDispose so it runs when the
    /// panel is disposed.
    /// </summary>
    private Control BuildRecordingPanel(ISimulationControllable manager, IPlaybackCapable playback)
    {
        var recordingPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = DefaultSpacing,
            HorizontalAlignment = Core.HorizontalAlignment.Stretch
        };
        recordingPanel.AddChild(CreateRecordButtonRow(manager));

        if (_recordingLibrary != null)
        {
            _recordingList = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 0f,
                HorizontalAlignment = Core.HorizontalAlignment.Stretch
            };
            recordingPanel.AddChild(_recordingList);
            _recordingLibrary.LoadRecordingsForActiveDocument();
            _recordingLibrary.Recordings.ListChanged += OnRecordingsChanged;
            TrackDispose(() => _recordingLibrary.Recordings.ListChanged -= OnRecordingsChanged);
            RebuildRecordingEntries();
        }

        return recordingPanel;
    }

    /// <summary>
    /// Discards and recreates every entry control whenever the list changes. Incrementing the
    /// activation version first drops any activation queued against the old controls. The final
    /// immediate activation reopens whichever entry is still expanded, unless the lock or mode
    /// checks in ActivateExpandedRecordingEntry prevent it.
    /// </summary>
    private void RebuildRecordingEntries()
    {
        if (_recordingList == null || _recordingLibrary == null)
        {
            return;
        }

        _recordingActivationVersion++;
        // Runs before the old controls are disposed, so collapsing extra entries here still fires
        // their old expand handlers, which clear IsLive on those entries.
        NormalizeExpandedRecordingEntries();
        foreach (var child in _recordingList.Children.ToArray())
        {
            child.Dispose();
        }
        _recordingList.Children.Clear();
        _recordingEntryContainers.Clear();
        // Forget pending deletes for entries that have already left the library.
        _pendingDeleteEntries.RemoveWhere(entry => !_recordingLibrary.Recordings.Contains(entry));

        // Separators go only between entries. Three recordings produce entry, separator, entry,
        // separator, entry.
        var firstEntry = true;
        foreach (var entry in _recordingLibrary.Recordings)
        {
            if (!firstEntry)
            {
                _recordingList.AddChild(CreateRecordingSeparator());
            }

            // The wrapper starts open. Collapsing it is the animation RequestDeleteRecording runs
            // before deleting.
            var container = new AnimatedHeightContainer(CreateRecordingEntry(entry), initiallyExpanded: true)
            {
                HorizontalAlignment = Core.HorizontalAlignment.Stretch
            };
            _recordingEntryContainers[entry] = container;
            _recordingList.AddChild(container);
            firstEntry = false;
        }

        ActivateExpandedRecordingEntry(defer: false);
        NeedsLayout?.Invoke();
        MarkDirty();
    }

    /// <summary>
    /// All three conditions must hold: this panel started the run, recording mode is on, and the
    /// simulation is running. This decides the stop icon and whether the recording readout is
    /// visible.
    /// </summary>
    private bool IsRecordingRunActive()
    {
        return _recordingRunActive && _manager.IsRecordingMode.Active && _manager.IsSimulationRunning.Active;
    }

    /// <summary>
    /// Blocks activating a recording entry while a start is pending, or while this panel's run flag
    /// is set in recording mode, so opening a clip cannot displace a recording in progress.
    /// </summary>
    private bool IsRecordingActivationLocked()
    {
        return _recordingStartPending || (_recordingRunActive && _manager.IsRecordingMode.Active);
    }

    /// <summary>
    /// Keeps the first expanded entry in list order and collapses the rest. For example, with A, B
    /// and C where B and C are expanded, B stays open and C is collapsed.
    /// </summary>
    private void NormalizeExpandedRecordingEntries()
    {
        if (_recordingLibrary == null)
        {
            return;
        }

        var keptExpanded = false;
        foreach (var existing in _recordingLibrary.Recordings)
        {
            if (!existing.IsExpanded.Active)
                continue;
            if (!keptExpanded)
            {
                keptExpanded = true;
                continue;
            }

            existing.IsExpanded.Active = false;
        }
    }

    /// <summary>
    /// Collapses every open entry and stops its playback. It returns whether anything was open, so
    /// the caller knows whether to wait for a collapse animation. Incrementing the activation
    /// version cancels activations queued for those entries.
    /// </summary>
    private bool CollapseExpandedRecordingEntries()
    {
        if (_recordingLibrary == null)
        {
            return false;
        }

        var collapsed = false;
        _recordingActivationVersion++;
        foreach (var existing in _recordingLibrary.Recordings)
        {
            if (!existing.IsExpanded.Active)
            {
                continue;
            }

            existing.IsLive.Active = false;
            existing.IsExpanded.Active = false;
            collapsed = true;
        }

        return collapsed;
    }

    /// <summary>
    /// Repeat clicks are ignored while a start is pending. The start runs immediately when nothing
    /// was open, or after the expansion animation duration when an entry had to collapse. The
    /// captured startVersion makes the callback a no-op if a mode switch or clip playback
    /// incremented _recordingStartVersion in the meantime.
    /// </summary>
    private void StartRecordingAfterEntryCollapse(ISimulationControllable manager)
    {
        if (_recordingStartPending)
        {
            return;
        }

        var collapsedExpandedEntry = CollapseExpandedRecordingEntries();
        var startVersion = ++_recordingStartVersion;
        _recordingStartPending = true;

        void StartRecording()
        {
            if (startVersion != _recordingStartVersion)
            {
                return;
            }

            // If recording mode was left during the wait, drop the pending flag without starting
            // anything.
            if (!_manager.IsRecordingMode.Active)
            {
                _recordingStartPending = false;
                SyncRecordingRunState();
                return;
            }

            // The run flag is set before the start call. When IsSimulationRunning turns true, the
            // resync in OnSimulationRunningChanged then shows the stop icon and the recording
            // readout.
            _recordingStartPending = false;
            _recordingRunActive = true;
            SyncRecordingRunState();
            // Uses the dedicated recording start when the manager has one, otherwise an ordinary
            // simulation start.
            if (_recordingController != null)
            {
                _recordingController.StartRecording();
            }
            else
            {
                manager.StartSimulation();
            }
        }

        // Nothing is animating closed, so the start can run at once.
        if (!collapsedExpandedEntry)
        {
            StartRecording();
            return;
        }

        RunAfterDelay(GetExpansionAnimationDelayMs(), StartRecording);
    }

    /// <summary>
    /// Activates the first expanded entry, but only in recording mode, when not locked, and not
    /// when the manager is a disabled analysis manager. With defer set, activation is queued with a
    /// 1 ms delay after the current event handling and can still be cancelled by a version
    /// increment. A rebuild passes false and a mode switch passes true.
    /// </summary>
    private void ActivateExpandedRecordingEntry(bool defer)
    {
        if (_recordingLibrary == null || !_manager.IsRecordingMode.Active)
        {
            return;
        }

        if (IsRecordingActivationLocked())
        {
            return;
        }
        if (_manager is IAnalysisManager analysisManager && !analysisManager.Enabled)
        {
            return;
        }

        foreach (var existing in _recordingLibrary.Recordings)
        {
            if (!existing.IsExpanded.Active)
                continue;

            if (defer)
            {
                ScheduleRecordingActivation(existing, 1);
            }
            else
            {
                _recordingLibrary.ActivateRecording(existing);
            }
            break;
        }
    }

    /// <summary>
    /// Builds an expander bound to entry.IsExpanded, with a date-and-duration header and a
    /// PlaybackControl bound to the entry's timeline position, live flag and total duration. The
    /// fourth binding is a new BooleanBinding set to false that nothing else here shares.
    /// </summary>
    private Control CreateRecordingEntry(SimulationRecordingEntry entry)
    {
        var expander = new Expander(CreateRecordingHeader(entry))
        {
            Binding = entry.IsExpanded,
            ShowArrow = false,
            HorizontalAlignment = Core.HorizontalAlignment.Stretch,
            Padding = new Padding(0),
            CornerRadius = 0,
            EnableDropShadow = false,
            Header =
            {
                Padding = new Padding(7f, 4f),
                CornerRadius = 0,
                OffColor = SKColors.Transparent,
                OnColor = SKColors.Transparent
            }
        };
        // An alpha of 42 out of 255 gives the header a faint hover tint instead of the full button
        // hover fill.
        expander.Header.OffHoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover).WithAlpha(42);
        expander.Header.OnHoverColor = StyleManager.GetColor(ColorKey.ButtonOffHover).WithAlpha(42);
        expander.Content.Padding = new Padding(7f, 0f, 7f, 4f);
        expander.Content.Spacing = DefaultSpacing;

        // The control works in the entry's own time units, and FormatLabel multiplies by
        // TimeUnitScale to get seconds. For example, with a scale of 60, a value of 2.5 becomes
        // 150 seconds, and because the scale is at least 60 it formats as hours and minutes,
        // "00:02".
        var playback = new PlaybackControl(
            entry.TimelinePosition,
            entry.IsLive,
            entry.TotalDuration,
            new BooleanBinding { Active = false })
        {
            HorizontalAlignment = Core.HorizontalAlignment.Stretch,
            ShowStartEndLabels = true,
            ShowCurrentTimeLabel = true,
            ShowPlaybackSpeed = true,
            ShowDeleteButton = true,
            TimeUnitScale = entry.TimeUnitScale,
            PlaybackDurationSeconds = entry.PlaybackDurationSeconds,
            FormatLabel = value => FormatPhysicalTime(value * entry.TimeUnitScale, entry.TimeUnitScale),
            DeleteRequested = () => RequestDeleteRecording(entry),
            PlaybackStarted = () => ActivateRecordingForPlayback(entry),
            Padding = new Padding(0f, 6f, 0f, 4f)
        };
        expander.AddChild(playback);

        // When the entry collapses, the handler cancels queued activations and stops playback by
        // clearing IsLive. When it expands, the handler closes the other entries so only one stays
        // open, then queues activation for after the expand animation unless activation is locked.
        PropertyChangedEventHandler expandedHandler = (_, e) =>
        {
            if (e.PropertyName != nameof(BooleanBinding.Active))
                return;
            if (!entry.IsExpanded.Active)
            {
                _recordingActivationVersion++;
                entry.IsLive.Active = false;
                return;
            }
            if (_recordingLibrary == null)
                return;

            // Collapsing the other entries runs their handlers, which increment
            // _recordingActivationVersion. Scheduling must therefore come after this call, or the
            // new activation's captured version would already be stale.
            CollapseOtherRecordingEntries(entry);
            if (IsRecordingActivationLocked())
            {
                return;
            }
            ScheduleRecordingActivation(entry);
        };
        entry.IsExpanded.PropertyChanged += expandedHandler;
        // Unhooks the handler when the expander is disposed, which happens on every rebuild.
        expander.TrackDispose(() => entry.IsExpanded.PropertyChanged -= expandedHandler);
        return expander;
    }

    /// <summary>
    /// Reference equality keeps only the given instance open. Each entry that is closed also has
    /// its playback stopped.
    /// </summary>
    private void CollapseOtherRecordingEntries(SimulationRecordingEntry entryToKeepExpanded)
    {
        if (_recordingLibrary == null)
        {
            return;
        }

        foreach (var existing in _recordingLibrary.Recordings)
        {
            if (!ReferenceEquals(existing, entryToKeepExpanded) && existing.IsExpanded.Active)
            {
                existing.IsLive.Active = false;
                existing.IsExpanded.Active = false;
            }
        }
    }

    /// <summary>
    /// Called when the PlaybackControl reports that playback started. Entries already removed from
    /// the library are ignored. The entry is then expanded, left as the only open entry, and
    /// activated at once without waiting for any animation.
    /// </summary>
    private void ActivateRecordingForPlayback(SimulationRecordingEntry entry)
    {
        if (_recordingLibrary == null || !_recordingLibrary.Recordings.Contains(entry))
        {
            return;
        }

        // Scrubbing or playing an existing clip is the user intent, so it wins over a
        // pending start-recording request for the newly expanded entry.
        _recordingStartVersion++;
        _recordingStartPending = false;
        _recordingActivationVersion++;
        // Clearing the run flag unlocks activation and makes the record button show its record
        // icon again after the sync below.
        _recordingRunActive = false;

        if (!entry.IsExpanded.Active)
        {
            entry.IsExpanded.Active = true;
        }
        CollapseOtherRecordingEntries(entry);
        SyncRecordingRunState();
        _recordingLibrary.ActivateRecording(entry);
    }

    /// <summary>
    /// Each entry is deleted at most once, because a second request returns while the first is
    /// still animating. Playback is stopped and the entry collapsed, then the wrapper animates
    /// closed and the delete runs in the completion callback. Membership is checked again there,
    /// since the list may have changed during the animation. Without a wrapper, the entry is
    /// deleted at once. A delete raises ListChanged, which triggers a rebuild.
    /// </summary>
    private void RequestDeleteRecording(SimulationRecordingEntry entry)
    {
        if (_recordingLibrary == null || !_recordingLibrary.Recordings.Contains(entry))
        {
            return;
        }

        if (!_pendingDeleteEntries.Add(entry))
        {
            return;
        }

        _recordingActivationVersion++;
        entry.IsLive.Active = false;
        entry.IsExpanded.Active = false;
        if (_recordingEntryContainers.TryGetValue(entry, out var container))
        {
            container.Collapse(() =>
            {
                _pendingDeleteEntries.Remove(entry);
                if (_recordingLibrary != null && _recordingLibrary.Recordings.Contains(entry))
                {
                    _recordingLibrary.DeleteRecording(entry);
                }
            });
            return;
        }

        _pendingDeleteEntries.Remove(entry);
        _recordingLibrary.DeleteRecording(entry);
    }

    /// <summary>
    /// Captures a newly incremented version. The callback does nothing if the version moved,
    /// activation became locked, or the entry was collapsed or removed. The default delay is the
    /// expansion animation, so activation waits until the expander has opened.
    /// </summary>
    private void ScheduleRecordingActivation(SimulationRecordingEntry entry, int? delayMsOverride = null)
    {
        if (_recordingLibrary == null)
        {
            return;
        }

        var version = ++_recordingActivationVersion;
        RunAfterDelay(delayMsOverride ?? GetExpansionAnimationDelayMs(), () =>
        {
            if (version != _recordingActivationVersion ||
                _recordingLibrary == null ||
                IsRecordingActivationLocked() ||
                !entry.IsExpanded.Active ||
                !_recordingLibrary.Recordings.Contains(entry))
            {
                return;
            }

            _recordingLibrary.ActivateRecording(entry);
        });
    }

    /// <summary>
    /// Converts the expansion animation duration from seconds to milliseconds, rounding up, with a
    /// minimum of 1. For example, 0.25 s gives 250 ms, and 0 gives 1 ms.
    /// </summary>
    private static int GetExpansionAnimationDelayMs()
    {
        return Math.Max(1, (int)Math.Ceiling(StyleManager.GetAnimationDuration(AnimationKey.Expansion) * 1000f));
    }

    /// <summary>
    /// Captures the caller's SynchronizationContext and, once Task.Delay completes, posts the
    /// action back to it. With no context, the action runs on the continuation's thread-pool
    /// thread.
    /// </summary>
    private static void RunAfterDelay(int delayMs, Action action)
    {
        var context = SynchronizationContext.Current;
        _ = System.Threading.Tasks.Task.Delay(delayMs).ContinueWith(_ =>
        {
            if (context != null)
            {
                context.Post(_ => action(), null);
                return;
            }

            action();
        });
    }

    /// <summary>
    /// A 1-pixel line in the icon colour at the same faint alpha of 42.
    /// </summary>
    private static Control CreateRecordingSeparator()
    {
        return new Panel
        {
            FixedHeight = 1f,
            HorizontalAlignment = Core.HorizontalAlignment.Stretch,
            BackgroundColor = StyleManager.GetColor(ColorKey.IconColor).WithAlpha(42),
            EnableDropShadow = false
        };
    }

    /// <summary>
    /// The left label shows the creation time in the "g" general short date and time format of the
    /// current culture. The duration label is hidden while the entry is expanded, when the
    /// PlaybackControl shows the times. Its handler is unhooked through TrackDispose when the
    /// header is disposed.
    /// </summary>
    private Control CreateRecordingHeader(SimulationRecordingEntry entry)
    {
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            ChildAlignment = LayoutAlignment.SpaceBetween,
            Padding = new Padding(0),
            HorizontalAlignment = Core.HorizontalAlignment.Stretch
        };

        root.AddChild(new Label(entry.CreatedAt.ToString("g"))
        {
            Font = LabelFont.Small,
            IsEditable = false,
            Padding = new Padding(0),
            Alignment = TextAlignment.Left
        });
        var durationLabel = new Label(FormatPhysicalTime(entry.Duration * entry.TimeUnitScale, entry.TimeUnitScale))
        {
            Font = LabelFont.Small,
            IsEditable = false,
            Padding = new Padding(0),
            Alignment = TextAlignment.Right,
            Visible = !entry.IsExpanded.Active
        };
        root.AddChild(durationLabel);

        PropertyChangedEventHandler expandedHandler = (_, e) =>
        {
            if (e.PropertyName != nameof(BooleanBinding.Active))
                return;
            durationLabel.Visible = !entry.IsExpanded.Active;
            root.NeedsLayout?.Invoke();
            root.MarkDirty();
        };
        entry.IsExpanded.PropertyChanged += expandedHandler;
        root.TrackDispose(() => entry.IsExpanded.PropertyChanged -= expandedHandler);

        return root;
    }

    /// <summary>
    /// Used only in the layout without playback, shown until IsSimulationRunning turns true.
    /// </summary>
    private Control CreateStartButton(ISimulationControllable manager)
    {
        var buttonHoverFill = StyleManager.GetColor(ColorKey.ButtonOffHover);

        var startButton = new Button("Start Simulation", null)
        {
            FixedHeight = ButtonSize,
            CornerRadius = 4f,
            Padding = new Padding(10f, 4f),
            OffColor = buttonHoverFill.WithAlpha(0),
            OnColor = buttonHoverFill.WithAlpha(0),
            OffHoverColor = buttonHoverFill,
            OnHoverColor = buttonHoverFill
        };
        startButton.MouseClick.Subscribe(_ => manager.StartSimulation());

        return CreateButtonRow(startButton);
    }

    /// <summary>
    /// Centred horizontal row with 4-pixel spacing, holding the buttons in argument order.
    /// </summary>
    private Panel CreateButtonRow(params Control[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4f,
            HorizontalAlignment = Core.HorizontalAlignment.Center
        };

        foreach (var button in buttons)
        {
            row.AddChild(button);
        }

        return row;
    }

    /// <summary>
    /// The record and stop icons are stacked and swapped by opacity in SyncRecordButtonState. A
    /// click while this panel's recording run is active ends the run; otherwise it starts one.
    /// </summary>
    private Control CreateRecordButtonRow(ISimulationControllable manager)
    {
        var buttonHoverFill = StyleManager.GetColor(ColorKey.ButtonOffHover);

        _recordIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Record_Circle.svg");
        _stopRecordIcon = Icon.FromEmbeddedResource("syrarix.UI.Core.Icons.Stop_Square.svg");
        var icons = new Panel { FixedWidth = RecordIconSize, FixedHeight = RecordIconSize, EnableDropShadow = false };
        foreach (var icon in new[] { _recordIcon, _stopRecordIcon })
        {
            icon.FixedWidth = RecordIconSize;
            icon.FixedHeight = RecordIconSize;
            icon.TintColor = RecordColor;
            icons.AddChild(icon);
        }

        _recordStopButton = new Button(icons, null)
        {
            FixedWidth = ButtonSize,
            FixedHeight = ButtonSize,
            CornerRadius = 4,
            Padding = new Padding(0),
            OffColor = buttonHoverFill.WithAlpha(0),
            OnColor = buttonHoverFill.WithAlpha(0),
            OffHoverColor = buttonHoverFill,
            OnHoverColor = buttonHoverFill
        };
        _recordStopButton.MouseClick.Subscribe(_ =>
        {
            if (IsRecordingRunActive())
                manager.CancelSimulation();
            else
                StartRecordingAfterEntryCollapse(manager);
        });
        SyncRecordButtonState();

        return new MetricButtonRow(_recordingElapsedLabel, _recordStopButton, null, ButtonSize);
    }

    private Control CreateLiveButtonRow()
    {
        return new MetricButtonRow(_elapsedLabel, _playPauseButton, _resetButton, ButtonSize);
    }

    /// <summary>
    /// Uses the format supplied by the run-timing capability. Without that capability it falls back
    /// to minutes and seconds.
    /// </summary>
    private string FormatElapsedTime(double seconds)
    {
        var format = _runTiming?.ElapsedTimeFormat ?? SimulationElapsedTimeFormat.MinutesSeconds;
        return format switch
        {
            SimulationElapsedTimeFormat.HoursMinutes => FormatHoursMinutes(seconds),
            SimulationElapsedTimeFormat.HoursMinutesSeconds => FormatHoursMinutesSeconds(seconds),
            _ => FormatMinutesSeconds(seconds)
        };
    }

    /// <summary>
    /// Uses hours and minutes when the unit is a minute or longer, or when the value reaches an
    /// hour, and minutes and seconds otherwise. For example, 4000 s at scale 1 gives "01:06", and
    /// 90 s gives "01:30".
    /// </summary>
    private static string FormatPhysicalTime(double seconds, double timeUnitScale)
    {
        return timeUnitScale >= 60d || seconds >= 3600d
            ? FormatHoursMinutes(seconds)
            : FormatMinutesSeconds(seconds);
    }

    /// <summary>
    /// Negative values are clamped to zero and seconds are truncated. For example, 3725 s is 62
    /// minutes, giving "01:02".
    /// </summary>
    private static string FormatHoursMinutes(double seconds)
    {
        var totalMinutes = (int)Math.Floor(Math.Max(0, seconds) / 60d);
        var hours = totalMinutes / 60;
        var remainingMinutes = totalMinutes % 60;
        return $"{hours:D2}:{remainingMinutes:D2}";
    }

    /// <summary>
    /// For example, 3725 s gives 1 hour, 2 minutes and 5 seconds, "01:02:05".
    /// </summary>
    private static string FormatHoursMinutesSeconds(double seconds)
    {
        var totalSeconds = (int)Math.Floor(Math.Max(0, seconds));
        var hours = totalSeconds / 3600;
        var minutes = totalSeconds % 3600 / 60;
        var remainingSeconds = totalSeconds % 60;
        return $"{hours:D2}:{minutes:D2}:{remainingSeconds:D2}";
    }

    /// <summary>
    /// Minutes are not wrapped at 60, so 3725 s gives "62:05".
    /// </summary>
    private static string FormatMinutesSeconds(double seconds)
    {
        var wholeSeconds = (int)Math.Floor(Math.Max(0, seconds));
        var minutes = wholeSeconds / 60;
        var remainingSeconds = wholeSeconds % 60;
        return $"{minutes:D2}:{remainingSeconds:D2}";
    }

    /// <summary>
    /// Values of a million or more use one decimal and "M", values of a thousand or more use "k",
    /// values of 100 or more are rounded to a whole number, and smaller values use one decimal. For
    /// example, 2500 gives "2.5k", 150.4 gives "150", and 12.34 gives "12.3". Negative values fall
    /// into the last branch.
    /// </summary>
    private string FormatMetric(double value)
    {
        string number;
        if (value >= 1000000)
        {
            number = $"{value / 1000000.0:F1}M";
        }
        else if (value >= 1000)
        {
            number = $"{value / 1000.0:F1}k";
        }
        else if (value >= 100)
        {
            number = $"{value:F0}";
        }
        else
        {
            number = $"{value:F1}";
        }

        var label = _manager.LiveMetricLabel;
        // Multiplier units read as "2.5x label" unless the label contains a slash. Every other
        // case reads as "label: 2.5".
        if (_manager.LiveMetricUnit == Unit.Multiplier && !label.Contains('/'))
        {
            return number + "x " + label;
        }
        return label + ": " + number;
    }

    /// <summary>
    /// Returns early until the record row has been built.
    /// </summary>
    private void SyncRecordButtonState()
    {
        if (_recordIcon == null || _stopRecordIcon == null || _recordStopButton == null)
        {
            return;
        }

        var showStop = IsRecordingRunActive();
        _recordIcon.Opacity = showStop ? 0f : 1f;
        _stopRecordIcon.Opacity = showStop ? 1f : 0f;
        _recordStopButton.TooltipText = showStop ? "Stop recording" : "Start recording";
        _recordStopButton.MarkDirty();
    }

    /// <summary>
    /// Relayout is requested only when the visibility actually changes, not on every sync.
    /// </summary>
    private void SyncRecordingRunState()
    {
        var showRecordingElapsed = IsRecordingRunActive();
        if (_recordingElapsedLabel.Visible != showRecordingElapsed)
        {
            _recordingElapsedLabel.Visible = showRecordingElapsed;
            _recordingElapsedLabel.Parent?.NeedsLayout?.Invoke();
            _recordingElapsedLabel.Parent?.MarkDirty();
        }
        SyncRecordButtonState();
    }

    private void SyncLiveButtonState()
    {
        var showPlay = !_manager.IsSimulationRunning.Active || _manager.IsPaused.Active;
        _playIcon.Opacity = showPlay ? 1f : 0f;
        _pauseIcon.Opacity = showPlay ? 0f : 1f;
        // The tooltip has three states: start when stopped, resume when paused, and pause when
        // running.
        _playPauseButton.TooltipText = !_manager.IsSimulationRunning.Active
        ? "Start simulation"
        : _manager.IsPaused.Active
            ? "Resume simulation"
            : "Pause simulation";
        _playPauseButton.MarkDirty();
    }

    private void UpdateElapsedLabels()
    {
        var value = _runTiming != null
            ? FormatElapsedTime(_runTiming.RunElapsedTime.CurrentValue)
            : FormatMetric(_manager.LiveMetric.CurrentValue);
        _elapsedLabel.Text = value;
        _recordingElapsedLabel.Text = value;
    }

    /// <summary>
    /// Refreshes at once when forced, on the first call, or when at least 0.1 s has passed.
    /// Otherwise it marks one refresh as pending and registers for animation frames, and
    /// UpdateAnimation flushes it. For example, with updates at 0.00 s and 0.03 s, the second
    /// becomes pending and a frame at 0.10 s shows the latest value, since UpdateElapsedLabels
    /// reads the current value.
    /// </summary>
    private void RequestElapsedLabelsUpdate(bool immediate = false)
    {
        var now = DateTime.UtcNow;
        var elapsedSinceUpdate = _lastStatusUpdateUtc == DateTime.MinValue
            ? double.MaxValue
            : (now - _lastStatusUpdateUtc).TotalSeconds;

        if (immediate || elapsedSinceUpdate >= StatusUpdateIntervalSeconds)
        {
            _lastStatusUpdateUtc = now;
            _statusUpdatePending = false;
            UpdateElapsedLabels();
            return;
        }

        if (_statusUpdatePending)
        {
            return;
        }

        _statusUpdatePending = true;
        AnimationManager.Register(this);
        NeedsAnimation?.Invoke();
    }

    /// <summary>
    /// Any list change, whatever its kind, leads to a full rebuild.
    /// </summary>
    private void OnRecordingsChanged(object? sender, ListChangedEventArgs e)
    {
        RebuildRecordingEntries();
    }

    private void OnRunElapsedTimeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NumericalBinding.CurrentValue) && _runTiming != null)
        {
            RequestElapsedLabelsUpdate();
        }
    }

    private void OnLiveMetricChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
        {
            RequestElapsedLabelsUpdate();
        }
    }

    /// <summary>
    /// When the run stops, the handler clears the run and pending flags so the record button
    /// reverts and entries can be activated again. The readout refreshes immediately, bypassing the
    /// throttle.
    /// </summary>
    private void OnSimulationRunningChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        if (!_manager.IsSimulationRunning.Active)
        {
            _recordingRunActive = false;
            _recordingStartPending = false;
        }
        SyncRecordingRunState();
        SyncLiveButtonState();
        RequestElapsedLabelsUpdate(immediate: true);
    }

    /// <summary>
    /// A mode switch in either direction cancels queued activations, a pending start and the run
    /// flag. The deferred activation then reopens the expanded entry only when the new mode is
    /// recording.
    /// </summary>
    private void OnRecordingModeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
            return;
        _recordingActivationVersion++;
        _recordingStartVersion++;
        _recordingStartPending = false;
        _recordingRunActive = false;
        SyncRecordingRunState();
        ActivateExpandedRecordingEntry(defer: true);
    }

    /// <summary>
    /// While stopped, IsPaused turning true, which is what a play click does, is treated as a start
    /// request. After StartSimulation, IsPaused is reset to false if it is still set. While
    /// running, the new IsPaused value selects pause or resume.
    /// </summary>
    private void OnIsPausedChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BooleanBinding.Active))
        {
            return;
        }

        if (!_manager.IsSimulationRunning.Active)
        {
            if (_manager.IsPaused.Active)
            {
                _manager.StartSimulation();
                if (_manager.IsPaused.Active)
                {
                    _manager.IsPaused.Active = false;
                }
            }
            SyncLiveButtonState();
            return;
        }

        var paused = _manager.IsPaused.Active;
        SyncLiveButtonState();
        if (paused)
        {
            _manager.PauseSimulation();
        }
        else
        {
            _manager.ResumeSimulation();
        }
        MarkDirty();
    }

    /// <summary>
    /// Only the live-row icons follow the theme colour. The record icons keep the fixed red.
    /// </summary>
    private void OnColorChanged(ColorKey key)
    {
        if (key == ColorKey.IconColor)
        {
            var icon = StyleManager.GetColor(key);
            _playIcon.TintColor = icon;
            _pauseIcon.TintColor = icon;
            _resetIcon.TintColor = icon;
            MarkDirty();
        }
    }

    /// <summary>
    /// Flushes a pending readout refresh once the interval has passed. It returns true while a
    /// refresh is still pending so that animation frames keep arriving.
    /// </summary>
    public override bool UpdateAnimation(float deltaTime)
    {
        var active = base.UpdateAnimation(deltaTime);

        if (_statusUpdatePending)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastStatusUpdateUtc).TotalSeconds >= StatusUpdateIntervalSeconds)
            {
                _lastStatusUpdateUtc = now;
                _statusUpdatePending = false;
                UpdateElapsedLabels();
            }
        }

        return active || _statusUpdatePending;
    }

    /// <summary>
    /// Mirrors the constructor's subscriptions, including the same run-timing or metric choice. The
    /// recording list handler is removed through the TrackDispose registered in
    /// BuildRecordingPanel.
    /// </summary>
    public override void Dispose()
    {
        if (_runTiming != null)
        {
            _runTiming.RunElapsedTime.PropertyChanged -= OnRunElapsedTimeChanged;
        }
        else
        {
            _manager.LiveMetric.PropertyChanged -= OnLiveMetricChanged;
        }
        _manager.IsPaused.PropertyChanged -= OnIsPausedChanged;
        _manager.IsSimulationRunning.PropertyChanged -= OnSimulationRunningChanged;
        _manager.IsRecordingMode.PropertyChanged -= OnRecordingModeChanged;
        StyleManager.ColorChanged -= OnColorChanged;
        _statusUpdatePending = false;
        AnimationManager.Unregister(this);
        base.Dispose();
    }
}
