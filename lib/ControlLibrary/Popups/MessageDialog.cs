using System.Windows;

namespace ControlLibrary.Popups.MessageBox
{
	/// <summary>
	/// The buttons of a question; the values are WPF's own.
	/// </summary>
	public enum MessageDialogButton
	{
		YesNo = MessageBoxButton.YesNo
	}

	/// <summary>
	/// The button the user chose; the values are WPF's own.
	/// </summary>
	public enum MessageDialogResult
	{
		None = MessageBoxResult.None,
		OK = MessageBoxResult.OK,
		Yes = MessageBoxResult.Yes,
		No = MessageBoxResult.No
	}

	/// <summary>
	/// Modal message boxes of the program, shown by WPF. Call them on the UI thread.
	/// </summary>
	public static class MessageDialog
	{
		private const string ErrorCaption = "Ошибка";

		public static MessageDialogResult Show(string message, string caption)
		{
			return (MessageDialogResult)System.Windows.MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
		}

		public static MessageDialogResult ShowError(string message)
		{
			return ShowError(message, ErrorCaption);
		}

		public static MessageDialogResult ShowError(string message, string caption)
		{
			return (MessageDialogResult)System.Windows.MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public static MessageDialogResult AskQuestion(string message, string caption, MessageDialogButton button)
		{
			return (MessageDialogResult)System.Windows.MessageBox.Show(message, caption, (MessageBoxButton)button, MessageBoxImage.Question);
		}
	}
}
