/*
 * Manages material-contract payment bills, held as a master row in WM_PAYMENT and per-contract
 * detail rows in WM_PAYMENTDETAIL, and exchanges them with callers as XML. SaveBill opens one
 * transaction and dispatches on CMDTYPE to Add, Update or Audit. Each of these writes the master
 * row, writes detail rows through AddBillMaterial or UpdateBillMaterial, and then stores the
 * summed detail amount on the master as RM or CM. STATE starts at 0 on insert; Forwards moves it
 * to 1 or 2, and BlankOut moves it to 4. Delete only accepts STATE 0, and both query methods hide
 * STATE 4 by default. Before STATE 2 is set, CheckNumber compares the stored CM amounts per
 * contract against that contract's open balance in WM_CONTRACT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;
using System.Data.Common;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.WorkFlow.Activities;
namespace Solvarix.SyncPlant.MIS.Bll.WM.ContractPack
{
    /// <summary>
    /// 物资合同付款
    /// </summary>
    public class Payment : BillType, IBizForm,IRouteHandle
    {
        /// <summary>
        /// Constant bill code returned to the BillType base class.
        /// </summary>
        protected override string BillID
        {
            get
            {
                return "HTFKD";
            }
        }
        /// <summary>
        /// Names WM_PAYMENT as the master table of this bill type for the base class.
        /// </summary>
        protected override string TypeTable
        {
            get
            {
                return "WM_PAYMENT";
            }
        }
        /// <summary>
        /// Column name returned to the base class; Add checks bill-number uniqueness against the
        /// BILLID column with its own query.
        /// </summary>
        protected override string TableField
        {
            get
            {
                return "BillID";
            }
        }

        /// <summary>
        /// Searches bills by optional filters and returns the rows, with the supplier name SNAME
        /// joined in, as XML with one R element per row. Each filter's SQL clause and its command
        /// parameter are added under the same null-or-empty test, so placeholders and parameters
        /// stay in step. The leading WHERE 1=1 lets every optional clause start with AND, and any
        /// filter that is absent simply drops out.
        /// </summary>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // A "//" path matches the first element of that name anywhere in the document, so
                // the filter elements may sit at any depth.
                XmlNode BDateNode = xmlDoc.SelectSingleNode("//BDATE");//开始时间
                XmlNode EDateNode = xmlDoc.SelectSingleNode("//EDATE");//结束时间
                XmlNode SIDNode = xmlDoc.SelectSingleNode("//SGUID");//供应商ID
                XmlNode PDIDNode = xmlDoc.SelectSingleNode("//PAYDEPTID");//付款部门
                XmlNode CIDNode = xmlDoc.SelectSingleNode("//CREATORGUID");//制单人
                XmlNode StateNode = xmlDoc.SelectSingleNode("//STATE");//状态  
                
                string sqlString = "SELECT A.*,B.SNAME FROM WM_PAYMENT A LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID  WHERE 1=1 ";
                // Both date bounds are formatted into the SQL text by SqlHelper.SqlDate rather
                // than passed as command parameters.
                sqlString += (BDateNode == null || string.IsNullOrEmpty(BDateNode.InnerText)) ? "" : (" AND A.PAYDATE >=" + SqlHelper.SqlDate(BDateNode.InnerText.Trim(), SolvarixDB.Business));
                // The end date is made exclusive by adding one day, so a bill paid at any time on
                // the end day still matches: an EDATE of day D becomes PAYDATE < D+1. A value
                // Convert.ToDateTime cannot parse throws FormatException, and the catch turns it
                // into result.ERROR.
                sqlString += (EDateNode == null || string.IsNullOrEmpty(EDateNode.InnerText)) ? "" : (" AND A.PAYDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(EDateNode.InnerText.Trim()).AddDays(1), SolvarixDB.Business));
                sqlString += (SIDNode == null || string.IsNullOrEmpty(SIDNode.InnerText)) ? "" : (" AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ");
                sqlString += (PDIDNode == null || string.IsNullOrEmpty(PDIDNode.InnerText)) ? "" : (" AND A.PAYDEPTID  =" + SqlHelper.Parameter("PAYDEPTID", SolvarixDB.Business) + " ");
                sqlString += (CIDNode == null || string.IsNullOrEmpty(CIDNode.InnerText)) ? "" : (" AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ");
                // With no STATE filter, bills with STATE 4 (set by BlankOut) are left out. An
                // explicit STATE, including 4, replaces that default.
                sqlString += (StateNode == null || string.IsNullOrEmpty(StateNode.InnerText)) ? " AND A.STATE<>4" : (" AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business));
                sqlString += " ORDER BY PAYDATE";

                DbCommand cmd = db.GetSqlStringCommand(sqlString);
                if (SIDNode != null && !string.IsNullOrEmpty(SIDNode.InnerText)) db.AddInParameter(cmd, "SGUID", DbType.String, SIDNode.InnerText.Trim());
                if (PDIDNode != null && !string.IsNullOrEmpty(PDIDNode.InnerText)) db.AddInParameter(cmd, "PAYDEPTID", DbType.String, PDIDNode.InnerText.Trim());
                if (CIDNode != null && !string.IsNullOrEmpty(CIDNode.InnerText)) db.AddInParameter(cmd, "CREATORGUID", DbType.String, CIDNode.InnerText.Trim());
                if (StateNode != null && !string.IsNullOrEmpty(StateNode.InnerText)) db.AddInParameter(cmd, "STATE", DbType.String, StateNode.InnerText.Trim());
                // On failure only the exception message is reported and result.XML stays unset.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Loads one bill by its GUID element for editing and returns a Data element holding the
        /// master row as MASTER, followed by a MATS element with one R per detail row. A missing
        /// GUID element throws at InnerText, and the catch returns the message in result.ERROR.
        /// </summary>
        public virtual OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DataSet masterDs = this.GetBillInfo(billGuid);
                DataSet materialDs = this.GetBillMaterials(billGuid);

                XmlDocument masterXsd = new XmlDocument();
                XmlDocument materialsXsd = new XmlDocument();
                // The two datasets are serialised separately, each with its own root. Only the
                // first MASTER element and the MATS root are then copied into the result.
                masterXsd.LoadXml(DataSetCast.DataSetToXml(masterDs, "MASTER", "Root"));
                materialsXsd.LoadXml(DataSetCast.DataSetToXml(materialDs, "R", "MATS"));

                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Data");
                doc.AppendChild(root);
                XmlNode masterNode = masterXsd.SelectSingleNode("/Root/MASTER");
                XmlNode materialsNode = materialsXsd.SelectSingleNode("/MATS");
                // Assigning InnerXml re-parses the two fragments as children of Data, so callers
                // get Data/MASTER and Data/MATS/R without the intermediate Root element.
                root.InnerXml = masterNode.OuterXml + materialsNode.OuterXml;
                result.XML = doc.OuterXml;
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 获取物资合同付款单信息
        /// </summary>
        /// <returns></returns>
        public DataSet GetBillInfo(string billGuid)
        {
            // Reads a single bill by GUID. For an unknown GUID the first table of the returned
            // dataset has no rows.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sqlString = @"SELECT A.*,B.SNAME 
                                FROM WM_PAYMENT A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取物资合同付款物资列表
        /// </summary>
        /// <param name="billGuid"></param>
        /// <returns></returns>
        public DataSet GetBillMaterials(string billGuid)
        {
            // Joins each detail row to its contract on CONTRACTID, which holds the contract number
            // rather than its GUID, and through the contract's SUPPLYID to the supplier name. The
            // LEFT JOINs keep detail rows whose contract is missing. Rows come back ordered by
            // SHOWORDER, the 1-based position that AddBillMaterial stores.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sqlString = @"SELECT A.*,
                                B.CONTRACTID, B.CONTRACTTYPE,B.CONTRACTDATE,B.TOTALMONEY,B.PAYMONEY,C.SNAME  
                                FROM WM_PAYMENTDETAIL A 
                                LEFT JOIN WM_CONTRACT B ON A.CONTRACTID=B.CONTRACTID
                                LEFT JOIN WM_SUPPLIER C ON B.SUPPLYID=C.GUID 
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 删除物资合同付款单
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            // Deletes a bill and its detail rows in one transaction, but only while its STATE is
            // 0. Any exception rolls both deletes back and its message is returned in
            // result.ERROR.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    #region 验证数据是否存在
                    string sqlString = "SELECT STATE FROM WM_PAYMENT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sqlString);
                    db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                    // The STATE read runs inside the transaction, so the check and the deletes see
                    // the same data. A null or empty result means no row has this GUID.
                    object obj = db.ExecuteScalar(cmd, dbTrans);
                    if (obj == null || obj.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    else if (obj.ToString() != "0")
                    {
                        throw new Exception("单据已提交，不能删除。");
                    }
                    #endregion
                    #region 删除主表
                    sqlString = "DELETE WM_PAYMENT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlString);
                    db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                    db.ExecuteNonQuery(cmd, dbTrans);
                    #endregion
                    #region 删除物资
                    // Detail rows go in the same transaction after the master row, so both are
                    // removed together or not at all.
                    this.DeleteBillMatereils(billGuid, db, dbTrans);
                    #endregion
                    dbTrans.Commit();
                    // Logging happens only after Commit, so a rejected deletion leaves no log
                    // entry.
                    Log.Write(
                        "[WM_PAYMENT]",
                        "物资合同付款",
                        Log.LogType.Delete,
                        "删除物资合同付款[" + billGuid + "]");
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
        /// 删除单据物资
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every WM_PAYMENTDETAIL row with this BILLGUID. It has no transaction of its
            // own and runs inside the dbTrans passed by Delete or Update. Zero matching rows is
            // not an error.
            string sqlString = "DELETE WM_PAYMENTDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }
        /// <summary>
        /// 保存单据
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            // Single entry point for writing a bill. It opens a connection and a transaction,
            // dispatches on the CMDTYPE text, commits only when the chosen method reports no
            // ERROR, and then writes one log line. Every failure reaches the caller as
            // result.ERROR rather than as an exception.
            OperateResult result = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();
                    XmlNode cmdTypeNode = xmlDoc.SelectSingleNode("//CMDTYPE");
                    // This check sits outside the inner try, so a missing CMDTYPE goes straight to
                    // the outer catch before anything is written.
                    if (cmdTypeNode == null || string.IsNullOrEmpty(cmdTypeNode.InnerText)) throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    try
                    {
                        // The comparison ignores case through ToLower. A value matching none of
                        // the three branches keeps the fresh, error-free result, so the empty
                        // transaction commits and an Update log line is still written.
                        if ("insert" == cmdTypeNode.InnerText.ToLower())
                        {
                            result = this.Add(xmlDoc, db, dbTrans);
                        }
                        else if ("update" == cmdTypeNode.InnerText.ToLower())
                        {
                            result = this.Update(xmlDoc, db, dbTrans);
                        }
                        else if ("audit" == cmdTypeNode.InnerText.ToLower())
                        {
                            result = this.Audit(xmlDoc, db, dbTrans);
                        }
                        // Update and Audit report failures through result.ERROR instead of
                        // throwing, so the error is turned back into an exception here to reach
                        // the rollback.
                        if (!string.IsNullOrEmpty(result.ERROR)) throw new Exception(result.ERROR);
                        dbTrans.Commit();
                        // CUSTOMERINFO carries the bill number set by Add, Update or Audit.
                        if ("insert" == cmdTypeNode.InnerText.ToLower())
                        {
                            Log.Write(
                            "[WM_PAYMENT]",
                            "物资合同付款",
                            Log.LogType.Insert,
                            "添加物资合同付款单[" + result.CUSTOMERINFO + "]");
                        }
                        else
                        {
                            Log.Write(
                            "[WM_PAYMENT]",
                            "物资合同付款",
                            Log.LogType.Update,
                            "保存物资合同付款单[" + result.CUSTOMERINFO + "]");
                        }
                    }
                    catch
                    {
                        // Reached when Add throws directly (for example on a duplicate bill
                        // number) or when an ERROR is rethrown above. The rethrow lets the outer
                        // catch copy the message into result.ERROR.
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
        /// 添加物资合同付款单
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Inserts a new bill inside the caller's transaction in this order: choose the bill
            // number, reject it if it already exists, insert the master with STATE, RM and CM at
            // 0, insert each MATS/R row as a detail, then write the summed detail RM onto the
            // master. It throws on a duplicate number or a missing required element, and SaveBill
            // rolls back in both cases.
            OperateResult result = new OperateResult();
            string billID = "";
            // When AutoCode returns 0, the bill number comes from the caller's BILLID element;
            // otherwise GenerateCode produces it within the same transaction.
            if (AutoCode() == 0)
            {
                billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            }
            else
            {
                billID = this.GenerateCode(db, dbTrans);
            }
            #region 验证单据是否存在
            // The parameter is named GUID but carries the bill number. The query runs inside the
            // transaction, so it also sees rows inserted earlier in it.
            string sqlString = "SELECT BILLID FROM WM_PAYMENT WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "GUID", DbType.String, billID);
            object obj = db.ExecuteScalar(cmd, dbTrans);
            #endregion
            if (obj == null || obj.ToString() == "")
            {
                // The bill GUID comes from the caller, not from Guid.NewGuid, and the MASTER/GUID
                // element must exist or this line throws.
                string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                XmlNode sguidNode = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode deptGuidNode = xmlDoc.SelectSingleNode("//MASTER/PAYDEPTID");
                XmlNode deptNameNode = xmlDoc.SelectSingleNode("//MASTER/PAYDEPT");
                XmlNode billDateNode = xmlDoc.SelectSingleNode("//MASTER/PAYDATE");
                XmlNode billRemarkNode = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                DateTime now = DateTime.Now;
                result.GUID = billGuid;
                // The stamp is the OLE Automation date of now as a double. It is stored in the row
                // and returned to the caller; Update and Audit later read it back from
                // MASTER/UPDATESTAMP and pass it to CheckTimeStamp.
                result.UPDATESTAMP = now.ToOADate().ToString();
                result.CUSTOMERINFO = billID;

                #region 插入主表

                // RM and CM start at 0 because no detail rows exist yet; RM is filled in once they
                // are inserted.
                sqlString = "INSERT INTO WM_PAYMENT(GUID,BILLID,STATE,RM,CM,PAYDATE,PAYDEPTID,PAYDEPT,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP,SGUID,REMARK) VALUES("
                    + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ",0,0,0,"
                    + SqlHelper.Parameter("PAYDATE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("CREATEGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("CREATEID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("CREATENAME", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";
                cmd = db.GetSqlStringCommand(sqlString);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "BILLID", DbType.String, billID);
                // An optional master field whose element is absent or empty is passed as null, so
                // the column is stored as NULL rather than as an empty string.
                db.AddInParameter(cmd, "PAYDATE", DbType.Date, billDateNode == null || string.IsNullOrEmpty(billDateNode.InnerText) ? null : billDateNode.InnerText.Trim());
                db.AddInParameter(cmd, "SGUID", DbType.String, sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTGUID", DbType.String, deptGuidNode == null || string.IsNullOrEmpty(deptGuidNode.InnerText) ? null : deptGuidNode.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTNAME", DbType.String, deptNameNode == null || string.IsNullOrEmpty(deptNameNode.InnerText) ? null : deptNameNode.InnerText.Trim());
                // Creator columns come from the logged-in user in Login, not from the request XML.
                db.AddInParameter(cmd, "CREATEGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(cmd, "CREATEID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(cmd, "CREATENAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, now);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
                db.AddInParameter(cmd, "REMARK", DbType.String, billRemarkNode == null || string.IsNullOrEmpty(billRemarkNode.InnerText) ? null : billRemarkNode.InnerText.Trim());
                db.ExecuteNonQuery(cmd, dbTrans);
                #endregion

                #region 循环插入物资
                // "//MATS//R" matches R elements at any depth under any MATS element. Each row is
                // numbered by its 1-based position for SHOWORDER.
                XmlNodeList MatNodes = xmlDoc.SelectNodes("//MATS//R");
                double sumRM = 0;
                for (int i = 0; i < MatNodes.Count; i++)
                {
                    double dd;
                    AddBillMaterial(billGuid, billID, i + 1, MatNodes.Item(i), db, dbTrans, out dd);
                    // Example: detail RM values of 100 and 250.5 give sumRM = 350.5. A row without
                    // RM contributes 0.
                    sumRM += dd;
                }
                #endregion

                #region 更新应付金额
                // The master's RM is set to the total of the detail RM values just inserted, as a
                // second UPDATE after the loop.
                sqlString = "UPDATE WM_PAYMENT SET  RM=" + SqlHelper.Parameter("REQUIREMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sqlString);
                db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "REQUIREMONEY", DbType.Double, sumRM);
                db.ExecuteNonQuery(cmd, dbTrans);
                #endregion

            }
            else
            {
                throw new Exception("单据编号已存在。");
            }
            return result;
        }

        /// <summary>
        /// 修改物资合同付款单
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Replaces a bill's editable master fields and all of its detail rows inside the
            // caller's transaction, after CheckTimeStamp has checked the stamp the caller sent.
            // Errors inside the try come back in result.ERROR, which SaveBill turns into a
            // rollback. A missing GUID, BILLID or UPDATESTAMP element throws before the try and
            // reaches SaveBill's catch directly.
            OperateResult result = new OperateResult();
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            // Parses the stamp string that Add or an earlier save returned; a non-numeric value
            // throws FormatException.
            double timeStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                // Runs before any write, so a rejected stamp leaves the bill untouched.
                CheckTimeStamp(billGuid, timeStamp, db, dbTrans);
                XmlNode sguidNode = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode deptGuidNode = xmlDoc.SelectSingleNode("//MASTER/PAYDEPTID");
                XmlNode deptNameNode = xmlDoc.SelectSingleNode("//MASTER/PAYDEPT");
                XmlNode billDateNode = xmlDoc.SelectSingleNode("//MASTER/PAYDATE");
                XmlNode billRemarkNode = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                DateTime now = DateTime.Now;
                result.GUID = billGuid;
                // A new stamp is produced on every save, and the returned value replaces the one
                // the caller sent.
                result.UPDATESTAMP = now.ToOADate().ToString();
                result.CUSTOMERINFO = billID;

                #region 修改主表
                // STATE, RM, CM and the creator columns are left unchanged here; RM is recomputed
                // after the detail rows are rebuilt.
                string sqlString = "UPDATE WM_PAYMENT SET PAYDATE="
                + SqlHelper.Parameter("PAYDATE", SolvarixDB.Business) + ",PAYDEPTID="
                + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ",PAYDEPT="
                + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ",SGUID="
                + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ",REMARK="
                + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",UPDATESTAMP="
                + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID="
                + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(sqlString);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "SGUID", DbType.String, sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTGUID", DbType.String, deptGuidNode == null || string.IsNullOrEmpty(deptGuidNode.InnerText) ? null : deptGuidNode.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTNAME", DbType.String, deptNameNode == null || string.IsNullOrEmpty(deptNameNode.InnerText) ? null : deptNameNode.InnerText.Trim());
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
                db.AddInParameter(cmd, "REMARK", DbType.String, billRemarkNode == null || string.IsNullOrEmpty(billRemarkNode.InnerText) ? null : billRemarkNode.InnerText.Trim());
                db.AddInParameter(cmd, "PAYDATE", DbType.Date, billDateNode == null || string.IsNullOrEmpty(billDateNode.InnerText) ? null : billDateNode.InnerText.Trim());
                db.ExecuteNonQuery(cmd, dbTrans);
                #endregion

                #region 循环修改物资
                //先删除后插入
                this.DeleteBillMatereils(billGuid, db, dbTrans);

                //添加物资
                XmlNodeList MatNodes = xmlDoc.SelectNodes("//MATS//R");
                double sumRM = 0;
                // Detail rows are deleted and reinserted rather than matched. Every update
                // therefore gives each detail row a new GUID and SHOWORDER, and detail GUIDs read
                // before the update no longer match any row for Audit.
                for (int i = 0; i < MatNodes.Count; i++)
                {
                    double dd;
                    AddBillMaterial(billGuid, billID, i + 1, MatNodes.Item(i), db, dbTrans, out dd);
                    sumRM += dd;
                }
                #endregion

                #region 更新应付金额
                // Same recalculation as in Add: RM becomes the sum of the reinserted rows' RM, so
                // sending no MATS/R rows sets it to 0.
                sqlString = "UPDATE WM_PAYMENT SET  RM=" + SqlHelper.Parameter("REQUIREMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sqlString);
                db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "REQUIREMONEY", DbType.Double, sumRM);
                db.ExecuteNonQuery(cmd, dbTrans);
                #endregion
                
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            
            return result;
        }


        /// <summary>
        /// 修改物资合同付款单(付款登记，修改实际金额)
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public OperateResult Audit(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Records actual payment. It updates the master's editable fields, sets CM and REMARK
            // on existing detail rows matched by their GUID, and stores the sum of those CM values
            // as the master's CM. RM and the set of detail rows stay as they were. Errors are
            // handled the same way as in Update.
            OperateResult result = new OperateResult();
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double timeStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                CheckTimeStamp(billGuid, timeStamp, db, dbTrans);
                XmlNode billRemarkNode = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode sguidNode = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode deptGuidNode = xmlDoc.SelectSingleNode("//MASTER/PAYDEPTID");
                XmlNode deptNameNode = xmlDoc.SelectSingleNode("//MASTER/PAYDEPT");
                XmlNode billDateNode = xmlDoc.SelectSingleNode("//MASTER/PAYDATE");
                DateTime now = DateTime.Now;
                result.GUID = billGuid;
                result.UPDATESTAMP = now.ToOADate().ToString();
                result.CUSTOMERINFO = billID;

                #region 修改主表
                // Writes the same master fields as Update, so PAYDATE, department, supplier and
                // remark can still change while payment is being registered.
                string sqlString = "UPDATE WM_PAYMENT SET PAYDATE="
                    + SqlHelper.Parameter("PAYDATE", SolvarixDB.Business) + ",PAYDEPTID="
                    + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ",PAYDEPT="
                    + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ",SGUId="
                    + SqlHelper.Parameter("SGUId", SolvarixDB.Business) + ",REMARK="
                    + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",UPDATESTAMP="
                    + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) 
                    +" WHERE GUID="
                    + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(sqlString);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "REMARK", DbType.String, billRemarkNode == null || string.IsNullOrEmpty(billRemarkNode.InnerText) ? null : billRemarkNode.InnerText.Trim());
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
                db.AddInParameter(cmd, "SGUId", DbType.String, sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTGUID", DbType.String, deptGuidNode == null || string.IsNullOrEmpty(deptGuidNode.InnerText) ? null : deptGuidNode.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTNAME", DbType.String, deptNameNode == null || string.IsNullOrEmpty(deptNameNode.InnerText) ? null : deptNameNode.InnerText.Trim());
                db.AddInParameter(cmd, "PAYDATE", DbType.Date, billDateNode == null || string.IsNullOrEmpty(billDateNode.InnerText) ? null : billDateNode.InnerText.Trim());
                db.ExecuteNonQuery(cmd, dbTrans);
                #endregion

                #region 循环修改物资
                // Unlike Update, nothing is deleted here. Each R must carry the GUID of an
                // existing detail row, as returned by GetAll after the last Update.
                XmlNodeList MatNodes = xmlDoc.SelectNodes("//MATS//R");
                double sumRM = 0;
                for (int i = 0; i < MatNodes.Count; i++)
                {
                    double dd;
                    UpdateBillMaterial(MatNodes.Item(i), db, dbTrans, out dd);
                    // Only rows present in the XML count toward the total. A detail row left out
                    // keeps its stored CM but is not added to the master's CM.
                    sumRM += dd;
                }
                #endregion

                #region 更新实付金额
                // The parameter keeps the name REQUIREMONEY but here holds the CM total. Example:
                // CM values of 80 and 120 give CM = 200 on the master.
                sqlString = "UPDATE WM_PAYMENT SET  CM=" + SqlHelper.Parameter("REQUIREMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sqlString);
                db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "REQUIREMONEY", DbType.Double, sumRM);
                db.ExecuteNonQuery(cmd, dbTrans);
                #endregion
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
           
            return result;
        }

        /// <summary>
        /// 添加单据物资
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="matNode"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans, out double sumMoney)
        {
            // Inserts one detail row with a fresh 32-character uppercase hex GUID (format "N") and
            // reports its RM through sumMoney. An absent or empty RM counts as 0, and a
            // non-numeric RM throws FormatException.
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            XmlNode rmNode = matNode.SelectSingleNode("RM");
            XmlNode conNode = matNode.SelectSingleNode("CONTRACTID");           
            XmlNode billRemarkNode = matNode.SelectSingleNode("REMARK");
            double dRM = rmNode == null || string.IsNullOrEmpty(rmNode.InnerText) ? 0 : Convert.ToDouble(rmNode.InnerText);
            string sqlString = "INSERT INTO WM_PAYMENTDETAIL(GUID,BILLGUID,CONTRACTID,SHOWORDER,RM,REMARK)VALUES("
                                + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("CONTRACTID", SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("RM", SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);            
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            // A row without a CONTRACTID element throws NullReferenceException here. The value is
            // stored untrimmed and is the key that GetBillMaterials and CheckNumber join on
            // against WM_CONTRACT.CONTRACTID.
            db.AddInParameter(cmd, "CONTRACTID", DbType.String, conNode.InnerText);
            // showOrder is the 1-based loop position passed in by Add or Update.
            db.AddInParameter(cmd, "SHOWORDER", DbType.String, showOrder);
            db.AddInParameter(cmd, "RM", DbType.Double, dRM);
            db.AddInParameter(cmd, "REMARK", DbType.String, billRemarkNode == null || string.IsNullOrEmpty(billRemarkNode.InnerText) ? null : billRemarkNode.InnerText.Trim());
            db.ExecuteNonQuery(cmd, dbTrans);
            sumMoney = dRM;
        }

        /// <summary>
        /// 修改单据物资
        /// </summary>
        /// <param name="matNode"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void UpdateBillMaterial(XmlNode matNode, Database db, DbTransaction dbTrans, out double sumMoney)
        {
            // Sets CM and REMARK on the detail row with this GUID and returns the CM through
            // sumMoney. A missing GUID element throws. An absent or empty CM writes 0 over any
            // stored value, and an empty REMARK writes NULL.
            string guid = matNode.SelectSingleNode("GUID").InnerText.Trim();            
            XmlNode cmNode = matNode.SelectSingleNode("CM");
            XmlNode billRemarkNode = matNode.SelectSingleNode("REMARK");
            double dCm = cmNode == null || string.IsNullOrEmpty(cmNode.InnerText) ? 0 : Convert.ToDouble(cmNode.InnerText);
            string sqlString = "UPDATE WM_PAYMENTDETAIL SET CM=" + SqlHelper.Parameter("CM", SolvarixDB.Business) + ","
                                    + "REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + " WHERE GUID="
                                    + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);          
            db.AddInParameter(cmd, "CM", DbType.Double, dCm);
            db.AddInParameter(cmd, "REMARK", DbType.String, billRemarkNode == null || string.IsNullOrEmpty(billRemarkNode.InnerText) ? null : billRemarkNode.InnerText.Trim());
            // If no row has this GUID, the UPDATE changes nothing, but dCm is still returned and
            // added to the master's CM total.
            db.ExecuteNonQuery(cmd, dbTrans);
            sumMoney = dCm;
        }

        /// <summary>
        /// 付款单查询
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult QueryPayment(XmlDocument xmlDoc)
        {
            // Broader search than Find. The supplier matches by LIKE on mnemonic code or name
            // instead of an exact SGUID, and the bill number and contract number can also be
            // matched with SqlLike. The LIKE clauses are built into the SQL text by
            // SqlHelper.SqlLike, so only PAYDEPTID, CREATORGUID and STATE become command
            // parameters.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode BDateNode = xmlDoc.SelectSingleNode("//BDATE");//开始时间
                XmlNode EDateNode = xmlDoc.SelectSingleNode("//EDATE");//结束时间
                XmlNode SIDNode = xmlDoc.SelectSingleNode("//SGUID");//供应商ID
                XmlNode PDIDNode = xmlDoc.SelectSingleNode("//PAYDEPTID");//付款部门
                XmlNode CIDNode = xmlDoc.SelectSingleNode("//CREATORGUID");//制单人
                XmlNode StateNode = xmlDoc.SelectSingleNode("//STATE");//状态
                XmlNode ContractNode = xmlDoc.SelectSingleNode("//CONTRACTID");//合同编号
                XmlNode BillIDNode = xmlDoc.SelectSingleNode("//BILLID");//单据编号

                string sqlString = "SELECT A.*,B.SNAME FROM WM_PAYMENT A LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID  WHERE 1=1 ";
                sqlString += (BDateNode == null || string.IsNullOrEmpty(BDateNode.InnerText)) ? "" : (" AND A.PAYDATE >=" + SqlHelper.SqlDate(BDateNode.InnerText.Trim(), SolvarixDB.Business));
                sqlString += (EDateNode == null || string.IsNullOrEmpty(EDateNode.InnerText)) ? "" : (" AND A.PAYDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(EDateNode.InnerText.Trim()).AddDays(1), SolvarixDB.Business));
                // Here SGUID carries search text, not a supplier GUID. The two SqlLike conditions
                // are OR-ed inside parentheses so they act as one filter.
                sqlString += (SIDNode == null || string.IsNullOrEmpty(SIDNode.InnerText)) ? "" :
                                    " AND (" + SqlHelper.SqlLike("B.MNEMONICCODE", SIDNode.InnerText.Trim(), true, true)
                                    + " OR " + SqlHelper.SqlLike("B.SNAME", SIDNode.InnerText.Trim(), true, true) + ")";
                sqlString += (BillIDNode == null || string.IsNullOrEmpty(BillIDNode.InnerText)) ? "" : (" AND " + SqlHelper.SqlLike("A.BILLID", BillIDNode.InnerText.Trim(), true, true));
                // A bill matches if any of its detail rows has a matching CONTRACTID. Because the
                // test uses IN, a bill appears once even when several of its rows match.
                sqlString += (ContractNode == null || string.IsNullOrEmpty(ContractNode.InnerText)) ? "" : (" AND A.GUID IN (SELECT BILLGUID FROM WM_PAYMENTDETAIL WHERE " + SqlHelper.SqlLike("CONTRACTID", ContractNode.InnerText.Trim(), true, true) + ") ");
                sqlString += (PDIDNode == null || string.IsNullOrEmpty(PDIDNode.InnerText)) ? "" : (" AND A.PAYDEPTID  =" + SqlHelper.Parameter("PAYDEPTID", SolvarixDB.Business) + " ");
                sqlString += (CIDNode == null || string.IsNullOrEmpty(CIDNode.InnerText)) ? "" : (" AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ");
                sqlString += (StateNode == null || string.IsNullOrEmpty(StateNode.InnerText)) ? " AND A.STATE<>4" : (" AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business));
                sqlString += " ORDER BY PAYDATE";

                DbCommand cmd = db.GetSqlStringCommand(sqlString);
                if (PDIDNode != null && !string.IsNullOrEmpty(PDIDNode.InnerText)) db.AddInParameter(cmd, "PAYDEPTID", DbType.String, PDIDNode.InnerText.Trim());
                if (CIDNode != null && !string.IsNullOrEmpty(CIDNode.InnerText)) db.AddInParameter(cmd, "CREATORGUID", DbType.String, CIDNode.InnerText.Trim());
                if (StateNode != null && !string.IsNullOrEmpty(StateNode.InnerText)) db.AddInParameter(cmd, "STATE", DbType.String, StateNode.InnerText.Trim());
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }


        /// <summary>
        /// 校验金额
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="callBack"></param>
        public virtual void CheckNumber(string billGuid, bool callBack)
        {
            // Checks, per contract, that the CM amounts on this bill's detail rows stay within the
            // contract's unpaid balance TOTALMONEY - PAYMONEY. When callBack is true, it then
            // calls Contract.PaymentCallBack once per detail row. It uses its own connection with
            // no transaction and reads stored CM values, so the amounts checked are those already
            // saved by Audit.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Because of the INNER JOIN, detail rows whose contract number has no WM_CONTRACT row
            // are neither checked nor passed to a callback.
            string sqlString = @"SELECT A.GUID,A.TOTALMONEY,A.PAYMONEY,B.RM,B.CM,A.TOTALMONEY-A.PAYMONEY AS NOMONEY FROM WM_CONTRACT A INNER JOIN WM_PAYMENTDETAIL B ON A.CONTRACTID=B.CONTRACTID WHERE B.BILLGUID="
                                + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);


            DataSet ds = db.ExecuteDataSet(cmd);
            // S accumulates CM per contract GUID, so several detail rows against one contract are
            // checked against that contract's balance together.
            Dictionary<string, double> S = new Dictionary<string, double>();

            #region 更新合同表的已付款金额
            DataTable dt = ds.Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                double dCm = dt.Rows[i]["CM"] == DBNull.Value ? 0 : Convert.ToDouble(dt.Rows[i]["CM"]);
                double dRM = Convert.ToDouble(dt.Rows[i]["NOMONEY"]);
                string guid = dt.Rows[i]["GUID"].ToString();
                if (!S.ContainsKey(guid))
                {
                    S.Add(guid, dCm);
                }
                else
                {
                    S[guid] = S[guid] + dCm;
                }
                // Example: TOTALMONEY 1000 and PAYMONEY 600 give NOMONEY 400. Rows with CM 150 and
                // then 300 pass at 150 and throw at 450 > 400. A sum exactly equal to the balance
                // is allowed.
                if (S[guid] > dRM) throw new Exception("合同[" + dt.Rows[i]["GUID"].ToString() + "]中的金额不能超出范围。");
            }
            // Validation finishes for every row before the first callback, so an over-limit
            // contract stops the call before any callback runs.
            if (callBack)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    double dCm = dt.Rows[i]["CM"] == DBNull.Value ? 0 : Convert.ToDouble(dt.Rows[i]["CM"]);
                    Contract contract = new Contract();
                    // A new Contract is created for each row and receives that row's CM alone, not
                    // the per-contract sum in S.
                    contract.PaymentCallBack(dt.Rows[i]["GUID"].ToString(), dCm);
                }
            }
            #endregion
        }

        /// <summary>
        /// Sets STATE to 4 with its own command outside any transaction; Find and QueryPayment then
        /// omit the bill unless a STATE filter is given. A GUID with no row changes nothing.
        /// </summary>
        public void BlankOut(RouteArgs args)
        {
            string billGuid = args.DataGuid.ToString();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sqlString = "UPDATE WM_PAYMENT SET STATE=4 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlString);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd);
        }
        #region IBizForm 成员

        /// <summary>
        /// IBizForm entry point that parses the XML text and hands it to SaveBill. Malformed XML
        /// makes LoadXml throw XmlException, which is not caught here.
        /// </summary>
        public OperateResult Save(string xmlBizData)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlBizData);
            return this.SaveBill(doc);
        }

        public OperateResult Save(XmlDocument bizData)
        {
            return null;
        }

        #endregion

        #region IRouteHandle 成员

        /// <summary>
        /// Accepts every backward step without changing WM_PAYMENT, so a rejected bill keeps its
        /// current STATE.
        /// </summary>
        public bool Backwards(RouteArgs args)
        {
            return true;
        }

        /// <summary>
        /// Workflow step handler. It reads the target state name from args.CustomString, sets the
        /// bill's STATE to match, and logs a submit line for every bill it finds. Failures,
        /// including a CheckNumber over-limit, propagate to the workflow as exceptions.
        /// </summary>
        public bool Forwards(RouteArgs args)
        {
            string billGuid = args.DataGuid.ToString();
            string state = args.CustomString;
            string sqlString = "";
            try
            {
                #region 提交单据
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DbCommand cmd;
                // An unknown GUID yields an empty table, which leads to the not-found exception
                // below.
                DataSet ds = GetBillInfo(billGuid);
                DataTable dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                     // Checking Enum.GetNames with Contains is an exact, case-sensitive name test
                     // before Enum.Parse, so an unknown name goes to the else branch instead of
                     // throwing.
                     if (Enum.GetNames(typeof(BillSysState)).Contains(state))
                     {
                         BillSysState endState =(BillSysState)Enum.Parse(typeof(BillSysState),state);
                         // CheckNumber runs first with callBack true, so an over-limit amount
                         // throws before STATE becomes 2.
                         if (endState == BillSysState.End)//终审
                         {
                             CheckNumber(billGuid, true);
                             sqlString = "UPDATE WM_PAYMENT SET STATE=2 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                             cmd = db.GetSqlStringCommand(sqlString);
                             db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                             db.ExecuteNonQuery(cmd);
                         }
                         else if (endState == BillSysState.Invalid)//作废
                         {
                             BlankOut(args);
                         }
                         else if (endState == BillSysState.Reject)//驳回
                         {
                             //回退时调用  Backwards()方法
                         }
                         else
                         {
                             // Any other known state name sets STATE 1 without the amount check.
                             sqlString = "UPDATE WM_PAYMENT SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                             cmd = db.GetSqlStringCommand(sqlString);
                             db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                             db.ExecuteNonQuery(cmd);
                         }
                     }
                     else
                     {
                         // A CustomString that is not a BillSysState name only validates the
                         // amounts, with no callback, and then sets STATE 1.
                         CheckNumber(billGuid, false);
                         sqlString = "UPDATE WM_PAYMENT SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                         cmd = db.GetSqlStringCommand(sqlString);
                         db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
                         db.ExecuteNonQuery(cmd);
                     }

                    // Runs for every branch, including Reject, which changes nothing.
                    Log.Write(
                        "[WM_PAYMENT]",
                        "物资合同付款",
                        Log.LogType.Update,
                        "提交物资合同付款单[" + dt.Rows[0]["BILLID"].ToString() + "]");
                }
                else
                {
                    throw new Exception("提交的单据已不存在。");
                }
                #endregion
                return true;
            }
            catch
            {
                // Rethrows unchanged, so the workflow receives the original exception and stack
                // trace.
                throw;
            }
        }

        #endregion
    }
}
