/*
 * Loads a price list from the first worksheet of an Excel workbook through Office interop, for a
 * GP caller that reads the results one field at a time. GP_ImportPriceLists opens the file, checks
 * that the header row holds eight required column names, and turns each later row into an
 * ItemPriceLine. After that, GP_NumberOfItemPriceLines and GP_GetItemPriceLine return the lines by
 * index through the public IPL_ string fields. Column positions are found once and cached in
 * ColumnNames and Columns, which every cell read then uses.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace OBDAVIO.Myridas.V12.Extensions.M42
{
    /// <summary>
    /// Holds a vendor ID together with its list of POLine entries.
    /// </summary>
    public class POHeader
    {
        public string VendorID = "";
        public List<POLine> POLines = new List<POLine>();
    }

    public class POLine
    {
        public string Site = "";
        public string ItemNumber = "";
        public string VendorItemNumber = "";
        public decimal Qty = 0;
        public string UOfM = "";
        public decimal UnitCost = 0;
        public string Currency = "";
    }

    public class ImportPriceLists
    {
        protected Application _excelApp;
        protected Workbook _excelWorkBook;
        protected Worksheet _excelWorkSheet;
        protected Range _excelRange;
        /// <summary>
        /// Null until GP_ImportPriceLists runs, so GP_NumberOfItemPriceLines and
        /// GP_GetItemPriceLine must come after it.
        /// </summary>
        protected List<ItemPriceLine> _itemPriceLines;

        /// <summary>
        /// ColumnNames and Columns are parallel lists: the entry at the same index gives a header
        /// name and its 1-based column in the used range.
        /// </summary>
        public List<string> ColumnNames;
        public List<int> Columns;
        /// <summary>
        /// Points at the cell being read. After a conversion error it still points there, so a
        /// caller can report the failing row and column.
        /// </summary>
        public string CurrentColumn;
        public int CurrentRow;

        /// <summary>
        /// Entry point for one price list workbook. Reads the first worksheet into the item price
        /// lines and returns true; on any failure it returns false and the reason is left in
        /// Globals.Error for GP_GetErrorMessage. Excel is closed whatever happens.
        /// </summary>
        public bool GP_ImportPriceLists(string pFileName)
        {
            bool result = false;

            try
            {
                // Reset on each call so that columns found in an earlier workbook are not reused.
                Globals.Error = "";
                this.ColumnNames = new List<string>();
                this.Columns = new List<int>();
                _itemPriceLines = new List<ItemPriceLine>();

                _excelApp = new Application();
                _excelWorkBook = _excelApp.Workbooks.Open(pFileName);
                // Interop collections are 1-based, so index 1 is the first worksheet. UsedRange
                // limits all later row and column counts.
                _excelWorkSheet = (Worksheet)_excelWorkBook.Worksheets[1];
                _excelRange = _excelWorkSheet.UsedRange;

                ValidateExcelWorkSheet();
                BuildItemPriceLineCollection();
                result = true;
            }
            catch (Exception ex)
            {
                Globals.Error = Globals.GetError(ex);
            }
            finally
            {
                // The workbook is closed without saving, and both objects are checked in case Open
                // or the Application constructor failed.
                if (_excelWorkBook != null) _excelWorkBook.Close(false);
                if (_excelApp != null) _excelApp.Quit();
            }

            return result;
        }

        public int GP_NumberOfItemPriceLines()
        {
            return _itemPriceLines.Count;
        }

        public string IPL_ExcelRowNumber = "";
        public string IPL_ItemNumber = "";
        public string IPL_CurrencyID = "";
        public string IPL_PriceLevel = "";
        public string IPL_UOfM = "";
        public string IPL_PriceType = "";
        public string IPL_ToQty = "";
        public string IPL_Price = "";
        public string IPL_BaseOnUOfM = "";
        /// <summary>
        /// Copies the zero-based entry into the IPL_ fields as text. An index at or past the end
        /// returns false and leaves the fields holding their previous values.
        /// </summary>
        public bool GP_GetItemPriceLine(int pIndex)
        {
            if (pIndex < _itemPriceLines.Count)
            {
                this.IPL_ExcelRowNumber = String.Format("{0}", _itemPriceLines[pIndex].ExcelRowNumber);
                this.IPL_ItemNumber = _itemPriceLines[pIndex].ItemNumber;
                this.IPL_CurrencyID = _itemPriceLines[pIndex].CurrencyID;
                this.IPL_PriceLevel = _itemPriceLines[pIndex].PriceLevel;
                this.IPL_UOfM = _itemPriceLines[pIndex].UOfM;
                this.IPL_PriceType = String.Format("{0}", _itemPriceLines[pIndex].PriceType);
                this.IPL_ToQty = String.Format("{0}", _itemPriceLines[pIndex].ToQty);
                this.IPL_Price = String.Format("{0}", _itemPriceLines[pIndex].Price);
                this.IPL_BaseOnUOfM = _itemPriceLines[pIndex].BaseOnUOfM;

                return true;
            }

            return false;
        }

        public string GP_GetErrorMessage()
        {
            return Globals.Error;
        }

        private void ValidateExcelWorkSheet()
        {
            // Fewer than two used rows means there is at most a header, with no price rows.
            if (_excelRange.Rows.Count < 2)
            {
                throw new ApplicationException("No details found in the Excel Work Sheet to import.");
            }

            // The first missing column throws with its name. Each found column is cached in the
            // order of these checks.
            CheckColumnExists("Price Type");
            CheckColumnExists("Item Number");
            CheckColumnExists("Currency ID");
            CheckColumnExists("PriceLevel");
            CheckColumnExists("U Of M");
            CheckColumnExists("To QTY");
            CheckColumnExists("U Of M Price");
            CheckColumnExists("Base On U Of M");


        }

        private void CheckColumnExists(string pColumnName)
        {
            int i = FindColumn(pColumnName);
            // Zero means the column was not found, since interop columns start at 1.
            if (i == 0)
            {
                throw new ApplicationException(String.Format("{0} column not found in the Excel Work Sheet.", pColumnName));
            }

            this.ColumnNames.Add(pColumnName);
            this.Columns.Add(i);
        }

        /// <summary>
        /// Checks the cache first and then scans the header row, ignoring case, so "item number"
        /// matches "Item Number". An empty header cell throws on ToString and is skipped by the
        /// empty catch.
        /// </summary>
        private int FindColumn(string pColumnName)
        {
            for (int i = 0; i < this.ColumnNames.Count; i++)
            {
                if (this.ColumnNames[i] == pColumnName)
                {
                    return this.Columns[i];
                }
            }

            for (int i = 1; i <= _excelRange.Columns.Count; i++)
            {
                try
                {
                    string header = (_excelRange.Cells[1, i] as Range).Value2.ToString();
                    if (header.ToUpper() == pColumnName.ToUpper())
                    {
                        return i;
                    }
                }
                catch (System.Exception)
                {
                }
            }

            return 0;
        }

        private void BuildItemPriceLineCollection()
        {
            // Row 1 is the header. The index is relative to UsedRange, so it equals the sheet row
            // only when the used range starts at row 1.
            for (int i = 2; i <= _excelRange.Rows.Count; i++)
            {
                ItemPriceLine itemPriceLine = new ItemPriceLine();
                itemPriceLine.ExcelRowNumber = i;

                this.CurrentRow = i;

                itemPriceLine.ItemNumber = this.GetCellValue(i, "Item Number", "");
                itemPriceLine.CurrencyID = this.GetCellValue(i, "Currency ID", "");
                itemPriceLine.PriceLevel = this.GetCellValue(i, "PriceLevel", "");
                itemPriceLine.UOfM = this.GetCellValue(i, "U Of M", "");
                // A blank cell gives "0" from the default. Text that does not parse throws, which
                // ends the whole import with CurrentRow and CurrentColumn left at that cell.
                itemPriceLine.PriceType = Convert.ToInt16(this.GetCellValue(i, "Price Type", 0));
                itemPriceLine.ToQty = Convert.ToDecimal(this.GetCellValue(i, "To QTY", 0));
                itemPriceLine.Price = Convert.ToDecimal(this.GetCellValue(i, "U Of M Price", 0));
                itemPriceLine.BaseOnUOfM = this.GetCellValue(i, "Base On U Of M", "");

                this.CurrentColumn = null;


                // A row is kept only if the item number, currency or price level is filled in.
                // Dropped rows leave gaps in the ExcelRowNumber values.
                if (itemPriceLine.ItemNumber != "" || itemPriceLine.CurrencyID != "" || itemPriceLine.PriceLevel != "")
                {
                    _itemPriceLines.Add(itemPriceLine);
                }
            }

            this.CurrentRow = 0;
        }


        private string GetCellValue(int pRow, string pColumn, object pDefault)
        {
            this.CurrentColumn = pColumn;

            // The column is always found in the cache here, since validation has already stored
            // all eight columns.
            Range range = (_excelRange.Cells[pRow, this.FindColumn(pColumn)] as Range);

            object value2 = range.Value2;

            // An empty cell returns the default as text: "" for the string columns and "0" for the
            // numeric ones.
            if (value2 == null)
            {
                return pDefault.ToString();
            }
            else
            {
                return value2.ToString();
            }
        }
    }
}
