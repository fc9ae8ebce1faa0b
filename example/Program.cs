// Plays GP's part: each command makes the call that GP would make and prints what comes back.
using System;
using System.Data.Odbc;
using System.Data.SqlClient;
using Microsoft.Dexterity.Applications;
using OBDAVIO.MGP12.Objects;
using OBDAVIO.Myridas.V12.Extensions.M00;
using OBDAVIO.Myridas.V12.Extensions.M16;
using OBDAVIO.Myridas.V12.Extensions.M42;
using OBDAVIO.SQL;
using OBDAVIO.SQL.ODBC;

class Program
{
    static void Main(string[] args)
    {
        // Any exception from a command, including IndexOutOfRangeException when arguments are
        // missing, ends as its message on the console.
        try
        {
            Run(args);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    static void Run(string[] args)
    {
        // With no arguments the empty string is switched on, which falls to the usage text.
        switch (args.Length == 0 ? "" : args[0])
        {
            case "companies":
                // A null array from RetrieveAllCompanies is treated as an empty one, so nothing
                // prints.
                foreach (obdavioCompany c in obdavioCompany.RetrieveAllCompanies(args[1]) ?? new obdavioCompany[0])
                    Print(c);
                break;
            case "company":
                int id;
                // A numeric third argument picks the constructor taking an int, and anything else
                // the one taking a string; for example "2" goes as 2 and "TWO" as text.
                Print(int.TryParse(args[2], out id) ? new obdavioCompany(args[1], id) : new obdavioCompany(args[1], args[2]));
                break;
            case "sqlconn":
                // A missing fifth argument passes null for the company.
                SqlConnection sqlconn = obdavioSQLMGPConnection.GetDynamics10SqlConn(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);
                // A null connection is reported as a failed login.
                if (sqlconn == null)
                    throw new ApplicationException("The Dynamics GP Login failed");
                // Open is called here, so the connection must come back closed; Database then
                // shows which database the login landed in.
                sqlconn.Open();
                Console.WriteLine(sqlconn.Database);
                break;
            case "odbc":
                // The DSN, user, password and company are put into the session globals, because
                // GetDynamics10Connection is given at most the INTERID.
                Dynamics.Globals.SqlDataSourceName.Value = args[1];
                Dynamics.Globals.UserId.Value = args[2];
                Dynamics.Globals.SqlPassword.Value = args[3];
                Dynamics.Globals.IntercompanyId.Value = args[4];
                OdbcConnection odbc = args.Length > 5 ? Dynamics10ODBC.GetDynamics10Connection(args[5]) : Dynamics10ODBC.GetDynamics10Connection();
                odbc.Open();
                Console.WriteLine(odbc.Database);
                break;
            case "salesdoc":
                SqlConnection conn = obdavioSQLMGPConnection.GetDynamics10SqlConn(args[1], args[2], args[3]);
                // "history" counts only as the eighth argument, so the company must be given
                // before it.
                bool history = args.Length > 7 && args[7] == "history";
                SalesDocument doc = new SalesDocument(conn, int.Parse(args[4]), args[5], args.Length > 6 ? args[6] : null, history);
                // A missing header is reported, but the loop below still prints whatever lines
                // came back.
                if (doc.SalesDocHeader == null)
                    Console.WriteLine("No such document.");
                else
                    Console.WriteLine("{0} {1} {2:yyyy-MM-dd} customer {3} PO {4} site {5} batch {6} ship {7} by {8:yyyy-MM-dd}", doc.SalesDocHeader.SOPNumber, doc.SalesDocHeader.DocumentID,
                        doc.SalesDocHeader.DocumentDate, doc.SalesDocHeader.CustomerNumber, doc.SalesDocHeader.CustomerPONumber, doc.SalesDocHeader.Site,
                        doc.SalesDocHeader.BatchNumber, doc.SalesDocHeader.ShippingMethod, doc.SalesDocHeader.ReqShipDate);
                foreach (SalesDocumentLine line in doc.SalesDocLines)
                    Console.WriteLine("  {0} {1} {2} {3} {4} at {5}", line.LineItemSequence, line.ItemNumber, line.Site, line.Qty, line.UOfM, line.UnitCost);
                break;
            case "sopimport":
                SOPImport import = new SOPImport();
                // Takes nine positional arguments in the usage line's order; success prints the
                // SOP number just made, and failure prints the stored error message.
                if (import.GP_SOPImport(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9]))
                    Console.WriteLine(import.GP_GetLastSOPNumber());
                else
                    Console.WriteLine(import.GP_GetErrorMessage());
                break;
            case "pricelist":
                ImportPriceLists prices = new ImportPriceLists();
                // After a failure the loop below still runs and lists any lines that can be
                // fetched.
                if (!prices.GP_ImportPriceLists(args[1]))
                    Console.WriteLine("{0} (row {1}, column {2})", prices.GP_GetErrorMessage(), prices.CurrentRow, prices.CurrentColumn);
                // The IPL_ values are read after each true result, and the first false result ends
                // the loop.
                for (int i = 0; prices.GP_GetItemPriceLine(i); i++)
                    Console.WriteLine("{0}: {1} {2} {3} {4} type {5} to {6} at {7} base {8}", prices.IPL_ExcelRowNumber, prices.IPL_ItemNumber, prices.IPL_CurrencyID,
                        prices.IPL_PriceLevel, prices.IPL_UOfM, prices.IPL_PriceType, prices.IPL_ToQty, prices.IPL_Price, prices.IPL_BaseOnUOfM);
                break;
            case "version":
                Console.WriteLine(new General().GP_GetVersionNo());
                break;
            default:
                Console.WriteLine("usage: example companies <connection string> | company <connection string> <INTERID or CMPANYID>");
                Console.WriteLine("  | sqlconn <DSN> <user> <password> [company] | odbc <DSN> <user> <password> <company> [INTERID]");
                Console.WriteLine("  | salesdoc <DSN> <user> <password> <SOPType> <SOPNumber> [company] [history]");
                Console.WriteLine("  | sopimport <PONumber> <VendorID> <BatchNo> <AccountNumber> <UserDate> <Company> <DSN> <user> <password>");
                Console.WriteLine("  | pricelist <file.xlsx> | version");
                break;
        }
    }

    static void Print(obdavioCompany pCompany)
    {
        Console.WriteLine("{0} {1} {2}", pCompany.InterCompanyID, pCompany.CompanyID, pCompany.CompanyName);
    }
}
