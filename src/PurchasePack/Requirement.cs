/*
 * Handles the material requirement bill: a header row in WM_REQUIREMENT and detail lines in
 * WM_REQUIREMENTDETAIL, linked by BILLGUID. Read methods take an XML filter document, add an AND
 * clause for each non-empty node, and return the rows as XML in OperateResult.XML, catching
 * failures into OperateResult.ERROR. SaveBill opens one transaction and dispatches to Add, Update
 * or Audit, which write the header, then the lines, then recompute REQUIREMONEY. Close and reopen
 * methods keep the header CLOSESTATE in step with its lines, callbacks add to the line counters
 * and may close lines, and the route handlers set STATE.
 */
namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    using Microsoft.Practices.EnterpriseLibrary.Data;
    using Solvarix.Common;
    using Solvarix.SyncPlant.Bll.Frame;
    using Solvarix.SyncPlant.Common;
    using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
    using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
    using Solvarix.SyncPlant.WorkFlow;
    using Solvarix.SyncPlant.WorkFlow.Activities;
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// Extends BillType, whose AutoCode, GenerateCode and CheckTimeStamp are used by Add, Update
    /// and Audit, and implements IBizForm for saving and IRouteHandle for workflow steps. The class
    /// holds no instance state. Every method either creates its own Database from DatabaseFactory
    /// or receives one, with a transaction, from its caller.
    /// </summary>
    public class Requirement : SysConfig.BillType, IBizForm, IRouteHandle
    {
        /// <summary>
        /// These three overrides describe the bill to the BillType base: a bill code, the column
        /// holding the bill number, and the header table. That table is the same WM_REQUIREMENT
        /// that every query in this class names directly in its SQL text.
        /// </summary>
        protected override string BillID
        {
            get { return "WLXQD"; }
        }

        protected override string TableField
        {
            get { return "BillID"; }
        }

        protected override string TypeTable
        {
            get { return "WM_REQUIREMENT"; }
        }

        /// <summary>
        /// Searches bill headers for a list view without a transaction, since nothing is written.
        /// Year, month, state and close-state filters go through Convert.ToInt32, and EDATE goes
        /// through Convert.ToDateTime. Text that cannot be converted throws inside the try, so the
        /// caller gets ERROR rather than an empty list.
        /// </summary>
        public virtual OperateResult Find(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Each lookup starts with //, which searches the whole document. A node of that
                // name at any depth is therefore taken as the filter, and when several exist the
                // first one in document order wins.
                XmlNode xnBeginDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode xnEndDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode xnYear = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode xnMonth = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode xnDeptguid = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode xnCreatorguid = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode xnCsid = xmlDoc.SelectSingleNode("//CSID");
                XmlNode xnApplytype = xmlDoc.SelectSingleNode("//APPLYTYPE");
                XmlNode xnSpecId = xmlDoc.SelectSingleNode("//SPECID");
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode xnClosestate = xmlDoc.SelectSingleNode("//CLOSESTATE");
                // The query ends in WHERE 1=1 so that every optional filter below can be appended
                // the same way, as " AND ...", whether or not an earlier filter was added. The
                // LEFT JOINs keep headers whose CSID, PID, SPECID or PGGUID has no lookup row; the
                // joined name columns are then null.
                string strSql = @"SELECT A.GUID,A.BILLID,A.REQUIREYEAR,A.REQUIREMONTH,A.DEPTNAME,A.APPLYTYPE,B.CSNAME,C.PNAME,D.SPECNAME,A.REQUIREMONEY,
                                A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,A.CLOSESTATE,E.PGNAME
                                FROM WM_REQUIREMENT A 
                                LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                                LEFT JOIN WM_PROJECT C ON A.PID=C.PID 
                                LEFT JOIN EM_SPECDATA D ON A.SPECID=D.SPECID 
                                LEFT JOIN WM_PURCHASEGROUP E ON A.PGGUID=E.GUID
                                WHERE 1=1 ";

                // A missing or blank node adds nothing. BDATE is an inclusive lower bound and is
                // passed as text to SqlHelper.SqlDate, which renders the date for the business
                // database.
                strSql += xnBeginDate == null || string.IsNullOrEmpty(xnBeginDate.InnerText) ? "" : " AND A.CREATEDATE >=" + SqlHelper.SqlDate(xnBeginDate.InnerText.Trim(), SolvarixDB.Business);
                // EDATE is made inclusive of its whole day by comparing against the following
                // midnight. An EDATE of day D yields CREATEDATE < D+1, so a bill created late on D
                // still matches.
                strSql += xnEndDate == null || string.IsNullOrEmpty(xnEndDate.InnerText) ? "" : " AND A.CREATEDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEndDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                // Year and month are converted to integers before they are embedded, so only
                // digits reach the SQL. Any other text throws FormatException into the catch.
                strSql += xnYear == null || string.IsNullOrEmpty(xnYear.InnerText) ? "" : " AND A.REQUIREYEAR =" + Convert.ToInt32(xnYear.InnerText.Trim());
                strSql += xnMonth == null || string.IsNullOrEmpty(xnMonth.InnerText) ? "" : " AND A.REQUIREMONTH =" + Convert.ToInt32(xnMonth.InnerText.Trim());
                // Text filters are trimmed and each single quote is doubled before the value is
                // wrapped in quotes. This keeps the SQL string literal closed around the value.
                // The same pattern is repeated for each id filter that follows.
                strSql += xnDeptguid == null || string.IsNullOrEmpty(xnDeptguid.InnerText) ? "" : " AND A.DEPTGUID ='" + xnDeptguid.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += xnCreatorguid == null || string.IsNullOrEmpty(xnCreatorguid.InnerText) ? "" : " AND A.CREATORGUID ='" + xnCreatorguid.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += xnCsid == null || string.IsNullOrEmpty(xnCsid.InnerText) ? "" : " AND A.CSID ='" + xnCsid.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += xnApplytype == null || string.IsNullOrEmpty(xnApplytype.InnerText) ? "" : " AND A.APPLYTYPE ='" + xnApplytype.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += xnSpecId == null || string.IsNullOrEmpty(xnSpecId.InnerText) ? "" : " AND A.SPECID ='" + xnSpecId.InnerText.Trim().Replace("'", "''") + "' ";
                // STATE is the only filter with a default. With no STATE node, rows with STATE 4
                // are left out; 4 is the value BlankOut writes. With a STATE node, only that exact
                // state is returned, and 4 can be requested this way.
                strSql += xnState == null || string.IsNullOrEmpty(xnState.InnerText) ? " AND A.STATE<>4" : " AND A.STATE =" + Convert.ToInt32(xnState.InnerText.Trim());
                // A CLOSESTATE filter also adds STATE=2, which is the state Forwards sets when the
                // route ends with AGREE equal to 1. Close-state searches therefore only see bills
                // in that state.
                strSql += xnClosestate == null || string.IsNullOrEmpty(xnClosestate.InnerText) ? "" : " AND A.CLOSESTATE =" + Convert.ToInt32(xnClosestate.InnerText.Trim()) + "  AND STATE=2";
                strSql += " ORDER BY BILLID";

                var dbCommand = db.GetSqlStringCommand(strSql);
                // Rows are turned into XML with R as the row element name, the same shape the
                // other list methods return.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Builds the header search SQL but does not run it. The filters mirror Find, except there
        /// is no CLOSESTATE filter, no purchase group join, no default exclusion of STATE 4 and no
        /// ORDER BY, so a caller can append clauses or ordering. Because each XPath starts with //,
        /// the search covers the whole owner document of xmlNode, not just its subtree.
        /// </summary>
        public string GetQuerySql(XmlNode xmlNode)
        {
            XmlNode xnBeginDate = xmlNode.SelectSingleNode("//BDATE");
            XmlNode xnEndDate = xmlNode.SelectSingleNode("//EDATE");
            XmlNode xnYear = xmlNode.SelectSingleNode("//YEAR");
            XmlNode xnMonth = xmlNode.SelectSingleNode("//MONTH");
            XmlNode xnDeptguid = xmlNode.SelectSingleNode("//DEPTGUID");
            XmlNode xnCreatorguid = xmlNode.SelectSingleNode("//CREATORGUID");
            XmlNode xnCsid = xmlNode.SelectSingleNode("//CSID");
            XmlNode xnApplytype = xmlNode.SelectSingleNode("//APPLYTYPE");
            XmlNode xnSpecId = xmlNode.SelectSingleNode("//SPECID");
            XmlNode xnState = xmlNode.SelectSingleNode("//STATE");
            string strSql = @"SELECT A.GUID,A.BILLID,A.REQUIREYEAR,A.REQUIREMONTH,A.DEPTNAME,A.APPLYTYPE,B.CSNAME,C.PNAME,D.SPECNAME,A.REQUIREMONEY,
                            A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,A.CLOSESTATE 
                            FROM WM_REQUIREMENT A 
                            LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                            LEFT JOIN WM_PROJECT C ON A.PID=C.PID 
                            LEFT JOIN EM_SPECDATA D ON A.SPECID=D.SPECID 
                            WHERE 1=1 ";

            strSql += xnBeginDate == null || string.IsNullOrEmpty(xnBeginDate.InnerText) ? "" : " AND A.CREATEDATE >=" + SqlHelper.SqlDate(xnBeginDate.InnerText.Trim(), SolvarixDB.Business);
            strSql += xnEndDate == null || string.IsNullOrEmpty(xnEndDate.InnerText) ? "" : " AND A.CREATEDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEndDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
            strSql += xnYear == null || string.IsNullOrEmpty(xnYear.InnerText) ? "" : " AND A.REQUIREYEAR =" + Convert.ToInt32(xnYear.InnerText.Trim());
            strSql += xnMonth == null || string.IsNullOrEmpty(xnMonth.InnerText) ? "" : " AND A.REQUIREMONTH =" + Convert.ToInt32(xnMonth.InnerText.Trim());
            strSql += xnDeptguid == null || string.IsNullOrEmpty(xnDeptguid.InnerText) ? "" : " AND A.DEPTGUID ='" + xnDeptguid.InnerText.Trim().Replace("'", "''") + "' ";
            strSql += xnCreatorguid == null || string.IsNullOrEmpty(xnCreatorguid.InnerText) ? "" : " AND A.CREATORGUID ='" + xnCreatorguid.InnerText.Trim().Replace("'", "''") + "' ";
            strSql += xnCsid == null || string.IsNullOrEmpty(xnCsid.InnerText) ? "" : " AND A.CSID ='" + xnCsid.InnerText.Trim().Replace("'", "''") + "' ";
            strSql += xnApplytype == null || string.IsNullOrEmpty(xnApplytype.InnerText) ? "" : " AND A.APPLYTYPE ='" + xnApplytype.InnerText.Trim().Replace("'", "''") + "' ";
            strSql += xnSpecId == null || string.IsNullOrEmpty(xnSpecId.InnerText) ? "" : " AND A.SPECID ='" + xnSpecId.InnerText.Trim().Replace("'", "''") + "' ";
            // Unlike Find, a missing STATE node adds no filter at all, so bills in every state, 4
            // included, are selected.
            strSql += xnState == null || string.IsNullOrEmpty(xnState.InnerText) ? "" : " AND A.STATE =" + Convert.ToInt32(xnState.InnerText.Trim());
            return strSql;
        }

        /// <summary>
        /// Loads one bill for editing. GUID must be present; otherwise SelectSingleNode returns
        /// null and the InnerText access throws into the catch. The header and the lines come from
        /// two separate queries and are merged into one document: a Data root holding a MASTER
        /// element followed by a MATS element of R rows.
        /// </summary>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DataSet ds1 = this.GetBillInfo(guid);
                DataSet ds2 = this.GetBillMaterials(guid);
                XmlDocument xmlDoc1 = new XmlDocument();
                XmlDocument xmlDoc2 = new XmlDocument();
                // The XPath lookups below depend on these names. The header DataSet is serialised
                // as MASTER rows under a Root element, and the lines as R rows under a MATS
                // element.
                xmlDoc1.LoadXml(DataSetCast.DataSetToXml(ds1, "MASTER", "Root"));
                xmlDoc2.LoadXml(DataSetCast.DataSetToXml(ds2, "R", "MATS"));
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Data");
                doc.AppendChild(root);
                // SelectSingleNode takes only the first MASTER element, which is the header row
                // GetBillInfo returned for this GUID.
                XmlNode masterNode = xmlDoc1.SelectSingleNode("/Root/MASTER");
                XmlNode matsNode = xmlDoc2.SelectSingleNode("/MATS");
                // Both fragments are copied into doc by setting InnerXml from their concatenated
                // OuterXml. An XmlNode owned by another document cannot be appended without
                // importing it first, which is why the text is joined instead.
                root.InnerXml = masterNode.OuterXml + matsNode.OuterXml;
                result.XML = doc.OuterXml;
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns the full header row (A.*) plus lookup names for one bill GUID.
        /// SqlHelper.Parameter writes the placeholder text for the business database, and
        /// AddInParameter binds the value under the same name, so the two names must match. GetAll
        /// reads this DataSet, and so does Forwards, which relies on its AGREE and BILLID columns.
        /// </summary>
        public DataSet GetBillInfo(string billGuid)
        {
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = @"SELECT A.*,B.CSNAME,C.PNAME,D.SPECNAME,E.PGNAME
                                FROM WM_REQUIREMENT A 
                                LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                                LEFT JOIN WM_PROJECT C ON A.PID=C.PID LEFT 
                                JOIN EM_SPECDATA D ON A.SPECID=D.SPECID 
                                LEFT JOIN WM_PURCHASEGROUP E ON E.GUID=A.PGGUID
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCommand);
        }

        /// <summary>
        /// Returns a bill's lines ordered by SHOWORDER. AddBillMaterial numbers SHOWORDER 1, 2, 3
        /// in the order of the submitted R nodes, so lines come back in the order they were saved.
        /// Price and stock columns come from WM_MATCODE through the MGUID join.
        /// </summary>
        public DataSet GetBillMaterials(string billGuid)
        {
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = @"SELECT A.*,B.MP,B.AP,B.PP,B.PLANP,B.LSTOCKPRI,B.CSTORAGE,B.UBOUND,C.CSNAME,D.PNAME,E.SPECNAME 
                                FROM WM_REQUIREMENTDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                                LEFT JOIN WM_CHARGESORT C ON A.CSID=C.CSID 
                                LEFT JOIN WM_PROJECT D ON A.PID=D.PID 
                                LEFT JOIN EM_SPECDATA E ON A.SPECID=E.SPECID 
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY A.SHOWORDER";

            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCommand);
        }

        /// <summary>
        /// Feeds a planning screen with open requirement lines. Two queries run under one read-only
        /// transaction with identical filters. MATPLAN lists the qualifying lines one by one, and
        /// MATS sums their unplanned quantity per material. The result is a Data root holding
        /// MATPLAN then MATS; on any failure the transaction is rolled back and the message goes to
        /// ERROR.
        /// </summary>
        public OperateResult GetMaterialsForPlan(XmlDocument xmlDoc)//计划单选择物料
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();

                try
                {
                    XmlNode bDate = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode eDate = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode deptguid = xmlDoc.SelectSingleNode("//DEPTGUID");
                    XmlNode csid = xmlDoc.SelectSingleNode("//CSID");
                    XmlNode specid = xmlDoc.SelectSingleNode("//SPECID");
                    XmlNode msid = xmlDoc.SelectSingleNode("//MSID");
                    // A missing PGGUID becomes an empty string. The purchase-group condition then
                    // matches headers whose PGGUID is null or equal to the empty string.
                    string pgGuid = xmlDoc.SelectSingleNode("//PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//PGGUID").InnerText;

                    // MSID carries a comma-separated list of material sort ids. A missing or empty
                    // node leaves this array empty, and the sort filter is skipped entirely.
                    string[] msids = new string[] { };
                    if (msid != null && !string.IsNullOrEmpty(msid.InnerText))
                    {
                        msids = msid.InnerText.Trim().Split(',');
                    }

                    //读取物资表
                    string strSql = @"SELECT A.GUID AS RMGUID,A.CN1-PLANN1 AS RN1,A.CN0-PLANN0 AS RN0,A.CN1-PLANN1 AS PN1,A.CN0-PLANN0 AS PN0,A.BILLID,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MAINUNIT,A.ASSUNIT,A.CONV,A.MUNIT,A.UNITFLAG,A.REQUIREDATE,A.REFSUPPLIER,A.PURPOSE,A.REMARK,B.DEPTNAME,C.SPECNAME,D.CSNAME,E.PNAME,F.MP,F.AP,F.PP,F.SOTCKPERIOD 
                                    FROM WM_REQUIREMENTDETAIL A 
                                    LEFT JOIN WM_REQUIREMENT B ON B.GUID = A.BILLGUID 
                                    LEFT JOIN EM_SPECDATA C ON C.SPECID=A.SPECID 
                                    LEFT JOIN WM_CHARGESORT D ON D.CSID=A.CSID 
                                    LEFT JOIN WM_PROJECT E ON E.PID=A.PID 
                                    LEFT JOIN WM_MATCODE F  ON F.GUID =A.MGUID 
                                    WHERE B.STATE=2 AND B.CLOSESTATE=0 AND A.CLOSESTATE=0 AND A.PLANN1<A.CN1 ";

                    // Together with the fixed WHERE, a line qualifies only when all of these hold:
                    // its header is in STATE 2 and open, the line is open, PLANN1 is below CN1,
                    // and ORDN1 is 0. RN1 and PN1 hold the same remainder, CN1-PLANN1; a line with
                    // CN1 10 and PLANN1 4 shows 6 in both.
                    strSql += "AND ORDN1=0 AND  (B.PGGUID='" + pgGuid.Replace("'", "''") + "' OR B.PGGUID IS NULL) ";

                    // The date, department, charge sort and spec filters apply to the header
                    // (alias B). A match therefore selects the lines of every header that passes,
                    // not individual lines.
                    strSql += bDate == null || string.IsNullOrEmpty(bDate.InnerText) ? "" : " AND B.CREATEDATE >=" + SqlHelper.SqlDate(bDate.InnerText.Trim(), SolvarixDB.Business);
                    strSql += eDate == null || string.IsNullOrEmpty(eDate.InnerText) ? "" : " AND B.CREATEDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(eDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    strSql += deptguid == null || string.IsNullOrEmpty(deptguid.InnerText) ? "" : " AND B.DEPTGUID ='" + deptguid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += csid == null || string.IsNullOrEmpty(csid.InnerText) ? "" : " AND B.CSID ='" + csid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += specid == null || string.IsNullOrEmpty(specid.InnerText) ? "" : " AND B.SPECID ='" + specid.InnerText.Trim().Replace("'", "''") + "' ";
                    // Each non-empty sort id is ORed into a group that starts with the
                    // always-false 1<>1, so the group is true when any id matches. For MSID text
                    // A,,B the empty middle entry is skipped and two LIKE tests are added. If
                    // every entry is empty, the group stays 1<>1 and no line passes.
                    if (msids.Length > 0)
                    {
                        strSql += " AND (1<>1 ";
                        for (int i = 0; i < msids.Length; i++)
                        {
                            strSql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", msids[i], false, true);
                        }
                        strSql += " ) ";
                    }

                    var dbCommand = db.GetSqlStringCommand(strSql);
                    XmlDocument xmlResult1 = new XmlDocument();
                    // The query is run through dbTrans, so it executes on the connection opened
                    // above, inside that transaction.
                    xmlResult1.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand, dbTrans), "R", "MATPLAN"));

                    //汇总物料
                    strSql = @"SELECT C.*,D.MP,D.AP,D.PP,D.CSTORAGE,D.SOTCKPERIOD,D.MCODE,D.MNAME,D.SPECS,D.MATERIAL,D.IMAGECODE,D.EQUIPGUID,D.EQUIPCODE,D.EQUIPNAME,D.EQUIPMODEL,D.MSID,D.ISCURRENTMAT,D.MAINUNIT,D.ASSUNIT,D.CONV,D.MAINUNIT AS MUNIT 
                            FROM (
                                SELECT A.MGUID,SUM(A.CN1-A.PLANN1) AS RN1, SUM(A.CN0-A.PLANN0) AS RN0,'1' AS UNITFLAG 
                                    FROM WM_REQUIREMENTDETAIL A 
                                    LEFT JOIN WM_REQUIREMENT B ON B.GUID =A.BILLGUID 
                                    WHERE B.STATE=2 AND B.CLOSESTATE=0 AND A.CLOSESTATE=0 AND A.PLANN1<A.CN1 ";
                    // The inner query repeats every filter of the line query, so the totals cover
                    // exactly the lines listed in MATPLAN. For example, two qualifying lines of
                    // one material with CN1-PLANN1 of 3 and 5 produce one MATS row with RN1 8.
                    // UNITFLAG is fixed to 1 and MUNIT taken from MAINUNIT, because the sum is
                    // taken over the 1-columns CN1 and PLANN1.
                    strSql += "AND ORDN1=0 AND  (B.PGGUID='" + pgGuid.Replace("'", "''") + "' OR B.PGGUID IS NULL) ";
                    strSql += bDate == null || string.IsNullOrEmpty(bDate.InnerText) ? "" : " AND B.CREATEDATE >=" + SqlHelper.SqlDate(bDate.InnerText.Trim(), SolvarixDB.Business);
                    strSql += eDate == null || string.IsNullOrEmpty(eDate.InnerText) ? "" : " AND B.CREATEDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(eDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    strSql += deptguid == null || string.IsNullOrEmpty(deptguid.InnerText) ? "" : " AND B.DEPTGUID ='" + deptguid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += csid == null || string.IsNullOrEmpty(csid.InnerText) ? "" : " AND B.CSID ='" + csid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += specid == null || string.IsNullOrEmpty(specid.InnerText) ? "" : " AND B.SPECID ='" + specid.InnerText.Trim().Replace("'", "''") + "' ";
                    if (msids.Length > 0)
                    {
                        strSql += " AND(1<>1 ";
                        for (int i = 0; i < msids.Length; i++)
                        {
                            strSql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("MSID", msids[i], false, true);
                        }
                        strSql += " ) ";
                    }
                    // Grouping is by MGUID only. The INNER JOIN to WM_MATCODE drops any group
                    // whose MGUID has no material record, so such lines appear in MATPLAN but not
                    // in MATS.
                    strSql += " GROUP BY MGUID) C INNER JOIN WM_MATCODE D ON D.GUID=C.MGUID";

                    dbCommand = db.GetSqlStringCommand(strSql);
                    XmlDocument xmlResult2 = new XmlDocument();
                    xmlResult2.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand, dbTrans), "R", "MATS"));

                    XmlDocument doc = new XmlDocument();
                    XmlElement root = doc.CreateElement("Data");
                    doc.AppendChild(root);
                    XmlNode mainNode = xmlResult1.SelectSingleNode("/MATPLAN");
                    XmlNode matsNode = xmlResult2.SelectSingleNode("/MATS");

                    // This is the same cross-document merge as GetAll: the two fragments are
                    // joined as text under the new Data root.
                    root.InnerXml = mainNode.OuterXml + matsNode.OuterXml;
                    result.XML = doc.OuterXml;
                    // The commit only ends the read transaction; nothing was written.
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }

        #region 选择物料
        /// <summary>
        /// Lists lines that can go on a purchase order for one supplier and one requirement period.
        /// PGGUID, SGUID, REQUIREYEAR and REQUIREMONTH must all be present; a missing one makes
        /// InnerText throw, and the call returns ERROR. Material code, name, spec, mnemonic, sort,
        /// department and spec-id filters are optional.
        /// </summary>
        public OperateResult GetMaterialsForOrder(XmlDocument xmlDoc)//订单选择物料
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string pgGuid = xmlDoc.SelectSingleNode("//PGGUID").InnerText.Trim();
                // An empty SGUID still returns lines, because the supplier condition also accepts
                // lines whose SGUID is null or empty.
                string sguid = xmlDoc.SelectSingleNode("//SGUID").InnerText.Trim();
                string requireYear = xmlDoc.SelectSingleNode("//REQUIREYEAR").InnerText.Trim();
                string requireMonth = xmlDoc.SelectSingleNode("//REQUIREMONTH").InnerText.Trim();
                XmlNode mCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode mName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode mnemonicCode = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode msid = xmlDoc.SelectSingleNode("//MSID");
                string deptguid = xmlDoc.SelectSingleNode("//DEPTGUID") == null ? "" : xmlDoc.SelectSingleNode("//DEPTGUID").InnerText;
                string specId = xmlDoc.SelectSingleNode("//SPECID") == null ? "" : xmlDoc.SelectSingleNode("//SPECID").InnerText;

                string[] msids = new string[] { };
                if (msid != null && !string.IsNullOrEmpty(msid.InnerText))
                {
                    msids = msid.InnerText.Trim().Split(',');
                }
                // Only lines of open STATE 2 bills qualify, and only if they were never planned
                // (PLANN1=0) and still have quantity to order (CN1>ORDN1). The supplier test keeps
                // lines assigned to SGUID as well as lines with no supplier yet. PN1 is the order
                // remainder, and P1/P0 come from RP1/RP0, which PriceCallBack writes together with
                // SGUID.
                string strSql = @"SELECT A.GUID AS PMGUID,A.BILLID,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.MUNIT,A.UNITFLAG,CN1-ORDN1 AS PN1,CN0-ORDN0 AS PN0,RP1 AS P1,RP0 AS P0, A.REQUIREDATE, A.REFSUPPLIER,A.REMARK,A.PURPOSE,
                                B.REQUIREYEAR,B.REQUIREMONTH,E.SPECNAME,B.APPLYTYPE,
                                C.SNAME,D.MP, D.AP,D.PP,D.ADDEDTAX,B.DEPTNAME,F.CSNAME,G.PNAME
                                FROM WM_REQUIREMENTDETAIL A
                                LEFT JOIN WM_REQUIREMENT B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_SUPPLIER C ON A.SGUID=C.GUID
                                LEFT JOIN WM_MATCODE D ON D.GUID =A.MGUID
                                LEFT JOIN EM_SPECDATA E ON A.SPECID=E.SPECID
                                LEFT JOIN WM_CHARGESORT F ON F.CSID=A.CSID
                                LEFT JOIN WM_PROJECT G ON G.PID=A.PID
                                WHERE 1=1 AND B.STATE=2 AND B.CLOSESTATE=0 AND A.CLOSESTATE=0 AND A.CN1>A.ORDN1 AND A.PLANN1=0 AND (SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " or SGUID IS NULL or SGUID='')  AND B.REQUIREYEAR=" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + " AND B.REQUIREMONTH=" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business);
                strSql += mCode == null || string.IsNullOrEmpty(mCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", mCode.InnerText.Trim());
                strSql += mName == null || string.IsNullOrEmpty(mName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", mName.InnerText.Trim());
                strSql += specs == null || string.IsNullOrEmpty(specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", specs.InnerText.Trim());
                strSql += mnemonicCode == null || string.IsNullOrEmpty(mnemonicCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("D.MNEMONICCODE", mnemonicCode.InnerText.Trim());

                if (msids.Length > 0)
                {
                    strSql += " AND(1<>1 ";
                    for (int i = 0; i < msids.Length; i++)
                    {
                        strSql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", msids[i], false, true);
                    }
                    strSql += " ) ";
                }
                // Department and spec ids are passed as values to SqlHelper.SqlLike rather than
                // compared with =. The match rule is whatever that helper builds for the two false
                // flags.
                if (!string.IsNullOrEmpty(deptguid))
                {
                    strSql += " AND " + SqlHelper.SqlLike("B.DEPTGUID", deptguid, false, false);
                }
                if (!string.IsNullOrEmpty(specId))
                {
                    strSql += " AND " + SqlHelper.SqlLike("A. SPECID", specId, false, false);
                }
                // The purchase-group value is bound below, together with the other three
                // parameters. Each name given to SqlHelper.Parameter here must match the name
                // given to AddInParameter.
                strSql += " AND (B.PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " OR B.PGGUID IS NULL)";
                strSql += " ORDER BY A.BILLID DESC";

                var dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "PGGUID", DbType.String, pgGuid);
                db.AddInParameter(dbCommand, "SGUID", DbType.String, sguid);
                db.AddInParameter(dbCommand, "REQUIREYEAR", DbType.String, requireYear);
                db.AddInParameter(dbCommand, "REQUIREMONTH", DbType.String, requireMonth);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Lists lines of open STATE 2 bills that still have quantity to order (CN1 greater than
        /// ORDN1), for a quotation. A bill is visible when it has no purchase group, or when its
        /// group lists Login.UserGuid in WM_PURCHASEGROUPMEMBERS. Unlike the order query, planned
        /// lines are not excluded and there is no supplier filter.
        /// </summary>
        public OperateResult GetMaterialsForQuote(XmlDocument xmlDoc)//报价选择物料
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode mCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode mName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode specs = xmlDoc.SelectSingleNode("//SPECS");
                string deptguid = xmlDoc.SelectSingleNode("//DEPTGUID") == null ? "" : xmlDoc.SelectSingleNode("//DEPTGUID").InnerText;
                string specId = xmlDoc.SelectSingleNode("//SPECID") == null ? "" : xmlDoc.SelectSingleNode("//SPECID").InnerText;
                XmlNode msid = xmlDoc.SelectSingleNode("//MSID");
                string[] msids = new string[] { };
                if (msid != null && !string.IsNullOrEmpty(msid.InnerText))
                {
                    msids = msid.InnerText.Trim().Split(',');
                }

                // RN1 and RN0 are the order remainders CN1-ORDN1 and CN0-ORDN0; a line with CN1 12
                // and ORDN1 5 shows RN1 7. SGUID is returned, so the caller sees any supplier that
                // PriceCallBack has already set.
                string strSql = @"SELECT A.GUID,A.BILLID,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MUNIT,A.UNITFLAG,A.MAINUNIT,A.ASSUNIT,A.CONV,A.CN1-A.ORDN1 AS RN1,A.CN0-A.ORDN0 AS RN0, A.REQUIREDATE, A.REFSUPPLIER,A.SGUID,
                                C.MP, C.AP,C.PP,C.ADDEDTAX 
                                FROM WM_REQUIREMENTDETAIL A
                                LEFT JOIN WM_REQUIREMENT B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON C.GUID =A.MGUID
                                WHERE ((B.PGGUID IS NULL) OR (B.PGGUID IN (SELECT PGGUID FROM WM_PURCHASEGROUPMEMBERS WHERE USERGUID=" + SqlHelper.Parameter("USERGUID", SolvarixDB.Business) + "))) AND B.STATE=2 AND B.CLOSESTATE=0 AND A.CLOSESTATE=0 AND A.CN1>A.ORDN1 ";
                strSql += mCode == null || string.IsNullOrEmpty(mCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", mCode.InnerText.Trim());
                strSql += mName == null || string.IsNullOrEmpty(mName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", mName.InnerText.Trim());
                strSql += specs == null || string.IsNullOrEmpty(specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", specs.InnerText.Trim());
                if (msids.Length > 0)
                {
                    strSql += " AND(1<>1 ";
                    for (int i = 0; i < msids.Length; i++)
                    {
                        strSql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", msids[i], false, true);
                    }
                    strSql += " ) ";
                }
                if (!string.IsNullOrEmpty(deptguid))
                {
                    strSql += " AND " + SqlHelper.SqlLike("B.DEPTGUID", deptguid, false, false);
                }
                if (!string.IsNullOrEmpty(specId))
                {
                    // Here the spec filter is on the header (B.SPECID), whereas
                    // GetMaterialsForOrder filters on the line's spec.
                    strSql += " AND " + SqlHelper.SqlLike("B.SPECID", specId, false, false);
                }
                strSql += " ORDER BY A.BILLID DESC";

                var dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "USERGUID", DbType.String, Login.UserGuid);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion
        #region 请购确认选择单据
        /// <summary>
        /// Finds bills a requisition confirmation can draw from: STATE 2, APPLYTYPE 1, and at least
        /// one line with REQUISITEN1 below CN1. The transaction only wraps a read. It is committed
        /// on success and rolled back on error, with the message returned in ERROR.
        /// </summary>
        public OperateResult GetBillForRequsite(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();
                try
                {
                    XmlNode deptguid = xmlDoc.SelectSingleNode("//DEPTGUID");
                    XmlNode bDate = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode eDate = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode applytype = xmlDoc.SelectSingleNode("//APPLYTYPE");
                    XmlNode specId = xmlDoc.SelectSingleNode("//SPECID");
                    XmlNode csid = xmlDoc.SelectSingleNode("//CSID");
                    XmlNode pid = xmlDoc.SelectSingleNode("//PID");
                    XmlNode creatorguid = xmlDoc.SelectSingleNode("//CREATORGUID");
                    XmlNode msid = xmlDoc.SelectSingleNode("//MSID");
                    string[] msids = new string[] { };
                    if (msid != null && !string.IsNullOrEmpty(msid.InnerText))
                    {
                        msids = msid.InnerText.Trim().Split(',');
                    }
                    string strSql = @"SELECT A.GUID,A.BILLID,A.REQUIREYEAR,A.REQUIREMONTH,A.DEPTNAME,A.APPLYTYPE,A.REQUIREMONEY,A.CREATORNAME,A.CREATEDATE,A.REMARK, 
                                    B.CSNAME,D.PNAME,E.SPECNAME 
                                    FROM WM_REQUIREMENT A 
                                    LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                                    LEFT JOIN WM_PROJECT D ON A.PID=D.PID 
                                    LEFT JOIN EM_SPECDATA E ON A.SPECID=E.SPECID 
                                    WHERE A.STATE=2 AND A.APPLYTYPE=1";

                    // The optional APPLYTYPE filter is ANDed with the fixed APPLYTYPE=1, so
                    // requesting any other type returns no rows.
                    strSql += deptguid == null || string.IsNullOrEmpty(deptguid.InnerText) ? "" : " AND A.DEPTGUID ='" + deptguid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += bDate == null || string.IsNullOrEmpty(bDate.InnerText) ? "" : " AND A.CREATEDATE  >=" + SqlHelper.SqlDate(bDate.InnerText.Trim(), SolvarixDB.Business);
                    strSql += eDate == null || string.IsNullOrEmpty(eDate.InnerText) ? "" : " AND A.CREATEDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(eDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    strSql += applytype == null || string.IsNullOrEmpty(applytype.InnerText) ? "" : " AND A.APPLYTYPE ='" + applytype.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += specId == null || string.IsNullOrEmpty(specId.InnerText) ? "" : " AND A.SPECID ='" + specId.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += creatorguid == null || string.IsNullOrEmpty(creatorguid.InnerText) ? "" : " AND A.CREATORGUID ='" + creatorguid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += csid == null || string.IsNullOrEmpty(csid.InnerText) ? "" : " AND A.CSID ='" + csid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += pid == null || string.IsNullOrEmpty(pid.InnerText) ? "" : " AND A.PID ='" + pid.InnerText.Trim().Replace("'", "''") + "' ";
                    // The IN subquery decides which bills are eligible based on their lines. When
                    // sort ids are given, their group is placed inside the subquery, so at least
                    // one line must both have requisition quantity left and match a requested
                    // sort.
                    strSql += " AND A.GUID IN (SELECT BILLGUID FROM WM_REQUIREMENTDETAIL C WHERE C.REQUISITEN1<C.CN1 ";
                    if (msids.Length > 0)
                    {
                        strSql += " AND (1<>1 ";
                        for (int i = 0; i < msids.Length; i++)
                        {
                            strSql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msids[i], false, true);
                        }
                        strSql += " ) ";
                    }
                    // The closing parenthesis ends the subquery opened above, so it must stay
                    // after any sort-id clause.
                    strSql += ") ORDER BY A.BILLID DESC";

                    var dbCommand = db.GetSqlStringCommand(strSql);
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand, dbTrans), "R");
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the lines of one bill that still have requisition quantity left. RN1 and RN0 are
        /// the CN minus REQUISITEN remainders, so CN1 10 with REQUISITEN1 3 gives RN1 7. BILLGUID
        /// is required; optional CSID and PID narrow the lines. Line and bill GUIDs come back under
        /// the aliases OBMGUID and OBGUID.
        /// </summary>
        public OperateResult GetBillMaterialsForRequsite(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();
                try
                {
                    string billGuid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();
                    XmlNode csid = xmlDoc.SelectSingleNode("//CSID");
                    XmlNode pid = xmlDoc.SelectSingleNode("//PID");
                    string strSql = @"SELECT A.GUID AS OBMGUID,A.BILLGUID AS OBGUID,A.UNITFLAG,A.MUNIT,A.CN1,A.CN0,A.REQUISITEN1,A.REQUISITEN0,A.CN1-A.REQUISITEN1 AS RN1,A.CN0-A.REQUISITEN0 AS RN0,A.SPECID,A.CSID,A.PID,A.REMARK,A.PURPOSE,A.SHOWORDER,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.MAINUNIT,A.ASSUNIT,A.CONV,
                                    B.MP,B.AP,B.PP,B.ADDEDTAX,B.ISCURRENTMAT,
                                    C.CSNAME,D.PNAME,E.SPECNAME
                                    FROM WM_REQUIREMENTDETAIL A 
                                    INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                    LEFT JOIN WM_CHARGESORT C ON A.CSID=C.CSID 
                                    LEFT JOIN WM_PROJECT D ON A.PID=D.PID 
                                    LEFT JOIN EM_SPECDATA E ON A.SPECID=E.SPECID";

                    // Because of the INNER JOIN to WM_MATCODE above, a line whose MGUID has no
                    // material record is not returned, even if it still has quantity left.
                    strSql += " WHERE REQUISITEN1<CN1 AND A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                    strSql += csid == null || string.IsNullOrEmpty(csid.InnerText) ? "" : " AND A.CSID ='" + csid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += pid == null || string.IsNullOrEmpty(pid.InnerText) ? "" : " AND A.PID ='" + pid.InnerText.Trim().Replace("'", "''") + "' ";
                    strSql += " ORDER BY A.SHOWORDER";
                    var dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "BILLGUID", DbType.String, billGuid);
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand, dbTrans), "R");
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        #endregion
        /// <summary>
        /// Header search that can also filter by the materials on the bill. STATE 4 is excluded in
        /// every case, even when a STATE filter is given, so bills that BlankOut voided never
        /// appear here. Year, month and state are compared as quoted text, not converted to
        /// integers as in Find.
        /// </summary>
        public virtual OperateResult Query(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode year = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode month = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode deptguid = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode applytype = xmlDoc.SelectSingleNode("//APPLYTYPE");
                XmlNode state = xmlDoc.SelectSingleNode("//STATE");
                XmlNode mCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode mName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode msid = xmlDoc.SelectSingleNode("//MSID");
                string[] msids = new string[] { };
                if (msid != null && !string.IsNullOrEmpty(msid.InnerText))
                {
                    msids = msid.InnerText.Trim().Split(',');
                }
                string strSql = @"SELECT A.GUID,A.BILLID,A.REQUIREYEAR,A.REQUIREMONTH,A.DEPTNAME,A.APPLYTYPE,A.REQUIREMONEY,A.STATE,A.CREATORNAME,A.CREATEDATE,A.REMARK, 
                                B.CSNAME,D.PNAME,E.SPECNAME 
                                FROM WM_REQUIREMENT A 
                                LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                                LEFT JOIN WM_PROJECT D ON A.PID=D.PID 
                                LEFT JOIN EM_SPECDATA E ON A.SPECID=E.SPECID 
                                WHERE A.STATE<>4 ";

                strSql += year == null || string.IsNullOrEmpty(year.InnerText) ? "" : " AND A.REQUIREYEAR ='" + year.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += month == null || string.IsNullOrEmpty(month.InnerText) ? "" : " AND A.REQUIREMONTH ='" + month.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += deptguid == null || string.IsNullOrEmpty(deptguid.InnerText) ? "" : " AND A.DEPTGUID ='" + deptguid.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += applytype == null || string.IsNullOrEmpty(applytype.InnerText) ? "" : " AND A.APPLYTYPE ='" + applytype.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += state == null || string.IsNullOrEmpty(state.InnerText) ? "" : " AND A.STATE ='" + state.InnerText.Trim().Replace("'", "''") + "' ";
                // The material filters sit in an IN subquery on the lines. With no material
                // filter, its WHERE 1=1 lets every bill with at least one line qualify, while a
                // bill with no lines is never returned.
                strSql += " AND A.GUID IN (SELECT BILLGUID FROM WM_REQUIREMENTDETAIL C WHERE 1=1 ";
                strSql += mCode == null || string.IsNullOrEmpty(mCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", mCode.InnerText.Trim());
                strSql += mName == null || string.IsNullOrEmpty(mName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", mName.InnerText.Trim());
                strSql += specs == null || string.IsNullOrEmpty(specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", specs.InnerText.Trim());
                if (msids.Length > 0)
                {
                    strSql += " AND (1<>1 ";
                    for (int i = 0; i < msids.Length; i++)
                    {
                        strSql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msids[i], false, true);
                    }
                    strSql += " ) ";
                }
                // This closes the subquery; the ORDER BY applies to the outer header list.
                strSql += ") ORDER BY A.BILLID DESC";

                var dbCommand = db.GetSqlStringCommand(strSql);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Lists detail lines joined with their header (A.* then B.*), material prices, lookup
        /// names and the sort name. Rows are restricted by STATE=2 and the optional filters. Header
        /// filters use alias B and line filters use A; the spec id goes through SqlLike rather than
        /// equality. Ordering by BILLGUID keeps the lines of one bill together.
        /// </summary>
        public OperateResult QueryMaterials(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                XmlNode year = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode month = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode deptguid = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode mCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode mName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode mnemonicCode = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode specId = xmlDoc.SelectSingleNode("//SPECID");
                XmlNode msid = xmlDoc.SelectSingleNode("//MSID");
                string[] msids = new string[] { };
                if (msid != null && !string.IsNullOrEmpty(msid.InnerText))
                {
                    msids = msid.InnerText.Trim().Split(',');
                }
                string strSql = @"SELECT A.*,B.*,
                                C.MP,C.AP,C.PP,C.ADDEDTAX,C.MNEMONICCODE,
                                D.CSNAME,E.PNAME,F.SPECNAME,G.MSNAME
                                FROM WM_REQUIREMENTDETAIL A 
                                LEFT JOIN WM_REQUIREMENT B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                                LEFT JOIN WM_CHARGESORT D ON A.CSID=D.CSID 
                                LEFT JOIN WM_PROJECT E ON A.PID=E.PID 
                                LEFT JOIN EM_SPECDATA F ON A.SPECID=F.SPECID
                                LEFT JOIN WM_MATSORT G ON A.MSID=G.MSID";

                strSql += " WHERE STATE=2 ";
                strSql += mnemonicCode == null || string.IsNullOrEmpty(mnemonicCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNEMONICCODE", mnemonicCode.InnerText.Trim());
                strSql += year == null || string.IsNullOrEmpty(year.InnerText) ? "" : " AND B.REQUIREYEAR ='" + year.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += month == null || string.IsNullOrEmpty(month.InnerText) ? "" : " AND B.REQUIREMONTH ='" + month.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += deptguid == null || string.IsNullOrEmpty(deptguid.InnerText) ? "" : " AND B.DEPTGUID ='" + deptguid.InnerText.Trim().Replace("'", "''") + "' ";
                strSql += mCode == null || string.IsNullOrEmpty(mCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", mCode.InnerText.Trim());
                strSql += mName == null || string.IsNullOrEmpty(mName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", mName.InnerText.Trim());
                strSql += specs == null || string.IsNullOrEmpty(specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", specs.InnerText.Trim());
                strSql += specId == null || string.IsNullOrEmpty(specId.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.SPECID", specId.InnerText.Trim());
                if (msids.Length > 0)
                {
                    strSql += " AND (1<>1 ";
                    for (int i = 0; i < msids.Length; i++)
                    {
                        strSql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", msids[i], false, true);
                    }
                    strSql += " ) ";
                }
                strSql += " ORDER BY A.BILLGUID";

                var dbCommand = db.GetSqlStringCommand(strSql);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Removes a bill and its lines in one transaction, but only while STATE is still 0, the
        /// value Add inserts. Once Forwards has set 1, 2 or 3, or BlankOut has set 4, deletion is
        /// refused with an exception whose message ends up in ERROR. The GUID node is required.
        /// </summary>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    string strSql = "SELECT STATE FROM WM_REQUIREMENT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    var dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                    // ExecuteScalar returns null when no row matches and DBNull for a null STATE.
                    // DBNull.ToString() is empty, so both cases fall into the not-found branch.
                    object scalar = db.ExecuteScalar(dbCommand, dbTrans);
                    if ((scalar == null) || (scalar.ToString() == ""))
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    if (scalar.ToString() != "0")
                    {
                        throw new Exception("单据已提交，不能删除。");
                    }
                    // The header and then its lines are deleted on the same transaction, so if the
                    // line delete fails, the header delete is rolled back with it.
                    strSql = "DELETE WM_REQUIREMENT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(dbCommand, dbTrans);
                    DeleteBillMatereils(guid, db, dbTrans);

                    dbTrans.Commit();
                    // The log entry is written after Commit, so a delete that fails leaves no log
                    // entry.
                    Log.Write("WM_REQUIREMENT]", "物资采购需求", Log.LogType.删除, "删除物资采购需求单[" + guid + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// Deletes every line of a bill on the caller's transaction; the caller decides whether to
        /// commit or roll back. Delete calls it after removing the header, and Update calls it
        /// before reinserting the submitted lines.
        /// </summary>
        public void DeleteBillMatereils(string billGuid, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans)
        {
            string strSql = @"DELETE WM_REQUIREMENTDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(dbCommand, dbTrans);
        }
        /// <summary>
        /// Entry point for saving. One transaction covers the header and line writes of Add, Update
        /// or Audit as well as the attachments saved by FileMng, so they commit together or not at
        /// all. CMDTYPE is compared in lower case against insert, update and audit. The returned
        /// result carries the GUID, the new UPDATESTAMP and the bill number set by the chosen
        /// method.
        /// </summary>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            try
            {
                Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (var dbConnection = db.CreateConnection())
                {
                    dbConnection.Open();
                    var dbTrans = dbConnection.BeginTransaction();

                    // A missing or empty CMDTYPE throws before the inner try. The outer handler
                    // catches it and reports it in ERROR before any write has happened.
                    XmlNode cmdTypeNode = xmlDoc.SelectSingleNode("//CMDTYPE");
                    if (cmdTypeNode == null || string.IsNullOrEmpty(cmdTypeNode.InnerText))
                        throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    try
                    {
                        // A CMDTYPE other than these three names runs none of them. The fresh
                        // result has no ERROR, so attachments are still saved, the transaction is
                        // committed, and the save is logged as a modification.
                        if ("insert" == cmdTypeNode.InnerText.ToLower())
                            result = this.Add(xmlDoc, db, dbTrans);
                        else if ("update" == cmdTypeNode.InnerText.ToLower())
                            result = this.Update(xmlDoc, db, dbTrans);
                        else if ("audit" == cmdTypeNode.InnerText.ToLower())
                            result = this.Audit(xmlDoc, db, dbTrans);
                        // Update and Audit catch their own exceptions and report them only in
                        // ERROR. This rethrow is what turns such a failure into the rollback
                        // below; without it, their partial writes would be committed.
                        if (!string.IsNullOrEmpty(result.ERROR))
                            throw new Exception(result.ERROR);
                        FileMng fileMng = new FileMng();
                        fileMng.SaveFiles(xmlDoc, db, dbTrans);
                        dbTrans.Commit();
                        // Logging happens after Commit, so only saved bills are logged.
                        // CUSTOMERINFO holds the bill number set by Add, Update or Audit.
                        if ("insert" == cmdTypeNode.InnerText.ToLower())
                            Log.Write("[WM_REQUIREMENT]", "物资采购需求", Log.LogType.新增, "添加物资采购需求单[" + result.CUSTOMERINFO + "]");
                        else
                            Log.Write("[WM_REQUIREMENT]", "物资采购需求", Log.LogType.修改, "保存物资采购需求单[" + result.CUSTOMERINFO + "]");

                    }
                    catch
                    {
                        // Rolls back everything written by this save and rethrows, so the outer
                        // catch puts the message into ERROR.
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Creates a bill from a MASTER node and MATS/R line nodes on the caller's transaction. The
        /// bill number comes from BILLID when AutoCode() is 0 and from GenerateCode otherwise; a
        /// number already present in WM_REQUIREMENT throws. The header is inserted with STATE 0 and
        /// CLOSESTATE 0, then each line, then REQUIREMONEY. Errors here are thrown rather than
        /// stored in ERROR.
        /// </summary>
        public virtual OperateResult Add(XmlDocument xmlDoc, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();

            string billID = "";
            if (this.AutoCode() == 0)
                billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            else
                billID = this.GenerateCode(db, dbTrans);
            // The parameter is named GUID but carries the bill number. SqlHelper.Parameter and
            // AddInParameter only need to use the same name.
            string strSql = "SELECT BILLID FROM WM_REQUIREMENT WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, billID);
            object scalar = db.ExecuteScalar(dbCommand, dbTrans);
            if ((scalar == null) || (scalar.ToString() == ""))//单据编号如果不存在，则运行新增
            {
                // The bill GUID is taken from the request, not generated here, and is returned in
                // result.GUID. MASTER/GUID must therefore be present.
                string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                XmlNode csid = xmlDoc.SelectSingleNode("//MASTER/CSID");
                XmlNode pid = xmlDoc.SelectSingleNode("//MASTER/PID");
                XmlNode specId = xmlDoc.SelectSingleNode("//MASTER/SPECID");
                XmlNode requireYear = xmlDoc.SelectSingleNode("//MASTER/REQUIREYEAR");
                XmlNode requireMonth = xmlDoc.SelectSingleNode("//MASTER/REQUIREMONTH");
                XmlNode applyType = xmlDoc.SelectSingleNode("//MASTER/APPLYTYPE");
                XmlNode deptGuid = xmlDoc.SelectSingleNode("//MASTER/DEPTGUID");
                XmlNode deptName = xmlDoc.SelectSingleNode("//MASTER/DEPTNAME");
                XmlNode requireDate = xmlDoc.SelectSingleNode("//MASTER/REQUIREDATE");
                XmlNode remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");//单据的备注信息
                XmlNode pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID"); ;//采购组
                // One timestamp feeds CREATEDATE, the UPDATESTAMP column and result.UPDATESTAMP.
                // The returned OLE Automation double is the value a caller can send back as
                // MASTER/UPDATESTAMP, which Update and Audit pass to CheckTimeStamp.
                DateTime nowTime = DateTime.Now;
                result.GUID = billGuid;
                result.UPDATESTAMP = nowTime.ToOADate().ToString();
                result.CUSTOMERINFO = billID;
                strSql = @"INSERT INTO WM_REQUIREMENT(GUID,BILLID,STATE,CLOSESTATE,REQUIREYEAR,REQUIREMONTH,REQUIREDATE,APPLYTYPE,DEPTGUID,DEPTNAME,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP,CSID,PID,SPECID,REMARK,PGGUID) VALUES(" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + @",0,0,"
                                        + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + "," + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + "," + SqlHelper.Parameter("REQUIREDATE", SolvarixDB.Business) + "," + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + @","
                                        + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + "," + SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + @","
                                        + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + "," + SqlHelper.Parameter("CSID", SolvarixDB.Business) + "," + SqlHelper.Parameter("PID", SolvarixDB.Business) + "," + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + @")";

                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCommand, "BILLID", DbType.String, billID);
                // Optional fields are passed as null when their node is missing or empty. Year and
                // month are declared Int16 but passed as trimmed text, leaving the conversion to
                // the provider.
                db.AddInParameter(dbCommand, "REQUIREYEAR", DbType.Int16, requireYear == null || string.IsNullOrEmpty(requireYear.InnerText) ? null : requireYear.InnerText.Trim());
                db.AddInParameter(dbCommand, "REQUIREMONTH", DbType.Int16, requireMonth == null || string.IsNullOrEmpty(requireMonth.InnerText) ? null : requireMonth.InnerText.Trim());
                db.AddInParameter(dbCommand, "REQUIREDATE", DbType.Date, requireDate == null || string.IsNullOrEmpty(requireDate.InnerText) ? null : requireDate.InnerText.Trim());
                db.AddInParameter(dbCommand, "APPLYTYPE", DbType.String, applyType == null || string.IsNullOrEmpty(applyType.InnerText) ? null : applyType.InnerText.Trim());
                db.AddInParameter(dbCommand, "CSID", DbType.String, csid == null || string.IsNullOrEmpty(csid.InnerText) ? null : csid.InnerText.Trim());
                db.AddInParameter(dbCommand, "PID", DbType.String, pid == null || string.IsNullOrEmpty(pid.InnerText) ? null : pid.InnerText.Trim());
                db.AddInParameter(dbCommand, "SPECID", DbType.String, specId == null || string.IsNullOrEmpty(specId.InnerText) ? null : specId.InnerText.Trim());
                db.AddInParameter(dbCommand, "DEPTGUID", DbType.String, deptGuid == null || string.IsNullOrEmpty(deptGuid.InnerText) ? null : deptGuid.InnerText.Trim());
                db.AddInParameter(dbCommand, "DEPTNAME", DbType.String, deptName == null || string.IsNullOrEmpty(deptName.InnerText) ? null : deptName.InnerText.Trim());
                // The creator columns come from the logged-in session (Login), not from the
                // request document.
                db.AddInParameter(dbCommand, "CREATORGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(dbCommand, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(dbCommand, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(dbCommand, "CREATEDATE", DbType.DateTime, nowTime);
                db.AddInParameter(dbCommand, "UPDATESTAMP", DbType.Double, nowTime.ToOADate());
                db.AddInParameter(dbCommand, "REMARK", DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
                db.AddInParameter(dbCommand, "PGGUID", DbType.String, pgGuid == null || string.IsNullOrEmpty(pgGuid.InnerText) ? null : pgGuid.InnerText.Trim());
                db.ExecuteNonQuery(dbCommand, dbTrans);
                // //MATS//R finds R elements at any depth under any MATS element of the request.
                // Each one is inserted in document order and numbered by its position, i + 1, as
                // SHOWORDER.
                XmlNodeList childNodes = xmlDoc.SelectNodes("//MATS//R");
                // This total adds each line's amount as returned through sumMoney. The per-line RM
                // column instead stores BillFrameWork.Round(amount, 2), so the two are computed
                // from different values.
                double moneyCount = 0;
                for (int i = 0; i < childNodes.Count; i++)
                {
                    double sumMoney = 0;
                    AddBillMaterial(billGuid, billID, i + 1, childNodes.Item(i), db, dbTrans, out sumMoney);
                    moneyCount += sumMoney;
                }
                // REQUIREMONEY is written last because the total is only known once every line has
                // been inserted.
                strSql = "UPDATE WM_REQUIREMENT SET  REQUIREMONEY=" + SqlHelper.Parameter("REQUIREMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "GUID", DbType.String, billGuid);
                db.AddInParameter(dbCommand, "REQUIREMONEY", DbType.Double, moneyCount);
                db.ExecuteNonQuery(dbCommand, dbTrans);

            }
            else//单据编号如果存在，则给出错误提示
            {
                throw new Exception("单据编号已存在。");
            }
            return result;
        }
        /// <summary>
        /// Replaces a bill's header fields and all its lines on the caller's transaction.
        /// CheckTimeStamp runs first, with the UPDATESTAMP the client last received. Lines are
        /// deleted and reinserted through AddBillMaterial, so each line gets a new GUID and its
        /// PLANN1, REQUISITEN1 and ORDN1 counters restart at 0. Exceptions inside the try come back
        /// in ERROR, which SaveBill turns into a rollback.
        /// </summary>
        public OperateResult Update(XmlDocument xmlDoc, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans)
        {
            var result = new OperateResult();
            // These three reads sit outside the try. A missing GUID, BILLID or UPDATESTAMP node,
            // or stamp text that is not a number, therefore throws straight to SaveBill instead of
            // going into ERROR; both paths end in rollback.
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double stamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                base.CheckTimeStamp(billGuid, stamp, db, dbTrans);
                XmlNode csid = xmlDoc.SelectSingleNode("//MASTER/CSID");
                XmlNode pid = xmlDoc.SelectSingleNode("//MASTER/PID");
                XmlNode specId = xmlDoc.SelectSingleNode("//MASTER/SPECID");

                XmlNode requireYear = xmlDoc.SelectSingleNode("//MASTER/REQUIREYEAR");
                XmlNode requireMonth = xmlDoc.SelectSingleNode("//MASTER/REQUIREMONTH");
                XmlNode applyType = xmlDoc.SelectSingleNode("//MASTER/APPLYTYPE");
                XmlNode deptGuid = xmlDoc.SelectSingleNode("//MASTER/DEPTGUID");
                XmlNode deptName = xmlDoc.SelectSingleNode("//MASTER/DEPTNAME");
                XmlNode requireDate = xmlDoc.SelectSingleNode("//MASTER/REQUIREDATE");
                XmlNode remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID");
                DateTime nowTime = DateTime.Now;
                result.GUID = billGuid;
                result.UPDATESTAMP = nowTime.ToOADate().ToString();
                result.CUSTOMERINFO = billID;
                // The bill number, STATE, CLOSESTATE, AGREE and creator columns are not in the SET
                // list, so they keep their stored values.
                string strSql = @"UPDATE WM_REQUIREMENT SET REQUIREYEAR=" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + ",REQUIREMONTH=" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + "," +
                    "REQUIREDATE=" + SqlHelper.Parameter("REQUIREDATE", SolvarixDB.Business) + "," +
                    "APPLYTYPE=" + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + ",DEPTGUID=" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ",DEPTNAME=" + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ",CSID=" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ",PID=" + SqlHelper.Parameter("PID", SolvarixDB.Business) + ",SPECID=" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," +
                    "UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ",PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);

                var dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCommand, "REQUIREYEAR", DbType.Int16, requireYear == null || string.IsNullOrEmpty(requireYear.InnerText) ? null : requireYear.InnerText.Trim());
                db.AddInParameter(dbCommand, "REQUIREMONTH", DbType.Int16, requireMonth == null || string.IsNullOrEmpty(requireMonth.InnerText) ? null : requireMonth.InnerText.Trim());
                db.AddInParameter(dbCommand, "APPLYTYPE", DbType.String, applyType == null || string.IsNullOrEmpty(applyType.InnerText) ? null : applyType.InnerText.Trim());
                db.AddInParameter(dbCommand, "CSID", DbType.String, csid == null || string.IsNullOrEmpty(csid.InnerText) ? null : csid.InnerText.Trim());
                db.AddInParameter(dbCommand, "PID", DbType.String, pid == null || string.IsNullOrEmpty(pid.InnerText) ? null : pid.InnerText.Trim());
                db.AddInParameter(dbCommand, "SPECID", DbType.String, specId == null || string.IsNullOrEmpty(specId.InnerText) ? null : specId.InnerText.Trim());
                db.AddInParameter(dbCommand, "DEPTGUID", DbType.String, deptGuid == null || string.IsNullOrEmpty(deptGuid.InnerText) ? null : deptGuid.InnerText.Trim());
                db.AddInParameter(dbCommand, "DEPTNAME", DbType.String, deptName == null || string.IsNullOrEmpty(deptName.InnerText) ? null : deptName.InnerText.Trim());
                db.AddInParameter(dbCommand, "UPDATESTAMP", DbType.Double, nowTime.ToOADate());
                db.AddInParameter(dbCommand, "REMARK", DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
                db.AddInParameter(dbCommand, "PGGUID", DbType.String, pgGuid == null || string.IsNullOrEmpty(pgGuid.InnerText) ? null : pgGuid.InnerText.Trim());
                db.AddInParameter(dbCommand, "REQUIREDATE", DbType.Date, requireDate == null || string.IsNullOrEmpty(requireDate.InnerText) ? null : requireDate.InnerText.Trim());
                db.ExecuteNonQuery(dbCommand, dbTrans);
                // Lines are removed after the header update and before the new ones are inserted.
                // The MATS nodes must list the full set of lines, because any line left out is
                // gone after the save.
                DeleteBillMatereils(billGuid, db, dbTrans);
                XmlNodeList childNodes = xmlDoc.SelectNodes("//MATS//R");
                double moneyCount = 0;
                for (int i = 0; i < childNodes.Count; i++)
                {
                    double sumMoney = 0;
                    AddBillMaterial(billGuid, billID, i + 1, childNodes.Item(i), db, dbTrans, out sumMoney);
                    moneyCount += sumMoney;
                }
                strSql = "UPDATE WM_REQUIREMENT SET  REQUIREMONEY=" + SqlHelper.Parameter("REQUIREMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "GUID", DbType.String, billGuid);
                db.AddInParameter(dbCommand, "REQUIREMONEY", DbType.Double, moneyCount);
                db.ExecuteNonQuery(dbCommand, dbTrans);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Save path used during approval. It writes AGREE and the editable header fields, then
        /// updates each submitted line in place by its GUID through UpdateBillMaterial. The line
        /// counters and any lines not submitted are left untouched. Forwards later reads AGREE to
        /// choose the final STATE.
        /// </summary>
        public OperateResult Audit(XmlDocument xmlDoc, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans)
        {
            var result = new OperateResult();
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double stamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                // This is the same timestamp check as in Update, run before any write. If it
                // throws, the catch returns the message in ERROR.
                base.CheckTimeStamp(billGuid, stamp, db, dbTrans);
                XmlNode agree = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                XmlNode remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode csid = xmlDoc.SelectSingleNode("//MASTER/CSID");
                XmlNode pid = xmlDoc.SelectSingleNode("//MASTER/PID");
                XmlNode specId = xmlDoc.SelectSingleNode("//MASTER/SPECID");
                XmlNode requireYear = xmlDoc.SelectSingleNode("//MASTER/REQUIREYEAR");
                XmlNode requireMonth = xmlDoc.SelectSingleNode("//MASTER/REQUIREMONTH");
                XmlNode applyType = xmlDoc.SelectSingleNode("//MASTER/APPLYTYPE");
                XmlNode deptGuid = xmlDoc.SelectSingleNode("//MASTER/DEPTGUID");
                XmlNode deptName = xmlDoc.SelectSingleNode("//MASTER/DEPTNAME");
                XmlNode requireDate = xmlDoc.SelectSingleNode("//MASTER/REQUIREDATE");
                XmlNode pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID");
                DateTime nowTime = DateTime.Now;
                result.GUID = billGuid;
                result.UPDATESTAMP = nowTime.ToOADate().ToString();
                result.CUSTOMERINFO = billID;
                string strSql = @"UPDATE WM_REQUIREMENT SET AGREE=" + SqlHelper.Parameter("AGREE", SolvarixDB.Business) + "," +
                    "REQUIREYEAR=" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + ",REQUIREMONTH=" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + ",REQUIREDATE=" + SqlHelper.Parameter("REQUIREDATE", SolvarixDB.Business) + ",APPLYTYPE=" + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + ",DEPTGUID=" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ",DEPTNAME=" + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ",CSID=" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ",PID=" + SqlHelper.Parameter("PID", SolvarixDB.Business) + ",SPECID=" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," +
                    "UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ",PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);

                var dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCommand, "AGREE", DbType.String, agree == null || string.IsNullOrEmpty(agree.InnerText) ? null : agree.InnerText.Trim());
                db.AddInParameter(dbCommand, "REMARK", DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
                db.AddInParameter(dbCommand, "UPDATESTAMP", DbType.Double, nowTime.ToOADate());

                db.AddInParameter(dbCommand, "REQUIREYEAR", DbType.Int16, requireYear == null || string.IsNullOrEmpty(requireYear.InnerText) ? null : requireYear.InnerText.Trim());
                db.AddInParameter(dbCommand, "REQUIREMONTH", DbType.Int16, requireMonth == null || string.IsNullOrEmpty(requireMonth.InnerText) ? null : requireMonth.InnerText.Trim());
                db.AddInParameter(dbCommand, "APPLYTYPE", DbType.String, applyType == null || string.IsNullOrEmpty(applyType.InnerText) ? null : applyType.InnerText.Trim());
                db.AddInParameter(dbCommand, "CSID", DbType.String, csid == null || string.IsNullOrEmpty(csid.InnerText) ? null : csid.InnerText.Trim());
                db.AddInParameter(dbCommand, "PID", DbType.String, pid == null || string.IsNullOrEmpty(pid.InnerText) ? null : pid.InnerText.Trim());
                db.AddInParameter(dbCommand, "SPECID", DbType.String, specId == null || string.IsNullOrEmpty(specId.InnerText) ? null : specId.InnerText.Trim());
                db.AddInParameter(dbCommand, "DEPTGUID", DbType.String, deptGuid == null || string.IsNullOrEmpty(deptGuid.InnerText) ? null : deptGuid.InnerText.Trim());
                db.AddInParameter(dbCommand, "DEPTNAME", DbType.String, deptName == null || string.IsNullOrEmpty(deptName.InnerText) ? null : deptName.InnerText.Trim());
                db.AddInParameter(dbCommand, "REQUIREDATE", DbType.Date, requireDate == null || string.IsNullOrEmpty(requireDate.InnerText) ? null : requireDate.InnerText.Trim());
                db.AddInParameter(dbCommand, "PGGUID", DbType.String, pgGuid == null || string.IsNullOrEmpty(pgGuid.InnerText) ? null : pgGuid.InnerText.Trim());

                db.ExecuteNonQuery(dbCommand, dbTrans);
                XmlNodeList childNodes = xmlDoc.SelectNodes("//MATS//R");
                double moneyCount = 0;
                for (int i = 0; i < childNodes.Count; i++)
                {
                    double sumMoney = 0;
                    UpdateBillMaterial(childNodes.Item(i), db, dbTrans, out sumMoney);
                    moneyCount += sumMoney;
                }
                // The total is summed from this loop rather than read back from the table, so it
                // covers only the lines submitted in this request.
                strSql = "UPDATE WM_REQUIREMENT SET  REQUIREMONEY=" + SqlHelper.Parameter("REQUIREMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "GUID", DbType.String, billGuid);
                db.AddInParameter(dbCommand, "REQUIREMONEY", DbType.Double, moneyCount);
                db.ExecuteNonQuery(dbCommand, dbTrans);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Inserts one line for a bill with a new GUID and returns its amount through sumMoney. RN
        /// and UP are in unit 1 when UNITFLAG is 1 and in unit 0 otherwise. With a CONV factor, the
        /// other unit is derived from the given one. UNITFLAG, RN and UP are read without null
        /// checks, so all three must be present.
        /// </summary>
        public void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans, out double sumMoney)
        {
            Guid g = Guid.NewGuid();
            // The N format gives 32 hex digits without hyphens, which are then upper-cased.
            string matGuid = g.ToString("N").ToUpper();

            XmlNode unitflag = matNode.SelectSingleNode("UNITFLAG");
            XmlNode conv = matNode.SelectSingleNode("CONV");
            XmlNode rn = matNode.SelectSingleNode("RN");
            XmlNode up = matNode.SelectSingleNode("UP");
            XmlNode requireDate = matNode.SelectSingleNode("REQUIREDATE");
            XmlNode csid = matNode.SelectSingleNode("CSID");
            XmlNode pid = matNode.SelectSingleNode("PID");
            XmlNode specId = matNode.SelectSingleNode("SPECID");
            XmlNode refsupplier = matNode.SelectSingleNode("REFSUPPLIER");
            XmlNode purpose = matNode.SelectSingleNode("PURPOSE");
            XmlNode remark = matNode.SelectSingleNode("REMARK");//明细的备注信息
            XmlNode munit = matNode.SelectSingleNode("MUNIT");
            XmlNode mGuid = matNode.SelectSingleNode("MGUID");
            XmlNode mCode = matNode.SelectSingleNode("MCODE");
            XmlNode mName = matNode.SelectSingleNode("MNAME");
            XmlNode mSpecs = matNode.SelectSingleNode("SPECS");
            XmlNode material = matNode.SelectSingleNode("MATERIAL");
            XmlNode imageCode = matNode.SelectSingleNode("IMAGECODE");
            XmlNode equipGuid = matNode.SelectSingleNode("EQUIPGUID");
            XmlNode equipName = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode equipModel = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode equipCode = matNode.SelectSingleNode("EQUIPCODE");
            XmlNode mSid = matNode.SelectSingleNode("MSID");
            XmlNode isCurrentMat = matNode.SelectSingleNode("ISCURRENTMAT");
            XmlNode mainUnit = matNode.SelectSingleNode("MAINUNIT");
            XmlNode assUnit = matNode.SelectSingleNode("ASSUNIT");
            double rn1 = 0;
            double up1 = 0;
            double sumPrice = 0;
            double? rn0 = null;
            double? up0 = null;
            // CONV counts only when its trimmed text is non-empty. Without it, the unit-0 quantity
            // and price stay null.
            bool ExistConv = conv != null && !string.IsNullOrEmpty(conv.InnerText.Trim());
            // Example with UNITFLAG 1, RN 2, UP 10 and CONV 12: rn0 = 2 * 12 = 24, up0 = 10 / 12,
            // and the amount is 2 * 10 = 20.
            if ("1" == unitflag.InnerText)
            {
                rn1 = Convert.ToDouble(rn.InnerText);
                up1 = Convert.ToDouble(up.InnerText);
                if (ExistConv)
                {
                    rn0 = rn1 * Convert.ToDouble(conv.InnerText);
                    up0 = up1 / Convert.ToDouble(conv.InnerText);
                }
            }
            else
            {
                // Example with UNITFLAG 0, RN 24, UP 0.5 and CONV 12: rn1 = 24 / 12 = 2, up1 = 0.5
                // * 12 = 6, and the amount is 2 * 6 = 12. Without CONV in this branch, rn1 and up1
                // stay 0, so the amount and this line's share of REQUIREMONEY are 0.
                rn0 = Convert.ToDouble(rn.InnerText);
                up0 = Convert.ToDouble(up.InnerText);
                if (ExistConv)
                {
                    rn1 = rn0.Value / Convert.ToDouble(conv.InnerText);
                    up1 = up0.Value * Convert.ToDouble(conv.InnerText);
                }
            }
            // The amount is always taken in unit 1. When CONV is set, rn0 * up0 equals rn1 * up1,
            // because CONV cancels out, so both branches describe the same value.
            sumPrice = rn1 * up1;
            // RN1 and RN0 are written from the request. CLOSESTATE, PLANN1 and REQUISITEN1 are
            // inserted as the literal 0,0,0, so a new line starts open with nothing planned or
            // requisitioned.
            string strSql = @"INSERT INTO WM_REQUIREMENTDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,RN1,RN0,UP1,UP0,RM,REQUIREDATE,SPECID,CSID,PID,REFSUPPLIER,PURPOSE,
                        MUNIT,UNITFLAG,MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,CONV,REMARK,CLOSESTATE,PLANN1,REQUISITEN1,PLANN0,REQUISITEN0,ORDN1,ORDN0)VALUES(" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + "," + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("RN1", SolvarixDB.Business) + "," + SqlHelper.Parameter("RN0", SolvarixDB.Business) + "," + SqlHelper.Parameter("UP1", SolvarixDB.Business) + "," + SqlHelper.Parameter("UP0", SolvarixDB.Business) + "," + SqlHelper.Parameter("RM", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("REQUIREDATE", SolvarixDB.Business) + "," + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + "," + SqlHelper.Parameter("CSID", SolvarixDB.Business) + "," + SqlHelper.Parameter("PID", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("REFSUPPLIER", SolvarixDB.Business) + "," + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + "," + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + "," + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + "," + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + "," + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + "," + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + "," + SqlHelper.Parameter("EUQIPGUID", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("EUQIPCODE", SolvarixDB.Business) + "," + SqlHelper.Parameter("EUQIPNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("EUQIPMODEL", SolvarixDB.Business) + "," + SqlHelper.Parameter("MSID", SolvarixDB.Business) + "," + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business) + "," + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + "," + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + "," + SqlHelper.Parameter("CONV", SolvarixDB.Business) + @","
                + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + @",0,0,0,"
                + SqlHelper.Parameter("PLANN0", SolvarixDB.Business) + "," + SqlHelper.Parameter("REQUISITEN0", SolvarixDB.Business) + "," + SqlHelper.Parameter("ORDN1", SolvarixDB.Business) + "," + SqlHelper.Parameter("ORDN0", SolvarixDB.Business) + @")";
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, matGuid);
            db.AddInParameter(dbCommand, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(dbCommand, "BILLID", DbType.String, billID);
            db.AddInParameter(dbCommand, "SHOWORDER", DbType.String, showOrder);
            // rn0 and up0 are nullable and are passed as null when no CONV exists, leaving the
            // unit-0 columns empty.
            db.AddInParameter(dbCommand, "RN1", DbType.Double, rn1);
            db.AddInParameter(dbCommand, "RN0", DbType.Double, rn0);
            db.AddInParameter(dbCommand, "UP1", DbType.Double, up1);
            db.AddInParameter(dbCommand, "UP0", DbType.Double, up0);
            db.AddInParameter(dbCommand, "RM", DbType.Double, BillFrameWork.Round(sumPrice, 2));
            db.AddInParameter(dbCommand, "REQUIREDATE", DbType.Date, requireDate == null || string.IsNullOrEmpty(requireDate.InnerText) ? null : requireDate.InnerText.Trim());
            db.AddInParameter(dbCommand, "SPECID", DbType.String, specId == null || string.IsNullOrEmpty(specId.InnerText) ? null : specId.InnerText.Trim());
            db.AddInParameter(dbCommand, "CSID", DbType.String, csid == null || string.IsNullOrEmpty(csid.InnerText) ? null : csid.InnerText.Trim());
            db.AddInParameter(dbCommand, "PID", DbType.String, pid == null || string.IsNullOrEmpty(pid.InnerText) ? null : pid.InnerText.Trim());
            db.AddInParameter(dbCommand, "REFSUPPLIER", DbType.String, refsupplier == null || string.IsNullOrEmpty(refsupplier.InnerText) ? null : refsupplier.InnerText.Trim());
            db.AddInParameter(dbCommand, "PURPOSE", DbType.String, purpose == null || string.IsNullOrEmpty(purpose.InnerText) ? null : purpose.InnerText.Trim());
            db.AddInParameter(dbCommand, "MUNIT", DbType.String, munit == null || string.IsNullOrEmpty(munit.InnerText) ? null : munit.InnerText.Trim());
            db.AddInParameter(dbCommand, "UNITFLAG", DbType.String, unitflag == null || string.IsNullOrEmpty(unitflag.InnerText) ? null : unitflag.InnerText.Trim());
            db.AddInParameter(dbCommand, "MGUID", DbType.String, mGuid == null || string.IsNullOrEmpty(mGuid.InnerText) ? null : mGuid.InnerText.Trim());
            db.AddInParameter(dbCommand, "MCODE", DbType.String, mCode == null || string.IsNullOrEmpty(mCode.InnerText) ? null : mCode.InnerText.Trim());
            db.AddInParameter(dbCommand, "MNAME", DbType.String, mName == null || string.IsNullOrEmpty(mName.InnerText) ? null : mName.InnerText.Trim());
            db.AddInParameter(dbCommand, "SPECS", DbType.String, mSpecs == null || string.IsNullOrEmpty(mSpecs.InnerText) ? null : mSpecs.InnerText.Trim());
            db.AddInParameter(dbCommand, "MATERIAL", DbType.String, material == null || string.IsNullOrEmpty(material.InnerText) ? null : material.InnerText.Trim());
            db.AddInParameter(dbCommand, "IMAGECODE", DbType.String, imageCode == null || string.IsNullOrEmpty(imageCode.InnerText) ? null : imageCode.InnerText.Trim());
            // The equipment values are bound under EUQIPGUID, EUQIPCODE, EUQIPNAME and EUQIPMODEL,
            // the same names used for the placeholders in the INSERT. Any rename must change both
            // places together.
            db.AddInParameter(dbCommand, "EUQIPGUID", DbType.String, equipGuid == null || string.IsNullOrEmpty(equipGuid.InnerText) ? null : equipGuid.InnerText.Trim());
            db.AddInParameter(dbCommand, "EUQIPCODE", DbType.String, equipCode == null || string.IsNullOrEmpty(equipCode.InnerText) ? null : equipCode.InnerText.Trim());
            db.AddInParameter(dbCommand, "EUQIPNAME", DbType.String, equipName == null || string.IsNullOrEmpty(equipName.InnerText) ? null : equipName.InnerText.Trim());
            db.AddInParameter(dbCommand, "EUQIPMODEL", DbType.String, equipModel == null || string.IsNullOrEmpty(equipModel.InnerText) ? null : equipModel.InnerText.Trim());
            db.AddInParameter(dbCommand, "MSID", DbType.String, mSid == null || string.IsNullOrEmpty(mSid.InnerText) ? null : mSid.InnerText.Trim());
            db.AddInParameter(dbCommand, "ISCURRENTMAT", DbType.String, isCurrentMat == null || string.IsNullOrEmpty(isCurrentMat.InnerText) ? null : isCurrentMat.InnerText.Trim());
            db.AddInParameter(dbCommand, "MAINUNIT", DbType.String, mainUnit == null || string.IsNullOrEmpty(mainUnit.InnerText) ? null : mainUnit.InnerText.Trim());
            db.AddInParameter(dbCommand, "ASSUNIT", DbType.String, assUnit == null || string.IsNullOrEmpty(assUnit.InnerText) ? null : assUnit.InnerText.Trim());
            db.AddInParameter(dbCommand, "CONV", DbType.String, conv == null || string.IsNullOrEmpty(conv.InnerText) ? null : conv.InnerText.Trim());
            db.AddInParameter(dbCommand, "REMARK", DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
            // The unit-0 counters PLANN0, REQUISITEN0 and ORDN0 start at 0 only when CONV exists
            // and are null otherwise, while ORDN1 always starts at 0. The callbacks add to a
            // unit-0 counter only when they are given a unit-0 number.
            db.AddInParameter(dbCommand, "PLANN0", DbType.Int16, ExistConv ? "0" : null);
            db.AddInParameter(dbCommand, "REQUISITEN0", DbType.Int16, ExistConv ? "0" : null);
            db.AddInParameter(dbCommand, "ORDN1", DbType.Int16, 0);
            db.AddInParameter(dbCommand, "ORDN0", DbType.Int16, ExistConv ? "0" : null);
            db.ExecuteNonQuery(dbCommand, dbTrans);
            // The amount handed back is the plain product. The RM column above stores that product
            // after BillFrameWork.Round with 2.
            sumMoney = sumPrice;
        }
        /// <summary>
        /// Rewrites an existing line, found by its GUID node, on the caller's transaction:
        /// quantities, prices, amount and editable fields. The quantity is read from the CN node,
        /// not RN as in AddBillMaterial, and is written to CN1/CN0. The unit conversion and amount
        /// rule are the same as in AddBillMaterial. Bill, material and counter columns are not in
        /// the SET list.
        /// </summary>
        public void UpdateBillMaterial(XmlNode matNode, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans, out double sumMoney)
        {
            string matGuid = matNode.SelectSingleNode("GUID").InnerText.Trim();
            XmlNode unitflag = matNode.SelectSingleNode("UNITFLAG");
            XmlNode conv = matNode.SelectSingleNode("CONV");
            XmlNode rn = matNode.SelectSingleNode("CN");
            XmlNode up = matNode.SelectSingleNode("UP");
            XmlNode requireDate = matNode.SelectSingleNode("REQUIREDATE");
            XmlNode csid = matNode.SelectSingleNode("CSID");
            XmlNode pid = matNode.SelectSingleNode("PID");
            XmlNode specId = matNode.SelectSingleNode("SPECID");
            XmlNode refsupplier = matNode.SelectSingleNode("REFSUPPLIER");
            XmlNode purpose = matNode.SelectSingleNode("PURPOSE");
            XmlNode remark = matNode.SelectSingleNode("REMARK");
            XmlNode munit = matNode.SelectSingleNode("MUNIT");
            double rn1 = 0;
            double up1 = 0;
            double sumPrice = 0;
            double? rn0 = null;
            double? up0 = null;
            // This is the same CONV test as in AddBillMaterial. Without a factor, UP0 and CN0 are
            // set to null here, replacing whatever values were stored before.
            bool hasConv = conv != null && !string.IsNullOrEmpty(conv.InnerText.Trim());
            if ("1" == unitflag.InnerText)
            {
                rn1 = Convert.ToDouble(rn.InnerText);
                up1 = Convert.ToDouble(up.InnerText);
                if (hasConv)
                {
                    rn0 = rn1 * Convert.ToDouble(conv.InnerText);
                    up0 = up1 / Convert.ToDouble(conv.InnerText);
                }
            }
            else
            {
                rn0 = Convert.ToDouble(rn.InnerText);
                up0 = Convert.ToDouble(up.InnerText);
                if (hasConv)
                {
                    rn1 = rn0.Value / Convert.ToDouble(conv.InnerText);
                    up1 = up0.Value * Convert.ToDouble(conv.InnerText);
                }
            }
            sumPrice = rn1 * up1;

            string strSql = "UPDATE WM_REQUIREMENTDETAIL SET UP1=" + SqlHelper.Parameter("UP1", SolvarixDB.Business) + ",UP0=" + SqlHelper.Parameter("UP0", SolvarixDB.Business) + ",CN1=" + SqlHelper.Parameter("CN1", SolvarixDB.Business) + ",CN0=" + SqlHelper.Parameter("CN0", SolvarixDB.Business) + ",RM=" + SqlHelper.Parameter("RM", SolvarixDB.Business) +
                ",REQUIREDATE=" + SqlHelper.Parameter("REQUIREDATE", SolvarixDB.Business) + ",SPECID=" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ",CSID=" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ",PID=" + SqlHelper.Parameter("PID", SolvarixDB.Business) +
                ",REFSUPPLIER=" + SqlHelper.Parameter("REFSUPPLIER", SolvarixDB.Business) + ",PURPOSE=" + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business) + ",CONV=" + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ",MUNIT=" + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, matGuid);
            db.AddInParameter(dbCommand, "UP1", DbType.Double, up1);
            db.AddInParameter(dbCommand, "UP0", DbType.Double, up0);
            db.AddInParameter(dbCommand, "CN1", DbType.Double, rn1);
            db.AddInParameter(dbCommand, "CN0", DbType.Double, rn0);
            db.AddInParameter(dbCommand, "RM", DbType.Double, BillFrameWork.Round(sumPrice, 2));
            db.AddInParameter(dbCommand, "REQUIREDATE", DbType.Date, requireDate == null || string.IsNullOrEmpty(requireDate.InnerText) ? null : requireDate.InnerText.Trim());
            db.AddInParameter(dbCommand, "SPECID", DbType.String, specId == null || string.IsNullOrEmpty(specId.InnerText) ? null : specId.InnerText.Trim());
            db.AddInParameter(dbCommand, "CSID", DbType.String, csid == null || string.IsNullOrEmpty(csid.InnerText) ? null : csid.InnerText.Trim());
            db.AddInParameter(dbCommand, "PID", DbType.String, pid == null || string.IsNullOrEmpty(pid.InnerText) ? null : pid.InnerText.Trim());
            db.AddInParameter(dbCommand, "REFSUPPLIER", DbType.String, refsupplier == null || string.IsNullOrEmpty(refsupplier.InnerText) ? null : refsupplier.InnerText.Trim());
            db.AddInParameter(dbCommand, "PURPOSE", DbType.String, purpose == null || string.IsNullOrEmpty(purpose.InnerText) ? null : purpose.InnerText.Trim());
            db.AddInParameter(dbCommand, "CONV", DbType.String, conv == null || string.IsNullOrEmpty(conv.InnerText) ? null : conv.InnerText.Trim());
            db.AddInParameter(dbCommand, "MUNIT", DbType.String, munit == null || string.IsNullOrEmpty(munit.InnerText) ? null : munit.InnerText.Trim());
            db.AddInParameter(dbCommand, "REMARK", DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
            db.ExecuteNonQuery(dbCommand, dbTrans);
            sumMoney = sumPrice;
        }
        #region 关闭与开启
        /// <summary>
        /// Closes a whole bill in one transaction: the header and every line get CLOSESTATE 1
        /// regardless of quantities. A GUID that matches nothing updates no rows and still commits
        /// and logs; only a missing GUID node fails.
        /// </summary>
        public OperateResult Close(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    // The close is written whatever the plan or order progress. Disclose later
                    // decides which lines may be reopened.
                    string strSql = "UPDATE WM_REQUIREMENT SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    var dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(dbCommand, dbTrans);

                    strSql = "UPDATE WM_REQUIREMENTDETAIL SET CLOSESTATE=1 WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(dbCommand, dbTrans);

                    result.GUID = guid;

                    dbTrans.Commit();
                    Log.Write("[WM_REQUIREMENT]", "物资采购需求", Log.LogType.修改, "关闭物资采购需求单[" + guid + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// Reopens a bill only when at least one closed line still has quantity left both to plan
        /// and to order (PLANN1&lt;CN1 and ORDN1&lt;CN1). If no line qualifies, ERROR is set and
        /// nothing is written.
        /// </summary>
        public OperateResult Disclose(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    string strSql = "SELECT * FROM WM_REQUIREMENTDETAIL WHERE CLOSESTATE=1 AND PLANN1<CN1 AND ORDN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    var dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                    // ExecuteScalar returns the first column of the first row, or null when no row
                    // matches. Only the existence of a qualifying line is tested here.
                    object scalar = db.ExecuteScalar(dbCommand, dbTrans);
                    if (scalar == null)
                    {
                        result.ERROR = "该单据不能被反关闭。";
                    }
                    else
                    {
                        strSql = "UPDATE WM_REQUIREMENT SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        dbCommand = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                        db.ExecuteNonQuery(dbCommand, dbTrans);

                        // Lines already fully planned or fully ordered stay closed even though the
                        // header is reopened.
                        strSql = "UPDATE WM_REQUIREMENTDETAIL SET CLOSESTATE=0 WHERE PLANN1<CN1 AND ORDN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        dbCommand = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                        db.ExecuteNonQuery(dbCommand, dbTrans);

                        result.GUID = guid;

                        dbTrans.Commit();
                        Log.Write("[WM_REQUIREMENT]", "物资采购需求", Log.LogType.修改, "反关闭物资采购需求单[" + guid + "]");

                    }

                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// Closes the lines listed in GUIDLIST in one transaction, then recomputes the header close
        /// state. Only the bill of the last GUID in the list is recomputed, so the list is expected
        /// to hold lines of a single bill. If any GUID is unknown, CloseMaterial throws and the
        /// whole batch rolls back.
        /// </summary>
        public OperateResult CloseMaterials(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();
                try
                {
                    string guidList = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();

                    // Split keeps empty entries. A trailing comma therefore yields an empty GUID,
                    // which matches no line and makes CloseMaterial throw.
                    string[] guids = guidList.Split(',');
                    string bGuid = "";
                    for (int i = 0; i < guids.Length; i++)
                    {
                        bGuid = this.CloseMaterial(guids[i], db, dbTrans);
                    }
                    // This runs after every line is closed, so it sees the final state of the
                    // batch. If all lines are closed the header closes; otherwise the header is
                    // set open.
                    this.UpdateCloseState(bGuid, db, dbTrans);
                    dbTrans.Commit();
                    Log.Write("[WM_REQUIREMENT]", "物资采购需求", Log.LogType.修改, "关闭物资采购需求单明细[" + guidList + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// Closes one line and returns its BILLGUID as text, for the caller to pass to
        /// UpdateCloseState. The GUID must exist; otherwise ExecuteScalar returns null and ToString
        /// throws.
        /// </summary>
        public string CloseMaterial(string guid, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans)
        {
            string strSql = "UPDATE WM_REQUIREMENTDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(dbCommand, dbTrans);

            strSql = "SELECT BILLGUID FROM WM_REQUIREMENTDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            return db.ExecuteScalar(dbCommand, dbTrans).ToString();
        }
        /// <summary>
        /// Same as the overload above but without a transaction, so each statement runs on its own.
        /// PlanCallBack and OrderCallBack use this form, and neither of them recomputes the header
        /// close state afterwards.
        /// </summary>
        public string CloseMaterial(string guid)
        {
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = "UPDATE WM_REQUIREMENTDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(dbCommand);

            strSql = "SELECT BILLGUID FROM WM_REQUIREMENTDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            return db.ExecuteScalar(dbCommand).ToString();
        }

        /// <summary>
        /// Reopens the listed lines in one transaction. The first line that cannot be reopened
        /// throws, naming its SHOWORDER, and the whole batch rolls back. As with CloseMaterials,
        /// only the bill of the last GUID has its header state recomputed.
        /// </summary>
        public OperateResult DiscloseMaterials(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (var dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                var dbTrans = dbConnection.BeginTransaction();
                try
                {
                    string guidList = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                    string[] guids = guidList.Split(',');
                    string bGuid = "";
                    for (int i = 0; i < guids.Length; i++)
                    {
                        bGuid = this.DiscloseMaterial(guids[i], db, dbTrans);
                    }
                    this.UpdateCloseState(bGuid, db, dbTrans);
                    dbTrans.Commit();
                    Log.Write("[WM_REQUIREMENT]", "物资采购需求", Log.LogType.修改, "反关闭物资采购需求单明细[" + guidList + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// A line can be reopened only if it is closed and has quantity left both to plan and to
        /// order. Example: CN1 10, PLANN1 4, ORDN1 0 and CLOSESTATE 1 passes, while the same line
        /// with PLANN1 10, or a line still open, throws. On success the method returns the line's
        /// BILLGUID.
        /// </summary>
        public string DiscloseMaterial(string guid, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans)
        {
            // The query selects the line only when it fails one of those conditions, so any
            // returned row means the reopen is refused.
            string strSql = "SELECT * FROM WM_REQUIREMENTDETAIL WHERE (CLOSESTATE=0 OR PLANN1>= CN1 OR ORDN1>=CN1) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            DataSet matData = db.ExecuteDataSet(dbCommand, dbTrans);
            if (matData.Tables[0].Rows.Count > 0)//不能被反关闭
            {
                string showOrder = matData.Tables[0].Rows[0]["SHOWORDER"].ToString();
                throw new Exception("第" + showOrder + "行物料不能反关闭。");
            }
            else
            {
                strSql = "UPDATE WM_REQUIREMENTDETAIL SET CLOSESTATE=0 WHERE PLANN1< CN1 AND ORDN1<CN1 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(dbCommand, dbTrans);

                strSql = "SELECT BILLGUID FROM WM_REQUIREMENTDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                return db.ExecuteScalar(dbCommand, dbTrans).ToString();
            }
        }
        //检查并更新关闭状态
        public string UpdateCloseState(string guid, Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTrans)
        {
            // The header is closed when none of its lines has CLOSESTATE 0, and opened otherwise.
            // Example: with three lines of which two are closed, one open line remains, so the
            // header gets CLOSESTATE 0. A bill with no lines is closed. The return value is the
            // affected row count, as text.
            string strSql = "SELECT GUID FROM WM_REQUIREMENTDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            object scalar = db.ExecuteScalar(dbCommand, dbTrans);
            if ((scalar == null) || (scalar.ToString() == ""))//该单据所有物料明细都已关闭，则关闭单据
            {
                strSql = "UPDATE WM_REQUIREMENT SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                strSql = "UPDATE WM_REQUIREMENT SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            return db.ExecuteNonQuery(dbCommand, dbTrans).ToString();
        }
        /// <summary>
        /// Copy of the method above without a transaction; each statement runs on its own.
        /// </summary>
        public string UpdateCloseState(string guid)
        {
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string strSql = "SELECT GUID FROM WM_REQUIREMENTDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            object scalar = db.ExecuteScalar(dbCommand);
            if ((scalar == null) || (scalar.ToString() == ""))//该单据所有物料明细都已关闭，则关闭单据
            {
                strSql = "UPDATE WM_REQUIREMENT SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                strSql = "UPDATE WM_REQUIREMENT SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            return db.ExecuteNonQuery(dbCommand).ToString();
        }
        #endregion
        /// <summary>
        /// Sets the order and arrival descriptions of one line, outside any transaction. GUID,
        /// ORDERDESC and ARRIVEDESC are all required, and an empty node writes an empty string
        /// rather than null.
        /// </summary>
        public OperateResult UpdateBIllDetail(XmlDocument xmlDoc)
        {
            var result = new OperateResult();
            try
            {
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                string ordDesc = xmlDoc.SelectSingleNode("//ORDERDESC").InnerText.Trim();
                string arriveDesc = xmlDoc.SelectSingleNode("//ARRIVEDESC").InnerText.Trim();

                Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                string strSql = "UPDATE WM_REQUIREMENTDETAIL SET ORDERDESC=" + SqlHelper.Parameter("ORDERDESC", SolvarixDB.Business) + ",ARRIVEDESC=" + SqlHelper.Parameter("ARRIVEDESC", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                var dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "ORDERDESC", DbType.String, ordDesc);
                db.AddInParameter(dbCommand, "ARRIVEDESC", DbType.String, arriveDesc);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(dbCommand);

            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        #region 比价与请购回写
        /// <summary>
        /// Adds planNumber1 to the line's PLANN1 and, when given, planNumber0 to PLANN0, then may
        /// close the line. With RequirementTimesPlanAllowed 0, the line closes after its first plan
        /// whatever the quantity. Otherwise it closes once either counter reaches the requirement:
        /// CN1 10, PLANN1 4 and planNumber1 6 give PLANN1 10, which meets CN1, so the line closes.
        /// Nothing runs in a transaction.
        /// </summary>
        public void PlanCallBack(string guid, double planNumber1, double? planNumber0)
        {
            string strSql = "";
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // PLANN0 is touched only when a unit-0 number is given. The SQL text and the bound
            // parameters are chosen by the same test, so the PLANN0 parameter is added only in the
            // matching branch below.
            if (planNumber0 != (double?)null)
            {
                strSql = "UPDATE WM_REQUIREMENTDETAIL SET PLANN1=PLANN1+" + SqlHelper.Parameter("PLANN1", SolvarixDB.Business) + ",PLANN0=PLANN0+" + SqlHelper.Parameter("PLANN0", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                strSql = "UPDATE WM_REQUIREMENTDETAIL SET PLANN1=PLANN1+" + SqlHelper.Parameter("PLANN1", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            db.AddInParameter(dbCommand, "PLANN1", DbType.Double, planNumber1);
            if (planNumber0 != (double?)null)
            {
                db.AddInParameter(dbCommand, "PLANN0", DbType.Double, planNumber0.Value);
            }
            db.ExecuteNonQuery(dbCommand);

            if (SysConfig.Parameters.RequirementTimesPlanAllowed == 0)//只允许计划1次
            {
                this.CloseMaterial(guid);
            }
            else
            {
                // The check reads the stored totals after the increment above, so it sees the sum
                // of every plan recorded on the line so far.
                strSql = "SELECT GUID FROM WM_REQUIREMENTDETAIL WHERE (PLANN1>=CN1 OR PLANN0>=CN0) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                object scalar = db.ExecuteScalar(dbCommand);
                if (scalar != null && scalar.ToString() != "")//已达到最大允许值
                {
                    this.CloseMaterial(guid);
                }
            }
        }

        /// <summary>
        /// Adds requisition quantities to REQUISITEN1 and, when given, to REQUISITEN0. Unlike the
        /// plan and order callbacks, it never closes the line. GetBillForRequsite and
        /// GetBillMaterialsForRequsite simply stop offering a line once REQUISITEN1 reaches CN1.
        /// </summary>
        public void RequsiteCallBack(string guid, double requsiteNumber1, double? requsiteNumber0)
        {
            string strSql = "";
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            if (requsiteNumber0 != (double?)null)
            {
                strSql = "UPDATE WM_REQUIREMENTDETAIL SET REQUISITEN1=REQUISITEN1+" + SqlHelper.Parameter("REQUISITEN1", SolvarixDB.Business) + ",REQUISITEN0=REQUISITEN0+" + SqlHelper.Parameter("REQUISITEN0", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                strSql = "UPDATE WM_REQUIREMENTDETAIL SET REQUISITEN1=REQUISITEN1+" + SqlHelper.Parameter("REQUISITEN1", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            db.AddInParameter(dbCommand, "REQUISITEN1", DbType.Double, requsiteNumber1);
            if (requsiteNumber0 != (double?)null)
            {
                db.AddInParameter(dbCommand, "REQUISITEN0", DbType.Double, requsiteNumber0.Value);
            }
            db.ExecuteNonQuery(dbCommand);
        }

        /// <summary>
        /// Adds ordered quantities to ORDN1 and, when given, to ORDN0. With
        /// RequirementTimesOrderAllowed 0, the line closes after its first order. Otherwise it
        /// closes once ORDN1 reaches CN1 or ORDN0 reaches CN0. Example: CN1 8 with ORDN1 5 and
        /// orderNumber1 2 leaves ORDN1 7, so the line stays open and GetMaterialsForOrder still
        /// shows PN1 1.
        /// </summary>
        public void OrderCallBack(string guid, double orderNumber1, double? orderNumber0)
        {
            string strSql = "";
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            if (orderNumber0 != (double?)null)
            {
                strSql = "UPDATE WM_REQUIREMENTDETAIL SET ORDN1=ORDN1+" + SqlHelper.Parameter("ORDN1", SolvarixDB.Business) + ",ORDN0=ORDN0+" + SqlHelper.Parameter("ORDN0", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                strSql = "UPDATE WM_REQUIREMENTDETAIL SET ORDN1=ORDN1+" + SqlHelper.Parameter("ORDN1", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            db.AddInParameter(dbCommand, "ORDN1", DbType.Double, orderNumber1);
            if (orderNumber0 != (double?)null)
            {
                db.AddInParameter(dbCommand, "ORDN0", DbType.Double, orderNumber0);
            }
            db.ExecuteNonQuery(dbCommand);

            if (SysConfig.Parameters.RequirementTimesOrderAllowed == 0)//只允许订货1次
            {
                this.CloseMaterial(guid);
            }
            else
            {
                strSql = "SELECT GUID FROM WM_REQUIREMENTDETAIL WHERE (ORDN1>=CN1 OR ORDN0>=CN0) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                object scalar = db.ExecuteScalar(dbCommand);
                if (scalar != null && scalar.ToString() != "")//已达到最大允许值
                {
                    this.CloseMaterial(guid);
                }
            }
        }

        /// <summary>
        /// Writes a chosen supplier and its prices to every requirement line linked to quotation
        /// line qmGuid through WM_PURCHASEPLANQUOTATION, whose PMGUID holds the requirement line
        /// GUID. GetMaterialsForOrder then offers these lines for that supplier and returns RP1/RP0
        /// as P1/P0.
        /// </summary>
        public void PriceCallBack(string qmGuid, string sGuid, double rp1, double rp0)
        {
            string strSql = "";
            Microsoft.Practices.EnterpriseLibrary.Data.Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            strSql = "UPDATE WM_REQUIREMENTDETAIL SET SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ",RP1=" + SqlHelper.Parameter("RP1", SolvarixDB.Business) + ",RP0=" + SqlHelper.Parameter("RP0", SolvarixDB.Business) + " WHERE GUID IN (SELECT PMGUID FROM WM_PURCHASEPLANQUOTATION WHERE QMGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ")";
            var dbCommand = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCommand, "GUID", DbType.String, qmGuid);
            db.AddInParameter(dbCommand, "SGUID", DbType.String, sGuid);
            db.AddInParameter(dbCommand, "RP1", DbType.Double, rp1);
            db.AddInParameter(dbCommand, "RP0", DbType.Double, rp0);
            db.ExecuteNonQuery(dbCommand);
        }
        #endregion

        /// <summary>
        /// Parses the XML text and hands it to SaveBill. Malformed XML makes LoadXml throw here,
        /// before SaveBill's error capture, so the caller receives the exception rather than an
        /// ERROR result.
        /// </summary>
        OperateResult IBizForm.Save(string xmlBizData)
        {
            var data = new XmlDocument();
            data.LoadXml(xmlBizData);
            return this.SaveBill(data);
        }

        /// <summary>
        /// This overload returns null and saves nothing; only the string overload reaches SaveBill.
        /// </summary>
        OperateResult IBizForm.Save(XmlDocument bizData)
        {
            return null;
        }

        /// <summary>
        /// Moving back along the route applies the same state logic as moving forward, because both
        /// directions call Forwards with the same arguments.
        /// </summary>
        bool IRouteHandle.Backwards(RouteArgs args)
        {
            return this.Forwards(args);
        }

        /// <summary>
        /// Sets the bill's STATE to 4, outside any transaction. Find and Query leave STATE 4 out of
        /// their default lists, and Delete refuses such a bill, since only STATE 0 can be deleted.
        /// </summary>
        public void BlankOut(RouteArgs args)
        {
            var dataGuid = args.DataGuid.ToString();
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            var sqlStr = @"UPDATE WM_REQUIREMENT SET STATE=4 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            var dbCommand = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCommand, "GUID", DbType.String, dataGuid);
            db.ExecuteNonQuery(dbCommand);
        }

        bool IRouteHandle.Forwards(RouteArgs args)
        {
            return this.Forwards(args);
        }

        /// <summary>
        /// Maps a route step to STATE and records the workflow position. CustomString is matched
        /// exactly, case-sensitively, against the BillSysState names. End gives STATE 2 when AGREE
        /// is 1 and 3 otherwise; Invalid calls BlankOut for STATE 4. Any other name, or a string
        /// that is not a BillSysState name, gives STATE 1. Each statement runs separately, without
        /// a transaction.
        /// </summary>
        public bool Forwards(RouteArgs args)
        {
            var dataGuid = args.DataGuid.ToString();
            var customString = args.CustomString;
            var customStringName = args.CustomStringName;
            var opinion = args.Opinion;
            var userGuid = args.UserGuid;
            string sqlStr = "";
            var db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand dbCommand;
            try
            {
                // AGREE is read from the stored row, not from args. A null AGREE converts to an
                // empty string, so anything other than 1 leads to STATE 3.
                DataSet ds = this.GetBillInfo(dataGuid);//获取单据信息
                DataTable dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    string[] enumBillSysStates = Enum.GetNames(typeof(BillSysState));
                    //对状态字符串进行判断
                    if (enumBillSysStates.Contains(customString))
                    {
                        BillSysState enumState = (BillSysState)Enum.Parse(typeof(BillSysState), customString);
                        if (enumState == BillSysState.End)
                        {
                            if (dt.Rows[0]["AGREE"].ToString() == "1")
                                sqlStr = "UPDATE WM_REQUIREMENT SET STATE=2 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            else
                                sqlStr = "UPDATE WM_REQUIREMENT SET STATE=3 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            dbCommand = db.GetSqlStringCommand(sqlStr);
                            db.AddInParameter(dbCommand, "GUID", DbType.String, dataGuid);
                            db.ExecuteNonQuery(dbCommand);
                        }
                        else if (enumState == BillSysState.Invalid)
                        {
                            this.BlankOut(args);
                        }
                        else
                        {
                            sqlStr = "UPDATE WM_REQUIREMENT SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            dbCommand = db.GetSqlStringCommand(sqlStr);
                            db.AddInParameter(dbCommand, "GUID", DbType.String, dataGuid);
                            db.ExecuteNonQuery(dbCommand);
                        }
                    }
                    else
                    {
                        sqlStr = "UPDATE WM_REQUIREMENT SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        dbCommand = db.GetSqlStringCommand(sqlStr);
                        db.AddInParameter(dbCommand, "GUID", DbType.String, dataGuid);
                        db.ExecuteNonQuery(dbCommand);
                    }
                    // This runs after the state update in every branch, Invalid included, so
                    // WFSTATEID and WFSTATENAME always reflect the latest step, even for a voided
                    // bill.
                    sqlStr = "UPDATE WM_REQUIREMENT SET WFSTATEID=" + SqlHelper.Parameter("WFSTATEID", SolvarixDB.Business) + ",WFSTATENAME=" + SqlHelper.Parameter("WFSTATENAME", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(sqlStr);
                    db.AddInParameter(dbCommand, "GUID", DbType.String, dataGuid);
                    db.AddInParameter(dbCommand, "WFSTATEID", DbType.String, customString);
                    db.AddInParameter(dbCommand, "WFSTATENAME", DbType.String, customStringName);
                    db.ExecuteNonQuery(dbCommand);
                    // The log uses the BILLID read at the start, so it shows the bill number
                    // rather than the GUID.
                    Log.Write("WM_REQUIREMENT]", "物资采购需求", Log.LogType.修改, "提交物资采购需求单[" + dt.Rows[0]["BILLID"].ToString() + "]");
                }
                else
                {
                    // A GUID with no header row fails the route step instead of silently
                    // succeeding.
                    throw new Exception("提交的单据已不存在。");
                }
                return true;
            }
            catch
            {
                // Rethrows unchanged, so route failures reach the workflow caller as exceptions,
                // not as an OperateResult.
                throw;
            }
        }
    }
}
