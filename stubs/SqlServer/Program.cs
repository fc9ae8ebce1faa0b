// Stand-in for Microsoft SQL Server. It speaks enough TDS 7.4 on TCP for System.Data.SqlClient and
// the FreeTDS ODBC driver, and keeps each database as the SQLite file NAME.db in a data folder.
// Any user and password are accepted. Usage: SqlServer <address> <port> <data folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Listen(args[0], int.Parse(args[1]), args[2]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Listen(string pAddress, int pPort, string pFolder)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(pAddress), pPort);
            listener.Start();
            Start(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Start(() => new Session(client.GetStream(), pFolder).Run());
                }
            });
        }

        static void Start(ThreadStart pWork)
        {
            new Thread(pWork) { IsBackground = true }.Start();
        }
    }

    class Session
    {
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        Stream _stream;
        string _folder;
        string _loginDatabase;
        string _database;
        SqliteConnection _db;
        MemoryStream _buffer = new MemoryStream();
        BinaryWriter _out;

        public Session(Stream pStream, string pFolder)
        {
            _stream = pStream;
            _folder = pFolder;
            _out = new BinaryWriter(_buffer);
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type, status;
                    BinaryReader r = new BinaryReader(new MemoryStream(Receive(out type, out status)));
                    if (type == 0x12)
                        _out.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 208, 0, 0, 2 });
                    else if (type == 0x10 && !Login(r))
                    {
                        Send();
                        return;
                    }
                    else if (type == 0x01 || type == 0x03)
                    {
                        // A pooled connection is reset to the database it logged in to.
                        if ((status & 0x08) != 0 && _database != _loginDatabase)
                            Open(_loginDatabase);
                        r.ReadBytes(r.ReadInt32() - 4);
                        if (type == 0x01)
                            Execute(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))), new Dictionary<string, object>(), 0xFD);
                        else
                            Call(r);
                    }
                    Send();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (_db != null)
                    _db.Dispose();
                _stream.Dispose();
            }
        }

        byte[] Receive(out byte pType, out byte pStatus)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            pStatus = 0;
            do
            {
                _stream.ReadExactly(header);
                if (message.Length == 0)
                    pStatus = header[1];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                _stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 1) == 0);
            pType = header[0];
            return message.ToArray();
        }

        void Send()
        {
            byte[] data = _buffer.ToArray();
            int offset = 0;
            do
            {
                // Packets are fixed at 4096 bytes, header included; SQL Server uses the packet
                // size agreed at login.
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length == data.Length;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                _stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
            _stream.Flush();
            _buffer.SetLength(0);
        }

        bool Login(BinaryReader r)
        {
            byte[] login = ((MemoryStream)r.BaseStream).ToArray();
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            try
            {
                // A login that names no database opens DYNAMICS.db; SQL Server would use the
                // login's default database.
                Open(database.Length > 0 ? database : "DYNAMICS");
            }
            catch (Exception)
            {
                Error(4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                Done(0xFD, 0x02, 0, 0);
                return false;
            }
            _loginDatabase = _database;
            _out.Write((byte)0xE3);
            _out.Write((ushort)8);
            _out.Write((byte)7);
            _out.Write((byte)5);
            _out.Write(Collation);
            _out.Write((byte)0);
            _out.Write((byte)0xAD);
            _out.Write((ushort)30);
            _out.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar("SQL Server");
            _out.Write(new byte[] { 15, 0, 7, 208 });
            Done(0xFD, 0, 0, 0);
            return true;
        }

        /// <summary>
        /// Opens NAME.db in the data folder, which must exist, and tells the client the new database.
        /// </summary>
        void Open(string pDatabase)
        {
            SqliteConnection db = new SqliteConnection(string.Format("Data Source={0};Mode=ReadWrite", Path.Combine(_folder, pDatabase + ".db")));
            db.Open();
            if (_db != null)
                _db.Dispose();
            _db = db;
            string old = _database ?? "";
            _database = pDatabase;
            _out.Write((byte)0xE3);
            _out.Write((ushort)(3 + 2 * (pDatabase.Length + old.Length)));
            _out.Write((byte)1);
            BVarChar(pDatabase);
            BVarChar(old);
        }

        /// <summary>
        /// An RPC call of sp_executesql: the statement, the parameter list (not needed here), then
        /// the parameters' values by name.
        /// </summary>
        void Call(BinaryReader r)
        {
            ushort nameLength = r.ReadUInt16();
            // Whatever procedure the call names is handled as sp_executesql; SQL Server runs the
            // procedure named.
            r.ReadBytes(nameLength == 0xFFFF ? 4 : nameLength * 2 + 2);
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            string sql = null;
            for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                object value = Value(r);
                if (i == 0)
                    sql = (string)value;
                else if (i > 1)
                    parameters[name] = value;
            }
            Execute(sql, parameters, 0xFE);
        }

        static object Value(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0xA7:
                case 0xAF:
                case 0xE7:
                case 0xEF:
                    bool max = r.ReadUInt16() == 0xFFFF;
                    r.ReadBytes(5);
                    byte[] text;
                    if (max)
                    {
                        if (r.ReadInt64() == -1)
                            return null;
                        MemoryStream chunks = new MemoryStream();
                        for (int length = r.ReadInt32(); length > 0; length = r.ReadInt32())
                            chunks.Write(r.ReadBytes(length));
                        text = chunks.ToArray();
                    }
                    else
                    {
                        ushort length = r.ReadUInt16();
                        if (length == 0xFFFF)
                            return null;
                        text = r.ReadBytes(length);
                    }
                    return type < 0xE0 ? Encoding.Latin1.GetString(text) : Encoding.Unicode.GetString(text);
                case 0x6A:
                case 0x6C:
                    r.ReadBytes(2);
                    byte scale = r.ReadByte();
                    byte size = r.ReadByte();
                    if (size == 0)
                        return null;
                    bool negative = r.ReadByte() == 0;
                    byte[] m = new byte[16];
                    r.ReadBytes(size - 1).CopyTo(m, 0);
                    // Decimal and numeric parameters reach SQLite as double, so digits beyond
                    // double precision are lost; SQL Server keeps them exact.
                    return (double)new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), negative, scale);
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                    r.ReadByte();
                    byte[] b = r.ReadBytes(r.ReadByte());
                    if (b.Length == 0)
                        return null;
                    if (type == 0x6D)
                        return BitConverter.ToDouble(b);
                    if (type == 0x6F)
                        return BaseDate.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b) : b.Length == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
            }
            throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported.", type));
        }

        /// <summary>
        /// Runs the SQL as written in the current database, less the dbo. prefix and SET statements,
        /// and writes each result set with its rows, or the error, ending with a done token.
        /// </summary>
        void Execute(string pSQL, Dictionary<string, object> pParameters, byte pDone)
        {
            string sql = Regex.Replace(pSQL, @"\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*SET\s+[^;\r\n]*;?", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // USE is honoured only when it makes up the whole batch; SQL Server also accepts it
            // among other statements.
            Match use = Regex.Match(sql, @"^\s*use\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
            try
            {
                if (use.Success)
                    Open(use.Groups[1].Value);
                if (use.Success || sql.Trim().Length == 0)
                {
                    Done(pDone, 0, 0, 0);
                    return;
                }
                using (SqliteCommand cmd = _db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    foreach (KeyValuePair<string, object> p in pParameters)
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (rd.FieldCount > 0)
                                Rows(rd, pDone == 0xFE ? (byte)0xFF : (byte)0xFD);
                        }
                        while (rd.NextResult());
                        Done(pDone, 0x10, 0, Math.Max(rd.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                // Error numbers are 50000 plus SQLite's code rather than SQL Server's own numbers,
                // so a client testing for a particular SQL Server error number won't find it.
                Error(ex is SqliteException ? 50000 + ((SqliteException)ex).SqliteErrorCode : 50000, ex.Message);
                Done(pDone, 0x02, 0, 0);
            }
        }

        void Rows(SqliteDataReader rd, byte pDone)
        {
            // The column's declared type gives the TDS type: integer, datetime, float or nvarchar.
            char[] kinds = new char[rd.FieldCount];
            _out.Write((byte)0x81);
            _out.Write((ushort)rd.FieldCount);
            for (int i = 0; i < rd.FieldCount; i++)
            {
                string t = rd.GetDataTypeName(i).ToUpperInvariant();
                // Decimal and numeric columns go back as float and integer columns as 4-byte int,
                // whereas SQL Server sends each column's own type; every other non-date type goes
                // as nvarchar.
                kinds[i] = t.Contains("INT") ? 'i' : t.Contains("DATE") ? 'd' : Regex.IsMatch(t, "REAL|FLOA|DOUB|NUM|DEC") ? 'f' : 's';
                _out.Write(0);
                _out.Write((ushort)1);
                if (kinds[i] == 's')
                {
                    _out.Write((byte)0xE7);
                    _out.Write((ushort)8000);
                    _out.Write(Collation);
                }
                else
                    _out.Write(kinds[i] == 'i' ? new byte[] { 0x26, 4 } : kinds[i] == 'd' ? new byte[] { 0x6F, 8 } : new byte[] { 0x6D, 8 });
                BVarChar(rd.GetName(i));
            }
            long count = 0;
            for (; rd.Read(); count++)
            {
                _out.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object v = rd.GetValue(i);
                    if (v is DBNull)
                        _out.Write(kinds[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    else if (kinds[i] == 's')
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        _out.Write((ushort)text.Length);
                        _out.Write(text);
                    }
                    else if (kinds[i] == 'i')
                    {
                        _out.Write((byte)4);
                        _out.Write(Convert.ToInt32(v));
                    }
                    else if (kinds[i] == 'f')
                    {
                        _out.Write((byte)8);
                        _out.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        DateTime date = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        _out.Write((byte)8);
                        _out.Write((date.Date - BaseDate).Days);
                        _out.Write((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                }
            }
            Done(pDone, 0x11, 0xC1, count);
        }

        void Done(byte pToken, ushort pStatus, ushort pCommand, long pCount)
        {
            _out.Write(pToken);
            _out.Write(pStatus);
            _out.Write(pCommand);
            _out.Write(pCount);
        }

        void Error(int pNumber, string pMessage)
        {
            _out.Write((byte)0xAA);
            _out.Write((ushort)(4 + 1 + 1 + 2 + 2 * pMessage.Length + 1 + 1 + 4));
            _out.Write(pNumber);
            _out.Write((byte)1);
            _out.Write((byte)16);
            _out.Write((ushort)pMessage.Length);
            _out.Write(Encoding.Unicode.GetBytes(pMessage));
            _out.Write((ushort)0);
            _out.Write(0);
        }

        void BVarChar(string pText)
        {
            _out.Write((byte)pText.Length);
            _out.Write(Encoding.Unicode.GetBytes(pText));
        }
    }
}
