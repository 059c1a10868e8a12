using System;
using System.Diagnostics;
using System.Threading;

namespace Winapi32Utils
{
	public static class User32Utils
	{
		/// <summary>
		/// The enabled dialog (popup window) that the owner window has open; IntPtr.Zero when
		/// there is none.
		/// </summary>
		public static IntPtr GetDialogHandle(IntPtr owner)
		{
			IntPtr popup = User32.GetWindow(owner, User32.GW_ENABLEDPOPUP);
			// Without a popup GetWindow answers the owner itself.
			return popup == owner ? IntPtr.Zero : popup;
		}

		/// <summary>
		/// Waits up to timeoutSec seconds for a top-level window of the class with the caption,
		/// made by the thread or the process with the given id; IntPtr.Zero when none comes.
		/// </summary>
		public static IntPtr WaitForWindowHandleByCaption(string className, string caption, uint threadOrProcessId, uint timeoutSec)
		{
			var watch = Stopwatch.StartNew();
			do
			{
				IntPtr window = IntPtr.Zero;
				while ((window = User32.FindWindowEx(IntPtr.Zero, window, className, caption)) != IntPtr.Zero)
				{
					uint processId;
					uint threadId = User32.GetWindowThreadProcessId(window, out processId);
					if (threadId == threadOrProcessId || processId == threadOrProcessId)
						return window;
				}
				Thread.Sleep(200);
			}
			while (watch.Elapsed.TotalSeconds < timeoutSec);
			return IntPtr.Zero;
		}
	}
}
