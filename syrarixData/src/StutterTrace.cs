/*
 * Records timestamped tag, value and aux events into a preallocated array while enabled, and
 * writes them out as CSV on request. Enable allocates a fresh buffer, resets the slot counter and
 * fixes the start time, so calling it again discards earlier events. Emit lets concurrent callers
 * each claim a distinct slot and drops events once the array is full. DumpCsv converts ticks to
 * milliseconds from that start.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace syrarix.Data;

/// <summary>
/// Lock-free diagnostic tracer for input stutter investigation.
/// Disabled by default; while disabled, Emit returns immediately.
///
/// All timestamps are Stopwatch ticks, reported relative to the moment Enable() was called.
/// </summary>
public static class StutterTrace
{
    private struct Entry
    {
        public long Ticks;
        public string Tag;
        public double Value;
        public string Aux;
    }

    private const int Capacity = 1_048_576; // 1M entries — further entries are dropped
    private static Entry[] _entries;
    private static int _index;
    private static long _startTicks;

    public static bool Enabled = false;

    public static void Enable()
    {
        _entries = new Entry[Capacity];
        _index = 0;
        _startTicks = Stopwatch.GetTimestamp();
        Enabled = true;
    }

    public static void Disable()
    {
        Enabled = false;
    }

    public static void Emit(string tag, double value = 0, string aux = null)
    {
        if (!Enabled) return;
        var e = _entries;
        // Enabled is a public field and can be set true without Enable, so the buffer may still be
        // missing here.
        if (e == null) return;
        // The atomic increment gives each caller its own slot, and subtracting one makes the new
        // count a zero-based index.
        int i = Interlocked.Increment(ref _index) - 1;
        if (i >= e.Length) return;
        e[i].Ticks = Stopwatch.GetTimestamp();
        e[i].Tag = tag;
        e[i].Value = value;
        e[i].Aux = aux;
    }

    public static double NowMs() =>
        (Stopwatch.GetTimestamp() - _startTicks) * 1000.0 / Stopwatch.Frequency;

    public static void DumpCsv(string path)
    {
        var e = _entries;
        if (e == null) return;
        // The counter keeps rising as events are dropped, so it is capped at the array length.
        int n = Math.Min(Volatile.Read(ref _index), e.Length);
        double msPerTick = 1000.0 / Stopwatch.Frequency;
        using var sw = new StreamWriter(path, false);
        sw.WriteLine("t_ms,tag,value,aux");
        for (int i = 0; i < n; i++)
        {
            var item = e[i];
            // Skips slots claimed but not yet written, or emitted with a null tag.
            if (item.Tag == null) continue;
            // With a frequency of 10,000,000 ticks per second, an entry 25,000 ticks after Enable
            // gives 2.5 ms.
            double tMs = (item.Ticks - _startTicks) * msPerTick;
            sw.WriteLine($"{tMs.ToString("0.###", CultureInfo.InvariantCulture)},{item.Tag},{item.Value.ToString("0.####", CultureInfo.InvariantCulture)},{item.Aux}");
        }
    }
}
