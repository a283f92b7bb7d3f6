// Stand-in for Excel (Microsoft.Office.Interop.Excel), which cannot be had here: it keeps workbooks,
// sheets and cell values in memory and, when made visible, prints each sheet to standard output.
// Formatting members do nothing or only keep their value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlAutoFilterOperator
    {
        xlAnd = 1,
        xlOr = 2
    }

    public class Application
    {
        private bool _visible;

        public Workbooks Workbooks { get; }
        public Window ActiveWindow { get; } = new Window();

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        /// <summary>
        /// Setting it to true shows the workbooks: each sheet's name, then its filled rows with the
        /// cells separated by tabs.
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                if (!value) return;
                foreach (Workbook book in Workbooks)
                    foreach (Worksheet sheet in book.Worksheets)
                        sheet.Print();
            }
        }

        /// <summary>Nothing runs apart from this object, so quitting leaves nothing to end.</summary>
        public void Quit()
        {
        }
    }

    public class Window
    {
        public int SplitRow { get; set; }
        public bool FreezePanes { get; set; }
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application _application;
        private readonly List<Workbook> _books = new List<Workbook>();

        internal Workbooks(Application application)
        {
            _application = application;
        }

        public int Count => _books.Count;

        /// <summary>One-based, as in Excel.</summary>
        public Workbook this[object Index] => _books[(int)Index - 1];

        public Workbook Add()
        {
            Workbook book = new Workbook(_application);
            _books.Add(book);
            return book;
        }

        public IEnumerator GetEnumerator() => _books.ToList().GetEnumerator();
    }

    public class Workbook
    {
        public Sheets Worksheets { get; }

        internal Workbook(Application application)
        {
            Worksheets = new Sheets(application);
            Worksheets.Add();
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly Application _application;
        internal readonly List<Worksheet> Items = new List<Worksheet>();
        private int _created;

        internal Sheets(Application application)
        {
            _application = application;
        }

        public int Count => Items.Count;

        /// <summary>One-based, as in Excel.</summary>
        public Worksheet this[object Index] => Items[(int)Index - 1];

        /// <summary>
        /// Inserts a new sheet before the given one, or first when none is given.
        /// </summary>
        public Worksheet Add(object Before = null)
        {
            Worksheet sheet = new Worksheet(_application, this, "Sheet" + ++_created);
            Items.Insert(Before is Worksheet before ? Items.IndexOf(before) : 0, sheet);
            return sheet;
        }

        /// <summary>
        /// Enumerates a copy, so that a sheet may be deleted while the sheets are enumerated.
        /// </summary>
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public class Worksheet
    {
        private readonly Sheets _sheets;
        internal readonly Dictionary<Tuple<int, int>, object> Values = new Dictionary<Tuple<int, int>, object>();

        public string Name { get; set; }
        public Application Application { get; }
        public Range Cells => new Range(this, 0, 0, false);
        public Range Rows => new Range(this, 0, 0, false);
        public Range Columns => new Range(this, 0, 0, true);

        internal Worksheet(Application application, Sheets sheets, string name)
        {
            Application = application;
            _sheets = sheets;
            Name = name;
        }

        public void Delete()
        {
            _sheets.Items.Remove(this);
        }

        internal void Print()
        {
            Console.WriteLine(Name);
            foreach (int row in Values.Keys.Select(k => k.Item1).Distinct().OrderBy(r => r))
            {
                int last = Values.Keys.Where(k => k.Item1 == row).Max(k => k.Item2);
                Console.WriteLine(string.Join("\t", Enumerable.Range(1, last).Select(column =>
                    Values.TryGetValue(Tuple.Create(row, column), out object value) ? Convert.ToString(value) : "")));
            }
        }
    }

    /// <summary>
    /// A cell, a whole row (Column 0) or a whole column (Row 0) of a sheet.
    /// </summary>
    public class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _row;
        private readonly int _column;
        private readonly bool _columnFirst;

        internal Range(Worksheet sheet, int row, int column, bool columnFirst)
        {
            _sheet = sheet;
            _row = row;
            _column = column;
            _columnFirst = columnFirst;
        }

        /// <summary>
        /// Cells[row, column] and Rows[row, Missing] take the row first, Columns[column, Missing] the
        /// column.
        /// </summary>
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                int first = (int)RowIndex;
                int second = ColumnIndex is int index ? index : 0;
                return _columnFirst ? new Range(_sheet, second, first, false) : new Range(_sheet, first, second, false);
            }
        }

        public object Value2
        {
            get { return _sheet.Values.TryGetValue(Tuple.Create(_row, _column), out object value) ? value : null; }
            set { _sheet.Values[Tuple.Create(_row, _column)] = value; }
        }

        public Range EntireRow => new Range(_sheet, _row, 0, false);
        public Style Style { get; } = new Style();
        public Font Font { get; } = new Font();

        public object Activate() => true;
        public object Select() => true;
        public object AutoFit() => true;

        public object AutoFilter(object Field, object Criteria1, XlAutoFilterOperator Operator, object Criteria2, object VisibleDropDown) => true;
    }

    public class Style
    {
        public Font Font { get; } = new Font();
    }

    public class Font
    {
        public object Size { get; set; }
        public object Bold { get; set; }
    }
}
