using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Winify.Utilities
{
    /// <summary>
    /// Detects a horizontal shake of the mouse cursor.
    /// </summary>
    public sealed class GlobalShakeDetector : IDisposable
    {
        /// <summary>
        /// At 25 ms a stroke of up to 300 ms spans about twelve samples.
        /// </summary>
        private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(25);
        /// <summary>
        /// Each stroke must move at least this many pixels horizontally, summed over samples in one
        /// direction.
        /// </summary>
        private const int MinStrokePixels = 200;
        private const int RequiredStrokes = 5;
        private const double StrokeTimeoutMs = 300;
        private const double CooldownMs = 1000;
        private readonly System.Threading.Timer _timer;
        private Point _lastPosition;
        private bool _initialized;

        private int _strokeDirection;
        private int _strokeTravel;
        private long _strokeStartTimestamp;

        private int _completedStrokes;
        private long _lastStrokeTimestamp;

        private long _lastFiredTimestamp;
        private int _disposed;

        public event EventHandler ShakeDetected;
        public GlobalShakeDetector() : this(DefaultPollInterval) { }
        private readonly object _sync = new object();

        /// <param name="pollInterval">How often to sample the cursor position.</param>
        public GlobalShakeDetector(TimeSpan pollInterval)
        {
            if (pollInterval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(pollInterval));
            }

            // A repeating System.Threading.Timer ticks on a thread-pool thread, so no
            // window handle or message loop is required.
            _timer = new System.Threading.Timer(OnTick, null, pollInterval, pollInterval);
        }

        /// <summary>
        /// Runs on thread-pool threads; ticks can overlap, hence the lock around the state update.
        /// </summary>
        private void OnTick(object state)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            Point position;
            try
            {
                position = Cursor.Position;
            }
            catch (Exception)
            {
                return; // Transient failure reading the cursor; just try again next tick.
            }

            bool fired;
            lock (_sync)
            {
                fired = Update(position);
            }

            if (!fired)
            {
                return;
            }

            try
            {
                // Raised on the timer thread, so UI handlers must marshal to their own thread.
                ShakeDetected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error encountered while handling a detected shake.");
            }
        }

        /// <returns>True when the detector should report a shake.</returns>
        private bool Update(Point position)
        {
            if (!_initialized)
            {
                _initialized = true;
                _lastPosition = position;
                return false;
            }

            // Only horizontal movement counts; vertical motion is ignored entirely.
            int dx = position.X - _lastPosition.X;
            _lastPosition = position;

            // Pauses do not end a stroke; only elapsed time or a reversal does.
            if (dx == 0)
            {
                return false;
            }

            int magnitude = Math.Abs(dx);
            int direction = Math.Sign(dx);

            // A shake is a few strokes in quick succession; reset the count when the last
            // stroke is too long ago.
            if (_completedStrokes > 0 && MillisecondsSince(_lastStrokeTimestamp) > StrokeTimeoutMs)
            {
                _completedStrokes = 0;
            }

            // A direction change ends the current stroke, which counts if it travelled far
            // enough in no more than StrokeTimeoutMs.
            if (_strokeDirection == 0)
            {
                _strokeDirection = direction;
                _strokeTravel = magnitude;
                _strokeStartTimestamp = Stopwatch.GetTimestamp();
                return false;
            }

            if (direction == _strokeDirection)
            {
                // Stroke timed out, so discard the travel that occurred before the timeout 
                // and start a new one.
                if (MillisecondsSince(_strokeStartTimestamp) > StrokeTimeoutMs)
                {
                    _strokeTravel = magnitude;
                    _strokeStartTimestamp = Stopwatch.GetTimestamp();
                    return false;
                }

                _strokeTravel += magnitude;
                return false;
            }

            // The stroke being ended is judged here; the new direction's first sample starts the
            // next stroke.
            bool counted = _strokeTravel >= MinStrokePixels
                && MillisecondsSince(_strokeStartTimestamp) <= StrokeTimeoutMs;

            _strokeDirection = direction;
            _strokeTravel = magnitude;
            _strokeStartTimestamp = Stopwatch.GetTimestamp();

            if (!counted)
            {
                return false;
            }

            _completedStrokes++;
            _lastStrokeTimestamp = Stopwatch.GetTimestamp();

            if (_completedStrokes < RequiredStrokes)
            {
                return false;
            }

            // The count resets even when the cooldown suppresses the event, so another five
            // strokes are needed.
            _completedStrokes = 0;
            // On the first shake _lastFiredTimestamp is zero, so the elapsed time is huge and it
            // fires.
            if (MillisecondsSince(_lastFiredTimestamp) < CooldownMs)
            {
                return false;
            }

            _lastFiredTimestamp = Stopwatch.GetTimestamp();
            return true;
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds, e.g. 3,000,000 ticks at 10 MHz is 300 ms.
        /// </summary>
        private static double MillisecondsSince(long timestamp)
            => (Stopwatch.GetTimestamp() - timestamp) * 1000.0 / Stopwatch.Frequency;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent and lets OnTick see the flag without locking.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _timer.Dispose();
        }
    }
}
