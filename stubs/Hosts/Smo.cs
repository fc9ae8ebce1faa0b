// Stand-in for SQL Server Management Objects (SMO), with the members the project calls. Each query
// runs over System.Data.SqlClient in the database it is asked of.
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public SqlConnection SqlConnectionObject;

        public ServerConnection(SqlConnection pConnection)
        {
            SqlConnectionObject = pConnection;
        }

        public void Connect()
        {
            if (SqlConnectionObject.State != ConnectionState.Open)
                SqlConnectionObject.Open();
        }

        public void Disconnect()
        {
            SqlConnectionObject.Close();
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public ServerConnection ConnectionContext;
        public DatabaseCollection Databases;

        public Server(ServerConnection pConnection)
        {
            ConnectionContext = pConnection;
            Databases = new DatabaseCollection(pConnection);
        }
    }

    public class DatabaseCollection
    {
        ServerConnection _connection;

        public DatabaseCollection(ServerConnection pConnection)
        {
            _connection = pConnection;
        }

        /// <summary>
        /// Any name gives a Database here, even one the server lacks; in SMO the collection gives
        /// null for a name it doesn't hold.
        /// </summary>
        public Database this[string pName]
        {
            get { return new Database(_connection, pName); }
        }
    }

    public class Database
    {
        ServerConnection _connection;
        public string Name;

        public Database(ServerConnection pConnection, string pName)
        {
            _connection = pConnection;
            Name = pName;
        }

        public DataSet ExecuteWithResults(string pSQL)
        {
            _connection.Connect();
            _connection.SqlConnectionObject.ChangeDatabase(Name);
            DataSet ds = new DataSet();
            using (SqlDataAdapter da = new SqlDataAdapter(pSQL, _connection.SqlConnectionObject))
                da.Fill(ds);
            return ds;
        }
    }
}
