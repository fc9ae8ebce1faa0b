using System;
using System.Data.SqlClient;
using OBDAVIO.SQL;

namespace OBDAVIO.Myridas.V12.Extensions
{
    /// <summary>
    /// Values shared by the calls that GP makes: the login's connection and company, and the last
    /// error message.
    /// </summary>
    public class Globals
    {
        public static string Company = "";
        public static string UserID = "";
        public static string Error = "";
        public static string EDIConnectionString = "";
        public static SqlConnection SqlConnection;

        /// <summary>
        /// Logs in to the company as the GP user and keeps the connection, closed.
        /// </summary>
        public static void GenerateSqlConnection(string pCompany, string pDSN, string pUserID, string pPassword)
        {
            SqlConnection = obdavioSQLMGPConnection.GetDynamics10SqlConn(pDSN, pUserID, pPassword, pCompany);
            if (SqlConnection == null)
                throw new ApplicationException(string.Format("Unable to log in to Dynamics GP as {0} through {1}.", pUserID, pDSN));
        }

        /// <summary>
        /// The exception's message followed by those of its inner exceptions.
        /// </summary>
        public static string GetError(Exception pException)
        {
            string error = pException.Message;
            for (Exception inner = pException.InnerException; inner != null; inner = inner.InnerException)
                error += " " + inner.Message;
            return error;
        }
    }
}
