/*
 * Reads and writes purchase contracts: a header row in WM_CONTRACT, its lines in
 * WM_CONTRACTDETAIL, and supplier names from WM_SUPPLIER. The query methods take an XML request,
 * add optional filters to the SQL, bind parameters, and return rows as XML in OperateResult.XML,
 * with failures as text in ERROR. All writes go through SaveBill. It opens one transaction, sends
 * the request to Add, Update or Audit according to CMDTYPE, saves attached files, then commits and
 * logs. Workflow callbacks and PaymentCallBack change STATE or PAYMONEY outside any transaction: 0
 * when inserted, 1 when forwarded, 2 when the route ends, 4 when voided.
 */
using System;
using System.Linq;

namespace Solvarix.SyncPlant.MIS.Bll.WM.ContractPack
{
    using System.Data;
    using System.Data.Common;
    using System.Xml;
    using Microsoft.Practices.EnterpriseLibrary.Data;
    using Solvarix.Common;
    using Solvarix.SyncPlant.Common;
    using Solvarix.SyncPlant.WorkFlow;
    using Solvarix.SyncPlant.WorkFlow.Activities;
    using Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack;
    using Solvarix.SyncPlant.Bll.Frame;
    /// <summary>
    /// 物资采购合同
    /// </summary>
    public class Contract : IBizForm, IRouteHandle
    {

