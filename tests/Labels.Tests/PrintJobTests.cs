using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using Epl2Printer;
using Xunit;

namespace Labels.Tests
{
    /// <summary>
    /// Jobs 1 and 2 on the CUPS queue that .ci/run sets up (label.ppd: 4x6 in at 203 dpi, so
    /// 812x1218 dots; its device is the file below, which each job overwrites).
    /// </summary>
    public class PrintJobTests
    {
        private const string Queue = "Labels";
        private const string Output = "/tmp/labels.out";

        public PrintJobTests()
        {
            // Mono gives a queue's page size and resolution only to the first PrinterSettings of a
            // process (later ones get A4); reading the installed printers clears that cache.
            Assert.Contains(Queue, PrinterSettings.InstalledPrinters.Cast<string>());
        }

        private static string[] Printed()
        {
            var info = new ProcessStartInfo("lpstat", "-o " + Queue) { UseShellExecute = false, RedirectStandardOutput = true };
            while (true)
            {
                using (var lpstat = Process.Start(info))
                    if (lpstat.StandardOutput.ReadToEnd().Trim() == "")
                        break;
                Thread.Sleep(100);
            }
            var text = File.ReadAllText(Output);
            File.Delete(Output);
            return text.Split('\n');
        }

        [Fact]
        public void LabelIsComposedAndPrintedAsEpl2()
        {
            var printer = new Epl2LanguagePrinter();
            Assert.True(printer.Initialize(Queue));
            Assert.Equal(new[] { "I8,C,001" }, Printed());

            var label = printer.CreateLabelBuilder();
            label.BorderElement()
                .TextElement("LOT 42").AtCenter()
                .BarcodeElement("ABCD").AtNextLine(10);
            printer.Print(label);
            var lines = new[] { "", "N", "X0,0,1,812,1218", "A400,599,0,3,1,1,N,\"LOT 42\"",
                "B400,629,0,1,2,4,20,B,\"ABCD\"", "P1", "" };
            Assert.Equal(lines, Printed());
            // printed again, the label comes out the same
            printer.Print(label);
            Assert.Equal(lines, Printed());
        }

        [Fact]
        public void TestPageShowsThePrinterNameAndABarcode()
        {
            new Epl2LanguagePrinter().PrintTestPage(Queue);
            Assert.Equal(new[] { "", "N", "X0,0,1,812,1218", "A15,599,0,3,1,1,N,\"Labels\"",
                "B15,619,0,1,2,4,20,B,\"12345678\"", "P1", "" }, Printed());
        }
    }
}
