/*
 * Collects process-wide counters and elapsed times for vegetation drawing, gated by the Enabled
 * switch. Callers take a start value from Timestamp, do their work, then pass that value to
 * RecordFlush or RecordBoundingBoxPass. Those methods add the elapsed Stopwatch ticks and the
 * counts with Interlocked operations. The public properties read them back with Volatile reads,
 * Summary formats them, and Reset zeroes them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace syrarix.SceneGeneration
{
    /// <summary>
    /// Process-wide, opt-in counters for the vegetation display path. The hot
    /// paths must pay at most one boolean test when this is disabled.
    /// </summary>
    internal static class VegetationDrawTelemetry
    {
        /// <summary>
        /// Accumulated raw Stopwatch ticks, converted to milliseconds only when a property reads
        /// them.
        /// </summary>
        private static long _flushTicks;
        private static long _boundingBoxTicks;
        /// <summary>
        /// Event counts and summed per-event sizes, held as 32-bit ints while the tick totals are
        /// longs.
        /// </summary>
        private static int _flushes;
        private static int _buckets;
        private static int _instances;
        private static int _drawCalls;
        private static int _enrollments;
        private static int _boundingBoxPasses;
        private static int _boundingBoxElements;
        private static int _objectDraws;

        public static bool Enabled { get; set; }

        public static double FlushMilliseconds => TicksToMs(Volatile.Read(ref _flushTicks));
        public static double BoundingBoxMilliseconds => TicksToMs(Volatile.Read(ref _boundingBoxTicks));
        public static int Flushes => Volatile.Read(ref _flushes);
        public static int Buckets => Volatile.Read(ref _buckets);
        public static int Instances => Volatile.Read(ref _instances);
        public static int DrawCalls => Volatile.Read(ref _drawCalls);
        public static int Enrollments => Volatile.Read(ref _enrollments);
        public static int BoundingBoxPasses => Volatile.Read(ref _boundingBoxPasses);
        public static int BoundingBoxElements => Volatile.Read(ref _boundingBoxElements);
        public static int ObjectDraws => Volatile.Read(ref _objectDraws);

        /// <summary>
        /// Zeroes every counter and time so a fresh measurement window can start; Enabled is left
        /// unchanged.
        /// </summary>
        public static void Reset()
        {
            Volatile.Write(ref _flushTicks, 0);
            Volatile.Write(ref _boundingBoxTicks, 0);
            Volatile.Write(ref _flushes, 0);
            Volatile.Write(ref _buckets, 0);
            Volatile.Write(ref _instances, 0);
            Volatile.Write(ref _drawCalls, 0);
            Volatile.Write(ref _enrollments, 0);
            Volatile.Write(ref _boundingBoxPasses, 0);
            Volatile.Write(ref _boundingBoxElements, 0);
            Volatile.Write(ref _objectDraws, 0);
        }

        /// <summary>Timestamp only while enabled, avoiding API calls in the default path.</summary>
        public static long Timestamp() => Enabled ? Stopwatch.GetTimestamp() : 0;

        public static void RecordFlush(long startTimestamp, int buckets, int instances, int drawCalls)
        {
            if (!Enabled) return;
            // Elapsed time is the current timestamp minus the caller's start, both in Stopwatch
            // ticks. A single call adds one flush together with its bucket, instance and draw-call
            // totals.
            Interlocked.Add(ref _flushTicks, Stopwatch.GetTimestamp() - startTimestamp);
            Interlocked.Increment(ref _flushes);
            Interlocked.Add(ref _buckets, buckets);
            Interlocked.Add(ref _instances, instances);
            Interlocked.Add(ref _drawCalls, drawCalls);
        }

        public static void RecordEnrollment()
        {
            if (Enabled) Interlocked.Increment(ref _enrollments);
        }

        public static void RecordObjectDraw()
        {
            if (Enabled) Interlocked.Increment(ref _objectDraws);
        }

        public static void RecordBoundingBoxPass(long startTimestamp, int elements)
        {
            if (!Enabled) return;
            // Uses the same timing scheme as RecordFlush. Elements are summed, so the average per
            // pass is BoundingBoxElements divided by BoundingBoxPasses.
            Interlocked.Add(ref _boundingBoxTicks, Stopwatch.GetTimestamp() - startTimestamp);
            Interlocked.Increment(ref _boundingBoxPasses);
            Interlocked.Add(ref _boundingBoxElements, elements);
        }

        /// <summary>
        /// InvariantCulture keeps '.' as the decimal separator. The two millisecond values are
        /// rounded to one decimal, so 2.46 prints as 2.5.
        /// </summary>
        public static string Summary()
            => string.Format(CultureInfo.InvariantCulture,
                "flushes={0} flushMs={1:0.0} buckets={2} instances={3} drawCalls={4} enrollments={5} objectDraws={6} bboxPasses={7} bboxMs={8:0.0} bboxElements={9}",
                Flushes, FlushMilliseconds, Buckets, Instances, DrawCalls, Enrollments, ObjectDraws,
                BoundingBoxPasses, BoundingBoxMilliseconds, BoundingBoxElements);

        /// <summary>
        /// Stopwatch.Frequency is ticks per second. With a frequency of 10,000,000, 25,000 ticks
        /// give 25,000 × 1000 / 10,000,000 = 2.5 ms.
        /// </summary>
        private static double TicksToMs(long ticks)
            => ticks * 1000.0 / Stopwatch.Frequency;
    }
}
