/*
 * Stores and serves price-comparison bills: header rows live in WM_PRICESHEET, while supplier
 * quotations and per-material quote lines are read from WM_QUOTATION and WM_QUOTATIONDETAIL and
 * handed to the Quotation class on save and delete. Find and Query return lists of headers as XML,
 * and GetAll assembles one bill from four queries into a single Data document with MASTER, MATS,
 * QUOTATION and QUOTEMATS sections. Saves arrive as XML through IBizForm.Save or SaveBill, which
 * opens one transaction, routes to Add or Update, and saves attached files in that same
 * transaction before committing. The STATE column tracks the bill: Add writes 0, Forwards sets 1
 * on submission and 2 or 3 at the end depending on AGREE, and BlankOut sets 4. Delete accepts only
 * state 0, Query always hides state 4 and Find hides it by default, and when an approved bill ends
 * the selected quote prices are written back through PurchasePlan and Requirement.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using System.Data.Common;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.WorkFlow.Activities;

namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    /// <summary>
    /// 物资比价单
    /// </summary>
    public class PriceSheet : BillType, IBizForm, IRouteHandle
    {

        #region 子类继承方法
        /// <summary>
        /// 获取业务类型代码
        /// </summary>
        protected override string BillID
        {
            // Bill type code that the BillType base class reads through this override.
            get { return "CGBJD"; }
        }
        /// <summary>
        /// 单据对应的表
        /// </summary>
        protected override string TypeTable
        {
            // Header table name handed to the base class for this bill type.
            get { return " WM_PRICESHEET"; }
        }
        /// <summary>
        /// Names the bill-number column of the header table, the same column Add checks for
        /// duplicates.
        /// </summary>
        protected override string TableField
        {
            get { return "BillID"; }
        }
        #endregion

        /// <summary>
        /// 单据查询方法
        /// </summary>
        /// <param name="xmlDoc">查询条件</param>
        /// <returns>查询结果</returns>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Lists headers filtered by creation-date range, creator GUID and state; each filter
            // is added only when its XML node exists and has text, and any failure is reported
            // through ERROR instead of thrown.
            OperateResult opResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            try
            {
                XmlNode xnBDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode xnEDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode xnCreatorGUID = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");

                // WHERE 1=1 lets each optional filter below start with AND no matter which of them
                // apply.
                string sqlStr = @"SELECT GUID, BILLID, CREATORGUID,CREATORNAME,CREATEDATE,REMARK,STATE FROM WM_PRICESHEET
                                WHERE 1=1 ";
                // The start date is formatted into the SQL text by SqlHelper.SqlDate rather than
                // bound as a parameter; >= keeps bills from that day onward.
                sqlStr += xnBDate == null || string.IsNullOrEmpty(xnBDate.InnerText) ? "" : " AND CREATEDATE >=" + SqlHelper.SqlDate(xnBDate.InnerText.Trim(),SyncPlant.Common.SolvarixDB.Business);
                // One day is added and compared with <, so the end date covers its whole day: an
                // end date D at midnight keeps every bill created before midnight of D+1. EDATE
                // text that is not a date makes Convert.ToDateTime throw, and the message ends up
                // in ERROR.
                sqlStr += xnEDate == null || string.IsNullOrEmpty(xnEDate.InnerText) ? "" : " AND CREATEDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEDate.InnerText.Trim()).AddDays(1), SyncPlant.Common.SolvarixDB.Business);
                sqlStr += xnCreatorGUID == null || string.IsNullOrEmpty(xnCreatorGUID.InnerText) ? "" : " AND CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SyncPlant.Common.SolvarixDB.Business) + " ";
                // With no STATE filter, bills in STATE 4 (set by BlankOut) are left out; with one,
                // exactly that state is returned, 4 included.
                sqlStr += xnState == null || string.IsNullOrEmpty(xnState.InnerText) ? " AND STATE<>4" : " AND STATE =" + SqlHelper.Parameter("STATE", SyncPlant.Common.SolvarixDB.Business);
                
                sqlStr += " ORDER BY BILLID";
                DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                // Parameters are bound under the same conditions that added their placeholders
                // above; changing one test without the other leaves a placeholder unbound or a
                // parameter unused.
                if (xnCreatorGUID != null && !string.IsNullOrEmpty(xnCreatorGUID.InnerText))
                    db.AddInParameter(dbCmd, "CREATORGUID", DbType.String, xnCreatorGUID.InnerText.Trim());
                if (xnState != null && !string.IsNullOrEmpty(xnState.InnerText))
                    db.AddInParameter(dbCmd, "STATE", DbType.String, xnState.InnerText.Trim());
                DataSet ds = db.ExecuteDataSet(dbCmd);
                // Rows come back as XML with R as the row element.
                opResult.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                opResult.ERROR = ex.Message;
            }
            return opResult;
        }

        /// <summary>
        /// 获取单据
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            // Builds one bill document from four separate reads keyed on the GUID node; a missing
            // GUID node raises a NullReferenceException whose message is returned as ERROR.
            OperateResult opResult = new OperateResult();
            try
            {
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DataSet dsBillInfo = GetBillInfo(billGuid); //主表信息
                DataSet dsBillMaterials = GetBillMaterials(billGuid); //物资信息
                DataSet dsBillQuotation = GetBillQuotation(billGuid); //供应商信息
                DataSet dsBillQuoteMaterials = GetBillQuoteMaterials(billGuid); //报价物资信息
          
                XmlDocument xdMaster = new XmlDocument();
                XmlDocument xdMats = new XmlDocument();
                XmlDocument xdQuotation = new XmlDocument();
                XmlDocument xdQuoteMats = new XmlDocument();
                
                // Each DataSet becomes its own XML document so its section can be lifted by root
                // name: header rows as MASTER under Root, the other three as R rows under MATS,
                // QUOTATION and QUOTEMATS.
                xdMaster.LoadXml(DataSetCast.DataSetToXml(dsBillInfo, "MASTER","Root"));
                xdMats.LoadXml(DataSetCast.DataSetToXml(dsBillMaterials, "R", "MATS"));
                xdQuotation.LoadXml(DataSetCast.DataSetToXml(dsBillQuotation, "R", "QUOTATION"));
                xdQuoteMats.LoadXml(DataSetCast.DataSetToXml(dsBillQuoteMaterials, "R", "QUOTEMATS"));

                XmlDocument xdReturn = new XmlDocument();
                XmlElement xeData = xdReturn.CreateElement("Data");
                xdReturn.AppendChild(xeData);
                // Only the first MASTER element is taken from the header document.
                XmlNode xnMaster = xdMaster.SelectSingleNode("/Root/MASTER");
                XmlNode xnMats = xdMats.SelectSingleNode("/MATS");
                XmlNode xnQuotation = xdQuotation.SelectSingleNode("/QUOTATION");
                XmlNode xnQuoteMats = xdQuoteMats.SelectSingleNode("/QUOTEMATS");

                // The sections are joined as raw XML inside Data in the order header, materials,
                // quotations, quote lines; SaveBill later reads MASTER/GUID, MASTER/UPDATESTAMP
                // and QUOTEMATS//R back from this same shape.
                xeData.InnerXml = xnMaster.OuterXml + xnMats.OuterXml + xnQuotation.OuterXml + xnQuoteMats.OuterXml;
                opResult.XML = xdReturn.OuterXml;
            }
            catch (Exception Ex)
            {
                opResult.ERROR = Ex.Message;
            }
            return opResult;
        }

        /// <summary>
        /// 获取单据
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <returns></returns>
        public DataSet GetBillInfo(string billGuid)
        {
            // Returns every header column, including AGREE and BILLID, which Forwards reads; the
            // table is empty when the GUID matches nothing.
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            string sqlStr = @"SELECT * FROM WM_PRICESHEET WHERE  GUID = " + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }
        /// <summary>
        /// 获取单据物资
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <returns></returns>
        public DataSet GetBillMaterials(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            // The inner query collapses the sheet's quote lines to one row per material, keeping
            // the largest RN1 and RN0 seen across all its lines; the LEFT JOIN keeps a material
            // with no WM_MATCODE row, leaving its code columns null, and rows are ordered by
            // material code.
            string sqlStr = @"SELECT TMP.MGUID,TMP.RN1,TMP.RN0,
                                B.MCODE,B.MNAME,B.SPECS,B.MATERIAL,B.IMAGECODE,B.MAINUNIT,B.ASSUNIT,B.CONV,B.ADDEDTAX,B.MP,B.AP,B.PP
                                FROM 
                                (
                                    SELECT A.MGUID,MAX(A.RN1) AS RN1,MAX(A.RN0) AS RN0
                                    FROM WM_QUOTATIONDETAIL A
                                    WHERE A.PRICESHEETGUID=" + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business) + 
                                    "  GROUP BY A.MGUID" +
                                @"
                                ) TMP
                                LEFT JOIN WM_MATCODE B  ON TMP.MGUID=B.GUID ORDER BY B.MCODE";
            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 获取单据报价单位信息
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <returns></returns>
        public DataSet GetBillQuotation(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            // Lists the quotations attached to this sheet with the supplier name joined in; a
            // quotation whose supplier row is missing still appears, with SNAME null.
            string sqlStr = @"SELECT A.GUID,A.SGUID,B.SNAME
                                FROM WM_QUOTATION A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                WHERE  A.PRICESHEETGUID  = " + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business)+" ORDER BY A.GUID";
            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 获取物资报价信息
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <returns></returns>
        public DataSet GetBillQuoteMaterials(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            string sqlStr = "";
            // When RequestPriceTaxIncluded is 1, the P1 and P0 columns sent out come from TP1 and
            // TP0, while RP1 and RP0 always carry the stored P1 and P0; otherwise both pairs hold
            // the same values. The two query texts differ only in that.
            if (Parameters.RequestPriceTaxIncluded == 1)
            {
                sqlStr = @"SELECT A.GUID,A.BILLGUID,A.MGUID, A.UNITFLAG,A.CONV,A.REMARK,A.SELECTED,A.P1 AS RP1,A.P0 AS RP0,
                                A.TP1 as P1, A.TP0 AS P0,A.RN1,A.RN0,
                                A.MUNIT,A.UNITFLAG,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,
                                B.SGUID,C.MP, C.AP,C.PP 
                                FROM WM_QUOTATIONDETAIL A 
                                LEFT JOIN WM_QUOTATION B ON A.BILLGUID=B.GUID 
                                LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                                WHERE  A.PRICESHEETGUID = " + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
            }
            else
            {
                sqlStr = @"SELECT A.GUID,A.BILLGUID,A.MGUID, A.UNITFLAG,A.CONV,A.REMARK,A.SELECTED,A.P1 AS RP1,A.P0 AS RP0,
                                A.P1 as P1, A.P0 AS P0,A.RN1,A.RN0,
                                A.MUNIT,A.UNITFLAG,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,
                                B.SGUID,C.MP, C.AP,C.PP  
                                FROM WM_QUOTATIONDETAIL A 
                                LEFT JOIN WM_QUOTATION B ON A.BILLGUID=B.GUID 
                                LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                                WHERE  A.PRICESHEETGUID = " + SqlHelper.Parameter("GUID", SyncPlant.Common.SolvarixDB.Business);
            }
            // Both query texts use the same GUID placeholder, so this one binding serves either
            // branch.
            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 获取单据报价结果
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <returns></returns>
        public DataSet GetBillQuoteResult(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            // Returns only lines with SELECTED=1, their stored P1 and P0 as RP1 and RP0, and the
            // supplier GUID from the parent quotation; Forwards writes these back when an approved
            // bill ends.
            string sqlStr = @"SELECT A.GUID , A.P1 AS RP1,A.P0 AS RP0,B.SGUID
                                FROM WM_QUOTATIONDETAIL A 
                                LEFT JOIN WM_QUOTATION B ON A.BILLGUID=B.GUID
                                WHERE SELECTED=1 AND  A.PRICESHEETGUID  = " + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 单据查询方法
        /// </summary>
        /// <param name="xmlDoc">查询条件</param>
        /// <returns>查询结果</returns>
        public OperateResult Query(XmlDocument xmlDoc)
        {
            // Unlike Find, bills in STATE 4 are always excluded, there is no creator GUID filter,
            // and the CREATOR text is matched against either the creator ID or the creator name.
            OperateResult opResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            try
            {
                XmlNode xnBDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode xnEDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode xnCreator = xmlDoc.SelectSingleNode("//CREATOR");

                string sqlStr = @"SELECT A.GUID,A.BILLID,A.STATE,A.CREATORNAME,A.CREATEDATE,A.REMARK
                                FROM WM_PRICESHEET A 
                                WHERE A.STATE<>4 ";
                sqlStr += xnBDate == null || string.IsNullOrEmpty(xnBDate.InnerText) ? "" : " AND A.CREATEDATE >=" + SqlHelper.SqlDate(xnBDate.InnerText.Trim(),SyncPlant.Common.SolvarixDB.Business);
                // The end date is inclusive of its whole day, the same way as in Find.
                sqlStr += xnEDate == null || string.IsNullOrEmpty(xnEDate.InnerText) ? "" : " AND A.CREATEDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEDate.InnerText.Trim()).AddDays(1), SyncPlant.Common.SolvarixDB.Business);
                // A STATE filter is added to the fixed STATE<>4 test rather than replacing it, so
                // asking for state 4 here returns no rows.
                sqlStr += xnState == null || string.IsNullOrEmpty(xnState.InnerText) ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SyncPlant.Common.SolvarixDB.Business) + " ";
                // The creator text goes into the SQL through SqlHelper.SqlLike for both columns,
                // not as a bound parameter, which is why STATE is the only parameter added below.
                sqlStr += xnCreator != null && !string.IsNullOrEmpty(xnCreator.InnerText) ? " AND ("
                          + SqlHelper.SqlLike("A.CREATORID", xnCreator.InnerText.Trim(), true, true)
                          + " OR " + SqlHelper.SqlLike("A.CREATORNAME", xnCreator.InnerText.Trim(), true, true)
                          + ")" : "";
                sqlStr += " ORDER BY A.BILLID";
                DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                if (xnState != null && !string.IsNullOrEmpty(xnState.InnerText))
                    db.AddInParameter(dbCmd, "STATE", DbType.String, xnState.InnerText.Trim());
                DataSet ds = db.ExecuteDataSet(dbCmd);
                opResult.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                opResult.ERROR = ex.Message;
            }
            return opResult;
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            // Deletes a header and calls the quotation cleanup in one transaction, only while the
            // bill is still in state 0.
            OperateResult opResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            using (DbConnection cnn = db.CreateConnection())
            {
                cnn.Open();
                DbTransaction tran = cnn.BeginTransaction();
                try
                {
                    string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    string sqlStr = "SELECT STATE FROM WM_PRICESHEET WHERE GUID=" + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
                    DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                    db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                    // STATE is read inside the transaction before anything is deleted; a null or
                    // empty result means the row is gone, and any value other than 0 means the
                    // bill has left its initial state; both cases throw, and the message is
                    // returned as ERROR.
                    object obj = db.ExecuteScalar(dbCmd, tran);
                    if (obj == null || obj.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    else if (obj.ToString() != "0")
                    {
                        throw new Exception("单据已提交，不能删除。");
                    }
                    // The header row is deleted first, then Quotation.ClearCallBack runs on the
                    // same transaction, so if it throws the header delete is rolled back as well.
                    sqlStr = "DELETE WM_PRICESHEET WHERE GUID=" + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(sqlStr);
                    db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                    db.ExecuteNonQuery(dbCmd, tran);

                    //清理供应商、物资信息
                    Quotation qt = new Quotation();
                    qt.ClearCallBack(billGuid, db, tran);
                    
                    // The audit log is written only after the commit has succeeded.
                    tran.Commit();
                    // 记录审计日志
                    SyncPlant.Common.Log.Write("[WM_ PRICESHEET]", "物资比质比价单", SyncPlant.Common.Log.LogType.Delete, "删除物资比质比价单[" + billGuid + "]");
                }
                catch (Exception ex)
                {
                    // The error is captured before the rollback; the method still returns
                    // normally, with ERROR set.
                    opResult.ERROR = ex.Message;
                    tran.Rollback();
                }
            }
            return opResult;
        }


        /// <summary>
        /// 单据保存方法，辅控制修改生成保存类型(insert、update)，保存方法
        /// </summary>
        /// <param name="xmlDoc">保存报文</param>
        /// <returns>保存结果</returns>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            // One connection and one transaction cover the header write, the quote lines and the
            // attached files, and every error, including a missing CMDTYPE, is returned in ERROR
            // rather than thrown.
            OperateResult opResult = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
                using (DbConnection cnn = db.CreateConnection())
                {
                    cnn.Open();
                    DbTransaction tran = cnn.BeginTransaction();
                    // CMDTYPE is checked before the inner try, so its exception skips the explicit
                    // rollback and goes straight to the outer catch; nothing has been written at
                    // that point.
                    XmlNode xnCmdType = xmlDoc.SelectSingleNode("//CMDTYPE");
                    if (xnCmdType == null || string.IsNullOrEmpty(xnCmdType.InnerText))
                    {
                        throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    }
                    try
                    {
                        // CMDTYPE is compared after ToLower: insert runs Add, while update and
                        // audit both run Update.
                        if ("insert" == xnCmdType.InnerText.ToLower())
                        {
                            opResult = Add(xmlDoc, db, tran);
                        }
                        else if ("update" == xnCmdType.InnerText.ToLower() ||"audit" == xnCmdType.InnerText.ToLower())
                        {
                            opResult = Update(xmlDoc, db, tran);
                        }
                        //记录保存错误
                        if (!string.IsNullOrEmpty(opResult.ERROR)) throw new Exception(opResult.ERROR);

                        // Attached files are saved on the same transaction, so a file failure also
                        // undoes the bill write.
                        SyncPlant.Bll.Frame.FileMng fmng = new SyncPlant.Bll.Frame.FileMng();
                        fmng.SaveFiles(xmlDoc,db,tran);

                        tran.Commit();

                        // The log text uses CUSTOMERINFO, which Add and Update both set to the
                        // bill number.
                        if ("insert" == xnCmdType.InnerText.ToLower())
                            SyncPlant.Common.Log.Write("WM_PRICESHEET", "物资比质比价单", SyncPlant.Common.Log.LogType.Insert, "添加物资比质比价单 [" + opResult.CUSTOMERINFO + "]");
                        else SyncPlant.Common.Log.Write("WM_PRICESHEET", "物资比质比价单", SyncPlant.Common.Log.LogType.Modify, "保存物资比质比价单[" + opResult.CUSTOMERINFO + "]");
                    }
                    catch 
                    {
                        // Rollback then rethrow lets the outer catch copy the message into ERROR;
                        // after an Update failure, opResult still holds that call's GUID and stamp
                        // next to the error.
                        tran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception Ex)
            {
                opResult.ERROR = Ex.Message;
            }
            return opResult;
        }

        /// <summary>
        /// Inserts a new header in state 0 and then its quote lines; it throws on a duplicate bill
        /// number, which makes SaveBill roll back.
        /// </summary>
        public OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult opResult = new OperateResult();
            string billID = "";
            // When AutoCode() returns 0 the bill number is taken as typed from the BILLID node;
            // any other value has GenerateCode produce one inside the transaction.
            if (base.AutoCode() == 0)
                billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            else
                billID = base.GenerateCode(db, dbTrans);
            // The duplicate check binds the bill number under the placeholder name GUID; any
            // non-empty BILLID found means the number is already taken.
            string sqlStr = "SELECT BILLID FROM WM_PRICESHEET WHERE BILLID=" + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billID);
            object obj = db.ExecuteScalar(dbCmd, dbTrans);
            if (obj == null || obj.ToString() == "")
            {
                // The header GUID comes from the client's MASTER node, not generated here, and the
                // same GUID is passed with every quote line.
                string gGUID = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                XmlNode xnRemark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                DateTime dtNowTime = DateTime.Now;
                opResult.GUID = gGUID;
                // The stamp is the current time as an OLE Automation date, written to the row and
                // returned as text so the client can send it back as MASTER/UPDATESTAMP for
                // Update's CheckTimeStamp call.
                opResult.UPDATESTAMP = dtNowTime.ToOADate().ToString();
                opResult.CUSTOMERINFO = billID;
                sqlStr = @"INSERT INTO WM_PRICESHEET(GUID,BILLID,STATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,REMARK,UPDATESTAMP) VALUES(" + 
                                                    SqlHelper.Parameter("BILLGUID",SyncPlant.Common.SolvarixDB.Business) + "," +
                                                    SqlHelper.Parameter("BILLID",SyncPlant.Common.SolvarixDB.Business) + ",0," +
                                                    SqlHelper.Parameter("CREATORGUID",SyncPlant.Common.SolvarixDB.Business) + "," +
                                                    SqlHelper.Parameter("CREATORID",SyncPlant.Common.SolvarixDB.Business) + "," +
                                                    SqlHelper.Parameter("CREATORNAME",SyncPlant.Common.SolvarixDB.Business) + "," +
                                                    SqlHelper.Parameter("CREATEDATE",SyncPlant.Common.SolvarixDB.Business) + "," +
                                                    SqlHelper.Parameter("REMARK",SyncPlant.Common.SolvarixDB.Business) + "," +
                                                    SqlHelper.Parameter("UPDATESTAMP",SyncPlant.Common.SolvarixDB.Business) + ")";
                dbCmd = db.GetSqlStringCommand(sqlStr);
                db.AddInParameter(dbCmd, "BILLGUID", DbType.String, gGUID);
                db.AddInParameter(dbCmd, "BILLID", DbType.String, billID);
                // An absent or empty REMARK is stored as null rather than as an empty string.
                db.AddInParameter(dbCmd, "REMARK", DbType.String, xnRemark == null || string.IsNullOrEmpty(xnRemark.InnerText) ? null : xnRemark.InnerText.Trim());

                // Creator fields come from the logged-in user in Common.Login, never from the XML.
                db.AddInParameter(dbCmd, "CREATORGUID", DbType.String, Common.Login.UserGuid);
                db.AddInParameter(dbCmd, "CREATORID", DbType.String, Common.Login.UserInfo["USERID"]);
                db.AddInParameter(dbCmd, "CREATORNAME", DbType.String, Common.Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(dbCmd, "CREATEDATE", DbType.DateTime, dtNowTime);
                db.AddInParameter(dbCmd, "UPDATESTAMP", DbType.Double, dtNowTime.ToOADate());
                db.ExecuteNonQuery(dbCmd, dbTrans);

                // Every R element anywhere under QUOTEMATS is passed to Quotation.PriceCallBack
                // with the new header GUID, one call per row, inside the same transaction.
                XmlNodeList xnlMats = xmlDoc.SelectNodes("//QUOTEMATS//R");
                Quotation qt=new Quotation();
                for (int i = 0; i < xnlMats.Count; i++)
                    qt.PriceCallBack(gGUID, xnlMats[i], db, dbTrans);
            }
            else
            {
                throw new Exception("单据编号已存在。");
            }
            return opResult;
        }

        /// <summary>
        /// Rewrites AGREE and REMARK, restamps the row, then resends its quote lines; failures
        /// inside the try are returned in ERROR, while a missing GUID, BILLID or UPDATESTAMP node
        /// or a non-numeric stamp throws before it and reaches SaveBill's rollback directly.
        /// </summary>
        public OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult opResult = new OperateResult();
            string updateGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double updateStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                // CheckTimeStamp runs before any write, using the stamp the client received from
                // Add, GetAll or a previous Update.
                base.CheckTimeStamp(updateGuid, updateStamp, db, dbTrans);
                
                XmlNode xnRemark=xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode xnAgree = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                DateTime dtNowTime = DateTime.Now;

                opResult.GUID = updateGuid;
                opResult.UPDATESTAMP = dtNowTime.ToOADate().ToString();
                opResult.CUSTOMERINFO = billID;
                // STATE and BILLID are not written here; the BILLID from the XML is only echoed
                // back in CUSTOMERINFO.
                string sqlStr = @"UPDATE WM_PRICESHEET SET AGREE=" + SqlHelper.Parameter("AGREE",SyncPlant.Common.SolvarixDB.Business) + 
                                        ",REMARK=" + SqlHelper.Parameter("REMARK",SyncPlant.Common.SolvarixDB.Business) + 
                                        ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP",SyncPlant.Common.SolvarixDB.Business) + 
                                      " WHERE GUID=" + SqlHelper.Parameter("BILLGUID",SyncPlant.Common.SolvarixDB.Business);
                DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                db.AddInParameter(dbCmd, "BILLGUID", DbType.String, updateGuid);
                // An empty AGREE or REMARK node sets the column to null; Forwards later treats
                // only the text 1 in AGREE as approval.
                db.AddInParameter(dbCmd, "AGREE", DbType.String, xnAgree == null || string.IsNullOrEmpty(xnAgree.InnerText) ? null : xnAgree.InnerText.Trim());
                db.AddInParameter(dbCmd, "REMARK", DbType.String, xnRemark == null || string.IsNullOrEmpty(xnRemark.InnerText) ? null : xnRemark.InnerText.Trim());

                db.AddInParameter(dbCmd, "UPDATESTAMP", DbType.Double, dtNowTime.ToOADate());
                db.ExecuteNonQuery(dbCmd, dbTrans);

                Quotation qt=new Quotation();
                // ClearCallBack runs on the transaction before every submitted QUOTEMATS row is
                // passed to PriceCallBack again, the same pairing Delete and Add use.
                qt.ClearCallBack(updateGuid,db, dbTrans);
                //更新物资报价信息
                XmlNodeList xnlMats = xmlDoc.SelectNodes("//QUOTEMATS//R");
                for (int i = 0; i < xnlMats.Count; i++)
                {
                    qt.PriceCallBack(updateGuid, xnlMats[i], db, dbTrans);
                }
            }
            catch (Exception Ex)
            {
                opResult.ERROR = Ex.Message; 
            }
            return opResult;
        }

        public void BlankOut(RouteArgs args)
        {
            // Sets STATE 4 with its own command, outside any transaction; Find by default and
            // Query always leave such bills out.
            string updateGuid = args.DataGuid.ToString();
            Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
            string sqlStr = "UPDATE WM_PRICESHEET SET STATE=4 WHERE GUID=" + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
            db.AddInParameter(dbCmd, "GUID", DbType.String, updateGuid);
            db.ExecuteNonQuery(dbCmd);
        }

        #region IBizForm 成员

        OperateResult IBizForm.Save(string xmlBizData)
        {
            // Malformed XML makes LoadXml throw here, outside SaveBill's error handling, so the
            // caller gets the exception instead of an ERROR result.
            XmlDocument xmldoc= new XmlDocument();
            xmldoc.LoadXml(xmlBizData);
            return this.SaveBill(xmldoc);
        }

        OperateResult IBizForm.Save(XmlDocument bizData)
        {
            return null;
        }

        #endregion

        #region IRouteHandle 成员

        bool IRouteHandle.Backwards(RouteArgs args)
        {
            // Stepping back in the workflow is always accepted and leaves the row untouched.
            return true;
        }

        bool IRouteHandle.Forwards(RouteArgs args)
        {
            // DataGuid identifies the bill, CustomString carries the workflow state name tested
            // against BillSysState, and CustomStringName is only stored next to it.
            string updateGuid = args.DataGuid.ToString();
            string stateID = args.CustomString;
            string stateName = args.CustomStringName;
            string sqlStr = "";
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SyncPlant.Common.SolvarixDB.Business);
                // The header is read before any update, so the AGREE tested below is the value
                // saved by the last Update; a missing bill throws rather than returning false.
                DataSet ds = GetBillInfo(updateGuid);
                DataTable dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    string[] arrayState = Enum.GetNames(typeof(BillSysState));
                    // Contains on the name array compares exactly, so a state name in different
                    // letter case falls to the else branch below and sets STATE 1.
                    if (arrayState.Contains(stateID))
                    {
                        BillSysState state = (BillSysState)Enum.Parse(typeof(BillSysState), stateID);
                        //审批通过 //审批不通过 //批准后作废 
                        if (state == BillSysState.End)
                        {
                            // At End, AGREE equal to 1 moves the bill to STATE 2 and pushes the
                            // chosen prices back; any other AGREE, null included, sets STATE 3 and
                            // pushes nothing.
                            if (dt.Rows[0]["AGREE"].ToString() == "1")
                            {
                                sqlStr = "UPDATE WM_PRICESHEET SET STATE=2 WHERE GUID=" + SqlHelper.Parameter("GUID", SyncPlant.Common.SolvarixDB.Business);
                                DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                                db.AddInParameter(dbCmd, "GUID", DbType.String, updateGuid);
                                db.ExecuteNonQuery(dbCmd);

                                //写回采购计划 和需用计划 物资报价
                                PurchasePlan pp = new PurchasePlan();
                                Requirement rq = new Requirement();

                                // The STATE 2 update has already run on its own command, with no
                                // shared transaction, so an exception in this loop does not undo
                                // it.
                                DataSet ds2 = GetBillQuoteResult(updateGuid);
                                DataTable dt2 = ds2.Tables[0];
                                for (int i = 0; i < dt2.Rows.Count; i++)
                                {
                                    string guid = dt2.Rows[i]["GUID"].ToString();
                                    string selSGuid = dt2.Rows[i]["SGUID"].ToString();
                                    // An empty price becomes 0: a row with RP1 null and RP0 12.5
                                    // sends 0 and 12.5 to both callbacks.
                                    double selRP1 = string.IsNullOrEmpty(dt2.Rows[i]["RP1"].ToString()) ? 0 : Convert.ToDouble(dt2.Rows[i]["RP1"]);
                                    double selRP0 = string.IsNullOrEmpty(dt2.Rows[i]["RP0"].ToString()) ? 0 : Convert.ToDouble(dt2.Rows[i]["RP0"]);

                                    // Each selected line is sent to both PurchasePlan and
                                    // Requirement with the same detail GUID, supplier GUID and
                                    // price pair.
                                    pp.PriceCallBack(guid, selSGuid, selRP1, selRP0);
                                    rq.PriceCallBack(guid, selSGuid, selRP1, selRP0);
                                }
                            }
                            else
                            {
                                sqlStr = "UPDATE WM_PRICESHEET SET STATE=3 WHERE GUID=" + SqlHelper.Parameter("GUID", SyncPlant.Common.SolvarixDB.Business);
                                DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                                db.AddInParameter(dbCmd, "GUID", DbType.String, updateGuid);
                                db.ExecuteNonQuery(dbCmd);
                            }
                        }
                        else if (state == BillSysState.Invalid)
                        {
                            // Invalid hands off to BlankOut, which sets STATE 4 on a separate
                            // command.
                            this.BlankOut(args);
                        }
                        else if (state != BillSysState.Reject) //提交
                        {
                            // Reject leaves STATE as it is; every other recognised state that is
                            // neither End nor Invalid sets STATE 1.
                            sqlStr = "UPDATE WM_PRICESHEET SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SyncPlant.Common.SolvarixDB.Business);
                            DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                            db.AddInParameter(dbCmd, "GUID", DbType.String, updateGuid);
                            db.ExecuteNonQuery(dbCmd);
                        }
                    }
                    else
                    {
                        // A state name outside BillSysState is treated like a submission and also
                        // sets STATE 1.
                        sqlStr = "UPDATE WM_PRICESHEET SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SyncPlant.Common.SolvarixDB.Business);
                        DbCommand dbCmd = db.GetSqlStringCommand(sqlStr);
                        db.AddInParameter(dbCmd, "GUID", DbType.String, updateGuid);
                        db.ExecuteNonQuery(dbCmd);
                    }

                    // Whichever branch ran, the workflow state ID and name are written on every
                    // pass that gets here, Reject included.
                    sqlStr = "UPDATE WM_PRICESHEET SET WFSTATEID=" + SqlHelper.Parameter("WFSTATEID",SyncPlant.Common.SolvarixDB.Business) 
                                        + ",WFSTATENAME=" + SqlHelper.Parameter("WFSTATENAME",SyncPlant.Common.SolvarixDB.Business) 
                                        + " WHERE GUID=" + SqlHelper.Parameter("GUID",SyncPlant.Common.SolvarixDB.Business);
                    DbCommand dbCmd2 = db.GetSqlStringCommand(sqlStr);
                    db.AddInParameter(dbCmd2, "GUID", DbType.String, updateGuid);
                    db.AddInParameter(dbCmd2, "WFSTATEID", DbType.String, stateID);
                    db.AddInParameter(dbCmd2, "WFSTATENAME", DbType.String, stateName);
                    db.ExecuteNonQuery(dbCmd2);
                    // The log text is the same for every transition and uses the BILLID read
                    // before the changes.
                    SyncPlant.Common.Log.Write("WM_PRICESHEET]", "物资比质比价", SyncPlant.Common.Log.LogType.Modify, "提交物资比质比价单[" + dt.Rows[0]["BILLID"].ToString() + "]");
                }
                else
                {
                    throw new Exception("提交的单据已不存在。");
                }
                // true is returned only after all writes; failures surface as exceptions, never as
                // false.
                return true;
            }
            catch
            {
                // The catch only rethrows, so exceptions reach the workflow caller unchanged.
                throw;
            }
        }

        #endregion
    }
}
