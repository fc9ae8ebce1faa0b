using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace OBDAVIO.SQL.SMO
{
    public class obdavioSQLSMOConnection
    {
        /// <summary>
        /// Gives an SMO server connected with the SQL Server connection string. The caller
        /// disconnects it through ConnectionContext.
        /// </summary>
        public static Server ConnectToSQLServer(string ConnectionString)
        {
            ServerConnection sc = new ServerConnection(new SqlConnection(ConnectionString));
            sc.Connect();
            return new Server(sc);
        }
    }
}
