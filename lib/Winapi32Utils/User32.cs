/*
 * Wraps user32 window calls: SendMessage and PostMessage take int arguments and pass them as
 * IntPtr to private imports, and internal imports let User32Utils find windows and their popups.
 */
using System;
using System.Runtime.InteropServices;

namespace Winapi32Utils
{
	public static class User32
	{
		public const uint WM_CLOSE = 0x0010;

		internal const uint GW_ENABLEDPOPUP = 6;

		/// <summary>
		/// The IntPtr casts pick the extern overload, not this one; SendMessage waits until the
		/// window's thread has handled the message.
		/// </summary>
		public static IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam)
		{
			return SendMessage(hWnd, msg, (IntPtr)wParam, (IntPtr)lParam);
		}

		/// <summary>
		/// PostMessage only queues the message and returns whether it was queued.
		/// </summary>
		public static bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam)
		{
			return PostMessage(hWnd, msg, (IntPtr)wParam, (IntPtr)lParam);
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		internal static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		internal static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

		[DllImport("user32.dll")]
		internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
	}
}
