/*
 * Runs a parameterized query over the shared Globals.SqlConnection into a DataTable, and
 * GetDataRow narrows that to its first row.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBDAVIO.Myridas.V12.Extensions
{
    /// <summary>
    /// Runs queries over Globals.SqlConnection.
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// The first row, or null when there is none.
        /// </summary>
        public static DataRow GetDataRow(string pSQL, List<SqlParameter> pParams)
        {
            DataTable dt = GetDataTable(pSQL, pParams);
            if (dt.Rows.Count == 0) return null;
            else return dt.Rows[0];
        }

        public static DataTable GetDataTable(string pSQL, List<SqlParameter> pParams)
        {
            SqlCommand cmd = new SqlCommand(pSQL, Globals.SqlConnection);
            // pParams must not be null. Each SqlParameter joins this command's collection, and
            // SqlClient refuses a parameter already held by another command, so a list serves one
            // call.
            cmd.Parameters.AddRange(pParams.ToArray());
            DataTable dt = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                // Fill opens Globals.SqlConnection if it is closed and closes it afterwards; an
                // open one is left open.
                da.Fill(dt);
            }
            return dt;
        }
    }
}
