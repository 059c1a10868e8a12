using System.Windows;

namespace ControlLibrary.Popups
{
	/// <summary>
	/// The program's progress window, with what the drivers call: whether it is shown, and Hide
	/// (before a driver shows an error of its own). Showing it is the host program's part, which
	/// is not in the repo, so here it is never shown.
	/// </summary>
	public static class ProgressBarDialog
	{
		private static Window _window;

		public static bool IsShown
		{
			get { return _window != null && _window.IsVisible; }
		}

		public static void Hide()
		{
			if (_window != null)
				_window.Hide();
		}
	}
}
