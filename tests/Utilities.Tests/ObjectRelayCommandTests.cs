/*
 * Checks that ObjectRelayCommand passes the Execute argument to its action and answers CanExecute
 * with its predicate. With no predicate, it allows any parameter, null included.
 */
using System.Windows.Input;
using Utilities.MVVM;
using Xunit;

namespace Utilities.Tests
{
	public class ObjectRelayCommandTests
	{
		[Fact]
		public void ExecutesWithTheParameterAndAsksThePredicate()
		{
			object received = null;
			ICommand command = new ObjectRelayCommand(o => received = o, o => o is string);

			command.Execute("run1.prcl");

			Assert.Equal("run1.prcl", received);
			Assert.True(command.CanExecute("run1.prcl"));
			Assert.False(command.CanExecute(null));
			Assert.True(((ICommand)new ObjectRelayCommand(o => { })).CanExecute(null));
		}
	}
}
