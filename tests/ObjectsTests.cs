/*
 * Checks company lookups, SQL and ODBC logins and the reading of sales documents against the
 * DYNAMICS, TWO and TWO2 databases. The constructor rewrites the company master table before each
 * test, so the company tests see the same two rows whatever ran earlier. ODBC tests depend on the
 * static Dynamics.Globals session values, which each of them sets before connecting.
 * Sales-document tests insert rows by raw SQL and read them back through SalesDocument over a
 * connection from GetDynamics10SqlConn.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using Microsoft.Dexterity.Applications;
using OBDAVIO.MGP12.Objects;
using OBDAVIO.SQL;
using OBDAVIO.SQL.ODBC;
using Xunit;

public class ObjectsTests
{
    public ObjectsTests()
    {
        // xUnit builds a new instance per test, so this runs before each one; names are stored
        // with trailing spaces, and the lookups return them trimmed.
        GP.Sql("DYNAMICS", "DELETE FROM SY01500; INSERT INTO SY01500 VALUES ('TWO', 2, 'Fabrikam, Inc.   '), ('TWO2', 3, 'Contoso    ')");
    }

    [Fact]
    public void CompanyIsFoundByInterIDAndByCompanyID()
    {
        obdavioCompany byInterID = new obdavioCompany(GP.ConnectionString, "TWO");
        // The integer overload looks up by company ID, here 3 for TWO2.
        obdavioCompany byID = new obdavioCompany(GP.ConnectionString, 3);

        Assert.Equal(new object[] { "TWO", 2, "Fabrikam, Inc." }, new object[] { byInterID.InterCompanyID, byInterID.CompanyID, byInterID.CompanyName });
        Assert.Equal(new object[] { "TWO2", 3, "Contoso" }, new object[] { byID.InterCompanyID, byID.CompanyID, byID.CompanyName });
    }

    [Fact]
    public void AllCompaniesAreRetrieved()
    {
        obdavioCompany[] companies = obdavioCompany.RetrieveAllCompanies(GP.ConnectionString);

        // Expected in the order the constructor inserted them, with names trimmed.
        Assert.Equal(new[] { "TWO 2 Fabrikam, Inc.", "TWO2 3 Contoso" }, Array.ConvertAll(companies, c => c.InterCompanyID + " " + c.CompanyID + " " + c.CompanyName));
    }

    [Fact]
    public void CompanyLookUpsOnUnknownQuotedAndEmpty()
    {
        obdavioCompany unknown = new obdavioCompany(GP.ConnectionString, "NONE");
        // An unknown ID gives empty strings and 0 instead of an exception.
        Assert.Equal(new object[] { "", 0, "" }, new object[] { unknown.InterCompanyID, unknown.CompanyID, unknown.CompanyName });

        GP.Sql("DYNAMICS", "INSERT INTO SY01500 VALUES ('O''K', 9, 'Quoted')");
        // An ID containing an apostrophe still matches.
        Assert.Equal("Quoted", new obdavioCompany(GP.ConnectionString, "O'K").CompanyName);

        GP.Sql("DYNAMICS", "DELETE FROM SY01500");
        // An empty table returns null, not an empty array.
        Assert.Null(obdavioCompany.RetrieveAllCompanies(GP.ConnectionString));
    }

    [Fact]
    public void SqlConnectionLogsInToTheCompany()
    {
        using (SqlConnection conn = obdavioSQLMGPConnection.GetDynamics10SqlConn(GP.DSN, "sa", "pw", "TWO"))
        {
            conn.Open();
            // The connection is logged in to the database named by the last argument.
            Assert.Equal("TWO", conn.Database);
        }
    }

    [Fact]
    public void OdbcConnectionOpensOnTheSessionsCompanyOrANamedOne()
    {
        // The Globals are static and another test sets an unknown data source, so the values this
        // test needs are all set here before connecting.
        Dynamics.Globals.SqlDataSourceName.Value = GP.DSN;
        Dynamics.Globals.UserId.Value = "sa";
        Dynamics.Globals.SqlPassword.Value = "pw";
        Dynamics.Globals.IntercompanyId.Value = "TWO";

        OdbcConnection conn = Dynamics10ODBC.GetDynamics10Connection();
        // The connection comes back unopened; the caller opens and closes it.
        Assert.Equal(ConnectionState.Closed, conn.State);
        conn.Open();
        Assert.Equal("TWO", conn.Database);
        conn.Close();

        // The named overload replaces the session's company.
        conn = Dynamics10ODBC.GetDynamics10Connection("TWO2");
        conn.Open();
        Assert.Equal("TWO2", conn.Database);
        conn.Close();
    }

    [Fact]
    public void LoginsThroughAnUnknownDataSourceFail()
    {
        Dynamics.Globals.SqlDataSourceName.Value = "NONE";
        Dynamics.Globals.UserId.Value = "sa";
        // The ODBC path throws on a failed login, while the SQL path below returns null instead.
        Assert.Equal("The Dynamics GP Login failed", Assert.Throws<ApplicationException>(() => Dynamics10ODBC.GetDynamics10Connection("TWO")).Message);

        Assert.Null(obdavioSQLMGPConnection.GetDynamics10SqlConn("NONE", "sa", "pw", "TWO"));
    }

    [Fact]
    public void SalesDocumentIsReadWithItsLinesInOrder()
    {
        // Lines are inserted with the higher sequence first, and they come back sorted by
        // LNITMSEQ.
        GP.Sql("TWO", "INSERT INTO SOP10100 (SOPTYPE, SOPNUMBE, DOCID, DOCDATE, CUSTNMBR, CSTPONBR, LOCNCODE, BACHNUMB, SHIPMTHD, ReqShipDate) VALUES (2, 'DOC1', 'STDORD', '2026-12-01', 'AARON', 'PO9', 'MAIN', 'B1', 'GROUND', '2026-12-05');"
            + "INSERT INTO SOP10200 (SOPTYPE, SOPNUMBE, LNITMSEQ, ITEMNMBR, LOCNCODE, QUANTITY, UOFM, UNITCOST) VALUES (2, 'DOC1', 32768, 'ITEM-B', 'MAIN', 2.5, 'BOX', 4), (2, 'DOC1', 16384, 'ITEM-A', 'MAIN', 7, 'EACH', 1.25)");

        SalesDocument doc = new SalesDocument(obdavioSQLMGPConnection.GetDynamics10SqlConn(GP.DSN, "sa", "pw", "TWO"), 2, "DOC1");

        Assert.Equal("DOC1 STDORD 2026-12-01 AARON PO9 MAIN B1 GROUND 2026-12-05", string.Format("{0} {1} {2:yyyy-MM-dd} {3} {4} {5} {6} {7} {8:yyyy-MM-dd}", doc.SalesDocHeader.SOPNumber, doc.SalesDocHeader.DocumentID, doc.SalesDocHeader.DocumentDate,
            doc.SalesDocHeader.CustomerNumber, doc.SalesDocHeader.CustomerPONumber, doc.SalesDocHeader.Site, doc.SalesDocHeader.BatchNumber, doc.SalesDocHeader.ShippingMethod, doc.SalesDocHeader.ReqShipDate));
        // Fractional values survive: quantity 2.5 and cost 1.25.
        Assert.Equal(new[] { "16384 ITEM-A MAIN 7 EACH 1.25", "32768 ITEM-B MAIN 2.5 BOX 4" },
            Array.ConvertAll(doc.SalesDocLines, l => string.Join(" ", l.LineItemSequence, l.ItemNumber, l.Site, l.Qty, l.UOfM, l.UnitCost)));
    }

    [Fact]
    public void SalesDocumentFromHistoryAnotherCompanyOrNowhere()
    {
        // INV1 exists only in TWO's history tables and in TWO2's work table, so each constructor
        // form finds a different customer or nothing.
        GP.Sql("TWO", "INSERT INTO SOP30200 (SOPTYPE, SOPNUMBE, CUSTNMBR, DOCDATE, ReqShipDate) VALUES (3, 'INV1', 'HISTORY', '2026-01-01', '2026-01-01');"
            + "INSERT INTO SOP30300 (SOPTYPE, SOPNUMBE, LNITMSEQ, ITEMNMBR, QUANTITY, UNITCOST) VALUES (3, 'INV1', 16384, 'OLD', 1, 0)");
        GP.Sql("TWO2", "INSERT INTO SOP10100 (SOPTYPE, SOPNUMBE, CUSTNMBR, DOCDATE, ReqShipDate) VALUES (3, 'INV1', 'OTHER', '2026-01-01', '2026-01-01')");
        SqlConnection conn = obdavioSQLMGPConnection.GetDynamics10SqlConn(GP.DSN, "sa", "pw", "TWO");

        // The true flag reads the history tables SOP30200 and SOP30300.
        SalesDocument history = new SalesDocument(conn, 3, "INV1", true);
        Assert.Equal("HISTORY", history.SalesDocHeader.CustomerNumber);
        Assert.Equal("OLD", Assert.Single(history.SalesDocLines).ItemNumber);

        // Passing a company name reads from TWO2 even though the connection was opened on TWO.
        Assert.Equal("OTHER", new SalesDocument(conn, 3, "INV1", "TWO2").SalesDocHeader.CustomerNumber);

        // Without either, TWO's work tables hold no INV1: the header is null, while the line array
        // is empty rather than null.
        SalesDocument none = new SalesDocument(conn, 3, "INV1");
        Assert.Null(none.SalesDocHeader);
        Assert.Empty(none.SalesDocLines);
    }
}
