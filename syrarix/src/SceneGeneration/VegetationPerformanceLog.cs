/*
 * Collects the timing of named steps and a set of named metrics for one vegetation operation, and
 * prints a summary to the Rhino command line when the operation ends. Begin opens a scope held in
 * an AsyncLocal slot and remembers the previous scope, so scopes nest and flow into async calls;
 * Dispose restores that previous scope and writes the log. Measure and SetMetric attach to
 * whichever scope is current, and they do nothing when profiling is off or no scope is open.
 * StepTimers nest inside a scope, so each step records its own time with nested steps subtracted.
 */
using Rhino;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace syrarix.SceneGeneration
{
    internal sealed class VegetationPerformanceLog : IDisposable
    {
        private static readonly AsyncLocal<VegetationPerformanceLog> CurrentScope = new AsyncLocal<VegetationPerformanceLog>();
        private static readonly IDisposable Noop = new NoopDisposable();
        /// <summary>
        /// Profiling starts enabled only when the SYRARIX_VEGETATION_PROFILE environment variable
        /// is "1". The variable is read once when the class is first initialized, while Enabled can
        /// still be set later.
        /// </summary>
        private static readonly bool DefaultEnabled =
            string.Equals(Environment.GetEnvironmentVariable("SYRARIX_VEGETATION_PROFILE"), "1", StringComparison.OrdinalIgnoreCase);

        private readonly VegetationPerformanceLog _previous;
        private readonly Stopwatch _total = Stopwatch.StartNew();
        private readonly List<StepRecord> _steps = new List<StepRecord>();
        /// <summary>
        /// Maps a step name to its slot in _steps, so repeated measurements under the same name
        /// accumulate into one record while the list keeps first-seen order.
        /// </summary>
        private readonly Dictionary<string, int> _stepIndices = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _metrics = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _metricOrder = new List<string>();
        /// <summary>
        /// Innermost open StepTimer in this scope, used to link nested timers to their parent.
        /// </summary>
        private StepTimer _activeTimer;
        private bool _disposed = false;

        private VegetationPerformanceLog(string title)
        {
            Title = string.IsNullOrWhiteSpace(title) ? "vegetation" : title;
            // Pushes this scope. Dispose restores the saved value, so scopes are expected to be
            // disposed in reverse order of creation.
            _previous = CurrentScope.Value;
            CurrentScope.Value = this;
        }

        internal static bool Enabled { get; set; } = DefaultEnabled;

        public string Title { get; }

        public static IDisposable Begin(string title)
        {
            if (!Enabled)
                return Noop;
            return new VegetationPerformanceLog(title);
        }

        public static IDisposable BeginIfNone(string title)
        {
            // Returns the no-op when a scope already exists, letting an inner entry point reuse an
            // outer caller's scope instead of producing a separate log.
            if (!Enabled || CurrentScope.Value != null)
                return Noop;
            return Begin(title);
        }

        public static IDisposable Measure(string name)
        {
            if (!Enabled)
                return Noop;
            VegetationPerformanceLog scope = CurrentScope.Value;
            // Blank names and calls made with no open scope are ignored rather than recorded.
            return scope != null && !string.IsNullOrWhiteSpace(name)
                ? new StepTimer(scope, name)
                : Noop;
        }

        public static void SetMetric(string name, object value)
        {
            if (!Enabled)
                return;
            VegetationPerformanceLog scope = CurrentScope.Value;
            if (scope == null || string.IsNullOrWhiteSpace(name))
                return;
            // The first SetMetric for a name fixes its print position; later calls only replace
            // the value.
            if (!scope._metrics.ContainsKey(name))
                scope._metricOrder.Add(name);
            scope._metrics[name] = FormatMetricValue(value);
        }

        public void Dispose()
        {
            // Guarding against a second Dispose keeps the log from printing twice and the scope
            // slot from being reset again.
            if (_disposed)
                return;
            _disposed = true;
            _total.Stop();
            CurrentScope.Value = _previous;
            Log();
        }

        private void AddStep(string name, long elapsedTicks)
        {
            if (!_stepIndices.TryGetValue(name, out int index))
            {
                index = _steps.Count;
                _stepIndices.Add(name, index);
                _steps.Add(new StepRecord(name));
            }
            StepRecord step = _steps[index];
            step.Ticks += elapsedTicks;
            ++step.Count;
        }

        private void Log()
        {
            var builder = new StringBuilder();
            builder.Append("[Vegetation] ");
            builder.Append(Title);
            builder.Append(": total=");
            builder.Append(FormatMs(_total.ElapsedTicks));
            builder.Append(" ms");
            foreach (string name in _metricOrder)
            {
                builder.Append("; ");
                builder.Append(name);
                builder.Append('=');
                builder.Append(_metrics[name]);
            }
            WriteLine(builder.ToString());

            foreach (StepRecord step in _steps)
            {
                builder.Clear();
                builder.Append("[Vegetation]   ");
                builder.Append(step.Name);
                builder.Append(": ");
                builder.Append(FormatMs(step.Ticks));
                builder.Append(" ms");
                // A count suffix appears only for steps measured more than once; for example,
                // three 1 ms runs print as "3.000 ms (3x)".
                if (step.Count > 1)
                {
                    builder.Append(" (");
                    builder.Append(step.Count.ToString(CultureInfo.InvariantCulture));
                    builder.Append("x)");
                }
                WriteLine(builder.ToString());
            }
        }

        private static string FormatMetricValue(object value)
        {
            switch (value)
            {
                case null: return "null";
                // Doubles and floats print with at most three decimals in invariant culture, so
                // 1.23456 becomes "1.235" and 2.0 becomes "2".
                case double d: return d.ToString("0.###", CultureInfo.InvariantCulture);
                case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        private static string FormatMs(long ticks)
        {
            // Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000 ticks per
            // second, 25,000 ticks print as "2.500".
            return (ticks * 1000.0 / Stopwatch.Frequency).ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static void WriteLine(string message)
        {
            // Any failure while writing to the command line is swallowed, so logging never
            // interrupts the measured work.
            try { RhinoApp.WriteLine(message); }
            catch { }
        }

        /// <summary>
        /// Times one step and, when disposed, reports its elapsed time minus the time spent in
        /// nested timers. If an outer step runs 10 ms and contains a 4 ms inner step, the inner
        /// step records 4 ms and the outer step 6 ms.
        /// </summary>
        private sealed class StepTimer : IDisposable
        {
            private readonly VegetationPerformanceLog _scope;
            private readonly string _name;
            private readonly long _start;
            private readonly StepTimer _parent;
            private long _childTicks;
            private bool _disposed;

            public StepTimer(VegetationPerformanceLog scope, string name)
            {
                _scope = scope;
                _name = name;
                _start = Stopwatch.GetTimestamp();
                _parent = scope._activeTimer;
                scope._activeTimer = this;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                long elapsed = Stopwatch.GetTimestamp() - _start;
                // The scope's active timer is reset only if this timer is still the innermost one.
                if (ReferenceEquals(_scope._activeTimer, this))
                    _scope._activeTimer = _parent;
                _parent?.AddChildTicks(elapsed);
                // Math.Max keeps the reported self time from going negative.
                _scope.AddStep(_name, Math.Max(0L, elapsed - _childTicks));
            }

            private void AddChildTicks(long ticks)
            {
                _childTicks += ticks;
            }
        }

        private sealed class StepRecord
        {
            public StepRecord(string name)
            {
                Name = name;
            }

            public string Name { get; }
            public long Ticks { get; set; }
            public int Count { get; set; }
        }

        private sealed class NoopDisposable : IDisposable
        {
            public void Dispose() { }
        }
    }
}
