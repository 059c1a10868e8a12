namespace BarcodePrinterBase
{
	using System.Collections.Generic;
	
	using BarcodePrinterBase.Label;
	
	/// <summary>
	/// Nothing in these projects sets Elements.
	/// </summary>
	public class BarcodePrintOptions
	{
		public IEnumerable<ILabelElement> Elements { get; set; }
	}
	
	/// <summary>
	/// Not used by these projects.
	/// </summary>
	public enum Align
	{
		Left,
		Center,
		Right
	}
}
