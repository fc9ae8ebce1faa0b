/*
 * Reads company records from the SY01500 table of the DYNAMICS database over SMO, opens Dynamics
 * GP-authenticated ODBC and SQL connections through Microsoft.Dexterity.GPConnection, and groups a
 * sales document header with its lines. Each company lookup connects, queries, copies the first
 * row into fields and disconnects in a finally block. Both connection helpers follow the same
 * order: Startup, Init, Connect, check ReturnCode, close the connection, then Shutdown, so callers
 * get back a closed connection whose connection string is set. SalesDocument makes two calls to
 * static SalesDocumentHeader methods, one for the header and one for the lines.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using Microsoft.SqlServer.Management.Smo;
using OBDAVIO.SQL.SMO;
using OBDAVIO.SQL.ODBC;
using Microsoft.SqlServer;

namespace OBDAVIO.MGP12.Objects
{
    public class obdavioCompany
    {
        private string _interCompanyID = "";
        private int _companyID;
        private string _companyName = "";

        public obdavioCompany(string ConnectionString, string InternalCompanyID)
        {

            string strsql = string.Format("SELECT CMPANYID, CMPNYNAM FROM SY01500 WHERE INTERID = '{0}'", InternalCompanyID.Trim().Replace("'", "''"));

            Server s = obdavioSQLSMOConnection.ConnectToSQLServer(ConnectionString);

            try
            {
                DataSet ds = s.Databases["DYNAMICS"].ExecuteWithResults(strsql);
                using (ds)
                {
                    // When no row matches, the constructor returns early and leaves the defaults:
                    // empty strings and a CompanyID of 0.
                    if (ds == null || ds.Tables[0].Rows.Count == 0)
                        return;

                    this._interCompanyID = InternalCompanyID;
                    // Column 0 is CMPANYID because of the SELECT order. It is read as a string and
                    // then parsed, so a non-numeric value would throw inside the try.
                    this._companyID = Convert.ToInt32(ds.Tables[0].Rows[0].ItemArray[0].ToString());
                    this._companyName = ds.Tables[0].Rows[0].ItemArray[1].ToString().Trim();
                }
            }
            finally
            {
                // This finally block disconnects both on the early return above and when an
                // exception is thrown.
                if (s != null)
                    s.ConnectionContext.Disconnect();
            }
        }

        public obdavioCompany(string ConnectionString, int CompanyID)
        {
            
            // CompanyID is an int, so it is formatted straight into the query with no quoting.
            string strsql = string.Format("SELECT INTERID, CMPNYNAM FROM SY01500 WHERE CMPANYID = {0}", CompanyID);

            Server s = obdavioSQLSMOConnection.ConnectToSQLServer(ConnectionString);

            try
            {
                DataSet ds = s.Databases["DYNAMICS"].ExecuteWithResults(strsql);
                using (ds)
                {
                    if (ds == null || ds.Tables[0].Rows.Count == 0)
                        return;

                    this._interCompanyID = ds.Tables[0].Rows[0].ItemArray[0].ToString().Trim();
                    this._companyID = CompanyID;
                    this._companyName = ds.Tables[0].Rows[0].ItemArray[1].ToString().Trim();
                }
            }
            finally
            {
                if (s != null)
                    s.ConnectionContext.Disconnect();
            }
        }

        /// <summary>
        /// Builds a company from values already in hand, with no database access.
        /// RetrieveAllCompanies uses it for each row.
        /// </summary>
        public obdavioCompany(string InterCompanyID, int CompanyID, string CompanyName)
        {
            this._interCompanyID = InterCompanyID;
            this._companyID = CompanyID;
            this._companyName = CompanyName;
        }

        public string InterCompanyID
        {
            get { return this._interCompanyID; }
        }
        public int CompanyID
        {
            get { return this._companyID; }
        }
        public string CompanyName
        {
            get { return this._companyName; }
        }

        /// <summary>
        /// Returns null, not an empty array, when SY01500 has no rows.
        /// </summary>
        public static obdavioCompany[] RetrieveAllCompanies(string ConnectionString)
        {
            string strsql = "SELECT INTERID, CMPANYID, CMPNYNAM FROM SY01500";

            Server s = obdavioSQLSMOConnection.ConnectToSQLServer(ConnectionString);

            try
            {
                DataSet ds = s.Databases["DYNAMICS"].ExecuteWithResults(strsql);
                using (ds)
                {
                    if (ds == null || ds.Tables[0].Rows.Count == 0)
                        return null;

                    // The array is sized to the row count. Item indexes 0, 1 and 2 follow the
                    // INTERID, CMPANYID, CMPNYNAM order of the SELECT.
                    obdavioCompany[] ret = new obdavioCompany[ds.Tables[0].Rows.Count];

                    for (int i=0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        ret[i] = new obdavioCompany(ds.Tables[0].Rows[i].ItemArray[0].ToString().Trim(),
                                                Convert.ToInt32(ds.Tables[0].Rows[i].ItemArray[1].ToString()),
                                                ds.Tables[0].Rows[i].ItemArray[2].ToString().Trim());
                    }
                    return ret;
                    
                }
            }
            finally
            {
                if (s != null)
                    s.ConnectionContext.Disconnect();
            }
        }
    }
}
namespace OBDAVIO.SQL.ODBC
{
    public class Dynamics10ODBC
    {
        /// <summary>
        /// Internal so that obdavioSQLMGPConnection can compare its own ReturnCode with the same
        /// success value.
        /// </summary>
        internal const int ReturnCodeSuccess = 1;
        private const int ReturnCodeLoginError = 2;
        private const int ReturnCodePasswordExpired = 65536;
        private const int ReturnCodeExceptionCaught = 131072;

        /// <summary>
        /// These static fields are shared by every caller, so each call reuses one OdbcConnection
        /// object and overwrites its ConnectionString.
        /// </summary>
        private static Microsoft.Dexterity.GPConnection _gpConnect;
        private static OdbcConnection _conn;

        /// <summary>
        /// Init runs once per application domain, when the type is first used. Each call starts the
        /// library again, as it shuts it down before it returns.
        /// </summary>
        static Dynamics10ODBC()
        {
            Microsoft.Dexterity.GPConnection.Startup();
            _gpConnect = new Microsoft.Dexterity.GPConnection();
            _gpConnect.Init("<product-name>", "<registration-key>");
            _conn = new OdbcConnection();
        }

        public static OdbcConnection GetDynamics10Connection()
        {
            return GetDynamics10Connection( null );
        }

        /// <summary>
        /// A null id falls back to the intercompany id in the current Dexterity globals. Any
        /// non-null value, including an empty string, is used as given.
        /// </summary>
        public static OdbcConnection GetDynamics10Connection(string DatabaseInterID)
        {
            // Startup is called again here because each earlier call ended with Shutdown.
            Microsoft.Dexterity.GPConnection.Startup();

            if( DatabaseInterID != null)
                _conn.ConnectionString = string.Format("DATABASE={0}", DatabaseInterID);
            else
                _conn.ConnectionString = string.Format("DATABASE={0}", Microsoft.Dexterity.Applications.Dynamics.Globals.IntercompanyId.Value);

            // The data source, user and password come from the running Dynamics GP globals rather
            // than from parameters.
            _gpConnect.Connect(_conn, Microsoft.Dexterity.Applications.Dynamics.Globals.SqlDataSourceName.Value
                                    , Microsoft.Dexterity.Applications.Dynamics.Globals.UserId.Value
                                    , Microsoft.Dexterity.Applications.Dynamics.Globals.SqlPassword.Value);

            if (_gpConnect.ReturnCode != ReturnCodeSuccess)
            {
                try
                {
                    // Only these three codes raise an exception. For them, the finally block shuts
                    // the library down before the exception leaves the method.
                    if (_gpConnect.ReturnCode == ReturnCodePasswordExpired)
                        throw new ApplicationException("The Dynamics GP Login failed - Sql Password has expired");
                    else if (_gpConnect.ReturnCode == ReturnCodeLoginError)
                        throw new ApplicationException("The Dynamics GP Login failed");
                    else if (_gpConnect.ReturnCode == ReturnCodeExceptionCaught)
                        throw new ApplicationException("The Dynamics GP Login failed - an exception was caught by the system");
                }
                finally
                {
                    Shutdown();
                }
            }

            // The connection is closed before it is returned, so the caller must Open it and will
            // use the connection string that Connect left on it.
            if (_conn.State == ConnectionState.Open)
                _conn.Close();

            Shutdown();

            return _conn;
        }

        private static void Shutdown()
        {
            Microsoft.Dexterity.GPConnection.Shutdown();
        }
    }
}
namespace OBDAVIO.SQL
{
    public class obdavioSQLMGPConnection
    {
        /// <summary>
        /// Returns null on any exception, including a failed login, after shutting the library down.
        /// The returned connection is closed.
        /// </summary>
        public static SqlConnection GetDynamics10SqlConn( string DSN, string UserID, string Password, string Company)
        {
            try
            {
                Microsoft.Dexterity.GPConnection.Startup();
                Microsoft.Dexterity.GPConnection GPConnect = new Microsoft.Dexterity.GPConnection();
                GPConnect.Init("<product-name>", "<registration-key>");
                SqlConnection sqlconn = new SqlConnection();

                // If Company is null or blank, the connection string stays empty and no catalog is
                // named.
                if(Company != null && Company.Trim().Length>0)
                    sqlconn.ConnectionString = string.Format("INITIAL CATALOG={0}", Company);

                GPConnect.Connect(sqlconn, DSN, UserID, Password);
                // Any code other than success throws here. The catch below turns that into a null
                // result.
                if (GPConnect.ReturnCode != Dynamics10ODBC.ReturnCodeSuccess)
                    throw new ApplicationException("The Dynamics GP Login failed");
                sqlconn.Close();

                Microsoft.Dexterity.GPConnection.Shutdown();

                return sqlconn;
            }
            catch(Exception)
            {
                // This path also covers failures in Startup, Init or Connect, so Shutdown runs on
                // every exit.
                Microsoft.Dexterity.GPConnection.Shutdown();
                return null;
            }
        }

        public static SqlConnection GetDynamics10SqlConn(string DSN, string UserID, string Password)
        {
            return GetDynamics10SqlConn(DSN, UserID, Password, null);
        }
    }
}
namespace OBDAVIO.MGP12.Objects
{
    public class SalesDocument
    {
        /// <summary>
        /// Both fields stay null after the parameterless constructor until they are assigned.
        /// </summary>
        public SalesDocumentHeader  SalesDocHeader;
        public SalesDocumentLine[]  SalesDocLines;

        public SalesDocument()
        {

        }

        /// <summary>
        /// Reads the current, not historical, tables and passes no company.
        /// </summary>
        public SalesDocument(SqlConnection SqlConn, int SOPType, string SOPNumber)
            : this(SqlConn, SOPType, SOPNumber, false)
        {

        }

        public SalesDocument(SqlConnection SqlConn, int SOPType, string SOPNumber, string Company)
            : this(SqlConn, SOPType, SOPNumber, Company, false)
        {

        }

        /// <summary>
        /// A null company is passed on, so RetrieveHeader and RetrieveLinesForHeader get no company
        /// name.
        /// </summary>
        public SalesDocument(SqlConnection SqlConn, int SOPType, string SOPNumber, bool Historical)
        {
            SalesDocHeader = SalesDocumentHeader.RetrieveHeader(SOPType, SOPNumber, SqlConn, null, Historical);
            SalesDocLines = SalesDocumentHeader.RetrieveLinesForHeader(SqlConn, SOPType, SOPNumber, null, Historical);
        }

        /// <summary>
        /// The header and the lines are fetched with two separate calls that take the same type,
        /// number, company and Historical flag.
        /// </summary>
        public SalesDocument(SqlConnection SqlConn, int SOPType, string SOPNumber, string Company, bool Historical)
        {
            SalesDocHeader = SalesDocumentHeader.RetrieveHeader(SOPType, SOPNumber, SqlConn, Company, Historical);
            SalesDocLines = SalesDocumentHeader.RetrieveLinesForHeader(SqlConn, SOPType, SOPNumber, Company, Historical);
        }
    }
}
