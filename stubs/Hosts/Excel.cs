// Stand-in for Excel's COM interop (Microsoft.Office.Interop.Excel), with the members the project
// calls. Excel can't run here: a workbook's .xlsx file is read through MiniExcel.
using System;
using System.Collections.Generic;
using System.Linq;
using MiniExcelLibs;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks = new Workbooks();

        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename)
        {
            return new Workbook(Filename);
        }
    }

    public class Workbook
    {
        public Sheets Worksheets;

        public Workbook(string pFilename)
        {
            Worksheets = new Sheets(pFilename);
        }

        public void Close(bool SaveChanges)
        {
        }
    }

    public class Sheets
    {
        string _filename;

        public Sheets(string pFilename)
        {
            _filename = pFilename;
        }

        /// <summary>
        /// Sheets are numbered from 1, as in Excel.
        /// </summary>
        public object this[object Index]
        {
            get
            {
                string sheet = MiniExcel.GetSheetNames(_filename)[(int)Index - 1];
                object[][] rows = MiniExcel.Query(_filename, sheetName: sheet).Cast<IDictionary<string, object>>().Select(r => r.Values.ToArray()).ToArray();
                object[,] values = new object[rows.Length, rows.Length == 0 ? 0 : rows.Max(r => r.Length)];
                for (int i = 0; i < rows.Length; i++)
                    for (int j = 0; j < rows[i].Length; j++)
                        values[i, j] = rows[i][j];
                return new Worksheet(values);
            }
        }
    }

    public class Worksheet
    {
        public Range UsedRange;

        public Worksheet(object[,] pValues)
        {
            UsedRange = new Range(pValues, 1, 1, pValues.GetLength(0), pValues.GetLength(1));
        }
    }

    /// <summary>
    /// A block of cells from row and column (both from 1) of the sheet's values.
    /// </summary>
    public class Range
    {
        object[,] _values;
        int _row, _column, _rows, _columns;

        public Range(object[,] pValues, int pRow, int pColumn, int pRows, int pColumns)
        {
            _values = pValues;
            _row = pRow;
            _column = pColumn;
            _rows = pRows;
            _columns = pColumns;
        }

        public int Count
        {
            get { return _rows * _columns; }
        }

        public Range Rows
        {
            get { return new Range(_values, _row, _column, _rows, 1); }
        }

        public Range Columns
        {
            get { return new Range(_values, _row, _column, 1, _columns); }
        }

        public Range Cells
        {
            get { return this; }
        }

        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                if ((int)RowIndex < 1 || (int)ColumnIndex < 1)
                    throw new ArgumentOutOfRangeException("RowIndex, ColumnIndex", "Cell indexes start at 1.");
                return new Range(_values, _row + (int)RowIndex - 1, _column + (int)ColumnIndex - 1, 1, 1);
            }
        }

        /// <summary>
        /// The first cell's value: a number as double, text as string, an empty cell as null.
        /// </summary>
        public object Value2
        {
            get { return _row <= _values.GetLength(0) && _column <= _values.GetLength(1) ? _values[_row - 1, _column - 1] : null; }
        }
    }
}
