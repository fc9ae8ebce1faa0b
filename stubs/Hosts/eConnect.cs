// Stand-in for Dynamics GP eConnect, with the members the project calls. It does the work in the
// company database that the connection string names, logged in as the process's own user in place
// of integrated security: sales document numbers from SOP40200, documents into SOP10100 and SOP10200.
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Microsoft.Dynamics.GP.eConnect
{
    public enum SopType
    {
        SOPOrder = 2
    }

    public enum IncrementDecrement
    {
        Increment
    }

    public class GetNextDocNumbers : IDisposable
    {
        /// <summary>
        /// Gives the next number kept for the document ID and type, and keeps the one after it.
        /// </summary>
        public string GetNextSOPNumber(IncrementDecrement pIncrement, string pDocID, SopType pSopType, string pConnectionString)
        {
            using (SqlConnection conn = eConnectMethods.Open(pConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT SOPNUMBE FROM SOP40200 WHERE SOPTYPE = @SOPTYPE AND DOCID = @DOCID", conn);
                cmd.Parameters.AddWithValue("@SOPTYPE", (int)pSopType);
                cmd.Parameters.AddWithValue("@DOCID", pDocID);
                string number = Convert.ToString(cmd.ExecuteScalar()).Trim();
                if (number.Length == 0)
                    throw new ApplicationException(string.Format("No document number is set up for SOPTYPE {0} DOCID {1}.", (int)pSopType, pDocID));
                cmd.CommandText = "UPDATE SOP40200 SET SOPNUMBE = @SOPNUMBE WHERE SOPTYPE = @SOPTYPE AND DOCID = @DOCID";
                cmd.Parameters.AddWithValue("@SOPNUMBE", Regex.Replace(number, @"\d+$", d => (long.Parse(d.Value) + 1).ToString(new string('0', d.Value.Length))));
                cmd.ExecuteNonQuery();
                return number;
            }
        }

        public void Dispose()
        {
        }
    }

    public class eConnectMethods : IDisposable
    {
        /// <summary>
        /// Writes each sales document's header to SOP10100 and its lines to SOP10200, each field to
        /// the column of its name. A line whose customer differs from its header's refuses it all.
        /// </summary>
        public void CreateTransactionEntity(string pConnectionString, string pXml)
        {
            // Only the customer match between each line and its header is checked here; eConnect's
            // taSopHdrIvcInsert and taSopLineIvcInsert procedures also validate customers, items
            // and other fields and fill in defaults.
            XElement[] documents = XDocument.Parse(pXml).Root.Elements("SOPTransactionType").ToArray();
            foreach (XElement document in documents)
                foreach (XElement line in document.Elements("taSopLineIvcInsert_Items").Elements())
                    if ((string)line.Element("CUSTNMBR") != (string)document.Element("taSopHdrIvcInsert").Element("CUSTNMBR"))
                        throw new ApplicationException(string.Format("Line item {0}: the customer differs from the document's customer.", (string)line.Element("ITEMNMBR")));
            // Each insert runs on its own, outside any transaction, so a failure leaves earlier
            // rows written; eConnect processes a document inside a transaction that is rolled back
            // when it fails.
            using (SqlConnection conn = Open(pConnectionString))
                foreach (XElement document in documents)
                {
                    Insert(conn, "SOP10100", document.Element("taSopHdrIvcInsert"));
                    int sequence = 0;
                    foreach (XElement line in document.Elements("taSopLineIvcInsert_Items").Elements())
                    {
                        line.Add(new XElement("LNITMSEQ", sequence += 16384));
                        Insert(conn, "SOP10200", line);
                    }
                }
        }

        static void Insert(SqlConnection pConnection, string pTable, XElement pRecord)
        {
            XElement[] fields = pRecord.Elements().ToArray();
            SqlCommand cmd = new SqlCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", pTable,
                string.Join(", ", fields.Select(f => f.Name.LocalName)), string.Join(", ", fields.Select(f => "@" + f.Name.LocalName))), pConnection);
            foreach (XElement field in fields)
                cmd.Parameters.AddWithValue("@" + field.Name.LocalName, field.Value);
            cmd.ExecuteNonQuery();
        }

        internal static SqlConnection Open(string pConnectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(pConnectionString);
            builder.IntegratedSecurity = false;
            builder.UserID = Environment.UserName;
            SqlConnection conn = new SqlConnection(builder.ConnectionString);
            conn.Open();
            return conn;
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Dynamics.GP.eConnect.Serialization
{
    [XmlRoot("eConnect")]
    public class eConnectType
    {
        [XmlElement("SOPTransactionType")]
        public SOPTransactionType[] SOPTransactionType;
    }

    public class SOPTransactionType
    {
        [XmlArrayItem("taSopLineIvcInsert")]
        public taSopLineIvcInsert_ItemsTaSopLineIvcInsert[] taSopLineIvcInsert_Items;
        public taSopHdrIvcInsert taSopHdrIvcInsert;
    }

    public class taSopHdrIvcInsert
    {
        public short SOPTYPE;
        public string DOCID;
        public string SOPNUMBE;
        public string LOCNCODE;
        public string DOCDATE;
        public string CUSTNMBR;
        public string CSTPONBR;
        public string BACHNUMB;
        public string SHIPMTHD;
        public string USER2ENT;
        public string COMMNTID;
        public string COMMENT_1;
        public string COMMENT_2;
        public string COMMENT_3;
        public string COMMENT_4;
        public string ReqShipDate;
    }

    public class taSopLineIvcInsert_ItemsTaSopLineIvcInsert
    {
        public short SOPTYPE;
        public string SOPNUMBE;
        public string CUSTNMBR;
        public string DOCID;
        public short AutoAssignBin;
        public string DOCDATE;
        public string ITEMNMBR;
        public string LOCNCODE;
        public decimal QUANTITY;
        public decimal UNITCOST;
        public string ReqShipDate;
        public string UOFM;
        public string SHIPMTHD;
        public string CSLSINDX;
        public short QtyShrtOpt;
        public string COMMNTID;
        public string COMMENT_1;
        public string COMMENT_2;
        public string COMMENT_3;
        public string COMMENT_4;
    }
}
