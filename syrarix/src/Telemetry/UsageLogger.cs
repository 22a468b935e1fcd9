using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino.Commands;
using Rhino.Input;
using syrarix.Data;
using syrarix.Data.Interfaces;
using syrarix.Utils;

namespace syrarix.Telemetry
{
    /// <summary>
    /// Records interactions for the analytics report. Plain (non-hot-path) counts go straight into a
    /// ConcurrentDictionary; per-slider (throttled) interactions are buffered in a pending ConcurrentDictionary
    /// and merged here by a background timer, so continuous edits carry no locking cost.
    /// </summary>
    public sealed class UsageLogger : IUsageLogger
    {
        public static UsageLogger Instance { get; } = new UsageLogger();

        /// <summary>
        /// The merge timer period; throttled interactions and time windows reach the totals at most
        /// about this long after they happen, unless a snapshot flushes them sooner.
        /// </summary>
        const int FLUSH_INTERVAL_MS = 1000;

        // Event names are sanitised before they become a count key, pending-entry key, or a reported element:
        // a bounded, [A-Za-z0-9_] identifier. A throttled slider only contributes its (fixed) event name, so
        // continuous edits do not flood the dictionaries; the length and allowed-character checks below are
        // defence in depth on top of that.
        const int MAX_EVENT_NAME_LEN = 128;
        /// <summary>
        /// Cap on distinct keys in one snapshot; counts and _Time entries share it, so once counts
        /// fill it no time entries are reported.
        /// </summary>
        const int MAX_INTERACTION_KEYS = 500;
        /// <summary>
        /// Saturation ceiling for a single count, applied when logging and again when the snapshot
        /// is built.
        /// </summary>
        const int MAX_INTERACTION_VALUE = 2_000_000;
        /// <summary>
        /// An event-free minute still counts as active when the last keyboard or mouse input was at
        /// most 90 seconds ago, and only while a time window is open or an analysis is running.
        /// </summary>
        const uint LAST_INPUT_RECENT_MS = 90000;

        /// <summary>
        /// The first character must be a letter or digit and up to 127 more may follow, so a match
        /// is 1 to 128 characters long; an underscore can never lead a name.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex _eventNameRegex =
            new System.Text.RegularExpressions.Regex(
                $"^[A-Za-z0-9][A-Za-z0-9_]{{0,{MAX_EVENT_NAME_LEN - 1}}}$",
                System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// True when <paramref name="name"/> is a non-null, non-empty string of at most
        /// <see cref="MAX_EVENT_NAME_LEN"/> characters, all within [A-Za-z0-9_].
        /// </summary>
        public static bool IsValidEventName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // This length check runs before the regex, so an overlong name is rejected without
            // being scanned.
            if (name.Length > MAX_EVENT_NAME_LEN)
            {
                return false;
            }

            return _eventNameRegex.IsMatch(name);
        }

        // Plain counts (actions, non-hot interactions).
        readonly ConcurrentDictionary<string, int> _usageCounts = new ConcurrentDictionary<string, int>();
        // Names of throttled (per-slider) interactions awaiting a merge into _usageCounts.
        readonly ConcurrentDictionary<string, byte> _pendingEntries = new ConcurrentDictionary<string, byte>();

        // Time-on-interaction: accumulated active time per named event.
        readonly ConcurrentDictionary<string, TimeSpan> _usageTimes = new ConcurrentDictionary<string, TimeSpan>();
        /// <summary>
        /// Nothing in this class adds to _pendingTimes, so Flush only drains entries that are
        /// already present.
        /// </summary>
        readonly ConcurrentDictionary<string, TimeSpan> _pendingTimes = new ConcurrentDictionary<string, TimeSpan>();
        /// <summary>
        /// Keys here are the open time windows ("&lt;EventName&gt;_Time"), each mapped to the UTC
        /// moment it opened; every active minute adds one minute to every key.
        /// </summary>
        readonly ConcurrentDictionary<string, DateTime> _activeTimes = new ConcurrentDictionary<string, DateTime>();
        // Windows closed by Unregister; one opens again when its owner registers while its binding is still active.
        readonly ConcurrentDictionary<string, byte> _unregisteredTimes = new ConcurrentDictionary<string, byte>();

