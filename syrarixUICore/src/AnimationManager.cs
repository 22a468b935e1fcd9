/*
 * Keeps a process-wide set of animatable objects, advances each one on every Tick with a clamped
 * time step, and drops those whose update returns false. Register and Unregister calls that arrive
 * while a Tick runs go into pending lists, which are applied when the tick finishes. Frame-gap and
 * render-duration reports push a degraded-until deadline forward while non-cosmetic animations
 * exist. While that deadline lies ahead, IsDegraded is true and the normal step cap rises from 0.1
 * to 0.25 seconds. The collections and the degraded state are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using syrarix.Data;

namespace syrarix.UI.Core;

public class AnimationManager
{
    /// <summary>
    /// A gap of 1/24 s (about 41.7 ms) or more between frames counts as a stall in
    /// ReportFrameCadence.
    /// </summary>
    private static readonly TimeSpan DegradedFrameGapThreshold = TimeSpan.FromSeconds(1.0 / 24.0);
    /// <summary>
    /// A render of 50 ms or more counts as unhealthy in ReportRenderHealth, as does a skipped
    /// frame.
    /// </summary>
    private static readonly TimeSpan DegradedRenderDurationThreshold = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Each unhealthy report moves the deadline to now plus 900 ms. For example, a stall at t=0
    /// keeps IsDegraded true until t=0.9 s unless a later report pushes the deadline further.
    /// </summary>
    private static readonly TimeSpan DegradedHoldDuration = TimeSpan.FromMilliseconds(900);

    private readonly HashSet<IAnimatable> _animatables = [];
    /// <summary>
    /// Animatables flagged cosmetic. They never cause degradation and get their own step in Tick.
    /// The flag is cleared by a non-cosmetic Register, by Unregister, or by the end-of-tick flush.
    /// </summary>
    private readonly HashSet<IAnimatable> _cosmetic = [];
    /// <summary>
    /// Holds Register calls made while _isTicking is set. The end of Tick applies them after
    /// _pendingUnregistrations.
    /// </summary>
    private readonly List<IAnimatable> _pendingRegistrations = [];
    private readonly List<IAnimatable> _pendingUnregistrations = [];
    private readonly object _lock = new();
    private bool _isDegraded;
    /// <summary>
    /// Set from the moment Tick takes its snapshot until its final flush. While it is set,
    /// registration changes are queued instead of applied.
    /// </summary>
    private bool _isTicking;
    /// <summary>
    /// Degradation stays on while the clock is before this time. MinValue keeps it off until a
    /// report sets a deadline.
    /// </summary>
    private DateTime _degradedUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Counts ticks while tracing is enabled. Every 120th such tick dumps the active list.
    /// </summary>
    private int _traceTickCounter;

    private static readonly AnimationManager _instance = new();
    public static AnimationManager Instance => _instance;

    /// <summary>
    /// Counts only registered non-cosmetic animations and leaves pending ones out. HasAnyActive
    /// counts cosmetic and pending entries as well.
    /// </summary>
    public bool HasActive
    {
        get
        {
            lock (_lock)
            {
                return HasPriorityAnimationsLocked(includePending: false);
            }
        }
    }

    public bool HasAnyActive
    {
        get
        {
            lock (_lock)
            {
                return _animatables.Count > 0 || _pendingRegistrations.Count > 0;
            }
        }
    }

    /// <summary>
    /// True when at least one registered animation is not marked cosmetic,
    /// optionally counting pending registrations too.
    /// </summary>
    private bool HasPriorityAnimationsLocked(bool includePending)
    {
        if (_cosmetic.Count == 0)
        {
            // Hot path: nothing registered as cosmetic, so every active animation counts.
            return _animatables.Count > 0 || (includePending && _pendingRegistrations.Count > 0);
        }

        // Slow path: any registered animatable missing from the cosmetic set is a priority
        // animation.
        foreach (var animatable in _animatables)
        {
            if (!_cosmetic.Contains(animatable))
            {
                return true;
            }
        }

        if (includePending)
        {
            foreach (var animatable in _pendingRegistrations)
            {
                if (!_cosmetic.Contains(animatable))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool IsDegraded
    {
        get
        {
            lock (_lock)
            {
                // The flag is re-evaluated against the clock on every read, so it turns off once
                // the hold expires even if no further reports arrive.
                RefreshDegradedStateLocked(DateTime.UtcNow);
                return _isDegraded;
            }
        }
    }

    public void ReportFrameCadence(TimeSpan frameGap)
    {
        // Zero or negative gaps are ignored outright and do not refresh the degraded state.
        if (frameGap <= TimeSpan.Zero)
        {
            return;
        }

        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // A stall only counts when non-cosmetic animations, pending ones included, would
            // suffer. An idle UI, or one with only cosmetic animations, never degrades.
            if (frameGap >= DegradedFrameGapThreshold && HasAnimationsToProtectLocked())
            {
                StutterTrace.Emit("degrade.cadence", frameGap.TotalMilliseconds);
                _degradedUntilUtc = now + DegradedHoldDuration;
            }

            // Refreshing after the deadline may have moved lets the flag and the on/off trace
            // reflect the new deadline straight away.
            RefreshDegradedStateLocked(now);
        }
    }

    public void ReportRenderHealth(TimeSpan renderDuration, bool skippedFrame)
    {
        var now = DateTime.UtcNow;
        var degrade = skippedFrame || renderDuration >= DegradedRenderDurationThreshold;
        lock (_lock)
        {
            if (degrade && HasAnimationsToProtectLocked())
            {
                StutterTrace.Emit("degrade.render", renderDuration.TotalMilliseconds, skippedFrame ? "skipped" : null);
                _degradedUntilUtc = now + DegradedHoldDuration;
            }

            RefreshDegradedStateLocked(now);
        }
    }

    /// <summary>
    /// Non-cosmetic animations, pending registrations included.
    /// </summary>
    private bool HasAnimationsToProtectLocked() => HasPriorityAnimationsLocked(includePending: true);

    /// <summary>
    /// Maps non-positive, NaN and infinite steps to 0, then caps the step at 0.1, or at 0.25 while
    /// degraded. For example, 0.18 becomes 0.1 normally and stays 0.18 when degraded, and 0.4
    /// becomes 0.25.
    /// </summary>
    public float NormalizeDeltaTime(float deltaTime)
    {
        if (deltaTime <= 0 || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
        {
            return 0f;
        }

        var maxStep = IsDegraded ? 0.25f : 0.1f;
        return Math.Min(deltaTime, maxStep);
    }

    public void Register(IAnimatable animatable) => Register(animatable, false);

    /// <summary>
    /// cosmetic: the animation is purely visual. Registering with false clears a
    /// cosmetic flag left by an earlier registration of the same animatable.
    /// </summary>
    public void Register(IAnimatable animatable, bool cosmetic)
    {
        lock (_lock)
        {
            if (StutterTrace.Enabled && animatable != null)
            {
                StutterTrace.Emit("anim.register", _animatables.Count + 1, animatable.GetType().Name);
            }

            if (animatable != null)
            {
                if (cosmetic)
                {
                    _cosmetic.Add(animatable);
                }
                else
                {
                    _cosmetic.Remove(animatable);
                }
            }

            // A registration made during a tick joins _animatables only after the current updates,
            // so the animatable is first updated on the next Tick.
            if (_isTicking)
            {
                _pendingRegistrations.Add(animatable);
                return;
            }
            _animatables.Add(animatable);
        }
    }

    public void Unregister(IAnimatable animatable)
    {
        lock (_lock)
        {
            if (StutterTrace.Enabled && animatable != null)
            {
                StutterTrace.Emit("anim.unregister", _animatables.Count - 1, animatable.GetType().Name);
            }

            // The snapshot is already taken, so an animatable unregistered mid-tick can still
            // receive its update in the current tick before the flush removes it.
            if (_isTicking)
            {
                _pendingUnregistrations.Add(animatable);
                return;
            }
            _animatables.Remove(animatable);
            if (animatable != null)
            {
                _cosmetic.Remove(animatable);
            }
        }
    }

    /// <summary>
    /// Snapshots the set under the lock, calls UpdateAnimation outside it so callbacks run without
    /// holding the lock, then flushes the queued changes.
    /// </summary>
    public void Tick(float deltaTime)
    {
        // Cosmetic animations get their own step, capped at one second instead of
        // the normalized cap used for the rest.
        var cosmeticStep = float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0
            ? 0f
            : Math.Min(deltaTime, 1f);
        // For example, a delta of 0.5 gives cosmetic animations 0.5 and the rest 0.1, or 0.25
        // while degraded.
        deltaTime = NormalizeDeltaTime(deltaTime);

        IAnimatable[] snapshot;
        bool[] cosmetic;
        lock (_lock)
        {
            _isTicking = true;
            snapshot = _animatables.ToArray();
            cosmetic = new bool[snapshot.Length];
            // With no cosmetic entries the array stays all false by default, which skips every set
            // lookup.
            if (_cosmetic.Count > 0)
            {
                for (var i = 0; i < snapshot.Length; i++)
                {
                    cosmetic[i] = snapshot[i] != null && _cosmetic.Contains(snapshot[i]);
                }
            }
        }

        if (StutterTrace.Enabled && ++_traceTickCounter >= 120)
        {
            _traceTickCounter = 0;
            foreach (var animatable in snapshot)
            {
                StutterTrace.Emit("anim.active", snapshot.Length, animatable?.GetType().FullName);
            }
        }

        for (int i = 0; i < snapshot.Length; i++)
        {
            var animatable = snapshot[i];
            if (animatable == null)
            {
                continue;
            }

            // A false return ends the animation. It is queued and removed in the flush below.
            if (!animatable.UpdateAnimation(cosmetic[i] ? cosmeticStep : deltaTime))
            {
                lock (_lock)
                {
                    _pendingUnregistrations.Add(animatable);
                }
            }
        }

        lock (_lock)
        {
            _isTicking = false;
            // Removals are applied before additions, so an animatable both unregistered and
            // registered during one tick ends up registered whatever the call order.
            foreach (var delayed in _pendingUnregistrations)
            {
                _animatables.Remove(delayed);
                if (delayed != null)
                {
                    _cosmetic.Remove(delayed);
                }
            }
            _pendingUnregistrations.Clear();

            foreach (var delayed in _pendingRegistrations)
            {
                _animatables.Add(delayed);
            }
            _pendingRegistrations.Clear();
        }
    }

    private void RefreshDegradedStateLocked(DateTime nowUtc)
    {
        // The comparison is strict, so degradation is already off at exactly the deadline.
        var shouldDegrade = nowUtc < _degradedUntilUtc;
        if (shouldDegrade != _isDegraded)
        {
            // Emits a trace only on on/off transitions, not on every refresh.
            StutterTrace.Emit(shouldDegrade ? "degrade.on" : "degrade.off");
        }

        _isDegraded = shouldDegrade;
    }
}
