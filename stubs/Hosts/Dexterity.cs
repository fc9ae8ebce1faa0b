// Stand-in for the Dynamics GP connection library (Microsoft.Dexterity.GPConnection) and the running
// GP session's globals. It is GP's sign-in, so it is not rebuilt: Init checks nothing, and Connect
// fills the connection from the ODBC DSN file and logs in by opening it, between Startup and Shutdown.
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.Dexterity
{
    public class GPConnection
    {
        public int ReturnCode;
        static bool _started;

        public static void Startup()
        {
            _started = true;
        }

        public static void Shutdown()
        {
            _started = false;
        }

        public void Init(string pProduct, string pKey)
        {
        }

        /// <summary>
        /// ReturnCode 1: logged in; 2: blank user, unknown DSN or login refused; 131072: not started or anything else.
        /// </summary>
        public void Connect(DbConnection pConnection, string pDataSourceName, string pUserID, string pPassword)
        {
            try
            {
                if (!_started)
                    throw new InvalidOperationException("Startup has not been called");
                Match dsn = Regex.Match(File.ReadAllText(DsnFile()), @"^\s*\[" + Regex.Escape(pDataSourceName) + @"\]([^\[]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                if (pUserID == null || pUserID.Trim().Length == 0 || !dsn.Success)
                {
                    ReturnCode = 2;
                    return;
                }
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = pConnection.ConnectionString;
                if (pConnection is SqlConnection)
                {
                    builder["Data Source"] = Key(dsn, "Server") + "," + Key(dsn, "Port");
                    builder["User ID"] = pUserID;
                    builder["Password"] = pPassword;
                }
                else
                {
                    builder["DSN"] = pDataSourceName;
                    builder["UID"] = pUserID;
                    builder["PWD"] = pPassword;
                }
                pConnection.ConnectionString = builder.ConnectionString;
                pConnection.Open();
                ReturnCode = 1;
            }
            catch (DbException)
            {
                ReturnCode = 2;
            }
            catch (Exception)
            {
                ReturnCode = 131072;
            }
        }

        static string DsnFile()
        {
            string file = Environment.GetEnvironmentVariable("ODBCINI");
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".odbc.ini");
            return File.Exists(file) ? file : "/etc/odbc.ini";
        }

        static string Key(Match pSection, string pKey)
        {
            return Regex.Match(pSection.Groups[1].Value, @"^\s*" + pKey + @"\s*=\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
        }
    }
}

namespace Microsoft.Dexterity.Applications
{
    public class Dynamics
    {
        /// <summary>
        /// The running session's values, set by whoever plays GP.
        /// </summary>
        public static class Globals
        {
            public static readonly Global IntercompanyId = new Global();
            public static readonly Global SqlDataSourceName = new Global();
            public static readonly Global UserId = new Global();
            public static readonly Global SqlPassword = new Global();
        }
    }

    public class Global
    {
        public string Value = "";
    }
}
