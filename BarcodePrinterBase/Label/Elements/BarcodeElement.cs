/*
 * Printer-neutral barcode on a label: position, rotation, symbology, bar widths, height,
 * readable-text flag and data. Width is abstract, so each printer's subclass computes it.
 */
namespace BarcodePrinterBase.Label.Elements
{
	using BarcodePrinterBase.Label.Codes;
	
	
	public abstract class BarcodeElement : ILabelElement
	{
		public int X { get; set; }

		public int Y { get; set; }
		
		public abstract int Width { get; }
		
		public ElementRotation Rotation { get; set; }
		
		public BarcodeType Type { get; set; }
		
		public int NarrowBarWidth { get; set; }
		
		public int WideBarWidth { get; set; }
		
		public int Height { get; set; }
		
		public bool PrintHumanReadableCode { get; set; }
		
		public string Data { get; set; }

	}
}
