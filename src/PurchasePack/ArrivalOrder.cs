/*
 * Manages purchase arrival bills in WM_ARRIVALORDER and their lines in WM_ARRIVALORDERDETAIL. It
 * searches them, saves, audits, deletes, closes and reopens them, and supplies rows for return and
 * stock-in selection. The methods that take only an XmlDocument read their inputs with XPath and
 * return an OperateResult holding XML rows or an ERROR message instead of throwing. SaveBill opens
 * one transaction and sends it to Add, Update or Audit; those write the lines through
 * AddBillMaterial or UpdateBillMaterial and then recompute the header MONEY. Route moves arrive
 * through IRouteHandle.Forwards, which checks the lines against purchase-order lines with
 * CheckNumber and moves STATE. Stock-in documents call back through StockInConfirmCallBack and the
 * increase and decrease methods, which adjust FN1/FN0 and then refresh the bill's close state
 * through UpdateCloseState.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Data.Common;
using System.Xml;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.Bll.Frame;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.WorkFlow.Activities;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;

namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    /// <summary>
    /// 采购到货单类。
    /// </summary>    
    public class ArrivalOrder : SysConfig.BillType, IBizForm, IRouteHandle
    {
        #region Static BLL virtual Member (static)
        /// <summary>
        /// These three overrides hand fixed strings to the BillType base class. Nothing in this
        /// class reads them directly, so any effect they have comes through inherited members such
        /// as AutoCode and GenerateCode, which Add uses.
        /// </summary>
        protected override string BillID
        {
            get { return "CGDHD"; }
        }

        protected override string TypeTable
        {
            get { return " WM_ARRIVALORDER";}
        }
        protected override string TableField
        {
            get { return "BillID"; }
        }

        #endregion

        #region Find--查找入口
        /// <summary>
        /// 查找符合条件的物资采购到货单。
        /// </summary>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Every filter element is optional. A missing element, or one with empty text, adds no
            // condition to the query.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Lookups use //NAME, so the first element with each name anywhere in the request
                // is used, whatever its parent element.
                XmlNode u_bDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode u_eDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode u_supplier = xmlDoc.SelectSingleNode("//SGUID");
                XmlNode u_creator = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode u_state = xmlDoc.SelectSingleNode("//STATE");
                XmlNode u_billFlag = xmlDoc.SelectSingleNode("//BILLFLAG");
                XmlNode u_closeState = xmlDoc.SelectSingleNode("//CLOSESTATE");

                // WHERE 1=1 lets each optional filter below begin with AND without tracking
                // whether it is the first condition.
                string sql = @"SELECT A.GUID, A.BILLID,A.ARRIVALDATE, A.MONEY ,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,A.CLOSESTATE,A.BILLFLAG, A.RETURNREASON,
                                B.SNAME 
                                FROM WM_ARRIVALORDER A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                WHERE 1=1 ";
                // Dates are written into the SQL text through SqlHelper.SqlDate instead of being
                // bound as parameters. The begin date is inclusive.
                sql += (u_bDate == null || string.IsNullOrEmpty(u_bDate.InnerText)) ? "" : " AND A.ARRIVALDATE   >=" + SqlHelper.SqlDate(u_bDate.InnerText.Trim(), SolvarixDB.Business);
                // The end date is moved forward one day and compared with <, so for an end date D
                // the test is ARRIVALDATE < D+1 and rows at any time on day D are kept. Text that
                // Convert.ToDateTime cannot parse throws here, and the message ends up in ERROR.
                sql += (u_eDate == null || string.IsNullOrEmpty(u_eDate.InnerText)) ? "" : " AND A.ARRIVALDATE   <" + SqlHelper.SqlDate(Convert.ToDateTime(u_eDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                // Each placeholder added under a condition needs the matching AddInParameter below
                // under the same condition, or the command carries an unbound placeholder.
                sql += (u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText)) ? "" : " AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                sql += (u_creator == null || string.IsNullOrEmpty(u_creator.InnerText)) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                // When no STATE is given, bills with STATE 4 (the value BlankOut writes) are
                // hidden. An explicit STATE replaces that rule, so asking for 4 returns those
                // bills.
                sql += (u_state == null || string.IsNullOrEmpty(u_state.InnerText)) ? " AND A.STATE<>4" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                sql += (u_billFlag == null || string.IsNullOrEmpty(u_billFlag.InnerText)) ? "" : " AND A.BILLFLAG =" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business);
                // A CLOSESTATE filter also limits the results to STATE 2, the state Forwards
                // stores when the route ends with AGREE 1.
                sql += (u_closeState == null || string.IsNullOrEmpty(u_closeState.InnerText)) ? "" : " AND A.CLOSESTATE =" + SqlHelper.Parameter("CLOSESTATE", SolvarixDB.Business) + "  AND STATE=2";
                sql += " ORDER BY A.BILLID";
                DbCommand cmd = db.GetSqlStringCommand(sql);
                // Parameters are bound under the same null-or-empty tests as their placeholders,
                // with trimmed values. STATE, BILLFLAG and CLOSESTATE are bound as Int32 from
                // their text.
                if (u_supplier != null && !string.IsNullOrEmpty(u_supplier.InnerText)) { db.AddInParameter(cmd, "SGUID", DbType.String, u_supplier.InnerText.Trim()); }
                if (u_creator != null && !string.IsNullOrEmpty(u_creator.InnerText)) { db.AddInParameter(cmd, "CREATORGUID", DbType.String, u_creator.InnerText.Trim()); }
                if (u_state != null && !string.IsNullOrEmpty(u_state.InnerText)) { db.AddInParameter(cmd, "STATE", DbType.Int32, u_state.InnerText.Trim()); }
                if (u_billFlag != null && !string.IsNullOrEmpty(u_billFlag.InnerText)) { db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, u_billFlag.InnerText.Trim()); }
                if (u_closeState != null && !string.IsNullOrEmpty(u_closeState.InnerText)) { db.AddInParameter(cmd, "CLOSESTATE", DbType.Int32, u_closeState.InnerText.Trim()); }
                // The result set is turned into XML by DataSetCast.DataSetToXml, with R passed as
                // the row name.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
             
            }
            catch (Exception ex)
            {
                // Any failure, including an unparsable date, is reported only through the message
                // in ERROR, and XML is not assigned.
                result.ERROR = ex.Message;
            }
            return result;
        }

        #endregion

        #region GetAll -- SignleDetail
        public virtual OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                // A missing GUID element makes SelectSingleNode return null, so InnerText throws.
                // The catch below reports this in ERROR.
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                // The header and the lines are read by two separate calls, each on its own
                // connection with no shared transaction.
                DataSet master = GetBillInfo(billGuid);
                DataSet materials = GetBillMaterials(billGuid);

                XmlDocument XML1 = new XmlDocument();
                XmlDocument XML2 = new XmlDocument();
                // The two DataSets are serialised with different names, MASTER rows under Root and
                // R rows under MATS, so the XPath below can pick out the header row and the whole
                // line list separately.
                XML1.LoadXml(DataSetCast.DataSetToXml(master, "MASTER", "Root"));
                XML2.LoadXml(DataSetCast.DataSetToXml(materials, "R", "MATS"));

                XmlDocument XMLall = new XmlDocument();
                XmlElement XMLData = XMLall.CreateElement("Data");
                XMLall.AppendChild(XMLData);
                // Only the first MASTER row is used. If the GUID matches no bill, this node is
                // null, OuterXml throws, and the failure comes back as ERROR.
                XmlNode masterNode = XML1.SelectSingleNode("/Root/MASTER");
                XmlNode matsNode = XML2.SelectSingleNode("/MATS");
                // The reply is a Data root holding the MASTER element followed by the MATS element
                // with its R rows. This is the same MASTER and MATS//R layout that Add, Update and
                // Audit read when saving.
                XMLData.InnerXml = masterNode.OuterXml + matsNode.OuterXml;
                result.XML = XMLall.OuterXml;
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        #region GetBillInfo--根据guid获取订单的基本信息
        /// <summary>
        /// 获取订单的信息。
        /// </summary>
        /// <param name="billGuid">订单guid</param>
        /// <returns></returns>
        public virtual DataSet GetBillInfo(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Returns every bill column plus the supplier name. Forwards relies on this to read
            // AGREE, BILLFLAG and BILLID. Because of the LEFT JOIN, a bill whose SGUID matches no
            // supplier still comes back, with SNAME null.
            string sql = @"SELECT A.*,B.SNAME 
                                FROM WM_ARRIVALORDER A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);

            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #region GetBillMaterials--根据订单guid获取订单明细信息。
        /// <summary>
        /// 根据订单guid获取订单的明细信息。
        /// </summary>
        /// <param name="billGuid"></param>
        /// <returns></returns>
        public virtual DataSet GetBillMaterials(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // M is TMONEY minus MONEY for each line, so TMONEY 113 and MONEY 100 give M 13. MP, AP
            // and PP come from the material code table and are null when a line's MGUID has no
            // match.
            string sql = @"SELECT A.*,A.TMONEY-A.MONEY AS M,B.MP,B.AP,B.PP 
                                FROM WM_ARRIVALORDERDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);

            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #endregion

        /// <summary>
        /// 获取可以作为退料单的原始蓝单。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetBillForReturn(XmlDocument xmlDoc)
        {
            // Lists source bills in WM_IOBILL that still have returnable quantity on a line. The
            // fixed STATE, BILLFLAG and BILLTYPE values are part of the query and are not taken
            // from the request.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The transaction wraps a single SELECT. It is committed on success and rolled
                // back on error.
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    XmlNode u_bDate = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode u_eDate = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode u_supplier = xmlDoc.SelectSingleNode("//SGUID");
                    XmlNode u_billid = xmlDoc.SelectSingleNode("//BILLID");
                    XmlNode u_mcode = xmlDoc.SelectSingleNode("//MCODE");
                    XmlNode u_mname = xmlDoc.SelectSingleNode("//MNAME");
                    XmlNode u_specs = xmlDoc.SelectSingleNode("//SPECS");
                    XmlNode u_msid = xmlDoc.SelectSingleNode("//MSID");
                    // msids starts empty, so the MSID block below is skipped when there is no MSID
                    // text. Otherwise the trimmed text is split on commas, and empty pieces are
                    // kept in the array.
                    string[] msids = new string[0];
                    if (u_msid != null && !string.IsNullOrEmpty(u_msid.InnerText))
                    {
                        msids = u_msid.InnerText.Trim().Split(',');
                    }

                    string sql = @"SELECT A.GUID, A.BILLID, A.ACCOUNTDATE, A.CREATORNAME,A.CREATEDATE,A.REMARK, 
                                    B.SNAME 
                                    FROM WM_IOBILL A 
                                    LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID
                                    WHERE A.STATE=1 AND BILLFLAG=1 AND BILLTYPE=11 ";
                    // ACCOUNTDATE follows the same begin-inclusive, end-plus-one-day rule as
                    // ARRIVALDATE in Find.
                    sql += (u_bDate == null || string.IsNullOrEmpty(u_bDate.InnerText)) ? "" : " AND A.ACCOUNTDATE  >=" + SqlHelper.SqlDate(u_bDate.InnerText.Trim(), SolvarixDB.Business);
                    sql += (u_eDate == null || string.IsNullOrEmpty(u_eDate.InnerText)) ? "" : " AND A.ACCOUNTDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(u_eDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    // BILLID is matched with SqlHelper.SqlLike on the trimmed text and goes into
                    // the SQL text, not into a bound parameter.
                    sql += (u_billid == null || string.IsNullOrEmpty(u_billid.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", u_billid.InnerText.Trim(), true, true);
                    sql += (u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText)) ? "" : " AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                    // Material filters apply inside the subquery, so a bill matches when any one
                    // of its open lines matches. The closing parenthesis is appended after them.
                    sql += " AND A.GUID IN (SELECT BILLGUID FROM WM_IOBILLDETAIL C WHERE C. RUBRICN1<C.N1 AND C.INVOICETYPE IN (" + (int)InvoiceKind.EvaluationCurrent + "," + (int)InvoiceKind.EvaluationBefore + ")";
                    // The code, name and spec filters sit inside the subquery on C. They therefore
                    // test individual detail lines, not the bill header.
                    sql += (u_mcode == null || string.IsNullOrEmpty(u_mcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", u_mcode.InnerText.Trim(), true, true);
                    sql += (u_mname == null || string.IsNullOrEmpty(u_mname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", u_mname.InnerText.Trim(), true, true);
                    sql += (u_specs == null || string.IsNullOrEmpty(u_specs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", u_specs.InnerText.Trim(), true, true);
                    // For MSID text A,,B this appends AND (1<>1 OR a like-test on A OR a like-test
                    // on B ). The seed 1<>1 is false, so only the OR terms decide, and the empty
                    // middle piece adds nothing. If every piece is empty, the group stays false
                    // and no bill matches.
                    if (msids.Length > 0)
                    {
                        sql += " AND (1<>1 ";
                        for (int i = 0; i < msids.Length; i++)
                        {
                            sql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msids[i], false, true);
                        }
                        sql += " ) ";
                    }
                    // This parenthesis closes the IN subquery opened above. The ORDER BY that
                    // follows belongs to the outer query.
                    sql += ") ORDER BY A.BILLID DESC";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    // SGUID is the only bound parameter here. All other filters were written into
                    // the SQL text.
                    if (u_supplier != null && !string.IsNullOrEmpty(u_supplier.InnerText)) { db.AddInParameter(cmd, "SGUID", DbType.String, u_supplier.InnerText.Trim()); }

                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, tran), "R");
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取可以作为退料单的明细物料数据。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetBillMaterialsForReturn(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    // BILLGUID is required. Without it the null node throws, and the caught
                    // message goes to ERROR.
                    string billGuid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();

                    // RN1 and RN0 are N1 and N0 minus RUBRICN1 and RUBRICN0, so N1 10 with
                    // RUBRICN1 4 gives RN1 6. TP1 and TP0 add ADDEDTAX to FP1 and FP0, so FP1 10
                    // at 0.13 gives 11.3, and TMONEY grosses up FM the same way. The OBMGUID,
                    // OBGUID, MONEY and TMONEY columns carry names that AddBillMaterial reads from
                    // each R row.
                    string sql = @"SELECT A.GUID AS OBMGUID,A.BILLGUID AS OBGUID,
                                    A.N1-A.RUBRICN1 AS RN1, A.N0-A.RUBRICN0 AS RN0,A.N1 AS CN1,A.N0 AS CN0,
                                    A.FP1*(1+A.ADDEDTAX) AS TP1, A.FP0*(1+A.ADDEDTAX) AS TP0,A.FP1 AS P1,A.FP0 AS P0,A.FM AS MONEY, 
                                    A.FM*(1+A.ADDEDTAX) AS TMONEY,
                                    A.WHID,A.WHPOSID,A.MATBATCH,A.DEPTGUID,A.DEPTNAME,A.CSID,A.PID,A.SHOWORDER,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,
                                    A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,A.MUNIT,A.UNITFLAG,
                                    B.MP,B.AP,B.PP,B.BATCHFLAG,B.ISCURRENTMAT,
                                    C.WHNAME AS WHPOSNAME
                                    FROM WM_IOBILLDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                    LEFT JOIN WM_WAREHOUSE C ON A.WHPOSID=C.WHID";
                    // Uses the same RUBRICN1<N1 and invoice-type line test as the subquery in
                    // GetBillForReturn, without its material filters, and orders the lines by
                    // SHOWORDER.
                    sql += " WHERE A.RUBRICN1<A.N1 AND A.INVOICETYPE IN (" + (int)InvoiceKind.EvaluationCurrent + "," + (int)InvoiceKind.EvaluationBefore + ") AND A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                    sql += " ORDER BY A.SHOWORDER";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, tran), "R");
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }


        #region 办理到货入库

        /// <summary>
        /// 获取提交成功且未完成入库的合格到货单。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetBillForStockIn(XmlDocument xmlDoc)
        {
            // Lists bills with STATE 2 and CLOSESTATE 0 that still have at least one open line
            // whose FN1 is below CN1.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    XmlNode u_bDate = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode u_eDate = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode u_supplier = xmlDoc.SelectSingleNode("//SGUID");
                    XmlNode u_billid = xmlDoc.SelectSingleNode("//BILLID");
                    XmlNode u_billflag = xmlDoc.SelectSingleNode("//BILLFLAG");
                    XmlNode u_mcode = xmlDoc.SelectSingleNode("//MCODE");
                    XmlNode u_mname = xmlDoc.SelectSingleNode("//MNAME");
                    XmlNode u_specs = xmlDoc.SelectSingleNode("//SPECS");
                    XmlNode u_msid = xmlDoc.SelectSingleNode("//MSID");

                    string[] msids = new string[0];
                    if (u_msid != null && !string.IsNullOrEmpty(u_msid.InnerText))
                    {
                        msids = u_msid.InnerText.Trim().Split(',');
                    }

                    string sql = @"SELECT A.GUID, A.BILLID,A.BILLFLAG, A.ARRIVALDATE, A.CREATORNAME,A.CREATEDATE,A.REMARK,
                                    B.SNAME 
                                    FROM WM_ARRIVALORDER A 
                                    LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID
                                    WHERE A.STATE=2  AND A.CLOSESTATE=0 ";

                    sql += (u_bDate == null || string.IsNullOrEmpty(u_bDate.InnerText)) ? "" : " AND A.ARRIVALDATE  >=" + SqlHelper.SqlDate(u_bDate.InnerText.Trim(), SolvarixDB.Business);
                    sql += (u_eDate == null || string.IsNullOrEmpty(u_eDate.InnerText)) ? "" : " AND A.ARRIVALDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(u_eDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    sql += (u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText)) ? "" : " AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                    sql += (u_billflag == null || string.IsNullOrEmpty(u_billflag.InnerText)) ? "" : " AND A.BILLFLAG =" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + " ";
                    sql += (u_billid == null || string.IsNullOrEmpty(u_billid.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", u_billid.InnerText.Trim(), true, true);

                    // As in GetBillForReturn, the material and MSID filters sit inside this
                    // subquery, so a bill is listed when any of its open, unfinished lines matches
                    // them. The ) appended further down closes the subquery.
                    sql += " AND A.GUID IN (SELECT  C.BILLGUID FROM WM_ARRIVALORDERDETAIL C WHERE C.FN1<C.CN1 AND C. CLOSESTATE=0 ";
                    sql += (u_mcode == null || string.IsNullOrEmpty(u_mcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", u_mcode.InnerText.Trim(), true, true);
                    sql += (u_mname == null || string.IsNullOrEmpty(u_mname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", u_mname.InnerText.Trim(), true, true);
                    sql += (u_specs == null || string.IsNullOrEmpty(u_specs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", u_specs.InnerText.Trim(), true, true);
                    // Same MSID grouping as in GetBillForReturn: a false 1<>1 seed, one OR term
                    // for each non-empty piece, and no match at all when every piece is empty.
                    if (msids.Length > 0)
                    {
                        sql += " AND (1<>1 ";
                        for (int i = 0; i < msids.Length; i++)
                        {
                            sql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msids[i], false, true);
                        }
                        sql += " ) ";
                    }
                    sql += ") ORDER BY A.BILLID DESC";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    if (u_supplier != null && !string.IsNullOrEmpty(u_supplier.InnerText)) { db.AddInParameter(cmd, "SGUID", DbType.String, u_supplier.InnerText.Trim()); }
                    if (u_billflag != null && !string.IsNullOrEmpty(u_billflag.InnerText)) { db.AddInParameter(cmd, "BILLFLAG", DbType.String, u_billflag.InnerText.Trim()); }
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, tran), "R");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取提交成功但未完成入库的订单明细。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetBillMaterialsForStockIn(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    // BILLGUID is required. A missing element throws, and the message is reported
                    // in ERROR.
                    string billGuid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();

                    // The aliases rename line columns for the stock-in side: OBDID is the arrival
                    // line GUID, OBID its bill GUID, and RUBRICOBDID the line's OBMGUID. N1 and N0
                    // are the quantities still to stock in, CN1-FN1 and CN0-FN0, so CN1 50 with
                    // FN1 30 offers 20.
                    string sql = @"SELECT A.GUID AS OBDID, A.OBMGUID AS RUBRICOBDID,A.BILLGUID AS OBID,A.SHOWORDER, A.UNITFLAG,A.MUNIT,A.CN1,A.CN0,A.FN1,A.FN0,A.CN1-A.FN1 AS N1,A.CN0-A.FN0 AS N0,A.P1,A.P0,A.TP1,A.TP0,A.TMONEY,A.MONEY,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX, 
                                    B.MP, B.AP,B.PP , B.BATCHFLAG
                                    FROM WM_ARRIVALORDERDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON B.GUID =A.MGUID";

                    // Returns only lines with CLOSESTATE 0 and FN1 below CN1. The header's STATE
                    // and CLOSESTATE are not tested here, unlike in GetMatsByBarCodeForStockIn.
                    sql += " WHERE  FN1< CN1 AND CLOSESTATE=0 AND A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                    sql += " ORDER BY A.SHOWORDER";



                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, tran), "R");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }

        public OperateResult GetMatsByBarCodeForStockIn(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    // BARCODE is required, and a missing node ends up as ERROR. SGUID and BILLFLAG
                    // are optional filters on the bill header C.
                    string u_barcode = xmlDoc.SelectSingleNode("//BARCODE").InnerText.Trim();
                    XmlNode u_supplier = xmlDoc.SelectSingleNode("//SGUID");
                    XmlNode u_billflag = xmlDoc.SelectSingleNode("//BILLFLAG");

                    // Returns the same line columns as GetBillMaterialsForStockIn plus header
                    // fields from C, but searches across all bills instead of one.
                    string sql = @"SELECT A.GUID AS OBDID, A.OBMGUID AS RUBRICOBDID,A.BILLGUID AS OBID,A.SHOWORDER, A.UNITFLAG,A.MUNIT,A.CN1,A.CN0,A.FN1,A.FN0,A.CN1-A.FN1 AS N1,A.CN0-A.FN0 AS N0,A.P1,A.P0,A.TP1,A.TP0,A.TMONEY,A.MONEY,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX, 
                                    B.MP, B.AP,B.PP , B.BATCHFLAG,
                                    C.ARRIVALDATE,C.BILLID,C.CREATEDATE,C.CREATORNAME
                                    FROM WM_ARRIVALORDERDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON B.GUID =A.MGUID
                                    INNER JOIN WM_ARRIVALORDER C ON C.GUID=A.BILLGUID ";

                    // Both the line and its bill must be open, and the bill must have STATE 2.
                    sql += " WHERE A.FN1< A.CN1 AND A.CLOSESTATE=0 AND C.STATE=2  AND C.CLOSESTATE=0 ";

                    // Each comma-separated barcode gets its own numbered placeholder. For BARCODE
                    // text X,Y the IN list holds two placeholders, BARCODE0 and BARCODE1, and the
                    // loop further down binds them by the same index. The pieces are not trimmed,
                    // so a space after a comma stays part of the barcode.
                    string[] barcodes = u_barcode.Split(',');
                    string barcodeParams = "";
                    for (int i = 0; i < barcodes.Length; i++)
                    {
                        barcodeParams += (i == 0 ? "" : ",") + SqlHelper.Parameter("BARCODE" + i, SolvarixDB.Business);
                    }
                    // Lines match by material. Any open line whose MGUID has one of the barcodes
                    // in WM_MATBARCODE is returned, so one barcode can bring back lines from
                    // several bills.
                    sql += " AND A.MGUID IN (SELECT D.MGUID FROM WM_MATBARCODE D WHERE D.BARCODE IN(" + barcodeParams + "))";


                    sql += (u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText)) ? "" : " AND C.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                    sql += (u_billflag == null || string.IsNullOrEmpty(u_billflag.InnerText)) ? "" : " AND C.BILLFLAG =" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + " ";

                    // Lines are grouped by bill, newest BILLID first, and kept in SHOWORDER within
                    // each bill.
                    sql += " ORDER BY C.BILLID DESC,A.SHOWORDER ASC";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    for (int i = 0; i < barcodes.Length; i++)
                    {
                        db.AddInParameter(cmd, "BARCODE" + i, DbType.String, barcodes[i]);
                    }
                    if (u_supplier != null && !string.IsNullOrEmpty(u_supplier.InnerText)) { db.AddInParameter(cmd, "SGUID", DbType.String, u_supplier.InnerText.Trim()); }
                    if (u_billflag != null && !string.IsNullOrEmpty(u_billflag.InnerText)) { db.AddInParameter(cmd, "BILLFLAG", DbType.String, u_billflag.InnerText.Trim()); }
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, tran), "R");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }

        #endregion


        #region 采购到货单增删改审

        #region Query
        /// <summary>
        /// 查找符合条件的采购到货单。
        /// </summary>
        public OperateResult Query(XmlDocument xmlDoc)
        {
            // Unlike Find, Query always excludes STATE 4 bills and matches the supplier and buyer
            // by text instead of by GUID.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode u_bDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode u_eDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode u_billid = xmlDoc.SelectSingleNode("//BILLID");
                // BUYER and SUPPLIER are free text. SUPPLIER is matched against the supplier's
                // MNEMONICCODE or SNAME. BUYER is matched against BUYERID or BUYERNAME of the
                // purchase order that a line references through OBGUID.
                XmlNode u_creator = xmlDoc.SelectSingleNode("//BUYER");
                XmlNode u_supplier = xmlDoc.SelectSingleNode("//SUPPLIER");
                XmlNode u_state = xmlDoc.SelectSingleNode("//STATE");
                XmlNode u_mcode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode u_mname = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode u_specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode u_msid = xmlDoc.SelectSingleNode("//MSID");

                string[] msids = new string[0];
                if (u_msid != null && !string.IsNullOrEmpty(u_msid.InnerText))
                {
                    msids = u_msid.InnerText.Trim().Split(',');
                }

                // STATE<>4 is fixed in the query, so an explicit STATE filter of 4 returns
                // nothing.
                string sql = @"SELECT A.GUID,A.BILLID,A.STATE,A.BILLFLAG,A.ARRIVALDATE,A.CREATORNAME,A.CREATEDATE,A.REMARK, 
                                B.SNAME
                                FROM WM_ARRIVALORDER A
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                WHERE A.STATE<>4 ";

                sql += (u_bDate == null || string.IsNullOrEmpty(u_bDate.InnerText)) ? "" : " AND A.ARRIVALDATE >=" + SqlHelper.SqlDate(u_bDate.InnerText.Trim(), SolvarixDB.Business);
                sql += (u_eDate == null || string.IsNullOrEmpty(u_eDate.InnerText)) ? "" : " AND A.ARRIVALDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(u_eDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                sql += (u_billid == null || string.IsNullOrEmpty(u_billid.InnerText)) ? "" : " AND " + SqlHelper.SqlLike(" A.BILLID", u_billid.InnerText.Trim(), true, true);
                sql += (u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("B.MNEMONICCODE", u_supplier.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("B.SNAME", u_supplier.InnerText.Trim(), true, true) + ")";
                sql += (u_state == null || string.IsNullOrEmpty(u_state.InnerText)) ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business) + " ";


                // This subquery is added even when no line filter is given, so a bill with no
                // detail lines is never returned. Lines without a purchase order survive the LEFT
                // JOIN with null D columns, so they cannot satisfy a BUYER filter.
                sql += " AND A.GUID IN (SELECT BILLGUID FROM WM_ARRIVALORDERDETAIL C LEFT JOIN WM_PURCHASEORDER D ON C.OBGUID=D.GUID WHERE 1=1 ";
                sql += (u_creator == null || string.IsNullOrEmpty(u_creator.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("D.BUYERID", u_creator.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("D.BUYERNAME", u_creator.InnerText.Trim(), true, true) + ")";
                sql += (u_mcode == null || string.IsNullOrEmpty(u_mcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", u_mcode.InnerText.Trim(), true, true);
                sql += (u_mname == null || string.IsNullOrEmpty(u_mname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", u_mname.InnerText.Trim(), true, true);
                sql += (u_specs == null || string.IsNullOrEmpty(u_specs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", u_specs.InnerText.Trim(), true, true);
                if (msids.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msids.Length; i++)
                    {
                        sql += msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msids[i], false, true);
                    }
                    sql += " ) ";
                }
                sql += ") ORDER BY A.BILLID DESC";
                DbCommand cmd = db.GetSqlStringCommand(sql);
                // STATE is the only bound parameter in Query, and it is sent as a string.
                if (u_state != null && !string.IsNullOrEmpty(u_state.InnerText)) { db.AddInParameter(cmd, "STATE", DbType.String, u_state.InnerText.Trim()); }

                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");

            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region Delete

        /// <summary>
        /// 根据guid删除采购到货单。
        /// </summary>
        /// <param name="xmlDoc"></param>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    string s_guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    //检验单据是否存在
                    string sql = "SELECT STATE FROM WM_ARRIVALORDER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                    // ExecuteScalar returns null when no row has this GUID, which becomes the
                    // record-no-longer-exists error. Any STATE other than 0, the value Add
                    // inserts, means Forwards or BlankOut has moved the bill, and deletion is
                    // refused.
                    object obj = db.ExecuteScalar(cmd, tran);
                    if (obj == null || obj.ToString() == "") { throw new Exception("您删除的记录已不存在。"); }
                    else if (obj.ToString() != "0") { throw new Exception("单据已提交，不能删除。"); }

                    // 删除采购到货单
                    sql = "DELETE WM_ARRIVALORDER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                    // The header is deleted before its lines, both inside the same transaction. A
                    // failure in DeleteBillMatereils therefore rolls the header delete back.
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                    db.ExecuteNonQuery(cmd, tran);

                    // 删除采购到货单明细
                    DeleteBillMatereils(s_guid, db, tran);

                    // BILLFLAG is read only after the commit, and only to choose the log wording.
                    // Flag 0 is logged with the return-bill text, and any other value with the
                    // arrival-bill text.
                    tran.Commit();
                    string flag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (flag == "0")
                    {
                        Log.Write("[WM_ARRIVALORDER]", "物资采购退货", Log.LogType.删除, "删除物资采购退货单[" + s_guid + "]");
                    }
                    else
                    {
                        Log.Write("[WM_ARRIVALORDER]", "物资采购到货", Log.LogType.删除, "删除物资采购到货单[" + s_guid + "]");
                    }
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 根据采购到货单的guid删除所有物料。
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every line of the bill in the caller's transaction. Update relies on this
            // before re-inserting, so after an Update the lines have new GUIDs and FN1 starts at 0
            // again.
            string sql = "DELETE WM_ARRIVALORDERDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }
        #endregion

        #region Save
        /// <summary>
        /// 保存采购到货单。
        /// </summary>
        /// <param name="xmlDoc"></param>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            // One connection and transaction cover the whole save. Add, Update and Audit all write
            // through it, and an ERROR they return is rethrown below so the transaction rolls
            // back.
            OperateResult result = new OperateResult();

            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction tran = conn.BeginTransaction();

                    // 检验保存的操作类型参数
                    XmlNode u_cmdType = xmlDoc.SelectSingleNode("//CMDTYPE");
                    // A missing or empty CMDTYPE throws before the inner try. The outer catch then
                    // reports it in ERROR.
                    if (u_cmdType == null || string.IsNullOrEmpty(u_cmdType.InnerText))
                    { throw new Exception("参数中未给定保存类型参数(CMDTYPE)。"); }

                    try
                    {
                        // 执行保存操作
                        if ("insert" == u_cmdType.InnerText.ToLower())
                        {
                            result = Add(xmlDoc, db, tran);
                        }
                        else if ("update" == u_cmdType.InnerText.ToLower())
                        {
                            result = Update(xmlDoc, db, tran);
                        }
                        else if ("audit" == u_cmdType.InnerText.ToLower())
                        {
                            result = Audit(xmlDoc, db, tran);
                        }

                        // Update and Audit catch their own exceptions into ERROR, so this check is
                        // what turns their failures into a rollback. Add throws directly and
                        // reaches the catch below without passing here.
                        if (!string.IsNullOrEmpty(result.ERROR))
                        { throw new Exception(result.ERROR); }

                        tran.Commit();
                        // Logging runs after the commit, using the bill number that Add, Update or
                        // Audit placed in result.CUSTOMERINFO. Insert is logged as an addition and
                        // any other CMDTYPE as a save, and BILLFLAG 0 selects the return-bill
                        // wording.
                        if ("insert" == u_cmdType.InnerText.ToLower())
                        {
                            string flag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();

                            if (flag == "0")
                            {
                                Log.Write("[WM_ARRIVALORDER]", "物资采购退货单", Log.LogType.增加, "添加物资采购退货单[" + result.CUSTOMERINFO + "]");
                            }
                            else
                            {
                                Log.Write("[WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.增加, "添加物资采购到货单[" + result.CUSTOMERINFO + "]");
                            }
                        }
                        else
                        {
                            string flag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                            if (flag == "0")
                            {
                                Log.Write("[WM_ARRIVALORDER]", "物资采购退货单", Log.LogType.保存, "保存物资采购退货单[" + result.CUSTOMERINFO + "]");
                            }
                            else
                            {
                                Log.Write("[WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.保存, "保存物资采购到货单[" + result.CUSTOMERINFO + "]");
                            }
                        }
                    }
                    catch
                    {
                        // The rethrown exception reaches the outer catch, which writes its message
                        // into result.ERROR for the caller.
                        tran.Rollback();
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

        #region Add
        /// <summary>
        /// 添加采购到货单。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();

            //获取单据编号
            string s_billId = "";
            // When AutoCode() returns 0, the bill number comes from the request's BILLID element.
            // Otherwise GenerateCode builds it inside the same transaction. Neither member is
            // declared in this class, so both come from the BillType base.
            if (AutoCode() == 0) { s_billId = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim(); }
            else { s_billId = GenerateCode(db, dbTrans); }

            // Checks that the bill number is unique. If any row already holds it, the method
            // throws the already-exists error and SaveBill rolls back.
            string sql = "SELECT BILLID FROM WM_ARRIVALORDER WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, s_billId);
            object obj = db.ExecuteScalar(cmd, dbTrans);
            if (obj == null || obj.ToString() == "")
            {
                //添加物资采购到货单

                //获取 主表参数
                string s_guid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                XmlNode u_supplier = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode u_billFlag = xmlDoc.SelectSingleNode("//MASTER/BILLFLAG");
                XmlNode u_returnReason = xmlDoc.SelectSingleNode("//MASTER/RETURNREASON");
                XmlNode u_date = xmlDoc.SelectSingleNode("//MASTER/ARRIVALDATE");
                XmlNode u_remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");

                // One timestamp is stored both as CREATEDATE and, as an OLE Automation date
                // double, in UPDATESTAMP. The string form goes back to the caller, which must send
                // it as MASTER/UPDATESTAMP on the next Update or Audit.
                DateTime dtNow = DateTime.Now;


                // The header GUID is taken from MASTER/GUID, not generated here. Lines store it as
                // BILLGUID, and Delete, Close and the other bill methods look bills up by it.
                result.GUID = s_guid;
                result.UPDATESTAMP = dtNow.ToOADate().ToString();
                result.CUSTOMERINFO = s_billId;

                // New bills start with STATE 0 and CLOSESTATE 0, written as literals. Delete
                // accepts only STATE 0, and Forwards later moves STATE on.
                sql = "INSERT INTO WM_ARRIVALORDER(GUID,BILLID,STATE,CLOSESTATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP,ARRIVALDATE," +
                       "SGUID,BILLFLAG,RETURNREASON,REMARK) VALUES(" +
                        SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ",0,0," +
                        SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("ARRIVALDATE", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("SGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("RETURNREASON", SolvarixDB.Business) + "," +

                    SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";

                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, s_guid);
                db.AddInParameter(cmd, "BILLID", DbType.String, s_billId);
                // The creator fields come from the current Login, not from the request.
                db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(cmd, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, dtNow);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                // An absent or empty optional node is bound as null, so the column gets NULL
                // rather than an empty string. ARRIVALDATE and BILLFLAG are passed as trimmed text
                // under the Date and Int16 types.
                db.AddInParameter(cmd, "ARRIVALDATE", DbType.Date,
                    u_date == null || string.IsNullOrEmpty(u_date.InnerText) ? null : u_date.InnerText.Trim());
                db.AddInParameter(cmd, "SGUID", DbType.String,
                    u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText) ? null : u_supplier.InnerText.Trim());
                db.AddInParameter(cmd, "BILLFLAG", DbType.Int16,
                    u_billFlag == null || string.IsNullOrEmpty(u_billFlag.InnerText) ? null : u_billFlag.InnerText.Trim());
                db.AddInParameter(cmd, "RETURNREASON", DbType.String,
                    u_returnReason == null || string.IsNullOrEmpty(u_returnReason.InnerText) ? null : u_returnReason.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String,
                    u_remark == null || string.IsNullOrEmpty(u_remark.InnerText) ? null : u_remark.InnerText.Trim());

                db.ExecuteNonQuery(cmd, dbTrans);

                
                //添加采购到货单物料清单
                double totalMoney = 0;
                // Each R element under MATS becomes one line, in document order, and its index
                // plus one becomes SHOWORDER, so the first line is 1. The header total adds the
                // unrounded line amounts and rounds once to two places: lines of 10.25 and 20.5
                // give 30.75.
                XmlNodeList itemList = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < itemList.Count; i++)
                {
                    double matMoney = 0;
                    AddBillMaterial(s_guid, s_billId, i + 1, itemList.Item(i), db, dbTrans,out matMoney);
                    totalMoney += matMoney;
                }
                
                // MONEY is set by a second UPDATE because the total is known only after all lines
                // are inserted. With no MATS rows it is 0.
                sql = "UPDATE WM_ARRIVALORDER SET  MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business)
                + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(totalMoney,2));
                db.ExecuteNonQuery(cmd, dbTrans);

            }
            else { throw new Exception("单据编号已存在。"); }

            return result;
        }
        #endregion

        #region Update
        /// <summary>
        /// 更新采购到货单。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();

            //更新物资采购到货单

            string s_guid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string s_billId = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            // UPDATESTAMP must parse as a double. A missing or non-numeric value throws here,
            // before the try, so it goes straight to SaveBill's rollback instead of into ERROR.
            // The value is then handed to CheckTimeStamp before any write.
            double updateStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());

            try
            {
                // 检验并发操作
                CheckTimeStamp(s_guid, updateStamp, db, dbTrans);

                XmlNode u_supplier = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode u_billFlag = xmlDoc.SelectSingleNode("//MASTER/BILLFLAG");
                XmlNode u_returnReason = xmlDoc.SelectSingleNode("//MASTER/RETURNREASON");
                XmlNode u_date = xmlDoc.SelectSingleNode("//MASTER/ARRIVALDATE");
                XmlNode u_remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                DateTime dtNow = DateTime.Now;
                result.GUID = s_guid;
                result.UPDATESTAMP = dtNow.ToOADate().ToString();
                result.CUSTOMERINFO = s_billId;

                // Overwrites the editable header fields and stamps a new UPDATESTAMP. STATE,
                // CLOSESTATE, BILLID and the creator fields stay as they were; the request's
                // BILLID is only echoed in CUSTOMERINFO and copied onto the re-inserted lines.
                string sql = "UPDATE WM_ARRIVALORDER SET SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business)
                    + ",BILLFLAG=" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business)
                    + ",RETURNREASON=" + SqlHelper.Parameter("RETURNREASON", SolvarixDB.Business)
                    + ",ARRIVALDATE=" + SqlHelper.Parameter("ARRIVALDATE", SolvarixDB.Business)
                    + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                    + ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                    + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, s_guid);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                db.AddInParameter(cmd, "ARRIVALDATE", DbType.Date,
                    u_date == null || string.IsNullOrEmpty(u_date.InnerText) ? null : u_date.InnerText.Trim());
                db.AddInParameter(cmd, "SGUID", DbType.String,
                    u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText) ? null : u_supplier.InnerText.Trim());
                db.AddInParameter(cmd, "BILLFLAG", DbType.Int16,
                    u_billFlag == null || string.IsNullOrEmpty(u_billFlag.InnerText) ? null : u_billFlag.InnerText.Trim());
                db.AddInParameter(cmd, "RETURNREASON", DbType.String,
                    u_returnReason == null || string.IsNullOrEmpty(u_returnReason.InnerText) ? null : u_returnReason.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String,
                     u_remark == null || string.IsNullOrEmpty(u_remark.InnerText) ? null : u_remark.InnerText.Trim());
                
                db.ExecuteNonQuery(cmd, dbTrans);

                //删除采购到货单物料
                DeleteBillMatereils(s_guid, db, dbTrans);
                //添加采购到货单物料

                double totalMoney = 0;
                // Lines are replaced, not merged. All existing lines were just deleted, and each
                // MATS row is inserted again through AddBillMaterial with a fresh GUID, FN1 0, and
                // a SHOWORDER taken from its position.
                XmlNodeList itemList = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < itemList.Count; i++)
                {
                    double matMoney = 0;
                    AddBillMaterial(s_guid, s_billId, i + 1, itemList.Item(i), db, dbTrans, out matMoney);
                    totalMoney += matMoney;
                }

                // The header total is recomputed exactly as in Add, from the freshly inserted
                // lines.
                sql = "UPDATE WM_ARRIVALORDER SET  MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business)
                + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(totalMoney,2));
                db.ExecuteNonQuery(cmd, dbTrans);
            }
            catch (Exception ex)
            {
                // Errors are returned in ERROR rather than thrown, and SaveBill rethrows them to
                // roll the transaction back.
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region Check
        public virtual OperateResult Audit(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();

            //更新物资采购到货单
            string s_guid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string s_billId = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double updateStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());

            try
            {
                // 检验并发操作
                CheckTimeStamp(s_guid, updateStamp, db, dbTrans);

                XmlNode u_agree = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                XmlNode u_supplier = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode u_billFlag = xmlDoc.SelectSingleNode("//MASTER/BILLFLAG");
                XmlNode u_returnReason = xmlDoc.SelectSingleNode("//MASTER/RETURNREASON");
                XmlNode u_date = xmlDoc.SelectSingleNode("//MASTER/ARRIVALDATE");
                XmlNode u_remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                DateTime dtNow = DateTime.Now;
                result.GUID = s_guid;
                result.UPDATESTAMP = dtNow.ToOADate().ToString();
                result.CUSTOMERINFO = s_billId;

                // This is the same header update as Update, plus AGREE. Forwards reads AGREE when
                // the route ends: only AGREE 1 leads to the purchase-order check and STATE 2.
                string sql = @"UPDATE WM_ARRIVALORDER SET AGREE=" + SqlHelper.Parameter("AGREE", SolvarixDB.Business)
                   + ",SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business)
                   + ",BILLFLAG=" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business)
                   + ",RETURNREASON=" + SqlHelper.Parameter("RETURNREASON", SolvarixDB.Business)
                   + ",ARRIVALDATE=" + SqlHelper.Parameter("ARRIVALDATE", SolvarixDB.Business)
                   + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                   + ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                   + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, s_guid);
                db.AddInParameter(cmd, "AGREE", DbType.String,
                    u_agree == null || string.IsNullOrEmpty(u_agree.InnerText) ? null : u_agree.InnerText.Trim());
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                db.AddInParameter(cmd, "ARRIVALDATE", DbType.Date,
                    u_date == null || string.IsNullOrEmpty(u_date.InnerText) ? null : u_date.InnerText.Trim());
                db.AddInParameter(cmd, "SGUID", DbType.String,
                    u_supplier == null || string.IsNullOrEmpty(u_supplier.InnerText) ? null : u_supplier.InnerText.Trim());
                db.AddInParameter(cmd, "BILLFLAG", DbType.Int16,
                    u_billFlag == null || string.IsNullOrEmpty(u_billFlag.InnerText) ? null : u_billFlag.InnerText.Trim());
                db.AddInParameter(cmd, "RETURNREASON", DbType.String,
                    u_returnReason == null || string.IsNullOrEmpty(u_returnReason.InnerText) ? null : u_returnReason.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String,
                     u_remark == null || string.IsNullOrEmpty(u_remark.InnerText) ? null : u_remark.InnerText.Trim());

                db.ExecuteNonQuery(cmd, dbTrans);


                //更新采购到货单明细
                
                double totalMoney = 0;
                // Audit keeps the existing lines and updates each one by its GUID through
                // UpdateBillMaterial. Only the lines listed in MATS are updated and counted, so
                // the new MONEY is the sum of those lines alone.
                XmlNodeList itemList = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < itemList.Count; i++)
                {
                    double matMoney = 0;
                    UpdateBillMaterial(itemList.Item(i), db, dbTrans, out matMoney);
                    totalMoney += matMoney;
                }

                sql = "UPDATE WM_ARRIVALORDER SET  MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business)
                + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(totalMoney,2));
                db.ExecuteNonQuery(cmd, dbTrans);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region AddBillMaterial
        /// <summary>
        /// 添加单个采购到货单物料。
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="showorder"></param>
        /// <param name="matNode"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans, out double matMoney)
        {
            // 采购到货单物料字段

            string guid = Guid.NewGuid().ToString("N").ToUpper();

            // OBGUID and OBMGUID link the line to its source bill and source line. CheckNumber
            // joins OBMGUID to WM_PURCHASEORDERDETAIL.GUID and Query joins OBGUID to
            // WM_PURCHASEORDER.GUID. The line GUID generated just above is new on every call.
            XmlNode u_oBGuid = matNode.SelectSingleNode("OBGUID");
            XmlNode u_oBMGuid = matNode.SelectSingleNode("OBMGUID");
            XmlNode u_remark = matNode.SelectSingleNode("REMARK");

            XmlNode u_mUnit = matNode.SelectSingleNode("MUNIT");
            XmlNode u_mGUID = matNode.SelectSingleNode("MGUID");
            XmlNode u_mCode = matNode.SelectSingleNode("MCODE");
            XmlNode u_mName = matNode.SelectSingleNode("MNAME");
            XmlNode u_specs = matNode.SelectSingleNode("SPECS");
            XmlNode u_material = matNode.SelectSingleNode("MATERIAL");
            XmlNode u_imageCode = matNode.SelectSingleNode("IMAGECODE");
            XmlNode u_equipGuid = matNode.SelectSingleNode("EQUIPGUID");
            XmlNode u_equipName = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode u_equipModel = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode u_equipCode = matNode.SelectSingleNode("EQUIPCODE");
            XmlNode u_mspecs = matNode.SelectSingleNode("MSID");
            XmlNode u_isCurrentMat = matNode.SelectSingleNode("ISCURRENTMAT");

            XmlNode u_mainUnit = matNode.SelectSingleNode("MAINUNIT");
            XmlNode u_assUnit = matNode.SelectSingleNode("ASSUNIT");
            XmlNode u_unitFlag = matNode.SelectSingleNode("UNITFLAG");
            XmlNode u_conv = matNode.SelectSingleNode("CONV");
            XmlNode u_rate = matNode.SelectSingleNode("ADDEDTAX");

            // The entered quantity is read from RN. It is stored as RN1 or RN0 depending on
            // UNITFLAG, and the stored prices are derived from MONEY and TMONEY.
            XmlNode u_n1 = matNode.SelectSingleNode("RN");
            XmlNode u_p1 = matNode.SelectSingleNode("P");

            XmlNode u_money = matNode.SelectSingleNode("MONEY");
            XmlNode u_tmoney = matNode.SelectSingleNode("TMONEY");


            double n1 = 0;
            Double? n0 = null;
            double tp1 = 0;
            Double? tp0 = null;
            double p = 0;
            Double? p0 = null;

            double money = 0, tmoney = 0;


            // CONV decides whether the second unit is filled. Without CONV, the UNITFLAG 1 branch
            // leaves n0, p0 and tp0 null, the other branch leaves n1, p and tp1 at 0, and FN0
            // stays NULL in both cases.
            bool isHaveN0 = u_conv != null && !string.IsNullOrEmpty(u_conv.InnerText.Trim());

            // UNITFLAG must be present, or this line throws. With flag 1 the entered number is n1:
            // RN 10, MONEY 100, TMONEY 113, CONV 5 and ADDEDTAX 0.13 give p 10, tp1 11.3, n0 50,
            // p0 2 and tp0 2.26.
            if ("1" == u_unitFlag.InnerText)//主辅单位录入
            {
                n1 = Convert.ToDouble(u_n1.InnerText);

                money = Convert.ToDouble(u_money.InnerText);
                tmoney = Convert.ToDouble(u_tmoney.InnerText);

                // Unit prices are amounts divided by the quantity in double arithmetic. A quantity
                // of 0 yields infinity or NaN rather than an exception.
                p = money / n1;
                tp1 = tmoney / n1;
                if (isHaveN0)
                {
                    n0 = n1 * Convert.ToDouble(u_conv.InnerText);
                    p0 = p / Convert.ToDouble(u_conv.InnerText);
                    tp0 = p0 * (1 + Convert.ToDouble(u_rate.InnerText));
                }
            }
            else //辅主单位录入
            {
                // Any other UNITFLAG treats the entered number as n0. RN 50, MONEY 100, TMONEY
                // 113, CONV 5 and ADDEDTAX 0.13 give p0 2, tp0 2.26, n1 10, p 10 and tp1 11.3,
                // mirroring the branch above.
                n0 = Convert.ToDouble(u_n1.InnerText);

                money = Convert.ToDouble(u_money.InnerText);
                tmoney = Convert.ToDouble(u_tmoney.InnerText);

                p0 = money / n0;
                tp0 = tmoney / n0;
                if (isHaveN0)
                {
                    n1 = n0.Value / Convert.ToDouble(u_conv.InnerText);
                    p = p0.Value * Convert.ToDouble(u_conv.InnerText);
                    tp1 = p * (1 + Convert.ToDouble(u_rate.InnerText));
                }
            }

            // FN0 starts at 0 only when the line has a CONV. Otherwise it is inserted as NULL, and
            // StockInConfirmCallBack treats a NULL FN0 as having no FN0 for its close-state test.
            double? fn0 = null;
            if (isHaveN0)
            {
                fn0 = 0;
            }

            //插入采购到货单物料
           
            string sql = @"INSERT INTO WM_ARRIVALORDERDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,OBGUID,OBMGUID,RN1,RN0,TP1,TP0,P1,P0,TMONEY,MONEY,FN1,FN0,
                        MUNIT,UNITFLAG,MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,REMARK,CLOSESTATE)VALUES(" +
                        SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("BILLID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("OBGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("OBMGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("RN1", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("RN0", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("TP1", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("TP0", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("P1", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("P0", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MONEY", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("FN1", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("FN0", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MCODE", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MNAME", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("SPECS", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("EUQIPGUID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("EUQIPCODE", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("EUQIPNAME", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("EUQIPMODEL", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MSID", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("CONV", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + "," +
                        SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",0)";

            // The insert sets RN1 and RN0 but not CN1 or CN0. Those are written later by
            // UpdateBillMaterial during Audit, and CheckNumber falls back to RN1 while CN1 is
            // NULL. FN1 starts at 0 and CLOSESTATE at 0.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);

            db.AddInParameter(cmd, "SHOWORDER", DbType.Int32, showOrder);
            db.AddInParameter(cmd, "OBGUID", DbType.String,
                u_oBGuid == null || string.IsNullOrEmpty(u_oBGuid.InnerText) ? null : u_oBGuid.InnerText.Trim());
            db.AddInParameter(cmd, "OBMGUID", DbType.String,
                u_oBMGuid == null || string.IsNullOrEmpty(u_oBMGuid.InnerText) ? null : u_oBMGuid.InnerText.Trim());
            db.AddInParameter(cmd, "RN1", DbType.Double, n1);
            db.AddInParameter(cmd, "RN0", DbType.Double, n0);
            db.AddInParameter(cmd, "TP1", DbType.Double, tp1);
            db.AddInParameter(cmd, "TP0", DbType.Double, tp0);
            db.AddInParameter(cmd, "P1", DbType.Double, p);
            db.AddInParameter(cmd, "P0", DbType.Double, p0);
            db.AddInParameter(cmd, "FN1", DbType.Double, 0);
            db.AddInParameter(cmd, "FN0", DbType.Double, fn0);
            // Amounts are stored rounded to two places, while quantities and unit prices are
            // stored as computed.
            db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(tmoney,2));
            db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(money,2));

            db.AddInParameter(cmd, "MUNIT", DbType.String,
                u_mUnit == null || string.IsNullOrEmpty(u_mUnit.InnerText) ? null : u_mUnit.InnerText.Trim());
            db.AddInParameter(cmd, "UNITFLAG", DbType.Int32,
                u_unitFlag == null || string.IsNullOrEmpty(u_unitFlag.InnerText) ? null : u_unitFlag.InnerText.Trim());
            db.AddInParameter(cmd, "MGUID", DbType.String,
                u_mGUID == null || string.IsNullOrEmpty(u_mGUID.InnerText) ? null : u_mGUID.InnerText.Trim());
            db.AddInParameter(cmd, "MCODE", DbType.String,
                u_mCode == null || string.IsNullOrEmpty(u_mCode.InnerText) ? null : u_mCode.InnerText.Trim());
            db.AddInParameter(cmd, "MNAME", DbType.String,
                u_mName == null || string.IsNullOrEmpty(u_mName.InnerText) ? null : u_mName.InnerText.Trim());
            db.AddInParameter(cmd, "SPECS", DbType.String,
                u_specs == null || string.IsNullOrEmpty(u_specs.InnerText) ? null : u_specs.InnerText.Trim());
            db.AddInParameter(cmd, "MATERIAL", DbType.String,
                u_material == null || string.IsNullOrEmpty(u_material.InnerText) ? null : u_material.InnerText.Trim());
            db.AddInParameter(cmd, "IMAGECODE", DbType.String,
                u_imageCode == null || string.IsNullOrEmpty(u_imageCode.InnerText) ? null : u_imageCode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPGUID", DbType.String,
                u_equipGuid == null || string.IsNullOrEmpty(u_equipGuid.InnerText) ? null : u_equipGuid.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPCODE", DbType.String,
                u_equipCode == null || string.IsNullOrEmpty(u_equipCode.InnerText) ? null : u_equipCode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPNAME", DbType.String,
                u_equipName == null || string.IsNullOrEmpty(u_equipName.InnerText) ? null : u_equipName.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPMODEL", DbType.String,
                u_equipModel == null || string.IsNullOrEmpty(u_equipModel.InnerText) ? null : u_equipModel.InnerText.Trim());
            db.AddInParameter(cmd, "MSID", DbType.String,
                u_mspecs == null || string.IsNullOrEmpty(u_mspecs.InnerText) ? null : u_mspecs.InnerText.Trim());
            db.AddInParameter(cmd, "ISCURRENTMAT", DbType.Int32,
                u_isCurrentMat == null || string.IsNullOrEmpty(u_isCurrentMat.InnerText) ? null : u_isCurrentMat.InnerText.Trim());

            db.AddInParameter(cmd, "MAINUNIT", DbType.String,
                u_mainUnit == null || string.IsNullOrEmpty(u_mainUnit.InnerText) ? null : u_mainUnit.InnerText.Trim());
            db.AddInParameter(cmd, "ASSUNIT", DbType.String,
                u_assUnit == null || string.IsNullOrEmpty(u_assUnit.InnerText) ? null : u_assUnit.InnerText.Trim());
            db.AddInParameter(cmd, "CONV", DbType.Double,
                u_conv == null || string.IsNullOrEmpty(u_conv.InnerText) ? null : u_conv.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String,
                u_remark == null || string.IsNullOrEmpty(u_remark.InnerText) ? null : u_remark.InnerText.Trim());
            db.AddInParameter(cmd, "ADDEDTAX", DbType.Double,
                u_rate == null || string.IsNullOrEmpty(u_rate.InnerText) ? null : u_rate.InnerText.Trim());

            db.ExecuteNonQuery(cmd, dbTrans);

            // The caller receives the unrounded MONEY and sums it into the header total.
            matMoney = money;
        }
        #endregion

        #region Update采购到货单物料
        /// <summary>
        /// Update单个采购到货单物料。
        /// </summary>
        /// <param name="matNode"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual void UpdateBillMaterial(XmlNode matNode, Database db, DbTransaction dbTrans, out double matMoney)
        {
            // The line is found by its GUID element, which must exist. The quantity is read from
            // CN and written to CN1 or CN0, the figures that CheckNumber, the stock-in queries and
            // the callbacks use.
            string guid = matNode.SelectSingleNode("GUID").InnerText.Trim();
            
            XmlNode u_oBGuid = matNode.SelectSingleNode("OBGUID");
            XmlNode u_oBMGuid = matNode.SelectSingleNode("OBMGUID");
            XmlNode u_remark = matNode.SelectSingleNode("REMARK");

            XmlNode u_mUnit = matNode.SelectSingleNode("MUNIT");
            XmlNode u_unitFlag = matNode.SelectSingleNode("UNITFLAG");
            XmlNode u_conv = matNode.SelectSingleNode("CONV");
            XmlNode u_rate = matNode.SelectSingleNode("ADDEDTAX");
            
            XmlNode u_n1 = matNode.SelectSingleNode("CN");
            XmlNode u_p1 = matNode.SelectSingleNode("P");

            XmlNode u_money = matNode.SelectSingleNode("MONEY");
            XmlNode u_tmoney = matNode.SelectSingleNode("TMONEY");

            
            double n1 = 0;
            Double? n0 = null;
            double tp1 = 0;
            Double? tp0 = null;
            double p = 0;
            Double? p0 = null;
            double money = 0, tmoney = 0;


            // Uses the same unit and price derivation as AddBillMaterial, with CN as the entered
            // quantity, so the same worked numbers apply.
            bool isHaveN0 = u_conv != null && !string.IsNullOrEmpty(u_conv.InnerText.Trim());

            if ("1" == u_unitFlag.InnerText)//主辅单位录入
            {
                n1 = Convert.ToDouble(u_n1.InnerText);

                money = Convert.ToDouble(u_money.InnerText);
                tmoney = Convert.ToDouble(u_tmoney.InnerText);

                p = money / n1;
                tp1 = tmoney / n1;
                if (isHaveN0)
                {
                    n0 = n1 * Convert.ToDouble(u_conv.InnerText);
                    p0 = p / Convert.ToDouble(u_conv.InnerText);
                    tp0 = p0 * (1 + Convert.ToDouble(u_rate.InnerText));
                }
            }
            else//辅主单位录入
            {
                n0 = Convert.ToDouble(u_n1.InnerText);

                money = Convert.ToDouble(u_money.InnerText);
                tmoney = Convert.ToDouble(u_tmoney.InnerText);

                p0 = money / n0.Value;
                tp0 = tmoney / n0;
                if (isHaveN0)
                {
                    n1 = n0.Value / Convert.ToDouble(u_conv.InnerText);
                    p = p0.Value * Convert.ToDouble(u_conv.InnerText);
                    tp1 = p * (1 + Convert.ToDouble(u_rate.InnerText));
                }
            }

            string sql = "";
            // Updates only quantities, prices, amounts, source links and REMARK. Material, unit
            // columns, UNITFLAG and CONV keep their inserted values, although the request's
            // UNITFLAG and CONV drive the calculation above.
            sql = "UPDATE WM_ARRIVALORDERDETAIL SET CN1=" + SqlHelper.Parameter("CN1", SolvarixDB.Business)
                + ",CN0=" + SqlHelper.Parameter("CN0", SolvarixDB.Business)
                + ",TP1=" + SqlHelper.Parameter("TP1", SolvarixDB.Business)
                + ",TP0=" + SqlHelper.Parameter("TP0", SolvarixDB.Business)
                + ",P1=" + SqlHelper.Parameter("P1", SolvarixDB.Business)
                + ",P0=" + SqlHelper.Parameter("P0", SolvarixDB.Business)
                + ",TMONEY=" + SqlHelper.Parameter("TMONEY", SolvarixDB.Business)
                + ",MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) 
                + ",OBGUID=" + SqlHelper.Parameter("OBGUID", SolvarixDB.Business)
                + ",OBMGUID=" + SqlHelper.Parameter("OBMGUID", SolvarixDB.Business)
                + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "CN1", DbType.Double, n1);
            db.AddInParameter(cmd, "CN0", DbType.Double, n0);
            db.AddInParameter(cmd, "TP1", DbType.Double, tp1);
            db.AddInParameter(cmd, "TP0", DbType.Double, tp0);
            db.AddInParameter(cmd, "P1", DbType.Double, p);
            db.AddInParameter(cmd, "P0", DbType.Double, p0);
            db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(tmoney,2));
            db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(money,2));
            db.AddInParameter(cmd, "OBGUID", DbType.String,
                u_oBGuid == null || string.IsNullOrEmpty(u_oBGuid.InnerText) ? null : u_oBGuid.InnerText.Trim());
            db.AddInParameter(cmd, "OBMGUID", DbType.String,
                u_oBMGuid == null || string.IsNullOrEmpty(u_oBMGuid.InnerText) ? null : u_oBMGuid.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String,
                u_remark == null || string.IsNullOrEmpty(u_remark.InnerText) ? null : u_remark.InnerText.Trim());
            db.ExecuteNonQuery(cmd, dbTrans);

            matMoney = money;
        }
        #endregion

        #endregion

        #region CheckNumber--采购订单对应物料的数量限制--
        /// <summary>
        /// 采购订单对应物料的数量限制(按物料的主单位计算)。
        /// </summary>
        /// <param name="billGuid"></param>
        public virtual void CheckNumber(string billGuid, bool callBack)
        {
            // With callBack true, the recursive call reads the bill once just to check it. The
            // outer call then reads it again, repeats every check, and writes back row by row.
            if (callBack)
            {
                // Checks every line before any quantity is written back.
                CheckNumber(billGuid, false);
            }
            // Queries here and in GetOrderID run on their own connections, outside any transaction
            // the caller holds.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // The INNER JOIN drops lines that match no purchase-order line, so those lines are not
            // checked at all. LEFTN1 is the order line's CN1 minus AN1.
            string sql = @"SELECT A.OBGUID,A.OBMGUID,A.MCODE,A.UNITFLAG,A.CONV,A.RN1,A.CN1,A.P1,A.RN0,A.CN0,
                            B.CN1-B.AN1 AS LEFTN1,B.CN0-B.AN0 AS LEFTN0,B.CLOSESTATE,B.P1 AS OP1
                            FROM WM_ARRIVALORDERDETAIL A
                            INNER JOIN WM_PURCHASEORDERDETAIL B ON A.OBMGUID =B.GUID 
                            WHERE A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            DataSet ds = db.ExecuteDataSet(cmd);

            // Keeps a running total per purchase-order line, so several arrival lines drawing on
            // one order line are checked together. With LEFTN1 10 and lines of 6 and 5, the first
            // passes at 6 and the second throws at 11.
            Dictionary<string, double> guidAndN1s = new Dictionary<string, double>();
            DataTable dt = ds.Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                //判断所关联订单物料是否已被关闭
                if (dt.Rows[i]["CLOSESTATE"].ToString() == "1")
                {
                    throw new Exception("采购订单[" + GetOrderID(dt.Rows[i]["OBGUID"].ToString())
                        + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]已关闭，不能办理到货。");
                }

                //判断数量。
                double curN1 = dt.Rows[i]["CN1"] == DBNull.Value ? BillFrameWork.Round(Convert.ToDouble(dt.Rows[i]["RN1"]), 6) : BillFrameWork.Round(Convert.ToDouble(dt.Rows[i]["CN1"]), 6);
                // curN1 (CN1 when set, else RN1) and LEFTN1 are both rounded to six places before
                // they are compared.
                double leftN1 = BillFrameWork.Round(Convert.ToDouble(dt.Rows[i]["LEFTN1"]), 6);


                string key = dt.Rows[i]["OBMGUID"].ToString();
                if (!guidAndN1s.ContainsKey(key))
                {
                    guidAndN1s.Add(key, curN1);
                }
                else
                {
                    guidAndN1s[key] = guidAndN1s[key] + curN1;
                }

                if (guidAndN1s[key] > leftN1)
                {
                    throw new Exception("采购订单[" + GetOrderID(dt.Rows[i]["OBGUID"].ToString())
                        + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]到货数量不能超出订单范围。");
                }

                //判断价格。
                double cE = SysConfig.Parameters.APExceedPricePercent / 100;
                // The arrival price P1 may exceed the order price OP1 by at most
                // APExceedPricePercent percent. A cE of 0.05 with OP1 20 allows P1 up to 21, and
                // 21.5 throws. P0 is not compared.
                if (Convert.ToDouble(dt.Rows[i]["P1"]) > Convert.ToDouble(dt.Rows[i]["OP1"]) * (1 + cE))
                {
                    throw new Exception("采购订单[" + GetOrderID(dt.Rows[i]["OBGUID"].ToString())
                        + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]到货价已超出订单价格或系统设置的范围。");
                }

                // callBack is true only when the workflow ends with approval (in Forwards). It
                // writes the arrived quantity back to the purchase-order line and recomputes the
                // order's close state. This runs row by row without a shared transaction, after
                // every row has passed the checks.
                if (callBack)
                {
                    // CN0 is derived from curN1 and the line's CONV rather than read from the
                    // line. curN1 10 with CONV 5 gives 50, and without CONV it stays null.
                    double? CN0 = null;
                    Double? conv = null;
                    if (dt.Rows[i]["CONV"] != DBNull.Value) { conv = Convert.ToDouble(dt.Rows[i]["CONV"]); }

                    if (conv.HasValue) { CN0 = curN1 * conv.Value; }

                    //更新源单据数量
                    PurchaseOrder porder = new PurchaseOrder();
                    // ArriveCallBack and UpdateCloseState belong to PurchaseOrder, and each row
                    // uses a new PurchaseOrder. A failure part-way through leaves the earlier
                    // rows' write-backs in place.
                    porder.ArriveCallBack(dt.Rows[i]["OBMGUID"].ToString(), curN1, CN0);
                    porder.UpdateCloseState(dt.Rows[i]["OBGUID"].ToString());
                }
            }
        }

        private string GetOrderID(string aGuid)
        {
            // Used only to build error messages. It returns the purchase order's BILLID, or a
            // fixed not-found text when the GUID matches nothing, so the message can still be
            // built.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string sql = @"SELECT BILLID FROM WM_PURCHASEORDER
                            WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, aGuid);
            object result = db.ExecuteScalar(cmd);
            if (result != null && result.ToString() != "")
            {
                return result.ToString();
            }
            else
            {
                return "没找到。";
            }
        }

        #endregion


        #region 关闭和反关闭

        /// <summary>
        /// 关闭采购到货单。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public virtual OperateResult Close(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    // Sets CLOSESTATE 1 on the header and on every line of the bill in one
                    // transaction, whatever each line's stock-in progress. Disclose reverses this
                    // for unfinished lines.
                    string s_guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    //更新采购到货单
                    string sql = "UPDATE WM_ARRIVALORDER SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                    db.ExecuteNonQuery(cmd, tran);

                    //更新采购到货单对应的物料：将下面所有物料状态设置为关闭。
                    sql = "UPDATE WM_ARRIVALORDERDETAIL SET CLOSESTATE=1 WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                    db.ExecuteNonQuery(cmd, tran);
                    result.GUID = s_guid;

                    tran.Commit();
                    // BILLFLAG is read after the commit, only to choose between the return and
                    // arrival log wording.
                    string flag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (flag == "0")
                    {
                        Log.Write("WM_ARRIVALORDER]", "物资采购退货单", Log.LogType.保存, "关闭物资采购退货单[" + s_guid + "]");
                    }
                    else
                    {
                        Log.Write("WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.保存, "关闭物资采购到货单[" + s_guid + "]");
                    }
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }


        /// <summary>
        /// 取消采购到货单的关闭状态。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public virtual OperateResult Disclose(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    string s_guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    //检查有没有已经关闭并且未入库完成的物料
                    string sql = "SELECT * FROM WM_ARRIVALORDERDETAIL WHERE CLOSESTATE=1 AND FN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                    // ExecuteScalar returns null when no line is both closed and still short of
                    // CN1. In that case only ERROR is set, and nothing is updated or committed.
                    if (db.ExecuteScalar(cmd, tran) == null)
                    {
                        result.ERROR = "该单据不能被反关闭。";
                    }
                    else
                    {
                        //1.更新采购到货单
                        sql = "UPDATE WM_ARRIVALORDER SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        // The header is reopened, but only lines whose FN1 is below CN1 are
                        // reopened. Fully stocked-in lines stay closed.
                        cmd = db.GetSqlStringCommand(sql);
                        db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                        db.ExecuteNonQuery(cmd, tran);

                        //2.更新采购到货单对应的物料：将下面所有关闭能被打开的物料的状态打开。
                        //采购到货单下面的物料是否有可以被打开的，能被打开的只能是未入库完成的。
                        sql = "UPDATE WM_ARRIVALORDERDETAIL SET CLOSESTATE=0 WHERE FN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(sql);
                        db.AddInParameter(cmd, "GUID", DbType.String, s_guid);
                        db.ExecuteNonQuery(cmd, tran);
                        result.GUID = s_guid;

                        tran.Commit();
                        string flag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                        if (flag == "0")
                        {
                            Log.Write("WM_ARRIVALORDER]", "物资采购退货单", Log.LogType.保存, "反关闭物资采购退货单[" + s_guid + "]");
                        }
                        else
                        {
                            Log.Write("WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.保存, "反关闭物资采购到货单[" + s_guid + "]");
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }


        /// <summary>
        /// 关闭采购到货单的物料。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public virtual OperateResult CloseMaterials(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    // GUIDLIST is a comma-separated list of line GUIDs. Each piece is passed on as
                    // is, without trimming.
                    string guidList = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                    string[] guids = guidList.Split(',');
                    string billGuid = "";
                    // billGuid ends as the bill of the last GUID processed, and UpdateCloseState
                    // runs once, for that bill only. The header is closed only when none of its
                    // lines remains open.
                    for (int i = 0; i < guids.Length; i++)
                    {
                        billGuid = CloseMaterial(guids[i], db, tran);
                    }
                    //检查单据是否该关闭了
                    UpdateCloseState(billGuid, db, tran);

                    tran.Commit();
                    string flag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (flag == "0")
                    {
                        Log.Write("WM_ARRIVALORDER]", "物资采购退货单", Log.LogType.保存, "关闭物资采购退货单明细[" + guidList + "]");
                    }
                    else
                    {
                        Log.Write("WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.保存, "关闭物资采购到货单明细[" + guidList + "]");
                    }
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 关闭单个物料。
        /// </summary>
        /// <param name="guid">物料编号</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public virtual string CloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            //更新物料状态：关闭
            string sql = "UPDATE WM_ARRIVALORDERDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            // Closes one line and returns its bill GUID. If the GUID matches no line,
            // ExecuteScalar returns null and ToString throws, which rolls back the whole batch in
            // CloseMaterials.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);

            //取得单据编号
            sql = "SELECT BILLGUID FROM WM_ARRIVALORDERDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);

            return db.ExecuteScalar(cmd, dbTrans).ToString();
        }

        /// <summary>
        /// 反关闭采购到货单的所有物料。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public virtual OperateResult DiscloseMaterials(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    string guidList = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                    string[] guids = guidList.Split(',');
                    string billGuid = "";
                    // Each DiscloseMaterial call throws on the first line that cannot be reopened,
                    // so the list is reopened as a whole or not at all within the transaction.
                    for (int i = 0; i < guids.Length; i++)
                    {
                        billGuid = DiscloseMaterial(guids[i], db, tran);
                    }
                    //检查单据是否该打开了
                    UpdateCloseState(billGuid, db, tran);

                    tran.Commit();
                    string flag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (flag == "0")
                    {
                        Log.Write("WM_ARRIVALORDER]", "物资采购退货货单", Log.LogType.保存, "反关闭物资采购退货单明细[" + guidList + "]");
                    }
                    else
                    {
                        Log.Write("WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.保存, "反关闭物资采购到货单明细[" + guidList + "]");
                    }
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return result;
        }


        /// <summary>
        /// 反关闭单个物料（将物料状态设置为打开）。
        /// </summary>
        /// <param name="guid">物料编号</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public virtual string DiscloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            //找出是否有未关闭或已入库完成的物料。

            string sql = "SELECT * FROM WM_ARRIVALORDERDETAIL WHERE (CLOSESTATE=0 OR FN1>= CN1) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            // A line can be reopened only when it is closed and its FN1 is still below CN1. A row
            // that is open, or fully stocked in, makes the method throw with its SHOWORDER in the
            // message.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);

            if (ds.Tables[0].Rows.Count > 0)
            {
                string lineNo = ds.Tables[0].Rows[0]["SHOWORDER"].ToString();
                throw new Exception("第" + lineNo + "行物料不能反关闭" + "\r\n只有状态为关闭，并且已入库数量小于审核数量的时候才能反关闭。");
            }

            //更新物料状态：打开
            sql = "UPDATE WM_ARRIVALORDERDETAIL SET CLOSESTATE=0 WHERE FN1< CN1 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);

            //取得单据编号
            sql = "SELECT BILLGUID FROM WM_ARRIVALORDERDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);

            return db.ExecuteScalar(cmd, dbTrans).ToString();
        }


        /// <summary>
        /// 更新单据的状态（是否关闭）。
        /// </summary>
        /// <param name="guid">订单的guid。</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public virtual string UpdateCloseState(string guid, Database db, DbTransaction dbTrans)
        {
            //检查单据下面是否还有打开的物料。
            string sql = "SELECT GUID FROM WM_ARRIVALORDERDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            // Derives the header CLOSESTATE from its lines: 1 when no line has CLOSESTATE 0,
            // otherwise 0. A bill with no lines is therefore marked closed. The return value is
            // the count of header rows the UPDATE changed, as a string.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);

            object obj = db.ExecuteScalar(cmd, dbTrans);
            if (obj == null || obj.ToString() == "")
            {
                //修改单据状态为关闭
                sql = "UPDATE WM_ARRIVALORDER SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                //修改单据状态为打开
                sql = "UPDATE WM_ARRIVALORDER SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            return db.ExecuteNonQuery(cmd, dbTrans).ToString();
        }

        #endregion

        #region 办理到货入库回调函数

        /// <summary>
        /// Runs for each stock-in line on confirmation, inside the caller's transaction. It adds
        /// the incoming N1 and N0 to the arrival line's FN1 and FN0, enforces the tolerance, and
        /// refreshes the line and bill close states.
        /// </summary>
        public virtual void StockInConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //检验审核的入库通知单明细包括部分入库的数量。
            string sql = "SELECT CN1,CN0,FN1,FN0,CLOSESTATE FROM WM_ARRIVALORDERDETAIL WHERE GUID="
                + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.OBDID);
            DataTable dt = db.ExecuteDataSet(cmd, dbTran).Tables[0];

            //获得物料的容差比例。
            double con = SysConfig.Parameters.EDNumberPercent / 100;
            // The tolerance lets total stock-in exceed CN1 by EDNumberPercent percent. With CN1
            // 100, FN1 60 and a con of 0.1, an incoming 45 gives 1.05 and passes, while 55 gives
            // 1.15 and throws.
            if (dt.Rows.Count > 0)
            {
                double n1 = Convert.ToDouble(dt.Rows[0]["CN1"]);
                double? n0 = null;
                if (dt.Rows[0]["CN0"] != System.DBNull.Value) { n0 = Convert.ToDouble(dt.Rows[0]["CN0"]); }

                double fn1 = Convert.ToDouble(dt.Rows[0]["FN1"]);
                double? fn0 = null;
                if (dt.Rows[0]["FN0"] != System.DBNull.Value) { fn0 = Convert.ToDouble(dt.Rows[0]["FN0"]); }

                // A closed arrival line rejects any further stock-in, even when quantity remains
                // on it.
                if (Convert.ToInt32(dt.Rows[0]["CLOSESTATE"]) == 1)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料对应的源单据已关闭。");
                }

                if ((mat.N1.Value + fn1) / n1 > (1 + con))
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料入库数量不能超出系统允许范围。");
                }

                int closeState = 0;

                // Unless CloseArrivalOrderAlways is 1, a line stays open only while FN1 plus N1 is
                // below CN1 and, when FN0 exists, FN0 plus N0 is also below CN0. With CN1 100, FN1
                // 60 and N1 30 it stays open at 90; with N1 45 it closes at 105. With the setting
                // at 1, any confirmed stock-in closes the line, partial or not.
                if (SysConfig.Parameters.CloseArrivalOrderAlways != 1)
                {
                    if (mat.N1.Value + fn1 < n1 && !(fn0.HasValue && (mat.N0.Value + fn0) >= n0))
                    {
                        closeState = 0;
                    }
                    else
                    {
                        closeState = 1;
                    }
                }
                else
                {
                    closeState = 1;
                }

                //更新采购到货单明细
                sql = "UPDATE WM_ARRIVALORDERDETAIL SET FN1="
                    + SqlHelper.Parameter("p1", SolvarixDB.Business);
                // FN0 is written only when the incoming material carries an auxiliary quantity;
                // a row whose FN0 is still NULL counts it as 0.
                if (mat.N0.HasValue) { sql = sql + ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business); }
                sql = sql + ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);

                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "p1", DbType.Double, mat.N1.Value + fn1);
                if (mat.N0.HasValue) { db.AddInParameter(cmd, "p2", DbType.Double, mat.N0.Value + (fn0 ?? 0)); }
                db.AddInParameter(cmd, "p3", DbType.Double, closeState);
                db.AddInParameter(cmd, "p4", DbType.String, mat.OBDID);

                db.ExecuteNonQuery(cmd, dbTran);

                //更新采购到货单
                UpdateCloseState(mat.OBID, db, dbTran);
            }
            else
            {
                throw new Exception("第" + mat.ShowOrder + "行物料对应的到货明细已不存在。");
            }
        }


        /// <summary>
        /// Reverses StockInConfirmCallBack by handing the stock-in line's OBID, OBDID, N1, N0 and
        /// ShowOrder to DecreaseInStockNumber. N1 must have a value, or .Value throws.
        /// </summary>
        public virtual void StockInUndoConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            string billGuid = mat.OBID;
            string billDetailGuid = mat.OBDID;
            double n1 = mat.N1.Value;
            Double? n0 = mat.N0;
            int lineNo = mat.ShowOrder;
            DecreaseInStockNumber(billGuid, billDetailGuid, n1, n0, lineNo, db, dbTran);
        }

        /// <summary>
        /// 到货入库后，减少到货订单的入库数量。
        /// </summary>
        /// <param name="billGuid">采购到货单的guid。</param>
        /// <param name="billDetailGuid">采购到货订单物料明细的guid。</param>
        /// <param name="n1">实际入库数量。</param>
        /// <param name="db"></param>
        /// <param name="dbTran"></param>
        public void DecreaseInStockNumber(string billGuid, string billDetailGuid, double n1, Double? n0, int lineNo, Database db, DbTransaction dbTran)
        {
            //检验到货订单物料明细的入库数量。

            string sql = "SELECT CN1,FN1,FN0,CLOSESTATE FROM WM_ARRIVALORDERDETAIL WHERE GUID="
                + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, billDetailGuid);
            DataTable dt = db.ExecuteDataSet(cmd, dbTran).Tables[0];
            if (dt.Rows.Count > 0)
            {
                double CN1 = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["CN1"]), 6);
                double FN1 = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["FN1"]), 6);
                double? FN0 = null;

                // n1 may not exceed what has already been stocked in. With FN1 60, n1 70 throws,
                // while n1 20 leaves FN1 at 40.
                if (n1 > FN1)
                {
                    throw new Exception("第" + lineNo + "行物料数量不能超出对应蓝字到货单的已入库数量。");
                }

                int closeState = Convert.ToInt32(dt.Rows[0]["CLOSESTATE"]);

                // A line whose FN1 drops below CN1 is reopened whatever its stored state. With CN1
                // 100 and FN1 40 after the decrease, CLOSESTATE becomes 0. A line still at or
                // above CN1 keeps its stored CLOSESTATE.
                if (FN1 - n1 < CN1)
                {
                    closeState = 0;
                }

                //更新采购到货单明细
                sql = "UPDATE WM_ARRIVALORDERDETAIL SET FN1="
                    + SqlHelper.Parameter("p1", SolvarixDB.Business);
                // The stored FN0 is read, and n0 subtracted from it, only when n0 is supplied.
                // Otherwise FN0 is left unchanged.
                if (n0.HasValue) { FN0 = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["FN0"]), 6); sql = sql + ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business); }
                sql = sql + ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);

                cmd = db.GetSqlStringCommand(sql);

                db.AddInParameter(cmd, "p1", DbType.Double, FN1 - n1);
                if (n0.HasValue) { db.AddInParameter(cmd, "p2", DbType.Double, FN0.Value - n0.Value); }
                db.AddInParameter(cmd, "p3", DbType.Double, closeState);

                db.AddInParameter(cmd, "p4", DbType.String, billDetailGuid);
                db.ExecuteNonQuery(cmd, dbTran);

                // The header close state is then recomputed from all its lines in the same
                // transaction, so reopening one line reopens the bill.
                UpdateCloseState(billGuid, db, dbTran);
            }
            else
            {
                throw new Exception("第" + lineNo + "行物料对应的蓝字到货明细已不存在。");
            }
        }


        /// <summary>
        /// 到货入库后，增加到货订单的入库数量。
        /// </summary>
        /// <param name="billGuid">采购到货单的guid。</param>
        /// <param name="billDetailGuid">采购到货订单物料明细的guid。</param>
        /// <param name="n1">实际入库数量。</param>
        /// <param name="db"></param>
        /// <param name="dbTran"></param>
        public void IncreaseInStockNumber(string billGuid, string billDetailGuid, double n1, Double? n0, int lineNo, Database db, DbTransaction dbTran)
        {
            //检验到货订单物料明细的入库数量。

            string sql = "SELECT CN1,FN1,FN0,CLOSESTATE FROM WM_ARRIVALORDERDETAIL WHERE GUID="
                + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, billDetailGuid);
            DataTable dt = db.ExecuteDataSet(cmd, dbTran).Tables[0];

            //获得物料的容差比例。
            double con = SysConfig.Parameters.EDNumberPercent / 100;
            if (dt.Rows.Count > 0)
            {
                double CN1 = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["CN1"]), 6);
                double FN1 = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["FN1"]), 6);
                double? FN0 = null;

                // Applies the same tolerance test as StockInConfirmCallBack but does not look at
                // the stored CLOSESTATE. The new state depends only on FN1: with CN1 100 and FN1
                // 60, n1 40 closes the line and n1 30 leaves it open.
                if ((n1 + FN1) / CN1 > (1 + con))
                {
                    throw new Exception("第" + lineNo + "行物料入库数量不能超出系统允许范围。");
                }
                int closeState = 0;
                if (n1 + FN1 >= CN1) { closeState = 1; }


                //更新采购到货单明细
                sql = "UPDATE WM_ARRIVALORDERDETAIL SET FN1="
                    + SqlHelper.Parameter("p1", SolvarixDB.Business);
                // n0 is added to the stored FN0 only when it is supplied. Otherwise FN0 is not
                // touched.
                if (n0.HasValue) { FN0 = Convert.ToDouble(dt.Rows[0]["FN0"]); sql = sql + ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business); }
                sql = sql + ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);

                cmd = db.GetSqlStringCommand(sql);

                db.AddInParameter(cmd, "p1", DbType.Double, n1 + FN1);
                if (n0.HasValue) { db.AddInParameter(cmd, "p2", DbType.Double, n0.Value + FN0.Value); }
                db.AddInParameter(cmd, "p3", DbType.Double, closeState);

                db.AddInParameter(cmd, "p4", DbType.String, billDetailGuid);
                db.ExecuteNonQuery(cmd, dbTran);

                UpdateCloseState(billGuid, db, dbTran);
            }
            else
            {
                throw new Exception("第" + lineNo + "行物料对应的蓝字到货明细已不存在。");
            }
        }

        #endregion

        #region 工作流相关
        /// <summary>
        /// 作废
        /// </summary>
        /// <param name="args"></param>
        public void BlankOut(RouteArgs args)
        {
            // Sets STATE 4 on its own connection, outside any transaction. Query always leaves
            // such bills out, and Find does so unless a STATE is given.
            string guid = args.DataGuid.ToString();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = "UPDATE WM_ARRIVALORDER SET STATE=4 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Callers through IBizForm pass the bill as an XML string. It is parsed and sent through
        /// SaveBill, so its CMDTYPE chooses insert, update or audit. Malformed XML throws from
        /// LoadXml here, outside SaveBill's catch.
        /// </summary>
        OperateResult IBizForm.Save(string xmlBizData)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(xmlBizData);

            return SaveBill(xml);
        }

        OperateResult IBizForm.Save(XmlDocument bizData)
        {
            return null;
        }

        /// <summary>
        /// Moving back along the route changes nothing on the bill and reports success.
        /// </summary>
        bool IRouteHandle.Backwards(RouteArgs args)
        {
            return true;
        }

        bool IRouteHandle.Forwards(RouteArgs args)
        {
            // CustomString carries the target BillSysState name and CustomStringName its display
            // text. Both are stored as WFSTATEID and WFSTATENAME at the end of this method.
            string guid = args.DataGuid.ToString();
            string customstring = args.CustomString;
            string customstringname = args.CustomStringName;
            string opinion = args.Opinion;
            string userguid = args.UserGuid;
            // The acting user's PERSONNAME is looked up from the route's user GUID and written
            // into LASTAPPROVER or an APPROVERn column.
            string personName = UserInfo.GetUserInfo(userguid)["PERSONNAME"];

            string sql = "";
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

                // The bill is read fresh through GetBillInfo, so AGREE and BILLFLAG are the values
                // stored by the last Audit.
                DataSet ds = GetBillInfo(guid);
                DataTable dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    //更改业务状态
                    string[] names = Enum.GetNames(typeof(BillSysState));
                    // A CustomString that is not a BillSysState name goes to the else branch
                    // below, which re-checks the bill and sets STATE 1.
                    if (names.Contains(customstring))
                    {
                        BillSysState state = (BillSysState)Enum.Parse(typeof(BillSysState), customstring);
                        //结束提交状态
                        if (state == BillSysState.End)
                        {
                            //重新检验采购数据
                            if (dt.Rows[0]["AGREE"].ToString() == "1")
                            {
                                // With AGREE 1, quantities and prices are checked and written back
                                // to the purchase order before STATE 2 is stored, and a
                                // CheckNumber failure stops before any state is written. Any other
                                // AGREE value stores STATE 3 without a check.
                                CheckNumber(guid, true);
                                sql = "UPDATE WM_ARRIVALORDER SET STATE=2,LASTAPPROVER=" + SqlHelper.Parameter("LASTAPPROVER", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            }
                            else
                            {
                                sql = "UPDATE WM_ARRIVALORDER SET STATE=3,LASTAPPROVER=" + SqlHelper.Parameter("LASTAPPROVER", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            }
                            DbCommand cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, guid);
                            db.AddInParameter(cmd, "LASTAPPROVER", DbType.String, personName);
                            db.ExecuteNonQuery(cmd);
                        }
                        else if (state == BillSysState.Invalid)
                        {
                            // Invalid voids the bill through BlankOut. Reject falls through all
                            // three branches, so STATE is left as it was.
                            BlankOut(args);
                        }
                        else if (state != BillSysState.Reject)
                        {
                            // Approve1 to Approve5 record the approver in the matching APPROVERn
                            // column. Any other state except End, Invalid and Reject just sets
                            // STATE 1 with no approver column.
                            string name = string.Empty;
                            if (state == BillSysState.Approve1) { name = "APPROVER1"; }
                            else if (state == BillSysState.Approve2) { name = "APPROVER2"; }
                            else if (state == BillSysState.Approve3) { name = "APPROVER3"; }
                            else if (state == BillSysState.Approve4) { name = "APPROVER4"; }
                            else if (state == BillSysState.Approve5) { name = "APPROVER5"; }

                            //重新检验采购数据
                            CheckNumber(guid, false);

                            // Each intermediate step first re-runs CheckNumber without write-back,
                            // so a bill that no longer fits its purchase order stops before STATE
                            // 1 is stored.
                            sql = "UPDATE WM_ARRIVALORDER SET STATE=1";
                            if (!string.IsNullOrEmpty(name)) { sql += "," + name + "=" + SqlHelper.Parameter("APPROVER", SolvarixDB.Business); }
                            sql += " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            DbCommand cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, guid);
                            if (!string.IsNullOrEmpty(name)) { db.AddInParameter(cmd, "APPROVER", DbType.String, personName); }
                            db.ExecuteNonQuery(cmd);
                        }
                    }
                    else
                    {
                        //重新检验采购数据
                        CheckNumber(guid, false);

                        sql = "UPDATE WM_ARRIVALORDER SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        DbCommand cmd = db.GetSqlStringCommand(sql);
                        db.AddInParameter(cmd, "GUID", DbType.String, guid);
                        db.ExecuteNonQuery(cmd);
                    }

                    //记录状态历史
                    sql = "UPDATE WM_ARRIVALORDER SET WFSTATEID=" + SqlHelper.Parameter("WFSTATEID", SolvarixDB.Business)
                        + ",WFSTATENAME=" + SqlHelper.Parameter("WFSTATENAME", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    // The route state id and name are recorded for every bill that exists,
                    // including Reject and Invalid moves. This update and the state update above
                    // are separate statements with no transaction around them.
                    DbCommand cmd2 = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd2, "GUID", DbType.String, guid);
                    db.AddInParameter(cmd2, "WFSTATEID", DbType.String, customstring);
                    db.AddInParameter(cmd2, "WFSTATENAME", DbType.String, customstringname);
                    db.ExecuteNonQuery(cmd2);
                    string flag = dt.Rows[0]["BILLFLAG"].ToString().Trim();
                    if (flag == "0")
                    {
                        Log.Write("[WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.保存, "提交物资采购退货单[" + dt.Rows[0]["BILLID"].ToString() + "]");
                    }
                    else
                    {
                        Log.Write("[WM_ARRIVALORDER]", "物资采购到货单", Log.LogType.保存, "提交物资采购到货单[" + dt.Rows[0]["BILLID"].ToString() + "]");
                    }
                }
                else
                {
                    // A missing bill throws, and the catch below rethrows it unchanged, as it does
                    // CheckNumber failures. Forwards therefore either returns true or throws.
                    throw new Exception("提交的单据已不存在。");
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
#endregion
