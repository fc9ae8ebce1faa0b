/*
 * Turns an existing purchase order into a sales order and posts it through eConnect. GP_SOPImport
 * fills the shared Globals state and then runs Process. Process reads the PO header, the PO lines
 * and their comments, and the IST site rows with parameterised queries. It builds one
 * taSopHdrIvcInsert with its lines, serializes it to eConnect XML and sends it. The new SOP number
 * is kept in a field for GP_GetLastSOPNumber, and any failure text is kept in Globals.Error for
 * GP_GetErrorMessage.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Dynamics.GP.eConnect;
using Microsoft.Dynamics.GP.eConnect.Serialization;

namespace OBDAVIO.Myridas.V12.Extensions.M16
{
    public class SOPImport
    {
        public bool GP_SOPImport(string pPONumber, string pVendorID, string pBatchNo, string pAccountNumber, string pUserDate, string pCompany, string pDSN, string pUserID, string pPassword)
        {
            bool result = false;

            try
            {
                // Globals must be filled before Process runs, because Process and its helpers read
                // Globals.UserID and Globals.EDIConnectionString.
                Globals.GenerateSqlConnection(pCompany, pDSN, pUserID, pPassword);
                Globals.Company = pCompany;
                Globals.UserID = pUserID;
                Globals.Error = "";
                // Built from the server of Globals.SqlConnection, so it must come after
                // GenerateSqlConnection. The eConnect calls use Windows authentication with the
                // company as the database, not the user and password passed in.
                Globals.EDIConnectionString = string.Format("Integrated Security=SSPI;Initial Catalog={0};Data Source={1}", Globals.Company, Globals.SqlConnection.DataSource);

                result = Process(pPONumber, pVendorID, pBatchNo, pAccountNumber, pUserDate);
            }
            catch (Exception ex)
            {
                // Any exception from Process, including the ApplicationExceptions it throws for
                // missing data, ends here, so the method returns false instead of throwing.
                Globals.Error = Globals.GetError(ex);
            }

            return result;
        }

        /// <summary>
        /// Stays null until a number is drawn. It is set before the document is sent to eConnect,
        /// so it holds the drawn number even when CreateTransactionEntity then fails. A later call
        /// that fails before drawing a number leaves the previous value in place.
        /// </summary>
        private string sopNumber;

        public string GP_GetLastSOPNumber()
        {
            return sopNumber;
        }

        public string GP_GetErrorMessage()
        {
            return Globals.Error;
        }

        /// <summary>
        /// Builds one SOP order from the PO and returns true only if eConnect accepts it. Every
        /// failure is thrown, and nothing is sent if any lookup fails.
        /// </summary>
        private bool Process(string pPONumber, string pVendorID, string pBatchNo, string pAccountNumber, string pUserDate)
        {
            // Use the Vendor ID on the PO to identify the next available Site (LocnCode) in the IST_Sites list.
            // Look vendor up in the IST_Sites list to get all required header-level info.
            DataRow dr = this.GetISTSiteForVendorID(pVendorID);
            // Without the vendor's IST row there is no document ID, source site or shortage
            // option, so the import stops here.
            if (dr == null)
                throw new ApplicationException(string.Format("Unable to locate IST details for Vendor ID {0}.", pVendorID));

            // Get PO Header
            DataRow PO = GetPOHeader(pPONumber);
            if (PO == null) throw new ApplicationException(string.Format("Unable to locate PO Number {0}.", pPONumber));

            // Set the Document Date to the date input on the p/p
            eConnectType eConnIvc = new eConnectType();

            // SOP
            SOPTransactionType SOPTrxs = new SOPTransactionType();

            // SOP Header
            taSopHdrIvcInsert SOPHeader = new taSopHdrIvcInsert();
            // SOPTYPE and DOCID must be set before GetNextSOPNumber, which passes both to eConnect
            // to draw the number.
            SOPHeader.SOPTYPE = (short)SopType.SOPOrder;
            SOPHeader.DOCID = dr["DOCID"].ToString().Trim();
            SOPHeader.LOCNCODE = dr["LOCNCODE"].ToString().Trim();
            SOPHeader.DOCDATE = pUserDate;
            SOPHeader.CSTPONBR = pPONumber;
            SOPHeader.BACHNUMB = pBatchNo;
            SOPHeader.SHIPMTHD = PO["SHIPMTHD"].ToString().Trim();
            SOPHeader.USER2ENT = Globals.UserID;

            // A PO-level comment ID takes precedence. Otherwise the four free-text lines from
            // POP10150 are used, and if that row is missing too the comment fields stay unset.
            if (PO["COMMNTID"].ToString().Trim().Length > 0) SOPHeader.COMMNTID = PO["COMMNTID"].ToString().Trim();
            else
            {
                DataRow POC = GetPOComments(pPONumber);
                if (POC != null)
                {
                    SOPHeader.COMMENT_1 = POC["COMMENT_1"].ToString().Trim();
                    SOPHeader.COMMENT_2 = POC["COMMENT_2"].ToString().Trim();
                    SOPHeader.COMMENT_3 = POC["COMMENT_3"].ToString().Trim();
                    SOPHeader.COMMENT_4 = POC["COMMENT_4"].ToString().Trim();
                }
            }

            // Draws the next number with Increment, so it is used up even if the document later
            // fails.
            this.GetNextSOPNumber(SOPHeader);
            this.sopNumber = SOPHeader.SOPNUMBE;

            // A row with IntegerValue 1 in the parameter table makes the PO required date the ship
            // date. Otherwise the user's date is used for both the document date and the ship
            // date.
            if (this.UseRequiredDateAsReqShipDate())
            {
                SOPHeader.ReqShipDate = PO["REQDATE"].ToString().Trim();
            }
            else
            {
                SOPHeader.ReqShipDate = pUserDate;
            }

            List<taSopLineIvcInsert_ItemsTaSopLineIvcInsert> lines = new List<taSopLineIvcInsert_ItemsTaSopLineIvcInsert>();

            // Get PO Lines
            DataTable POL = this.GetPOLines(pPONumber);
            // A null table passed to using is allowed, and the null check below then skips the
            // loop.
            using (POL)
            {
                if ((POL != null) && (POL.Rows.Count > 0))
                {
                    for (int i = 0; i < POL.Rows.Count; i++)
                    {
                        // Ship-To Site
                        DataRow XF = this.GetISTSiteForSiteID(POL.Rows[i]["LOCNCODE"].ToString().Trim());
                        // A single line whose site is missing from IST_Sites aborts the whole
                        // import before anything is sent.
                        if (XF == null)
                            throw new ApplicationException(string.Format("Unable to locate IST details for Site ID {0}.", POL.Rows[i]["LOCNCODE"].ToString().Trim()));

                        //--------------------------------------------
                        // Header
                        //--------------------------------------------

                        // Ship-To Customer is not at line level. We need to assign it at header level, and we will use the first one for it.
                        if (i == 0) SOPHeader.CUSTNMBR = XF["CUSTNMBR"].ToString().Trim(); // CustomerID of Where Needed Site

                        //--------------------------------------------
                        // Line Item
                        //--------------------------------------------		
                        taSopLineIvcInsert_ItemsTaSopLineIvcInsert lineItem = new taSopLineIvcInsert_ItemsTaSopLineIvcInsert();
                        // Each line repeats the header's type, number and DOCID so it is tied to
                        // the same document.
                        lineItem.SOPTYPE = (short)SopType.SOPOrder;
                        lineItem.SOPNUMBE = SOPHeader.SOPNUMBE;

                        // Each line item has variable WN Site ID

                        // Ship-To Customer (if this is different from the one at header level, then the SOP will not save)
                        lineItem.CUSTNMBR = XF["CUSTNMBR"].ToString().Trim();

                        // Same STX Document Reference
                        lineItem.DOCID = SOPHeader.DOCID;

                        // Allow Econnect to realign batches
                        lineItem.AutoAssignBin = 1;

                        // Our date calc
                        lineItem.DOCDATE = SOPHeader.DOCDATE;

                        // The site comes from the vendor's IST row, not from the PO line. The
                        // line's own LOCNCODE only chooses the ship-to customer.
                        lineItem.ITEMNMBR = POL.Rows[i]["ITEMNMBR"].ToString().Trim();

                        // From Site+
                        lineItem.LOCNCODE = dr["LOCNCODE"].ToString().Trim();

                        // The open quantity is the ordered quantity minus the cancelled quantity.
                        // For example, 10 ordered and 3 cancelled gives 7. A value that does not
                        // parse throws FormatException.
                        lineItem.QUANTITY = decimal.Parse(POL.Rows[i]["QTYORDER"].ToString().Trim()) - decimal.Parse(POL.Rows[i]["QTYCANCE"].ToString().Trim());

                        // Unit cost is always sent as zero, whatever the PO line's cost.
                        lineItem.UNITCOST = 0;

                        lineItem.ReqShipDate = SOPHeader.ReqShipDate;

                        lineItem.UOFM = POL.Rows[i]["UOFM"].ToString().Trim();

                        lineItem.SHIPMTHD = POL.Rows[i]["SHIPMTHD"].ToString().Trim();

                        // Add Sales Account for SOP Line. Will be the same for all lines as SOP Header belong to one Location
                        lineItem.CSLSINDX = pAccountNumber;

                        // Always Short GP applied "Backordered" status in >v11 based on Quantity Shortage value.
                        // v10.0 was Requested Inventory Shortage Action - No sale on partial quantities.
                        lineItem.QtyShrtOpt = short.Parse(dr["obdavioFLDL_IST_StkShortOpt"].ToString());
                        // The stored option is raised by one before it is sent. For example, a
                        // stored 2 becomes 3.
                        lineItem.QtyShrtOpt += 1;

                        if (POL.Rows[i]["COMMNTID"].ToString().Trim().Length > 0) lineItem.COMMNTID = POL.Rows[i]["COMMNTID"].ToString().Trim();
                        else
                        {
                            // ORD identifies the line within the PO and is passed on to look up
                            // that line's comment row.
                            DataRow POLC = GetPOLineComments(pPONumber, int.Parse(POL.Rows[i]["ORD"].ToString().Trim()));
                            if (POLC != null)
                            {
                                lineItem.COMMENT_1 = POLC["COMMENT_1"].ToString().Trim();
                                lineItem.COMMENT_2 = POLC["COMMENT_2"].ToString().Trim();
                                lineItem.COMMENT_3 = POLC["COMMENT_3"].ToString().Trim();
                                lineItem.COMMENT_4 = POLC["COMMENT_4"].ToString().Trim();
                            }
                        }

                        lines.Add(lineItem);
                    }
                }
            }

            SOPTrxs.taSopHdrIvcInsert = SOPHeader;

            // With no open lines the item array is null and only the header is sent.
            if (lines.Count > 0)
                SOPTrxs.taSopLineIvcInsert_Items = lines.ToArray();
            else
                SOPTrxs.taSopLineIvcInsert_Items = null;

            // One document is sent per call, as a single transaction in the array.
            eConnIvc.SOPTransactionType = new SOPTransactionType[] { SOPTrxs };

            //-----------------------------------
            //	Serialize into eConnect type
            //-----------------------------------
            XmlSerializer serializeTrx = new XmlSerializer(typeof(eConnectType));
            StringBuilder docInstance = new StringBuilder();
            StringWriter textWriter = new StringWriter(docInstance);
            using (textWriter)
            {
                serializeTrx.Serialize(textWriter, eConnIvc);
                // The XML is read from docInstance only after serialization has finished inside
                // this block.
                textWriter.Close();
            }

            //-----------------------------------
            //	Invoke eConnect
            //-----------------------------------
            eConnectMethods eConn = new eConnectMethods();
            using (eConn)
            {
                // Errors from eConnect propagate up to GP_SOPImport's catch, so true below is
                // reached only when this call returns normally.
                eConn.CreateTransactionEntity(Globals.EDIConnectionString, docInstance.ToString());
            }

            return true;
        }

        private DataRow GetPOHeader(string pPONumber)
        {
            string strSQL = "SELECT * FROM dbo.POP10100 WHERE PONUMBER = @piST_PONumber";
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            // The PO number is passed as a VarChar(17) parameter rather than joined into the SQL
            // text.
            sqlParams.Add(new SqlParameter("@piST_PONumber", SqlDbType.VarChar, 17)); sqlParams[sqlParams.Count - 1].Value = pPONumber;
            return DataAccess.GetDataRow(strSQL, sqlParams);
        }

        private DataRow GetPOComments(string pPONumber)
        {
            string strSQL = "SELECT COMMENT_1, COMMENT_2, COMMENT_3, COMMENT_4 FROM dbo.POP10150 WHERE POPNUMBE = @piST_PONumber";
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@piST_PONumber", SqlDbType.VarChar, 17)); sqlParams[sqlParams.Count - 1].Value = pPONumber;
            return DataAccess.GetDataRow(strSQL, sqlParams);
        }

        private DataTable GetPOLines(string pPONumber)
        {
            // Only lines whose POLNESTA is below 3 are read, so lines with a status of 3 or higher
            // are left out of the order.
            string strSQL = "SELECT * FROM dbo.POP10110 WHERE PONUMBER = @piST_PONumber AND POLNESTA < 3";
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@piST_PONumber", SqlDbType.VarChar, 17)); sqlParams[sqlParams.Count - 1].Value = pPONumber;
            return DataAccess.GetDataTable(strSQL, sqlParams);
        }

        private DataRow GetPOLineComments(string pPONumber, int pPOLine)
        {
            // Filters on DOCTYPE = 1 as well as the PO number and line ORD.
            string strSQL = "SELECT COMMENT_1, COMMENT_2, COMMENT_3, COMMENT_4 FROM dbo.POP10550 WHERE DOCTYPE = 1 AND POPNUMBE = @piST_PONumber AND ORD = @piIN_ORD";
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@piST_PONumber", SqlDbType.VarChar, 17)); sqlParams[sqlParams.Count - 1].Value = pPONumber;
            sqlParams.Add(new SqlParameter("@piIN_ORD", SqlDbType.Int)); sqlParams[sqlParams.Count - 1].Value = pPOLine;
            return DataAccess.GetDataRow(strSQL, sqlParams);
        }

        private DataRow GetISTSiteForSiteID(string pSiteID)
        {
            // Finds the IST site row for a site code. Process uses it for each line's ship-to
            // customer.
            string strSQL = "SELECT * FROM dbo.obdavioSOPTB00029_IST_Sites WHERE LOCNCODE = @piST_SiteID";
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@piST_SiteID", SqlDbType.VarChar, 10)); sqlParams[sqlParams.Count - 1].Value = pSiteID;
            return DataAccess.GetDataRow(strSQL, sqlParams);
        }

        private DataRow GetISTSiteForVendorID(string pVendorID)
        {
            // Finds the vendor's IST site row, which supplies DOCID, LOCNCODE and the shortage
            // option.
            string strSQL = "SELECT * FROM dbo.obdavioSOPTB00029_IST_Sites WHERE VENDORID = @piST_VendorID";
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@piST_VendorID", SqlDbType.VarChar, 15)); sqlParams[sqlParams.Count - 1].Value = pVendorID;
            return DataAccess.GetDataRow(strSQL, sqlParams);
        }

        private void GetNextSOPNumber(taSopHdrIvcInsert pSOPHeader)
        {
            // The number service is disposed by the using block even when the call throws.
            GetNextDocNumbers eConSOPNmbr = new GetNextDocNumbers();
            using (eConSOPNmbr)
            {
                try
                {
                    pSOPHeader.SOPNUMBE = eConSOPNmbr.GetNextSOPNumber(IncrementDecrement.Increment, pSOPHeader.DOCID, (SopType)pSOPHeader.SOPTYPE, Globals.EDIConnectionString);
                }
                catch (Exception ex)
                {
                    // The wrapper names the SOP type and DOCID that failed and keeps the eConnect
                    // error as the inner exception.
                    throw new ApplicationException(string.Format("Unable to retrieve next document number, SOPTYPE: {0} DOCID: {1}", pSOPHeader.SOPTYPE, pSOPHeader.DOCID), ex);
                }
            }
        }

        private bool UseRequiredDateAsReqShipDate()
        {
            // The query takes no parameters, so an empty list is passed. The result depends only
            // on whether a matching row exists.
            string strSQL = "SELECT 1 FROM obdavioSYTB00001_TNPAR WHERE obdavioFLST_ProjectID = '00029' AND obdavioFLST_ParameterID = 'SOPImportDateOption' AND IntegerValue = 1";
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            DataRow DR = DataAccess.GetDataRow(strSQL, sqlParams);
            if (DR == null) return false;
            else return true;
        }
    }
}
