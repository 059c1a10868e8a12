/*
 * Builds a Word document through COM interop and keeps it hidden until it is finished. The
 * document holds header lines with bold keys, a bordered two-column parameter table, and a
 * borderless one-column barcode table. A single Range is moved by a running character offset,
 * currentPos, which has to stay in step with every insertion, and each table is added at the
 * collapsed range. The thread culture is set to en-US for the call and put back on both exits. On
 * success Word is shown and left open; on failure it is quit without saving and the exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;

namespace printBarcodes
{
    using WordDoc = Microsoft.Office.Interop.Word.Document;

    /// <summary>
    /// The class in charge of printing the barcodes
    /// </summary>
    public class WordPrints: IWordPrints
    {
        /// <summary>
        /// Method used for generating barcodes to be printed and display in Word document
        /// </summary>
        /// <param name="serieHeaders">List of header elements and their values</param>
        /// <param name="valuesToPrint">List of parameters and their values</param>
        /// <param name="barcodes">List of barcodes</param>
        /// <param name="parametersStr">Serie parameters string</param>
        /// <param name="barcodesSrt">Barcodes string</param>
        public void PrintBarcodes(List<KeyValuePair<string, string>> serieHeaders, List<KeyValuePair<string, string>> valuesToPrint, List<string> barcodes, string parametersStr, string barcodesSrt)
        {
            // There is no finally block, so the success path and the catch each restore this saved
            // culture themselves.
            CultureInfo bakCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // Created before the try so that the catch can still quit this instance.
            Microsoft.Office.Interop.Word.Application application = new Microsoft.Office.Interop.Word.Application { Visible = false };
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                application.Visible = false;

                object missing = System.Type.Missing;
                object isVisible = false;
                object documentType = WdDocumentType.wdTypeDocument;
                object newTemplate = true;
                WordDoc newDoc = application.Documents.Add(
                    ref missing,
                    ref isVisible,
                    ref documentType,
                    ref newTemplate);

                object start = 0;
                object end = 0;
                object behaviour = null;

                // An empty range at offset 0 of the new document, with the base font set on it.
                var documentRange = newDoc.Range(ref start, ref end);
                documentRange.Font.Name = "Arial";
                documentRange.Font.Size = 12;
                object defaultBehavior = WdDefaultTableBehavior.wdWord9TableBehavior;
                documentRange.Text = string.Empty;
                // currentPos is the document character offset that each later SetRange call
                // depends on.
                var currentPos = documentRange.End;
                documentRange.SetRange(currentPos, currentPos);

                // Each header becomes one paragraph: the key in 14pt bold, then the value in 12pt
                // regular Arial. For example, a 7-character key at offset 0 gives keyEnd 7, a
                // 2-character value then gives valueEnd 9, and the paragraph mark moves currentPos
                // to 10.
                foreach (var headerElement in serieHeaders)
                {
                    documentRange.InsertAfter(headerElement.Key);
                    var keyEnd = currentPos + headerElement.Key.Length;
                    documentRange.SetRange(currentPos, keyEnd);
                    documentRange.Font.Size = 14;
                    documentRange.Font.Bold = 1;

                    currentPos = keyEnd;

                    documentRange.InsertAfter(headerElement.Value);
                    var valueEnd = currentPos + headerElement.Value.Length;
                    documentRange.SetRange(currentPos, valueEnd);
                    documentRange.Font.Name = "Arial";
                    documentRange.Font.Size = 12;
                    documentRange.Font.Bold = 0;

                    currentPos = valueEnd;

                    documentRange.InsertParagraphAfter();
                    // The inserted paragraph mark counts as one character.
                    ++currentPos;
                    documentRange.SetRange(currentPos, currentPos);
                }

                // An extra empty paragraph between the headers and the parameters caption.
                documentRange.InsertParagraphAfter();
                ++currentPos;
                documentRange.SetRange(currentPos, currentPos);

                documentRange.InsertAfter(parametersStr);
                var parametersStrEnd = currentPos + parametersStr.Length;
                documentRange.SetRange(currentPos, parametersStrEnd);
                documentRange.Font.Size = 12;
                documentRange.Font.Bold = 1;

                currentPos = parametersStrEnd;
                documentRange.SetRange(currentPos, currentPos);

                // One row per entry in valuesToPrint, inserted right after the caption.
                var parametersTable = newDoc.Tables.Add(documentRange, valuesToPrint.Count, 2, ref behaviour, ref defaultBehavior);
                parametersTable.Borders.Enable = 1;
                parametersTable.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleSingle;

                for (int row = 0; row < valuesToPrint.Count; ++row)
                {
                    var cells = parametersTable.Rows[row + 1].Cells;
                    cells[1].Range.Text = valuesToPrint[row].Key;
                    cells[2].Range.Text = valuesToPrint[row].Value;

                    // The first pair is formatted as the column headings.
                    if (row == 0)
                    {
                        cells[1].Range.Font.Bold = 1;
                        cells[2].Range.Font.Bold = 1;
                    }
                }

                // Processing resumes one character past the end of the table's range.
                currentPos = parametersTable.Range.End + 1;
                documentRange.SetRange(currentPos, currentPos);
                documentRange.InsertParagraphAfter();
                documentRange.SetRange(currentPos, currentPos);
                documentRange.InsertAfter(barcodesSrt);

                var barcodesStrEnd = currentPos + barcodesSrt.Length;
                documentRange.SetRange(currentPos, barcodesStrEnd);
                documentRange.Font.Size = 12;
                documentRange.Font.Bold = 1;

                // One character past the caption is where the barcode table is inserted.
                currentPos = barcodesStrEnd + 1;
                documentRange.SetRange(currentPos, currentPos);

                var barcodesTable = newDoc.Tables.Add(documentRange, barcodes.Count, 1, ref behaviour, ref defaultBehavior);
                barcodesTable.Borders.Enable = 0;
                barcodesTable.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleNone;

                for (int row = 0; row < barcodes.Count; ++row)
                {
                    var barcodeRow = barcodesTable.Rows[row + 1];
                    var cellRange = barcodeRow.Cells[1].Range;
                    cellRange.Text = barcodes[row];
                    // The running offset advances by the cell text length, then by two more
                    // characters for each cell. Font settings below apply to the range that this
                    // yields.
                    cellRange.SetRange(currentPos, currentPos += barcodes[row].Length);
                    currentPos += 2;
                    cellRange.Select();

                    // Rows alternate: the even indexes (0, 2, …) get the barcode font, and each
                    // following odd index gets small centred text. This means barcodes is read as
                    // consecutive pairs.
                    if (row % 2 == 0) // row should contain the barcode
                    {
                        cellRange.Font.Name = "Code 128";
                        cellRange.Font.Size = 32;
                        // 35.43307 points is 1.25 cm. With the exact height rule, the row stays
                        // that tall whatever the font size.
                        barcodeRow.Height = 35.43307f;
                        barcodeRow.HeightRule = WdRowHeightRule.wdRowHeightExactly;
                    }
                    else
                    {
                        cellRange.Font.Name = "Arial";
                        cellRange.Font.Size = 8;
                        cellRange.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    }
                }

                // Column widths shrink to fit the content once every row is filled.
                barcodesTable.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitContent);
                documentRange.Select();
                // Word is shown only after all content exists, and the document stays open for the
                // user.
                application.Visible = true;
                Thread.CurrentThread.CurrentCulture = bakCulture;
            }
            catch (Exception)
            {
                Thread.CurrentThread.CurrentCulture = bakCulture;
                // Word is still hidden here, so it is quit without saving rather than left running.
                object doNotSave = WdSaveOptions.wdDoNotSaveChanges;
                object missing = System.Type.Missing;
                // Missing is passed for the format and route arguments of Quit.
                application.Quit(ref doNotSave, ref missing, ref missing);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
