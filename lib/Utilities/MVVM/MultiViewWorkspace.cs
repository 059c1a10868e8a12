using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;

namespace Utilities.MVVM
{
	/// <summary>
	/// The view model of a WPF view: it makes its view on first use and is the view's DataContext.
	/// </summary>
	public abstract class MultiViewWorkspace<TView> : INotifyPropertyChanged
		where TView : FrameworkElement, new()
	{
		private TView _view;

		public TView View
		{
			get
			{
				if (_view == null)
				{
					_view = new TView();
					_view.DataContext = this;
				}
				return _view;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged for the property the expression reads, e.g. o => o.Name.
		/// </summary>
		protected void OnPropertyChanged<T>(Expression<Func<T, object>> property)
		{
			var body = property.Body;
			// Value-type properties arrive boxed, inside a Convert.
			if (body is UnaryExpression)
				body = ((UnaryExpression)body).Operand;
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(((MemberExpression)body).Member.Name));
		}
	}
}
