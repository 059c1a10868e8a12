using System;
using Epl2Printer;

namespace Examples
{
    /// <summary>
    /// Label printing: a border filling the label, a text in its centre and a barcode
    /// on the next line, sent as EPL2 to a printer queue: label QUEUE [TEXT].
    /// </summary>
    internal static class LabelExample
    {
        public static void Run(string[] args)
        {
            string queue = args[1], text = args.Length > 2 ? args[2] : "12345678";
            var printer = new Epl2LanguagePrinter();
            if (!printer.Initialize(queue))
            {
                Console.WriteLine("no printer " + queue);
                return;
            }

            var label = printer.CreateLabelBuilder();
            label.BorderElement()
                .TextElement(text).AtCenter()
                .BarcodeElement(text).AtNextLine(10);
            printer.Print(label);
            Console.WriteLine("label sent to " + queue);
        }
    }
}
