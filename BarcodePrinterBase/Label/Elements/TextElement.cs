/*
 * Printer-neutral text item holding position, rotation, font, reverse flag and text. Height and
 * Width are abstract and supplied by each printer's subclass.
 */
namespace BarcodePrinterBase.Label.Elements
{
	using BarcodePrinterBase.Label.Codes;
	
	public abstract class TextElement : ILabelElement
	{
		#region ILabelElement implementation
		
		public int X { get; set; }

		public int Y { get; set; }

		public abstract int Height { get; }
		
		public abstract int Width { get; }
		
		#endregion
		
		public ElementRotation Rotation { get; set; }
		
		public StandardFont Font { get; set; }
		
		public bool IsReverse { get; set; }
		
		public string Data { get; set; }
	}
}
