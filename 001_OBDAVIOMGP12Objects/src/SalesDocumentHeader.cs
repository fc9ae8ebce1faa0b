/*
 * Reads one sales document's header and lines, by SOP type and number, from the open tables or,
 * when Historical is true, from the history tables. Both public readers choose the table, build
 * the query text and pass it with the two key values to Retrieve. Retrieve opens the connection if
 * needed, moves it to the company database and fills a DataTable. Each row is then copied field by
 * field into plain objects, with string columns trimmed. A connection passed in already open is
 * left on the company database after the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBDAVIO.MGP12.Objects
{
    /// <summary>
    /// A sales document header from SOP10100, or from SOP30200 for history.
    /// </summary>
    public class SalesDocumentHeader
    {
        public int SOPType = 0;
        public string SOPNumber = "";
        public string DocumentID = "";
        public DateTime DocumentDate;
        public string CustomerNumber = "";
        public string CustomerPONumber = "";
        public string Site = "";
        public string BatchNumber = "";
        public string ShippingMethod = "";
        public DateTime ReqShipDate;

        /// <summary>
        /// Returns null when no such document exists.
        /// </summary>
        public static SalesDocumentHeader RetrieveHeader(int SOPType, string SOPNumber, SqlConnection SqlConn, string Company, bool Historical)
        {
            // A table name can't be a SQL parameter, so it is formatted into the text; only the
            // two fixed names can reach it, while the key values go in as parameters in Retrieve.
            string strsql = string.Format("SELECT SOPTYPE, SOPNUMBE, DOCID, DOCDATE, CUSTNMBR, CSTPONBR, LOCNCODE, BACHNUMB, SHIPMTHD, ReqShipDate FROM {0} WHERE SOPTYPE = @SOPTYPE AND SOPNUMBE = @SOPNUMBE", Historical ? "SOP30200" : "SOP10100");
            DataTable dt = Retrieve(SqlConn, Company, strsql, SOPType, SOPNumber);

            // A missing document gives null rather than an exception, so callers must check the
            // result before using it.
            if (dt.Rows.Count == 0)
                return null;

            // Only the first row is read; any further matching rows are ignored.
            DataRow dr = dt.Rows[0];
            SalesDocumentHeader header = new SalesDocumentHeader();
            header.SOPType = Convert.ToInt32(dr["SOPTYPE"]);
            // Trim drops surrounding spaces, so a padded value such as "ORD0001   " comes out as
            // "ORD0001".
            header.SOPNumber = dr["SOPNUMBE"].ToString().Trim();
            header.DocumentID = dr["DOCID"].ToString().Trim();
            // Convert.ToDateTime throws InvalidCastException on DBNull, so a null DOCDATE or
            // ReqShipDate fails the whole read.
            header.DocumentDate = Convert.ToDateTime(dr["DOCDATE"]);
            header.CustomerNumber = dr["CUSTNMBR"].ToString().Trim();
            header.CustomerPONumber = dr["CSTPONBR"].ToString().Trim();
            header.Site = dr["LOCNCODE"].ToString().Trim();
            header.BatchNumber = dr["BACHNUMB"].ToString().Trim();
            header.ShippingMethod = dr["SHIPMTHD"].ToString().Trim();
            header.ReqShipDate = Convert.ToDateTime(dr["ReqShipDate"]);
            return header;
        }

        /// <summary>
        /// The document's lines from SOP10200, or from SOP30300 for history, in LNITMSEQ order.
        /// </summary>
        public static SalesDocumentLine[] RetrieveLinesForHeader(SqlConnection SqlConn, int SOPType, string SOPNumber, string Company, bool Historical)
        {
            // The ORDER BY makes the array index follow line sequence; a document with no lines
            // gives an empty array, not null.
            string strsql = string.Format("SELECT LNITMSEQ, ITEMNMBR, LOCNCODE, QUANTITY, UOFM, UNITCOST FROM {0} WHERE SOPTYPE = @SOPTYPE AND SOPNUMBE = @SOPNUMBE ORDER BY LNITMSEQ", Historical ? "SOP30300" : "SOP10200");
            DataTable dt = Retrieve(SqlConn, Company, strsql, SOPType, SOPNumber);

            List<SalesDocumentLine> lines = new List<SalesDocumentLine>();
            foreach (DataRow dr in dt.Rows)
            {
                SalesDocumentLine line = new SalesDocumentLine();
                line.LineItemSequence = Convert.ToInt32(dr["LNITMSEQ"]);
                line.ItemNumber = dr["ITEMNMBR"].ToString().Trim();
                line.Site = dr["LOCNCODE"].ToString().Trim();
                // Convert.ToDecimal accepts a decimal or a float column value alike.
                line.Qty = Convert.ToDecimal(dr["QUANTITY"]);
                line.UOfM = dr["UOFM"].ToString().Trim();
                line.UnitCost = Convert.ToDecimal(dr["UNITCOST"]);
                lines.Add(line);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// A null company reads the connection's own database; otherwise the opened connection is
        /// changed to the company's database. A connection that came closed is closed again.
        /// </summary>
        private static DataTable Retrieve(SqlConnection SqlConn, string Company, string strsql, int SOPType, string SOPNumber)
        {
            // Recording whether this call opened the connection lets the finally block close only
            // what it opened, so a caller's open connection stays open.
            bool wasClosed = SqlConn.State != ConnectionState.Open;
            if (wasClosed)
                SqlConn.Open();

            try
            {
                // ChangeDatabase needs an open connection, which is why it follows the Open above;
                // the change stays on a caller's open connection after return.
                if (Company != null)
                    SqlConn.ChangeDatabase(Company);

                SqlCommand cmd = new SqlCommand(strsql, SqlConn);
                // With Size 21 on @SOPNUMBE, SqlClient sends at most 21 characters of SOPNumber.
                cmd.Parameters.Add(new SqlParameter("@SOPTYPE", SqlDbType.SmallInt)).Value = SOPType;
                cmd.Parameters.Add(new SqlParameter("@SOPNUMBE", SqlDbType.VarChar, 21)).Value = SOPNumber;
                DataTable dt = new DataTable();
                // Fill leaves an already open connection open, and disposing the adapter doesn't
                // close it.
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    da.Fill(dt);
                return dt;
            }
            finally
            {
                // This runs even when Fill throws, so a connection opened here isn't left open.
                if (wasClosed)
                    SqlConn.Close();
            }
        }
    }

    /// <summary>
    /// One line of a sales document.
    /// </summary>
    public class SalesDocumentLine
    {
        public int LineItemSequence = 0;
        public string ItemNumber = "";
        public string Site = "";
        public decimal Qty = 0;
        public string UOfM = "";
        public decimal UnitCost = 0;
    }
}
