/*
 * Factory that makes the generic label builder produce Zebra elements, so the barcode, text and
 * border elements it creates can each render themselves as EPL2 commands when printed.
 */
using BarcodePrinterBase.Label;
using BarcodePrinterBase.Label.Elements;
using Epl2Printer.Elements;

namespace Epl2Printer
{
    public class ZebraLabelBuilder : LabelExpresionBuilder
    {
        public override BarcodeElement CreateBarcodeElement()
        {
            return new ZebraBarcodeElement();
        }

        public override TextElement CreateTextElement()
        {
            return new ZebraTextElement();
        }

        public override BorderElement CreateBorderElement(int x, int y, int h, int w)
        {
            return new ZebraBorderElement(x,y,h,w);
        }
    }
}
