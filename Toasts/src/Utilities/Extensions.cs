/*
 * Extension that runs an action on a control's UI thread, marshalling it there when called from
 * another thread.
 */
using System;
using System.Windows.Forms;

namespace Toasts.Utilities
{
	public static class Extensions
	{
		public static void InvokeIfRequired<T>(this T control, Action<T> action) where T : Control
		{
			if (control.InvokeRequired)
			{
				// BeginInvoke queues the action and returns at once, so the caller does not wait.
				control.BeginInvoke(new MethodInvoker(() => { action.Invoke(control); }));
			}
			else
			{
				action.Invoke(control);
			}

		}

	}
}
