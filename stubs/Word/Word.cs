// Stand-in for Microsoft.Office.Interop.Word (Word reached through COM): only the members printBarcodes calls.
// A document is a run of characters with their fonts; '\r' ends a paragraph, and each table cell and row
// ends in a mark of one position, so positions count as Word counts them. Setting Application.Visible to
// true "shows" the documents on standard output: one line per paragraph and per table row (cells separated
// by tabs), each run of text marked [font size bold], a centred paragraph or cell marked {centred}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    public enum WdDocumentType { wdTypeDocument }
    public enum WdDefaultTableBehavior { wdWord9TableBehavior }
    public enum WdAutoFitBehavior { wdAutoFitContent }
    public enum WdLineStyle { wdLineStyleNone, wdLineStyleSingle }
    public enum WdRowHeightRule { wdRowHeightExactly }
    public enum WdParagraphAlignment { wdAlignParagraphLeft, wdAlignParagraphCenter }
    public enum WdSaveOptions { wdDoNotSaveChanges }

    public class Application
    {
        private bool visible;

        public Documents Documents { get; } = new Documents();

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (value && !visible)
                {
                    foreach (var document in Documents.Items)
                        document.Show(Console.Out);
                }
                visible = value;
            }
        }

        // Quitting closes the documents unsaved.
        public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument)
        {
            Documents.Items.Clear();
        }
    }

    public class Documents
    {
        internal readonly List<Document> Items = new List<Document>();

        public Document Add(ref object template, ref object newTemplate, ref object documentType, ref object visible)
        {
            var document = new Document();
            Items.Add(document);
            return document;
        }
    }

    internal class Character
    {
        public char Text;
        public object Owner; // the Cell that a cell mark ends, the Row that a row mark ends
        public string FontName = "Times New Roman";
        public float FontSize = 12;
        public bool Bold;
        public WdParagraphAlignment Alignment;

        public bool IsMark => Text == '\r' || Owner != null;

        public Character Copy(char text, object owner = null)
        {
            var copy = (Character)MemberwiseClone();
            copy.Text = text;
            copy.Owner = owner;
            return copy;
        }
    }

    public class Document
    {
        // A new document holds its final paragraph mark, after which nothing can stand.
        internal readonly List<Character> Chars = new List<Character> { new Character { Text = '\r' } };

        public Tables Tables { get; }

        public Document()
        {
            Tables = new Tables(this);
        }

        public Range Range(ref object start, ref object end)
        {
            return new Range(this, (int)start, (int)end);
        }

        /// <summary>Inserts text at a position (never after the final paragraph mark); it takes the font
        /// of the text before it in its paragraph, or else of what follows. Returns where it went.</summary>
        internal int Insert(int position, string text, Func<int, object> owner = null)
        {
            position = Math.Max(0, Math.Min(position, Chars.Count - 1));
            var format = position > 0 && !Chars[position - 1].IsMark ? Chars[position - 1] : Chars[position];
            for (int i = 0; i < text.Length; i++)
                Chars.Insert(position + i, format.Copy(text[i], owner?.Invoke(i)));
            return position;
        }

        internal int IndexOf(object owner)
        {
            return Chars.FindIndex(c => c.Owner == owner);
        }

        internal int CellStart(object cell)
        {
            int start = IndexOf(cell);
            while (start > 0 && !Chars[start - 1].IsMark)
                --start;
            return start;
        }

        internal void Show(System.IO.TextWriter output)
        {
            var line = new StringBuilder();
            var cells = new List<string>();
            Character run = null;
            foreach (var c in Chars)
            {
                if (!c.IsMark)
                {
                    if (run == null || run.FontName != c.FontName || run.FontSize != c.FontSize || run.Bold != c.Bold)
                        line.Append('[').Append(c.FontName).Append(' ')
                            .Append(c.FontSize.ToString(CultureInfo.InvariantCulture))
                            .Append(c.Bold ? " bold]" : "]");
                    line.Append(c.Text);
                    run = c;
                    continue;
                }
                if (c.Alignment == WdParagraphAlignment.wdAlignParagraphCenter)
                    line.Insert(0, "{centred}");
                if (c.Owner is Cell)
                    cells.Add(line.ToString());
                else if (c.Owner is Row)
                {
                    output.WriteLine(string.Join("\t", cells));
                    cells.Clear();
                }
                else
                    output.WriteLine(line);
                line.Clear();
                run = null;
            }
        }
    }

    public class Range
    {
        private readonly Document document;

        internal Range(Document document, int start, int end)
        {
            this.document = document;
            SetRange(start, end);
        }

        internal int Start { get; private set; }

        public int End { get; private set; }

        public Font Font => new Font(this);

        public ParagraphFormat ParagraphFormat => new ParagraphFormat(this);

        /// <summary>Replaces the text of the range (cell and row marks stay); the range then holds the new text.</summary>
        public string Text
        {
            set
            {
                for (int i = End - 1; i >= Start; i--)
                {
                    if (i < document.Chars.Count - 1 && document.Chars[i].Owner == null)
                        document.Chars.RemoveAt(i);
                }
                Start = document.Insert(Start, value);
                End = Start + value.Length;
            }
        }

        public void SetRange(int start, int end)
        {
            Start = Math.Max(0, Math.Min(start, document.Chars.Count));
            End = Math.Max(Start, Math.Min(end, document.Chars.Count));
        }

        public void InsertAfter(string text)
        {
            int position = document.Insert(End, text);
            Start = Math.Min(Start, position);
            End = position + text.Length;
        }

        public void InsertParagraphAfter()
        {
            InsertAfter("\r");
        }

        /// <summary>Selecting only moves the cursor in Word's window.</summary>
        public void Select()
        {
        }

        /// <summary>The characters that a format set on the range goes to: a collapsed range formats what
        /// is typed there, i.e. the character at its position.</summary>
        internal IEnumerable<Character> Chars()
        {
            int end = Start == End ? Start + 1 : End;
            for (int i = Start; i < end && i < document.Chars.Count; i++)
                yield return document.Chars[i];
        }

        /// <summary>The marks that end the paragraphs (or cells) the range touches.</summary>
        internal IEnumerable<Character> ParagraphMarks()
        {
            for (int i = Start; i < document.Chars.Count; i++)
            {
                if (!document.Chars[i].IsMark)
                    continue;
                yield return document.Chars[i];
                if (i >= End - 1)
                    break;
            }
        }
    }

    public class Font
    {
        private readonly Range range;

        internal Font(Range range)
        {
            this.range = range;
        }

        public string Name
        {
            set { foreach (var c in range.Chars()) c.FontName = value; }
        }

        public float Size
        {
            set { foreach (var c in range.Chars()) c.FontSize = value; }
        }

        public int Bold
        {
            set { foreach (var c in range.Chars()) c.Bold = value != 0; }
        }
    }

    public class ParagraphFormat
    {
        private readonly Range range;

        internal ParagraphFormat(Range range)
        {
            this.range = range;
        }

        public WdParagraphAlignment Alignment
        {
            set { foreach (var c in range.ParagraphMarks()) c.Alignment = value; }
        }
    }

    public class Tables
    {
        private readonly Document document;

        internal Tables(Document document)
        {
            this.document = document;
        }

        /// <summary>Puts an empty table at the range's start, in a paragraph of its own.</summary>
        public Table Add(Range range, int numRows, int numColumns, ref object defaultTableBehavior, ref object autoFitBehavior)
        {
            if (numRows < 1 || numColumns < 1)
                throw new COMException("The table must have at least one row and one column.");

            var table = new Table(document, numRows, numColumns);
            int position = Math.Min(range.Start, document.Chars.Count - 1);
            if (position > 0 && !document.Chars[position - 1].IsMark)
                position = document.Insert(position, "\r") + 1;

            var marks = new List<object>();
            foreach (var row in table.Rows.Items)
            {
                marks.AddRange(row.Cells.Items);
                marks.Add(row);
            }
            document.Insert(position, new string('\a', marks.Count), i => marks[i]);
            return table;
        }
    }

    public class Table
    {
        private readonly Document document;

        internal Table(Document document, int numRows, int numColumns)
        {
            this.document = document;
            Rows = new Rows();
            for (int r = 0; r < numRows; r++)
                Rows.Items.Add(new Row(document, numColumns));
        }

        public Rows Rows { get; }

        public Borders Borders { get; } = new Borders();

        public Range Range
        {
            get
            {
                var first = Rows.Items[0];
                var last = Rows.Items[Rows.Items.Count - 1];
                return new Range(document, document.CellStart(first.Cells.Items[0]), document.IndexOf(last) + 1);
            }
        }

        /// <summary>Column widths are Word's layout; the text shown does not change.</summary>
        public void AutoFitBehavior(WdAutoFitBehavior behavior)
        {
        }
    }

    public class Borders
    {
        public int Enable { get; set; }

        public WdLineStyle OutsideLineStyle { get; set; }
    }

    public class Rows
    {
        internal readonly List<Row> Items = new List<Row>();

        /// <summary>Rows count from 1.</summary>
        public Row this[int index] => Items[index - 1];
    }

    public class Row
    {
        internal Row(Document document, int numColumns)
        {
            Cells = new Cells();
            for (int c = 0; c < numColumns; c++)
                Cells.Items.Add(new Cell(document));
        }

        public Cells Cells { get; }

        public float Height { get; set; }

        public WdRowHeightRule HeightRule { get; set; }
    }

    public class Cells
    {
        internal readonly List<Cell> Items = new List<Cell>();

        /// <summary>Cells count from 1.</summary>
        public Cell this[int index] => Items[index - 1];
    }

    public class Cell
    {
        private readonly Document document;

        internal Cell(Document document)
        {
            this.document = document;
        }

        /// <summary>The cell's text with its end-of-cell mark.</summary>
        public Range Range => new Range(document, document.CellStart(this), document.IndexOf(this) + 1);
    }
}
