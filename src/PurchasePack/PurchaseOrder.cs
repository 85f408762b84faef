/*
 * Reads and writes purchase orders: headers in WM_PURCHASEORDER, lines in WM_PURCHASEORDERDETAIL,
 * and links from lines to plan or requirement lines in WM_PURCHASEPLANORDERED. Callers pass an
 * XmlDocument and get back an OperateResult whose XML holds rows with element R, or whose ERROR
 * holds an exception message. SaveBill opens one transaction and sends the request to Add, Update
 * or Audit. These share the per-line quantity and price math in AddBillMaterial/UpdateBillMaterial
 * and AddBillPlanOrder/UpdateBillPlanOrder, then total TMONEY onto the header. Forwards moves
 * STATE to 1, 2, 3 or 4 and, on approval, writes ordered quantities back to the source plan or
 * requirement lines.
 */
using System;
using System.Linq;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.Bll.Frame;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Solvarix.SyncPlant.WorkFlow;
using System.Data;
using System.Data.Common;
using Solvarix.SyncPlant.WorkFlow.Activities;

namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    /// <summary>
    /// 物资采购订单
    /// </summary>
    public class PurchaseOrder : SysConfig.BillType, IBizForm, IRouteHandle
    {
        /// <summary>
        /// 业务单据功能单号
        /// </summary>
        protected override string BillID
        {
            get
            {
                // Value the SysConfig.BillType base reads through this override. AutoCode,
                // GenerateCode and CheckTimeStamp, used by Add, Update and Audit, come from that
                // base through base calls.
                return "CGDD";
            }
        }

        /// <summary>
        /// 业务类型定义表名
        /// </summary>
        protected override string TypeTable
        {
            get
            {
                return " WM_PURCHASEORDER";
            }
        }

        /// <summary>
        /// 业务类型定义表分类关键字列名
        /// </summary>
        protected override string TableField
        {
            get
            {
                return "BillID";
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="xmlDoc">条件设置</param>
        /// <returns>操作结果</returns>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Builds one SELECT over headers with supplier and purchase-group names, adding one
            // AND clause for each filter node that has text, and returns the rows as XML. Any
            // exception, including an EDATE that does not parse, is stored in result.ERROR instead
            // of propagating, so callers must check ERROR before reading XML.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                //取得参数
                XmlNode nodeBeginDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode nodeEndDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode nodeSID = xmlDoc.SelectSingleNode("//SGUID");
                XmlNode nodeBuyerGuid = xmlDoc.SelectSingleNode("//BUYERGUID");
                XmlNode nodeCreatorGuid = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode nodePaymentTerms = xmlDoc.SelectSingleNode("//PAYMENTTERMS");
                XmlNode nodeShipWay = xmlDoc.SelectSingleNode("//SHIPWAY");
                XmlNode nodeState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode nodeCloseState = xmlDoc.SelectSingleNode("//CLOSESTATE");

                //生成SQL语句
                string strSql = @"SELECT A.GUID, A.BILLID, A.ORDERDATE, A.BUYERNAME ,A.PAYMENTTERMS , A.SHIPWAY, A.TMONEY ,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK, A.STATE,A.CLOSESTATE,C.PGNAME,
                                B.SNAME 
                                FROM WM_PURCHASEORDER A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                LEFT JOIN WM_PURCHASEGROUP C ON A.PGGUID=C.GUID
                                WHERE 1=1 ";
                // BDATE goes into the SQL text as a date literal from SqlHelper.SqlDate, not as a
                // parameter. Orders on the begin day itself match through >=.
                strSql += (nodeBeginDate == null || string.IsNullOrEmpty(nodeBeginDate.InnerText)) ? "" : " AND A.ORDERDATE  >=" + SqlHelper.SqlDate(nodeBeginDate.InnerText.Trim(), SolvarixDB.Business);
                // The end bound is exclusive at the following day. An EDATE of day D becomes
                // ORDERDATE < D+1, so orders with any time of day on D still match.
                // Convert.ToDateTime throws on text it cannot parse, and the catch stores that in
                // ERROR.
                strSql += (nodeEndDate == null || string.IsNullOrEmpty(nodeEndDate.InnerText)) ? "" : " AND A.ORDERDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(nodeEndDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                // Each clause that names a parameter must be added under exactly the same
                // condition as its AddInParameter call below. If only one side changes, the
                // command ends up with a placeholder that has no value, or a value that nothing
                // uses.
                strSql += (nodeSID == null || string.IsNullOrEmpty(nodeSID.InnerText)) ? "" : " AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                strSql += (nodeBuyerGuid == null || string.IsNullOrEmpty(nodeBuyerGuid.InnerText)) ? "" : " AND A.BUYERGUID =" + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business) + " ";
                // CREATORGUID, PAYMENTTERMS and SHIPWAY are exact matches on bound values, unlike
                // the partial matches Query builds with SqlLike for the buyer and supplier text.
                strSql += (nodeCreatorGuid == null || string.IsNullOrEmpty(nodeCreatorGuid.InnerText)) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                strSql += (nodePaymentTerms == null || string.IsNullOrEmpty(nodePaymentTerms.InnerText)) ? "" : " AND A.PAYMENTTERMS =" + SqlHelper.Parameter("PAYMENTTERMS", SolvarixDB.Business) + " ";
                strSql += (nodeShipWay == null || string.IsNullOrEmpty(nodeShipWay.InnerText)) ? "" : " AND A.SHIPWAY =" + SqlHelper.Parameter("SHIPWAY", SolvarixDB.Business) + " ";
                // Without a STATE filter, rows with STATE 4 (the value BlankOut writes) are
                // hidden. With a STATE filter, only that state is returned, and that can be 4.
                strSql += (nodeState == null || string.IsNullOrEmpty(nodeState.InnerText)) ? " AND A.STATE<>4" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                // A CLOSESTATE filter also adds STATE=2, the state Forwards writes when an
                // approved workflow ends, so only approved orders can be filtered by close state.
                strSql += (nodeCloseState == null || string.IsNullOrEmpty(nodeCloseState.InnerText)) ? "" : " AND A.CLOSESTATE =" + SqlHelper.Parameter("CLOSESTATE", SolvarixDB.Business) + "  AND STATE=2";
                strSql += " ORDER BY A.BILLID";
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                // Values are trimmed when bound, although the emptiness tests above use the
                // untrimmed text.
                if (nodeSID != null && !string.IsNullOrEmpty(nodeSID.InnerText))
                    db.AddInParameter(cmd, "SGUID", DbType.String, nodeSID.InnerText.Trim());
                if (nodeBuyerGuid != null && !string.IsNullOrEmpty(nodeBuyerGuid.InnerText))
                    db.AddInParameter(cmd, "BUYERGUID", DbType.String, nodeBuyerGuid.InnerText.Trim());
                if (nodeCreatorGuid != null && !string.IsNullOrEmpty(nodeCreatorGuid.InnerText))
                    db.AddInParameter(cmd, "CREATORGUID", DbType.String, nodeCreatorGuid.InnerText.Trim());
                if (nodePaymentTerms != null && !string.IsNullOrEmpty(nodePaymentTerms.InnerText))
                    db.AddInParameter(cmd, "PAYMENTTERMS", DbType.String, nodePaymentTerms.InnerText.Trim());
                if (nodeShipWay != null && !string.IsNullOrEmpty(nodeShipWay.InnerText))
                    db.AddInParameter(cmd, "SHIPWAY", DbType.String, nodeShipWay.InnerText.Trim());
                if (nodeState != null && !string.IsNullOrEmpty(nodeState.InnerText))
                    db.AddInParameter(cmd, "STATE", DbType.String, nodeState.InnerText.Trim());
                if (nodeCloseState != null && !string.IsNullOrEmpty(nodeCloseState.InnerText))
                    db.AddInParameter(cmd, "CLOSESTATE", DbType.String, nodeCloseState.InnerText.Trim());

                // DataSetToXml names each row element R, which the screens then read.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 获取物资采购订单信息
        /// </summary>
        /// <param name="xmlDoc">条件设置</param>
        /// <returns>操作结果</returns>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            // Builds the edit-form payload: one Data element holding the master row, the lines and
            // the source links. A missing GUID node, or an order that does not exist (Rows[0] on
            // an empty table), ends up in result.ERROR.
            OperateResult result = new OperateResult();
            try
            {
                //取得参数
                string poGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                //主体                
                DataSet dsMaster = GetBillInfo(poGuid);
                // ORDERSOURCE decides which source table the links resolve against. Add stores it
                // once at insert, and Update and Audit never change it.
                string orderSource = dsMaster.Tables[0].Rows[0]["ORDERSOURCE"].ToString();
                //明细
                DataSet dsMats = GetBillMaterials(poGuid);

                DataSet dsPlanOrder;
                // Only the exact lowercase string req selects requirement lines. Any other value,
                // including empty, reads plan lines.
                if (orderSource == "req")
                {
                    dsPlanOrder = this.GetBillReqOrder(poGuid);
                }
                else
                {
                    dsPlanOrder = this.GetBillPlanOrder(poGuid);
                }
               
                //建立XML
                XmlDocument xmlMaster = new XmlDocument();
                XmlDocument xmlMats = new XmlDocument();
                XmlDocument xmlAssMats = new XmlDocument();

                            // results is the returned document. The three documents loaded below
                            // are used only to lift their nodes out as text.
                            XmlDocument results = new XmlDocument();
                            XmlElement element = results.CreateElement("Data");
                            results.AppendChild(element);


                // The master set is serialized with rows named MASTER under a Root element, so
                // /Root/MASTER picks the first row; a lookup by GUID yields at most one.
                xmlMaster.LoadXml(DataSetCast.DataSetToXml(dsMaster, "MASTER", "Root"));
                // Lines and links keep their R row elements under MATS and PLANORDER roots. Add,
                // Update and Audit look for the same names in //MATS//R and //PLANORDER//R when
                // this shape is sent back on save.
                xmlMats.LoadXml(DataSetCast.DataSetToXml(dsMats, "R", "MATS"));
                xmlAssMats.LoadXml(DataSetCast.DataSetToXml(dsPlanOrder, "R", "PLANORDER"));
                XmlNode masternode = xmlMaster.SelectSingleNode("/Root/MASTER");
                XmlNode matnode = xmlMats.SelectSingleNode("/MATS"); XmlNode planordernode = xmlAssMats.SelectSingleNode("/PLANORDER");
                // Setting InnerXml from the joined OuterXml strings gives Data the children
                // MASTER, MATS and PLANORDER, in that order.
                element.InnerXml = masternode.OuterXml + matnode.OuterXml + planordernode.OuterXml;
                result.XML = results.OuterXml;
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }


        /// <summary>
        /// 获取物资采购需求单明细
        /// </summary>
        /// <param name="poGuid">订单主体GUID</param>
        /// <returns>物资采购需求单明细</returns>
        public DataSet GetBillReqOrder(string poGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Returns one row per link of the order, enriched with the requirement line, its
            // requirement header, material-code prices, project name and charge-sort name. Every
            // join is LEFT, so a link whose requirement line is gone still comes back, with null
            // source columns.
            string strSql = @"SELECT C.BILLID,C.REQUIREYEAR,C.REQUIREMONTH,C.APPLYTYPE,C.DEPTGUID,C.DEPTNAME,
                                A.GUID,A.POGUID,A.POMGUID,A.PMGUID,A.PN1,A.PN0,A.ON1,A.ON0,A.CN1,A.CN0,A.ORDERREMARK,
                                B.BILLID,B.MGUID,B.MCODE,B.RN1,B.RN0,B.ASSUNIT,B.UNITFLAG,B.MUNIT,B.REQUIREDATE,B.SPECID,B.CSID,F.CSNAME,B.PID,E.PNAME,B.REFSUPPLIER,B.PURPOSE,B.REMARK,B.CONV,
                                D.MP,D.AP,D.PP
                                FROM WM_PURCHASEPLANORDERED A 
                                LEFT JOIN WM_REQUIREMENTDETAIL B ON A.PMGUID =B.GUID
                                LEFT JOIN WM_REQUIREMENT C ON C.GUID =B.BILLGUID
                                LEFT JOIN WM_MATCODE D ON D.GUID =B.MGUID
                                LEFT JOIN WM_PROJECT E ON B.PID=E.PID
                                LEFT JOIN WM_CHARGESORT F ON F.CSID=B.CSID
                                WHERE  A.POGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY B.BILLID DESC";
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            // poGuid is matched against POGUID, the header GUID that AddBillPlanOrder stores on
            // every link row.
            db.AddInParameter(cmd, "GUID", DbType.String, poGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取物资采购订单信息
        /// </summary>
        /// <param name="billGuid">物资采购订单主体GUID</param>
        /// <returns>物资采购订单主体</returns>
        public DataSet GetBillInfo(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // A.* returns every header column. Forwards and GetAll rely on it for ORDERSOURCE,
            // AGREE and BILLID. An unknown GUID gives a table with zero rows, not an exception.
            string strSql = @"SELECT A.*,B.SNAME,C.PGNAME
                                FROM WM_PURCHASEORDER A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                LEFT JOIN WM_PURCHASEGROUP C ON A.PGGUID=C.GUID
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取物资采购订单物料信息
        /// </summary>
        /// <param name="billGuid">物资采购订单主体GUID</param>
        /// <returns>物资采购订单物料</returns>
        public DataSet GetBillMaterials(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // M is TMONEY minus MONEY for each line. With the amounts AddBillMaterial writes, a
            // line of 10 at price 5 with ADDEDTAX 0.13 has TMONEY 56.5 and MONEY 50, so M is 6.5.
            // Rows come back in SHOWORDER, the 1-based position Add and Update assign.
            string strSql = @"SELECT A.*,A.TMONEY-A.MONEY AS M,B.MP,B.AP,B.PP 
                                FROM WM_PURCHASEORDERDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取物资采购计划单明细
        /// </summary>
        /// <param name="poGuid">订单主体GUID</param>
        /// <returns>物资采购订单计划明细</returns>
        public DataSet GetBillPlanOrder(string poGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Returns the same link rows as GetBillReqOrder, but resolved against plan detail and
            // plan header. The column lists differ from the requirement version, so a consumer
            // cannot assume both shapes match.
            string strSql = @"SELECT C.PLANYEAR,C.PLANMONTH,
                                A.GUID,A.POGUID,A.POMGUID,A.PMGUID,A.PN1,A.PN0,A.ON1,A.ON0,A.CN1,A.CN0,A.ORDERREMARK,
                                B.BILLID,B.MGUID,B.MCODE,B.MNAME,B.SPECS,B.CONV,B.MUNIT,B.UNITFLAG,B.PLANDATE,B.REFSUPPLIER,B.REMARK,B.PURPOSE,
                                D.MP,D.AP,D.PP
                                FROM WM_PURCHASEPLANORDERED A 
                                LEFT JOIN WM_PURCHASEPLANDETAIL B ON A.PMGUID =B.GUID
                                LEFT JOIN WM_PURCHASEPLAN C ON C.GUID =B.BILLGUID
                                LEFT JOIN WM_MATCODE D ON D.GUID =B.MGUID
                                WHERE  A.POGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY B.BILLID DESC";
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, poGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取物资采购订单到货入库用的（未到货完）
        /// </summary>
        /// <param name="xmlDoc">条件设置</param>
        /// <returns>操作结果</returns>
        public OperateResult GetBillForArrive(XmlDocument xmlDoc)
        {
            // Lists orders offered for goods arrival: STATE 2 and header CLOSESTATE 0. It uses the
            // same date, supplier and buyer filters as Find, plus bill number, purchase group and
            // material sort.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // The SELECT runs inside a transaction on a connection of its own. On failure the
            // message goes to ERROR and the transaction is rolled back.
            using (DbConnection conn=db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    //取得参数
                    XmlNode nodeBeginDate = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode nodeEndDate = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode nodeSID = xmlDoc.SelectSingleNode("//SGUID");
                    XmlNode nodeBuyerGUID = xmlDoc.SelectSingleNode("//BUYERGUID");
                    XmlNode nodeBillID = xmlDoc.SelectSingleNode("//BILLID");
                    // PGGUID is read as raw text without Trim, unlike the other values. A missing
                    // or empty node skips the group filter.
                    string pgGuid = xmlDoc.SelectSingleNode("//PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//PGGUID").InnerText;
                    XmlNode nodeMSID = xmlDoc.SelectSingleNode("//MSID");
                    // ms starts empty, so the material-sort block below is skipped when MSID is
                    // missing or empty.
                    string[] ms = new string[] { };
                    if (nodeMSID != null && !string.IsNullOrEmpty(nodeMSID.InnerText))
                    {
                        string strMS = nodeMSID.InnerText.Trim();
                        // MSID is a comma list. Split keeps empty entries, so trailing or doubled
                        // commas produce empty strings, which the loop below skips.
                        ms = strMS.Split(new char[] { ',' });
                    }

                    //生成SQL语句
                    string strSql = @"SELECT A.GUID, A.BILLID, A.ORDERDATE, A.BUYERNAME ,A.PAYMENTTERMS , A.SHIPWAY, A.TMONEY  ,A.CREATORNAME,A.CREATEDATE,A.REMARK, A.STATE,A.CLOSESTATE,
                                    B.SNAME 
                                    FROM WM_PURCHASEORDER A 
                                    LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID
                                    WHERE A.STATE=2 AND A.CLOSESTATE=0 ";
                    // The date bounds follow Find: >= the begin day and < the day after EDATE.
                    strSql += (nodeBeginDate == null || string.IsNullOrEmpty(nodeBeginDate.InnerText)) ? "" : " AND A.ORDERDATE >=" + SqlHelper.SqlDate(nodeBeginDate.InnerText.Trim(), SolvarixDB.Business);
                    strSql += (nodeEndDate == null || string.IsNullOrEmpty(nodeEndDate.InnerText)) ? "" : " AND A.ORDERDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(nodeEndDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    strSql += (nodeSID == null || string.IsNullOrEmpty(nodeSID.InnerText)) ? "" : " AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                    strSql += (nodeBuyerGUID == null || string.IsNullOrEmpty(nodeBuyerGUID.InnerText)) ? "" : " AND A.BUYERGUID =" + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business) + " ";
                    // BILLID goes through SqlHelper.SqlLike, with its value placed in the SQL text
                    // rather than bound as a parameter.
                    strSql += (nodeBillID == null || string.IsNullOrEmpty(nodeBillID.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", nodeBillID.InnerText.Trim(), true, true);
                    // A group filter also lets through orders with no group (PGGUID IS NULL), so
                    // every group sees the ungrouped orders.
                    strSql += string.IsNullOrEmpty(pgGuid) ? "" : " AND (A.PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " OR A.PGGUID IS NULL)";
                    if (ms.Length > 0)
                    {
                        // An order qualifies only if it has at least one line that is open and not
                        // fully arrived (AN1<CN1) and whose MSID matches one of the sorts. The OR
                        // list starts from 1<>1, which is false, so each term can be prefixed with
                        // OR. If every entry was empty, the group stays false and no order
                        // matches.
                        strSql += @" AND A.GUID IN (SELECT BILLGUID FROM WM_PURCHASEORDERDETAIL C WHERE C.CLOSESTATE=0 AND C.AN1<C.CN1 AND (1<>1 ";
                        for (int i = 0; i < ms.Length; i++)
                        {
                            // For MSID a,,b the loop emits (1<>1 OR SqlLike(a) OR SqlLike(b)); the
                            // empty middle entry adds nothing. The text appended after the loop
                            // closes both the OR group and the IN subquery.
                            strSql += ms[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", ms[i], false, true);
                        }
                        strSql += " )) ";
                    }
                    strSql += " ORDER BY A.BILLID DESC";
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    // Only three values are bound as parameters in this query. Dates, BILLID and
                    // MSID values go into the text through the SqlHelper calls above.
                    if (nodeSID != null && !string.IsNullOrEmpty(nodeSID.InnerText))
                        db.AddInParameter(cmd, "SGUID", DbType.String, nodeSID.InnerText.Trim());
                    if (nodeBuyerGUID != null && !string.IsNullOrEmpty(nodeBuyerGUID.InnerText))
                        db.AddInParameter(cmd, "BUYERGUID", DbType.String, nodeBuyerGUID.InnerText.Trim());
                    if (!string.IsNullOrEmpty(pgGuid))
                        db.AddInParameter(cmd, "PGGUID", DbType.String, pgGuid);

                        // Passing dbTrans makes the SELECT run on this method's connection inside
                        // its transaction.
                        result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTrans), "R");
                    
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
        /// 获取物资采购订单物料到货入库用的（未到货完）
        /// </summary>
        /// <param name="xmlDoc">条件设置</param>
        /// <returns>操作结果</returns>
        public OperateResult GetBillMaterialsForArrive(XmlDocument xmlDoc)
        {
            // Returns the lines of one order that still await goods: open (CLOSESTATE=0) with AN1
            // below CN1.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn=db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    //取得参数
                    string billGuid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();

                    //生成SQL语句
                    string strSql = @"SELECT A.GUID AS OBMGUID,A.BILLGUID AS OBGUID,A.UNITFLAG,A.MUNIT,A.CN1-A.AN1 AS RN1,A.CN0-A.AN0 AS RN0,A.TP1,A.TP0,A.P1,A.P0,A.TMONEY,A.MONEY,A.CN1,A.CN0,A.AN0,A.AN1,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX, 
                                    B.MP, B.AP,B.PP 
                                    FROM WM_PURCHASEORDERDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON B.GUID =A.MGUID";
                    // The remainder test uses only the 1 columns; the 0 columns have no say in
                    // whether a line is listed.
                    strSql += " WHERE A.CLOSESTATE=0 AND A.AN1<A.CN1 AND A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                    strSql += " ORDER BY A.SHOWORDER";
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);

                        result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTrans), "R");
                    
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
        /// 查询
        /// </summary>
        /// <param name="xmlDoc">条件设置</param>
        /// <returns>操作结果</returns>
        public OperateResult Query(XmlDocument xmlDoc)
        {
            // Header-level search that also filters on line fields through an IN subquery over
            // WM_PURCHASEORDERDETAIL. Orders with STATE 4 are always excluded.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                //取得参数
                XmlNode nodeBeginDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode nodeEndDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode nodeBillID = xmlDoc.SelectSingleNode("//BILLID");
                XmlNode nodeBuyer = xmlDoc.SelectSingleNode("//BUYER");
                XmlNode nodeSupplier = xmlDoc.SelectSingleNode("//SUPPLIER");
                XmlNode nodeState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode nodeMCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode nodeMName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode nodeSpecs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode nodeMSID = xmlDoc.SelectSingleNode("//MSID");
                 string pgGuid = xmlDoc.SelectSingleNode("//PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//PGGUID").InnerText;
                string[] ms = new string[] { };
                if (nodeMSID != null && !string.IsNullOrEmpty(nodeMSID.InnerText))
                {
                    string strMS = nodeMSID.InnerText.Trim();
                    ms = strMS.Split(new char[] { ',' });
                }

                //生成SQL语句
                string strSql = @"SELECT A.GUID,A.BILLID,A.STATE,A.ORDERDATE,A.BUYERNAME,A.SHIPWAY,A.PAYMENTTERMS,A.TMONEY,A.CREATORNAME,A.CREATEDATE,A.CONTRACTNO,A.REMARK,C.PGNAME,
                                B.SNAME 
                                FROM WM_PURCHASEORDER A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                LEFT JOIN WM_PURCHASEGROUP C ON C.GUID=A.PGGUID
                                WHERE A.STATE<>4 ";
                // The date range uses the same exclusive next-day end as Find.
                strSql += (nodeBeginDate == null || string.IsNullOrEmpty(nodeBeginDate.InnerText)) ? "" : " AND A.ORDERDATE >=" + SqlHelper.SqlDate(nodeBeginDate.InnerText.Trim(), SolvarixDB.Business);
                strSql += (nodeEndDate == null || string.IsNullOrEmpty(nodeEndDate.InnerText)) ? "" : " AND A.ORDERDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(nodeEndDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                strSql += (nodeBillID == null || string.IsNullOrEmpty(nodeBillID.InnerText)) ? "" : " AND " + SqlHelper.SqlLike(" A.BILLID", nodeBillID.InnerText.Trim(), true, true);
                // BUYER is matched against the buyer id or the buyer name, and SUPPLIER against
                // the supplier's mnemonic code or name, so one text value searches both columns.
                strSql += (nodeBuyer == null || string.IsNullOrEmpty(nodeBuyer.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("A.BUYERID", nodeBuyer.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("A.BUYERNAME", nodeBuyer.InnerText.Trim(), true, true) + ")";
                strSql += (nodeSupplier == null || string.IsNullOrEmpty(nodeSupplier.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("B.MNEMONICCODE", nodeSupplier.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("B.SNAME", nodeSupplier.InnerText.Trim(), true, true) + ")";
                strSql += (nodeState == null || string.IsNullOrEmpty(nodeState.InnerText)) ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business) + " ";
                // From here to the final ORDER BY, all text lands inside the IN subquery, because
                // its closing parenthesis is appended only at the end. Since the subquery is
                // always present, an order with no lines never appears in Query results, even when
                // no line filter is given.
                strSql += @" AND A.GUID IN (SELECT BILLGUID FROM WM_PURCHASEORDERDETAIL C WHERE 1=1 ";
                // Inside the subquery, alias C is the detail table, not the purchase-group alias
                // of the outer query, so MCODE, MNAME and SPECS are line fields.
                strSql += (nodeMCode == null || string.IsNullOrEmpty(nodeMCode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", nodeMCode.InnerText.Trim(), true, true);
                strSql += (nodeMName == null || string.IsNullOrEmpty(nodeMName.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", nodeMName.InnerText.Trim(), true, true);
                strSql += (nodeSpecs == null || string.IsNullOrEmpty(nodeSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", nodeSpecs.InnerText.Trim(), true, true);
                // This group clause sits inside the subquery text but refers to the outer A. It
                // acts as a correlated condition on the header and filters the same way as in
                // GetBillForArrive.
                strSql += string.IsNullOrEmpty(pgGuid) ? "" : " AND (A.PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " OR A.PGGUID IS NULL)";
                if (ms.Length > 0)
                {
                    // Same OR chain as GetBillForArrive, here on the line's MSID, without the
                    // open-line and arrival conditions.
                    strSql += " AND (1<>1 ";
                    for (int i = 0; i < ms.Length; i++)
                    {
                        strSql += ms[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", ms[i], false, true);
                    }
                    strSql += " ) ";
                }
                // The parenthesis at the start of this text closes the IN subquery opened above.
                strSql += ") ORDER BY A.BILLID DESC";
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                // Only STATE and PGGUID are bound as parameters here; every other value goes into
                // the text through SqlHelper.
                if (nodeState != null && !string.IsNullOrEmpty(nodeState.InnerText))
                    db.AddInParameter(cmd, "STATE", DbType.String, nodeState.InnerText.Trim());
                if (!string.IsNullOrEmpty(pgGuid))
                    db.AddInParameter(cmd, "PGGUID", DbType.String, pgGuid);

                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="xmlDoc">条件设置</param>
        /// <returns>操作结果</returns>
        public OperateResult QueryMaterials(XmlDocument xmlDoc)
        {
            // Line-level search that joins each line to its header, material code, supplier,
            // material sort and purchase group. Only lines of orders with STATE 2 are returned.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                //取得参数
                XmlNode nodeBeginDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode nodeEndDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode nodeMCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode nodeMName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode nodeSpecs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode nodeMNC = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode nodeBuyer = xmlDoc.SelectSingleNode("//BUYER");
                XmlNode nodeSupplier = xmlDoc.SelectSingleNode("//SUPPLIER");
                XmlNode nodeMSID = xmlDoc.SelectSingleNode("//MSID");
                string pgGuid = xmlDoc.SelectSingleNode("//PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//PGGUID").InnerText;
                string[] ms = new string[] { };
                if (nodeMSID != null && !string.IsNullOrEmpty(nodeMSID.InnerText))
                {
                    string strMS = nodeMSID.InnerText.Trim();
                    ms = strMS.Split(new char[] { ',' });
                }

                //生成SQL语句
                string strSql = @"SELECT A.*,A.TMONEY-A.MONEY AS M,B.*,
                                C.MP,C.AP,C.PP,C.ADDEDTAX,C.MNEMONICCODE,
                                D.SNAME,E.MSNAME,F.PGNAME
                                FROM WM_PURCHASEORDERDETAIL A 
                                LEFT JOIN WM_PURCHASEORDER B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                                LEFT JOIN WM_SUPPLIER D ON B.SGUID=D.GUID
                                LEFT JOIN WM_MATSORT E ON A.MSID=E.MSID
                                LEFT JOIN WM_PURCHASEGROUP F ON F.GUID=B.PGGUID
                                WHERE STATE=2 ";
                // MNEMONICCODE is matched on the material-code table, while SUPPLIER below is
                // matched on the supplier's own mnemonic code.
                strSql += (nodeMNC == null || string.IsNullOrEmpty(nodeMNC.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNEMONICCODE", nodeMNC.InnerText.Trim(), true, true);
                // The dates filter the header ORDERDATE, with the same exclusive next-day end as
                // Find.
                strSql += (nodeBeginDate == null || string.IsNullOrEmpty(nodeBeginDate.InnerText)) ? "" : " AND B.ORDERDATE >=" + SqlHelper.SqlDate(nodeBeginDate.InnerText.Trim(), SolvarixDB.Business);
                strSql += (nodeEndDate == null || string.IsNullOrEmpty(nodeEndDate.InnerText)) ? "" : " AND B.ORDERDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(nodeEndDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                strSql += (nodeBuyer == null || string.IsNullOrEmpty(nodeBuyer.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("B.BUYERID", nodeBuyer.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("B.BUYERNAME", nodeBuyer.InnerText.Trim(), true, true) + ")";
                strSql += (nodeSupplier == null || string.IsNullOrEmpty(nodeSupplier.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("D.MNEMONICCODE", nodeSupplier.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("D.SNAME", nodeSupplier.InnerText.Trim(), true, true) + ")";
                strSql += (nodeMCode == null || string.IsNullOrEmpty(nodeMCode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", nodeMCode.InnerText.Trim(), true, true);
                strSql += (nodeMName == null || string.IsNullOrEmpty(nodeMName.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", nodeMName.InnerText.Trim(), true, true);
                strSql += (nodeSpecs == null || string.IsNullOrEmpty(nodeSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", nodeSpecs.InnerText.Trim(), true, true);
                // Same rule as the header queries: the given group, or no group at all.
                strSql += string.IsNullOrEmpty(pgGuid) ? "" : " AND (B.PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " OR B.PGGUID IS NULL)";
                if (ms.Length > 0)
                {
                    strSql += " AND (1<>1 ";
                    for (int i = 0; i < ms.Length; i++)
                    {
                        strSql += ms[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", ms[i], false, true);
                    }
                    strSql += " ) ";
                }
                // Sorting by BILLGUID keeps the lines of one order together, but orders do not
                // come out in bill-number order.
                strSql += " ORDER BY A.BILLGUID";
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                if (!string.IsNullOrEmpty(pgGuid))
                    db.AddInParameter(cmd, "PGGUID", DbType.String, pgGuid);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="xmlDoc">条件设置</param>
        /// <returns>操作结果</returns>
        public OperateResult QueryArrival(XmlDocument xmlDoc)
        {
            // Line-level arrival report. It uses the same joins and filters as QueryMaterials,
            // minus the mnemonic filter, plus an arrival selector in STATE and a day window in
            // ARRIVAL.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                //取得参数
                XmlNode nodeBeginDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode nodeEndDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode nodeMCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode nodeMName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode nodeSpecs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode nodeBuyer = xmlDoc.SelectSingleNode("//BUYER");
                XmlNode nodeSupplier = xmlDoc.SelectSingleNode("//SUPPLIER");
                // STATE is required here: its InnerText is read without a null check below, so a
                // request without STATE fails with ERROR.
                XmlNode nodeState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode nodeArrival = xmlDoc.SelectSingleNode("//ARRIVAL");
                XmlNode nodeMSID = xmlDoc.SelectSingleNode("//MSID");
                 string pgGuid = xmlDoc.SelectSingleNode("//PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//PGGUID").InnerText;
                string[] ms = new string[] { };
                if (nodeMSID != null && !string.IsNullOrEmpty(nodeMSID.InnerText))
                {
                    string strMS = nodeMSID.InnerText.Trim();
                    ms = strMS.Split(new char[] { ',' });
                }

                //生成SQL语句
                string strSql = @"SELECT A.*,B.*,
                                C.MP,C.AP,C.PP,C.ADDEDTAX,
                                D.SNAME,E.MSNAME,F.PGNAME
                                FROM WM_PURCHASEORDERDETAIL A 
                                LEFT JOIN WM_PURCHASEORDER B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                                LEFT JOIN WM_SUPPLIER D ON B.SGUID=D.GUID
                                LEFT JOIN WM_MATSORT E ON A.MSID=E.MSID
                                LEFT JOIN WM_PURCHASEGROUP F ON F.GUID=B.PGGUID
                                WHERE STATE=2 ";
                // Date, buyer, supplier and material filters match QueryMaterials exactly.
                strSql += (nodeBeginDate == null || string.IsNullOrEmpty(nodeBeginDate.InnerText)) ? "" : " AND B.ORDERDATE >=" + SqlHelper.SqlDate(nodeBeginDate.InnerText.Trim(), SolvarixDB.Business);
                strSql += (nodeEndDate == null || string.IsNullOrEmpty(nodeEndDate.InnerText)) ? "" : " AND B.ORDERDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(nodeEndDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                strSql += (nodeBuyer == null || string.IsNullOrEmpty(nodeBuyer.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("B.BUYERID", nodeBuyer.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("B.BUYERNAME", nodeBuyer.InnerText.Trim(), true, true) + ")";
                strSql += (nodeSupplier == null || string.IsNullOrEmpty(nodeSupplier.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("D.MNEMONICCODE", nodeSupplier.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("D.SNAME", nodeSupplier.InnerText.Trim(), true, true) + ")";
                strSql += (nodeMCode == null || string.IsNullOrEmpty(nodeMCode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", nodeMCode.InnerText.Trim(), true, true);
                strSql += (nodeMName == null || string.IsNullOrEmpty(nodeMName.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", nodeMName.InnerText.Trim(), true, true);
                strSql += (nodeSpecs == null || string.IsNullOrEmpty(nodeSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", nodeSpecs.InnerText.Trim(), true, true);
                // STATE 0 selects open lines with nothing arrived (AN1=0). If ARRIVAL is given,
                // dbo.kydatediff is called with 'dd', the current time bound as p1, and
                // ARRIVEDATE, and its result must not exceed ARRIVAL, bound as p2.
                if (nodeState.InnerText.Trim() == "0")
                {
                    strSql += " AND A.AN1=0 AND A.CLOSESTATE='0'";
                    if (nodeArrival != null && !string.IsNullOrEmpty(nodeArrival.InnerText.Trim()))
                    {
                        strSql += " AND dbo.kydatediff('dd'," + SqlHelper.Parameter("p1", SolvarixDB.Business) + ",ARRIVEDATE)<=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
                    }
                }
                // STATE 1 selects lines where AN1 equals CN1, whatever their close state. A STATE
                // other than 0, 1 or 2 adds no arrival condition at all.
                if (nodeState.InnerText.Trim() == "1")
                {
                    strSql += " AND A.AN1=CN1";
                }
                if (nodeState.InnerText.Trim() == "2")
                {
                    // STATE 2 selects open lines with a partial arrival. For example, with CN1 10,
                    // AN1 3 matches, while AN1 0 or AN1 10 does not.
                    strSql += " AND A.AN1>0 AND A.AN1<CN1 AND A.CLOSESTATE='0'";
                }
                // The group rule is the same as in the other queries.
                strSql += string.IsNullOrEmpty(pgGuid) ? "" : " AND (B.PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " OR B.PGGUID IS NULL)";
                if (ms.Length > 0)
                {
                    strSql += " AND (1<>1 ";
                    for (int i = 0; i < ms.Length; i++)
                    {
                        strSql += ms[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", ms[i], false, true);
                    }
                    strSql += " ) ";
                }
                strSql += " ORDER BY A.BILLGUID";
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                if (nodeState.InnerText.Trim() == "0" && nodeArrival != null && !string.IsNullOrEmpty(nodeArrival.InnerText.Trim()))
                {
                    // p1 is DateTime.Now of this process, not a database clock.
                    db.AddInParameter(cmd, "p1", DbType.DateTime, DateTime.Now);
                    db.AddInParameter(cmd, "p2", DbType.Double, Convert.ToDouble(nodeArrival.InnerText.Trim()));
                }
                if (!string.IsNullOrEmpty(pgGuid))
                    db.AddInParameter(cmd, "PGGUID", DbType.String, pgGuid);

                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }


        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="xmlDoc">删除参数</param>
        /// <returns>操作结果</returns>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            // Deletes a draft order with its lines and links in one transaction. Only STATE 0, the
            // value Add inserts, can be deleted.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {

                    //取得参数
                    string poGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    string strSql = "SELECT STATE FROM WM_PURCHASEORDER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, poGuid);
                    // ExecuteScalar returns null when no row matches, which is reported as a
                    // record that no longer exists.
                    object objState = db.ExecuteScalar(cmd,dbTrans);
                    if (objState == null || objState.ToString() == "")
                        throw new Exception("您删除的记录已不存在。");

                    // Any state other than 0, including the workflow states 1 to 4, blocks
                    // deletion.
                    if (objState.ToString() != "0")
                        throw new Exception("单据已提交，不能删除。");


                    // The header is deleted before its lines, in the same transaction, so a
                    // failure inside DeleteBillMatereils also undoes the header deletion.
                    strSql = "DELETE WM_PURCHASEORDER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, poGuid);
                    db.ExecuteNonQuery(cmd,dbTrans);


                    //删除明细
                    DeleteBillMatereils(poGuid, db, dbTrans);

                    // Log.Write runs only after Commit, so a rolled-back delete writes no log
                    // entry.
                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.删除, "删除物资采购订单[" + poGuid + "]");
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
        /// 删除物资采购订单明细
        /// </summary>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every line of the order, then every plan or requirement link of the order.
            // It uses the caller's connection and transaction and never commits; Delete and Update
            // both rely on that. A GUID with no lines deletes nothing and does not throw.
            string strSql = "DELETE WM_PURCHASEORDERDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd,dbTrans);

            strSql = "DELETE WM_PURCHASEPLANORDERED WHERE POGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd,dbTrans);

            
        }


        /// <summary>
        /// 保存信息
        /// </summary>
        /// <param name="xmlDoc">保存XML</param>
        /// <returns>操作结果</returns>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            // Single save entry point. It opens a connection and transaction, sends the request by
            // CMDTYPE, saves attached files in the same transaction and commits. Failures are
            // rolled back and returned as ERROR.
            OperateResult result = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();
                    // CMDTYPE is compared in lower case, so INSERT or Insert also work. This check
                    // throws before the inner try, so its exception goes straight to the outer
                    // catch.
                    XmlNode nodeMode = xmlDoc.SelectSingleNode("//CMDTYPE");
                    if (nodeMode == null || string.IsNullOrEmpty(nodeMode.InnerText))
                        throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");

                    try
                    {
                        //保存操作
                        if ("insert" == nodeMode.InnerText.ToLower())
                        {
                            result = Add(xmlDoc, db, dbTrans);
                        }
                        else if ("update" == nodeMode.InnerText.ToLower())
                        {
                            result = Update(xmlDoc, db, dbTrans);
                        }
                        else if ("audit" == nodeMode.InnerText.ToLower())
                        {
                            result = Audit(xmlDoc, db, dbTrans);
                        }

                        // Add throws on failure, but Update and Audit catch their own exceptions
                        // into ERROR. Rethrowing here turns that ERROR back into an exception, so
                        // the catch below rolls everything back.
                        if (!string.IsNullOrEmpty(result.ERROR))
                            throw new Exception(result.ERROR);

                        // Files are saved after the bill data and before Commit, so a file failure
                        // also undoes the bill changes.
                        FileMng fm = new FileMng();
                        fm.SaveFiles(xmlDoc, db, dbTrans);

                        dbTrans.Commit();
                        // The log after Commit uses CUSTOMERINFO, which Add, Update and Audit all
                        // set to the bill number. Update and audit both log as a modification.
                        if ("insert" == nodeMode.InnerText.ToLower())
                        {
                            Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.增加, "添加物资采购订单[" + result.CUSTOMERINFO + "]");
                        }
                        else
                        {
                            Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.修改, "保存物资采购订单单[" + result.CUSTOMERINFO + "]");
                        }
                    }
                    catch
                    {
                        // Rollback, then rethrow. The outer catch stores the message, so callers
                        // see ERROR rather than an exception.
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
        /// 执行新增记录
        /// </summary>      
        /// <param name="xmlDoc">保存XML</param>
        /// <returns>操作结果</returns>
        public OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Inserts a new header with STATE 0 and CLOSESTATE 0, then each line and its links,
            // then totals TMONEY onto the header. It must run inside the caller's transaction, and
            // it throws instead of filling ERROR.
            OperateResult result = new OperateResult();

            //取得参数
            string poID = "";
            // When base.AutoCode() returns 0, the bill number is taken from the request's BILLID.
            // Otherwise base.GenerateCode produces it within the same transaction.
            if (base.AutoCode() == 0)
                poID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            else
                poID = base.GenerateCode(db, dbTrans);

            // The duplicate check binds the bill number to a parameter named GUID. The name is
            // only a label; the value compared is BILLID.
            string strSql = "SELECT BILLID FROM WM_PURCHASEORDER WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, poID);
            object objState = db.ExecuteScalar(cmd,dbTrans);
            // A null or empty scalar means no order has this bill number yet; otherwise the else
            // branch throws.
            if (objState == null || objState.ToString() == "")
            {
                // The header GUID comes from the request, unlike line GUIDs, which AddBillMaterial
                // generates. result.GUID hands it back to the caller.
                string guid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                XmlNode nodeSGUID = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode nodeBuyGUID = xmlDoc.SelectSingleNode("//MASTER/BUYERGUID");
                XmlNode nodeBuyID = xmlDoc.SelectSingleNode("//MASTER/BUYERID");
                XmlNode nodeBuyName = xmlDoc.SelectSingleNode("//MASTER/BUYERNAME");
                XmlNode nodeShipWay = xmlDoc.SelectSingleNode("//MASTER/SHIPWAY");
                XmlNode nodePaymentTerms = xmlDoc.SelectSingleNode("//MASTER/PAYMENTTERMS");
                XmlNode nodeOrderDate = xmlDoc.SelectSingleNode("//MASTER/ORDERDATE");
                XmlNode nodeRemark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode nodeContractNo = xmlDoc.SelectSingleNode("//MASTER/CONTRACTNO");
                string pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//MASTER/PGGUID").InnerText;
              
                // ORDERSOURCE is written only here, and GetAll and Forwards later test it for the
                // exact value req. A missing ORDERSOURCE stores an empty string, not null.
                string orderSource = xmlDoc.SelectSingleNode("//MASTER/ORDERSOURCE") == null ? "" : xmlDoc.SelectSingleNode("//MASTER/ORDERSOURCE").InnerText;

                DateTime dt = System.DateTime.Now;

                result.GUID = guid;
                // The returned UPDATESTAMP is the OLE Automation date double written to the row,
                // as text. A later Update or Audit sends it back for CheckTimeStamp.
                result.UPDATESTAMP = dt.ToOADate().ToString();
                result.CUSTOMERINFO = poID;

                strSql = @"INSERT INTO WM_PURCHASEORDER(GUID,BILLID,STATE,CLOSESTATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP,ORDERDATE,SGUID,BUYERGUID,BUYERID,BUYERNAME,SHIPWAY,PAYMENTTERMS,CONTRACTNO,REMARK,PGGUID,ORDERSOURCE) VALUES(" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ",0,0," + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + "," + SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + "," + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + "," + SqlHelper.Parameter("ORDERDATE", SolvarixDB.Business) + "," + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BUYERID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BUYERNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("SHIPWAY", SolvarixDB.Business) + "," + SqlHelper.Parameter("PAYMENTTERMS", SolvarixDB.Business) + "," + SqlHelper.Parameter("CONTRACTNO", SolvarixDB.Business) + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("ORDERSOURCE", SolvarixDB.Business) + ")";
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, guid);
                db.AddInParameter(cmd, "BILLID", DbType.String, poID);
                db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(cmd, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, dt);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dt.ToOADate());
                // Empty optional fields are bound as null, so their columns store NULL rather than
                // empty strings. ORDERDATE passes its text as a DbType.Date value for the provider
                // to convert.
                db.AddInParameter(cmd, "ORDERDATE", DbType.Date, (nodeOrderDate == null || string.IsNullOrEmpty(nodeOrderDate.InnerText)) ? null : nodeOrderDate.InnerText.Trim());
                db.AddInParameter(cmd, "CONTRACTNO", DbType.String, (nodeContractNo == null || string.IsNullOrEmpty(nodeContractNo.InnerText)) ? null : nodeContractNo.InnerText.Trim());
                db.AddInParameter(cmd, "SGUID", DbType.String, (nodeSGUID == null || string.IsNullOrEmpty(nodeSGUID.InnerText)) ? null : nodeSGUID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERGUID", DbType.String, (nodeBuyGUID == null || string.IsNullOrEmpty(nodeBuyGUID.InnerText)) ? null : nodeBuyGUID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERID", DbType.String, (nodeBuyID == null || string.IsNullOrEmpty(nodeBuyID.InnerText)) ? null : nodeBuyID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERNAME", DbType.String, (nodeBuyName == null || string.IsNullOrEmpty(nodeBuyName.InnerText)) ? null : nodeBuyName.InnerText.Trim());
                db.AddInParameter(cmd, "SHIPWAY", DbType.String, (nodeShipWay == null || string.IsNullOrEmpty(nodeShipWay.InnerText)) ? null : nodeShipWay.InnerText.Trim());
                db.AddInParameter(cmd, "PAYMENTTERMS", DbType.String, (nodePaymentTerms == null || string.IsNullOrEmpty(nodePaymentTerms.InnerText)) ? null : nodePaymentTerms.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String, (nodeRemark == null || string.IsNullOrEmpty(nodeRemark.InnerText)) ? null : nodeRemark.InnerText.Trim());
                db.AddInParameter(cmd, "PGGUID", DbType.String, string.IsNullOrEmpty(pgGuid) ? null : pgGuid);
                db.AddInParameter(cmd, "ORDERSOURCE", DbType.String, orderSource);
                db.ExecuteNonQuery(cmd,dbTrans);

                // //MATS//R takes every R element below any MATS element, in document order. That
                // order becomes SHOWORDER 1, 2, 3 and so on.
                XmlNodeList mats = xmlDoc.SelectNodes("//MATS//R");

                for (int i = 0; i < mats.Count; i++)
                {
                    // The request's line GUID is used only to find that line's links in PLANORDER
                    // by POMGUID. The stored line gets a new GUID from AddBillMaterial, returned
                    // in guidTemp.
                    string billGuid = mats[i].SelectSingleNode("GUID").InnerText.Trim();

                    // A line with at least one PLANORDER row whose POMGUID equals its request GUID
                    // is treated as coming from a plan or requirement.
                    XmlNodeList assMats = xmlDoc.SelectNodes("//PLANORDER//R[POMGUID='" + billGuid + "']");
                    bool isFromPlan = assMats.Count > 0 ? true : false;

                    string guidTemp = "";
                    double tempPrice = 0;
                    double temp = 0;
                    // AddBillMaterial inserts the line, with RN set to 0 when it has links, and
                    // returns the new GUID plus the tax-inclusive price tp1 and the net price p1
                    // of the 1 columns.
                    this.AddBillMaterial(guid, poID, i + 1, isFromPlan, mats.Item(i), db, dbTrans, out guidTemp, out tempPrice, out temp);
                    double n1 = 0;
                    double? n0 = null;
                    // Called for every line. With no matching links, the loop inside does nothing,
                    // n1 stays 0 and n0 stays null.
                    this.AddBillPlanOrder(guid, guidTemp, assMats, db, dbTrans, out n1, out n0);
                    // For linked lines, the line quantity becomes the sum of its links. For
                    // example, links of 4 and 6 with UNITFLAG 1 and CONV 12 give RN1 10 and RN0
                    // 120; with tp1 5.65 and p1 5, TMONEY is 56.5 and MONEY is 50.
                    if (isFromPlan)
                    {
                        strSql = @"UPDATE WM_PURCHASEORDERDETAIL SET RN1=" + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ",RN0=" + SqlHelper.Parameter("RN0", SolvarixDB.Business) + ",TMONEY=" + SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + ",MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(cmd, "GUID", DbType.String, guidTemp);
                        db.AddInParameter(cmd, "RN1", DbType.Double, n1);
                        db.AddInParameter(cmd, "RN0", DbType.Double, n0);
                        db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(n1 * tempPrice, 2));
                        db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(n1 * temp, 2));
                        db.ExecuteNonQuery(cmd,dbTrans);

                    }
                     

                }
                // The header TMONEY is recomputed from the stored lines after all line writes.
                // With no lines, SUM yields NULL.
                strSql = "UPDATE WM_PURCHASEORDER SET  TMONEY=(SELECT SUM(TMONEY) FROM WM_PURCHASEORDERDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ")  WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(cmd,dbTrans);

            }
            else
            {
                throw new Exception("单据编号已存在。");
            }


            return result;
        }

        /// <summary>
        /// 执行更新记录
        /// </summary>
        /// <param name="xmlDoc">保存XML</param>
        /// <returns>操作结果</returns>
        public OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Rewrites an existing order. It checks the stamp, updates header fields, deletes all
            // lines and links, reinserts them from the request, then totals TMONEY again. Errors
            // are caught into ERROR, which SaveBill turns into a rollback.
            OperateResult result = new OperateResult();

            //取得参数
            string guid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string poId = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double timestamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                // base.CheckTimeStamp receives the stamp the request carries. The new stamp
                // written below is DateTime.Now as an OLE Automation date.
                base.CheckTimeStamp(guid, timestamp, db, dbTrans);

                XmlNode nodeSGUID = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode nodeBuyGUID = xmlDoc.SelectSingleNode("//MASTER/BUYERGUID");
                XmlNode nodeBuyID = xmlDoc.SelectSingleNode("//MASTER/BUYERID");
                XmlNode nodeBuyName = xmlDoc.SelectSingleNode("//MASTER/BUYERNAME");
                XmlNode nodeShipWay = xmlDoc.SelectSingleNode("//MASTER/SHIPWAY");
                XmlNode nodePaymentTerms = xmlDoc.SelectSingleNode("//MASTER/PAYMENTTERMS");
                XmlNode nodeOrderDate = xmlDoc.SelectSingleNode("//MASTER/ORDERDATE");
                XmlNode nodeRemark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode nodeContractNo = xmlDoc.SelectSingleNode("//MASTER/CONTRACTNO");
                string pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//MASTER/PGGUID").InnerText;
                DateTime dt = System.DateTime.Now;

                result.GUID = guid;
                result.UPDATESTAMP = dt.ToOADate().ToString();
                result.CUSTOMERINFO = poId;

                // STATE, CLOSESTATE, ORDERSOURCE, the creator fields and the bill number are not
                // in this SET list, so Update leaves them unchanged.
                string strSql = @"UPDATE WM_PURCHASEORDER SET SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ",CONTRACTNO=" + SqlHelper.Parameter("CONTRACTNO", SolvarixDB.Business) + ",BUYERGUID=" + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business) + ",BUYERID=" + SqlHelper.Parameter("BUYERID", SolvarixDB.Business) + ",BUYERNAME=" + SqlHelper.Parameter("BUYERNAME", SolvarixDB.Business) + ",SHIPWAY=" + SqlHelper.Parameter("SHIPWAY", SolvarixDB.Business) + ",PAYMENTTERMS=" + SqlHelper.Parameter("PAYMENTTERMS", SolvarixDB.Business) + ",ORDERDATE=" + SqlHelper.Parameter("ORDERDATE", SolvarixDB.Business) + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ",PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, guid);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dt.ToOADate());
                db.AddInParameter(cmd, "ORDERDATE", DbType.Date, (nodeOrderDate == null || string.IsNullOrEmpty(nodeOrderDate.InnerText)) ? null : nodeOrderDate.InnerText.Trim());
                db.AddInParameter(cmd, "CONTRACTNO", DbType.String, (nodeContractNo == null || string.IsNullOrEmpty(nodeContractNo.InnerText)) ? null : nodeContractNo.InnerText.Trim());
                db.AddInParameter(cmd, "SGUID", DbType.String, (nodeSGUID == null || string.IsNullOrEmpty(nodeSGUID.InnerText)) ? null : nodeSGUID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERGUID", DbType.String, (nodeBuyGUID == null || string.IsNullOrEmpty(nodeBuyGUID.InnerText)) ? null : nodeBuyGUID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERID", DbType.String, (nodeBuyID == null || string.IsNullOrEmpty(nodeBuyID.InnerText)) ? null : nodeBuyID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERNAME", DbType.String, (nodeBuyName == null || string.IsNullOrEmpty(nodeBuyName.InnerText)) ? null : nodeBuyName.InnerText.Trim());
                db.AddInParameter(cmd, "SHIPWAY", DbType.String, (nodeShipWay == null || string.IsNullOrEmpty(nodeShipWay.InnerText)) ? null : nodeShipWay.InnerText.Trim());
                db.AddInParameter(cmd, "PAYMENTTERMS", DbType.String, (nodePaymentTerms == null || string.IsNullOrEmpty(nodePaymentTerms.InnerText)) ? null : nodePaymentTerms.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String, (nodeRemark == null || string.IsNullOrEmpty(nodeRemark.InnerText)) ? null : nodeRemark.InnerText.Trim());
                db.AddInParameter(cmd, "PGGUID", DbType.String, string.IsNullOrEmpty(pgGuid) ? null : pgGuid);
                db.ExecuteNonQuery(cmd,dbTrans);


                //删除物资采购订单明细
                DeleteBillMatereils(guid, db, dbTrans);

                XmlNodeList mats = xmlDoc.SelectNodes("//MATS//R");

                // The per-line steps match Add, with the bill number taken from the request
                // instead of generated.
                for (int i = 0; i < mats.Count; i++)
                {
                    string billGuid = mats[i].SelectSingleNode("GUID").InnerText.Trim();

                    XmlNodeList assMats = xmlDoc.SelectNodes("//PLANORDER//R[POMGUID='" + billGuid + "']");
                    bool isFromPlan = assMats.Count > 0 ? true : false;

                    string guidTemp = "";
                    double tempPrice = 0;
                    double temp = 0;
                    this.AddBillMaterial(guid, poId, i + 1, isFromPlan, mats.Item(i), db, dbTrans, out guidTemp, out tempPrice, out temp);
                    double n1 = 0;
                    double? n0 =null;
                    this.AddBillPlanOrder(guid, guidTemp, assMats, db, dbTrans, out n1, out n0);
                    if (isFromPlan)
                    {
                        strSql = @"UPDATE WM_PURCHASEORDERDETAIL SET RN1=" + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ",RN0=" + SqlHelper.Parameter("RN0", SolvarixDB.Business) + ",TMONEY=" + SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + ",MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(cmd, "GUID", DbType.String, guidTemp);
                        db.AddInParameter(cmd, "RN1", DbType.Double, n1);
                        db.AddInParameter(cmd, "RN0", DbType.Double, n0);
                        db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(n1 * tempPrice, 2));
                        db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(n1 * temp, 2));
                        db.ExecuteNonQuery(cmd,dbTrans);

                    }
                }
                // Recomputed after reinsertion, so the header total matches the new lines.
                strSql = "UPDATE WM_PURCHASEORDER SET  TMONEY=(SELECT SUM(TMONEY) FROM WM_PURCHASEORDERDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ")  WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(cmd,dbTrans);

            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 执行审核记录
        /// </summary>
        /// <param name="xmlDoc">保存XML</param>
        /// <returns>操作结果</returns>
        public OperateResult Audit(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Used during approval. It writes AGREE and the editable header fields, updates
            // existing lines and links in place from their CN values without deleting them, and
            // totals TMONEY again.
            OperateResult result = new OperateResult();

            //取得参数
            string guid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string poId = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double timestamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                base.CheckTimeStamp(guid, timestamp, db, dbTrans);
                // AGREE is stored here and read by Forwards when the workflow ends; only the text
                // 1 leads to STATE 2.
                XmlNode nodeAgree = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                XmlNode nodeSGUID = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode nodeContractNo = xmlDoc.SelectSingleNode("//MASTER/CONTRACTNO");
                XmlNode nodeBuyGUID = xmlDoc.SelectSingleNode("//MASTER/BUYERGUID");
                XmlNode nodeBuyID = xmlDoc.SelectSingleNode("//MASTER/BUYERID");
                XmlNode nodeBuyName = xmlDoc.SelectSingleNode("//MASTER/BUYERNAME");
                XmlNode nodeShipWay = xmlDoc.SelectSingleNode("//MASTER/SHIPWAY");
                XmlNode nodePaymentTerms = xmlDoc.SelectSingleNode("//MASTER/PAYMENTTERMS");
                XmlNode nodeOrderDate = xmlDoc.SelectSingleNode("//MASTER/ORDERDATE");
                XmlNode nodeRemark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                string pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//MASTER/PGGUID").InnerText;
                DateTime dt = System.DateTime.Now;

                result.GUID = guid;
                result.UPDATESTAMP = dt.ToOADate().ToString();
                result.CUSTOMERINFO = poId;

                // The SET list is Update's list plus AGREE. STATE and CLOSESTATE are still left to
                // the workflow and close methods.
                string strSql = @"UPDATE WM_PURCHASEORDER SET AGREE=" + SqlHelper.Parameter("AGREE", SolvarixDB.Business) +
                ",SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) +
                ",CONTRACTNO=" + SqlHelper.Parameter("CONTRACTNO", SolvarixDB.Business) +
                ",BUYERGUID=" + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business) +
                ",BUYERID=" + SqlHelper.Parameter("BUYERID", SolvarixDB.Business) +
                ",BUYERNAME=" + SqlHelper.Parameter("BUYERNAME", SolvarixDB.Business) +
                ",SHIPWAY=" + SqlHelper.Parameter("SHIPWAY", SolvarixDB.Business) +
                 ",PAYMENTTERMS=" + SqlHelper.Parameter("PAYMENTTERMS", SolvarixDB.Business) +
                  ",ORDERDATE=" + SqlHelper.Parameter("ORDERDATE", SolvarixDB.Business) +
                 ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) +
                 ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) +
                 ",PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) +
                 " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, guid);
                db.AddInParameter(cmd, "AGREE", DbType.String, (nodeAgree == null || string.IsNullOrEmpty(nodeAgree.InnerText)) ? null : nodeAgree.InnerText.Trim());
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dt.ToOADate());
                db.AddInParameter(cmd, "ORDERDATE", DbType.Date, (nodeOrderDate == null || string.IsNullOrEmpty(nodeOrderDate.InnerText)) ? null : nodeOrderDate.InnerText.Trim());
                db.AddInParameter(cmd, "SGUID", DbType.String, (nodeSGUID == null || string.IsNullOrEmpty(nodeSGUID.InnerText)) ? null : nodeSGUID.InnerText.Trim());
                db.AddInParameter(cmd, "CONTRACTNO", DbType.String, (nodeContractNo == null || string.IsNullOrEmpty(nodeContractNo.InnerText)) ? null : nodeContractNo.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERGUID", DbType.String, (nodeBuyGUID == null || string.IsNullOrEmpty(nodeBuyGUID.InnerText)) ? null : nodeBuyGUID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERID", DbType.String, (nodeBuyID == null || string.IsNullOrEmpty(nodeBuyID.InnerText)) ? null : nodeBuyID.InnerText.Trim());
                db.AddInParameter(cmd, "BUYERNAME", DbType.String, (nodeBuyName == null || string.IsNullOrEmpty(nodeBuyName.InnerText)) ? null : nodeBuyName.InnerText.Trim());
                db.AddInParameter(cmd, "SHIPWAY", DbType.String, (nodeShipWay == null || string.IsNullOrEmpty(nodeShipWay.InnerText)) ? null : nodeShipWay.InnerText.Trim());
                db.AddInParameter(cmd, "PAYMENTTERMS", DbType.String, (nodePaymentTerms == null || string.IsNullOrEmpty(nodePaymentTerms.InnerText)) ? null : nodePaymentTerms.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String, (nodeRemark == null || string.IsNullOrEmpty(nodeRemark.InnerText)) ? null : nodeRemark.InnerText.Trim());
                db.AddInParameter(cmd, "PGGUID", DbType.String, string.IsNullOrEmpty(pgGuid) ? null : pgGuid);
                db.ExecuteNonQuery(cmd,dbTrans);


                // Lines keep their GUIDs here. UpdateBillMaterial and UpdateBillPlanOrder find
                // rows by the GUID nodes sent in MATS and PLANORDER.
                XmlNodeList mats = xmlDoc.SelectNodes("//MATS//R");

                for (int i = 0; i < mats.Count; i++)
                {
                    string billGuid = mats[i].SelectSingleNode("GUID").InnerText.Trim();

                    XmlNodeList assMats = xmlDoc.SelectNodes("//PLANORDER//R[POMGUID='" + billGuid + "']");
                    bool isFromPlan = assMats.Count > 0 ? true : false;

                    string guidTemp = "";
                    double tempPrice = 0;
                    double temp = 0;
                    // UpdateBillMaterial writes CN1/CN0, prices and amounts from the line's CN and
                    // P values. Its out prices feed the linked-line recalculation below.
                    this.UpdateBillMaterial(mats.Item(i), isFromPlan, db, dbTrans, out tempPrice, out temp);
                    double n1 = 0;
                    double? n0 =null;
                    // Link CN values are summed per line the same way AddBillPlanOrder sums ON.
                    this.UpdateBillPlanOrder(assMats, db, dbTrans, out n1, out n0);
                    if (isFromPlan)
                    {

                        // For linked lines, CN becomes the sum of the link CN values, and the
                        // amounts are recomputed from it, overwriting what UpdateBillMaterial just
                        // wrote. For example, link CN 3 and 2 with UNITFLAG 1 and tp1 5.65 give
                        // CN1 5 and TMONEY 28.25.
                        strSql = @"UPDATE WM_PURCHASEORDERDETAIL SET CN1=" + SqlHelper.Parameter("CN1", SolvarixDB.Business) + ",CN0=" + SqlHelper.Parameter("CN0", SolvarixDB.Business) + ",TMONEY=" + SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + ",MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(strSql);
                        // Audit keeps the line GUIDs, so the line is the one sent (billGuid).
                        db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                        db.AddInParameter(cmd, "CN1", DbType.Double, n1);
                        db.AddInParameter(cmd, "CN0", DbType.Double, n0);
                        db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(n1 * tempPrice, 2));
                        db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(n1 * temp, 2));
                        db.ExecuteNonQuery(cmd,dbTrans);

                    }
                }
                // Same total recomputation as Add, now over the CN-based amounts.
                strSql = "UPDATE WM_PURCHASEORDER SET  TMONEY=(SELECT SUM(TMONEY) FROM WM_PURCHASEORDERDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ")  WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(cmd,dbTrans);

            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 保存明细
        /// </summary>
        public void AddBillMaterial(string billGuid, string billID, int showOrder, bool isFromPlan, XmlNode matNode, Database db, DbTransaction dbTrans, out string mGuid, out double tPrice, out double price)
        {
            // The stored line always gets a new 32-character uppercase GUID (format N), never the
            // request's GUID.
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            XmlNode nodeArrivalDate = matNode.SelectSingleNode("ARRIVEDATE");
            XmlNode nodeRemark = matNode.SelectSingleNode("REMARK");
            XmlNode nodePurpose = matNode.SelectSingleNode("PURPOSE");
            XmlNode nodeMUnit = matNode.SelectSingleNode("MUNIT");
            XmlNode nodeMGuid = matNode.SelectSingleNode("MGUID");
            XmlNode nodeMCode = matNode.SelectSingleNode("MCODE");
            XmlNode nodeMName = matNode.SelectSingleNode("MNAME");
            XmlNode nodeSpecs = matNode.SelectSingleNode("SPECS");
            XmlNode nodeMaterial = matNode.SelectSingleNode("MATERIAL");
            XmlNode nodeImageCode = matNode.SelectSingleNode("IMAGECODE");
            XmlNode nodeEGuid = matNode.SelectSingleNode("EQUIPGUID");
            XmlNode nodeEQName = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode nodeEQModel = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode nodeEQCode = matNode.SelectSingleNode("EQUIPCODE");
            XmlNode nodeMSID = matNode.SelectSingleNode("MSID");
            XmlNode nodeIsCurrentMat = matNode.SelectSingleNode("ISCURRENTMAT");
            XmlNode nodeMainUnit = matNode.SelectSingleNode("MAINUNIT");
            XmlNode nodeAssUnit = matNode.SelectSingleNode("ASSUNIT");

            // UNITFLAG, RN, P and ADDEDTAX are required: reading InnerText and the Convert calls
            // throw if they are missing or not numbers.
            XmlNode nodeStatus = matNode.SelectSingleNode("UNITFLAG");
            XmlNode nodeConv = matNode.SelectSingleNode("CONV");
            XmlNode nodeTax = matNode.SelectSingleNode("ADDEDTAX");

            XmlNode nodeN = matNode.SelectSingleNode("RN");
            XmlNode nodeP = matNode.SelectSingleNode("P");

            double n1 = 0;
            double? n0 = null;
            double tp1 = 0;
            double? tp0 = null;
            double p1 = 0;
            double? p0 = null;
            double tPrice1 = 0;
            double price1 = 0;
            double? n01 = null;
            // When CONV is present, quantity and prices are also converted to the other set of
            // columns. Without it, only the columns chosen by UNITFLAG are filled.
            bool isConvert = nodeConv != null && !string.IsNullOrEmpty(nodeConv.InnerText.Trim());
            //换算
            if ("1" == nodeStatus.InnerText)
            {
                n1 = Convert.ToDouble(nodeN.InnerText);
                p1 = Convert.ToDouble(nodeP.InnerText);
                // The tax-inclusive price is the net price times (1 + ADDEDTAX), so ADDEDTAX is a
                // fraction: 0.13 turns price 5 into 5.65.
                tp1 = p1 * (1 + Convert.ToDouble(nodeTax.InnerText));
                tPrice1 = n1 * tp1;
                price1 = n1 * p1;
                if (isConvert)
                {
                    n0 = n1 * Convert.ToDouble(nodeConv.InnerText);
                    p0 = p1 / Convert.ToDouble(nodeConv.InnerText);
                    tp0 = p0 * (1 + Convert.ToDouble(nodeTax.InnerText));
                }
            }
            else
            {
                // With any UNITFLAG other than 1, RN and P fill the 0 columns. For example, RN
                // 120, P 0.5, ADDEDTAX 0.13 and CONV 12 give tp0 0.565, TMONEY 67.8, MONEY 60, n1
                // 10, p1 6 and tp1 6.78. Without CONV, n1, p1 and tp1 stay 0.
                n0 = Convert.ToDouble(nodeN.InnerText);
                p0 = Convert.ToDouble(nodeP.InnerText);
                tp0 = p0 * (1 + Convert.ToDouble(nodeTax.InnerText));
                // The amounts always come from the columns the request filled, so both branches
                // total the line before any converted value is used.
                tPrice1 = n0.Value * tp0.Value;
                price1 = n0.Value * p0.Value;
                if (isConvert)
                {
                    n1 = n0.Value / Convert.ToDouble(nodeConv.InnerText);
                    p1 = p0.Value * Convert.ToDouble(nodeConv.InnerText);
                    tp1 = p1 * (1 + Convert.ToDouble(nodeTax.InnerText));
                }
            }
            //转换合并
            if (isConvert)
            {
                n01 = 0;              
            }

            string strSql = @"INSERT INTO WM_PURCHASEORDERDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,RN1,RN0,TP1,TP0,P1,P0,TMONEY,MONEY,AN1,AN0,ARRIVEDATE,
                        MUNIT,UNITFLAG,MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,REMARK,PURPOSE,CLOSESTATE)VALUES(" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + "," + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + "," + SqlHelper.Parameter("RN1", SolvarixDB.Business) + "," + SqlHelper.Parameter("RN0", SolvarixDB.Business) + "," + SqlHelper.Parameter("TP1", SolvarixDB.Business) + "," + SqlHelper.Parameter("TP0", SolvarixDB.Business) + "," + SqlHelper.Parameter("P1", SolvarixDB.Business) + "," + SqlHelper.Parameter("P0", SolvarixDB.Business) + "," + SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + "," + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + "," + SqlHelper.Parameter("AN1", SolvarixDB.Business) + "," + SqlHelper.Parameter("AN0", SolvarixDB.Business) + "," + SqlHelper.Parameter("ARRIVEDATE", SolvarixDB.Business) + "," + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + "," + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + "," + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + "," + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + "," + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + "," + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + "," + SqlHelper.Parameter("EUQIPGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("EUQIPCODE", SolvarixDB.Business) + "," + SqlHelper.Parameter("EUQIPNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("EUQIPMODEL", SolvarixDB.Business) + "," + SqlHelper.Parameter("MSID", SolvarixDB.Business) + "," + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business) + "," + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + "," + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + "," + SqlHelper.Parameter("CONV", SolvarixDB.Business) + "," + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business) + ",0)";
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            // SHOWORDER is the 1-based loop position from Add or Update, bound with DbType.String.
            db.AddInParameter(cmd, "SHOWORDER", DbType.String, showOrder);
            // Linked lines are inserted with RN1 and RN0 of 0, because Add and Update overwrite
            // them with the sum of the links right afterwards.
            db.AddInParameter(cmd, "RN1", DbType.Double, isFromPlan?0:n1);
            db.AddInParameter(cmd, "RN0", DbType.Double, isFromPlan?0:n0);            
            db.AddInParameter(cmd, "TP1", DbType.Double, tp1);
            db.AddInParameter(cmd, "TP0", DbType.Double, tp0);
            db.AddInParameter(cmd, "P1", DbType.Double, p1);
            db.AddInParameter(cmd, "P0", DbType.Double, p0);
            db.AddInParameter(cmd, "AN1", DbType.Double, 0);
            db.AddInParameter(cmd, "AN0", DbType.Double, n01);
            // Amounts are rounded to 2 places by BillFrameWork.Round, while unit prices are stored
            // unrounded.
            db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(tPrice1, 2));
            db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(price1, 2));
            db.AddInParameter(cmd, "ARRIVEDATE", DbType.Date, (nodeArrivalDate == null || string.IsNullOrEmpty(nodeArrivalDate.InnerText)) ? null : nodeArrivalDate.InnerText.Trim());
            db.AddInParameter(cmd, "MUNIT", DbType.String, (nodeMUnit == null || string.IsNullOrEmpty(nodeMUnit.InnerText)) ? null : nodeMUnit.InnerText.Trim());
            db.AddInParameter(cmd, "UNITFLAG", DbType.String, (nodeStatus == null || string.IsNullOrEmpty(nodeStatus.InnerText)) ? null : nodeStatus.InnerText.Trim());
            db.AddInParameter(cmd, "MGUID", DbType.String, (nodeMGuid == null || string.IsNullOrEmpty(nodeMGuid.InnerText)) ? null : nodeMGuid.InnerText.Trim());
            db.AddInParameter(cmd, "MCODE", DbType.String, (nodeMCode == null || string.IsNullOrEmpty(nodeMCode.InnerText)) ? null : nodeMCode.InnerText.Trim());
            db.AddInParameter(cmd, "MNAME", DbType.String, (nodeMName == null || string.IsNullOrEmpty(nodeMName.InnerText)) ? null : nodeMName.InnerText.Trim());
            db.AddInParameter(cmd, "SPECS", DbType.String, (nodeSpecs == null || string.IsNullOrEmpty(nodeSpecs.InnerText)) ? null : nodeSpecs.InnerText.Trim());
            db.AddInParameter(cmd, "MATERIAL", DbType.String, (nodeMaterial == null || string.IsNullOrEmpty(nodeMaterial.InnerText)) ? null : nodeMaterial.InnerText.Trim());
            db.AddInParameter(cmd, "IMAGECODE", DbType.String, (nodeImageCode == null || string.IsNullOrEmpty(nodeImageCode.InnerText)) ? null : nodeImageCode.InnerText.Trim());
            // The four equipment values are bound under parameter names spelled EUQIP..., which
            // must stay identical to the placeholders in the INSERT text above, while the column
            // names read EQUIP....
            db.AddInParameter(cmd, "EUQIPGUID", DbType.String, (nodeEGuid == null || string.IsNullOrEmpty(nodeEGuid.InnerText)) ? null : nodeEGuid.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPCODE", DbType.String, (nodeEQCode == null || string.IsNullOrEmpty(nodeEQCode.InnerText)) ? null : nodeEQCode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPNAME", DbType.String, (nodeEQName == null || string.IsNullOrEmpty(nodeEQName.InnerText)) ? null : nodeEQName.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPMODEL", DbType.String, (nodeEQModel == null || string.IsNullOrEmpty(nodeEQModel.InnerText)) ? null : nodeEQModel.InnerText.Trim());
            db.AddInParameter(cmd, "MSID", DbType.String, (nodeMSID == null || string.IsNullOrEmpty(nodeMSID.InnerText)) ? null : nodeMSID.InnerText.Trim());
            db.AddInParameter(cmd, "ISCURRENTMAT", DbType.String, (nodeIsCurrentMat == null || string.IsNullOrEmpty(nodeIsCurrentMat.InnerText)) ? null : nodeIsCurrentMat.InnerText.Trim());
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, (nodeMainUnit == null || string.IsNullOrEmpty(nodeMainUnit.InnerText)) ? null : nodeMainUnit.InnerText.Trim());
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, (nodeAssUnit == null || string.IsNullOrEmpty(nodeAssUnit.InnerText)) ? null : nodeAssUnit.InnerText.Trim());
            db.AddInParameter(cmd, "CONV", DbType.String, (nodeConv == null || string.IsNullOrEmpty(nodeConv.InnerText)) ? null : nodeConv.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String, (nodeRemark == null || string.IsNullOrEmpty(nodeRemark.InnerText)) ? null : nodeRemark.InnerText.Trim());
            db.AddInParameter(cmd, "PURPOSE", DbType.String, (nodePurpose == null || string.IsNullOrEmpty(nodePurpose.InnerText)) ? null : nodePurpose.InnerText.Trim());
            db.AddInParameter(cmd, "ADDEDTAX", DbType.String, (nodeTax == null || string.IsNullOrEmpty(nodeTax.InnerText)) ? null : nodeTax.InnerText.Trim());
            db.ExecuteNonQuery(cmd,dbTrans);

            // The outs return the new line GUID and the 1-column prices tp1 and p1. Both prices
            // are 0 when UNITFLAG is not 1 and CONV is empty.
            mGuid = guid;
            tPrice = tp1;
            price = p1;
        }

        /// <summary>
        /// 执行添加记录
        /// </summary>

        public void AddBillPlanOrder(string billGuid, string pomGuid, XmlNodeList planOrderNodes, Database db, DbTransaction dbTrans, out double orderN1, out double? orderN0)
        {
            // Inserts one WM_PURCHASEPLANORDERED row per link node and returns the summed ordered
            // quantity for both sets of columns.
            double oN1 = 0;
            double? oN0 = null;

            for (int i = 0; i < planOrderNodes.Count; i++)
            {
                // Each link row gets a new GUID. POGUID ties it to the order, and POMGUID to the
                // new line GUID from AddBillMaterial.
                string guid = Guid.NewGuid().ToString("N").ToUpper();
                XmlNode nodePMGuid = planOrderNodes[i].SelectSingleNode("PMGUID");
                XmlNode nodeN0 = planOrderNodes[i].SelectSingleNode("PN0");
                XmlNode nodeN1 = planOrderNodes[i].SelectSingleNode("PN1");
                XmlNode nodeORemark = planOrderNodes[i].SelectSingleNode("ORDERREMARK");            
                XmlNode nodeUnit = planOrderNodes[i].SelectSingleNode("UNITFLAG");
                XmlNode nodeConv = planOrderNodes[i].SelectSingleNode("CONV");
                XmlNode nodeN = planOrderNodes[i].SelectSingleNode("ON");
                double n1 = 0;
                double? n0 =null;
                bool isConvert = nodeConv != null && !string.IsNullOrEmpty(nodeConv.InnerText.Trim());
                // ON is the quantity ordered against the source line, in the columns chosen by the
                // link's UNITFLAG. The other set is derived only when CONV is present.
                if("1"==nodeUnit.InnerText)
                {
                    n1 = Convert.ToDouble(nodeN.InnerText);
                    if (isConvert)
                    {
                        n0 = n1 * Convert.ToDouble(nodeConv.InnerText);
                    }
                }
                else
                {
                    n0 = Convert.ToDouble(nodeN.InnerText);
                    if (isConvert)
                    {
                        n1 = n0.Value / Convert.ToDouble(nodeConv.InnerText);
                    }
                }
                // oN1 gains 0 for a link that fills the 0 columns without CONV. oN0 stays null
                // until a link with CONV is seen, then sums only the converted quantities of links
                // with CONV. For example, ON 4 and 6 with UNITFLAG 1 and CONV 12 give 10 and 120.
                oN1 += n1;
                if (isConvert)
                {
                    if (!oN0.HasValue)
                    {
                        oN0 = 0;
                    }
                    oN0 = oN0 + n0;
                }

                string strSql = "INSERT INTO WM_PURCHASEPLANORDERED(GUID,POGUID,POMGUID,PMGUID,PN1,PN0,ON1,ON0,ORDERREMARK) VALUES (" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("POGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("POMGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("PMGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("PN1", SolvarixDB.Business) + "," + SqlHelper.Parameter("PN0", SolvarixDB.Business) + "," + SqlHelper.Parameter("ON1", SolvarixDB.Business) + "," + SqlHelper.Parameter("ON0", SolvarixDB.Business) + "," + SqlHelper.Parameter("ORDERREMARK", SolvarixDB.Business) + ")";
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.AddInParameter(cmd, "POGUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "POMGUID", DbType.String, pomGuid);
                db.AddInParameter(cmd, "PMGUID", DbType.String, (nodePMGuid == null || string.IsNullOrEmpty(nodePMGuid.InnerText)) ? null : nodePMGuid.InnerText.Trim());
                // PN1 and PN0 are copied as the raw request text, while ON1 and ON0 are the
                // computed values. All four are bound with DbType.String.
                db.AddInParameter(cmd, "PN1", DbType.String, (nodeN1 == null || string.IsNullOrEmpty(nodeN1.InnerText)) ? null : nodeN1.InnerText.Trim());
                db.AddInParameter(cmd, "PN0", DbType.String, (nodeN0 == null || string.IsNullOrEmpty(nodeN0.InnerText)) ? null : nodeN0.InnerText.Trim());                
                db.AddInParameter(cmd, "ON1", DbType.String, n1);
                db.AddInParameter(cmd, "ON0", DbType.String, n0);
                db.AddInParameter(cmd, "ORDERREMARK", DbType.String, (nodeORemark == null || string.IsNullOrEmpty(nodeORemark.InnerText)) ? null : nodeORemark.InnerText.Trim());
                db.ExecuteNonQuery(cmd,dbTrans);

            }
            orderN1 = oN1;
            orderN0 = oN0;

        }

        /// <summary>
        /// 保存明细
        /// </summary>
        public void UpdateBillMaterial(XmlNode matNode, bool isFromPlan, Database db, DbTransaction dbTrans, out double tPrice, out double price)
        {
            // Updates an existing line found by the GUID in the request, using the CN node as the
            // quantity. The math is AddBillMaterial's, with CN in place of RN.
            string guid = matNode.SelectSingleNode("GUID").InnerText.Trim();
            XmlNode nodeArrivalDate = matNode.SelectSingleNode("ARRIVEDATE");
            XmlNode nodeRemark = matNode.SelectSingleNode("REMARK");
            XmlNode nodePurpose = matNode.SelectSingleNode("PURPOSE");
            XmlNode nodeMUnit = matNode.SelectSingleNode("MUNIT");           
            XmlNode nodeStatus = matNode.SelectSingleNode("UNITFLAG");
            XmlNode nodeConv = matNode.SelectSingleNode("CONV");
            XmlNode nodeTax = matNode.SelectSingleNode("ADDEDTAX");
            // CN, P, UNITFLAG and ADDEDTAX must be present and numeric. RN, AN and the material
            // fields of the line are left untouched.
            XmlNode nodeN = matNode.SelectSingleNode("CN");
            XmlNode nodeP = matNode.SelectSingleNode("P");

            double n1 = 0;
            double? n0 = null;
            double tp1 = 0;
            double? tp0 = null;
            double p1 = 0;
            double? p0 = null;
            double tPrice1 = 0;
            double price1 = 0;
            bool isConvert = nodeConv != null && !string.IsNullOrEmpty(nodeConv.InnerText.Trim());
            //换算
            if ("1" == nodeStatus.InnerText)
            {
                n1 = Convert.ToDouble(nodeN.InnerText);
                p1 = Convert.ToDouble(nodeP.InnerText);
                tp1 = p1 * (1 + Convert.ToDouble(nodeTax.InnerText));
                tPrice1 = n1 * tp1;
                price1 = n1 * p1;
                if (isConvert)
                {
                    n0 = n1 * Convert.ToDouble(nodeConv.InnerText);
                    p0 = p1 / Convert.ToDouble(nodeConv.InnerText);
                    tp0 = p0 * (1 + Convert.ToDouble(nodeTax.InnerText));
                }
            }
            else
            {
                n0 = Convert.ToDouble(nodeN.InnerText);
                p0 = Convert.ToDouble(nodeP.InnerText);
                tp0 = p0 * (1 + Convert.ToDouble(nodeTax.InnerText));
                tPrice1 = n0.Value * tp0.Value;
                price1 = n0.Value * p0.Value;
                if (isConvert)
                {
                    n1 = n0.Value / Convert.ToDouble(nodeConv.InnerText);
                    p1 = p0.Value * Convert.ToDouble(nodeConv.InnerText);
                    tp1 = p1 * (1 + Convert.ToDouble(nodeTax.InnerText));
                }
            }
            string strSql = "";
            // No UNITFLAG, CONV or ADDEDTAX column is written, so the stored line keeps the values
            // it had at insert for those.
            strSql = @"UPDATE WM_PURCHASEORDERDETAIL SET CN1=" + SqlHelper.Parameter("CN1", SolvarixDB.Business) + ",CN0=" + SqlHelper.Parameter("CN0", SolvarixDB.Business) + ",TP1=" + SqlHelper.Parameter("TP1", SolvarixDB.Business) + ",TP0=" + SqlHelper.Parameter("TP0", SolvarixDB.Business) + ",P1=" + SqlHelper.Parameter("P1", SolvarixDB.Business) + ",P0=" + SqlHelper.Parameter("P0", SolvarixDB.Business) + ",TMONEY=" + SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + ",MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + ",ARRIVEDATE=" + SqlHelper.Parameter("ARRIVEDATE", SolvarixDB.Business) + ",PURPOSE=" + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business) + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "CN1", DbType.Double, n1);
            db.AddInParameter(cmd, "CN0", DbType.Double, n0);            
            db.AddInParameter(cmd, "TP1", DbType.Double, tp1);
            db.AddInParameter(cmd, "TP0", DbType.Double, tp0);
            db.AddInParameter(cmd, "P1", DbType.Double, p1);
            db.AddInParameter(cmd, "P0", DbType.Double, p0);
            db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(tPrice1, 2));
            db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(price1, 2));
            db.AddInParameter(cmd, "ARRIVEDATE", DbType.Date, (nodeArrivalDate == null || string.IsNullOrEmpty(nodeArrivalDate.InnerText)) ? null : nodeArrivalDate.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String, (nodeRemark == null || string.IsNullOrEmpty(nodeRemark.InnerText)) ? null : nodeRemark.InnerText.Trim());
            db.AddInParameter(cmd, "PURPOSE", DbType.String, (nodePurpose == null || string.IsNullOrEmpty(nodePurpose.InnerText)) ? null : nodePurpose.InnerText.Trim());
            db.ExecuteNonQuery(cmd,dbTrans);

            // The outs mean the same as in AddBillMaterial: 1-column prices, 0 when the 0 columns
            // are used without CONV.
            tPrice = tp1;
            price = p1;
        }

        /// <summary>
        /// Updates existing link rows by their GUID, with CN1/CN0 computed from each link's CN and
        /// UNITFLAG. It returns sums built exactly as in AddBillPlanOrder; ON and PN stay as
        /// stored.
        /// </summary>
        public void UpdateBillPlanOrder(XmlNodeList planOrderNodes, Database db, DbTransaction dbTrans, out double orderN1, out double? orderN0)
        {
            double oN1 = 0;
            double? oN0 = null;

            for (int i = 0; i < planOrderNodes.Count; i++)
            {
                string guid = planOrderNodes[i].SelectSingleNode("GUID").InnerText.Trim();
                XmlNode nodeORemark = planOrderNodes[i].SelectSingleNode("ORDERREMARK");
                XmlNode nodeUnit = planOrderNodes[i].SelectSingleNode("UNITFLAG");
                XmlNode nodeConv = planOrderNodes[i].SelectSingleNode("CONV");
                XmlNode nodeN = planOrderNodes[i].SelectSingleNode("CN");
                double n1 = 0;
                double? n0 = null;
                bool isConvert = nodeConv != null && !string.IsNullOrEmpty(nodeConv.InnerText.Trim());
                if ("1" == nodeUnit.InnerText)
                {
                    n1 = Convert.ToDouble(nodeN.InnerText);
                    if (isConvert)
                    {
                        n0 = n1 * Convert.ToDouble(nodeConv.InnerText);
                    }
                }
                else
                {
                    n0 = Convert.ToDouble(nodeN.InnerText);
                    if (isConvert)
                    {
                        n1 = n0.Value / Convert.ToDouble(nodeConv.InnerText);
                    }
                }
                // For example, CN 3 and 2 with UNITFLAG 1 and no CONV give orderN1 5 and orderN0
                // null.
                oN1 += n1;
                if (isConvert)
                {
                    if (!oN0.HasValue)
                    {
                        oN0 = 0;
                    }
                    oN0 = oN0 + n0;
                }

                string strSql = "UPDATE WM_PURCHASEPLANORDERED SET CN1=" + SqlHelper.Parameter("CN1", SolvarixDB.Business) + ",CN0=" + SqlHelper.Parameter("CN0", SolvarixDB.Business) + ",ORDERREMARK=" + SqlHelper.Parameter("ORDERREMARK", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.AddInParameter(cmd, "CN1", DbType.Double, n1);
                db.AddInParameter(cmd, "CN0", DbType.Double, n0);
                db.AddInParameter(cmd, "ORDERREMARK", DbType.String, (nodeORemark == null || string.IsNullOrEmpty(nodeORemark.InnerText)) ? null : nodeORemark.InnerText.Trim());
                db.ExecuteNonQuery(cmd,dbTrans);

            }
            orderN1 = oN1;
            orderN0 = oN0;
        }
       



        /// <summary>
        /// 检验数量
        /// </summary>
        public void CheckNumber(string billGuid, bool callBack)
        {
            // Validates every link of the order against its plan line, and with callBack true also
            // writes the approved quantity back to the plan. Forwards calls it without callBack on
            // intermediate steps and with callBack when the workflow ends with AGREE 1.
            if (callBack)
            {
                // Checks every line before any quantity is written back.
                CheckNumber(billGuid, false);
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // LEFTN is RN minus ON on the plan line, the part of the plan still free. For example,
            // RN1 10 and ON1 3 give LEFTN1 7.
            string strSql = @"SELECT A.PN1,A.ON1,A.CN1,A.PN0,A.ON0,A.CN0,
                            B.GUID,B.BILLGUID,B.BILLID,B.MCODE,B.RN1-B.ON1 AS LEFTN1,B.RN0-B.ON0 AS LEFTN0,B.UNITFLAG,B.CONV,B.CLOSESTATE
                            FROM WM_PURCHASEPLANORDERED A
                            LEFT JOIN WM_PURCHASEPLANDETAIL B ON A.PMGUID =B.GUID
                            WHERE A.POGUID=" + SqlHelper.Parameter("POGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "POGUID", DbType.String, billGuid);
            DataSet ds = db.ExecuteDataSet(cmd);
            DataTable dt = ds.Tables[0];

            for (int i = 0; i < dt.Rows.Count; i++)
            {

                // A closed plan line blocks the order, and this test runs before any quantity
                // comparison.
                if (dt.Rows[i]["CLOSESTATE"].ToString() == "1")
                {
                    throw new Exception("采购计划单[" + dt.Rows[i]["BILLID"].ToString() + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]已关闭，不能下订单。");
                }
                int unit = Convert.ToInt32(dt.Rows[i]["UNITFLAG"]);
                // The quantity checked is the approved amount (CN) when one is set, else the
                // ordered amount (ON); UNITFLAG picks the main-unit (1) or base (0) column, so
                // both figures are compared in the same unit as the source line.
                double on = unit == (int)BillUnitFlag.MainUnit ? (dt.Rows[i]["CN1"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["ON1"]) : Convert.ToDouble(dt.Rows[i]["CN1"])) : (dt.Rows[i]["CN0"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["ON0"]) : Convert.ToDouble(dt.Rows[i]["CN0"]));
                // Rounding all three values to 6 places keeps floating-point residue from a unit
                // conversion from tipping the comparison. For example, an amount of 7 against PN
                // 10 and LEFTN 7 passes, while 8 fails because it exceeds LEFTN.
                on = BillFrameWork.Round(on, 6);
                // pn is the link's PN, read from the same set of columns as the amount, so both
                // sides are in one unit.
                double pn = unit == (int)BillUnitFlag.MainUnit ? Convert.ToDouble(dt.Rows[i]["PN1"]) : Convert.ToDouble(dt.Rows[i]["PN0"]);
                pn = BillFrameWork.Round(pn, 6);
                double leftn = unit == (int)BillUnitFlag.MainUnit ? Convert.ToDouble(dt.Rows[i]["LEFTN1"]) : Convert.ToDouble(dt.Rows[i]["LEFTN0"]);
                leftn = BillFrameWork.Round(leftn, 6);
                if (on > pn || on > leftn)
                    throw new Exception("采购计划单[" + dt.Rows[i]["BILLID"].ToString() + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]下订单数量不能超出计划数量。");
                if (callBack)
                {
                    // The written-back value is on, taken from the line's own columns. The other
                    // set is derived from the plan line's CONV.
                    double? convert = null;
                    if (dt.Rows[i]["CONV"] != DBNull.Value)
                    {
                        convert = Convert.ToDouble(dt.Rows[i]["CONV"]);
                    }
                    double? cn0 = null;
                    double cn1;
                    if (unit == (int)BillUnitFlag.MainUnit)
                    {
                        cn1 = on;
                        if (convert.HasValue)
                        {
                            cn0 = cn1 * convert.Value;
                        }
                    }
                    else
                    {
                        // On this branch CONV is required: a null CONV makes convert.Value throw
                        // InvalidOperationException.
                        cn0 = on;
                        cn1 = cn0.Value / convert.Value;
                    }
                    // These calls open their own database work outside any transaction here, so
                    // every row is checked before the first one is called back.
                    PurchasePlan pPlan = new PurchasePlan();
                    pPlan.OrderCallBack(dt.Rows[i]["GUID"].ToString(), cn1, cn0);
                    // UpdateCloseState on the plan runs once per row, so a plan with several
                    // linked rows is checked once per row.
                    pPlan.UpdateCloseState(dt.Rows[i]["BILLGUID"].ToString());
                }
            }
        }

        /// <summary>
        /// 检验数量
        /// </summary>
        public void CheckReqNumber(string billGuid, bool callBack)
        {
            // Same check and write-back as CheckNumber, but against requirement lines; Forwards
            // uses it when ORDERSOURCE is req.
            if (callBack)
            {
                // Checks every line before any quantity is written back.
                CheckReqNumber(billGuid, false);
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // Here LEFTN is CN minus ORDN of the requirement line. For example, CN1 12 and ORDN1 5
            // give LEFTN1 7, so an approved amount above 7 throws.
            string strSql = @"SELECT A.PN1,A.ON1,A.CN1,A.PN0,A.ON0,A.CN0,
                            B.GUID,B.BILLGUID,B.BILLID,B.MCODE,B.CN1-B.ORDN1 AS LEFTN1,B.CN0-B.ORDN0 AS LEFTN0,B.UNITFLAG,B.CONV,B.CLOSESTATE
                            FROM WM_PURCHASEPLANORDERED A
                            LEFT JOIN WM_REQUIREMENTDETAIL B ON A.PMGUID =B.GUID
                            WHERE A.POGUID=" + SqlHelper.Parameter("POGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "POGUID", DbType.String, billGuid);
            DataSet ds = db.ExecuteDataSet(cmd);
            DataTable dt = ds.Tables[0];

            for (int i = 0; i < dt.Rows.Count; i++)
            {

                if (dt.Rows[i]["CLOSESTATE"].ToString() == "1")
                {
                    throw new Exception("采购需求单[" + dt.Rows[i]["BILLID"].ToString() + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]已关闭，不能下订单。");
                }
                int unit = Convert.ToInt32(dt.Rows[i]["UNITFLAG"]);
                double on = unit == (int)BillUnitFlag.MainUnit ? (dt.Rows[i]["CN1"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["ON1"]) : Convert.ToDouble(dt.Rows[i]["CN1"])) : (dt.Rows[i]["CN0"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["ON0"]) : Convert.ToDouble(dt.Rows[i]["CN0"]));
                on = BillFrameWork.Round(on, 6);
                double pn = unit == (int)BillUnitFlag.MainUnit ? Convert.ToDouble(dt.Rows[i]["PN1"]) : Convert.ToDouble(dt.Rows[i]["PN0"]);
                pn = BillFrameWork.Round(pn, 6);
                double leftn = unit == (int)BillUnitFlag.MainUnit ? Convert.ToDouble(dt.Rows[i]["LEFTN1"]) : Convert.ToDouble(dt.Rows[i]["LEFTN0"]);
                leftn = BillFrameWork.Round(leftn, 6);
                if (on > pn || on > leftn)
                    throw new Exception("采购需求单[" + dt.Rows[i]["BILLID"].ToString() + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]下订单数量不能超出需求数量。");
                if (callBack)
                {
                    double? convert = null;
                    if (dt.Rows[i]["CONV"] != DBNull.Value)
                    {
                        convert = Convert.ToDouble(dt.Rows[i]["CONV"]);
                    }
                    double? cn0 = null;
                    double cn1;
                    if (unit == (int)BillUnitFlag.MainUnit)
                    {
                        cn1 = on;
                        if (convert.HasValue)
                        {
                            cn0 = cn1 * convert.Value;
                        }
                    }
                    else
                    {
                        cn0 = on;
                        cn1 = cn0.Value / convert.Value;
                    }
                    // Requirement.OrderCallBack and UpdateCloseState take the same arguments as
                    // the plan calls in CheckNumber and run one row at a time.
                    Requirement pReq = new Requirement();
                    pReq.OrderCallBack(dt.Rows[i]["GUID"].ToString(), cn1, cn0);
                    pReq.UpdateCloseState(dt.Rows[i]["BILLGUID"].ToString());
                }
            }
        }

        /// <summary>
        /// 关闭订单
        /// </summary>
        /// <param name="xmlDoc">关闭参数</param>
        /// <returns>操作结果</returns>
        public OperateResult Close(XmlDocument xmlDoc)
        {
            // Closes the order and all its lines in one transaction, whatever their STATE or
            // arrival figures. result.GUID echoes the order.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn=db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {

                    //取得参数
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    string strSql = "UPDATE WM_PURCHASEORDER SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd,dbTrans);
                    // Every line is closed, including lines that are already fully arrived or
                    // already closed.
                    strSql = "UPDATE WM_PURCHASEORDERDETAIL SET CLOSESTATE=1 WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd,dbTrans);
                    result.GUID = guid;
                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.修改, "关闭物资采购订单[" + guid + "]");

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
        /// 反关闭订单
        /// </summary>
        /// <param name="xmlDoc">关闭参数</param>
        /// <returns>操作结果</returns>
        public OperateResult Disclose(XmlDocument xmlDoc)
        {
            // Reopens an order only if at least one line is closed but not fully arrived. Those
            // lines and the header are reopened; fully arrived lines stay closed.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (DbConnection conn=db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {

                    //取得参数
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    string strSql = "SELECT * FROM WM_PURCHASEORDERDETAIL WHERE CLOSESTATE=1 AND AN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    // SELECT * through ExecuteScalar yields the first column of the first row, or
                    // null when there are no rows; only the null case matters here.
                    if (db.ExecuteScalar(cmd,dbTrans) == null)
                    {
                        // The refusal is returned as ERROR without throwing, and nothing has been
                        // written at this point.
                        result.ERROR = "该单据不能被反关闭。";
                    }
                    else
                    {
                        strSql = "UPDATE WM_PURCHASEORDER SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(cmd, "GUID", DbType.String, guid);
                        db.ExecuteNonQuery(cmd,dbTrans);
                        // The AN1<CN1 condition leaves fully arrived lines closed even though the
                        // header is now open.
                        strSql = "UPDATE WM_PURCHASEORDERDETAIL SET CLOSESTATE=0 WHERE AN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(cmd, "GUID", DbType.String, guid);
                        db.ExecuteNonQuery(cmd,dbTrans);
                        result.GUID = guid;
                        dbTrans.Commit();
                        Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.修改, "反关闭物资采购订单[" + guid + "]");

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
        /// 关闭订单明细
        /// </summary>
        /// <param name="xmlDoc">关闭参数</param>
        /// <returns>操作结果</returns>
        public OperateResult CloseMaterials(XmlDocument xmlDoc)
        {
            // Closes each listed line, then checks the header close state once.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn=db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {

                    //取得参数
                    string strGuidList = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();

                    //逐个关闭
                    string[] guids = strGuidList.Split(new char[] { ',' });
                    string guidTemp = "";
                    for (int i = 0; i < guids.Length; i++)
                    {
                        guidTemp = this.CloseMaterial(guids[i], db, dbTrans);
                    }
                    // Only the order of the last line processed is checked again, so the list is
                    // expected to hold lines of a single order.
                    this.UpdateCloseState(guidTemp, db, dbTrans);
                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.修改, "关闭物资采购订单明细[" + strGuidList + "]");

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
        /// Closes one line inside the caller's transaction and returns its order GUID. An unknown
        /// line GUID throws from ToString on the null scalar.
        /// </summary>
        public string CloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            string strSql = "UPDATE WM_PURCHASEORDERDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd,dbTrans);
            strSql = "SELECT BILLGUID FROM WM_PURCHASEORDERDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            return db.ExecuteScalar(cmd,dbTrans).ToString();
        }

        /// <summary>
        /// Same as the transactional overload, but each statement runs on its own through Database
        /// with no transaction; ArriveCallBack uses it. The header close state is not updated here.
        /// </summary>
        public string CloseMaterial(string guid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = "UPDATE WM_PURCHASEORDERDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd);
            strSql = "SELECT BILLGUID FROM WM_PURCHASEORDERDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            return db.ExecuteScalar(cmd).ToString();
        }

        /// <summary>
        /// 反关闭订单明细
        /// </summary>
        /// <param name="xmlDoc">关闭参数</param>
        /// <returns>操作结果</returns>
        public OperateResult DiscloseMaterials(XmlDocument xmlDoc)
        {
            // Counterpart of CloseMaterials: reopens each listed line, stops at the first line
            // that cannot be reopened, and rolls back all of them.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn=db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {

                    //取得参数
                    string strGuidList = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();

                    //逐个反关闭
                    string[] guids = strGuidList.Split(new char[] { ',' });
                    string guidTemp = "";
                    for (int i = 0; i < guids.Length; i++)
                    {
                        guidTemp = this.DiscloseMaterial(guids[i], db, dbTrans);
                    }
                    this.UpdateCloseState(guidTemp, db, dbTrans);
                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.修改, "反关闭物资采购订单明细[" + strGuidList + "]");

                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }

            return result;
        }

        public string DiscloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            // A line is refused if it is still open or already fully arrived (AN1 at or above
            // CN1). The message names the line by its SHOWORDER position.
            string strSql = "SELECT * FROM WM_PURCHASEORDERDETAIL WHERE (CLOSESTATE=0 OR AN1>= CN1) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            DataSet ds = db.ExecuteDataSet(cmd,dbTrans);
            if (ds.Tables[0].Rows.Count > 0)
            {
                string state = ds.Tables[0].Rows[0]["SHOWORDER"].ToString();
                throw new Exception("第" + state + "行物料不能反关闭\r\n只有状态为关闭，并且已到货数量小于审核数量的时候才能反关闭。");
            }
            else
            {
                // AN1< CN1 repeats the check above, so the update touches only a closed line that
                // is not fully arrived.
                strSql = "UPDATE WM_PURCHASEORDERDETAIL SET CLOSESTATE=0 WHERE AN1< CN1 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(cmd,dbTrans);
                strSql = "SELECT BILLGUID FROM WM_PURCHASEORDERDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                return db.ExecuteScalar(cmd,dbTrans).ToString();

            }
        }


        /// <summary>
        /// 更改订单状态
        /// </summary>
        /// <param name="guid">单据GUID</param>
        public string UpdateCloseState(string guid, Database db, DbTransaction dbTrans)
        {
            // The header is closed when none of its lines is open, and reopened otherwise. For
            // example, lines with CLOSESTATE 1, 1, 0 keep the header at 0, and all three at 1 set
            // it to 1. An order with no lines is closed.
            string strSql = "SELECT GUID FROM WM_PURCHASEORDERDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            object obj = db.ExecuteScalar(cmd,dbTrans);
            if (obj == null || obj.ToString() == "")
            {
                //全结
                strSql = "UPDATE WM_PURCHASEORDER SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                //未全结
                strSql = "UPDATE WM_PURCHASEORDER SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            // Returns the affected row count as text: 1 for an existing order, 0 for an unknown
            // GUID.
            return db.ExecuteNonQuery(cmd,dbTrans).ToString();
        }

        /// <summary>
        /// Same decision as the overload above, with each statement run on its own through Database
        /// and no transaction.
        /// </summary>
        public string UpdateCloseState(string guid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = "SELECT GUID FROM WM_PURCHASEORDERDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            object obj = db.ExecuteScalar(cmd);
            if (obj == null || obj.ToString() == "")
            {
                //全结
                strSql = "UPDATE WM_PURCHASEORDER SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                //未全结
                strSql = "UPDATE WM_PURCHASEORDER SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            return db.ExecuteNonQuery(cmd).ToString();
        }

        /// <summary>
        /// 到货回调
        /// </summary>
        /// <param name="guid">采购订单明细GUID</param>
        /// <param name="arriveNumber1">辅助到货数量</param>
        /// <param name="arriveNumber0">基本到货数量</param>
        public void ArriveCallBack(string guid, double arriveNumber1, double? arriveNumber0)
        {
            // Adds arrived quantities to one line, then decides whether to close it. The increment
            // and the close run as separate statements without a transaction, and the header close
            // state is not recomputed here.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = "";
            DbCommand cmd;
            // When no quantity for the 0 columns is given, only AN1 grows; AN0 keeps its value.
            if (arriveNumber0.HasValue)
            {
                // The increments are relative (AN1=AN1+value), so calling twice for one arrival
                // counts it twice.
                strSql = "UPDATE WM_PURCHASEORDERDETAIL SET AN1=AN1+" + SqlHelper.Parameter("AN1", SolvarixDB.Business) + ",AN0=AN0+" + SqlHelper.Parameter("AN0", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.AddInParameter(cmd, "AN1", DbType.Double, arriveNumber1);
                db.AddInParameter(cmd, "AN0", DbType.Double, arriveNumber0);
            }
            else
            {
                strSql = "UPDATE WM_PURCHASEORDERDETAIL SET AN1=AN1+" + SqlHelper.Parameter("AN1", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.AddInParameter(cmd, "AN1", DbType.Double, arriveNumber1);
            }
            db.ExecuteNonQuery(cmd);

            //读取允许订购参数
            if (Parameters.RequirementTimesOrderAllowed == 0)
            {
                CloseMaterial(guid);
            }
            else
            {
                // Otherwise the line closes only once either set of columns reaches its CN. For
                // example, CN1 10 and AN1 6 plus an arrival of 4 give 10 and close the line; an
                // arrival of 3 gives 9 and leaves it open.
                strSql = "SELECT GUID FROM WM_PURCHASEORDERDETAIL WHERE (AN1>=CN1 OR AN0>=CN0) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                object obj = db.ExecuteScalar(cmd);
                if (obj != null && obj.ToString() != "")
                {
                    CloseMaterial(guid);
                }
            }
        }

        #region 工作流
        public void BlankOut(RouteArgs args)
        {
            // Sets STATE 4 on the order. Find without a STATE filter and Query both exclude STATE
            // 4, and Delete refuses it because it is not 0.
            string guid = args.DataGuid.ToString();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string strSql = "UPDATE WM_PURCHASEORDER SET STATE=4 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd);

        }

        OperateResult IBizForm.Save(string xmlBizData)
        {
            // Parses the XML text and runs the normal SaveBill path, so CMDTYPE must be in the
            // text.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlBizData);
            return SaveBill(xmlDoc);
        }

        OperateResult IBizForm.Save(XmlDocument bizData)
        {
            return null;
        }

        bool IRouteHandle.Backwards(RouteArgs args)
        {
            // Moving backwards runs the same logic as moving forwards; the target comes from
            // args.CustomString either way.
            return Forwards(args);
        }

        bool IRouteHandle.Forwards(RouteArgs args)
        {
            return Forwards(args);
        }

        public bool Forwards(RouteArgs args)
        {
            // Applies a workflow step to the order named by args.DataGuid. The step name in
            // CustomString decides which STATE is written, and WFSTATEID and WFSTATENAME are then
            // set from CustomString and CustomStringName.
            string guid = args.DataGuid.ToString();
            string customString = args.CustomString;
            string customStringName = args.CustomStringName;
            string opinion = args.Opinion;
            string userGuid = args.UserGuid;
            string strSql = "";
            DbCommand cmd;

            try
            {
                // The statements below run one at a time without a shared transaction, so each
                // takes effect as it runs.
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);


                DataSet dsPO = this.GetBillInfo(guid);
                DataTable dtMain = dsPO.Tables[0];
                if (dtMain.Rows.Count > 0)
                {
                    string orderSource = dsPO.Tables[0].Rows[0]["ORDERSOURCE"].ToString();
                    string[] wfstatelist = Enum.GetNames(typeof(BillSysState));
                    // Only an exact BillSysState name counts as a system step; Contains and
                    // Enum.Parse compare case-sensitively. Any other string falls to the plain
                    // submit branch below.
                    if (wfstatelist.Contains(customString))
                    {
                        BillSysState state = (BillSysState)System.Enum.Parse(typeof(BillSysState), customString);
                        // End: AGREE 1, written by Audit, runs the check with write-back and sets
                        // STATE 2. Any other AGREE value, including empty, sets STATE 3 without
                        // touching quantities.
                        if (state == BillSysState.End)
                        {
                            //reason:流程完成判定是否通过审核,如否则修改状态为 审核否决,如通过则修改状态为 正常数据

                            if (dtMain.Rows[0]["AGREE"].ToString() == "1")
                            {
                                //检验数量
                                if (orderSource == "req")
                                {
                                    // CheckReqNumber and CheckNumber throw on a violation before
                                    // STATE is written, so a failed check leaves STATE unchanged
                                    // and the exception reaches the caller.
                                    this.CheckReqNumber(guid, true);
                                }
                                else
                                {
                                    this.CheckNumber(guid, true);
                                }
                                strSql = "UPDATE WM_PURCHASEORDER SET STATE=2 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            }
                            else
                            {
                                strSql = "UPDATE WM_PURCHASEORDER SET STATE=3 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            }
                            cmd = db.GetSqlStringCommand(strSql);
                            db.AddInParameter(cmd, "GUID", DbType.String, guid);
                            db.ExecuteNonQuery(cmd);
                        }
                        else if (state == BillSysState.Invalid)
                        {
                            // Invalid sets STATE 4 through BlankOut.
                            this.BlankOut(args);


                        }
                        else if (state == BillSysState.Reject)
                        {
                            //单据被退回,不修改状态


                        }
                        else
                        {
                            //检验数量

                            if (orderSource == "req")
                            {
                                // Any other system step, except Reject, checks quantities again
                                // without write-back and sets STATE 1.
                                this.CheckReqNumber(guid, false);
                            }
                            else
                            {
                                this.CheckNumber(guid, false);
                            }
                           strSql = "UPDATE WM_PURCHASEORDER SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(strSql);
                            db.AddInParameter(cmd, "GUID", DbType.String, guid);
                            db.ExecuteNonQuery(cmd);
                        }
                    }
                    else
                    {
                        //检验数量

                        if (orderSource == "req")
                        {
                            // A step name outside BillSysState is handled like an ordinary system
                            // step: a check without write-back, then STATE 1.
                            this.CheckReqNumber(guid, false);
                        }
                        else
                        {
                            this.CheckNumber(guid, false);
                        }
                        strSql = "UPDATE WM_PURCHASEORDER SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(cmd, "GUID", DbType.String, guid);
                        db.ExecuteNonQuery(cmd);
                    }

                    //更新工作流状态
                    strSql = "UPDATE WM_PURCHASEORDER SET WFSTATEID=" + SqlHelper.Parameter("WFSTATEID", SolvarixDB.Business) + ",WFSTATENAME=" + SqlHelper.Parameter("WFSTATENAME", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.AddInParameter(cmd, "WFSTATEID", DbType.String, customString);
                    db.AddInParameter(cmd, "WFSTATENAME", DbType.String, customStringName);
                    db.ExecuteNonQuery(cmd);

                    // The log uses BILLID from the header row read at the start.
                    Log.Write("[WM_PURCHASEORDER]", "物资采购订单", Log.LogType.修改, "提交物资采购订单[" + dtMain.Rows[0]["BILLID"].ToString() + "]");

                }
                else
                {
                    // A missing order throws, and the catch below rethrows it unchanged to the
                    // caller.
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
