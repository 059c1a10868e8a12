namespace BarcodePrinterBase.Label.Codes
{
	/// <summary>
	/// Standard fonts.
	/// </summary>
	public enum StandardFont
	{
		/// <summary>
		/// Larger values mean larger fonts.
		/// </summary>
		LARGEST = 5,
		LARGE = 4,
		NORMAL = 3,
		SMALL = 2,
		SMALLEST = 1
	}
}
