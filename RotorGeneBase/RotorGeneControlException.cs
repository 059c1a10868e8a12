/*
 * Exception that, when given a driver, reports its message through that driver's ControlError
 * event as soon as it is constructed.
 */
using System;
using Microsoft.Win32;

namespace RotorGeneBase
{
	public class RotorGeneControlException : Exception
	{
		public RotorGeneControlException( string message, RotorGeneLowerDriverBase lowerDriver )
			: base( message )
		{
			if ( lowerDriver != null )
			{
				lowerDriver.RaiseControlError( message );
			}
		}
	}
}
