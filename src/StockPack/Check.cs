/*
 * Manages inventory count bills: a WM_CHECK header with WM_CHECKDETAIL rows, each row pairing a
 * counted quantity with a book quantity. Requests arrive as XmlDocuments, and results go back
 * through OperateResult, whose ERROR field carries an exception's message instead of throwing.
 * Add, Update and Confirm each open one connection and transaction and pass them to
 * transaction-taking overloads. That way a bill's header, its details and, on confirm, the bills
 * built through Delivery.CheckFactory and Entry.CheckFactory commit or roll back together. Add
 * creates a bill in STATE 0, Confirm sets STATE 1 and unfreezes the warehouse, and UndoConfirm
 * sets STATE back to 0.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// 物资盘点单 
    /// </summary>
    public class Check : SysConfig.BillType
    {
        #region 单据类型
        /// <summary>
        /// These three overrides give the BillType base this bill's identifier string, its header
        /// table WM_CHECK and the BillID column name.
        /// </summary>
        protected override string BillID
        {
            get { return "PDD"; }
        }

        protected override string TypeTable
        {
            get { return "WM_CHECK"; }
        }

        protected override string TableField
        {
            get { return "BillID"; }
        }
        #endregion

        #region 查询，获取
        /// <summary>
        /// 获取列表
        /// </summary>        
        public OperateResult Find(XmlDocument xmlDoc)
        {
            OperateResult results = new OperateResult();
            // Each filter is optional. BDATE, EDATE, WHID, CREATORGUID, STATE and CLOSESTATE add a
            // condition only when the node exists and has text, which is why the query starts from
            // WHERE 1=1: every later clause can then simply begin with AND.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                XmlNode xnBDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode xnEDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode xnWarehouse = xmlDoc.SelectSingleNode("//WHID");
                XmlNode xnCreator = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode xnCloseState = xmlDoc.SelectSingleNode("//CLOSESTATE");

                string sql = @"SELECT A.GUID, A.BILLID, A.ACCOUNTDATE, A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,
                                B.WHNAME AS WHNAME 
                                FROM WM_CHECK A 
                                LEFT JOIN WM_WAREHOUSE  B ON B.WHID=A.WHID
                                WHERE 1=1 ";

                // The start date is formatted into the SQL text by SqlHelper.SqlDate rather than
                // bound as a parameter, and the bound is inclusive.
                sql += (xnBDate == null || String.IsNullOrEmpty(xnBDate.InnerText)) ? "" : " AND A.ACCOUNTDATE   >=" + Solvarix.Common.SqlHelper.SqlDate(xnBDate.InnerText.Trim(), SolvarixDB.Business);
                // The end date is moved one day forward and compared with <, so any time of day on
                // the EDATE day still matches: an EDATE of day D keeps rows up to the midnight
                // that ends D. Unparseable text makes Convert.ToDateTime throw, which ends in
                // results.ERROR.
                sql += (xnEDate == null || String.IsNullOrEmpty(xnEDate.InnerText)) ? "" : " AND A.ACCOUNTDATE   <" + Solvarix.Common.SqlHelper.SqlDate(Convert.ToDateTime(xnEDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                // Placeholder text comes from SqlHelper.Parameter. Each placeholder added here
                // needs the matching AddInParameter below under the same condition, or the command
                // runs with an unbound parameter.
                sql += (xnWarehouse == null || String.IsNullOrEmpty(xnWarehouse.InnerText)) ? "" : " AND A.WHID =" + Solvarix.Common.SqlHelper.Parameter("WHID", SolvarixDB.Business) + " ";
                sql += (xnCreator == null || String.IsNullOrEmpty(xnCreator.InnerText)) ? "" : " AND A.CREATORGUID =" + Solvarix.Common.SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                sql += (xnState == null || String.IsNullOrEmpty(xnState.InnerText)) ? "" : " AND A.STATE =" + Solvarix.Common.SqlHelper.Parameter("STATE", SolvarixDB.Business);
                // A CLOSESTATE filter also restricts results to STATE 2. Combined with a STATE
                // filter, rows come back only when that filter is 2 as well; any other STATE value
                // yields no rows.
                sql += (xnCloseState == null || String.IsNullOrEmpty(xnCloseState.InnerText)) ? "" : " AND A.CLOSESTATE =" + Solvarix.Common.SqlHelper.Parameter("CLOSESTATE", SolvarixDB.Business) + "  AND A.STATE=2";

                // Rows come back ordered by bill number.
                sql += " ORDER BY A.BILLID";

                DbCommand cmd = db.GetSqlStringCommand(sql);
                // These guards repeat the conditions used to build the SQL, keeping the
                // placeholders and the bound values in step.
                if (xnWarehouse != null && !String.IsNullOrEmpty(xnWarehouse.InnerText))
                {
                    db.AddInParameter(cmd, "WHID", DbType.String, xnWarehouse.InnerText.Trim());
                }
                if (xnCreator != null && !String.IsNullOrEmpty(xnCreator.InnerText))
                {
                    db.AddInParameter(cmd, "CREATORGUID", DbType.String, xnCreator.InnerText.Trim());
                }
                if (xnState != null && !String.IsNullOrEmpty(xnState.InnerText))
                {
                    db.AddInParameter(cmd, "STATE", DbType.Int32, xnState.InnerText.Trim());
                }
                if (xnCloseState != null && !String.IsNullOrEmpty(xnCloseState.InnerText))
                {
                    db.AddInParameter(cmd, "CLOSESTATE", DbType.Int32, xnCloseState.InnerText.Trim());
                }
                // Each result row becomes an R element in the returned XML. Any exception, a bad
                // date included, is caught above and only its message is returned.
                results.XML = Solvarix.Common.DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (System.Exception ex)
            {
                results.ERROR = ex.Message;
            }

            return results;
        }

        /// <summary>
        /// 获取物资盘点单完整信息
        /// </summary>
        /// <param name="xmlDoc">XML参数</param>    
        /// <returns>OperateResult结果域</returns>
        public virtual OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult results = new OperateResult();

            try
            {
                // A missing GUID node makes this dereference throw. Like every failure in this
                // method, it is reported through results.ERROR.
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                // 单据信息
                DataSet dsBill = GetBillInfo(billGuid);

                // 材料信息
                DataSet dsBillMaterial = GetBillMaterials(billGuid);

                XmlDocument xmlDocBill = new XmlDocument();
                XmlDocument xmlDocBillMaterial = new XmlDocument();
                // The header set is rendered as MASTER rows under a Root element and the details
                // as R rows under MATS, so the two paths below can pick them apart.
                xmlDocBill.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsBill, "MASTER", "Root"));
                xmlDocBillMaterial.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsBillMaterial, "R", "MATS"));

                XmlDocument xmlDoc1 = new XmlDocument();
                XmlElement xe = xmlDoc1.CreateElement("Data");
                xmlDoc1.AppendChild(xe);

                // Only the first MASTER node is taken. If Root holds no MASTER element, xn is null
                // and the next line throws into results.ERROR.
                XmlNode xn = xmlDocBill.SelectSingleNode("/Root/MASTER");
                XmlNode xn1 = xmlDocBillMaterial.SelectSingleNode("/MATS");
                // The combined document is a Data element holding one MASTER element followed by
                // the MATS list with its R rows.
                xe.InnerXml = xn.OuterXml + xn1.OuterXml;

                results.XML = xmlDoc1.OuterXml;
            }
            catch (System.Exception ex)
            {
                results.ERROR = ex.Message;
            }

            return results;
        }

        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <returns>物资盘点单信息集</returns>
        public virtual DataSet GetBillInfo(string billGuid)
        {
            // Returns every WM_CHECK column plus the warehouse name. The LEFT JOIN keeps the
            // header even when its WHID has no WM_WAREHOUSE row, and WHNAME is then null.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string sql = @"SELECT A.*,
                                B.WHNAME 
                                FROM WM_CHECK A 
                                LEFT JOIN WM_WAREHOUSE  B ON B.WHID=A.WHID 
                                WHERE  A.GUID = " + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取材料列表
        /// </summary>
        /// <param name="billGuid">单据GUID</param>        
        public virtual DataSet GetBillMaterials(string billGuid)
        {
            // Runs without a transaction, so callers in the middle of one, like Confirm, use the
            // overload below instead.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // Details are joined to WM_MATCODE by MGUID for MP, AP, PP and BATCHFLAG. They are
            // joined to WM_WAREHOUSE twice, once by WHID and once by WHPOSID, giving the aliases
            // WHNAM and WHPOSNAME. Rows keep their SHOWORDER sequence.
            string sql = @"SELECT A.*,D.MP,D.AP,D.PP,D.BATCHFLAG,
                                B.WHNAME AS WHNAM,
                                C.WHNAME AS WHPOSNAME 
                                FROM WM_CHECKDETAIL A 
                                LEFT JOIN WM_WAREHOUSE B ON B.WHID=A.WHID 
                                LEFT JOIN WM_WAREHOUSE C ON C.WHID=A.WHPOSID 
                                LEFT JOIN WM_MATCODE D ON A.MGUID=D.GUID
                                WHERE  A.BILLGUID = " + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY A.SHOWORDER";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取材料列表
        /// </summary>
        /// <param name="billGuid">单据GUID</param>        
        public virtual DataSet GetBillMaterials(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Same query as the overload above without BATCHFLAG, but executed on dbTrans. It
            // therefore sees detail rows written earlier in that transaction, which Confirm relies
            // on after saving.
            string sql = @"SELECT A.*,D.MP,D.AP,D.PP,
                                B.WHNAME AS WHNAM,
                                C.WHNAME AS WHPOSNAME 
                                FROM WM_CHECKDETAIL A 
                                LEFT JOIN WM_WAREHOUSE B ON B.WHID=A.WHID 
                                LEFT JOIN WM_WAREHOUSE C ON C.WHID=A.WHPOSID 
                                LEFT JOIN WM_MATCODE D ON A.MGUID=D.GUID
                                WHERE  A.BILLGUID = " + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY A.SHOWORDER";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd, dbTrans);
        }
        #endregion

        #region 删除

        /// <summary>
        /// 删除 
        /// </summary>
        /// <param name="xmlDoc">XML参数</param>
        /// <returns>OperateResult结果域</returns>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            OperateResult results = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // The transaction spans the state check and both deletes.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    // 单据GUID
                    string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    // 验证单据状态
                    string sql = "SELECT STATE FROM WM_CHECK WHERE GUID=" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                    // ExecuteScalar returns null when no row matches and DBNull when STATE is
                    // null. DBNull.ToString() is an empty string, so both cases count as a missing
                    // bill.
                    object state = db.ExecuteScalar(cmd, dbTrans);

                    if (state == null || state.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }

                    else if (state.ToString() != "0")
                    {
                        // Only a draft with STATE 0 can be deleted. Any other stored value is
                        // rejected before anything is removed.
                        throw new Exception("单据已提交，不能删除。");
                    }

                    // 单据
                    sql = "DELETE WM_CHECK WHERE GUID=" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);

                    db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                    // The header is deleted first and its details second. Both run in dbTrans, so
                    // if either fails the rollback leaves the whole bill in place.
                    db.ExecuteNonQuery(cmd, dbTrans);

                    // 物资列表
                    DeleteBillMaterials(billGuid, db, dbTrans);

                    // The log entry is written only after the commit, so a failed delete is never
                    // logged. On failure the message goes to ERROR and the transaction is rolled
                    // back.
                    dbTrans.Commit();

                    Solvarix.SyncPlant.Common.Log.Write("[WM_CHECK]", "物资盘点单", Solvarix.SyncPlant.Common.Log.LogType.Delete, "删除物资盘点单[" + billGuid + "]");
                }
                catch (System.Exception ex)
                {
                    results.ERROR = ex.Message;

                    dbTrans.Rollback();
                }
            }

            return results;
        }

        /// <summary>
        /// 删除单据列表
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <param name="db">数据库连接</param>
        /// <param name="dbTrans">数据库事务连接</param>
        public void DeleteBillMaterials(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every detail row of the bill; removing zero rows is not an error. Update
            // calls this to replace the whole list, and Delete calls it after removing the header.
            string sql = "DELETE FROM WM_CHECKDETAIL WHERE BILLGUID=" + Solvarix.Common.SqlHelper.Parameter("guid", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);

            db.AddInParameter(cmd, "guid", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }
        #endregion

        #region 新增

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="xmlDoc">XML数据</param>
        /// <returns>OperateResult结果域</returns>
        public OperateResult Add(XmlDocument xmlDoc)
        {
            OperateResult results = new OperateResult();

            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

                // An exception from the inner Add triggers a rollback and is rethrown to the outer
                // catch, which turns it into results.ERROR. Failures creating the Database or
                // opening the connection land in that same catch.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();

                    try
                    {
                        // Add调用
                        string billGuid;
                        string billID;
                        string timeStamp;
                        // The inner overload does all validation and writing. Confirm also calls
                        // it for a bill that has no GUID, which is why it takes the connection and
                        // transaction from outside.
                        Add(xmlDoc, db, dbTrans, out billGuid, out billID, out timeStamp);

                        dbTrans.Commit();

                        results.GUID = billGuid;
                        // CUSTOMERINFO carries the bill number, which may have been generated, so
                        // the caller learns the final value. UPDATESTAMP is the value that later
                        // Update and UndoConfirm calls pass back for CheckTimeStamp.
                        results.CUSTOMERINFO = billID;
                        results.UPDATESTAMP = timeStamp;

                        Solvarix.SyncPlant.Common.Log.Write("WM_CHECK", "物资盘点单", Solvarix.SyncPlant.Common.Log.LogType.Add, "新增盘点单[" + results.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (System.Exception ex)
            {
                results.ERROR = ex.Message;
            }

            return results;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="xmlDoc">XML数据</param>
        /// <param name="db">数据库连接</param>
        /// <param name="dbTran">数据库事务连接</param>
        public void Add(XmlDocument xmlDoc, Database db, DbTransaction dbTran, out string billGuid, out string billID, out string timeStamp)
        {
            // Nodes are read from fixed /Data paths. ACCOUNTDATE and WHID must exist, and BILLID
            // must exist too when numbers are entered by hand, or the dereferences below throw.
            XmlNode xnBillID = xmlDoc.SelectSingleNode("/Data/BILLID");
            XmlNode xnAccountDate = xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE");
            XmlNode xnWHID = xmlDoc.SelectSingleNode("/Data/WHID");
            XmlNode xnRemark = xmlDoc.SelectSingleNode("/Data/REMARK");

            // 单据编号
            billID = "";
            // When AutoCode() returns 0, the bill number is taken from the request. Any other
            // value has GenerateCode produce the number using the open transaction.
            if (AutoCode() == 0)
            {
                billID = xnBillID.InnerText.Trim();
            }
            else
            {
                billID = GenerateCode(db, dbTran);
            }

            // 验证单据编号不能重复
            string sql = "SELECT BILLID FROM WM_CHECK WHERE BILLID=" + Solvarix.Common.SqlHelper.Parameter("BILLID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);

            // Any existing row with the same BILLID, whatever its state, blocks the insert.
            object val = db.ExecuteScalar(cmd, dbTran);
            if (val != null)
            {
                throw new Exception("单据编号已存在。");
            }

            // 验证会计期间
            int accountYear;
            int accountMonth;
            // The account date must parse. ValidateAccountDateForCheck checks it and returns the
            // year and month stored with the header.
            DateTime accountDate = Convert.ToDateTime(xnAccountDate.InnerText);
            AccountPeriod.ValidateAccountDateForCheck(accountDate, db, dbTran, out accountYear, out accountMonth);

            // 验证仓库
            Warehouse.ValidateStateAndRightForCheck(xnWHID.InnerText, true, db, dbTran);

            // 验证活动的盘点单
            sql = "SELECT * FROM WM_CHECK WHERE STATE=0 AND WHID=" + Solvarix.Common.SqlHelper.Parameter("WHID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID", DbType.String, xnWHID.InnerText);

            // ExecuteScalar over SELECT * returns the first column of the first row, so any
            // non-null result means a STATE 0 count already exists for this warehouse. This runs
            // before the insert, so the new bill never finds itself.
            val = db.ExecuteScalar(cmd, dbTran);
            if (val != null)
            {
                throw new Exception("已经有该仓库的活动盘点单。");
            }

            // 单据信息
            billGuid = Guid.NewGuid().ToString("N").ToUpper();

            DateTime now = DateTime.Now;
            string sqlInsert = "INSERT INTO WM_CHECK(GUID,BILLID,ACCOUNTYEAR,ACCOUNTMONTH,ACCOUNTDATE,WHID,STATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,REMARK,UPDATESTAMP) VALUES (" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("BILLID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("WHID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("STATE", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ")";
            cmd = db.GetSqlStringCommand(sqlInsert);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int32, accountYear);
            db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int32, accountMonth);
            db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, accountDate);
            db.AddInParameter(cmd, "WHID", DbType.String, xnWHID.InnerText);
            db.AddInParameter(cmd, "STATE", DbType.Int32, 0);
            db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
            db.AddInParameter(cmd, "CREATORID", DbType.String, Login.Username);
            db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.PersonName);
            db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, now);
            db.AddInParameter(cmd, "REMARK", DbType.String, (xnRemark == null || string.IsNullOrEmpty(xnRemark.InnerText)) ? null : xnRemark.InnerText.Trim());
            // UPDATESTAMP is the creation time as an OLE Automation date: a double counting days,
            // with the time of day as the fraction. The same value is returned as timeStamp so the
            // caller can send it back.
            db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, now.ToOADate());

            db.ExecuteNonQuery(cmd, dbTran);

            // 单据材料列表
            XmlNodeList xnls = xmlDoc.SelectNodes("//MATS//R");
            // Each R element under MATS becomes one detail row, and its 1-based position becomes
            // SHOWORDER, so the request's order is the stored order. An empty list stores a header
            // with no details.
            for (int i = 0; i < xnls.Count; i++)
            {
                AddBillMaterial(billGuid, billID, i + 1, xnls.Item(i), db, dbTran);
            }

            timeStamp = now.ToOADate().ToString();
        }

        /// <summary>
        /// 新增单据材料
        /// </summary>
        /// <param name="billGuid">单据guid</param>
        /// <param name="billID">单据ID</param>
        /// <param name="showOrder">显示顺序</param>
        /// <param name="matNode">材料节点</param>
        /// <param name="db">数据库</param>
        /// <param name="dbTrans">数据库事务</param>
        public void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            // Each detail row gets its own uppercase 32-digit GUID. Confirm later passes this GUID
            // on as OBDID.
            string guid = Guid.NewGuid().ToString("N").ToUpper();

            XmlNode xnMUnit = matNode.SelectSingleNode("MUNIT");
            XmlNode xnUnitFlag = matNode.SelectSingleNode("UNITFLAG");
            XmlNode xnN = matNode.SelectSingleNode("N");
            XmlNode xnSN = matNode.SelectSingleNode("SN");
            XmlNode xnWHID = matNode.SelectSingleNode("WHID");
            XmlNode xnWHPosID = matNode.SelectSingleNode("WHPOSID");
            XmlNode xnMatBatch = matNode.SelectSingleNode("MATBATCH");
            XmlNode xnRemark = matNode.SelectSingleNode("REMARK");

            XmlNode xnMGuid = matNode.SelectSingleNode("MGUID");
            XmlNode xnMCode = matNode.SelectSingleNode("MCODE");
            XmlNode xnMName = matNode.SelectSingleNode("MNAME");
            XmlNode xnSpecs = matNode.SelectSingleNode("SPECS");
            XmlNode xnMaterial = matNode.SelectSingleNode("MATERIAL");
            XmlNode xnImageCode = matNode.SelectSingleNode("IMAGECODE");
            XmlNode xnEquipGuid = matNode.SelectSingleNode("EQUIPGUID");
            XmlNode xnEquipName = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode xnEquipModel = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode xnEquipCode = matNode.SelectSingleNode("EQUIPCODE");
            XmlNode xnMSID = matNode.SelectSingleNode("MSID");
            XmlNode xnIsCurrentMat = matNode.SelectSingleNode("ISCURRENTMAT");

            XmlNode xnMainUnit = matNode.SelectSingleNode("MAINUNIT");
            XmlNode xnAssUnit = matNode.SelectSingleNode("ASSUNIT");
            XmlNode xnCONV = matNode.SelectSingleNode("CONV");
            XmlNode xnAddedTax = matNode.SelectSingleNode("ADDEDTAX");

            // hasAss is true only when CONV holds non-blank text. It decides whether the
            // auxiliary-unit quantities are filled in when input is in the main unit.
            bool hasAss = (xnCONV != null && !String.IsNullOrEmpty(xnCONV.InnerText.Trim()));

            // 验证物资仓库
            if (xnWHID == null || String.IsNullOrEmpty(xnWHID.InnerText))
            {
                // Every row needs a warehouse. The 1-based showOrder in the message tells the user
                // which row is at fault.
                throw new Exception("第" + showOrder + "行物料仓库属性未设置。");
            }

            // 验证物资库位
            if (SysConfig.Parameters.WarehousePositionUsed == 1)
            if (xnWHPosID == null || String.IsNullOrEmpty(xnWHPosID.InnerText))
            {
                // This check runs only when WarehousePositionUsed is 1. The else below belongs to
                // this inner check, so the position's state-and-right validation also runs only
                // under that setting.
                throw new Exception("第" + showOrder + "行物料库位属性未设置。");
            }
            else
            {
                // 验证物资库位状态及权限
                Warehouse.ValidatePositionForCheck(xnWHPosID.InnerText, showOrder, db, dbTrans);
            }

            // nB and snB stay null when no auxiliary quantity applies and are then written as null
            // into N0 and SN0. realN and realSN, always the main-unit figures, go to N1 and SN1.
            double? nB = null;
            double? snB = null;
            double realN;
            double realSN;


            // 输入单位为主单位的情况下
            if ("1" == xnUnitFlag.InnerText)
            {
                // UNITFLAG "1" means N and SN were entered in the main unit and are stored as
                // given. With CONV 12, an N of 3 and SN of 5 give N1 3 and SN1 5 and, through the
                // multiplication below, N0 36 and SN0 60.
                realN = Convert.ToDouble(xnN.InnerText);
                realSN = Convert.ToDouble(xnSN.InnerText);

                if (hasAss)
                {
                    nB = (realN * Convert.ToDouble(xnCONV.InnerText));
                    snB = realSN * Convert.ToDouble(xnCONV.InnerText);
                }                
            }
            else
            {
                // 输入的单位为辅单位
                nB = Convert.ToDouble(xnN.InnerText);
                // Any other UNITFLAG means N and SN are in the auxiliary unit and are divided by
                // CONV to get main-unit figures, so this branch needs a CONV node. N 24 and SN 36
                // with CONV 12 give N1 2 and SN1 3. The UNITFLAG node itself must exist, since its
                // text is read in the test above.
                snB = Convert.ToDouble(xnSN.InnerText);

                realN = nB.Value / Convert.ToDouble(xnCONV.InnerText);
                realSN = snB.Value / Convert.ToDouble(xnCONV.InnerText);                
            }

            // WM_CHECKDETAIL
            string sql = @"INSERT INTO WM_CHECKDETAIL
                (GUID,BILLGUID,BILLID,SHOWORDER,              
                MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,
                MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,
                MUNIT,UNITFLAG,N1,N0,SN1,SN0,
                WHID,WHPOSID,MATBATCH,REMARK) VALUES (" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("BILLID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MGUID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MCODE", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MNAME", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("SPECS", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("EUQIPGUID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("EUQIPCODE", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("EUQIPNAME", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("EUQIPMODEL", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MSID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("CONV", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("N1", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("N0", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("SN1", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("SN0", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("WHID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + "," + Solvarix.Common.SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";
            DbCommand cmd = db.GetSqlStringCommand(sql);

            // Optional text fields below are bound as null when their node is absent or empty, and
            // trimmed otherwise.
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "SHOWORDER", DbType.Int32, showOrder);
            db.AddInParameter(cmd, "MGUID", DbType.String, (xnMGuid == null || String.IsNullOrEmpty(xnMGuid.InnerText)) ? null : xnMGuid.InnerText.Trim());
            db.AddInParameter(cmd, "MCODE", DbType.String, (xnMCode == null || String.IsNullOrEmpty(xnMCode.InnerText)) ? null : xnMCode.InnerText.Trim());
            db.AddInParameter(cmd, "MNAME", DbType.String, (xnMName == null || String.IsNullOrEmpty(xnMName.InnerText)) ? null : xnMName.InnerText.Trim());
            db.AddInParameter(cmd, "SPECS", DbType.String, (xnSpecs == null || String.IsNullOrEmpty(xnSpecs.InnerText)) ? null : xnSpecs.InnerText.Trim());
            db.AddInParameter(cmd, "MATERIAL", DbType.String, (xnMaterial == null || String.IsNullOrEmpty(xnMaterial.InnerText)) ? null : xnMaterial.InnerText.Trim());
            db.AddInParameter(cmd, "IMAGECODE", DbType.String, (xnImageCode == null || String.IsNullOrEmpty(xnImageCode.InnerText)) ? null : xnImageCode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPGUID", DbType.String, (xnEquipGuid == null || String.IsNullOrEmpty(xnEquipGuid.InnerText)) ? null : xnEquipGuid.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPCODE", DbType.String, (xnEquipCode == null || String.IsNullOrEmpty(xnEquipCode.InnerText)) ? null : xnEquipCode.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPNAME", DbType.String, (xnEquipName == null || String.IsNullOrEmpty(xnEquipName.InnerText)) ? null : xnEquipName.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPMODEL", DbType.String, (xnEquipModel == null || String.IsNullOrEmpty(xnEquipModel.InnerText)) ? null : xnEquipModel.InnerText.Trim());
            db.AddInParameter(cmd, "MSID", DbType.String, (xnMSID == null || String.IsNullOrEmpty(xnMSID.InnerText)) ? null : xnMSID.InnerText.Trim());
            db.AddInParameter(cmd, "ISCURRENTMAT", DbType.Int32, (xnIsCurrentMat==null || String.IsNullOrEmpty(xnIsCurrentMat.InnerText))?null:xnIsCurrentMat.InnerText.Trim());
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, (xnMainUnit == null || String.IsNullOrEmpty(xnMainUnit.InnerText)) ? null : xnMainUnit.InnerText.Trim());
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, (xnAssUnit == null || String.IsNullOrEmpty(xnAssUnit.InnerText)) ? null : xnAssUnit.InnerText.Trim());
            db.AddInParameter(cmd, "CONV", DbType.Double, (xnCONV == null || String.IsNullOrEmpty(xnCONV.InnerText)) ? null : xnCONV.InnerText.Trim());
            db.AddInParameter(cmd, "ADDEDTAX", DbType.Double, (xnAddedTax == null || String.IsNullOrEmpty(xnAddedTax.InnerText)) ? null : xnAddedTax.InnerText.Trim());
            db.AddInParameter(cmd, "MUNIT", DbType.String, (xnMainUnit == null || String.IsNullOrEmpty(xnMainUnit.InnerText))?null:xnMainUnit.InnerText.Trim());
            db.AddInParameter(cmd, "UNITFLAG", DbType.Int32, (xnUnitFlag == null || String.IsNullOrEmpty(xnUnitFlag.InnerText)) ? null : xnUnitFlag.InnerText.Trim());
            // N1 and SN1 hold the main-unit quantities that Confirm compares. N0 and SN0 hold the
            // auxiliary-unit quantities, or null.
            db.AddInParameter(cmd, "N1", DbType.Double, realN);
            db.AddInParameter(cmd, "N0", DbType.Double, nB);
            db.AddInParameter(cmd, "SN1", DbType.Double, realSN);
            db.AddInParameter(cmd, "SN0", DbType.Double, snB);
            db.AddInParameter(cmd, "WHID", DbType.String, (xnWHID==null || String.IsNullOrEmpty(xnWHID.InnerText))?null:xnWHID.InnerText.Trim());
            db.AddInParameter(cmd, "WHPOSID", DbType.String, (xnWHPosID == null || String.IsNullOrEmpty(xnWHPosID.InnerText))?null:xnWHPosID.InnerText.Trim());
            db.AddInParameter(cmd, "MATBATCH", DbType.String, (xnMatBatch == null || String.IsNullOrEmpty(xnMatBatch.InnerText))?null:xnMatBatch.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String, (xnRemark == null || String.IsNullOrEmpty(xnRemark.InnerText))?null:xnRemark.InnerText.Trim());

            db.ExecuteNonQuery(cmd, dbTrans);
        }
        #endregion

        #region 修改

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="xmlDoc">XML数据</param>
        /// <returns>OperateResult结果域</returns>
        public OperateResult Update(XmlDocument xmlDoc)
        {
            OperateResult results = new OperateResult();

            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();

                    try
                    {
                        // Update方法调用
                        string billGuid;
                        string billID;
                        string timeStamp;
                        // Confirm also calls the inner overload for an existing bill, so all
                        // saving logic lives there, and this wrapper only adds the transaction,
                        // commit and log.
                        Update(xmlDoc, db, dbTrans, out billGuid, out billID, out timeStamp);

                        dbTrans.Commit();

                        results.GUID = billGuid;
                        results.CUSTOMERINFO = billID;
                        results.UPDATESTAMP = timeStamp;

                        Solvarix.SyncPlant.Common.Log.Write("WM_CHECK", "物资盘点单", Solvarix.SyncPlant.Common.Log.LogType.Update, "修改盘点单[" + results.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (System.Exception ex)
            {
                results.ERROR = ex.Message;
            }

            return results;
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="xmlDoc">XML数据</param>
        /// <param name="db">数据库</param>
        /// <param name="dbTran">数据库事务</param>
        public void Update(XmlDocument xmlDoc, Database db, DbTransaction dbTran, out string billGuid, out string billID, out string timeStamp)
        {
            // GUID, BILLID and UPDATESTAMP are required. BILLID is not rewritten on the header but
            // is copied onto the rebuilt detail rows.
            billGuid = xmlDoc.SelectSingleNode("/Data/GUID").InnerText.Trim();
            billID = xmlDoc.SelectSingleNode("/Data/BILLID").InnerText.Trim();
            // The stamp is parsed with the current culture, and CheckTimeStamp receives it before
            // anything is written.
            double stamp = Convert.ToDouble(xmlDoc.SelectSingleNode("/Data/UPDATESTAMP").InnerText);

            XmlNode xnAccountDate = xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE");
            XmlNode xnWHID = xmlDoc.SelectSingleNode("/Data/WHID");
            XmlNode xnRemark = xmlDoc.SelectSingleNode("/Data/REMARK");

            // 验证时间戳
            CheckTimeStamp(billGuid, stamp, db, dbTran);

            // 验证会计期间
            int accountYear;
            int accountMonth;
            DateTime accountDate = Convert.ToDateTime(xnAccountDate.InnerText);
            // The period is checked through CheckAccountDate here, where Add uses
            // ValidateAccountDateForCheck. Both return the year and month stored on the header.
            AccountPeriod.CheckAccountDate(accountDate, db, dbTran, out accountYear, out accountMonth);

            // 验证仓库
            Warehouse.ValidateStateAndRightForCheck(xnWHID.InnerText, true, db, dbTran);

            // 单据信息
            DateTime now = DateTime.Now;
            // Only the account period, date, warehouse, remark and stamp change; STATE, BILLID and
            // the creator fields keep their stored values. The new stamp replaces the one the
            // client sent.
            string sqlUpdate = "UPDATE WM_CHECK SET  ACCOUNTYEAR=" + Solvarix.Common.SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + ", ACCOUNTMONTH=" + Solvarix.Common.SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) + ", ACCOUNTDATE=" + Solvarix.Common.SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ", WHID = " + Solvarix.Common.SqlHelper.Parameter("WHID", SolvarixDB.Business) + ", REMARK=" + Solvarix.Common.SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ", UPDATESTAMP=" + Solvarix.Common.SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID=" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlUpdate);

            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int32, accountYear);
            db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int32, accountMonth);
            db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, accountDate);
            db.AddInParameter(cmd, "WHID", DbType.String, xnWHID.InnerText);
            db.AddInParameter(cmd, "REMARK", DbType.String, (xnRemark == null || string.IsNullOrEmpty(xnRemark.InnerText)) ? null : xnRemark.InnerText.Trim());
            db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
            db.ExecuteNonQuery(cmd, dbTran);

            // 删除原有列表
            DeleteBillMaterials(billGuid, db, dbTran);

            // 单据材料列表
            XmlNodeList xnls = xmlDoc.SelectNodes("//MATS//R");
            // The old detail rows were deleted just above, so the list is replaced as a whole:
            // SHOWORDER is renumbered from 1 and each row gets a new GUID on every save.
            for (int i = 0; i < xnls.Count; i++)
            {
                AddBillMaterial(billGuid, billID, i + 1, xnls.Item(i), db, dbTran);
            }

            timeStamp = now.ToOADate().ToString();
        }
        #endregion

        #region 确认
        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="xmlDoc">XML数据</param>
        /// <returns>OperateResult结果域</returns>
        public OperateResult Confirm(XmlDocument xmlDoc)
        {
            OperateResult results = new OperateResult();

            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();

                    try
                    {
                        // 单据信息：GUID
                        XmlNode xnBillGuid = xmlDoc.SelectSingleNode("/Data/GUID");
                        XmlNode xnUpdateStamp = xmlDoc.SelectSingleNode("/Data/UPDATESTAMP");

                        string billGuid;
                        string billID;
                        string timeStamp;

                        // 新建或保存单据
                        if (xnBillGuid == null || string.IsNullOrEmpty(xnBillGuid.InnerText.Trim()))
                        {
                            // A request without a GUID is created and confirmed in one step,
                            // inside the same transaction.
                            Add(xmlDoc, db, dbTrans, out billGuid, out billID, out timeStamp);
                        }
                        else
                        {
                            // 判断是否已确认
                            string sqlEdit = "SELECT STATE FROM WM_CHECK WHERE GUID=" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            DbCommand cmdEdit = db.GetSqlStringCommand(sqlEdit);
                            db.AddInParameter(cmdEdit, "GUID", DbType.String, xnBillGuid.InnerText);

                            // Only a stored STATE of exactly 1 blocks this path. A missing row or
                            // any other state goes on to Update, where CheckTimeStamp runs.
                            object objEdit = db.ExecuteScalar(cmdEdit, dbTrans);
                            if (objEdit != null && !string.IsNullOrEmpty(objEdit.ToString())
                                 && Convert.ToInt32(objEdit) == 1)
                            {
                                throw new Exception("此单据已确认。");
                            }

                            // 保存
                            Update(xmlDoc, db, dbTrans, out billGuid, out billID, out timeStamp);
                        }

                        // 生成出库、入库单对象
                        BillArg jcArgOut = new BillArg();
                        // The two argument sets share date, remark and warehouse, and both use
                        // BillFlag.Normal and State 0. jcArgOut collects shortfalls and jcArgIn
                        // collects surpluses.
                        jcArgOut.AccountDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE").InnerText);
                        // REMARK is optional; a request without that node gets an empty remark.
                        XmlNode xnRemark = xmlDoc.SelectSingleNode("/Data/REMARK");
                        jcArgOut.Remark = (xnRemark == null) ? string.Empty : xnRemark.InnerText.Trim();
                        jcArgOut.WHID = xmlDoc.SelectSingleNode("/Data/WHID").InnerText.Trim();
                        jcArgOut.BillFlag = BillFlag.Normal;
                        jcArgOut.State = 0;

                        BillArg jcArgIn = new BillArg();
                        jcArgIn.AccountDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE").InnerText);
                        jcArgIn.Remark = (xnRemark == null) ? string.Empty : xnRemark.InnerText.Trim();
                        jcArgIn.WHID = xmlDoc.SelectSingleNode("/Data/WHID").InnerText.Trim();
                        jcArgIn.BillFlag = BillFlag.Normal;
                        jcArgIn.State = 0;
                        // 添加材料
                        DataTable dt = GetBillMaterials(billGuid, db, dbTrans).Tables[0];

                        // Details are re-read on the same transaction, so the rows just written by
                        // Add or Update are the ones compared.
                        foreach (DataRow dr in dt.Rows)
                        {
                            // By the comparison below, N1 is the counted main-unit quantity and
                            // SN1 the book quantity. A count of 10 against a stock of 8 puts 2
                            // into jcArgIn, a count of 8 against 10 puts 2 into jcArgOut, and
                            // equal rows produce nothing.
                            double checkN = Convert.ToDouble(dr["N1"]);
                            double stockN = Convert.ToDouble(dr["SN1"]);

                            // 盘盈
                            if (checkN > stockN)
                            {
                                BillMaterial bm = new BillMaterial();
                                bm.ShowOrder = Convert.ToInt32(dr["SHOWORDER"]);
                                bm.MGuid = Convert.ToString(dr["MGUID"]);
                                // UnitFlag 1 marks the quantity as main-unit, matching N1 and SN1.
                                // The line keeps the row's SHOWORDER and warehouse, and takes
                                // position, batch and remark only when they are not null; a null
                                // batch becomes an empty string.
                                bm.UnitFlag = 1;
                                bm.N = checkN - stockN;
                                bm.WHID = dr["WHID"].ToString();
                                if (DBNull.Value != dr["WHPOSID"])
                                {
                                    bm.WHPosID = dr["WHPOSID"].ToString();
                                }
                                if (DBNull.Value != dr["MATBATCH"])
                                {
                                    bm.MatBatch = dr["MATBATCH"].ToString();
                                }
                                else
                                    bm.MatBatch = string.Empty;
                                if (DBNull.Value != dr["REMARK"])
                                {
                                    bm.Remark = dr["REMARK"].ToString();
                                }
                                // 单据关联信息
                                bm.OBID = dr["BILLGUID"].ToString();
                                bm.OBDID = dr["GUID"].ToString();
                                jcArgIn.BillMaterials.Add(bm);

                            }
                            // 盘亏
                            else if (checkN < stockN)
                            {
                                BillMaterial bm = new BillMaterial();
                                bm.ShowOrder = Convert.ToInt32(dr["SHOWORDER"]);
                                bm.MGuid = Convert.ToString(dr["MGUID"]);
                                bm.UnitFlag = 1;
                                // The shortfall is stored as a positive quantity; its direction
                                // comes from which argument set receives it.
                                bm.N = stockN - checkN;
                                bm.WHID = dr["WHID"].ToString();
                                if (DBNull.Value != dr["WHPOSID"])
                                {
                                    bm.WHPosID = dr["WHPOSID"].ToString();
                                }
                                if (DBNull.Value != dr["MATBATCH"])
                                {
                                    bm.MatBatch = dr["MATBATCH"].ToString();
                                }
                                else
                                    bm.MatBatch = string.Empty;
                                if (DBNull.Value != dr["REMARK"])
                                {
                                    bm.Remark = dr["REMARK"].ToString();
                                }
                                // 单据关联信息
                                bm.OBID = dr["BILLGUID"].ToString();
                                bm.OBDID = dr["GUID"].ToString();
                                jcArgOut.BillMaterials.Add(bm);

                            }
                        }

                        // 生成出库、入库单
                        if (jcArgOut.BillMaterials.Count > 0)
                        {
                            Delivery.CheckFactory jcFactoryOut = new Delivery.CheckFactory();
                            BillFrameWork.Confirm(jcFactoryOut, jcArgOut, db, dbTrans);
                        }
                        if (jcArgIn.BillMaterials.Count > 0)
                        {
                            Entry.CheckFactory jcFactoryIn = new Entry.CheckFactory();
                            BillFrameWork.Confirm(jcFactoryIn, jcArgIn, db, dbTrans);
                        }

                        // 单据改为确认
                        string sqlConfirm = "UPDATE WM_CHECK SET STATE=1 WHERE  GUID=" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        // STATE becomes 1 without touching UPDATESTAMP, so the stamp returned
                        // below is the one written by Add or Update.
                        DbCommand cmdConfirm = db.GetSqlStringCommand(sqlConfirm);
                        db.AddInParameter(cmdConfirm, "GUID", DbType.String, billGuid);
                        db.ExecuteNonQuery(cmdConfirm, dbTrans);

                        // 解冻仓库
                        Warehouse.UnFreeze(xmlDoc.SelectSingleNode("/Data/WHID").InnerText.Trim(), db, dbTrans);

                        // The commit comes after the unfreeze, so the generated bills, the status
                        // change and the unfreeze take effect together or not at all.
                        dbTrans.Commit();

                        results.GUID = billGuid;
                        results.CUSTOMERINFO = billID;
                        results.UPDATESTAMP = timeStamp;

                        Solvarix.SyncPlant.Common.Log.Write("WM_CHECK", "物资盘点单", Solvarix.SyncPlant.Common.Log.LogType.Update, "确认盘点单[" + results.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (System.Exception ex)
            {
                results.ERROR = ex.Message;
            }

            return results;
        }
        #endregion

        #region 取消确认
        /// <summary>
        /// 取消确认
        /// </summary>
        /// <param name="xmlDoc">XML参数</param>
        /// <returns>OperateResult结果域</returns>
        public OperateResult UndoConfirm(XmlDocument xmlDoc)
        {
            OperateResult results = new OperateResult();

            try
            {
                // GUID and UPDATESTAMP must be present. A missing node throws here and is reported
                // through ERROR, before any connection is opened.
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText;
                double stamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//UPDATESTAMP").InnerText);

                // WHID is needed further down, where ValidateStateAndRightForCheck reads its text.
                XmlNode xnWHID = xmlDoc.SelectSingleNode("//WHID");

                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();

                    try
                    {
                        // 验证时间戳
                        CheckTimeStamp(billGuid, stamp, db, dbTrans);

                        // 检查编辑状态
                        string sql = "SELECT STATE FROM WM_CHECK WHERE GUID=" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        DbCommand cmdCheck = db.GetSqlStringCommand(sql);
                        db.AddInParameter(cmdCheck, "GUID", DbType.String, billGuid);

                        // Only a stored STATE of 0 is rejected as already editable. Because the
                        // stamp is checked first, CheckTimeStamp sees the request before this
                        // state test does.
                        object obj = db.ExecuteScalar(cmdCheck, dbTrans);
                        if (obj != null && !string.IsNullOrEmpty(obj.ToString())
                             && Convert.ToInt32(obj) == 0)
                        {
                            throw new Exception("此单据已处于编辑状态。");
                        }

                        // 验证仓库
                        Warehouse.ValidateStateAndRightForCheck(xnWHID.InnerText, true, db, dbTrans);

                        // 验证是否有下层单据
                        BillFrameWork.CheckStockUndoConfirm(billGuid, db, dbTrans);

                        // CheckStockUndoConfirm above must pass before the state changes. It
                        // receives this bill's GUID, the same value Confirm put into OBID on the
                        // generated lines.
                        DateTime now = DateTime.Now;

                        // 变更状态
                        string sqlUpdate = "UPDATE WM_CHECK SET STATE=0, UPDATESTAMP=" + Solvarix.Common.SqlHelper.Parameter("STAMP", SolvarixDB.Business) + " WHERE GUID=" + Solvarix.Common.SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        // STATE returns to 0 and a fresh stamp is written; the UPDATESTAMP
                        // returned below is the value now stored.
                        DbCommand cmdUpdate = db.GetSqlStringCommand(sqlUpdate);
                        db.AddInParameter(cmdUpdate, "GUID", DbType.String, billGuid);
                        db.AddInParameter(cmdUpdate, "STAMP", DbType.Double, now.ToOADate());

                        db.ExecuteNonQuery(cmdUpdate, dbTrans);

                        dbTrans.Commit();

                        results.GUID = billGuid;
                        results.UPDATESTAMP = now.ToOADate().ToString();

                        Solvarix.SyncPlant.Common.Log.Write("WM_CHECK", "物资盘点单", Solvarix.SyncPlant.Common.Log.LogType.Update, "取消确认盘点单[" + results.CUSTOMERINFO + "]");
                    }
                    catch
                    {
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (System.Exception ex)
            {
                results.ERROR = ex.Message;
            }

            return results;
        }
        #endregion
    }
}
