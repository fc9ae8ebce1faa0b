/*
 * Drives the purchase-order-to-sales-order import, the Excel price-list reader and the version
 * lookup against company databases prepared through GP.Sql. Each import test first builds its rows
 * with PurchaseOrder, then calls GP_SOPImport and reads the result back both through SalesDocument
 * (via Order) and with raw SQL on the company file. Price-list tests write a temporary workbook
 * with Workbook, keyed by the Headers titles, and then step through the parsed lines by index.
 * Failures are checked through GP_GetErrorMessage or the reported row and column.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MiniExcelLibs;
using OBDAVIO.MGP12.Objects;
using OBDAVIO.Myridas.V12.Extensions.M00;
using OBDAVIO.Myridas.V12.Extensions.M16;
using OBDAVIO.Myridas.V12.Extensions.M42;
using OBDAVIO.SQL;
using Xunit;

public class ExtensionsTests
{
    /// <summary>
    /// Column titles the price-list reader locates by name; Workbook pairs the i-th value of each
    /// row with the i-th title, so every row array in these tests follows this order.
    /// </summary>
    static readonly string[] Headers = { "base on u of m", "To QTY", "Item Number", "PRICELEVEL", "U Of M", "U Of M Price", "Currency ID", "Price Type" };

    /// <summary>
    /// A purchase order PONUMBER from vendor V1 (site MAIN, stored shortage option 1) with lines to
    /// site NORTH (customer CNORTH): ordered 10 less 3 cancelled, 5 with a comment ID, and one of
    /// status 3; document ID STD numbered from ORD0099.
    /// </summary>
    static void PurchaseOrder(string pCompany, string pPONumber, string pCommentID)
    {
        // The numbering and site tables are emptied first so each call starts from next number
        // ORD0099 with the same two sites; the purchase-order tables are not cleared, so each test
        // passes its own PO number.
        GP.Sql(pCompany, string.Format("DELETE FROM SOP40200; DELETE FROM obdavioSOPTB00029_IST_Sites; INSERT INTO SOP40200 VALUES (2, 'STD', 'ORD0099');"
            + "INSERT INTO obdavioSOPTB00029_IST_Sites VALUES ('MAIN', 'V1', 'CMAIN', 'STD', 1), ('NORTH', 'V2', 'CNORTH', 'STD', 0);"
            + "INSERT INTO POP10100 VALUES ('{0}', 'GROUND', '{1}', '2026-12-24'); INSERT INTO POP10150 VALUES ('{0}', 'first', 'second', '', '');"
            + "INSERT INTO POP10110 VALUES ('{0}', 1, 1, 'ITEM-A', 'NORTH', 10, 3, 'EACH', 'AIR', ''), ('{0}', 2, 2, 'ITEM-B', 'NORTH', 5, 0, 'BOX', 'AIR', 'LINEID'),"
            + "('{0}', 3, 3, 'ITEM-C', 'NORTH', 9, 0, 'EACH', 'AIR', ''); INSERT INTO POP10550 VALUES (1, '{0}', 1, 'line one', '', '', '')", pPONumber, pCommentID));
    }

    static SalesDocument Order(string pCompany, string pSOPNumber)
    {
        // Reads back a sales order of type 2 through a SQL connection logged in to the given
        // company.
        return new SalesDocument(obdavioSQLMGPConnection.GetDynamics10SqlConn(GP.DSN, "sa", "pw", pCompany), 2, pSOPNumber);
    }

    [Fact]
    public void PurchaseOrderIsImportedAsSalesOrder()
    {
        PurchaseOrder("TWO", "PO1", "");
        SOPImport import = new SOPImport();

        Assert.True(import.GP_SOPImport("PO1", "V1", "B1", "000-4100-00", "2026-12-13", "TWO", GP.DSN, "sa", "pw"), import.GP_GetErrorMessage());
        // The first order takes the number stored in SOP40200 by PurchaseOrder as it stands.
        Assert.Equal("ORD0099", import.GP_GetLastSOPNumber());

        SalesDocument order = Order("TWO", "ORD0099");
        // The header takes its customer from the lines' site NORTH (CNORTH) but its site from
        // vendor V1's own site MAIN, with the batch argument and the PO's shipping method.
        Assert.Equal("ORD0099 STD CNORTH PO1 MAIN B1 GROUND 2026-12-13", string.Join(" ", order.SalesDocHeader.SOPNumber, order.SalesDocHeader.DocumentID, order.SalesDocHeader.CustomerNumber,
            order.SalesDocHeader.CustomerPONumber, order.SalesDocHeader.Site, order.SalesDocHeader.BatchNumber, order.SalesDocHeader.ShippingMethod, order.SalesDocHeader.ReqShipDate.ToString("yyyy-MM-dd")));
        // Quantity is ordered less cancelled, 10 - 3 = 7 for ITEM-A; ITEM-C, the status 3 line, is
        // left out, and both remaining lines are moved to site MAIN at cost 0.
        Assert.Equal(new[] { "ITEM-A MAIN 7 EACH 0", "ITEM-B MAIN 5 BOX 0" }, System.Array.ConvertAll(order.SalesDocLines, l => string.Join(" ", l.ItemNumber, l.Site, l.Qty, l.UOfM, l.UnitCost)));
        // Header text comes from POP10150; each line yields its shortage option 2 and either its
        // comment text ("line one" from POP10550) or, where COMMENT_1 is null, the comment ID from
        // the PO line.
        Assert.Equal("first second 2 line one 2 LINEID", string.Join(" ", GP.Sql("TWO", "SELECT COMMENT_1 || ' ' || COMMENT_2 || ' ' || (SELECT group_concat(QtyShrtOpt || ' ' || ifnull(COMMENT_1, COMMNTID), ' ') FROM SOP10200 WHERE SOPNUMBE = 'ORD0099') FROM SOP10100 WHERE SOPNUMBE = 'ORD0099'")));

        // Importing the same PO again is not refused: it writes a second order and the number
        // advances to ORD0100.
        Assert.True(import.GP_SOPImport("PO1", "V1", "B1", "000-4100-00", "2026-12-13", "TWO", GP.DSN, "sa", "pw"));
        Assert.Equal("ORD0100", import.GP_GetLastSOPNumber());
    }

    [Fact]
    public void CommentIDAndRequiredDateOptionAreTakenFromThePurchaseOrder()
    {
        // Company TWO2 keeps this test's ORD0099 apart from the order the first test writes under
        // that number in TWO, since PurchaseOrder resets numbering on every call.
        PurchaseOrder("TWO2", "PO2", "POID");
        // Setting SOPImportDateOption to 1 makes the import use the purchase order's stored date
        // instead of the date argument.
        GP.Sql("TWO2", "INSERT INTO obdavioSYTB00001_TNPAR VALUES ('00029', 'SOPImportDateOption', 1)");
        SOPImport import = new SOPImport();

        Assert.True(import.GP_SOPImport("PO2", "V1", "B1", "000-4100-00", "2026-12-13", "TWO2", GP.DSN, "sa", "pw"), import.GP_GetErrorMessage());

        Assert.Equal("2026-12-24", Order("TWO2", "ORD0099").SalesDocHeader.ReqShipDate.ToString("yyyy-MM-dd"));
        // The PO's comment ID is copied to the header while COMMENT_1 is null or empty, so the
        // concatenation is exactly the ID.
        Assert.Equal("POID", GP.Sql("TWO2", "SELECT COMMNTID || ifnull(COMMENT_1, '') FROM SOP10100 WHERE SOPNUMBE = 'ORD0099'"));
    }

    [Fact]
    public void ImportFailsOnVendorSiteCustomerOrNumberingAndWritesNothing()
    {
        PurchaseOrder("TWO", "PO3", "");
        SOPImport import = new SOPImport();
        // Counted before the failures so the last assertion shows that none of them wrote a
        // header.
        long orders = (long)GP.Sql("TWO", "SELECT count(*) FROM SOP10100");

        Assert.False(import.GP_SOPImport("PO3", "V9", "B1", "000-4100-00", "2026-12-13", "TWO", GP.DSN, "sa", "pw"));
        Assert.Equal("Unable to locate IST details for Vendor ID V9.", import.GP_GetErrorMessage());

        // A line to another site's customer: eConnect refuses the whole order.
        GP.Sql("TWO", "INSERT INTO POP10110 VALUES ('PO3', 4, 1, 'ITEM-D', 'MAIN', 1, 0, 'EACH', 'AIR', '')");
        // V1 is valid again here, so the refusal comes from the new ITEM-D line, whose site MAIN
        // maps to customer CMAIN.
        Assert.False(import.GP_SOPImport("PO3", "V1", "B1", "000-4100-00", "2026-12-13", "TWO", GP.DSN, "sa", "pw"));
        Assert.Equal("Line item ITEM-D: the customer differs from the document's customer.", import.GP_GetErrorMessage());

        GP.Sql("TWO", "DELETE FROM obdavioSOPTB00029_IST_Sites WHERE LOCNCODE = 'NORTH'");
        // Earlier faults stay in place: the site message replacing the customer one shows the site
        // lookup fails before the customers are compared.
        Assert.False(import.GP_SOPImport("PO3", "V1", "B1", "000-4100-00", "2026-12-13", "TWO", GP.DSN, "sa", "pw"));
        Assert.Equal("Unable to locate IST details for Site ID NORTH.", import.GP_GetErrorMessage());

        GP.Sql("TWO", "DELETE FROM SOP40200");
        Assert.False(import.GP_SOPImport("PO3", "V1", "B1", "000-4100-00", "2026-12-13", "TWO", GP.DSN, "sa", "pw"));
        // With numbering, site and customer all wrong, the numbering message is the one reported,
        // so that check runs before the site lookup.
        Assert.StartsWith("Unable to retrieve next document number, SOPTYPE: 2 DOCID: STD No document number", import.GP_GetErrorMessage());
        Assert.Equal(orders, GP.Sql("TWO", "SELECT count(*) FROM SOP10100"));
    }

    static string Workbook(string[] pHeaders, params object[][] pRows)
    {
        // A random name in the temp folder keeps workbooks from separate calls apart.
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        foreach (object[] values in pRows)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            // Each row array must hold at least as many values as pHeaders; null values become
            // empty cells, so new object[8] writes a blank row.
            for (int i = 0; i < pHeaders.Length; i++)
                row[pHeaders[i]] = values[i];
            rows.Add(row);
        }
        MiniExcel.SaveAs(file, rows);
        return file;
    }

    [Fact]
    public void PriceListIsReadFromTheWorkbook()
    {
        // Below header row 1, sheet rows 2 and 4 hold data and row 3 is blank.
        string file = Workbook(Headers, new object[] { "Each", null, "100XLG", "RETAIL", "Each", 19.95, "Z-US$", 1 },
            new object[8], new object[] { null, 100, "128 SDRAM", "RETAIL", "Box", 250, "Z-US$", 2 });
        ImportPriceLists prices = new ImportPriceLists();

        Assert.True(prices.GP_ImportPriceLists(file), prices.GP_GetErrorMessage());
        // The blank row is skipped, leaving two lines.
        Assert.Equal(2, prices.GP_NumberOfItemPriceLines());
        Assert.True(prices.GP_GetItemPriceLine(0));
        // The empty To QTY cell reads as 0.
        Assert.Equal("2 100XLG Z-US$ RETAIL Each 1 0 19.95 Each", string.Join(" ", prices.IPL_ExcelRowNumber, prices.IPL_ItemNumber, prices.IPL_CurrencyID,
            prices.IPL_PriceLevel, prices.IPL_UOfM, prices.IPL_PriceType, prices.IPL_ToQty, prices.IPL_Price, prices.IPL_BaseOnUOfM));
        Assert.True(prices.GP_GetItemPriceLine(1));
        // The empty base-on cell reads as an empty string, giving "4 ".
        Assert.Equal("4 ", prices.IPL_ExcelRowNumber + " " + prices.IPL_BaseOnUOfM);
        // An index past the last line returns false.
        Assert.False(prices.GP_GetItemPriceLine(2));
    }

    [Fact]
    public void PriceListFailsOnAMissingColumnOrABadCell()
    {
        ImportPriceLists prices = new ImportPriceLists();

        // The headers lack U Of M Price, and the single row under them is blank.
        Assert.False(prices.GP_ImportPriceLists(Workbook(System.Array.FindAll(Headers, h => h != "U Of M Price"), new object[7])));
        Assert.Equal("U Of M Price column not found in the Excel Work Sheet.", prices.GP_GetErrorMessage());

        Assert.False(prices.GP_ImportPriceLists(Workbook(Headers, new object[] { "Each", 1, "100XLG", "RETAIL", "Each", 1, "Z-US$", "one" })));
        // A text value in the numeric Price Type cell stops the import, and CurrentRow and
        // CurrentColumn point at that cell, sheet row 2; the object is reused after the earlier
        // failure.
        Assert.Equal(new object[] { 2, "Price Type" }, new object[] { prices.CurrentRow, prices.CurrentColumn });
    }

    [Fact]
    public void VersionIsTheEntryAssemblysVersion()
    {
        Assembly entry = Assembly.GetEntryAssembly();
        // Under the test host an entry assembly exists, and its version is returned.
        Assert.Equal(entry.GetName().Version.ToString(), new General().GP_GetVersionNo());

        // Under GP, an unmanaged host, there is no entry assembly.
        Assembly.SetEntryAssembly(null);
        try
        {
            // With no entry assembly, the version comes from the assembly that defines General.
            Assert.Equal(typeof(General).Assembly.GetName().Version.ToString(), new General().GP_GetVersionNo());
        }
        finally
        {
            // The entry assembly is process-wide, so it is restored even when the assertion fails;
            // later tests would otherwise see null.
            Assembly.SetEntryAssembly(entry);
        }
    }
}