        /// <summary>
        /// 得到合同
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Every failure, including a BDATE or EDATE that Convert.ToDateTime cannot parse, ends
            // in the catch below and comes back as ERROR text with XML left unset. Callers must
            // test ERROR; no exception reaches them.
            OperateResult or = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Each filter node is optional. A missing node or empty text adds no condition.
                // The same null-or-empty test is repeated when parameters are bound, so a
                // placeholder is added to the SQL exactly when its parameter is bound.
                XmlNode xnBDate = xmlDoc.SelectSingleNode("//BDATE");  //开始时间
                XmlNode xnEDate = xmlDoc.SelectSingleNode("//EDATE");  //结束时间
                XmlNode xnSGuid = xmlDoc.SelectSingleNode("//SGUID");  //供应商GUID
                XmlNode xnCreatorGuid = xmlDoc.SelectSingleNode("//CREATORGUID");  //制单人
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");  //状态
                // WHERE 1=1 lets every optional filter be appended the same way as " AND ...",
                // whichever filters are present.
                string strSql = @"SELECT A.GUID, A.CONTRACTID,A.CONTRACTTYPE, A.TOTALMONEY,A.CONTRACTDATE ,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.STATE,
                                B.SNAME 
                                FROM WM_CONTRACT A 
                                LEFT JOIN WM_SUPPLIER B ON A.SUPPLYID=B.GUID 
                                WHERE 1=1 ";
                //开始时间
                strSql += (xnBDate == null || string.IsNullOrEmpty(xnBDate.InnerText)) ? "" : " AND A.CONTRACTDATE   >=" + SqlHelper.SqlDate(Convert.ToDateTime(xnBDate.InnerText.Trim()), SolvarixDB.Business);
                //结束时间
                strSql += (xnEDate == null || string.IsNullOrEmpty(xnEDate.InnerText)) ? "" : " AND A.CONTRACTDATE   <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                //供应商
                strSql += (xnSGuid == null || string.IsNullOrEmpty(xnSGuid.InnerText)) ? "" : " AND A.SUPPLYID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                //制单人
                strSql += (xnCreatorGuid == null || string.IsNullOrEmpty(xnCreatorGuid.InnerText)) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                //状态
                strSql += (xnState == null || string.IsNullOrEmpty(xnState.InnerText)) ? " AND A.STATE<>4" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                //排序
                strSql += " ORDER BY CONTRACTDATE";
                // Dates go into the SQL as literals built by SqlHelper.SqlDate; they are not
                // bound. The end bound is EDATE plus one day with a strict "<", so an EDATE of day
                // D admits every CONTRACTDATE up to midnight after D, which covers all of D.
                // Without STATE the query adds STATE<>4 and hides voided contracts. Here, sending
                // STATE=4 is the only way to list them.
                DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                // These tests copy the ones used while building strSql, so each bound parameter
                // matches a placeholder already in the SQL text.
                if (xnSGuid != null && !string.IsNullOrEmpty(xnSGuid.InnerText))
                {
                    // In Find, SGUID is compared for equality with SUPPLYID. Query and QueryMats
                    // treat the same node as a substring search on the supplier's code and name.
                    dbBusiness.AddInParameter(dbcSql, "SGUID", DbType.String, xnSGuid.InnerText.Trim());
                }
                if (xnCreatorGuid != null && !string.IsNullOrEmpty(xnCreatorGuid.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "CREATORGUID", DbType.String, xnCreatorGuid.InnerText.Trim());
                }
                if (xnState != null && !string.IsNullOrEmpty(xnState.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "STATE", DbType.String, xnState.InnerText.Trim());
                }
                // The result set is turned into XML with each row as an element named R.
                or.XML = DataSetCast.DataSetToXml(dbBusiness.ExecuteDataSet(dbcSql), "R");
            }
            catch (Exception ex)
            {
                // Only the message is kept. The stack trace and exception type are dropped before
                // the result reaches the caller.
                or.ERROR = ex.Message;

            }
            return or;

        }


        /// <summary>
        /// 查询合同付款单
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult QueryPayment(XmlDocument xmlDoc)
        {
            OperateResult or = new OperateResult();

            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // GUID is required. A request without it throws NullReferenceException here, and
                // the catch returns it as ERROR.
                string strGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                // Payment detail lines point at a contract by its CONTRACTID number, not its GUID.
                // The join through WM_CONTRACT D turns the requested GUID into that number. Any
                // payment detail that carries the contract's current number is therefore returned.
                // The payment header and supplier joins are LEFT JOINs, so a detail line whose
                // header or supplier row is missing still appears, with nulls in those columns.
                string strSql = @"SELECT A.GUID,A.RM,A.CM,B.BILLID,B.PAYDATE,B.PAYDEPT,B.CREATEDATE,B.CREATORNAME,B.STATE,C.SNAME 
                            FROM WM_PAYMENTDETAIL A 
                            LEFT JOIN WM_PAYMENT B ON A.BILLGUID=B.GUID 
                            LEFT JOIN WM_SUPPLIER C ON B.SGUID=C.GUID 
                            LEFT JOIN WM_CONTRACT D ON A.CONTRACTID=D.CONTRACTID 
                            WHERE D.GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, strGuid);
                // The query runs on its own connection without a transaction, like the other read
                // methods that take only xmlDoc.
                or.XML = DataSetCast.DataSetToXml(dbBusiness.ExecuteDataSet(dbcSql), "R");

            }
            catch (Exception ex)
            {
                or.ERROR = ex.Message;

            }
            return or;

        }
        
        /// <summary>
        /// 得到采购合同材料
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult QueryMats(XmlDocument xmlDoc)
        {
            // Returns one row per contract line rather than per contract. The contract's header
            // fields and supplier name come first, followed by every column of the line (C.*).
            OperateResult or = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Eight optional filters are read. Each adds a condition only when its node has
                // text; STATE, when absent, adds STATE<>4 instead.
                XmlNode xnBDate     = xmlDoc.SelectSingleNode("//BDATE");       //开始时间
                XmlNode xnEDate     = xmlDoc.SelectSingleNode("//EDATE");       //结束时间
                XmlNode xnSGuid     = xmlDoc.SelectSingleNode("//SGUID");       //供应商GUID
                XmlNode xnCreatorGuid = xmlDoc.SelectSingleNode("//CREATORGUID"); //制单人
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");           //状态
                XmlNode xnCType = xmlDoc.SelectSingleNode("//CTYPE");           //合同类型
                XmlNode xnContractID = xmlDoc.SelectSingleNode("//CONTRACTID"); //合同编号
                XmlNode xnMName     = xmlDoc.SelectSingleNode("//MNAME");       //材料名称

                // The base condition C.ISSTAT=0 keeps only lines whose supply status is 0. That is
                // the status under which AddBillMaterial computes line money from quantity times
                // price.
                string strSql = @"SELECT A.CONTRACTID,A.CONTRACTTYPE,A.CONTRACTDATE,A.CREATEDATE,A.CREATORNAME,A.STATE,B.SNAME,C.* FROM WM_CONTRACTDETAIL C LEFT JOIN WM_CONTRACT A ON A.GUID=C.BILLGUID LEFT JOIN WM_SUPPLIER B ON A.SUPPLYID=B.GUID  
                                WHERE C.ISSTAT=0 ";
                //开始时间
                strSql += (xnBDate == null || string.IsNullOrEmpty(xnBDate.InnerText)) ? "" : " AND A.CONTRACTDATE   >=" + SqlHelper.SqlDate(Convert.ToDateTime(xnBDate.InnerText.Trim()), SolvarixDB.Business);
                //结束时间
                strSql += (xnEDate == null || string.IsNullOrEmpty(xnEDate.InnerText)) ? "" : " AND A.CONTRACTDATE   <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                //合同类型
                strSql += (xnCType == null || string.IsNullOrEmpty(xnCType.InnerText)) ? "" : " AND A.CONTRACTTYPE =" + SqlHelper.Parameter("CTYPE", SolvarixDB.Business) + " ";
                //供应商
                strSql += (xnSGuid == null || string.IsNullOrEmpty(xnSGuid.InnerText)) ? "" : " AND (B.MNEMONICCODE LIKE " + SqlHelper.Parameter("SCODE", SolvarixDB.Business) + " OR "
                                                                                        + "B.SNAME LIKE " + SqlHelper.Parameter("SNAME", SolvarixDB.Business) + ")";
                //合同编号
                strSql += (xnContractID == null || string.IsNullOrEmpty(xnContractID.InnerText)) ? "" : " AND A.CONTRACTID LIKE " + SqlHelper.Parameter("CONTRACTID", SolvarixDB.Business);
                //制单人
                strSql += (xnCreatorGuid == null || string.IsNullOrEmpty(xnCreatorGuid.InnerText)) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                //状态
                strSql += (xnState == null || string.IsNullOrEmpty(xnState.InnerText)) ? " AND A.STATE<>4" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                //材料名称
                strSql += (xnMName == null || string.IsNullOrEmpty(xnMName.InnerText)) ? "" : " AND C.MNAME LIKE " + SqlHelper.Parameter("MNAME", SolvarixDB.Business);

                //排序
                strSql += " ORDER BY CONTRACTID";
                // Because the SQL text was built from the same null-or-empty tests, each parameter
                // below is bound only when its placeholder exists.
                DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                if (xnCType != null && !string.IsNullOrEmpty(xnCType.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "CTYPE", DbType.String, xnCType.InnerText.Trim());
                }
                if (xnSGuid != null && !string.IsNullOrEmpty(xnSGuid.InnerText))
                {
                    // SGUID is a free-text term here, not a GUID. It is wrapped as %term% and
                    // bound twice, because two placeholders test supplier mnemonic code OR
                    // supplier name. A term "ab" finds every supplier whose code or name contains
                    // "ab".
                    dbBusiness.AddInParameter(dbcSql, "SCODE", DbType.String, "%" + xnSGuid.InnerText.Trim() + "%");
                    dbBusiness.AddInParameter(dbcSql, "SNAME", DbType.String, "%" + xnSGuid.InnerText.Trim() + "%");
                }
                if (xnContractID != null && !string.IsNullOrEmpty(xnContractID.InnerText))
                {
                    // Contract number and material name are substring matches too: "%" is added on
                    // both sides, so "007" matches any contract number containing 007.
                    dbBusiness.AddInParameter(dbcSql, "CONTRACTID", DbType.String, "%" + xnContractID.InnerText.Trim() + "%");
                }
                if (xnCreatorGuid != null && !string.IsNullOrEmpty(xnCreatorGuid.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "CREATORGUID", DbType.String, xnCreatorGuid.InnerText.Trim());
                }
                if (xnState != null && !string.IsNullOrEmpty(xnState.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "STATE", DbType.String, xnState.InnerText.Trim());
                }
                if (xnMName != null && !string.IsNullOrEmpty(xnMName.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "MNAME", DbType.String, "%" + xnMName.InnerText.Trim() + "%");
                }
                // Rows are ordered by CONTRACTID, so all lines of one contract are grouped
                // together in the output.
                or.XML = DataSetCast.DataSetToXml(dbBusiness.ExecuteDataSet(dbcSql), "R");

            }
            catch (Exception ex)
            {
                or.ERROR = ex.Message;

            }
            return or;

        }


        /// <summary>
        /// 按条件查询合同
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult Query(XmlDocument xmlDoc)
        {
            // Lists contract headers using the same filters as QueryMats except material name. It
            // also returns PAYMONEY and sorts by contract number, not by date as Find does.
            OperateResult or = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode xnBDate = xmlDoc.SelectSingleNode("//BDATE");  //开始时间
                XmlNode xnEDate = xmlDoc.SelectSingleNode("//EDATE");  //结束时间
                XmlNode xnSGuid = xmlDoc.SelectSingleNode("//SGUID");  //供应商GUID
                XmlNode xnCreatorGuid = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode xnCType = xmlDoc.SelectSingleNode("//CTYPE");  //合同类型
                XmlNode xnContractID = xmlDoc.SelectSingleNode("//CONTRACTID"); //合同编号
                // PAYMONEY is selected so a list can show how much of TOTALMONEY has been paid.
                // PaymentCallBack is the method in this class that raises it.
                string strSql = @"SELECT A.GUID, A.CONTRACTID,A.CONTRACTTYPE, A.TOTALMONEY,A.CONTRACTDATE ,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.STATE,A.PAYMONEY,
                                B.SNAME 
                                FROM WM_CONTRACT A 
                                LEFT JOIN WM_SUPPLIER B ON A.SUPPLYID=B.GUID 
                                WHERE 1=1 ";
                //开始时间
                strSql += (xnBDate == null || string.IsNullOrEmpty(xnBDate.InnerText)) ? "" : " AND A.CONTRACTDATE   >=" + SqlHelper.SqlDate(Convert.ToDateTime(xnBDate.InnerText.Trim()), SolvarixDB.Business);
                //结束时间
                strSql += (xnEDate == null || string.IsNullOrEmpty(xnEDate.InnerText)) ? "" : " AND A.CONTRACTDATE   <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                //合同类型
                strSql += (xnCType == null || string.IsNullOrEmpty(xnCType.InnerText)) ? "" : " AND A.CONTRACTTYPE =" + SqlHelper.Parameter("CTYPE", SolvarixDB.Business) + " ";
                //供应商
                strSql += (xnSGuid == null || string.IsNullOrEmpty(xnSGuid.InnerText)) ? "" : " AND (B.MNEMONICCODE LIKE " + SqlHelper.Parameter("SCODE", SolvarixDB.Business) + " OR " 
                                                                                        + "B.SNAME LIKE " + SqlHelper.Parameter("SNAME", SolvarixDB.Business) + ")";
                //合同编号
                strSql += (xnContractID == null || string.IsNullOrEmpty(xnContractID.InnerText)) ? "" : " AND A.CONTRACTID LIKE " + SqlHelper.Parameter("CONTRACTID", SolvarixDB.Business);
                //制单人
                strSql += (xnCreatorGuid == null || string.IsNullOrEmpty(xnCreatorGuid.InnerText)) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                //状态
                strSql += (xnState == null || string.IsNullOrEmpty(xnState.InnerText)) ? " AND A.STATE<>4" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                //排序
                strSql += " ORDER BY CONTRACTID";
                // From here, each parameter is bound under the same condition that added its
                // placeholder to strSql above. Changing one side without the other leaves the SQL
                // and the parameters out of step.
                DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                if (xnCType != null && !string.IsNullOrEmpty(xnCType.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "CTYPE", DbType.String, xnCType.InnerText.Trim());
                }
                if (xnSGuid != null && !string.IsNullOrEmpty(xnSGuid.InnerText))
                {
                    // Both supplier placeholders get the same %term% value, because one search
                    // term is tested against two columns.
                    dbBusiness.AddInParameter(dbcSql, "SCODE", DbType.String, "%" + xnSGuid.InnerText.Trim() + "%");
                    dbBusiness.AddInParameter(dbcSql, "SNAME", DbType.String, "%" + xnSGuid.InnerText.Trim() + "%");
                }
                if (xnContractID != null && !string.IsNullOrEmpty(xnContractID.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "CONTRACTID", DbType.String, "%" + xnContractID.InnerText.Trim() + "%");
                }
                if (xnCreatorGuid != null && !string.IsNullOrEmpty(xnCreatorGuid.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "CREATORGUID", DbType.String, xnCreatorGuid.InnerText.Trim());
                }
                if (xnState != null && !string.IsNullOrEmpty(xnState.InnerText))
                {
                    dbBusiness.AddInParameter(dbcSql, "STATE", DbType.String, xnState.InnerText.Trim());
                }
                // Errors from the query, or from a date that cannot be parsed, reach the catch
                // below and come back as ERROR text.
                or.XML = DataSetCast.DataSetToXml(dbBusiness.ExecuteDataSet(dbcSql), "R");

            }
            catch (Exception ex)
            {
                or.ERROR = ex.Message;

            }
            return or;

        }

        /// <summary>
        /// 得到数据
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public virtual OperateResult GetAll(XmlDocument xmlDoc)
        {
            // Reads the header and its lines with two separate queries outside any transaction. It
            // merges them into one Data element holding a MASTER element and a MATS element with
            // one R per line. Add, Update and Audit read the same paths (//MASTER/... and
            // //MATS//R), so a client can edit this document and send it back through SaveBill.
            OperateResult or = new OperateResult();
            try
            {
                // A request without GUID throws here, and the catch turns it into ERROR.
                string strGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                //打开记录
                DataSet dsInfo = GetBillInfo(strGuid);
                //打开记录
                DataSet dsMats = GetBillMaterials(strGuid);
                XmlDocument xdInfo = new XmlDocument();
                XmlDocument xdMats = new XmlDocument();
                // The row and root names passed here must match the paths selected below:
                // /Root/MASTER for the header and /MATS for the lines.
                xdInfo.LoadXml(DataSetCast.DataSetToXml(dsInfo, "MASTER", "Root"));
                xdMats.LoadXml(DataSetCast.DataSetToXml(dsMats, "R", "MATS"));

                XmlDocument xd = new XmlDocument();
                XmlElement xe = xd.CreateElement("Data");
                xd.AppendChild(xe);
                // Only the first MASTER element is taken. GetBillInfo filters on the primary GUID,
                // so at most one header row is expected. If no MASTER element is produced, xnInfo
                // is null and the OuterXml access below throws into the catch.
                XmlNode xnInfo = xdInfo.SelectSingleNode("/Root/MASTER");
                XmlNode xnMat = xdMats.SelectSingleNode("/MATS");
                // The fragments belong to other XmlDocument instances. Setting InnerXml from their
                // OuterXml text re-parses them into xd, so no node import is needed.
                xe.InnerXml = xnInfo.OuterXml + xnMat.OuterXml;
                or.XML = xd.OuterXml;

            }
            catch (Exception ex)
            {
                or.ERROR = ex.Message;
            }
            return or;
        }

        /// <summary>
        /// 得到合同信息
        /// </summary>
        /// <param name="billGuid"></param>
        /// <returns></returns>
        public DataSet GetBillInfo(string billGuid)
        {
            // Returns the whole header row plus the supplier name for one GUID. GetAll uses it to
            // build the edit document; Forwards uses its row count to decide whether the contract
            // still exists. It opens its own connection, so it does not see uncommitted changes
            // made in another method's transaction.
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = @"SELECT A.*,B.SNAME 
                                FROM WM_CONTRACT A 
                                LEFT JOIN WM_SUPPLIER B ON A.SUPPLYID=B.GUID 
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
            dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, billGuid);
            return dbBusiness.ExecuteDataSet(dbcSql);
        }
        
        /// <summary>
        /// 得到材料
        /// </summary>
        /// <param name="billGuid"></param>
        /// <returns></returns>
        public DataSet GetBillMaterials(string billGuid)
        {
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Lines come back in SHOWORDER order. That is the 1-based position in the request that
            // Add and Update passed to AddBillMaterial.
            string strSql = @"SELECT A.*  
                                FROM WM_CONTRACTDETAIL A 
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
            DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
            dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, billGuid);
            return dbBusiness.ExecuteDataSet(dbcSql);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            // Deletes a contract and all its lines in one transaction, after checking that the
            // contract still exists and is still in state 0.
            OperateResult or = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = dbBusiness.CreateConnection())
            {
                conn.Open();
                // The state read below runs inside the same transaction as the deletes, so the
                // check and both deletes commit or roll back as one unit.
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    // A missing GUID node throws here, inside the try, so the transaction is
                    // rolled back and the message returned in ERROR.
                    string strGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    //判断状态是否发生了改变
                    string strSql = @"SELECT STATE FROM WM_CONTRACT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                    dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, strGuid);
                    // ExecuteScalar returns null when no row matches, which the next test reports
                    // as a record that no longer exists.
                    object state = dbBusiness.ExecuteScalar(dbcSql, dbTrans);
                    // Only STATE 0 passes, the value Add inserts. Any other value means the
                    // contract has moved on (Forwards sets 1, the end of the route sets 2, voiding
                    // sets 4), and the delete is refused with the "already submitted" message.
                    if (state == null || state.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    else if (state.ToString() != "0")
                    {
                        throw new Exception("单据已提交，不能删除。");
                    }
                    //删除单据
                    strSql = @"DELETE WM_CONTRACT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                    dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, strGuid);
                    // The header delete and the line delete in DeleteBillMatereils share dbTrans.
                    // If either fails, the rollback leaves both tables as they were.
                    dbBusiness.ExecuteNonQuery(dbcSql, dbTrans);
                    //删除单据材料
                    DeleteBillMatereils(strGuid, dbBusiness, dbTrans);
                    // The log entry is written only after Commit, so a delete that was rolled back
                    // is never logged.
                    dbTrans.Commit();
                    //写日志
                    Log.Write("[WM_CONTRACT]", "物资采购合同", Log.LogType.Delete, "删除物资采购合同[" + strGuid + "]");
                }
                catch (Exception ex)
                {
                    // The message is captured before the rollback. The using block then disposes
                    // the connection whichever path was taken.
                    or.ERROR = ex.Message;
                    dbTrans.Rollback();
                }

            }
            return or;

        }

        /// <summary>
        /// 删除单据材料
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every line of the given contract inside the caller's transaction and never
            // commits. Delete uses it after removing the header. Update uses it to clear all
            // stored lines before reinserting the submitted ones.
            string strSql = @"DELETE WM_CONTRACTDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbcSql = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbcSql, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(dbcSql, dbTrans);
        }

        /// <summary>
        /// 统一保存入口
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            // Single entry point for insert, update and audit. It owns the connection and
            // transaction, so Add, Update and Audit must never commit or roll back themselves.
            OperateResult or = new OperateResult();

            try
            {
                Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = dbBusiness.CreateConnection())
                {
                    conn.Open();
                    // The transaction begins before CMDTYPE is validated. The missing-CMDTYPE
                    // exception below is thrown outside the inner try, goes straight to the outer
                    // catch, and comes back as ERROR.
                    DbTransaction dbTrans = conn.BeginTransaction();

                    XmlNode xmlCmdType = xmlDoc.SelectSingleNode("//CMDTYPE");
                    if (xmlCmdType == null || string.IsNullOrEmpty(xmlCmdType.InnerText))
                    {
                        throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    }
                    try
                    {
                        // Matching uses ToLower, so "Insert", "UPDATE" and "Audit" each select
                        // their branch.
                        if ("insert" == xmlCmdType.InnerText.ToLower())
                        {
                            or = Add(xmlDoc, dbBusiness, dbTrans);
                        }
                        else if ("update" == xmlCmdType.InnerText.ToLower())
                        {

                            or = Update(xmlDoc, dbBusiness, dbTrans);
                        }
                        else if ("audit" == xmlCmdType.InnerText.ToLower())
                        {
                            or = Audit(xmlDoc, dbBusiness, dbTrans);
                        }

                        // Update and Audit report their own failures through or.ERROR instead of
                        // throwing. Turning that text back into an exception here sends control to
                        // the inner catch, which rolls back. Add throws directly and ends in the
                        // same rollback.
                        if (!string.IsNullOrEmpty(or.ERROR))
                        {
                            throw new Exception(or.ERROR);
                        }

                        // Attached files are saved in the same transaction, after the bill writes.
                        // A failure while saving files therefore rolls back the contract changes
                        // too.
                        FileMng fm = new FileMng();
                        fm.SaveFiles(xmlDoc, dbBusiness, dbTrans);
                        // Nothing is visible to other connections until this commit; every
                        // statement issued by Add, Update, Audit and FileMng above runs in
                        // dbTrans.
                        dbTrans.Commit();
                        // Audit also takes the else branch and is logged as an update.
                        // CUSTOMERINFO carries the contract number set by whichever branch ran.
                        if ("insert" == xmlCmdType.InnerText.ToLower())
                        {
                            Log.Write("[WM_CONTRACT]", "物资采购合同", Log.LogType.Insert, "添加物资采购合同[" + or.CUSTOMERINFO + "]");
                        }
                        else
                        {
                            Log.Write("[WM_CONTRACT]", "物资采购合同", Log.LogType.Update, "保存物资采购合同[" + or.CUSTOMERINFO + "]");
                        }
                    }
                    catch
                    {
                        // Roll back, then rethrow, so the outer catch copies the message into
                        // ERROR on the result the branch produced.
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Both paths end here: the validation error thrown before the inner try, and any
                // error rethrown after rollback.
                or.ERROR = ex.Message;
            }
            return or;
        }
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public virtual OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Inserts the header with zero money and state 0, inserts each line, then writes the
            // sum of line money into TOTALMONEY, all in the caller's transaction. Its errors are
            // thrown, not placed in ERROR, and SaveBill's catch turns them into a rollback.
            OperateResult or = new OperateResult();
            //合同编号
            string strCONTRACTID = xmlDoc.SelectSingleNode("//CONTRACTID").InnerText.Trim();
            // Uniqueness of the contract number is checked by looking it up inside the same
            // transaction. The parameter is named GUID but carries the contract number.
            string strSql = @"SELECT CONTRACTID FROM WM_CONTRACT WHERE CONTRACTID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbcSql = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbcSql, "GUID", DbType.String, strCONTRACTID);
            // A null or empty result means no contract has this number yet. Only then does the
            // insert run; otherwise the else branch throws.
            object objFlag = db.ExecuteScalar(dbcSql, dbTrans);
            if (objFlag == null || objFlag.ToString() == "")
            {

                // The header GUID must come from the client; Add does not generate it. Line GUIDs,
                // by contrast, are created by AddBillMaterial.
                string strGUID          = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                //合同类型
                XmlNode xmlCONTRACTTYPE = xmlDoc.SelectSingleNode("//MASTER/CONTRACTTYPE");
                //供应商
                XmlNode xmlADDRES       = xmlDoc.SelectSingleNode("//MASTER/ADDRES");
                //签订日期
                XmlNode xmlCONTRACTDATE = xmlDoc.SelectSingleNode("//MASTER/CONTRACTDATE");
                //交货时间
                XmlNode xmlJHSJ         = xmlDoc.SelectSingleNode("//MASTER/JHSJ");
                //质量标准
                XmlNode xmlZLBZ         = xmlDoc.SelectSingleNode("//MASTER/ZLBZ");
                //材料入库
                XmlNode xmlCMRD         = xmlDoc.SelectSingleNode("//MASTER/CMRD");
                //包装标准
                XmlNode xmlBZBZ         = xmlDoc.SelectSingleNode("//MASTER/BZBZ");
                //售价调剂
                XmlNode xmlSJDB         = xmlDoc.SelectSingleNode("//MASTER/SJDB");
                //汇率税率
                XmlNode xmlHLSH         = xmlDoc.SelectSingleNode("//MASTER/HLSH");
                 //报到位置
                XmlNode xmlBDWS         = xmlDoc.SelectSingleNode("//MASTER/BDWS");
                //交货方式
                XmlNode xmlJHFS         = xmlDoc.SelectSingleNode("//MASTER/JHFS");
                //运输费用
                XmlNode xmlYSFS         = xmlDoc.SelectSingleNode("//MASTER/YSFS");
                //检验标准
                XmlNode xmlJYBZ         = xmlDoc.SelectSingleNode("//MASTER/JYBZ");
                //超退索赔
                XmlNode xmlCTSB         = xmlDoc.SelectSingleNode("//MASTER/CTSB");
                //结算方式
                XmlNode xmlJSFS         = xmlDoc.SelectSingleNode("//MASTER/JSFS");
                //担保方式
                XmlNode xmlDBFS         = xmlDoc.SelectSingleNode("//MASTER/DBFS");
                //变化调节
                XmlNode xmlBHTJ         = xmlDoc.SelectSingleNode("//MASTER/BHTJ");
                //违约责任
                XmlNode xmlWYZR         = xmlDoc.SelectSingleNode("//MASTER/WYZR");
                //合同争议
                XmlNode xmlHTZY         = xmlDoc.SelectSingleNode("//MASTER/HTZY");
                //生效日期
                XmlNode xmlSXRQ         = xmlDoc.SelectSingleNode("//MASTER/SXRQ");
                //其他约定
                XmlNode xmlQTYD         = xmlDoc.SelectSingleNode("//MASTER/QTYD");
                //供应商--开户银行--备注
                XmlNode xmlBPOSITION    = xmlDoc.SelectSingleNode("//MASTER/BPOSITION");
                //供应商--开户银行--公司
                XmlNode xmlBCORPORATION = xmlDoc.SelectSingleNode("//MASTER/BCORPORATION");
                //供应商--开户银行--代理人
                XmlNode xmlBAGENT       = xmlDoc.SelectSingleNode("//MASTER/BAGENT");
                //供应商--开户银行--电话
                XmlNode xmlBPHONE       = xmlDoc.SelectSingleNode("//MASTER/BPHONE");
                //供应商--开户银行--传真
                XmlNode xmlBFAX         = xmlDoc.SelectSingleNode("//MASTER/BFAX");
                //供应商--开户银行--开户银行
                XmlNode xmlBBANK        = xmlDoc.SelectSingleNode("//MASTER/BBANK");
                //供应商--开户银行--开户账号
                XmlNode xmlBACCOUNT     = xmlDoc.SelectSingleNode("//MASTER/BACCOUNT");
                //供应商--开户银行--邮政编码
                XmlNode xmlBPOSTALCODE  = xmlDoc.SelectSingleNode("//MASTER/BPOSTALCODE");
                //甲方--开户银行--备注
                XmlNode xmlAPOSTION     = xmlDoc.SelectSingleNode("//MASTER/APOSTION");
                //甲方--开户银行--公司
                XmlNode xmlACORPORATION = xmlDoc.SelectSingleNode("//MASTER/ACORPORATION");
                //甲方--开户银行--代理人
                XmlNode xmlAAGENT       = xmlDoc.SelectSingleNode("//MASTER/AAGENT");
                //甲方--开户银行--电话
                XmlNode xmlAPHONE       = xmlDoc.SelectSingleNode("//MASTER/APHONE");
                //甲方--开户银行--传真
                XmlNode xmlAFAX         = xmlDoc.SelectSingleNode("//MASTER/AFAX");
                //甲方--开户银行--开户银行
                XmlNode xmlABANK        = xmlDoc.SelectSingleNode("//MASTER/ABANK");
                //甲方--开户银行--开户账号
                XmlNode xmlAACCOUNT     = xmlDoc.SelectSingleNode("//MASTER/AACCOUNT");
                //甲方--开户银行--邮政编码
                XmlNode xmlAPOSTALCODE  = xmlDoc.SelectSingleNode("//MASTER/APOSTALCODE");
                //供应商GUID 
                XmlNode xmlSUPPLYID     = xmlDoc.SelectSingleNode("//MASTER/SUPPLYID");
                //供应商名称
                XmlNode xmlSUPPLY       = xmlDoc.SelectSingleNode("//MASTER/SUPPLY");
                //需方名称
                XmlNode xmlNEED         = xmlDoc.SelectSingleNode("//MASTER/NEED");
                //需方GUID
                XmlNode xmlNEEDID       = xmlDoc.SelectSingleNode("//MASTER/NEEDID");
                //合同金额
                XmlNode xmlTOTALMONEY   = xmlDoc.SelectSingleNode("//MASTER/TOTALMONEY");
                //交货时间数量
                XmlNode xmlJHSJSL       = xmlDoc.SelectSingleNode("//MASTER/JHSJSL");
                //状态
                XmlNode xmlSTATE        = xmlDoc.SelectSingleNode("//MASTER/STATE");
                //是否有库存凭证     
                XmlNode xmlHAVESTAT     = xmlDoc.SelectSingleNode("//MASTER/HAVESTAT");
                // One timestamp is used for CREATEDATE, the stored UPDATESTAMP and the returned
                // or.UPDATESTAMP. A client that keeps the returned value therefore passes
                // CheckTimeStamp on its next Update or Audit.
                DateTime dtNow = DateTime.Now;
                or.GUID = strGUID;
                or.UPDATESTAMP = dtNow.ToOADate().ToString();
                or.CUSTOMERINFO = strCONTRACTID;
                // TOTALMONEY, PAYMONEY and STATE are literal 0 in VALUES. The total is written
                // after the lines are inserted, payments are added later by PaymentCallBack, and
                // state 0 is the only state Delete accepts.
                strSql = "INSERT INTO WM_CONTRACT(GUID,CONTRACTID,CONTRACTTYPE,TOTALMONEY,PAYMONEY,SUPPLYID,SUPPLY,NEEDID,NEED,ADDRES,STATE,HAVESTAT,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP,CONTRACTDATE,JHSJ,ZLBZ,CMRD,BZBZ,SJDB,HLSH,BDWS,JHFS,YSFS,JYBZ,CTSB,JSFS,DBFS,BHTJ,WYZR,HTZY,SXRQ,QTYD,BPOSITION,BCORPORATION,BAGENT,BPHONE,BFAX,BBANK,BACCOUNT,BPOSTALCODE,APOSTION,ACORPORATION,AAGENT,APHONE,AFAX,ABANK,AACCOUNT,APOSTALCODE,JHSJSL) VALUES("
                     + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CONTRACTID", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CONTRACTTYPE", SolvarixDB.Business) + ",0,0,"
                     + SqlHelper.Parameter("SUPPLYID", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("SUPPLY", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("NEEDID", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("NEED", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("ADDRES", SolvarixDB.Business) + ",0,"
                     + SqlHelper.Parameter("HAVESTAT", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CONTRACTDATE", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("JHSJ", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("ZLBZ", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CMRD", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BZBZ", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("SJDB", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("HLSH", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BDWS", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("JHFS", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("YSFS", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("JYBZ", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("CTSB", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("JSFS", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("DBFS", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BHTJ", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("WYZR", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("HTZY", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("SXRQ", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("QTYD", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BPOSITION", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BCORPORATION", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BAGENT", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BPHONE", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BFAX", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BBANK", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BACCOUNT", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("BPOSTALCODE", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("APOSTION", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("ACORPORATION", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("AAGENT", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("APHONE", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("AFAX", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("ABANK", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("AACCOUNT", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("APOSTALCODE", SolvarixDB.Business) + ","
                     + SqlHelper.Parameter("JHSJSL", SolvarixDB.Business) + ")";
           
                // CONTRACTTYPE, SUPPLYID, SUPPLY, NEEDID, NEED, ADDRES, HAVESTAT and CONTRACTDATE
                // are read below without a null check, so leaving any of them out throws
                // NullReferenceException. The contract clause and bank fields are passed as null
                // when absent or empty. The creator columns come from Login for the signed-in
                // user, not from the request.
                dbcSql = db.GetSqlStringCommand(strSql);
                //合同GUID
                db.AddInParameter(dbcSql, "BILLGUID", DbType.String, strGUID);
                //合同编号
                db.AddInParameter(dbcSql, "CONTRACTID", DbType.String, strCONTRACTID);
                //合同类型
                db.AddInParameter(dbcSql, "CONTRACTTYPE", DbType.String, xmlCONTRACTTYPE.InnerText);
                //供应商ID
                db.AddInParameter(dbcSql, "SUPPLYID", DbType.String, xmlSUPPLYID.InnerText);
                //供应商名称
                db.AddInParameter(dbcSql, "SUPPLY", DbType.String, xmlSUPPLY.InnerText);
                //需方GUID
                db.AddInParameter(dbcSql, "NEEDID", DbType.String, xmlNEEDID.InnerText);
                //需方名称
                db.AddInParameter(dbcSql, "NEED", DbType.String, xmlNEED.InnerText);
                //供应商
                db.AddInParameter(dbcSql, "ADDRES", DbType.String, xmlADDRES.InnerText);
                //是否有库存凭证
                db.AddInParameter(dbcSql, "HAVESTAT", DbType.String, xmlHAVESTAT.InnerText);
                //制单人GUID
                db.AddInParameter(dbcSql, "CREATORGUID", DbType.String, Login.UserGuid);
                //制单人NO
                db.AddInParameter(dbcSql, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
                //制单人
                db.AddInParameter(dbcSql, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                //制单时间
                db.AddInParameter(dbcSql, "CREATEDATE", DbType.DateTime, dtNow);
                //时间戳
                db.AddInParameter(dbcSql, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                //签订日期
                db.AddInParameter(dbcSql, "CONTRACTDATE", DbType.Date, xmlCONTRACTDATE.InnerText);
                //交货时间
                db.AddInParameter(dbcSql, "JHSJ", DbType.String, (xmlJHSJ == null || string.IsNullOrEmpty(xmlJHSJ.InnerText)) ? null : xmlJHSJ.InnerText.Trim());
                //质量标准
                db.AddInParameter(dbcSql, "ZLBZ", DbType.String, (xmlZLBZ == null || string.IsNullOrEmpty(xmlZLBZ.InnerText)) ? null : xmlZLBZ.InnerText.Trim());
                //材料入库
                db.AddInParameter(dbcSql, "CMRD", DbType.String, (xmlCMRD == null || string.IsNullOrEmpty(xmlCMRD.InnerText)) ? null : xmlCMRD.InnerText.Trim());
                //包装标准
                db.AddInParameter(dbcSql, "BZBZ", DbType.String, (xmlBZBZ == null || string.IsNullOrEmpty(xmlBZBZ.InnerText)) ? null : xmlBZBZ.InnerText.Trim());
                //售价调剂
                db.AddInParameter(dbcSql, "SJDB", DbType.String, (xmlSJDB == null || string.IsNullOrEmpty(xmlSJDB.InnerText)) ? null : xmlSJDB.InnerText.Trim());
                //汇率税率
                db.AddInParameter(dbcSql, "HLSH", DbType.String, (xmlHLSH == null || string.IsNullOrEmpty(xmlHLSH.InnerText)) ? null : xmlHLSH.InnerText.Trim());
                //报到位置
                db.AddInParameter(dbcSql, "BDWS", DbType.String, (xmlBDWS == null || string.IsNullOrEmpty(xmlBDWS.InnerText)) ? null : xmlBDWS.InnerText.Trim());
                //交货方式
                db.AddInParameter(dbcSql, "JHFS", DbType.String, (xmlJHFS == null || string.IsNullOrEmpty(xmlJHFS.InnerText)) ? null : xmlJHFS.InnerText.Trim());
                //运输费用
                db.AddInParameter(dbcSql, "YSFS", DbType.String, (xmlYSFS == null || string.IsNullOrEmpty(xmlYSFS.InnerText)) ? null : xmlYSFS.InnerText.Trim());
                //检验标准
                db.AddInParameter(dbcSql, "JYBZ", DbType.String, (xmlJYBZ == null || string.IsNullOrEmpty(xmlJYBZ.InnerText)) ? null : xmlJYBZ.InnerText.Trim());
                //超退索赔
                db.AddInParameter(dbcSql, "CTSB", DbType.String, (xmlCTSB == null || string.IsNullOrEmpty(xmlCTSB.InnerText)) ? null : xmlCTSB.InnerText.Trim());
                //结算方式
                db.AddInParameter(dbcSql, "JSFS", DbType.String, (xmlJSFS == null || string.IsNullOrEmpty(xmlJSFS.InnerText)) ? null : xmlJSFS.InnerText.Trim());
                //担保方式
                db.AddInParameter(dbcSql, "DBFS", DbType.String, (xmlDBFS == null || string.IsNullOrEmpty(xmlDBFS.InnerText)) ? null : xmlDBFS.InnerText.Trim());
                //变化调节
                db.AddInParameter(dbcSql, "BHTJ", DbType.String, (xmlBHTJ == null || string.IsNullOrEmpty(xmlBHTJ.InnerText)) ? null : xmlBHTJ.InnerText.Trim());
                //违约责任
                db.AddInParameter(dbcSql, "WYZR", DbType.String, (xmlWYZR == null || string.IsNullOrEmpty(xmlWYZR.InnerText)) ? null : xmlWYZR.InnerText.Trim());
                //合同争议
                db.AddInParameter(dbcSql, "HTZY", DbType.String, (xmlHTZY == null || string.IsNullOrEmpty(xmlHTZY.InnerText)) ? null : xmlHTZY.InnerText.Trim());
                //生效日期
                db.AddInParameter(dbcSql, "SXRQ", DbType.String, (xmlSXRQ == null || string.IsNullOrEmpty(xmlSXRQ.InnerText)) ? null : xmlSXRQ.InnerText.Trim());
                //其他约定
                db.AddInParameter(dbcSql, "QTYD", DbType.String, (xmlQTYD == null || string.IsNullOrEmpty(xmlQTYD.InnerText)) ? null : xmlQTYD.InnerText.Trim());
                //供应商--开户银行--备注
                db.AddInParameter(dbcSql, "BPOSITION", DbType.String, (xmlBPOSITION == null || string.IsNullOrEmpty(xmlBPOSITION.InnerText)) ? null : xmlBPOSITION.InnerText.Trim());
                //供应商--开户银行--公司
                db.AddInParameter(dbcSql, "BCORPORATION", DbType.String, (xmlBCORPORATION == null || string.IsNullOrEmpty(xmlBCORPORATION.InnerText)) ? null : xmlBCORPORATION.InnerText.Trim());
                //供应商--开户银行--代理人
                db.AddInParameter(dbcSql, "BAGENT", DbType.String, (xmlBAGENT == null || string.IsNullOrEmpty(xmlBAGENT.InnerText)) ? null : xmlBAGENT.InnerText.Trim());
                //供应商--开户银行--电话
                db.AddInParameter(dbcSql, "BPHONE", DbType.String, (xmlBPHONE == null || string.IsNullOrEmpty(xmlBPHONE.InnerText)) ? null : xmlBPHONE.InnerText.Trim());
                //供应商--开户银行--传真
                db.AddInParameter(dbcSql, "BFAX", DbType.String, (xmlBFAX == null || string.IsNullOrEmpty(xmlBFAX.InnerText)) ? null : xmlBFAX.InnerText.Trim());
                //供应商--开户银行--开户银行
                db.AddInParameter(dbcSql, "BBANK", DbType.String, (xmlBBANK == null || string.IsNullOrEmpty(xmlBBANK.InnerText)) ? null : xmlBBANK.InnerText.Trim());
                //供应商--开户银行--开户账号
                db.AddInParameter(dbcSql, "BACCOUNT", DbType.String, (xmlBACCOUNT == null || string.IsNullOrEmpty(xmlBACCOUNT.InnerText)) ? null : xmlBACCOUNT.InnerText.Trim());
                //供应商--开户银行--邮政编码
                db.AddInParameter(dbcSql, "BPOSTALCODE", DbType.String, (xmlBPOSTALCODE == null || string.IsNullOrEmpty(xmlBPOSTALCODE.InnerText)) ? null : xmlBPOSTALCODE.InnerText.Trim());
                //甲方--开户银行--备注
                db.AddInParameter(dbcSql, "APOSTION", DbType.String, (xmlAPOSTION == null || string.IsNullOrEmpty(xmlAPOSTION.InnerText)) ? null : xmlAPOSTION.InnerText.Trim());
                //甲方--开户银行--公司
                db.AddInParameter(dbcSql, "ACORPORATION", DbType.String, (xmlACORPORATION == null || string.IsNullOrEmpty(xmlACORPORATION.InnerText)) ? null : xmlACORPORATION.InnerText.Trim());
                //甲方--开户银行--代理人
                db.AddInParameter(dbcSql, "AAGENT", DbType.String, (xmlAAGENT == null || string.IsNullOrEmpty(xmlAAGENT.InnerText)) ? null : xmlAAGENT.InnerText.Trim());
                //甲方--开户银行--电话
                db.AddInParameter(dbcSql, "APHONE", DbType.String, (xmlAPHONE == null || string.IsNullOrEmpty(xmlAPHONE.InnerText)) ? null : xmlAPHONE.InnerText.Trim());
                //甲方--开户银行--传真
                db.AddInParameter(dbcSql, "AFAX", DbType.String, (xmlAFAX == null || string.IsNullOrEmpty(xmlAFAX.InnerText)) ? null : xmlAFAX.InnerText.Trim());
                //甲方--开户银行--开户银行
                db.AddInParameter(dbcSql, "ABANK", DbType.String, (xmlABANK == null || string.IsNullOrEmpty(xmlABANK.InnerText)) ? null : xmlABANK.InnerText.Trim());
                //甲方--开户银行--开户账号
                db.AddInParameter(dbcSql, "AACCOUNT", DbType.String, (xmlAACCOUNT == null || string.IsNullOrEmpty(xmlAACCOUNT.InnerText)) ? null : xmlAACCOUNT.InnerText.Trim());
                //甲方--开户银行--邮政编码
                db.AddInParameter(dbcSql, "APOSTALCODE", DbType.String, (xmlAPOSTALCODE == null || string.IsNullOrEmpty(xmlAPOSTALCODE.InnerText)) ? null : xmlAPOSTALCODE.InnerText.Trim());
                //交货时间数量
                db.AddInParameter(dbcSql, "JHSJSL", DbType.String, (xmlJHSJSL == null || string.IsNullOrEmpty(xmlJHSJSL.InnerText)) ? null : xmlJHSJSL.InnerText.Trim());
                // The header must exist before its lines are inserted, and the lines before the
                // total can be written back.
                db.ExecuteNonQuery(dbcSql, dbTrans);

                //处理明细
                double TOTALMONEY = 0;
                // //MATS//R selects every R element at any depth under any MATS element, in
                // document order. That order becomes SHOWORDER 1, 2, 3 and so on.
                XmlNodeList xnlMats = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < xnlMats.Count; i++)
                {
                    // Example with two lines of ISSTAT 0: 3 × 12.5 gives 37.5, and 2 × 4.333 gives
                    // 8.666, rounded to 8.67. TOTALMONEY becomes 46.17. A line with any other
                    // ISSTAT returns 0 here and adds nothing.
                    double dMatMoney = 0;
                    // i + 1 is passed as the show order and stored as the line's SHOWORDER.
                    AddBillMaterial(strGUID, strCONTRACTID, i + 1, xnlMats.Item(i), db, dbTrans, out dMatMoney);
                    TOTALMONEY += dMatMoney;
                }
                //更新合同金额
                strSql = "UPDATE WM_CONTRACT SET  TOTALMONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                // The total is rounded to 2 places again before it is stored. This clears any
                // floating-point residue left by adding values that were each already rounded.
                dbcSql = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbcSql, "GUID", DbType.String, strGUID);
                db.AddInParameter(dbcSql, "MONEY", DbType.Double, Bll.WM.StockPack.BillFrameWork.Round(TOTALMONEY, 2));
                db.ExecuteNonQuery(dbcSql, dbTrans);
            }
            else
            {
                // A duplicate contract number is thrown rather than set in ERROR. SaveBill's inner
                // catch rolls back and returns the message.
                throw new Exception("合同编号已存在。");
            }

            return or;

        }


        /// <summary>
        /// 检查时间戳
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="timeStamp"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual void CheckTimeStamp(string billGuid, double timeStamp, Database db, DbTransaction dbTrans)
        {

            // Optimistic concurrency check. The UPDATESTAMP the client loaded must equal the
            // stored one; otherwise another save happened in between. It runs inside the caller's
            // transaction, before any write.
            DbCommand dbcSql;
            string strSql = @"SELECT UPDATESTAMP FROM WM_CONTRACT WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
            dbcSql = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbcSql, "p1", DbType.String, billGuid);
            // A null result means the GUID matches no row, which is reported separately from a
            // stamp mismatch.
            object objStamp = db.ExecuteScalar(dbcSql, dbTrans);
            if (objStamp != null)
            {
                // Both values are OA dates: days stored as a double, with the fraction holding the
                // time. DateTime.FromOADate rounds each to whole milliseconds, so the 0.001 ms
                // tolerance in effect demands the same millisecond. A stamp written by another
                // save one second later differs by about 1000 ms and raises the "modified, reopen"
                // error.
                if (Math.Abs((DateTime.FromOADate(timeStamp) - DateTime.FromOADate(Convert.ToDouble(objStamp))).TotalMilliseconds) > 0.001)
                {
                    throw new Exception("您保存的单据已被修改，请重新打开。");
                }
            }
            else
            {
                // The message tells the user the bill is gone rather than changed, so they know
                // reopening it will not help.
                throw new Exception("您保存的单据已不存在。");
            }

        }

        /// <summary>
        /// 更新单据
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public virtual OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // GUID, CONTRACTID and UPDATESTAMP are read before the try, so a missing node or a
            // stamp that is not a number throws straight to SaveBill. Everything inside the try,
            // including a stamp conflict, is caught and returned as ERROR. SaveBill turns that
            // back into a rollback.
            OperateResult or = new OperateResult();
            //GUID
            string strGUID = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            //合同编号
            string strContractID = xmlDoc.SelectSingleNode("//MASTER/CONTRACTID").InnerText.Trim();
            //时间戳
            double dTimeStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            // Nothing is written before CheckTimeStamp succeeds, so a stale edit changes neither
            // the header nor the lines.
            try
            {
                //检查时间戳是否已经发生改变（已经被其他用户修改过）
                CheckTimeStamp(strGUID, dTimeStamp, db, dbTrans);

                //合同编号
                XmlNode xmlCONTRACTID   = xmlDoc.SelectSingleNode("//MASTER/CONTRACTID");
                //合同类型
                XmlNode xmlCONTRACTTYPE = xmlDoc.SelectSingleNode("//MASTER/CONTRACTTYPE");
                //供应商
                XmlNode xmlADDRES       = xmlDoc.SelectSingleNode("//MASTER/ADDRES");

                XmlNode xmlCONTRACTDATE = xmlDoc.SelectSingleNode("//MASTER/CONTRACTDATE");
                //交货时间
                XmlNode xmlJHSJ         = xmlDoc.SelectSingleNode("//MASTER/JHSJ");
                //质量标准
                XmlNode xmlZLBZ         = xmlDoc.SelectSingleNode("//MASTER/ZLBZ");
                //材料入库
                XmlNode xmlCMRD         = xmlDoc.SelectSingleNode("//MASTER/CMRD");
                //包装标准
                XmlNode xmlBZBZ         = xmlDoc.SelectSingleNode("//MASTER/BZBZ");
                //售价调剂
                XmlNode xmlSJDB         = xmlDoc.SelectSingleNode("//MASTER/SJDB");
                //汇率税率
                XmlNode xmlHLSH         = xmlDoc.SelectSingleNode("//MASTER/HLSH");
                //报到位置
                XmlNode xmlBDWS         = xmlDoc.SelectSingleNode("//MASTER/BDWS");
                //交货方式
                XmlNode xmlJHFS         = xmlDoc.SelectSingleNode("//MASTER/JHFS");
                //运输费用
                XmlNode xmlYSFS         = xmlDoc.SelectSingleNode("//MASTER/YSFS");
                //检验标准
                XmlNode xmlJYBZ         = xmlDoc.SelectSingleNode("//MASTER/JYBZ");
                //超退索赔
                XmlNode xmlCTSB         = xmlDoc.SelectSingleNode("//MASTER/CTSB");
                //结算方式
                XmlNode xmlJSFS         = xmlDoc.SelectSingleNode("//MASTER/JSFS");
                //担保方式
                XmlNode xmlDBFS         = xmlDoc.SelectSingleNode("//MASTER/DBFS");
                //变化调节
                XmlNode xmlBHTJ         = xmlDoc.SelectSingleNode("//MASTER/BHTJ");
                //违约责任
                XmlNode xmlWYZR         = xmlDoc.SelectSingleNode("//MASTER/WYZR");
                //合同争议
                XmlNode xmlHTZY         = xmlDoc.SelectSingleNode("//MASTER/HTZY");
                //生效日期
                XmlNode xmlSXRQ         = xmlDoc.SelectSingleNode("//MASTER/SXRQ");
                //其他约定
                XmlNode xmlQTYD         = xmlDoc.SelectSingleNode("//MASTER/QTYD");
                //供应商--开户银行--备注
                XmlNode xmlBPOSITION    = xmlDoc.SelectSingleNode("//MASTER/BPOSITION");
                //供应商--开户银行--公司
                XmlNode xmlBCORPORATION = xmlDoc.SelectSingleNode("//MASTER/BCORPORATION");
                //供应商--开户银行--代理人
                XmlNode xmlBAGENT       = xmlDoc.SelectSingleNode("//MASTER/BAGENT");
                //供应商--开户银行--电话
                XmlNode xmlBPHONE       = xmlDoc.SelectSingleNode("//MASTER/BPHONE");
                //供应商--开户银行--传真
                XmlNode xmlBFAX         = xmlDoc.SelectSingleNode("//MASTER/BFAX");
                //供应商--开户银行--开户银行
                XmlNode xmlBBANK        = xmlDoc.SelectSingleNode("//MASTER/BBANK");
                //供应商--开户银行--开户账号
                XmlNode xmlBACCOUNT     = xmlDoc.SelectSingleNode("//MASTER/BACCOUNT");
                //供应商--开户银行--邮政编码
                XmlNode xmlBPOSTALCODE  = xmlDoc.SelectSingleNode("//MASTER/BPOSTALCODE");
                //甲方--开户银行--备注
                XmlNode xmlAPOSTION     = xmlDoc.SelectSingleNode("//MASTER/APOSTION");
                //甲方--开户银行--公司
                XmlNode xmlACORPORATION = xmlDoc.SelectSingleNode("//MASTER/ACORPORATION");
                //甲方--开户银行--代理人
                XmlNode xmlAAGENT       = xmlDoc.SelectSingleNode("//MASTER/AAGENT");
                //甲方--开户银行--电话
                XmlNode xmlAPHONE       = xmlDoc.SelectSingleNode("//MASTER/APHONE");
                //甲方--开户银行--传真
                XmlNode xmlAFAX         = xmlDoc.SelectSingleNode("//MASTER/AFAX");
                //甲方--开户银行--开户银行
                XmlNode xmlABANK        = xmlDoc.SelectSingleNode("//MASTER/ABANK");
                //甲方--开户银行--开户账号
                XmlNode xmlAACCOUNT     = xmlDoc.SelectSingleNode("//MASTER/AACCOUNT");
                //甲方--开户银行--邮政编码
                XmlNode xmlAPOSTALCODE  = xmlDoc.SelectSingleNode("//MASTER/APOSTALCODE");
                //供应商GUID 
                XmlNode xmlSUPPLYID     = xmlDoc.SelectSingleNode("//MASTER/SUPPLYID");
                //供应商名称
                XmlNode xmlSUPPLY       = xmlDoc.SelectSingleNode("//MASTER/SUPPLY");
                //需方名称
                XmlNode xmlNEED         = xmlDoc.SelectSingleNode("//MASTER/NEED");
                //需方GUID
                XmlNode xmlNEEDID       = xmlDoc.SelectSingleNode("//MASTER/NEEDID");
                //合同金额
                XmlNode xmlTOTALMONEY   = xmlDoc.SelectSingleNode("//MASTER/TOTALMONEY");
                //交货时间数量
                XmlNode xmlJHSJSL       = xmlDoc.SelectSingleNode("//MASTER/JHSJSL");
                //状态     
                XmlNode xmlSTATE        = xmlDoc.SelectSingleNode("//MASTER/STATE");
                //是否有库存凭证     
                XmlNode xmlHAVESTAT     = xmlDoc.SelectSingleNode("//MASTER/HAVESTAT");
                // The new stamp returned here is the one the client must send on its next save.
                // The old stamp stops matching as soon as this transaction commits.
                DateTime dtNow = DateTime.Now;
                or.GUID            = strGUID;
                or.UPDATESTAMP     = dtNow.ToOADate().ToString();
                or.CUSTOMERINFO    = strContractID;

                string strSql;
                DbCommand dbcSql;
                // The SET list covers the editable header columns plus a new UPDATESTAMP. STATE,
                // PAYMONEY and the creator columns are left as they are. TOTALMONEY is rewritten
                // separately once the new lines have been inserted.
                strSql = @"UPDATE WM_CONTRACT SET CONTRACTID=" + SqlHelper.Parameter("CONTRACTID", SolvarixDB.Business)
                         + ",CONTRACTTYPE=" + SqlHelper.Parameter("CONTRACTTYPE", SolvarixDB.Business)
                         + ",SUPPLYID=" + SqlHelper.Parameter("SUPPLYID", SolvarixDB.Business) 
                         + ",SUPPLY=" + SqlHelper.Parameter("SUPPLY", SolvarixDB.Business)
                         + ",NEEDID=" + SqlHelper.Parameter("NEEDID", SolvarixDB.Business)
                         + ",NEED=" + SqlHelper.Parameter("NEED", SolvarixDB.Business)
                         + ",ADDRES=" + SqlHelper.Parameter("ADDRES", SolvarixDB.Business)
                         + ",CONTRACTDATE=" + SqlHelper.Parameter("CONTRACTDATE", SolvarixDB.Business)
                         + ",HAVESTAT=" + SqlHelper.Parameter("HAVESTAT", SolvarixDB.Business)
                         + ",JHSJ=" + SqlHelper.Parameter("JHSJ", SolvarixDB.Business)
                         + ",ZLBZ=" + SqlHelper.Parameter("ZLBZ", SolvarixDB.Business)
                         + ",CMRD        =" + SqlHelper.Parameter("CMRD", SolvarixDB.Business)
                         + ",BZBZ        =" + SqlHelper.Parameter("BZBZ", SolvarixDB.Business)
                         + ",SJDB        =" + SqlHelper.Parameter("SJDB", SolvarixDB.Business)
                         + ",HLSH        =" + SqlHelper.Parameter("HLSH", SolvarixDB.Business)
                         + ",BDWS        =" + SqlHelper.Parameter("BDWS", SolvarixDB.Business)
                         + ",JHFS        =" + SqlHelper.Parameter("JHFS", SolvarixDB.Business)
                         + ",YSFS        =" + SqlHelper.Parameter("YSFS", SolvarixDB.Business)
                         + ",JYBZ        =" + SqlHelper.Parameter("JYBZ", SolvarixDB.Business)
                         + ",CTSB        =" + SqlHelper.Parameter("CTSB", SolvarixDB.Business)
                         + ",JSFS        =" + SqlHelper.Parameter("JSFS", SolvarixDB.Business)
                         + ",DBFS        =" + SqlHelper.Parameter("DBFS", SolvarixDB.Business)
                         + ",BHTJ        =" + SqlHelper.Parameter("BHTJ", SolvarixDB.Business)
                         + ",WYZR        =" + SqlHelper.Parameter("WYZR", SolvarixDB.Business)
                         + ",HTZY        =" + SqlHelper.Parameter("HTZY", SolvarixDB.Business)
                         + ",SXRQ        =" + SqlHelper.Parameter("SXRQ", SolvarixDB.Business)
                         + ",QTYD        =" + SqlHelper.Parameter("QTYD", SolvarixDB.Business)
                         + ",BPOSITION   =" + SqlHelper.Parameter("BPOSITION", SolvarixDB.Business)
                         + ",BCORPORATION=" + SqlHelper.Parameter("BCORPORATION", SolvarixDB.Business)
                         + ",BAGENT      =" + SqlHelper.Parameter("BAGENT", SolvarixDB.Business)
                         + ",BPHONE      =" + SqlHelper.Parameter("BPHONE", SolvarixDB.Business)
                         + ",BFAX        =" + SqlHelper.Parameter("BFAX", SolvarixDB.Business)
                         + ",BBANK       =" + SqlHelper.Parameter("BBANK", SolvarixDB.Business)
                         + ",BACCOUNT    =" + SqlHelper.Parameter("BACCOUNT", SolvarixDB.Business)
                         + ",BPOSTALCODE =" + SqlHelper.Parameter("BPOSTALCODE", SolvarixDB.Business)
                         + ",APOSTION    =" + SqlHelper.Parameter("APOSTION", SolvarixDB.Business)
                         + ",ACORPORATION=" + SqlHelper.Parameter("ACORPORATION", SolvarixDB.Business)
                         + ",AAGENT      =" + SqlHelper.Parameter("AAGENT", SolvarixDB.Business)
                         + ",APHONE      =" + SqlHelper.Parameter("APHONE", SolvarixDB.Business)
                         + ",AFAX        =" + SqlHelper.Parameter("AFAX", SolvarixDB.Business)
                         + ",ABANK       =" + SqlHelper.Parameter("ABANK", SolvarixDB.Business)
                         + ",AACCOUNT    =" + SqlHelper.Parameter("AACCOUNT", SolvarixDB.Business)
                         + ",APOSTALCODE =" + SqlHelper.Parameter("APOSTALCODE", SolvarixDB.Business)
                         + ",JHSJSL="       + SqlHelper.Parameter("JHSJSL", SolvarixDB.Business)
                         + ",UPDATESTAMP="  + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                         + " WHERE GUID="   + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                     
                // As in Add, the required header fields are read without null checks. Here
                // HAVESTAT is also treated as optional and becomes null when absent.
                dbcSql = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbcSql, "BILLGUID", DbType.String, strGUID);
                //合同编号
                db.AddInParameter(dbcSql, "CONTRACTID", DbType.String, xmlCONTRACTID.InnerText);
                //合同类型
                db.AddInParameter(dbcSql, "CONTRACTTYPE", DbType.String, xmlCONTRACTTYPE.InnerText);
                //供应商ID
                db.AddInParameter(dbcSql, "SUPPLYID", DbType.String, xmlSUPPLYID.InnerText);
                //供应商名称
                db.AddInParameter(dbcSql, "SUPPLY", DbType.String, xmlSUPPLY.InnerText);
                //需方GUID
                db.AddInParameter(dbcSql, "NEEDID", DbType.String, xmlNEEDID.InnerText);
                //需方名称
                db.AddInParameter(dbcSql, "NEED", DbType.String, xmlNEED.InnerText);
                //供应商
                db.AddInParameter(dbcSql, "ADDRES", DbType.String, xmlADDRES.InnerText);
                //签订日期
                db.AddInParameter(dbcSql, "CONTRACTDATE", DbType.Date, xmlCONTRACTDATE.InnerText);
                //是否有库存凭证
                db.AddInParameter(dbcSql, "HAVESTAT", DbType.String, (xmlHAVESTAT == null || string.IsNullOrEmpty(xmlHAVESTAT.InnerText)) ? null : xmlHAVESTAT.InnerText.Trim());
                //交货时间
                db.AddInParameter(dbcSql, "JHSJ", DbType.String, (xmlJHSJ == null || string.IsNullOrEmpty(xmlJHSJ.InnerText)) ? null : xmlJHSJ.InnerText.Trim());
                //时间戳               
                db.AddInParameter(dbcSql, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                //质量标准
                db.AddInParameter(dbcSql, "ZLBZ", DbType.String, (xmlZLBZ == null || string.IsNullOrEmpty(xmlZLBZ.InnerText)) ? null : xmlZLBZ.InnerText.Trim());                
                //材料入库
                db.AddInParameter(dbcSql, "CMRD", DbType.String, (xmlCMRD == null || string.IsNullOrEmpty(xmlCMRD.InnerText)) ? null : xmlCMRD.InnerText.Trim());  
                //包装标准
                db.AddInParameter(dbcSql, "BZBZ", DbType.String, (xmlBZBZ == null || string.IsNullOrEmpty(xmlBZBZ.InnerText)) ? null : xmlBZBZ.InnerText.Trim());  
                //售价调剂
                db.AddInParameter(dbcSql, "SJDB", DbType.String, (xmlSJDB == null || string.IsNullOrEmpty(xmlSJDB.InnerText)) ? null : xmlSJDB.InnerText.Trim());  
                //汇率税率
                db.AddInParameter(dbcSql, "HLSH", DbType.String, (xmlHLSH == null || string.IsNullOrEmpty(xmlHLSH.InnerText)) ? null : xmlHLSH.InnerText.Trim());  
                //报到位置
                db.AddInParameter(dbcSql, "BDWS", DbType.String, (xmlBDWS == null || string.IsNullOrEmpty(xmlBDWS.InnerText)) ? null : xmlBDWS.InnerText.Trim()); 
                //交货方式
                db.AddInParameter(dbcSql, "JHFS", DbType.String, (xmlJHFS == null || string.IsNullOrEmpty(xmlJHFS.InnerText)) ? null : xmlJHFS.InnerText.Trim());  
                //运输费用
                db.AddInParameter(dbcSql, "YSFS", DbType.String, (xmlYSFS == null || string.IsNullOrEmpty(xmlYSFS.InnerText)) ? null : xmlYSFS.InnerText.Trim());  
                //检验标准
                db.AddInParameter(dbcSql, "JYBZ", DbType.String, (xmlJYBZ == null || string.IsNullOrEmpty(xmlJYBZ.InnerText)) ? null : xmlJYBZ.InnerText.Trim());  
                //超退索赔
                db.AddInParameter(dbcSql, "CTSB", DbType.String, (xmlCTSB == null || string.IsNullOrEmpty(xmlCTSB.InnerText)) ? null : xmlCTSB.InnerText.Trim());  
                //结算方式
                db.AddInParameter(dbcSql, "JSFS", DbType.String, (xmlJSFS == null || string.IsNullOrEmpty(xmlJSFS.InnerText)) ? null : xmlJSFS.InnerText.Trim());  
                //担保方式
                db.AddInParameter(dbcSql, "DBFS", DbType.String, (xmlDBFS == null || string.IsNullOrEmpty(xmlDBFS.InnerText)) ? null : xmlDBFS.InnerText.Trim());  
                //变化调节
                db.AddInParameter(dbcSql, "BHTJ", DbType.String, (xmlBHTJ == null || string.IsNullOrEmpty(xmlBHTJ.InnerText)) ? null : xmlBHTJ.InnerText.Trim());  
                //违约责任
                db.AddInParameter(dbcSql, "WYZR", DbType.String, (xmlWYZR == null || string.IsNullOrEmpty(xmlWYZR.InnerText)) ? null : xmlWYZR.InnerText.Trim());  
                //合同争议
                db.AddInParameter(dbcSql, "HTZY", DbType.String, (xmlHTZY == null || string.IsNullOrEmpty(xmlHTZY.InnerText)) ? null : xmlHTZY.InnerText.Trim());  
                //生效日期
                db.AddInParameter(dbcSql, "SXRQ", DbType.String, (xmlSXRQ == null || string.IsNullOrEmpty(xmlSXRQ.InnerText)) ? null : xmlSXRQ.InnerText.Trim());  
                //其他约定
                db.AddInParameter(dbcSql, "QTYD", DbType.String, (xmlQTYD == null || string.IsNullOrEmpty(xmlQTYD.InnerText)) ? null : xmlQTYD.InnerText.Trim());  
                //供应商--开户银行--备注
                db.AddInParameter(dbcSql, "BPOSITION", DbType.String, (xmlBPOSITION == null || string.IsNullOrEmpty(xmlBPOSITION.InnerText)) ? null : xmlBPOSITION.InnerText.Trim());  
                //供应商--开户银行--公司
                db.AddInParameter(dbcSql, "BCORPORATION", DbType.String, (xmlBCORPORATION == null || string.IsNullOrEmpty(xmlBCORPORATION.InnerText)) ? null : xmlBCORPORATION.InnerText.Trim());  
                //供应商--开户银行--代理人
                db.AddInParameter(dbcSql, "BAGENT", DbType.String, (xmlBAGENT == null || string.IsNullOrEmpty(xmlBAGENT.InnerText)) ? null : xmlBAGENT.InnerText.Trim());  
                //供应商--开户银行--电话
                db.AddInParameter(dbcSql, "BPHONE", DbType.String, (xmlBPHONE == null || string.IsNullOrEmpty(xmlBPHONE.InnerText)) ? null : xmlBPHONE.InnerText.Trim());  
                //供应商--开户银行--传真
                db.AddInParameter(dbcSql, "BFAX", DbType.String, (xmlBFAX == null || string.IsNullOrEmpty(xmlBFAX.InnerText)) ? null : xmlBFAX.InnerText.Trim());  
                //供应商--开户银行--开户银行
                db.AddInParameter(dbcSql, "BBANK", DbType.String, (xmlBBANK == null || string.IsNullOrEmpty(xmlBBANK.InnerText)) ? null : xmlBBANK.InnerText.Trim());  
                //供应商--开户银行--开户账号
                db.AddInParameter(dbcSql, "BACCOUNT", DbType.String, (xmlBACCOUNT == null || string.IsNullOrEmpty(xmlBACCOUNT.InnerText)) ? null : xmlBACCOUNT.InnerText.Trim());  
                //供应商--开户银行--邮政编码
                db.AddInParameter(dbcSql, "BPOSTALCODE", DbType.String, (xmlBPOSTALCODE == null || string.IsNullOrEmpty(xmlBPOSTALCODE.InnerText)) ? null : xmlBPOSTALCODE.InnerText.Trim());  
                //甲方--开户银行--备注
                db.AddInParameter(dbcSql, "APOSTION", DbType.String, (xmlAPOSTION == null || string.IsNullOrEmpty(xmlAPOSTION.InnerText)) ? null : xmlAPOSTION.InnerText.Trim());  
                //甲方--开户银行--公司
                db.AddInParameter(dbcSql, "ACORPORATION", DbType.String, (xmlACORPORATION == null || string.IsNullOrEmpty(xmlACORPORATION.InnerText)) ? null : xmlACORPORATION.InnerText.Trim());  
                //甲方--开户银行--代理人
                db.AddInParameter(dbcSql, "AAGENT", DbType.String, (xmlAAGENT == null || string.IsNullOrEmpty(xmlAAGENT.InnerText)) ? null : xmlAAGENT.InnerText.Trim());  
                //甲方--开户银行--电话
                db.AddInParameter(dbcSql, "APHONE", DbType.String, (xmlAPHONE == null || string.IsNullOrEmpty(xmlAPHONE.InnerText)) ? null : xmlAPHONE.InnerText.Trim());  
                //甲方--开户银行--传真
                db.AddInParameter(dbcSql, "AFAX", DbType.String, (xmlAFAX == null || string.IsNullOrEmpty(xmlAFAX.InnerText)) ? null : xmlAFAX.InnerText.Trim());  
                //甲方--开户银行--开户银行
                db.AddInParameter(dbcSql, "ABANK", DbType.String, (xmlABANK == null || string.IsNullOrEmpty(xmlABANK.InnerText)) ? null : xmlABANK.InnerText.Trim());  
                //甲方--开户银行--开户账号
                db.AddInParameter(dbcSql, "AACCOUNT", DbType.String, (xmlAACCOUNT == null || string.IsNullOrEmpty(xmlAACCOUNT.InnerText)) ? null : xmlAACCOUNT.InnerText.Trim());  
                //甲方--开户银行--邮政编码
                db.AddInParameter(dbcSql, "APOSTALCODE", DbType.String, (xmlAPOSTALCODE == null || string.IsNullOrEmpty(xmlAPOSTALCODE.InnerText)) ? null : xmlAPOSTALCODE.InnerText.Trim());  
                //交货时间数量
                db.AddInParameter(dbcSql, "JHSJSL", DbType.String, (xmlJHSJSL == null || string.IsNullOrEmpty(xmlJHSJSL.InnerText)) ? null : xmlJHSJSL.InnerText.Trim()); 
                // Lines are replaced as a whole. DeleteBillMatereils removes every stored line,
                // and each submitted R is reinserted with a new GUID by AddBillMaterial. Line
                // GUIDs issued before this update no longer exist afterwards, so a client must
                // reload the contract before sending an Audit, which addresses lines by GUID.
                db.ExecuteNonQuery(dbcSql, dbTrans);

                //明细
                DeleteBillMatereils(strGUID, db, dbTrans);

                //处理明细
                double TOTALMONEY = 0;
                XmlNodeList xnlMats = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < xnlMats.Count; i++)
                {
                    double dMatMoney = 0;
                    AddBillMaterial(strGUID, strContractID, i + 1, xnlMats.Item(i), db, dbTrans, out dMatMoney);
                    TOTALMONEY += dMatMoney;
                }
                //更新合同金额
                strSql = "UPDATE WM_CONTRACT SET  TOTALMONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                // TOTALMONEY is recomputed from the lines just inserted, using the same rule as
                // Add: only ISSTAT 0 lines count, and the sum is rounded to 2 places.
                dbcSql = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbcSql, "GUID", DbType.String, strGUID);
                db.AddInParameter(dbcSql, "MONEY", DbType.Double, Bll.WM.StockPack.BillFrameWork.Round(TOTALMONEY, 2));
                db.ExecuteNonQuery(dbcSql, dbTrans);

            }
            catch (Exception ex)
            {
                // Catching here leaves the transaction open for SaveBill. SaveBill sees ERROR,
                // throws, and rolls back.
                or.ERROR = ex.Message;

            }
            return or;
        }

        /// <summary>
        /// 审核
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public virtual OperateResult Audit(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Records a review on an existing contract: the review fields on the header and
            // recomputed unit conversions on each line. Like Update, it checks the stamp first and
            // returns its errors in ERROR rather than throwing.
            OperateResult or = new OperateResult();
            //GUID
            string strGUID = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            //单据编号
            string strContractID = xmlDoc.SelectSingleNode("//MASTER/CONTRACTID").InnerText.Trim();
            //时间戳
            double dTimeStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                //检查时间戳是否已经发生改变（已经被其他用户修改过）
                CheckTimeStamp(strGUID, dTimeStamp, db, dbTrans);

                // Every review field is optional. An absent or empty node is written as null,
                // which clears any earlier value in that column.
                XmlNode xmlAGREE        = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                XmlNode xmlSGUID        = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode xmlBILLFLAG     = xmlDoc.SelectSingleNode("//MASTER/BILLFLAG");
                XmlNode xmlRETURNREASON = xmlDoc.SelectSingleNode("//MASTER/RETURNREASON");
                XmlNode xmlARRIVALDATE  = xmlDoc.SelectSingleNode("//MASTER/ARRIVALDATE");
                XmlNode xmlREMARK       = xmlDoc.SelectSingleNode("//MASTER/REMARK");

                DateTime dtNow = DateTime.Now;
                or.GUID = strGUID;
                or.UPDATESTAMP = dtNow.ToOADate().ToString();
                or.CUSTOMERINFO = strContractID;

                // This branch writes the review to WM_CONTRACT and WM_CONTRACTDETAIL, keyed by the
                // same GUID that was stamp-checked above.
                string strSql;
                DbCommand dbcSql;
                // Only the review columns and UPDATESTAMP are written. The contract terms,
                // supplier, lines and STATE keep the values Add or Update gave them.
                strSql = @"UPDATE WM_CONTRACT SET AGREE=" + SqlHelper.Parameter("AGREE", SolvarixDB.Business)
                         + ",SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business)
                         + ",BILLFLAG=" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business)
                         + ",RETURNREASON=" + SqlHelper.Parameter("RETURNREASON", SolvarixDB.Business)
                         + ",ARRIVALDATE=" + SqlHelper.Parameter("ARRIVALDATE", SolvarixDB.Business)
                         + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                         + ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                         + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);

                dbcSql = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbcSql, "BILLGUID", DbType.String, strGUID);
                //采购部经理意见
                db.AddInParameter(dbcSql, "AGREE", DbType.String, (xmlAGREE == null || string.IsNullOrEmpty(xmlAGREE.InnerText)) ? null : xmlAGREE.InnerText.Trim());
                //时间戳               
                db.AddInParameter(dbcSql, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                //到货时间               
                db.AddInParameter(dbcSql, "ARRIVALDATE", DbType.Date, (xmlARRIVALDATE == null || string.IsNullOrEmpty(xmlARRIVALDATE.InnerText)) ? null : xmlARRIVALDATE.InnerText.Trim());
                //仓管员GUID
                db.AddInParameter(dbcSql, "SGUID", DbType.String, (xmlSGUID == null || string.IsNullOrEmpty(xmlSGUID.InnerText)) ? null : xmlSGUID.InnerText.Trim());
                //单据标志
                db.AddInParameter(dbcSql, "BILLFLAG", DbType.Int16, (xmlBILLFLAG == null || string.IsNullOrEmpty(xmlBILLFLAG.InnerText)) ? null : xmlBILLFLAG.InnerText.Trim());
                //不同意原因
                db.AddInParameter(dbcSql, "RETURNREASON", DbType.String, (xmlRETURNREASON == null || string.IsNullOrEmpty(xmlRETURNREASON.InnerText)) ? null : xmlRETURNREASON.InnerText.Trim());
                //备注
                db.AddInParameter(dbcSql, "REMARK", DbType.String, (xmlREMARK == null || string.IsNullOrEmpty(xmlREMARK.InnerText)) ? null : xmlREMARK.InnerText.Trim());
                // The header is written before the lines, but all statements share dbTrans, so the
                // order only matters for which error is reported first.
                db.ExecuteNonQuery(dbcSql, dbTrans);

                //处理明细

                double TOTALMONEY = 0;
                // Each R must carry the GUID of a stored line, because UpdateBillMaterial updates
                // by that GUID. An R whose GUID matches no row updates nothing, yet its computed
                // money is still added to the total.
                XmlNodeList xnlMats = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < xnlMats.Count; i++)
                {
                    double dMatMoney = 0;
                    // Each call returns the line's untaxed money, not rounded. Rounding happens
                    // once, on the sum.
                    UpdateBillMaterial(xnlMats.Item(i), db, dbTrans, out dMatMoney);
                    TOTALMONEY += dMatMoney;
                }
                //更新单据金额
                strSql = "UPDATE WM_CONTRACT SET  MONEY=" + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                // The sum of untaxed line money goes into the header's MONEY column. TOTALMONEY
                // stays as Add or Update computed it.
                dbcSql = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbcSql, "GUID", DbType.String, strGUID);
                db.AddInParameter(dbcSql, "MONEY", DbType.Double, Bll.WM.StockPack.BillFrameWork.Round(TOTALMONEY, 2));
                db.ExecuteNonQuery(dbcSql, dbTrans);
            }
            catch (Exception ex)
            {
                // As in Update, the error stays in ERROR and SaveBill rolls the whole audit back.
                or.ERROR = ex.Message;

            }
            return or;
        }

        /// <summary>
        /// 单据添加材料
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="billID"></param>
        /// <param name="showOrder"></param>
        /// <param name="matNode"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans, out double matMoney)
        {
            //合同明细GUID
            string strBGUID = Guid.NewGuid().ToString("N").ToUpper();
            //材料GUID
            XmlNode xnMGUID = matNode.SelectSingleNode("MGUID");
            //材料编号
            XmlNode xnMCODE = matNode.SelectSingleNode("MCODE");
            //材料名称
            XmlNode xnMName = matNode.SelectSingleNode("MNAME");
            //规格型号
            XmlNode xnSpecs = matNode.SelectSingleNode("SPECS");
            //品牌
            XmlNode xnLogo = matNode.SelectSingleNode("LOGO");
            //产地
            XmlNode xnPostion = matNode.SelectSingleNode("PPOSTION");
            //单位
            XmlNode xnMUnit = matNode.SelectSingleNode("MAINUNIT");
            //数量
            XmlNode xnMNum = matNode.SelectSingleNode("RN1");
            //单价
            XmlNode xnMPrice = matNode.SelectSingleNode("P1");
            //金额
            XmlNode xnMMoney = matNode.SelectSingleNode("MMONEY");
            //供货状态
            XmlNode xnMState = matNode.SelectSingleNode("ISSTAT");
            // ISSTAT decides where the line's money comes from. It is read without a null check,
            // so an R without ISSTAT throws NullReferenceException.
            double dN1 = 0;
            double dPrice = 0;
            double dMoney = 0;
            // The comparison uses the untrimmed text, while the value stored below is trimmed.
            // Text such as " 0" therefore takes the else branch even though "0" is what gets
            // stored.
            if (xnMState.InnerText == "0")
            {
                dN1 = xnMNum == null || string.IsNullOrEmpty(xnMNum.InnerText) ? 0 : Convert.ToDouble(xnMNum.InnerText);
                dPrice = xnMPrice == null || string.IsNullOrEmpty(xnMPrice.InnerText) ? 0 : Convert.ToDouble(xnMPrice.InnerText);
                // Quantity and price default to 0 when missing or empty, and the product is
                // rounded to 2 places. For example, RN1 2 and P1 4.333 give 8.666, stored as 8.67
                // and returned through matMoney.
                dMoney = Bll.WM.StockPack.BillFrameWork.Round(dN1 * dPrice, 2);
                matMoney = dMoney;
            }
            else
            {
                // For any status other than "0", RN1 and P1 are stored as 0, MMONEY keeps the
                // amount the client sent, and the line adds nothing to the contract total. MMONEY
                // is required here; without it the conversion throws.
                matMoney = 0;
                dMoney = Convert.ToDouble(xnMMoney.InnerText);
            }
            // Only the columns known when the line is created are inserted. CN0, CN1, TP0, TP1,
            // P0, TMONEY, MONEY, OBGUID, OBMGUID and REMARK are set later by UpdateBillMaterial
            // during Audit.
            string strSql = @"INSERT INTO WM_CONTRACTDETAIL(GUID,BILLGUID,SHOWORDER,MMONEY,RN1,P1,ISSTAT,
                        MGUID,MCODE,MNAME,SPECS,LOGO,PPOSTION,MAINUNIT)VALUES("
                        + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MMONEY", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("P1", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ISSTAT", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("LOGO", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("PPOSTION", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ")";

            DbCommand dbcSql = db.GetSqlStringCommand(strSql);
            // The line GUID is a new 32-character uppercase hex value (Guid format N). Every
            // insert, including the reinserts done by Update, gives the line a new identity.
            db.AddInParameter(dbcSql, "GUID", DbType.String, strBGUID);
            db.AddInParameter(dbcSql, "BILLGUID", DbType.String, billGuid);
            // SHOWORDER is the 1-based position passed by the caller, which GetBillMaterials sorts
            // by.
            db.AddInParameter(dbcSql, "SHOWORDER", DbType.String, showOrder);
            db.AddInParameter(dbcSql, "RN1", DbType.Double, dN1);
            db.AddInParameter(dbcSql, "P1", DbType.Double, dPrice);
            db.AddInParameter(dbcSql, "MMONEY", DbType.Double, dMoney);
            // The optional descriptive fields are trimmed, and stored as null when absent or
            // empty.
            db.AddInParameter(dbcSql, "ISSTAT", DbType.String, xnMState == null || string.IsNullOrEmpty(xnMState.InnerText) ? null : xnMState.InnerText.Trim());
            db.AddInParameter(dbcSql, "MGUID", DbType.String, xnMGUID == null || string.IsNullOrEmpty(xnMGUID.InnerText) ? null : xnMGUID.InnerText.Trim());
            db.AddInParameter(dbcSql, "MCODE", DbType.String, xnMCODE == null || string.IsNullOrEmpty(xnMCODE.InnerText) ? null : xnMCODE.InnerText.Trim());
            db.AddInParameter(dbcSql, "MNAME", DbType.String, xnMName == null || string.IsNullOrEmpty(xnMName.InnerText) ? null : xnMName.InnerText.Trim());
            db.AddInParameter(dbcSql, "SPECS", DbType.String, xnSpecs == null || string.IsNullOrEmpty(xnSpecs.InnerText) ? null : xnSpecs.InnerText.Trim());
            db.AddInParameter(dbcSql, "LOGO", DbType.String, xnLogo == null || string.IsNullOrEmpty(xnLogo.InnerText) ? null : xnLogo.InnerText.Trim());
            db.AddInParameter(dbcSql, "PPOSTION", DbType.String, xnPostion == null || string.IsNullOrEmpty(xnPostion.InnerText) ? null : xnPostion.InnerText.Trim());
            db.AddInParameter(dbcSql, "MAINUNIT", DbType.String, xnMUnit == null || string.IsNullOrEmpty(xnMUnit.InnerText) ? null : xnMUnit.InnerText.Trim());
            db.ExecuteNonQuery(dbcSql, dbTrans);
        }

        /// <summary>
        /// 修改单据对应的材料信息
        /// </summary>
        /// <param name="matNode"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual void UpdateBillMaterial(XmlNode matNode, Database db, DbTransaction dbTrans, out double matMoney)
        {
            // Recomputes one existing line in both units from the quantity and price entered in
            // the unit UNITFLAG selects. It writes quantity, price, taxed price and money for each
            // side, and returns the untaxed money. The line GUID is required.
            string strBGUID = matNode.SelectSingleNode("GUID").InnerText.Trim();
            //对方单据GUID
            XmlNode xnOBGUID = matNode.SelectSingleNode("OBGUID");
            //对方单据材料GUID
            XmlNode xnOBMGUID = matNode.SelectSingleNode("OBMGUID");
            //备注
            XmlNode xnMRemark = matNode.SelectSingleNode("REMARK");

            //申报记量单位
            XmlNode xnMUnit = matNode.SelectSingleNode("MUNIT");
            //主辅单位
            XmlNode xnUnitFlag = matNode.SelectSingleNode("UNITFLAG");
            //转换系数
            XmlNode xnConv = matNode.SelectSingleNode("CONV");
            //增值税
            XmlNode xnAddTax = matNode.SelectSingleNode("ADDEDTAX");
            //主记量数量
            XmlNode xnCN = matNode.SelectSingleNode("CN");
            //主记量单价
            XmlNode xnP = matNode.SelectSingleNode("P");

            // Values with suffix 1 belong to the unit chosen by UNITFLAG "1"; suffix 0 belongs to
            // the other unit. The 0-side values are nullable: with no CONV factor and entry on the
            // 1 side, they are stored as NULL. The 1-side values are plain doubles and stay 0 when
            // entry was on the 0 side with no CONV.
            double dCN1 = 0;
            double? dCN0 = null;
            double dTax1 = 0;
            double? dTax0 = null;
            double dP1 = 0;
            double? dP0 = null;
            double dMoney1 = 0;
            double dMoney0 = 0;
            // CONV counts as present only when its text is non-blank after trimming. Otherwise
            // only the side that was entered is filled.
            bool bHasScaleRate = xnConv != null && !string.IsNullOrEmpty(xnConv.InnerText.Trim());
            // UNITFLAG, CN, P and ADDEDTAX are all read without null checks, so an R without them
            // throws and Audit returns the message in ERROR.
            if ("1" == xnUnitFlag.InnerText)
            {
                // Example with UNITFLAG 1, CN 10, P 5, ADDEDTAX 0.13 and CONV 2. CN1 is 10, P1 is
                // 5, TP1 is 5 × 1.13 = 5.65, TMONEY is 56.5 and MONEY is 50.
                dCN1 = Convert.ToDouble(xnCN.InnerText);
                dP1 = Convert.ToDouble(xnP.InnerText);
                dTax1 = dP1 * (1 + Convert.ToDouble(xnAddTax.InnerText));
                dMoney1 = dCN1 * dTax1;
                dMoney0 = dCN1 * dP1;
                if (bHasScaleRate)
                {
                    // Continuing the example: CN0 = 10 × 2 = 20, P0 = 5 / 2 = 2.5, and TP0 = 2.5 ×
                    // 1.13 = 2.825. A CONV of 0 would make P0 infinite.
                    dCN0 = dCN1 * Convert.ToDouble(xnConv.InnerText);
                    dP0 = dP1 / Convert.ToDouble(xnConv.InnerText);
                    dTax0 = dP0 * (1 + Convert.ToDouble(xnAddTax.InnerText));
                }

            }
            else
            {

                // Entry on the 0 side with CN 20, P 2.5, ADDEDTAX 0.13 and CONV 2 gives TP0 2.825,
                // TMONEY 56.5 and MONEY 50. With CONV present, CN1 = 20 / 2 = 10, P1 = 2.5 × 2 =
                // 5, and TP1 = 5.65, matching the first branch.
                dCN0 = Convert.ToDouble(xnCN.InnerText);
                dP0 = Convert.ToDouble(xnP.InnerText);
                dTax0 = dP0 * (1 + Convert.ToDouble(xnAddTax.InnerText));
                // In both branches the money comes from the side that was entered, so TMONEY and
                // MONEY do not depend on CONV. dMoney1 includes tax; dMoney0 does not.
                dMoney1 = dCN0.Value * dTax0.Value;
                dMoney0 = dCN0.Value * dP0.Value;
                if (bHasScaleRate)
                {
                    dCN1 = dCN0.Value / Convert.ToDouble(xnConv.InnerText);
                    dP1 = dP0.Value * Convert.ToDouble(xnConv.InnerText);
                    dTax1 = dP1 * (1 + Convert.ToDouble(xnAddTax.InnerText));
                }
            }
            string strSql = "";
            strSql = @"UPDATE WM_CONTRACTDETAIL SET CN1=" + SqlHelper.Parameter("CN1", SolvarixDB.Business)
                    + ",CN0="    + SqlHelper.Parameter("CN0", SolvarixDB.Business)
                    + ",TP1="    + SqlHelper.Parameter("TP1", SolvarixDB.Business)
                    + ",TP0="    + SqlHelper.Parameter("TP0", SolvarixDB.Business)
                    + ",P1="     + SqlHelper.Parameter("P1", SolvarixDB.Business)
                    + ",P0="     + SqlHelper.Parameter("P0", SolvarixDB.Business)
                    + ",TMONEY=" + SqlHelper.Parameter("TMONEY", SolvarixDB.Business)
                    + ",MONEY="  + SqlHelper.Parameter("MONEY", SolvarixDB.Business)
                    + ",OBGUID=" + SqlHelper.Parameter("OBGUID", SolvarixDB.Business)
                    + ",OBMGUID="    + SqlHelper.Parameter("OBMGUID", SolvarixDB.Business)
                    + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                    + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            // The line is found by its own GUID. Zero matching rows raises no error, so a stale
            // GUID passes silently.
            DbCommand dbcSql = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbcSql, "GUID", DbType.String, strBGUID);
            db.AddInParameter(dbcSql, "CN1", DbType.Double, dCN1);
            db.AddInParameter(dbcSql, "CN0", DbType.Double, dCN0);
            db.AddInParameter(dbcSql, "TP1", DbType.Double, dTax1);
            db.AddInParameter(dbcSql, "TP0", DbType.Double, dTax0);
            db.AddInParameter(dbcSql, "P1", DbType.Double, dP1);
            db.AddInParameter(dbcSql, "P0", DbType.Double, dP0);
            // Only the two money columns are rounded to 2 places. Unit prices and converted
            // quantities are stored at full precision, such as TP0 2.825.
            db.AddInParameter(dbcSql, "TMONEY", DbType.Double, Bll.WM.StockPack.BillFrameWork.Round(dMoney1, 2));
            db.AddInParameter(dbcSql, "MONEY", DbType.Double, Bll.WM.StockPack.BillFrameWork.Round(dMoney0, 2));
            db.AddInParameter(dbcSql, "OBGUID", DbType.String, xnOBGUID == null || string.IsNullOrEmpty(xnOBGUID.InnerText) ? null : xnOBGUID.InnerText.Trim());
            db.AddInParameter(dbcSql, "OBMGUID", DbType.String, xnOBMGUID == null || string.IsNullOrEmpty(xnOBMGUID.InnerText) ? null : xnOBMGUID.InnerText.Trim());

            db.AddInParameter(dbcSql, "REMARK", DbType.String, xnMRemark == null || string.IsNullOrEmpty(xnMRemark.InnerText) ? null : xnMRemark.InnerText.Trim());

            db.ExecuteNonQuery(dbcSql, dbTrans);
            // The untaxed money is returned before rounding. Audit adds these up and rounds only
            // the total.
            matMoney = dMoney0;
        }

        /// <summary>
        /// 获取可付款合同
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetBillForPayment(XmlDocument xmlDoc)
        {
            // Lists contracts that can be paid. The read runs inside a transaction that it commits
            // on success and rolls back on error.
            OperateResult or = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = dbBusiness.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    XmlNode xnBDate = xmlDoc.SelectSingleNode("//BDATE");  //开始时间
                    XmlNode xnEDate = xmlDoc.SelectSingleNode("//EDATE");  //结束时间
                    XmlNode xnSGuid = xmlDoc.SelectSingleNode("//SGUID");  //供应商GUID
                    XmlNode xnSelType = xmlDoc.SelectSingleNode("//SELTYPE");  //选择方式
                    // A missing or empty SELTYPE becomes "", which takes the restricted branch
                    // below.
                    string sType = (xnSelType == null || string.IsNullOrEmpty(xnSelType.InnerText)) ? "":xnSelType.InnerText.Trim();
                    // NOMONEY is the unpaid balance. For TOTALMONEY 1000 and PAYMONEY 600 it is
                    // 400.
                    string strSql = @"SELECT A.*,B.SNAME,A.TOTALMONEY-A.PAYMONEY AS NOMONEY  
                                    FROM WM_CONTRACT A 
                                    LEFT JOIN WM_SUPPLIER B ON A.SUPPLYID=B.GUID ";
                    // SELTYPE "1" lists every contract, with no STATE or balance limit. Any other
                    // value keeps only STATE 2 contracts whose PAYMONEY is still below TOTALMONEY.
                    // A contract paid 1000 of 1000 drops out, while 600 of 1000 stays with NOMONEY
                    // 400.
                    if (sType == "1")
                    {
                        strSql += " WHERE 1=1 ";
                    }
                    else
                    {
                        //已审核，付款金额小于合同金额
                        strSql += " WHERE A.STATE=2 AND A.PAYMONEY<A.TOTALMONEY ";
                    }
                    //开始时间
                    strSql += (xnBDate == null || string.IsNullOrEmpty(xnBDate.InnerText)) ? "" : " AND A.CONTRACTDATE  >=" + SqlHelper.SqlDate(Convert.ToDateTime(xnBDate.InnerText.Trim()), SolvarixDB.Business);
                    //结束时间
                    strSql += (xnEDate == null || string.IsNullOrEmpty(xnEDate.InnerText)) ? "" : " AND A.CONTRACTDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(xnEDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    //供应商
                    strSql += (xnSGuid == null || string.IsNullOrEmpty(xnSGuid.InnerText)) ? "" : " AND A.SUPPLYID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " ";
                    //排序
                    strSql += " ORDER BY A.CONTRACTID";
                    DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                    if (xnSGuid != null && !string.IsNullOrEmpty(xnSGuid.InnerText))
                    {
                        dbBusiness.AddInParameter(dbcSql, "SGUID", DbType.String, xnSGuid.InnerText.Trim());
                    }
                    // The date and supplier filters apply in both modes, with the same exclusive
                    // end bound of EDATE plus one day used by the other queries.
                    or.XML = DataSetCast.DataSetToXml(dbBusiness.ExecuteDataSet(dbcSql, dbTrans), "R");
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    or.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return or;

        }

        /// <summary>
        /// 付款回调
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="cmNumber"></param>
        public void PaymentCallBack(string guid, double cmNumber)
        {
            // Adds cmNumber to the contract's PAYMONEY in a single UPDATE, so the database
            // computes the new value from the current one. PAYMONEY 600 plus 400 becomes 1000,
            // which removes the contract from GetBillForPayment's default list. A negative amount
            // lowers the paid total.
            string strSql = "";
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            strSql = @"UPDATE WM_CONTRACT  SET PAYMONEY=PAYMONEY+" + SqlHelper.Parameter("PLANN1", SolvarixDB.Business)
                     + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
            dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, guid);
            dbBusiness.AddInParameter(dbcSql, "PLANN1", DbType.Double, cmNumber);
            // Runs on its own connection without a DbTransaction. A GUID that matches no contract
            // changes nothing and raises no error.
            dbBusiness.ExecuteNonQuery(dbcSql);

        }

        /// <summary>
        /// 不同意，作废
        /// </summary>
        /// <param name="args"></param>
        public void BlankOut(RouteArgs args)
        {
            // Marks the contract voided with STATE 4. Find, Query and QueryMats then hide it
            // unless STATE is asked for explicitly, and Delete refuses it because it is no longer
            // 0. Forwards calls this for the Invalid state.
            string strBillGuid = args.DataGuid.ToString();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The update runs alone on its own connection, with no existence check: an unknown
            // GUID simply changes no row.
            string strSql = @"UPDATE WM_CONTRACT SET STATE=4 WHERE GUID="
                    + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbcSql = dbBusiness.GetSqlStringCommand(strSql);
            dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, strBillGuid);
            dbBusiness.ExecuteNonQuery(dbcSql);
        }

        #region IBizForm 成员

        /// <summary>
        /// Parses the payload and hands it to SaveBill. Malformed XML throws XmlException from
        /// LoadXml directly to the caller, since it happens before SaveBill's try.
        /// </summary>
        OperateResult IBizForm.Save(string xmlBizData)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlBizData);
            return SaveBill(xmlDoc);
        }

        //不会调用到此函数
        OperateResult IBizForm.Save(System.Xml.XmlDocument bizData)
        {
            return null;
        }

        #endregion

        #region IRouteHandle 成员

        /// <summary>
        /// Moving the route backwards always succeeds and leaves the contract untouched, including
        /// its STATE.
        /// </summary>
        bool IRouteHandle.Backwards(RouteArgs args)
        {
            return true;
        }

        /// <summary>
        /// Called as the workflow route moves forward. CustomString carries a BillSysState name
        /// that decides the contract's new STATE. The bill must exist, otherwise an exception is
        /// thrown to the workflow caller.
        /// </summary>
        bool IRouteHandle.Forwards(RouteArgs args)
        {
            string strBillGuid = args.DataGuid.ToString();
            string strMsg = args.CustomString;
            string strMsgName = args.CustomStringName;
            string strOpinion = args.Opinion;
            string userGuid = args.UserGuid;
            // The user lookup runs before the try, so a failure there also reaches the caller as
            // an exception.
            string userName = UserInfo.GetUserInfo(userGuid)["PERSONNAME"];
            string strSql = "";
            try
            {
                Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DbCommand dbcSql;
                // GetBillInfo's row count decides whether the contract still exists. An empty
                // result leads to the "no longer exists" exception below.
                DataSet ds = GetBillInfo(strBillGuid);
                DataTable dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // CustomString is checked against the enum names with an exact, case-sensitive
                    // Contains. Only a name spelled exactly as declared reaches Enum.Parse, so the
                    // parse below cannot fail. Any other text, including empty, takes the outer
                    // else and sets STATE 1.
                    string[] states = Enum.GetNames(typeof(BillSysState));
                    if (states.Contains(strMsg))
                    {
                        BillSysState state = (BillSysState)Enum.Parse(typeof(BillSysState), strMsg);
                        //已完结
                        if (state == BillSysState.End)
                        {
                            // End sets STATE 2, the state GetBillForPayment requires before a
                            // contract can be paid.
                            strSql = @"UPDATE WM_CONTRACT SET STATE=2"
                                    + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                            dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, strBillGuid);
                            dbBusiness.ExecuteNonQuery(dbcSql);
                        }
                        //作废单据
                        else if (state == BillSysState.Invalid)
                        {
                            // Invalid delegates to BlankOut, which sets STATE 4.
                            BlankOut(args);
                        }
                        //退回单据不更新状态
                        else if (state != BillSysState.Reject)
                        {
                            //更新单据状态
                            strSql = @"UPDATE WM_CONTRACT SET STATE=1";
                            // Every other recognised name except Reject sets STATE 1. Reject
                            // changes nothing, so the contract keeps its current state.
                            strSql += " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                            dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, strBillGuid);
                            dbBusiness.ExecuteNonQuery(dbcSql);
                        }
                    }
                    else
                    {
                        //更新单据状态
                        strSql = @"UPDATE WM_CONTRACT SET STATE=1"
                                + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        // Text that is not a BillSysState name still counts as a forward step and
                        // sets STATE 1.
                        dbcSql = dbBusiness.GetSqlStringCommand(strSql);
                        dbBusiness.AddInParameter(dbcSql, "GUID", DbType.String, strBillGuid);
                        dbBusiness.ExecuteNonQuery(dbcSql);
                    }

                    // The log entry is written for every branch, including Reject. Each status
                    // update before it ran on its own connection without a transaction, so the
                    // update is already stored even if logging fails.
                    Log.Write("[WM_CONTRACT]", "物资采购到货单", Log.LogType.Update, "提交物资采合同[" + dt.Rows[0]["GUID"].ToString() + "]");


                }
                else
                {
                    // Thrown inside the try but rethrown by the catch, so the workflow caller
                    // receives this exception, not a false result.
                    throw new Exception("提交的单据已不存在。");
                }

                return true;
            }
            catch
            {
                // A bare throw passes the original exception and its stack trace up to the
                // workflow.
                throw;

            }

        }

        #endregion
    }
}
