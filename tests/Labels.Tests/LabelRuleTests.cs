/*
 * Checks how ZebraLabelBuilder turns relative positions, centring and fill rules into coordinates,
 * and which EPL2 line each element writes. GetElements takes the label size and hands back
 * elements already placed; the expected lines run by Y and then X, not in the order they were
 * added.
 */
using System.Linq;
using BarcodePrinterBase.Label.Codes;
using Epl2Printer;
using Epl2Printer.Elements;
using Xunit;

namespace Labels.Tests
{
    /// <summary>
    /// The builder's placing rules (resolved against a label of 100x200 dots) and the EPL2 lines
    /// the elements write.
    /// </summary>
    public class LabelRuleTests
    {
        private static string[] Lines(ZebraLabelBuilder builder)
        {
            // Each element writes one instruction, so the array lines up with the placed elements.
            return builder.GetElements(100, 200).Cast<IZebraElement>().Select(e => e.ToZebraInstruction()).ToArray();
        }

        [Fact]
        public void LinePositionsAddOffsetsToThePreviousElement()
        {
            var builder = new ZebraLabelBuilder();
            builder.TextElement("a").At(10, 20)
                .BarcodeElement("b").AtNextLine(3, 5)
                .TextElement("c").AtPrevLine(4);
            // next line: 20 + 5 + text height 20; previous line: 45 - 4 - own height 20
            Assert.Equal(new[] { "A10,20,0,3,1,1,N,\"a\"", "A13,21,0,3,1,1,N,\"c\"",
                "B13,45,0,1,2,4,20,B,\"b\"" }, Lines(builder));
        }

        [Fact]
        public void CentringAndFillUseTheLabelSize()
        {
            var builder = new ZebraLabelBuilder();
            builder.BorderElement(5)
                .TextElement("a").AtCenter()
                .BarcodeElement("ABCD").AtHorizontalCenter(7)
                .TextElement("b").AtVerticalCenter(15);
            Assert.Equal(new[] { "X5,5,1,195,95", "B56,7,0,1,2,4,20,B,\"ABCD\"",
                "A15,40,0,3,1,1,N,\"b\"", "A94,40,0,3,1,1,N,\"a\"" }, Lines(builder));
        }

        [Fact]
        public void ElementsWriteTheirEpl2Lines()
        {
            var text = new ZebraTextElement { X = 1, Y = 2, Rotation = ElementRotation.ROTATE_90_DEGREES, Font = StandardFont.LARGEST,
                HorizontalMultiplier = 2, VerticalMultiplier = 3, IsReverse = true, Data = "x" };
            Assert.Equal("A1,2,1,5,2,3,R,\"x\"", text.ToZebraInstruction());
            Assert.Equal(48, text.Height);
            // The size arguments are added to the start point: 1 + 10 = 11 and 2 + 20 = 22, with 3
            // written before the end point.
            Assert.Equal("X1,2,3,11,22", new ZebraBorderElement(1, 2, 20, 10, 3).ToZebraInstruction());

            var barcode = new ZebraBarcodeElement { Data = "1234", PrintHumanReadableCode = false };
            // One element is reused: each projection sets Type, then reads the line and Width
            // together. So every pair matches the type just set, although Select only runs inside
            // Assert.Equal.
            var codes = new[] { BarcodeType.Code_128_auto_A_B_C_modes, BarcodeType.Code_128_mode_A,
                BarcodeType.Code_128_mode_B, BarcodeType.Code_128_mode_C }.Select(t =>
                {
                    barcode.Type = t;
                    return barcode.ToZebraInstruction() + " " + barcode.Width;
                });
            // Mode C packs two digits per symbol, so "1234" is half as wide: 44 against 88.
            Assert.Equal(new[] { "B0,0,0,1,2,4,20,N,\"1234\" 88", "B0,0,0,1A,2,4,20,N,\"1234\" 88",
                "B0,0,0,1B,2,4,20,N,\"1234\" 88", "B0,0,0,1C,2,4,20,N,\"1234\" 44" }, codes);
        }
    }
}
