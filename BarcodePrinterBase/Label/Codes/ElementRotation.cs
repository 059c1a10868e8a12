namespace BarcodePrinterBase.Label.Codes
{
	/// <summary>
	/// Element rotation - used with barcodes and text elements.
	/// </summary>
	public enum ElementRotation
	{
		/// <summary>
		/// Value counts quarter turns.
		/// </summary>
		NO_ROTATION = 0,
		ROTATE_90_DEGREES = 1,
		ROTATE_180_DEGREES = 2,
		ROTATE_270_DEGREES = 3
	}
}
