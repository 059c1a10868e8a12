namespace ControlLibrary.Popups
{
	/// <summary>
	/// The program's progress window, with what the drivers call: whether it is shown, and Hide
	/// (before a driver shows an error of its own). Showing it is the host program's part, which
	/// is not in the repo, so here it is never shown.
	/// </summary>
	public static class ProgressBarDialog
	{
		public static bool IsShown
		{
			get { return false; }
		}

		public static void Hide()
		{
		}
	}
}