        // Per-instance binding subscriptions, keyed by the attributed instance.
        readonly ConcurrentDictionary<object, List<(INotifyPropertyChanged binding, PropertyChangedEventHandler handler)>> _subscriptions
            = new ConcurrentDictionary<object, List<(INotifyPropertyChanged binding, PropertyChangedEventHandler handler)>>();

        readonly Timer _flushTimer;
        /// <summary>
        /// Zero means no minute is open yet; the first Flush after BeginSession sets it without
        /// classifying anything.
        /// </summary>
        long _openMinute;                 // minute (UTC, ticks/TimeSpan.TicksPerMinute) the session is currently in
        long _creditedMinute = -1;        // last minute classified, so each minute is classified only once
        int _activeMinutes;               // integer one-minute active buckets
        /// <summary>
        /// Volatile because it is set by callers and interaction handlers and read or cleared on
        /// the timer thread.
        /// </summary>
        volatile bool _eventsThisMinute;  // any event recorded in the open minute?
        volatile bool _suppressed;        // true while suppressed; records nothing

        // ----- Suppression -------------------------------------------------

        /// <summary>
        /// Stop recording until <see cref="Resume"/> is called.
        /// </summary>
        public void Suppress()
        {
            _suppressed = true;
        }

        /// <summary>Discard anything pending and resume recording.</summary>
        public void Resume()
        {
            // Throttled interactions may have been buffered meanwhile; don't let one reach the next report.
            _pendingEntries.Clear();
            // Pending entries are cleared before the flag drops, so nothing buffered while
            // suppressed gets merged; plain counts recorded before Suppress are kept.
            _suppressed = false;
        }

        // Construction starts the background merge timer that folds per-slider interactions into counts.
        UsageLogger()
        {
            // The timer first fires one interval after construction and then every interval; it
            // stays referenced by _flushTimer for the life of the singleton.
            _flushTimer = new Timer(
                Flush,
                null,
                FLUSH_INTERVAL_MS,
                FLUSH_INTERVAL_MS);
        }

        /// <summary>
        /// Records a discrete user action to the usage report.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <b>Name rules.</b> Names are a bounded identifier (at most
        /// <see cref="MAX_EVENT_NAME_LEN"/> characters) with every character within
        /// <c>[A-Za-z0-9_]</c>. Empty, too-long, or out-of-set names are ignored, not recorded.
        /// </para>
        /// <para>
        /// <b>Hot path.</b> Call this from actions only — never per-drag/per-tick events. For a
        /// continuously edited slider, use the <i>throttled</i> path instead, which buffers the
        /// interaction and merges it on the background timer.
        /// </para>
        /// </remarks>
        public void Log(string eventName)
        {
            if (_suppressed) return;

            if (!IsValidEventName(eventName)) return;

            // Saturate at MAX_INTERACTION_VALUE so repeated calls cannot drive an entry arbitrarily large.
            _usageCounts.AddOrUpdate(eventName, 1,
                (_, oldValue) => Math.Min(oldValue + 1, MAX_INTERACTION_VALUE));

            _eventsThisMinute = true;   // minute-level evidence that the user was active
        }

        /// <summary>
        /// Bucket a throttled-property change under its attribute event name. Keyed on the name alone so the
        /// report stays bounded under continuous drags; the merge only touches counts.
        /// </summary>
        public void LogThrottled(string eventName)
        {
            if (_suppressed) return;

            if (!IsValidEventName(eventName)) return;

            // The key is the event name alone, so any number of changes within one flush interval
            // merge as a single interaction.
            _pendingEntries[eventName] = 0; // 0 => count one interaction for this named entry
            _eventsThisMinute = true;
        }

