/*
 * Base for label printers: Initialize binds settings and a Printer to a named printer, subclasses
 * create the label builder and print it, and PrintTestPage chains these steps into a test label.
 */
namespace BarcodePrinterBase
{
	using System.Drawing.Printing;
	
	using BarcodePrinterBase.Label;
	using BarcodePrinterBase.Label.Elements;
	using BarcodePrinterBase.Label.Codes;
	
	using Utilities.PrintHelpers;
	
	public abstract class BarcodePrinter
	{
		protected Printer printer;
		
		protected PrinterSettings printerSettings;
		
		public abstract string Name { get; }
		
		public bool Initialized { get; private set; }
		
		public virtual bool Initialize(string printerName)
		{
			printerSettings = new PrinterSettings() { PrinterName = printerName };
			printer = new Printer(printerName);
			// True only when the settings name a valid printer; the Printer object is created
			// either way.
			Initialized = printerSettings.IsValid;
			return Initialized;			
		}
		
		public abstract LabelExpresionBuilder CreateLabelBuilder();
		
		public abstract void Print(LabelExpresionBuilder builder);
		
		public void PrintTestPage(string printerName)
		{
			Initialize(printerName);
			var builder = CreateLabelBuilder();
			builder.BorderElement()
				.TextElement(printerName)
					.AtVerticalCenter(15)
				.BarcodeElement("12345678")
					.AtNextLine();
			
			Print(builder);
		}
		
		
		
	}
}
