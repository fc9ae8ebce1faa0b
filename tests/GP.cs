using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

// The jobs share GP's static session values and Globals, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the stand-in SQL server at the ODBCINI data source GP, on DYNAMICS, TWO and TWO2 made from
/// the table scripts in a new data folder.
/// </summary>
static class GP
{
    public const string DSN = "GP";
    public static readonly string ConnectionString;
    static readonly string Folder = Directory.CreateTempSubdirectory("gp").FullName;

    static GP()
    {
        string root = Path.Combine(AppContext.BaseDirectory, "../../../../");
        string ini = File.ReadAllText(Environment.GetEnvironmentVariable("ODBCINI"));
        string server = Regex.Match(ini, @"Server\s*=\s*(\S+)").Groups[1].Value, port = Regex.Match(ini, @"Port\s*=\s*(\d+)").Groups[1].Value;
        Sql("DYNAMICS", File.ReadAllText(root + "stubs/sql/DYNAMICS.sql"));
        foreach (string company in new[] { "TWO", "TWO2" })
            Sql(company, File.ReadAllText(root + "stubs/sql/COMPANY.sql") + File.ReadAllText(root + "002_OBDAVIOMyridasV12Extensions/sql/obdavioSOPTB00029.sql"));
        SqlServer.Program.Listen(server, int.Parse(port), Folder);
        ConnectionString = string.Format("Data Source={0},{1};User ID=sa;Password=pw", server, port);
    }

    /// <summary>
    /// Runs SQL straight on a database's file and gives the first value it returns.
    /// </summary>
    public static object Sql(string pDatabase, string pSQL)
    {
        using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(Folder, pDatabase + ".db")))
        {
            conn.Open();
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = pSQL;
            return cmd.ExecuteScalar();
        }
    }
}