        /// <summary>
        /// Attributes every [LogUsage] property on <paramref name="instance"/> whose value implements
        /// <see cref="INotifyPropertyChanged"/>, by listening to its PropertyChanged event. Subscriptions are
        /// kept so they can be removed deterministically via <see cref="Unregister"/> when the owner is closed.
        ///
        /// <para>
        /// Only the <c>Active</c>, <c>CurrentValue</c>, <c>Color</c> and <c>Stops</c> property changes are
        /// counted; each is buffered as one throttled interaction. For a <see cref="BooleanBinding"/>, an
        /// <c>Active</c> change also starts or stops the time-on-interaction window of the event.
        /// </para>
        /// </summary>
        public void Register(object instance)
        {
            if (instance == null)
            {
                return;
            }

            // Registering the same instance twice does nothing, so it cannot subscribe twice and
            // double count.
            if (_subscriptions.ContainsKey(instance))
            {
                return;
            }

            List<(INotifyPropertyChanged binding, PropertyChangedEventHandler handler)> subs
                = new List<(INotifyPropertyChanged binding, PropertyChangedEventHandler handler)>();

            PropertyInfo[] properties = instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo property in properties)
            {
                LogUsageAttribute attribute = property.GetCustomAttribute<LogUsageAttribute>();

                if (attribute == null
                    || !IsValidEventName(attribute.EventName))
                {
                    continue;
                }

                object? bindingObject;

                try
                {
                    // A getter that throws only skips that property and does not stop the others
                    // from registering.
                    bindingObject = property.GetValue(instance);
                }
                catch
                {
                    continue;
                }

                if (bindingObject is not INotifyPropertyChanged notifier)
                {
                    continue;
                }

                // The handler captures the binding and its attribute, so every change is credited
                // to that property's event name.
                PropertyChangedEventHandler handler = (sender, e) =>
                {
                    // Suppression is checked when the event fires, so handlers stay attached while
                    // suppressed but record nothing.
                    if (_suppressed) return;

                    _eventsThisMinute = true;

                    // A BooleanBinding's Active state opens or closes the time window of its event.
                    if (e.PropertyName == "Active")
                    {
                        if (bindingObject is BooleanBinding boolBinding)
                        {
                            // The window key adds a "_Time" suffix; the snapshot still has to
                            // accept that key as a valid event name, so the base name must leave
                            // room for the suffix within 128 characters.
                            string activeTimeKey = attribute.EventName + "_Time";

                            if (boolBinding.Active)
                            {
                                // Switching on again only restamps the window; accumulated time
                                // comes from active-minute credits, not from this timestamp.
                                _activeTimes[activeTimeKey] = DateTime.UtcNow;
                            }
                            else
                            {
                                // Removing the key closes the window; time already credited in
                                // _usageTimes is kept.
                                _activeTimes.TryRemove(activeTimeKey, out _);
                            }
                        }

                        _pendingEntries[attribute.EventName] = 0; // 0 => count one interaction
                        return;
                    }

                    if (e.PropertyName == "CurrentValue"
                        || e.PropertyName == "Color"
                        || e.PropertyName == "Stops")
                    {
                        _pendingEntries[attribute.EventName] = 0; // throttled
                        return;
                    }
                };

                notifier.PropertyChanged += handler;
                subs.Add((notifier, handler));

                if (bindingObject is BooleanBinding { Active: true }
                    && _unregisteredTimes.TryRemove(attribute.EventName + "_Time", out _))
                {
                    _activeTimes[attribute.EventName + "_Time"] = DateTime.UtcNow;
                }
            }

            // An instance with no attributed bindings is not stored, so a later Register call
            // scans it again.
            if (subs.Count > 0)
            {
                _subscriptions[instance] = subs;
            }
        }

        /// <summary>
        /// Removes every attribution subscription recorded for <paramref name="instance"/>, so this
        /// logger no longer holds a reference to the owner's bindings. Per-binding errors are swallowed.
        /// </summary>
        public void Unregister(object instance)
        {
            if (instance == null)
            {
                return;
            }

            // TryRemove detaches the list first, so if Unregister runs twice at once only one call
            // unsubscribes.
            if (!_subscriptions.TryRemove(instance, out List<(INotifyPropertyChanged binding, PropertyChangedEventHandler handler)>? subs))
            {
                return;
            }

            // Close any time window still open for this owner's boolean bindings.
            foreach (PropertyInfo property in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                LogUsageAttribute attribute = property.GetCustomAttribute<LogUsageAttribute>();

                if (attribute == null
                    || !IsValidEventName(attribute.EventName))
                {
                    continue;
                }

                try
                {
                    if (property.GetValue(instance) is BooleanBinding boolBinding && boolBinding.Active
                        && _activeTimes.TryRemove(attribute.EventName + "_Time", out _))
                    {
                        _unregisteredTimes[attribute.EventName + "_Time"] = 0;
                    }
                }
                catch
                {
                }
            }

            foreach ((INotifyPropertyChanged binding, PropertyChangedEventHandler handler) in subs)
            {
                try
                {
                    binding.PropertyChanged -= handler;
                }
                catch (Exception)
                {
                }
            }
        }

