using BarcodePrinterBase.Label.Codes;
using BarcodePrinterBase.Label.Elements;

namespace Epl2Printer.Elements
{
    /// <summary>
    /// Barcode element whose type enum indexes straight into the code table below.
    /// </summary>
    public class ZebraBarcodeElement : BarcodeElement, IZebraElement
    {
        /// <summary>
        /// Order must match the BarcodeType enum values exactly; inserting or reordering an entry
        /// shifts every type after it.
        /// </summary>
        private static readonly string[] barcodeTypeCodes = new string[]
        {
            "3",   // Code39,
            "3C",  // Code39 with check digit
            "9",   // Code39 extended
            "0",   // CodaBar
            "1",   // Code 128 AUTO
            "1A",  // Code 128 UCC Subset A
            "1B",  // Code 128 UCC Subset B
            "1C",  // Code 128 UCC Subset C
            "1D",  // Code 128 Subsets A, B, and C, respectfully
            "K",   // Code 93
            "E80", // UPC-A
            "E82", // UPC-A with two digit add-on
            "E85", // UPC-A with five digit add-on
            "E30", // UPC-E
            "E32", // UPC-E with two digit add-on
            "E35", // UPC-E with five digit add-on
            "2G", // GS1 DataBar-14
            "2",   // Interleaved 2 of 5
            "2C",  // Interleaved 2 of 5 with check digit
            "2D",  // Interleaved 2 of 5 with human readable check digit
            "P",   // Planet Code
            "PL",  // Planet Code with human readable check digit
            "J",   // Postnet
            "1E",  // MSI
            "UA0", // EAN 8
            "UA2", // EAN 8 with 2 digit add on
            "UA5", // EAN 8 with 5 digit add on
            "UE0", // EAN 13
            "UE2", // EAN 13 with 2 digit add on
            "UE5", // EAN 13 with 5 digit add on
            "2U", // Macro PDF 417 bar code
            "L",  // PDF-417  
            "M"   // Maxicode            
        };

        public ZebraBarcodeElement()
        {
            X = 0;
            Y = 0;
            Rotation = ElementRotation.NO_ROTATION;
            Type = BarcodeType.Code_128_auto_A_B_C_modes;
            NarrowBarWidth = 2;
            WideBarWidth = 4;
            Height = 20;
            PrintHumanReadableCode = true;
        }

        public string ToZebraInstruction()
        {
            var instruction = "B{0},{1},{2},{3},{4},{5},{6},{7},\"{8}\"";
            // An enum value at or past the table length throws IndexOutOfRangeException.
            var typeCode = barcodeTypeCodes[(int)Type];

            return string.Format(
                instruction,
                X,
                Y,
                (int)Rotation,
                typeCode,
                NarrowBarWidth,
                WideBarWidth,
                Height,
                PrintHumanReadableCode ? "B" : "N",
                // Quotes and backslashes in Data are escaped, as in ZebraTextElement.
                Data?.Replace("\\", "\\\\").Replace("\"", "\\\""));
        }

        /// <summary>
        /// 条码的宽度
        /// </summary>
        public override int Width
        {
            get
            {
                switch (Type)
                {
                    case BarcodeType.Code_128_auto_A_B_C_modes:
                        // Width is 11 modules per character times the narrow bar width, so "ABCD"
                        // with width 2 gives 4*11*2 = 88 dots.
                        return Data.Length * 11 * NarrowBarWidth;
                    case BarcodeType.Code_128_mode_A:
                    case BarcodeType.Code_128_mode_B:
                        return Data.Length * 11 * NarrowBarWidth;
                    case BarcodeType.Code_128_mode_C:
                        // Subset C packs two digits per symbol, so width halves: 8 digits at width
                        // 2 give 8*11*2/2 = 88.
                        return Data.Length * 11 * NarrowBarWidth / 2;
                }

                // Other barcode types report 0 width.
                return 0;
            }
        }
    }
}
