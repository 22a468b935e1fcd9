using System;
using System.Threading;

namespace syrarix
{
    /// <summary>
    /// Ticks about thirty times a second while a daylight study publishes frames, so the display
    /// pulls the newest frame at a steady pace. A tick that throws is handed to onException and the
    /// pacer goes on.
    /// </summary>
    internal sealed class DaylightDisplayPacer : IDisposable
    {
        private const int IntervalMilliseconds = 33;
        private readonly Action _tick;
        private readonly Action<Exception> _onException;
        private readonly Timer _timer;
        private int _disposed;

        internal DaylightDisplayPacer(Action tick, bool startActive = true, Action<Exception> onException = null)
        {
            _tick = tick;
            _onException = onException;
            _timer = new Timer(_ => Tick(), null, startActive ? IntervalMilliseconds : Timeout.Infinite, IntervalMilliseconds);
        }

        private void Tick()
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
            try
            {
                _tick();
            }
            catch (Exception ex)
            {
                _onException?.Invoke(ex);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _timer.Dispose();
        }
    }
}