        // Returns a consistent snapshot of all interaction counts. This flushes first, so interactions
        // still pending since the last timer tick are included.
        // It also classifies the minute the session is currently in.
        public Dictionary<string, int> GetSnapshot()
        {
            // Flushing first folds in buffered interactions; crediting the current minute means a
            // snapshot taken mid-minute includes that minute.
            Flush(null);
            CreditMinuteIfPresent(MinuteOf(DateTime.UtcNow));

            Dictionary<string, int> snapshot = new Dictionary<string, int>(_usageCounts.Count + _usageTimes.Count);

            foreach (KeyValuePair<string, int> pair in _usageCounts)
            {
                if (!IsValidEventName(pair.Key)) continue;
                if (snapshot.Count >= MAX_INTERACTION_KEYS) break;
                snapshot[pair.Key] = Math.Min(pair.Value, MAX_INTERACTION_VALUE);
            }

            // Named time-on-interaction windows share the snapshot under <Name>_Time (the shared cap bounds both).
            foreach (KeyValuePair<string, TimeSpan> pair in _usageTimes)
            {
                if (!IsValidEventName(pair.Key)) continue;
                if (snapshot.Count >= MAX_INTERACTION_KEYS) break;
                // Seconds are truncated and capped at 2,000,000; a window under one second is left
                // out.
                int seconds = (int)Math.Min(pair.Value.TotalSeconds, 2_000_000);
                if (seconds > 0) snapshot[pair.Key] = seconds;
            }

            return snapshot;
        }

        /// <summary>
        /// Total active seconds: the number of one-minute UTC slots credited as active, times 60.
        /// The minute containing <paramref name="utcNow"/> is classified before reading.
        /// </summary>
        public int GetActiveSeconds(DateTime utcNow)
        {
            Flush(null); // pick up anything attributed since the last timer tick
            // This credits the current minute as it stands now; because each minute is classified
            // once, events later in the same minute no longer change the result.
            CreditMinuteIfPresent(MinuteOf(utcNow));

            const int SECONDS_PER_MINUTE = 60;

            int seconds = _activeMinutes * SECONDS_PER_MINUTE;

            // Guards the int product against going negative; 35,791,395 active minutes or more
            // would overflow 60 times the count.
            return seconds < 0 ? 0 : seconds;
        }

        /// <summary>
        /// Open a new measurement window for active-minute tracking.
        /// </summary>
        public void BeginSession()
        {
            // Resetting _creditedMinute to -1 lets the current minute be classified again in the
            // new session.
            _openMinute = 0;
            _creditedMinute = -1;
            _activeMinutes = 0;
            _eventsThisMinute = false;
        }

        /// <summary>
        /// Background merge: fold throttled interactions and pending time windows into the totals, then
        /// advance minute-slot tracking. When the minute changes, the previous open minute is classified.
        /// </summary>
        void Flush(object? state)
        {
            try
            {
                var now = DateTime.UtcNow;

                // Discrete throttled interactions fold into the plain counts.
                if (!_pendingEntries.IsEmpty)
                {
                    // Keys are copied and then the dictionary is cleared; a name added between the
                    // two calls is lost for that tick.
                    string[] names = _pendingEntries.Keys.ToArray();
                    _pendingEntries.Clear();

                    foreach (string name in names)
                    {
                        // Unlike Log, the merge does not saturate at MAX_INTERACTION_VALUE; the
                        // snapshot applies the cap when reading.
                        _usageCounts.AddOrUpdate(name, 1,
                            (_, oldValue) => oldValue + 1);
                    }
                }

                // Drain time-on-interaction windows.
                if (!_pendingTimes.IsEmpty)
                {
                    string[] times = _pendingTimes.Keys.ToArray();

                    foreach (string name in times)
                    {
                        if (!_pendingTimes.TryRemove(name, out TimeSpan duration)) continue;

                        _usageTimes.AddOrUpdate(name, duration, (_, old) => old + duration);
                    }
                }

                long minute = MinuteOf(now);

                // The first tick after BeginSession only opens a minute, so no minute is credited
                // for the time before the session began.
                if (_openMinute == 0)
                {
                    _openMinute = minute;
                }
                else if (minute != _openMinute)
                {
                    // Classifies the minute that just ended, then clears the flag so events from
                    // that minute do not count toward the next one.
                    CreditMinuteIfPresent(_openMinute);
                    _openMinute = minute;
                    _eventsThisMinute = false;
                }
            }
            catch (Exception)
            {
                // The timer must never throw into the ThreadPool.
            }
        }

