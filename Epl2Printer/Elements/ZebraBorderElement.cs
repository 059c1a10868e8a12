/*
 * Draws a rectangle outline as one EPL2 box command from its top-left corner, line thickness and a
 * bottom-right corner derived from Width and Height.
 */
using BarcodePrinterBase.Label.Elements;

namespace Epl2Printer.Elements
{
    public class ZebraBorderElement : BorderElement, IZebraElement
    {
        public ZebraBorderElement(int x, int y, int h, int w) : base(x, y, h, w)
        {
            Thickness = 1;
        }

        public ZebraBorderElement(int x, int y, int h, int w, int thickness) : base(x, y, h, w, thickness)
        {
        }
        public string ToZebraInstruction()
        {
            var instruction = "X{0},{1},{2},{3},{4}";

            // Width 100 and Height 50 at 10,20 with thickness 1 give X10,20,1,110,70.
            return string.Format(
                instruction,
                X,
                Y,
                Thickness,
                X + Width,
                Y + Height);
        }
    }
}
