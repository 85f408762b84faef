/*
 * Stores and processes stock transfer bills that move materials from an outgoing warehouse to an
 * incoming one. Each bill is a header row in WM_TRANSFER plus detail rows in WM_TRANSFERDETAIL,
 * linked by BILLGUID. Requests arrive as XML documents, and the XML-taking methods report failures
 * by putting the exception message into OperateResult.ERROR. Add, Update and Confirm each open one
 * transaction and share the transactional Add/Update overloads, which write the header and then
 * rebuild detail rows through AddBillMaterial. STATE drives the lifecycle: 0 while editable, 1
 * after Confirm posts stock through BillFrameWork, and back to 0 after UndoConfirm.
 */
#region Using directives

using System;
using System.Data;
using System.Xml;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Bll.Frame;
using Solvarix.SyncPlant.Common;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;

#endregion
namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// Transfer 的摘要说明
    /// </summary>
    public class Transfer : SysConfig.BillType
    {

        #region 属性


        /// <summary>
        /// These three overrides hand this bill type's settings to the BillType base class: the
        /// fixed bill code, the header table name and the column that holds the bill number.
        /// </summary>
        protected override string BillID
        {
            get { return "DBD"; }
        }

        protected override string TypeTable
        {
            get { return "WM_TRANSFER"; }
        }

        protected override string TableField
        {
            get { return "BillID"; }
        }

        #endregion 属性

        /// <功能>获取默认时间</功能>
        public DateTime GetDefaultTime()
        {
            // Falls back to the current time in three cases: no current period row, an empty end
            // date, or any step throwing, because the empty catch swallows every exception.
            DateTime defaultTime = DateTime.Now;

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // ExecuteScalar returns only the first column of the first row, so only EDATE of
                // the current period is used and APYEAR and PNO are ignored.
                string sqlCmd = "SELECT EDATE,APYEAR,PNO FROM WM_ACCOUNTPERIOD  WHERE ISCURRENT=1";
                DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                object result = db.ExecuteScalar(cmd);
                if (result != null && result.ToString() != "")
                {
                    defaultTime = Convert.ToDateTime(result);
                    // Caps the result at the present: if the current period ends in the future,
                    // the current time is returned; if it has already ended, its end date is
                    // returned.
                    if (defaultTime > DateTime.Now)
                    {
                        defaultTime = DateTime.Now;
                    }
                }
            }
            catch
            {
            }
            return defaultTime;
        }

        #region 查找

        /// <功能>查找</功能>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Builds the query text from whichever filters the request carries, binds the matching
            // parameters and returns the matching headers with both warehouse names, ordered by
            // bill number.
            OperateResult optResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Every filter is optional: a node that is absent or has empty text adds no
                // condition. The // path takes the first matching element anywhere in the
                // document.
                XmlNode bDateNode = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode eDateNode = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode whOutIDNode = xmlDoc.SelectSingleNode("//WHID_OUT");
                XmlNode whInIDNode = xmlDoc.SelectSingleNode("//WHID_IN");
                XmlNode creatorGuidNode = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode stateNode = xmlDoc.SelectSingleNode("//STATE");
                XmlNode closeStateNode = xmlDoc.SelectSingleNode("//CLOSESTATE");
                //产生查询串
                string sqlCmd = @"SELECT A.GUID, A.BILLID, A.ACCOUNTDATE, A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,
                                B.WHNAME AS WHNAME_OUT,
                                C.WHNAME AS WHNAME_IN 
                                FROM WM_TRANSFER A 
                                LEFT JOIN WM_WAREHOUSE  B ON B.WHID=A.WHID_OUT
                                LEFT JOIN WM_WAREHOUSE  C ON C.WHID=A.WHID_IN
                                WHERE 1=1 ";
                // Date bounds are written into the SQL text through SqlHelper.SqlDate rather than
                // bound. The remaining filters add named placeholders whose values are bound after
                // the text is complete.
                sqlCmd += bDateNode == null || string.IsNullOrEmpty(bDateNode.InnerText) ? "" : " AND A.ACCOUNTDATE   >=" + SqlHelper.SqlDate(bDateNode.InnerText.Trim(), SolvarixDB.Business);
                // The end bound is exclusive of the following day. For an EDATE of day D the
                // condition becomes ACCOUNTDATE < D+1, so rows stamped at any time on D, such as
                // late in the evening, are still included.
                sqlCmd += eDateNode == null || string.IsNullOrEmpty(eDateNode.InnerText) ? "" : " AND A.ACCOUNTDATE   <" + SqlHelper.SqlDate(Convert.ToDateTime(eDateNode.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                sqlCmd += whOutIDNode == null || string.IsNullOrEmpty(whOutIDNode.InnerText) ? "" : " AND A.WHID_OUT =" + SqlHelper.Parameter("WHID_OUT", SolvarixDB.Business) + " ";
                sqlCmd += whInIDNode == null || string.IsNullOrEmpty(whInIDNode.InnerText) ? "" : " AND A.WHID_IN =" + SqlHelper.Parameter("WHID_IN", SolvarixDB.Business) + " ";
                sqlCmd += creatorGuidNode == null || string.IsNullOrEmpty(creatorGuidNode.InnerText) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                sqlCmd += stateNode == null || string.IsNullOrEmpty(stateNode.InnerText) ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                // Filtering on CLOSESTATE also restricts the search to STATE=2, so a close-state
                // search never returns bills in state 0 or 1.
                sqlCmd += closeStateNode == null || string.IsNullOrEmpty(closeStateNode.InnerText) ? "" : " AND A.CLOSESTATE =" + SqlHelper.Parameter("CLOSESTATE", SolvarixDB.Business) + "  AND A.STATE=2";
                sqlCmd += " ORDER BY A.BILLID";
                // Each AddInParameter below is guarded by the same test as the clause that created
                // its placeholder. The two sets must stay in step, or the command carries a
                // placeholder without a value or a value without a placeholder.
                DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                if (whOutIDNode != null && !string.IsNullOrEmpty(whOutIDNode.InnerText))
                {
                    db.AddInParameter(cmd, "WHID_OUT", DbType.String, whOutIDNode.InnerText.Trim());
                }
                if (whInIDNode != null && !string.IsNullOrEmpty(whInIDNode.InnerText))
                {
                    db.AddInParameter(cmd, "WHID_IN", DbType.String, whInIDNode.InnerText.Trim());
                }
                if (creatorGuidNode != null && !string.IsNullOrEmpty(creatorGuidNode.InnerText))
                {
                    db.AddInParameter(cmd, "CREATORGUID", DbType.String, creatorGuidNode.InnerText.Trim());
                }
                if (stateNode != null && !string.IsNullOrEmpty(stateNode.InnerText))
                {
                    // STATE and CLOSESTATE are declared Int32 but passed as trimmed text, so the
                    // data provider does the conversion when the command runs.
                    db.AddInParameter(cmd, "STATE", DbType.Int32, stateNode.InnerText.Trim());
                }
                if (closeStateNode != null && !string.IsNullOrEmpty(closeStateNode.InnerText))
                {
                    db.AddInParameter(cmd, "CLOSESTATE", DbType.Int32, closeStateNode.InnerText.Trim());
                }
                // Each result row becomes an R element in the returned XML. Exceptions, including
                // an unparseable EDATE in Convert.ToDateTime, end up in ERROR instead of a result.
                optResult.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                optResult.ERROR = ex.Message;
            }
            return optResult;
        }

        #endregion 查找

        #region 取单

        /// <功能>获取调拨单信息</功能>
        public virtual OperateResult GetAll(XmlDocument xmlDoc)
        {
            // Returns one document holding the bill header and its detail lines, built from
            // GetBillInfo and GetBillMaterials.
            OperateResult optResult = new OperateResult();
            try
            {
                // GUID is required: if the node is missing, reading InnerText throws and the
                // message lands in ERROR.
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DataSet dsInfo = GetBillInfo(guid);
                DataSet dsMats = GetBillMaterials(guid);
                XmlDocument xmlDocInfo = new XmlDocument();
                XmlDocument xmlDocMats = new XmlDocument();
                // Header and detail sets are serialized separately, MASTER rows under Root and R
                // rows under MATS, so each part can be picked out by path below.
                xmlDocInfo.LoadXml(DataSetCast.DataSetToXml(dsInfo, "MASTER", "Root"));
                xmlDocMats.LoadXml(DataSetCast.DataSetToXml(dsMats, "R", "MATS"));
                XmlDocument xmlDocRet = new XmlDocument();
                XmlElement xmlEleRoot = xmlDocRet.CreateElement("Data");
                xmlDocRet.AppendChild(xmlEleRoot);
                XmlNode xmlNodeInfo = xmlDocInfo.SelectSingleNode("/Root/MASTER");
                XmlNode xmlNodeMats = xmlDocMats.SelectSingleNode("/MATS");
                // The result is a Data root holding the first MASTER element followed by the whole
                // MATS element with its R rows. Only the first header row is taken, even if the
                // query returned more.
                xmlEleRoot.InnerXml = xmlNodeInfo.OuterXml + xmlNodeMats.OuterXml;
                optResult.XML = xmlDocRet.OuterXml;
            }
            catch (Exception ex)
            {
                optResult.ERROR = ex.Message;
            }
            return optResult;
        }


        /// <功能>获取调拨单信息</功能>
        public virtual DataSet GetBillInfo(string billGuid)
        {
            // Each call creates its own Database object and runs outside any transaction, so it
            // sees only committed data.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The LEFT JOINs keep the header even when a warehouse ID has no match; the missing
            // name then comes back as null.
            string sqlCmd = @"SELECT A.*,
                                B.WHNAME AS WHNAME_OUT,
                                C.WHNAME AS WHNAME_IN 
                                FROM WM_TRANSFER A 
                                LEFT JOIN WM_WAREHOUSE  B ON B.WHID=A.WHID_OUT
                                LEFT JOIN WM_WAREHOUSE  C ON C.WHID=A.WHID_IN
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }


        /// <功能>获取调拨单物料信息</功能>
        public virtual DataSet GetBillMaterials(string billGuid)
        {
            // This overload runs without a transaction, so it does not see uncommitted rows of a
            // running save. Confirm instead uses the overload that takes dbTrans, which reads
            // detail rows written earlier in the same transaction.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Rows come back in SHOWORDER, the 1-based line position assigned at insert time. The
            // material join adds MP, AP, PP and BATCHFLAG by MGUID, and four warehouse joins name
            // the outgoing and incoming warehouses and positions.
            string sqlCmd = @"SELECT A.*,F.MP,F.AP,F.PP,F.BATCHFLAG,
                                B.WHNAME AS WHNAME_OUT,
                                C.WHNAME AS WHNAME_IN,
                                D.WHNAME AS WHPOSNAME_OUT,
                                E.WHNAME AS WHPOSNAME_IN 
                                FROM WM_TRANSFERDETAIL A 
                                LEFT JOIN WM_WAREHOUSE B ON B.WHID=A.WHID_OUT
                                LEFT JOIN WM_WAREHOUSE C ON C.WHID=A.WHID_IN
                                LEFT JOIN WM_WAREHOUSE D ON D.WHID=A.WHPOSID_OUT
                                LEFT JOIN WM_WAREHOUSE E ON E.WHID=A.WHPOSID_IN
                                LEFT JOIN WM_MATCODE F ON A.MGUID=F.GUID
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY A.SHOWORDER";
            DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }


        /// <功能>获取调拨单物料信息</功能>
        public virtual DataSet GetBillMaterials(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Same query as the overload above, except that BATCHFLAG is not selected.
            string sqlCmd = @"SELECT A.*,F.MP,F.AP,F.PP,
                                B.WHNAME AS WHNAME_OUT,
                                C.WHNAME AS WHNAME_IN,
                                D.WHNAME AS WHPOSNAME_OUT,
                                E.WHNAME AS WHPOSNAME_IN 
                                FROM WM_TRANSFERDETAIL A 
                                LEFT JOIN WM_WAREHOUSE B ON B.WHID=A.WHID_OUT
                                LEFT JOIN WM_WAREHOUSE C ON C.WHID=A.WHID_IN
                                LEFT JOIN WM_WAREHOUSE D ON D.WHID=A.WHPOSID_OUT
                                LEFT JOIN WM_WAREHOUSE E ON E.WHID=A.WHPOSID_IN
                                LEFT JOIN WM_MATCODE F ON A.MGUID=F.GUID
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY A.SHOWORDER";
            DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            // Executing on dbTrans uses the caller's open connection, so rows inserted earlier in
            // the same transaction are included.
            return db.ExecuteDataSet(cmd, dbTrans);
        }


        #endregion 取单

        #region 删除

        /// <功能>删除</功能>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            OperateResult optResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The header and details are removed in one transaction, so a failure between the two
            // deletes leaves both in place after the rollback.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTran = conn.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    string checkCmd = "SELECT STATE FROM WM_TRANSFER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(checkCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    // The state is read inside the transaction before anything is deleted. A
                    // missing or empty result is reported as already gone, and any state other
                    // than 0 is refused.
                    object result = db.ExecuteScalar(cmd, dbTran);
                    if (result == null || result.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    // The state is compared as text, so only a value that prints as "0" counts as
                    // still editable.
                    if (result.ToString() != "0")
                    {
                        throw new Exception("单据已提交，不能删除。");
                    }
                    checkCmd = "DELETE WM_TRANSFER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(checkCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTran);
                    // Details are deleted after the header, both on dbTran, and none of the
                    // changes are visible to other connections until the commit.
                    DeleteBillMaterials(guid, db, dbTran);
                    dbTran.Commit();
                    // The log entry is written only after a successful commit.
                    Log.Write("[WM_TRANSFER]", "物资调拨单", Log.LogType.DELETE, "删除物资调拨单[" + guid + "]");
                }
                catch (Exception ex)
                {
                    optResult.ERROR = ex.Message;
                    // Any failure, including both state checks and a missing GUID node, is rolled
                    // back and reported through ERROR.
                    dbTran.Rollback();
                }
            }
            return optResult;
        }


        /// <功能>删除调拨单物料信息</功能>
        public void DeleteBillMaterials(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every detail row of the bill on the caller's transaction; a bill with no
            // details is not an error. Update relies on this to clear old lines before inserting
            // the new ones.
            string sqlCmd = "DELETE FROM WM_TRANSFERDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("guid", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(cmd, "guid", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        #endregion 删除

        #region 新增

        /// <功能>新增</功能>
        public OperateResult Add(XmlDocument xmlDoc)
        {
            // Wraps the transactional Add overload: it opens a connection, commits on success and
            // returns the new GUID, the bill number and the stamp.
            OperateResult optResult = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // One transaction covers the header insert and every detail insert. On any
                    // exception it is rolled back and the exception is rethrown to the outer
                    // catch, which turns it into ERROR.
                    DbTransaction dbTran = conn.BeginTransaction();
                    try
                    {
                        string billGuid, billID, timeStamp;
                        Add(xmlDoc, db, dbTran, out billGuid, out billID, out timeStamp);
                        dbTran.Commit();
                        optResult.GUID = billGuid;
                        // CUSTOMERINFO carries the bill number, which may have been generated
                        // inside the transaction rather than sent by the caller.
                        optResult.CUSTOMERINFO = billID;
                        optResult.UPDATESTAMP = timeStamp;
                        Log.Write("WM_TRANSFER", "物资调拨单", Log.LogType.NEW, "新增调拨单[" + optResult.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                optResult.ERROR = ex.Message;
            }
            return optResult;
        }


        /// <功能>新增</功能>
        public void Add(XmlDocument xmlDoc, Database db, DbTransaction dbTran, out string billGuid, out string billID, out string timeStamp)
        {
            // Header fields are read only from direct children of the Data root, while detail
            // lines are taken from any R element under MATS further down.
            XmlNode billIDNode = xmlDoc.SelectSingleNode("/Data/BILLID");
            XmlNode accountDateNode = xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE");
            XmlNode whIDOutNode = xmlDoc.SelectSingleNode("/Data/WHID_OUT");
            XmlNode whIDInNode = xmlDoc.SelectSingleNode("/Data/WHID_IN");
            XmlNode remarkNode = xmlDoc.SelectSingleNode("/Data/REMARK");
            billID = "";
            // When the base AutoCode returns 0, the caller's BILLID is used and its node must
            // exist. Any other value makes GenerateCode produce the number on this transaction.
            if (AutoCode() == 0)
            {
                billID = billIDNode.InnerText.Trim();
            }
            else
            {
                billID = GenerateCode(db, dbTran);
            }
            string checkCmd = "SELECT BILLID FROM WM_TRANSFER WHERE BILLID=" + SqlHelper.Parameter("BILLID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(checkCmd);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            // ExecuteScalar returns null when no row matches, so a non-null result means the
            // number is already used and the whole request fails.
            object result = db.ExecuteScalar(cmd, dbTran);
            if (result != null)
            {
                throw new Exception("单据编号已存在。");
            }
            int accountYear, accountMonth;
            DateTime accountDate = Convert.ToDateTime(accountDateNode.InnerText);
            // CheckAccountDate receives the parsed date on this transaction and returns the
            // account year and month that are stored with the header.
            WM.BaseData.AccountPeriod.CheckAccountDate(accountDate, db, dbTran, out accountYear, out accountMonth);
            //检查调拨部门是否处于可用状态'
            WM.BaseData.Warehouse.CheckStateAndRight(whIDOutNode.InnerText, whIDInNode.InnerText, true, db, dbTran);
            // ToString("N") gives 32 hex digits without hyphens, upper-cased here; detail rows use
            // the same format.
            billGuid = Guid.NewGuid().ToString("N").ToUpper();
            DateTime dtNow = DateTime.Now;
            string sqlCmd = "INSERT INTO WM_TRANSFER(GUID,BILLID,ACCOUNTYEAR,ACCOUNTMONTH,ACCOUNTDATE,WHID_OUT,WHID_IN,STATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,REMARK,UPDATESTAMP) VALUES (" +
                SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("BILLID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("WHID_OUT", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("WHID_IN", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("STATE", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ")";
            cmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int32, accountYear);
            db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int32, accountMonth);
            db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, accountDate);
            db.AddInParameter(cmd, "WHID_OUT", DbType.String, whIDOutNode.InnerText);
            db.AddInParameter(cmd, "WHID_IN", DbType.String, whIDInNode.InnerText);
            // New bills start in state 0, the state that Delete requires and that Update's check
            // lets through.
            db.AddInParameter(cmd, "STATE", DbType.Int32, 0);
            db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
            db.AddInParameter(cmd, "CREATORID", DbType.String, Login.Username);
            db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.PersonName);
            db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, dtNow);
            db.AddInParameter(cmd, "REMARK", DbType.String, remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText) ? null : remarkNode.InnerText.Trim());
            // The stamp is the current time as an OLE Automation date. The same value is returned
            // as text, so the caller's copy matches the row for the next base-class timestamp
            // check.
            db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
            db.ExecuteNonQuery(cmd, dbTran);
            //保存
            XmlNodeList matNodeList = xmlDoc.SelectNodes("//MATS//R");
            // Lines are numbered from 1 in document order. An empty MATS saves a header with no
            // detail rows.
            for (int i = 0; i < matNodeList.Count; i++)
            {
                AddBillMaterial(billGuid, billID, i + 1, matNodeList.Item(i), db, dbTran);
            }
            timeStamp = dtNow.ToOADate().ToString();
        }


        /// <功能>新增调拨单物料信息</功能>
        public void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            // Each detail row gets a new GUID, so every save of a bill gives its lines new detail
            // IDs.
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            XmlNode munitNode = matNode.SelectSingleNode("MUNIT");
            XmlNode unitFlagNode = matNode.SelectSingleNode("UNITFLAG");
            XmlNode nNode = matNode.SelectSingleNode("N");
            XmlNode planpNode = matNode.SelectSingleNode("PLANP");
            XmlNode mNode = matNode.SelectSingleNode("M");
            XmlNode whIDOutNode = matNode.SelectSingleNode("WHID_OUT");
            XmlNode whPosIDOutNode = matNode.SelectSingleNode("WHPOSID_OUT");
            XmlNode matBatchOutNode = matNode.SelectSingleNode("MATBATCH_OUT");
            XmlNode whIDInNode = matNode.SelectSingleNode("WHID_IN");
            XmlNode whPosIDInNode = matNode.SelectSingleNode("WHPOSID_IN");
            XmlNode matBatchInNode = matNode.SelectSingleNode("MATBATCH_IN");
            XmlNode remarkNode = matNode.SelectSingleNode("REMARK");
            //从matNode取非基本列的数据
            XmlNode mGuidNode = matNode.SelectSingleNode("MGUID");
            XmlNode mCodeNode = matNode.SelectSingleNode("MCODE");
            XmlNode mNameNode = matNode.SelectSingleNode("MNAME");
            XmlNode specsNode = matNode.SelectSingleNode("SPECS");
            XmlNode materialNode = matNode.SelectSingleNode("MATERIAL");
            XmlNode imageCodeNode = matNode.SelectSingleNode("IMAGECODE");
            XmlNode equipGuidNode = matNode.SelectSingleNode("EQUIPGUID");
            XmlNode equipNameNode = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode equipModelNode = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode equipCodeNode = matNode.SelectSingleNode("EQUIPCODE");
            XmlNode msidNode = matNode.SelectSingleNode("MSID");
            XmlNode isCurrentMatNode = matNode.SelectSingleNode("ISCURRENTMAT");
            XmlNode mainunitNode = matNode.SelectSingleNode("MAINUNIT");
            XmlNode assunitNode = matNode.SelectSingleNode("ASSUNIT");
            XmlNode convNode = matNode.SelectSingleNode("CONV");
            XmlNode addedtaxNode = matNode.SelectSingleNode("ADDEDTAX");

            // isByConv is true only when CONV has non-blank text; it decides whether the
            // accounting-unit values are derived in the management-unit branch.
            bool isByConv = convNode != null && !string.IsNullOrEmpty(convNode.InnerText.Trim());
            // Both warehouses are required on every line. The message includes showOrder so the
            // user can find the failing row.
            if (whIDOutNode == null || string.IsNullOrEmpty(whIDOutNode.InnerText))
            {
                throw new Exception("第" + showOrder + "行物料调出仓库属性未设置。");
            }
            if (whIDInNode == null || string.IsNullOrEmpty(whIDInNode.InnerText))
            {
                throw new Exception("第" + showOrder + "行物料调入仓库属性未设置。");
            }
            // Positions are required and checked only when the system parameter equals 1.
            // Otherwise the WHPOSID values are stored as sent, or as null.
            if (1 == SysConfig.Parameters.WarehousePositionUsed) //启用仓位
            {
                //判断调出仓位
                if (whPosIDOutNode == null || string.IsNullOrEmpty(whPosIDOutNode.InnerText))
                {
                    throw new Exception("第" + showOrder + "行物料调出库位属性未设置。");
                }
                //判断调入仓位
                if (whPosIDInNode == null || string.IsNullOrEmpty(whPosIDInNode.InnerText))
                {
                    throw new Exception("第" + showOrder + "行物料调入库位属性未设置。");
                }
                WM.BaseData.Warehouse.CheckPosition(whPosIDOutNode.InnerText, showOrder, db, dbTrans);
                WM.BaseData.Warehouse.CheckPosition(whPosIDInNode.InnerText, showOrder, db, dbTrans);
            }

            double? num0, price0, fn0, fp0, pn1, pp1, pm, dm, nP;
            
            num0 = null; price0 = null; fn0 = null; fp0 = null;
            pn1 = null; pp1 = null; pm = null; dm = null;

            // nP is the line amount M rounded to two decimals, and it is stored as FM. M is
            // required; a missing node throws.
            nP = BillFrameWork.Round(Convert.ToDouble(mNode.InnerText), 2);

            // UNITFLAG "1" means N is given in the management unit (stored in N1/FP1). Any other
            // text means N is in the accounting unit (N0/FP0), and the other unit is derived
            // through CONV.
            if ("1" == unitFlagNode.InnerText)//物料管理单位
            {

                fn0 = Convert.ToDouble(nNode.InnerText);
                // Double division does not throw: an N of 0 gives an infinite price, or NaN when
                // the amount is also 0.
                fp0 = nP / fn0;

                if (isByConv)
                {
                    // Example: N 10, M 123.46 and CONV 5 give fn0 10, fp0 12.346, num0 50 and
                    // price0 2.4692. Without CONV, num0 and price0 stay null and are stored as
                    // null.
                    num0 = fn0 * Convert.ToDouble(convNode.InnerText);
                    price0 = fp0 / Convert.ToDouble(convNode.InnerText);
                }

            }
            else
            {
                // This branch requires CONV: a missing node throws NullReferenceException and
                // blank text throws FormatException, which fails the whole save. Example: N 50, M
                // 123.46 and CONV 5 give price0 2.4692, fn0 10 and fp0 12.346.
                num0 = Convert.ToDouble(nNode.InnerText); //核算单位数量
                price0 = nP / num0;
                fn0 = num0.Value / Convert.ToDouble(convNode.InnerText);
                fp0 = price0.Value * Convert.ToDouble(convNode.InnerText);
            }

            // The planned amount uses the management-unit quantity. Example: PLANP 12 and fn0 10
            // give pm 120 and dm = 123.46 - 120 = 3.46. Without PLANP, pp1, pn1, pm and dm stay
            // null.
            if (planpNode != null && !string.IsNullOrEmpty(planpNode.InnerText)) //有计划价,则默认采用计划价
            {
                pp1 = Convert.ToDouble(planpNode.InnerText);
                if (isByConv)
                {
                    if (pp1 != null)
                    {
                        // PP0 holds the plan price per accounting unit, PLANP divided by CONV, and
                        // is set only when CONV is present. Example: PLANP 12 and CONV 5 give 2.4.
                        pn1 = Convert.ToDouble(pp1 / Convert.ToDouble(convNode.InnerText));
                    }
                }
                
                pm = BillFrameWork.Round(fn0.Value * pp1.Value, 2);
                dm = nP - pm;
            }

            #region 添加物料
            //增加进入调拨单物料信息
            string sqlCmd = @"INSERT INTO WM_TRANSFERDETAIL
                (GUID,BILLGUID,BILLID,SHOWORDER,              
                MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,
                MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,
                MUNIT,UNITFLAG,N1,N0,FP1,FP0,PP1,PP0,FM,PM,DM,
                WHID_OUT,WHPOSID_OUT,MATBATCH_OUT,WHID_IN,WHPOSID_IN,MATBATCH_IN,REMARK) VALUES (" +
                SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("BILLID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + "," +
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
                SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("N1", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("N0", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("FP1", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("FP0", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("PP1", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("PP0", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("FM", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("PM", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("DM", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("WHID_OUT", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("WHPOSID_OUT", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("MATBATCH_OUT", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("WHID_IN", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("WHPOSID_IN", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("MATBATCH_IN", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";
            // Each placeholder name must match its AddInParameter name exactly. The equipment
            // fields use the EUQIP spelling on both sides, so they still pair with the EQUIP
            // columns by position.
            DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "SHOWORDER", DbType.Int32, showOrder);
            // Optional text fields are trimmed when present and become null when the node is
            // absent or empty.
            db.AddInParameter(cmd, "MGUID", DbType.String, mGuidNode == null || string.IsNullOrEmpty(mGuidNode.InnerText) ? null : mGuidNode.InnerText.Trim());
            db.AddInParameter(cmd, "MCODE", DbType.String, mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText) ? null : mCodeNode.InnerText.Trim());
            db.AddInParameter(cmd, "MNAME", DbType.String, mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText) ? null : mNameNode.InnerText.Trim());
            db.AddInParameter(cmd, "SPECS", DbType.String, specsNode == null || string.IsNullOrEmpty(specsNode.InnerText) ? null : specsNode.InnerText.Trim());
            db.AddInParameter(cmd, "MATERIAL", DbType.String, materialNode == null || string.IsNullOrEmpty(materialNode.InnerText) ? null : materialNode.InnerText.Trim());
            db.AddInParameter(cmd, "IMAGECODE", DbType.String, imageCodeNode == null || string.IsNullOrEmpty(imageCodeNode.InnerText) ? null : imageCodeNode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPGUID", DbType.String, equipGuidNode == null || string.IsNullOrEmpty(equipGuidNode.InnerText) ? null : equipGuidNode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPCODE", DbType.String, equipCodeNode == null || string.IsNullOrEmpty(equipCodeNode.InnerText) ? null : equipCodeNode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPNAME", DbType.String, equipNameNode == null || string.IsNullOrEmpty(equipNameNode.InnerText) ? null : equipNameNode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPMODEL", DbType.String, equipModelNode == null || string.IsNullOrEmpty(equipModelNode.InnerText) ? null : equipModelNode.InnerText.Trim());
            db.AddInParameter(cmd, "MSID", DbType.String, msidNode == null || string.IsNullOrEmpty(msidNode.InnerText) ? null : msidNode.InnerText.Trim());
            db.AddInParameter(cmd, "ISCURRENTMAT", DbType.Int32, isCurrentMatNode == null || string.IsNullOrEmpty(isCurrentMatNode.InnerText) ? null : isCurrentMatNode.InnerText.Trim());
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, mainunitNode == null || string.IsNullOrEmpty(mainunitNode.InnerText) ? null : mainunitNode.InnerText.Trim());
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, assunitNode == null || string.IsNullOrEmpty(assunitNode.InnerText) ? null : assunitNode.InnerText.Trim());
            db.AddInParameter(cmd, "CONV", DbType.Double, convNode == null || string.IsNullOrEmpty(convNode.InnerText) ? null : convNode.InnerText.Trim());
            db.AddInParameter(cmd, "ADDEDTAX", DbType.Double, addedtaxNode == null || string.IsNullOrEmpty(addedtaxNode.InnerText) ? null : addedtaxNode.InnerText.Trim());
            db.AddInParameter(cmd, "MUNIT", DbType.String, mainunitNode == null || string.IsNullOrEmpty(mainunitNode.InnerText) ? null : mainunitNode.InnerText.Trim());
            db.AddInParameter(cmd, "UNITFLAG", DbType.Int32, unitFlagNode == null || string.IsNullOrEmpty(unitFlagNode.InnerText) ? null : unitFlagNode.InnerText.Trim());
            // Column mapping: N1 and FP1 take the management-unit quantity and price, N0 and FP0
            // the accounting-unit ones, and PP1 and PP0 the plan price per management and per
            // accounting unit.
            db.AddInParameter(cmd, "N1", DbType.Double, fn0);
            db.AddInParameter(cmd, "N0", DbType.Double, num0);                    
            db.AddInParameter(cmd, "FP1", DbType.Double, fp0);   
            db.AddInParameter(cmd, "FP0", DbType.Double, price0);                 
            db.AddInParameter(cmd, "PP1", DbType.Double, pp1);                    
            db.AddInParameter(cmd, "PP0", DbType.Double, pn1);                    
            db.AddInParameter(cmd, "FM", DbType.Double, nP);              
            db.AddInParameter(cmd, "PM", DbType.Double, pm);              
            db.AddInParameter(cmd, "DM", DbType.Double, dm);              //差额
            db.AddInParameter(cmd, "WHID_OUT", DbType.String, whIDOutNode == null || string.IsNullOrEmpty(whIDOutNode.InnerText) ? null : whIDOutNode.InnerText.Trim());
            db.AddInParameter(cmd, "WHPOSID_OUT", DbType.String, whPosIDOutNode == null || string.IsNullOrEmpty(whPosIDOutNode.InnerText) ? null : whPosIDOutNode.InnerText.Trim());
            db.AddInParameter(cmd, "MATBATCH_OUT", DbType.String, matBatchOutNode == null || string.IsNullOrEmpty(matBatchOutNode.InnerText) ? null : matBatchOutNode.InnerText.Trim());
            db.AddInParameter(cmd, "WHID_IN", DbType.String, whIDInNode == null || string.IsNullOrEmpty(whIDInNode.InnerText) ? null : whIDInNode.InnerText.Trim());
            db.AddInParameter(cmd, "WHPOSID_IN", DbType.String, whPosIDInNode == null || string.IsNullOrEmpty(whPosIDInNode.InnerText) ? null : whPosIDInNode.InnerText.Trim());
            db.AddInParameter(cmd, "MATBATCH_IN", DbType.String, matBatchInNode == null || string.IsNullOrEmpty(matBatchInNode.InnerText) ? null : matBatchInNode.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String, remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText) ? null : remarkNode.InnerText.Trim());
            // Runs on the caller's transaction, so a failure on any line aborts the entire bill
            // save.
            db.ExecuteNonQuery(cmd, dbTrans);
            #endregion 添加物料
        }


        #endregion 新增

        #region 修改

        /// <功能>修改</功能>
        public OperateResult Update(XmlDocument xmlDoc)
        {
            OperateResult optResult = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Follows the same pattern as Add: one transaction, rollback and rethrow on
                    // failure, and the new stamp returned for the caller's next edit.
                    DbTransaction dbTran = conn.BeginTransaction();
                    try
                    {
                        string billGuid, billID, timeStamp;
                        Update(xmlDoc, db, dbTran, out billGuid, out billID, out timeStamp);
                        dbTran.Commit();
                        optResult.GUID = billGuid;
                        optResult.CUSTOMERINFO = billID;
                        optResult.UPDATESTAMP = timeStamp;
                        Log.Write("WM_TRANSFER", "物资调拨单", Log.LogType.EDIT, "修改调拨单[" + optResult.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                optResult.ERROR = ex.Message;
            }
            return optResult;
        }


        /// <功能>修改</功能>
        public void Update(XmlDocument xmlDoc, Database db, DbTransaction dbTran, out string billGuid, out string billID, out string timeStamp)
        {
            // GUID, BILLID and UPDATESTAMP are required, and a missing node throws before anything
            // is written. BILLID is used only for the detail rows, because the header UPDATE does
            // not set it.
            billGuid = xmlDoc.SelectSingleNode("/Data/GUID").InnerText.Trim();
            billID = xmlDoc.SelectSingleNode("/Data/BILLID").InnerText.Trim();
            double dbOldStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("/Data/UPDATESTAMP").InnerText);
            XmlNode accountDateNode = xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE");
            XmlNode whIDOutNode = xmlDoc.SelectSingleNode("/Data/WHID_OUT");
            XmlNode whIDInNode = xmlDoc.SelectSingleNode("/Data/WHID_IN");
            XmlNode remarkNode = xmlDoc.SelectSingleNode("/Data/REMARK");
            //检查时间
            base.CheckTimeStamp(billGuid, dbOldStamp, db, dbTran);
            // The caller's last stamp has already gone through the base-class check before this
            // state query and before any write.
            string stateCmd = "SELECT STATE FROM WM_TRANSFER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand stateQuery = db.GetSqlStringCommand(stateCmd);
            db.AddInParameter(stateQuery, "GUID", DbType.String, billGuid);
            object stateResult = db.ExecuteScalar(stateQuery, dbTran);
            // Only a non-empty, non-zero state blocks the edit; a missing row or an empty state
            // passes this check.
            if (stateResult != null && !string.IsNullOrEmpty(stateResult.ToString()) && stateResult.ToString() != "0")
            {
                throw new Exception("单据已提交，不能修改。");
            }
            int accountYear, accountMonth;
            DateTime accountDate = Convert.ToDateTime(accountDateNode.InnerText);
            WM.BaseData.AccountPeriod.CheckAccountDate(accountDate, db, dbTran, out accountYear, out accountMonth);
            //检查调拨部门是否处于可用状态'
            WM.BaseData.Warehouse.CheckStateAndRight(whIDOutNode.InnerText, whIDInNode.InnerText, true, db, dbTran);
            // One dtNow value is both written as the new stamp and returned, so the caller's copy
            // matches the row exactly.
            DateTime dtNow = DateTime.Now;

            //修改
            string sqlCmd = "UPDATE WM_TRANSFER SET  ACCOUNTYEAR=" + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + ", ACCOUNTMONTH=" + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) +
                ", ACCOUNTDATE=" + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ", WHID_OUT = " + SqlHelper.Parameter("WHID_OUT", SolvarixDB.Business) + ", WHID_IN=" + SqlHelper.Parameter("WHID_IN", SolvarixDB.Business) +
                ", REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ", UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            // The header UPDATE touches account period, date, warehouses, remark and stamp. STATE,
            // the creator fields and BILLID keep their stored values.
            DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int32, accountYear);
            db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int32, accountMonth);
            db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, accountDate);
            db.AddInParameter(cmd, "WHID_OUT", DbType.String, whIDOutNode.InnerText);
            db.AddInParameter(cmd, "WHID_IN", DbType.String, whIDInNode.InnerText);
            db.AddInParameter(cmd, "REMARK", DbType.String, remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText) ? null : remarkNode.InnerText.Trim());
            db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
            db.ExecuteNonQuery(cmd, dbTran);
            //删除物料
            DeleteBillMaterials(billGuid, db, dbTran);
            //保存
            XmlNodeList matNodeList = xmlDoc.SelectNodes("//MATS//R");
            // Details are replaced wholesale: all old rows were deleted just above, and the XML
            // lines are inserted again with new GUIDs and a fresh 1-based order.
            for (int i = 0; i < matNodeList.Count; i++)
            {
                AddBillMaterial(billGuid, billID, i + 1, matNodeList.Item(i), db, dbTran);
            }
            timeStamp = dtNow.ToOADate().ToString();
        }


        #endregion 修改

        #region 确认

        /// <功能>确认</功能>
        public OperateResult Confirm(XmlDocument xmlDoc)
        {
            OperateResult optResult = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // A missing or blank GUID means the bill has never been saved, so it is
                    // inserted first; otherwise it is updated. Either way, the header and details
                    // are written in this same transaction before stock is posted.
                    DbTransaction dbTran = conn.BeginTransaction();
                    try
                    {
                        XmlNode guidNode = xmlDoc.SelectSingleNode("/Data/GUID");
                        XmlNode timeStampNode = xmlDoc.SelectSingleNode("/Data/UPDATESTAMP");
                        string billGuid, billID, timeStamp;
                        if (guidNode == null || string.IsNullOrEmpty(guidNode.InnerText.Trim()))
                        {
                            Add(xmlDoc, db, dbTran, out billGuid, out billID, out timeStamp);
                        }
                        else
                        {
                            string checkCmd = "SELECT STATE FROM WM_TRANSFER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            DbCommand chkCmd = db.GetSqlStringCommand(checkCmd);
                            db.AddInParameter(chkCmd, "GUID", DbType.String, guidNode.InnerText);
                            object result = db.ExecuteScalar(chkCmd, dbTran);
                            // State 1 gets its own message here. Update refuses any other non-zero
                            // state, so confirmation goes on only from state 0 or a missing row.
                            if (result != null && !string.IsNullOrEmpty(result.ToString()) && Convert.ToInt32(result) == 1)
                            {
                                throw new Exception("此单据已确认。");
                            }
                            Update(xmlDoc, db, dbTran, out billGuid, out billID, out timeStamp);
                        }
                        //获取记账参数
                        BillArg billArgOut = new BillArg();
                        // The outgoing and incoming arguments share the account date and remark
                        // and differ only in warehouse. A missing REMARK becomes an empty string.
                        billArgOut.AccountDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE").InnerText);
                        XmlNode remarkNode = xmlDoc.SelectSingleNode("/Data/REMARK");
                        billArgOut.Remark = remarkNode == null ? "" : remarkNode.InnerText.Trim();
                        billArgOut.WHID = xmlDoc.SelectSingleNode("/Data/WHID_OUT").InnerText.Trim();


                        BillArg billArgIn = new BillArg();
                        billArgIn.AccountDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE").InnerText);
                        billArgIn.Remark = remarkNode == null ? "" : remarkNode.InnerText.Trim();
                        billArgIn.WHID = xmlDoc.SelectSingleNode("/Data/WHID_IN").InnerText.Trim();

                        // Details are read back from the database on dbTran rather than from the
                        // XML, so posting uses the stored quantities and prices derived by
                        // AddBillMaterial.
                        DataTable dtbBill = GetBillMaterials(billGuid, db, dbTran).Tables[0];
                        BillMaterial billMatInfo, billMatInfoIn;
                        foreach (DataRow drDetail in dtbBill.Rows)
                        {
                            billMatInfo = new BillMaterial();
                            billMatInfoIn = new BillMaterial();
                            billMatInfo.ShowOrder = Convert.ToInt32(drDetail["SHOWORDER"]);
                            billMatInfo.MGuid = Convert.ToString(drDetail["MGUID"]);
                            billMatInfo.UnitFlag = DBNull.Value == drDetail["UNITFLAG"] ? 0 : Convert.ToInt32(drDetail["UNITFLAG"]);
                            if (1 == billMatInfo.UnitFlag && null != billMatInfo.UnitFlag)
                            {
                                billMatInfo.N = Convert.ToDouble(drDetail["N1"]);
                                billMatInfo.P = Convert.ToDouble(drDetail["FP1"]);

                            }
                            else
                            {
                                billMatInfo.N = Convert.ToDouble(drDetail["N0"]);
                                billMatInfo.P = Convert.ToDouble(drDetail["FP0"]);
                            }

                            billMatInfo.FM = BillFrameWork.Round(Convert.ToDouble(drDetail["FM"]), 2);

                            // The outgoing line takes the _OUT warehouse, position and batch. A
                            // missing batch becomes an empty string, while a missing position
                            // leaves WHPosID unset.
                            billMatInfo.WHID = drDetail["WHID_OUT"].ToString();
                            if (DBNull.Value != drDetail["WHPOSID_OUT"])
                            {
                                billMatInfo.WHPosID = drDetail["WHPOSID_OUT"].ToString();
                            }


                            if (DBNull.Value != drDetail["MATBATCH_OUT"])
                            {
                                billMatInfo.MatBatch = drDetail["MATBATCH_OUT"].ToString();
                            }
                            else
                            {
                                billMatInfo.MatBatch = "";
                            }
                            if (DBNull.Value != drDetail["REMARK"])
                            {
                                billMatInfo.Remark = drDetail["REMARK"].ToString();
                            }
                            // OBID and OBDID link each posted line back to the bill and to its own
                            // detail row.
                            billMatInfo.OBID = drDetail["BILLGUID"].ToString();
                            billMatInfo.OBDID = drDetail["GUID"].ToString();

                            // The incoming line mirrors the outgoing one but uses the _IN columns;
                            // both share the same quantity, price and FM amount.
                            billMatInfoIn.ShowOrder = Convert.ToInt32(drDetail["SHOWORDER"]);
                            billMatInfoIn.MGuid = Convert.ToString(drDetail["MGUID"]);
                            billMatInfoIn.UnitFlag = DBNull.Value == drDetail["UNITFLAG"] ? 0 : Convert.ToInt32(drDetail["UNITFLAG"]);
                            if (1 == billMatInfoIn.UnitFlag && null != billMatInfoIn.UnitFlag)
                            {
                                billMatInfoIn.N = Convert.ToDouble(drDetail["N1"]);
                                billMatInfoIn.P = Convert.ToDouble(drDetail["FP1"]);

                            }
                            else
                            {
                                billMatInfoIn.N = Convert.ToDouble(drDetail["N0"]);
                                billMatInfoIn.P = Convert.ToDouble(drDetail["FP0"]);
                            }

                            billMatInfoIn.FM = BillFrameWork.Round(Convert.ToDouble(drDetail["FM"]), 2);
                            billMatInfoIn.WHID = drDetail["WHID_IN"].ToString();
                            if (DBNull.Value != drDetail["WHPOSID_IN"])
                            {
                                billMatInfoIn.WHPosID = drDetail["WHPOSID_IN"].ToString();
                            }
                            if (DBNull.Value != drDetail["MATBATCH_IN"])
                            {
                                billMatInfoIn.MatBatch = drDetail["MATBATCH_IN"].ToString();
                            }
                            else
                            {
                                billMatInfoIn.MatBatch = "";
                            }
                            if (DBNull.Value != drDetail["REMARK"])
                            {
                                billMatInfoIn.Remark = drDetail["REMARK"].ToString();
                            }
                            billMatInfoIn.OBID = drDetail["BILLGUID"].ToString();
                            billMatInfoIn.OBDID = drDetail["GUID"].ToString();
                            if (DBNull.Value != drDetail["WHPOSID_IN"])
                            {
                                billMatInfoIn.WHPosID = drDetail["WHPOSID_IN"].ToString();
                            }
                            if (DBNull.Value != drDetail["MATBATCH_IN"])
                            {
                                billMatInfoIn.MatBatch = drDetail["MATBATCH_IN"].ToString();
                            }
                            else
                            {
                                billMatInfoIn.MatBatch = "";
                            }
                            // Each detail row adds one entry to both lists, in SHOWORDER order.
                            billArgOut.BillMaterials.Add(billMatInfo);
                            billArgIn.BillMaterials.Add(billMatInfoIn);

                        }
                        // Stock is posted before the state flag is set. Both run on dbTran, so a
                        // posting failure leaves the bill unconfirmed after the rollback.
                        BillFrameWork.TransferStockConfirm(billGuid, billArgOut, billArgIn, db, dbTran);
                        string sqlCmd = "UPDATE WM_TRANSFER SET STATE=1 WHERE  GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                        db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                        // Setting STATE=1 does not change UPDATESTAMP, so the stamp returned from
                        // Add or Update stays valid for a later UndoConfirm.
                        db.ExecuteNonQuery(cmd, dbTran);
                        dbTran.Commit();
                        optResult.GUID = billGuid;
                        optResult.CUSTOMERINFO = billID;
                        optResult.UPDATESTAMP = timeStamp;
                        Log.Write("WM_TRANSFER", "物资调拨单", Log.LogType.EDIT, "确认调拨单[" + optResult.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                optResult.ERROR = ex.Message;
            }
            return optResult;
        }


        #endregion 确认

        #region 取消确认

        /// <功能>取消确认</功能>
        public OperateResult UndoConfirm(XmlDocument xmlDoc)
        {
            OperateResult optResult = new OperateResult();
            try
            {
                // GUID and UPDATESTAMP are required and are taken from anywhere in the document.
                // GUID is used without trimming here.
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText;
                double dbOldStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//UPDATESTAMP").InnerText);
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTran = conn.BeginTransaction();
                    try
                    {
                        // The stamp check runs first, so a caller holding an outdated stamp is
                        // refused before the state is read.
                        base.CheckTimeStamp(billGuid, dbOldStamp, db, dbTran);
                        string checkCmd = "SELECT STATE FROM WM_TRANSFER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        DbCommand cmd = db.GetSqlStringCommand(checkCmd);
                        db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                        object result = db.ExecuteScalar(cmd, dbTran);
                        // Only state 0 is refused; any other state, or a null result, goes on to
                        // the reversal call.
                        if (result != null && !string.IsNullOrEmpty(result.ToString()) && Convert.ToInt32(result) == 0)
                        {
                            throw new Exception("此单据已处于编辑状态。");
                        }
                        // TransferStockUndoConfirm runs on the same transaction as the state reset
                        // below, so both commit or roll back together.
                        BillFrameWork.TransferStockUndoConfirm(billGuid, db, dbTran);
                        DateTime dtNow = DateTime.Now;
                        string sqlCmd = "UPDATE WM_TRANSFER SET STATE=0, UPDATESTAMP=" + SqlHelper.Parameter("STAMP", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(sqlCmd);
                        db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                        // A fresh stamp is written together with the state reset and returned, and
                        // the caller must present it on its next Update.
                        db.AddInParameter(cmd, "STAMP", DbType.Double, dtNow.ToOADate());
                        db.ExecuteNonQuery(cmd, dbTran);
                        dbTran.Commit();
                        optResult.GUID = billGuid;
                        optResult.UPDATESTAMP = dtNow.ToOADate().ToString();
                        Log.Write("WM_TRANSFER", "物资调拨单", Log.LogType.EDIT, "取消确认调拨单[" + optResult.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                optResult.ERROR = ex.Message;
            }
            return optResult;
        }


        #endregion 取消确认


    }
}