        /// <summary>
        /// Classify <paramref name="minute"/> once. It counts as active when an event was recorded in it, or,
        /// while a time window is open or an analysis is running, when user input was recent. Each active
        /// minute also adds one minute to every open time window.
        /// </summary>
        void CreditMinuteIfPresent(long minute)
        {
            // Keeps each minute to one credit when the timer and snapshot or active-seconds reads
            // reach the same minute.
            if (minute == _creditedMinute)
            {
                return; // already classified this minute
            }

            bool present = _eventsThisMinute; // any event recorded during the minute
            if (!present)
            {
                if (!_activeTimes.IsEmpty || IsAnalysisBusy())
                {
                    present = LastInputIsRecent();
                }
            }

            // The minute is marked classified even when idle, so a later event in the same minute
            // cannot credit it.
            _creditedMinute = minute;

            if (!present)
            {
                return;
            }

            _activeMinutes++;

            if (_activeTimes.IsEmpty)
            {
                return;
            }

            // Every open time window gains the minute's full slot, exactly once.
            TimeSpan tick = TimeSpan.FromMinutes(1);

            // For example, a window open across three active minutes gains 180 seconds.
            foreach (string name in _activeTimes.Keys)
            {
                _usageTimes.AddOrUpdate(name, tick, (_, old) => old + tick);
            }
        }

        /// <summary>
        /// Integer minute slot index for the given UTC moment.
        /// </summary>
        static long MinuteOf(DateTime utcNow) => utcNow.Ticks / TimeSpan.TicksPerMinute;

        /// <summary>
        /// True when the system reports keyboard or mouse activity within the last <see cref="LAST_INPUT_RECENT_MS"/>
        /// milliseconds. Used to distinguish a worked-on-but-event-free minute from an idle one.
        /// </summary>
        static bool LastInputIsRecent()
        {
            try
            {
                // If idle time cannot be read, or reading it throws, the minute is treated as
                // idle.
                return Win32Helpers.TryGetMillisecondsSinceLastInput(out uint idleMs) && idleMs <= LAST_INPUT_RECENT_MS;
            }
            catch
            {
                return false;
            }
        }

        static bool IsAnalysisBusy()
        {
            try
            {
                return SyrarixData.InitializedAnalysisManagerCollection?.IsSimulationRunning == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Detach every subscription, drop pending/total counts, and open a fresh measurement window.
        /// </summary>
        public void Reset()
        {
            // Detach every attribution subscription.
            foreach (KeyValuePair<object, List<(INotifyPropertyChanged binding, PropertyChangedEventHandler handler)>> kvp in _subscriptions.ToArray())
            {
                // Clearing afterwards, rather than removing while iterating, works on the ToArray
                // copy.
                _ = kvp.Key;

                foreach ((INotifyPropertyChanged binding, PropertyChangedEventHandler handler) sub in kvp.Value)
                {
                    try
                    {
                        sub.binding.PropertyChanged -= sub.handler;
                    }
                    catch
                    {
                    }
                }
            }

            _subscriptions.Clear();

            // Drop plain + pending counts; the next window measures from zero.
            _pendingEntries.Clear();
            _usageCounts.Clear();
            _activeTimes.Clear();
            _unregisteredTimes.Clear();
            _pendingTimes.Clear();
            _usageTimes.Clear();
            // BeginSession also resets minute tracking, so totals and active minutes restart
            // together.
            BeginSession();
        }
    }
}
