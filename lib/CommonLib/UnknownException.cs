using System;

namespace CommonLib
{
	/// <summary>
	/// Wraps an unexpected exception. Creating it logs the exception, so callers create it only
	/// to report one they swallow.
	/// </summary>
	public class UnknownException : Exception
	{
		public UnknownException(Exception innerException)
			: base(innerException.Message, innerException)
		{
			ApplicationLogger.Log(innerException);
		}
	}
}
