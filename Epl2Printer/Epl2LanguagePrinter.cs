/*
 * Turns a label builder's elements into one EPL2 job string and sends it to the printer set up by
 * the base class. Initialization also sends a character-set command, but only after base
 * initialization succeeds.
 */
using BarcodePrinterBase;
using BarcodePrinterBase.Label;
using Epl2Printer.Elements;
using System.Text;

namespace Epl2Printer
{
    public class Epl2LanguagePrinter : BarcodePrinter
    {
        /// <summary>
        /// The leading line break makes N start on a fresh line.
        /// </summary>
        private const string START_NEW_PRINT_JOB = "\nN";
        private const string PRINT_ONE_COPY = "P1";
        
        public override LabelExpresionBuilder CreateLabelBuilder()
        {
            return new ZebraLabelBuilder();
        }

        public override bool Initialize(string printerName)
        {
            if (base.Initialize(printerName))
            {
                printer.Print(string.Format("I{0},{1},{2}",
                    8,
                    "C",
                    "001"
                    ));

                return true;
            }

            return false;
        }

        public override void Print(LabelExpresionBuilder builder)
        {
            // PaperSize is in hundredths of an inch and resolution in dots per inch, so 400 at 203
            // dpi gives 812 dots; multiplying before dividing keeps precision.
            int labelHeight = printerSettings.DefaultPageSettings.PaperSize.Height *
                printerSettings.DefaultPageSettings.PrinterResolution.Y / 100;
            int labelWidth = printerSettings.DefaultPageSettings.PaperSize.Width *
                                printerSettings.DefaultPageSettings.PrinterResolution.X / 100;
        

            var cmd = new StringBuilder();
            cmd.AppendLine(START_NEW_PRINT_JOB);

            // Every element must implement IZebraElement; the foreach casts each one and throws
            // otherwise.
            foreach (IZebraElement element in builder.GetElements(labelHeight, labelWidth))
            {
                cmd.AppendLine(element.ToZebraInstruction());
            }

            cmd.AppendLine(PRINT_ONE_COPY);

            printer.Print(cmd.ToString());

        }

        public override string Name
        {
            get { return "EPL2 Compatible Barcode Printers"; }
        }

    }
}
