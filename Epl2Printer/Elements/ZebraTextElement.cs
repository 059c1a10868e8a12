/*
 * Renders a text element as an EPL2 ASCII text command and reports fixed per-font dimensions for
 * layout. The constructor sets the defaults that ToZebraInstruction then reads directly: origin,
 * no rotation, normal font, scale 1 and non-reverse.
 */
using BarcodePrinterBase.Label.Codes;
using BarcodePrinterBase.Label.Elements;

namespace Epl2Printer.Elements
{
    public class ZebraTextElement : TextElement, IZebraElement
    {
        /// <summary>
        /// Written unchanged into the command as the horizontal scale; Width does not take it, or
        /// VerticalMultiplier, into account.
        /// </summary>
        public int HorizontalMultiplier { get; set; }

        public int VerticalMultiplier { get; set; }

        public ZebraTextElement()
        {
            X = 0;
            Y = 0;
            Rotation = ElementRotation.NO_ROTATION;
            Font = StandardFont.NORMAL;
            VerticalMultiplier = 1;
            HorizontalMultiplier = 1;
            IsReverse = false;
        }

        /// <summary>
        /// Height in dots per font; any font outside SMALLEST..LARGEST gives 0, so layout treats it as
        /// taking no space.
        /// </summary>
        public override int Height
        {
            get
            {
                switch (Font)
                {
                    case StandardFont.LARGEST:
                        return 48;
                    case StandardFont.LARGE:
                        return 24;
                    case StandardFont.NORMAL:
                        return 20;
                    case StandardFont.SMALL:
                        return 16;
                    case StandardFont.SMALLEST:
                        return 12;
                }

                return 0;
            }
        }

        /// <summary>
        /// Fixed per font like Height, not scaled by Data length or either multiplier; a font
        /// outside the listed five gives 0.
        /// </summary>
        public override int Width
        {
            get
            {
                switch (Font)
                {
                    case StandardFont.LARGEST:
                        return 32;
                    case StandardFont.LARGE:
                        return 14;
                    case StandardFont.NORMAL:
                        return 12;
                    case StandardFont.SMALL:
                        return 10;
                    case StandardFont.SMALLEST:
                        return 8;
                }

                return 0;
            }
        }

        public string ToZebraInstruction()
        {
            // Data is written between quotes, a quote or backslash inside it escaped with a
            // backslash, and a line break, which would end the command, as a space.
            var instruction = "A{0},{1},{2},{3},{4},{5},{6},\"{7}\"";
            
            // Rotation and Font go out as their enum numbers, so those numbers must equal the
            // printer's codes. Backslashes are doubled before quotes are escaped, so input a"b\
            // becomes a\"b\\; the other order would double the backslash just added for the quote.
            // Null Data gives an empty quoted string.
            return string.Format(
                instruction, 
                X, 
                Y,
                (int)Rotation,
                (int)Font,
                HorizontalMultiplier,
                VerticalMultiplier,
                IsReverse ? "R" : "N",
                Data?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace('\r', ' ').Replace('\n', ' '));
        }
    }
}
