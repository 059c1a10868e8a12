using System.Collections.Generic;
using printBarcodes;

namespace Examples
{
    /// <summary>
    /// A barcode sheet in Word (here the stand-in, which shows it on the console).
    /// Examples.exe word [barcode ...]: each barcode gets a caption row below it.
    /// </summary>
    internal static class WordBarcodes
    {
        public static void Run(string[] barcodes)
        {
            var headers = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Serie: ", "S-0412"),
                new KeyValuePair<string, string>("Device: ", "CFX96"),
            };
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Parameter", "Value"),
                new KeyValuePair<string, string>("Methodic", "HPV 14"),
                new KeyValuePair<string, string>("Date", "2024-03-05"),
            };
            var rows = new List<string>();
            foreach (var barcode in barcodes)
            {
                rows.Add(barcode);
                rows.Add(barcode);
            }
            new WordPrints().PrintBarcodes(headers, parameters, rows, "Parameters", "Barcodes");
        }
    }
}
