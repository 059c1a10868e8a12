namespace CommonLib
{
	/// <summary>
	/// A log that a host hands to a device driver.
	/// </summary>
	public interface ISimpleLogger
	{
		void Log(string message);
	}
}
