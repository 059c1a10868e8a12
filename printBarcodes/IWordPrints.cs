using System.Collections.Generic;

namespace printBarcodes
{
    /// <summary>
    /// Interface used for barcodes generation
    /// </summary>
    public interface IWordPrints
    {
        /// <summary>
        /// Method, which creates table of barcodes
        /// </summary>
        /// <param name="serieHeaders">List of header elements and their values</param>
        /// <param name="valuesToPrint">List of parameters and their values</param>
        /// <param name="barcodes">List of barcodes</param>
        /// <param name="parametersStr">Serie parameters string</param>
        /// <param name="barcodesSrt">Barcodes string</param>
        void PrintBarcodes(List<KeyValuePair<string, string>> serieHeaders, List<KeyValuePair<string, string>> valuesToPrint, List<string> barcodes, string parametersStr, string barcodesSrt);
    }
}
