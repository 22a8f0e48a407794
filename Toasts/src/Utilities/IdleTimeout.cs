/*
 * Polls the system-wide time since the last user input on a timer and raises Idle or Busy on every
 * tick, depending on whether that time exceeds the timeout. The timer starts in the constructor,
 * and Dispose unhooks and releases it.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;

namespace Toasts.Utilities
{
	public class IdleTimeout : IDisposable
	{
		#region Events

		public event EventHandler<EventArgs> Idle;
		public event EventHandler<EventArgs> Busy;

		#endregion

		#region Public Methods

		private IdleTimeout()
		{
		}

		public IdleTimeout(TimeSpan timeout, int checkInterval = 250)
			: this()
		{
			// The timeout must be longer than one polling interval, so with the default 250 ms
			// interval a 250 ms timeout throws.
			if (timeout.TotalMilliseconds <= checkInterval)
			{
				throw new ArgumentException("Timeout must be larger than the polling interval.");
			}

			_timeout = timeout;
			_idleTimer = new Timer()
			{
				Enabled = true,
				AutoReset = true,
				Interval = checkInterval
			};
			_idleTimer.Elapsed += IdleTimer_Elapsed;
			_idleTimer.Start();
		}

		private void IdleTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// One of the two events fires on each tick, not only when the state changes, so
			// handlers see repeated Idle or Busy calls.
			if (GetLastInputTime() > _timeout)
			{
				Idle?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				Busy?.Invoke(this, EventArgs.Empty);
			}
		}

		public void Dispose()
		{
			if (_idleTimer != null)
			{
				_idleTimer.Elapsed -= IdleTimer_Elapsed;
				_idleTimer.Dispose();
				_idleTimer = null;
			}
		}

		#endregion

		#region Timing

		[DllImport("user32.dll", SetLastError = false)]
		private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
		private struct LASTINPUTINFO
		{
			public uint cbSize;
			public uint dwTime;

			public LASTINPUTINFO(uint init)
			{
				// The Win32 call requires cbSize to hold the structure size before it is made.
				cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>();
				dwTime = init;
			}
		};

		private TimeSpan GetLastInputTime()
		{
			var input = new LASTINPUTINFO(0);
			if (GetLastInputInfo(ref input))
			{
				// dwTime is the tick count at the last input, so the difference is milliseconds
				// since input.
				return TimeSpan.FromMilliseconds(Environment.TickCount - (int)input.dwTime);
			}
			// A failed call reports zero, which the timer treats as busy.
			return TimeSpan.Zero;
		}

		#endregion

		private Timer _idleTimer;
		private TimeSpan _timeout;
	}
}
