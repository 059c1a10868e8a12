using System;
using System.Windows.Input;

namespace Utilities.MVVM
{
	/// <summary>
	/// A command that runs the given action with the command parameter. Without a predicate it
	/// can always execute.
	/// </summary>
	public class ObjectRelayCommand : ICommand
	{
		private readonly Action<object> _execute;
		private readonly Predicate<object> _canExecute;

		public ObjectRelayCommand(Action<object> execute)
			: this(execute, null)
		{
		}

		public ObjectRelayCommand(Action<object> execute, Predicate<object> canExecute)
		{
			if (execute == null)
				throw new ArgumentNullException("execute");
			_execute = execute;
			_canExecute = canExecute;
		}

		public bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			_execute(parameter);
		}

		/// <summary>
		/// WPF asks again whenever its command manager suggests it, so bound controls follow the
		/// predicate.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}
	}
}
