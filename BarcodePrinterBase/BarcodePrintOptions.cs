namespace BarcodePrinterBase
{
	using System.Collections.Generic;
	
	using BarcodePrinterBase.Label;
	
	/// <summary>
	/// Elements is not set by any shown code.
	/// </summary>
	public class BarcodePrintOptions
	{
		public IEnumerable<ILabelElement> Elements { get; set; }
	}
	
	/// <summary>
	/// Not referenced by any shown code.
	/// </summary>
	public enum Align
	{
		Left,
		Center,
		Right
	}
}
