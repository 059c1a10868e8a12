using BarcodePrinterBase.Label.Codes;
using BarcodePrinterBase.Label.Elements;

namespace Epl2Printer.Elements
{
    /// <summary>
    /// Text element that renders itself as one text command line, with the field order fixed by the
    /// format string below.
    /// </summary>
    public class ZebraTextElement : TextElement, IZebraElement
    {
        public int HorizontalMultiplier { get; set; }

        public int VerticalMultiplier { get; set; }

        public ZebraTextElement()
        {
            X = 0;
            Y = 0;
            Rotation = ElementRotation.Normal;
            Font = StandardFont.Font_3;
            VerticalMultiplier = 1;
            HorizontalMultiplier = 1;
            IsReverse = false;
        }

        /// <summary>
        /// Height in dots per font; any font outside Font_1..Font_5 gives 0, so layout treats it as
        /// taking no space.
        /// </summary>
        public override int Height
        {
            get
            {
                switch (Font)
                {
                    case StandardFont.Font_5:
                        return 48;
                    case StandardFont.Font_4:
                        return 24;
                    case StandardFont.Font_3:
                        return 20;
                    case StandardFont.Font_2:
                        return 16;
                    case StandardFont.Font_1:
                        return 12;
                }

                return 0;
            }
        }

        /// <summary>
        /// Character width in dots per font, with the same 0 fallback as Height.
        /// </summary>
        public override int Width
        {
            get
            {
                switch (Font)
                {
                    case StandardFont.Font_5:
                        return 32;
                    case StandardFont.Font_4:
                        return 14;
                    case StandardFont.Font_3:
                        return 12;
                    case StandardFont.Font_2:
                        return 10;
                    case StandardFont.Font_1:
                        return 8;
                }

                return 0;
            }
        }

        /// <summary>
        /// Emits the fields in a fixed order: X, Y, rotation, font, horizontal and vertical
        /// multipliers, then R for reverse or N for normal, and the quoted data.
        /// </summary>
        public string ToZebraInstruction()
        {
            // Data is written between quotes as is, so a quote inside Data ends the field early.
            var instruction = "A{0},{1},{2},{3},{4},{5},{6},\"{7}\"";
            
            string result = string.Format(
                instruction, 
                X, 
                Y,
                (int)Rotation,
                (int)Font,
                HorizontalMultiplier,
                VerticalMultiplier,
                IsReverse ? "R" : "N",
                Data);

            return result;
        }
    }
}
