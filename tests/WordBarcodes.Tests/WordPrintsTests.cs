/*
 * Tests for WordPrints.PrintBarcodes. Each fact sends a barcode list through one helper, which
 * sets a German culture, captures console output in a StringWriter, and puts the console back
 * afterwards. The helper also checks that the same culture object is still in place. The expected
 * text marks fonts and alignment in brackets and braces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using printBarcodes;
using Xunit;

namespace WordBarcodes.Tests
{
    public class WordPrintsTests
    {
        /// <summary>
        /// Each pair is expected as a bold 14-point label followed by its 12-point value on one
        /// line.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Serie: ", "S1"),
            new KeyValuePair<string, string>("Device: ", "CFX96"),
        };

        /// <summary>
        /// The first pair is expected as the bold header row of a tab-separated table, and the
        /// later pairs as plain rows.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Parameter", "Value"),
            new KeyValuePair<string, string>("Methodic", "HPV"),
            new KeyValuePair<string, string>("Tubes", "2"),
        };

        /// <summary>Runs the job under a German culture; returns what Word shows, and checks the culture is back.</summary>
        private static string Print(List<string> barcodes)
        {
            var culture = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = culture;
            // The original writer is kept so the finally block can restore it even when
            // PrintBarcodes throws; otherwise later tests would keep writing into this
            // StringWriter.
            var console = Console.Out;
            var shown = new StringWriter();
            Console.SetOut(shown);
            try
            {
                new WordPrints().PrintBarcodes(Headers, Parameters, barcodes, "Parameters", "Barcodes");
            }
            finally
            {
                Console.SetOut(console);
                // Assert.Same checks identity, so a new culture that merely equals de-DE would
                // also fail.
                Assert.Same(culture, Thread.CurrentThread.CurrentCulture);
            }
            return shown.ToString();
        }

        [Fact]
        public void ShowsHeadersParametersAndBarcodes()
        {
            // The entries alternate: a starred code is expected in Code 128, and the plain text
            // after it is expected centred in Arial 8.
            var shown = Print(new List<string> { "*A1*", "A1", "*B22*", "B22" });

            // The two trailing empty strings make the joined text end with two newlines.
            Assert.Equal(string.Join(Environment.NewLine,
                "[Arial 14 bold]Serie: [Arial 12]S1",
                "[Arial 14 bold]Device: [Arial 12]CFX96",
                "",
                "[Arial 12 bold]Parameters",
                "[Arial 12 bold]Parameter\t[Arial 12 bold]Value",
                "[Arial 12]Methodic\t[Arial 12]HPV",
                "[Arial 12]Tubes\t[Arial 12]2",
                "",
                "[Arial 12 bold]Barcodes",
                "[Code 128 32]*A1*",
                "{centred}[Arial 8]A1",
                "[Code 128 32]*B22*",
                "{centred}[Arial 8]B22",
                "",
                ""), shown);
        }

        [Fact]
        public void EmptyBarcodeListFailsInWordAndRestoresCulture()
        {
            // The culture assertion in the helper's finally block still runs before the
            // COMException reaches Assert.Throws.
            Assert.Throws<COMException>(() => Print(new List<string>()));
        }
    }
}
