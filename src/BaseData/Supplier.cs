/*
 * Builds SQL text and runs the data access for supplier rows in WM_SUPPLIER, taking XML documents
 * or a DataTable as input and returning OperateResult objects. Two static builders turn filter
 * nodes into SELECT text for a caller to run. Get reads one row, while Add and Update run their
 * checks and the write in one transaction, and Delete opens one transaction per GUID; failures in
 * their database work end up in OperateResult.ERROR rather than escaping. IsUsed looks for a
 * supplier GUID in four referencing tables and gates both deletion and SID changes, and
 * GenerateCode makes an SID from the kind id plus a five-digit serial when Add receives none.
 * Import loads rows one by one without a transaction, inserting or updating by SID, and returns a
 * text summary through logInfo.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using Solvarix.Common;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;

using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Bll.Frame;
using System.Linq;
namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    /// Holds no fields, so every method works only from its arguments, a freshly created Business
    /// database and the static Login and SysConfig state.
    /// </summary>
    public class Supplier
    {
        /// <summary>
        /// Returns SELECT text with supplier and kind columns for the management list; the caller
        /// executes it, and no parameters are bound, so filter values are written into the text
        /// through SqlHelper.SqlLike.
        /// </summary>
        public static string GetQuerySqlForMng(XmlNode xmlNode)
        {
            // The "//" XPath searches the whole document, so the first SKID node anywhere is used;
            // a missing node makes SelectSingleNode return null and the InnerText access throws.
            // Text filters are trimmed and upper-cased before they reach SqlLike.
            string strSKID = xmlNode.SelectSingleNode("//SKID").InnerText.Trim().ToUpper();
            string strSID = xmlNode.SelectSingleNode("//SID").InnerText.Trim().ToUpper();
            string strSNAME = xmlNode.SelectSingleNode("//SNAME").InnerText.Trim().ToUpper();
            string strMNEMONICCODE = xmlNode.SelectSingleNode("//MNEMONICCODE").InnerText.Trim().ToUpper();
            string strLINKMAN = xmlNode.SelectSingleNode("//LINKMAN").InnerText.Trim().ToUpper();
            // Convert.ToInt16 throws on empty or non-numeric text, so the STOPFLAG node must hold
            // a number even when no stop filter is wanted.
            int intSTOP = Convert.ToInt16(xmlNode.SelectSingleNode("//STOPFLAG").InnerText.Trim());

            // The "WHERE 1=1" lets every optional filter below be appended uniformly as " AND ..."
            // without tracking whether it is the first condition.
            string strSql =
               "SELECT GUID,A.SID,A.SNAME,A.SHORTNAME,B.SKNAME,A.MNEMONICCODE,A.LINKMAN,A.PHONE,A.MOBILE,A.CORPORATION,"
              + "A.ADDRESS,A.OPENBANK,A.BANKACCOUNTS,A.POSTALCODE "
              + "FROM WM_SUPPLIER A "
              + "LEFT OUTER JOIN WM_SUPPLIERKIND B ON( A.SKID=B.SKID) "
              + " WHERE 1=1 ";
            // A kind id of "-1" means no kind filter; the kind filter passes different SqlLike
            // flags from the text filters that follow.
            strSql += strSKID == "-1" ? "" : " AND " + SqlHelper.SqlLike("A.SKID", strSKID, false, true);
            // Empty text filters add nothing, so a request with every field blank returns all
            // suppliers that pass the stop-flag rule.
            strSql += (strSID == "" ? "" : " AND " + SqlHelper.SqlLike("A.SID", strSID, true, true));
            strSql += (strSNAME == "" ? "" : " AND " + SqlHelper.SqlLike("A.SNAME", strSNAME, true, true));
            strSql += (strMNEMONICCODE == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNEMONICCODE", strMNEMONICCODE, true, true));
            strSql += (strLINKMAN == "" ? "" : " AND " + SqlHelper.SqlLike("A.LINKMAN", strLINKMAN, true, true));
            // STOPFLAG 2 disables the filter, and any other number is matched exactly: "2" adds
            // nothing, "0" appends " AND STOPFLAG = 0", "1" appends " AND STOPFLAG = 1".
            strSql += (intSTOP == 2 ? "" : " AND STOPFLAG = " + intSTOP);

            return strSql;
        }

        /// <summary>
        /// Same filter handling as the management query, but with fewer columns, for picking a
        /// supplier.
        /// </summary>
        public static string GetQuerySqlForSelect(XmlNode xmlNode)
        {
            // The same six nodes are read as in GetQuerySqlForMng, so a request built for one
            // builder fits the other.
            string strSKID = xmlNode.SelectSingleNode("//SKID").InnerText.Trim().ToUpper();
            string strSID = xmlNode.SelectSingleNode("//SID").InnerText.Trim().ToUpper();
            string strSNAME = xmlNode.SelectSingleNode("//SNAME").InnerText.Trim().ToUpper();
            string strMNEMONICCODE = xmlNode.SelectSingleNode("//MNEMONICCODE").InnerText.Trim().ToUpper();
            string strLINKMAN = xmlNode.SelectSingleNode("//LINKMAN").InnerText.Trim().ToUpper();
            // The STOPFLAG node is still converted here, so non-numeric text throws even though
            // the filter below is fixed.
            int intSTOP = Convert.ToInt16(xmlNode.SelectSingleNode("//STOPFLAG").InnerText.Trim());

            string strSql =
               "SELECT GUID,A.SID,A.SNAME,A.SHORTNAME,B.SKNAME,A.MNEMONICCODE,A.LINKMAN,A.PHONE,A.MOBILE "
              + "FROM WM_SUPPLIER A "
              + "LEFT OUTER JOIN WM_SUPPLIERKIND B ON( A.SKID=B.SKID) "
              + " WHERE 1=1 ";
            strSql += strSKID == "-1" ? "" : " AND " + SqlHelper.SqlLike("A.SKID", strSKID, false, true);
            strSql += (strSID == "" ? "" : " AND " + SqlHelper.SqlLike("A.SID", strSID, true, true));
            strSql += (strSNAME == "" ? "" : " AND " + SqlHelper.SqlLike("A.SNAME", strSNAME, true, true));
            strSql += (strMNEMONICCODE == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNEMONICCODE", strMNEMONICCODE, true, true));
            strSql += (strLINKMAN == "" ? "" : " AND " + SqlHelper.SqlLike("A.LINKMAN", strLINKMAN, true, true));
            // Restricts the pick list to rows with STOPFLAG = 0 whatever the request's STOPFLAG
            // node holds.
            strSql += (" AND STOPFLAG = 0");
            return strSql;
        }

        /// <summary>
        /// 删除供应商
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDom)
        {
            // Deletes each GUID in the document that IsUsed does not find referenced, and collects
            // the names of referenced ones into one error message; unreferenced rows are removed
            // even when others are refused.
            OperateResult oResult = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string errorGuid = "";
                // Every GUID node anywhere in the document is processed, in document order.
                XmlNodeList xmlNodeList = xmlDom.SelectNodes("//GUID");
                // The delete command is built once, outside the loop; its GUID parameter is added
                // without a value and filled per row by SetParameterValue.
                string strSqlDel =
                    "DELETE FROM WM_SUPPLIER WHERE GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                DbCommand cmdDel = dbBusiness.GetSqlStringCommand(strSqlDel);
                dbBusiness.AddInParameter(cmdDel, "GUID", DbType.String);
                foreach (XmlNode xnode in xmlNodeList)
                {
                    string guid = xnode.InnerText;
                    // The name is looked up outside the per-row transaction and only feeds the "in
                    // use" message.
                    string strSql =
                        "SELECT SNAME FROM WM_SUPPLIER WHERE GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = dbBusiness.GetSqlStringCommand(strSql);
                    dbBusiness.AddInParameter(cmd, "GUID", DbType.String, guid);

                    // ExecuteScalar gives null when no row matches and Convert.ToString turns that
                    // into "", so a GUID that is already gone yields an empty name; IsUsed then
                    // finds nothing, the delete affects no rows and the log entry is still
                    // written.
                    string sname = Convert.ToString(dbBusiness.ExecuteScalar(cmd));
                    using (DbConnection cnn = dbBusiness.CreateConnection())
                    {
                        cnn.Open();
                        // Each GUID gets its own connection and transaction, so a failure on one
                        // GUID leaves earlier deletions committed.
                        DbTransaction tran = cnn.BeginTransaction();
                        try
                        {
                            // The reference check runs before the delete so a supplier with
                            // quotations, orders, arrivals or stock bill lines stays in place.
                            if (!IsUsed(guid, dbBusiness, tran))
                            {
                                dbBusiness.SetParameterValue(cmdDel, "GUID", guid);
                                dbBusiness.ExecuteNonQuery(cmdDel, tran);
                                tran.Commit();
                                Log.Write("WM_SUPPLIER", "供应商", Log.LogType.Delete, "删除供应商" + guid);
                            }
                            else
                            {
                                // Names are joined with a leading comma; refusing "A" then "B"
                                // gives ",A,B".
                                errorGuid = errorGuid + "," + sname;
                                // The transaction is committed on this path too, ending it
                                // although nothing was written.
                                tran.Commit();
                            }
                        }
                        catch (Exception)
                        {
                            // The original exception is replaced by a fixed message; the outer
                            // catch turns it into ERROR, the loop stops, and names gathered in
                            // errorGuid so far are not reported.
                            tran.Rollback();
                            throw new Exception("删除供应商时出错。");
                        }
                    }
                }
                // Runs only when the loop finished without an exception.
                if (errorGuid != "")
                {
                    // Substring(1, Length - 1) strips the leading comma, so ",A,B" becomes "A,B"
                    // inside the message.
                    oResult.ERROR = "记录[" + errorGuid.Substring(1, errorGuid.Length - 1) + "]已被使用，未能删除。";
                }
            }
            catch (Exception exp)
            {
                // Failures from the loop, including the fixed message above, reach the caller only
                // through ERROR.
                oResult.ERROR = exp.Message;
            }
            return oResult;
        }

        /// <summary>
        /// 获取供应商记录
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Get(XmlDocument xmlDom)
        {
            // Reads the first GUID node anywhere in the document, trimmed, and hands it to the
            // string overload.
            string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
            return Get(guid);
        }

        /// <summary>
        /// 获取实体
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public OperateResult Get(string guid)
        {
            // Returns every column of the matching row as XML in oResult.XML, using "R" as the
            // name passed to DataSetCast.DataSetToXml.
            OperateResult oResult = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string strSql =
                    "SELECT * FROM WM_SUPPLIER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand cmd = dbBusiness.GetSqlStringCommand(strSql);
                dbBusiness.AddInParameter(cmd, "GUID", DbType.String, guid);
                // The GUID is bound as a parameter, so its text is not written into the SQL.
                oResult.XML = DataSetCast.DataSetToXml(dbBusiness.ExecuteDataSet(cmd), "R");
            }
            catch (Exception exp)
            {
                // Query or conversion errors are reported through ERROR and XML stays unset.
                oResult.ERROR = exp.Message;
            }
            return oResult;
        }

        /// <summary>
        /// 更新供应商数据
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDom)
        {
            // Rewrites every editable column of one supplier after checks for existence, SID
            // change while referenced, duplicate SID, kind existence and the leaf-kind setting,
            // all inside one transaction.
            OperateResult oResult = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Every field node is required; a missing one throws before the try block, so that
            // exception reaches the caller instead of ERROR.
            string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
            string sid = xmlDom.SelectSingleNode("//SID").InnerText.Trim();
            string sname = xmlDom.SelectSingleNode("//SNAME").InnerText.Trim();
            string shortname = xmlDom.SelectSingleNode("//SHORTNAME").InnerText.Trim();
            string skid = xmlDom.SelectSingleNode("//SKID").InnerText.Trim();
            string mnemoniccode = xmlDom.SelectSingleNode("//MNEMONICCODE").InnerText.Trim();
            string scharacter = xmlDom.SelectSingleNode("//SCHARACTER").InnerText.Trim();
            string corporation = xmlDom.SelectSingleNode("//CORPORATION").InnerText.Trim();
            string phone = xmlDom.SelectSingleNode("//PHONE").InnerText.Trim();
            string fax = xmlDom.SelectSingleNode("//FAX").InnerText.Trim();
            string address = xmlDom.SelectSingleNode("//ADDRESS").InnerText.Trim();
            string postalcode = xmlDom.SelectSingleNode("//POSTALCODE").InnerText.Trim();
            string email = xmlDom.SelectSingleNode("//EMAIL").InnerText.Trim();
            string businesslicens = xmlDom.SelectSingleNode("//BUSINESSLICENS").InnerText.Trim();
            string openbank = xmlDom.SelectSingleNode("//OPENBANK").InnerText.Trim();
            string bankaccounts = xmlDom.SelectSingleNode("//BANKACCOUNTS").InnerText.Trim();
            string taxno = xmlDom.SelectSingleNode("//TAXNO").InnerText.Trim();
            string linkman = xmlDom.SelectSingleNode("//LINKMAN").InnerText.Trim();
            string mobile = xmlDom.SelectSingleNode("//MOBILE").InnerText.Trim();
            string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
            string stopflag = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();

            // Despite its name, createtime holds the current person's name from Login.UserInfo and
            // is written to UPDATER.
            string createtime = Login.UserInfo["PERSONNAME"];
            // The timestamp is kept as text from DateTime.Now and converted back when bound, so
            // STOPTIME and UPDATESTAMP get the same value when the supplier is stopped.
            string updatestamp = DateTime.Now.ToString();
            string stoptime = "";
            // Only the exact text "1" counts as stopped; any other STOPFLAG value leaves STOPTIME
            // null.
            if (stopflag == "1")
                stoptime = updatestamp;
            // All reads and the update below share this connection and transaction, so a failed
            // check leaves the row unchanged.
            using (DbConnection cnn = dbBusiness.CreateConnection())
            {
                cnn.Open();
                DbTransaction tran = cnn.BeginTransaction();
                try
                {
                    //1 验证编号修改后，是否被使用，被使用则不允许修改编号
                    string strSql =
                        "SELECT SID FROM WM_SUPPLIER WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    // Reads the stored SID under the transaction to compare it with the submitted
                    // one.
                    DbCommand cmd = dbBusiness.GetSqlStringCommand(strSql);
                    dbBusiness.AddInParameter(cmd, "GUID", DbType.String, guid);
                    // No row gives "" through Convert.ToString(null), which is read as the
                    // supplier having been deleted.
                    string oSid = Convert.ToString(dbBusiness.ExecuteScalar(cmd, tran));

                    // Stops the update when the row no longer exists.
                    if (oSid == "")
                        throw new Exception("此供应商已被删除。");

                    // IsUsed is only called when the SID changes, because of the short-circuit &&;
                    // other fields may be edited on a referenced supplier as long as the SID stays
                    // the same.
                    if (oSid != sid && IsUsed(guid, dbBusiness, tran))
                        throw new Exception("此供应商已被使用，编号不能修改，请关闭窗体后重新修改其他信息。");

                    // The duplicate check compares dbo.kyupper(SID) with the upper-cased new SID
                    // and skips this row's own GUID, so keeping one's own SID, in any case, is not
                    // a duplicate.
                    strSql = "SELECT SID FROM WM_SUPPLIER WHERE dbo.kyupper(SID) ="
                             + SqlHelper.Parameter("SID", SolvarixDB.Business)
                             + " AND GUID <>" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = dbBusiness.GetSqlStringCommand(strSql);
                    //2 验证编号是否已存在
                    dbBusiness.AddInParameter(cmd, "SID", DbType.String, sid.ToUpper());
                    dbBusiness.AddInParameter(cmd, "GUID", DbType.String, guid);
                    // Any other row with that SID returns a value and aborts the update.
                    if (Convert.ToString(dbBusiness.ExecuteScalar(cmd, tran)) != "")
                        throw new Exception("供应商编号已存在。");

                    //3 验证所属分类是否已存在
                    SupplierKind supplierKind = new SupplierKind();
                    // The kind must still exist; the check uses this transaction.
                    if (!supplierKind.Exists(skid, dbBusiness, tran))
                        throw new Exception("所属分类已不存在。");

                    //4 验证更新的分类是否为最末级分类，当参数中“供应商分类必须以末级分类登记”为是时
                    if (supplierKind.HasChildren(skid, dbBusiness, tran) && SysConfig.Parameters.SupplierWithEndSort == 1)
                        throw new Exception("修改供应商时必须选择最末级分类。");

                    // Placeholders come from SqlHelper.Parameter and are matched by name to the
                    // AddInParameter calls below, so a column added here needs a matching
                    // parameter.
                    string strSqlUpdate = "UPDATE  WM_SUPPLIER SET "
                                          + "SID =" + SqlHelper.Parameter("SID", SolvarixDB.Business)
                                          + ",SNAME =" + SqlHelper.Parameter("SNAME", SolvarixDB.Business)
                                          + ",SHORTNAME =" + SqlHelper.Parameter("SHORTNAME", SolvarixDB.Business)
                                          + ",MNEMONICCODE =" + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                                          + ",ADDRESS =" + SqlHelper.Parameter("ADDRESS", SolvarixDB.Business)
                                          + ",SKID =" + SqlHelper.Parameter("SKID", SolvarixDB.Business)
                                          + ",SCHARACTER =" + SqlHelper.Parameter("SCHARACTER", SolvarixDB.Business)
                                          + ",CORPORATION =" + SqlHelper.Parameter("CORPORATION", SolvarixDB.Business)
                                          + ",BUSINESSLICENS =" + SqlHelper.Parameter("BUSINESSLICENS", SolvarixDB.Business)
                                          + ",OPENBANK =" + SqlHelper.Parameter("OPENBANK", SolvarixDB.Business)
                                          + ",BANKACCOUNTS =" + SqlHelper.Parameter("BANKACCOUNTS", SolvarixDB.Business)
                                          + ",TAXNO =" + SqlHelper.Parameter("TAXNO", SolvarixDB.Business)
                                          + ",LINKMAN =" + SqlHelper.Parameter("LINKMAN", SolvarixDB.Business)
                                          + ",POSTALCODE =" + SqlHelper.Parameter("POSTALCODE", SolvarixDB.Business)
                                          + ",EMAIL =" + SqlHelper.Parameter("EMAIL", SolvarixDB.Business)
                                          + ",PHONE =" + SqlHelper.Parameter("PHONE", SolvarixDB.Business)
                                          + ",MOBILE =" + SqlHelper.Parameter("MOBILE", SolvarixDB.Business)
                                          + ",FAX =" + SqlHelper.Parameter("FAX", SolvarixDB.Business)
                                          + ",REMARK =" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                          + ",STOPFLAG =" + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business)
                                          + ",STOPTIME =" + SqlHelper.Parameter("STOPTIME", SolvarixDB.Business)
                                          + ",UPDATER =" + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                                          + ",UPDATESTAMP =" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                                          + " WHERE GUID =" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = dbBusiness.GetSqlStringCommand(strSqlUpdate);
                    // GUID is bound here and used only in the WHERE clause.
                    dbBusiness.AddInParameter(cmd, "GUID", DbType.String, guid);
                    dbBusiness.AddInParameter(cmd, "SID", DbType.String, sid);
                    dbBusiness.AddInParameter(cmd, "SNAME", DbType.String, sname);
                    dbBusiness.AddInParameter(cmd, "SHORTNAME", DbType.String, shortname);
                    dbBusiness.AddInParameter(cmd, "MNEMONICCODE", DbType.String, mnemoniccode);
                    dbBusiness.AddInParameter(cmd, "ADDRESS", DbType.String, address);
                    dbBusiness.AddInParameter(cmd, "SKID", DbType.String, skid);
                    dbBusiness.AddInParameter(cmd, "SCHARACTER", DbType.String, scharacter);
                    dbBusiness.AddInParameter(cmd, "CORPORATION", DbType.String, corporation);
                    dbBusiness.AddInParameter(cmd, "BUSINESSLICENS", DbType.String, businesslicens);
                    dbBusiness.AddInParameter(cmd, "OPENBANK", DbType.String, openbank);
                    dbBusiness.AddInParameter(cmd, "BANKACCOUNTS", DbType.String, bankaccounts);
                    dbBusiness.AddInParameter(cmd, "TAXNO", DbType.String, taxno);
                    dbBusiness.AddInParameter(cmd, "LINKMAN", DbType.String, linkman);
                    dbBusiness.AddInParameter(cmd, "POSTALCODE", DbType.String, postalcode);
                    dbBusiness.AddInParameter(cmd, "EMAIL", DbType.String, email);
                    dbBusiness.AddInParameter(cmd, "PHONE", DbType.String, phone);
                    dbBusiness.AddInParameter(cmd, "MOBILE", DbType.String, mobile);
                    dbBusiness.AddInParameter(cmd, "FAX", DbType.String, fax);
                    dbBusiness.AddInParameter(cmd, "REMARK", DbType.String, remark);
                    // STOPFLAG is passed as its submitted text with DbType.Int16.
                    dbBusiness.AddInParameter(cmd, "STOPFLAG", DbType.Int16, stopflag);
                    // Stopped rows get the timestamp from above as STOPTIME; others get DBNull so
                    // an earlier stop time is cleared.
                    if (stopflag == "1")
                        dbBusiness.AddInParameter(cmd, "STOPTIME", DbType.DateTime, Convert.ToDateTime(stoptime));
                    else
                        dbBusiness.AddInParameter(cmd, "STOPTIME", DbType.DateTime, DBNull.Value);
                    // UPDATER receives the person name held in createtime.
                    dbBusiness.AddInParameter(cmd, "UPDATER", DbType.String, createtime);
                    // UPDATESTAMP is the text timestamp from above, typed as DateTime.
                    dbBusiness.AddInParameter(cmd, "UPDATESTAMP", DbType.DateTime, updatestamp);
                    dbBusiness.ExecuteNonQuery(cmd, tran);
                    // The caller gets the GUID and the new SID back in the result.
                    oResult.GUID = guid;
                    oResult.CUSTOMERINFO = sid;
                    // Commit comes after every check and the write, so any earlier throw rolls
                    // everything back in the catch.
                    tran.Commit();
                    // The log entry is written after the commit and records name and SID.
                    Log.Write(
                        "WM_SUPPLIER",
                        "供应商",
                        Log.LogType.Update,
                        "修改供应商[" + sname + "(" + sid + ")]"
                        );
                }
                catch (Exception exp)
                {
                    // Rolls back the checks and the write, and reports the exception message,
                    // including the check messages thrown above.
                    tran.Rollback();
                    oResult.ERROR = exp.Message;
                }
            }
            // On success ERROR is left untouched and GUID and CUSTOMERINFO are set.
            return oResult;
        }

        /// <summary>
        /// 新增供应商
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Add(XmlDocument xmlDom)
        {
            // Inserts a new supplier with a fresh GUID after checking the SID, the kind and the
            // leaf-kind setting, generating the SID when none is given, all inside one
            // transaction.
            OperateResult oResult = new OperateResult();
            Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            //供应商编号如果为空，则后台生成
            string sid = xmlDom.SelectSingleNode("//SID").InnerText.Trim();
            // Every field node is required and read before the try block, so a missing one throws
            // to the caller.
            string sname = xmlDom.SelectSingleNode("//SNAME").InnerText.Trim();
            string shortname = xmlDom.SelectSingleNode("//SHORTNAME").InnerText.Trim();
            string skid = xmlDom.SelectSingleNode("//SKID").InnerText.Trim();
            string mnemoniccode = xmlDom.SelectSingleNode("//MNEMONICCODE").InnerText.Trim();
            string scharacter = xmlDom.SelectSingleNode("//SCHARACTER").InnerText.Trim();
            string corporation = xmlDom.SelectSingleNode("//CORPORATION").InnerText.Trim();
            string phone = xmlDom.SelectSingleNode("//PHONE").InnerText.Trim();
            string fax = xmlDom.SelectSingleNode("//FAX").InnerText.Trim();
            string address = xmlDom.SelectSingleNode("//ADDRESS").InnerText.Trim();
            string postalcode = xmlDom.SelectSingleNode("//POSTALCODE").InnerText.Trim();
            string email = xmlDom.SelectSingleNode("//EMAIL").InnerText.Trim();
            string businesslicens = xmlDom.SelectSingleNode("//BUSINESSLICENS").InnerText.Trim();
            string openbank = xmlDom.SelectSingleNode("//OPENBANK").InnerText.Trim();
            string bankaccounts = xmlDom.SelectSingleNode("//BANKACCOUNTS").InnerText.Trim();
            string taxno = xmlDom.SelectSingleNode("//TAXNO").InnerText.Trim();
            string linkman = xmlDom.SelectSingleNode("//LINKMAN").InnerText.Trim();
            string mobile = xmlDom.SelectSingleNode("//MOBILE").InnerText.Trim();
            string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
            string stopflag = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();

            // As in Update, createtime holds the person's name and is written to UPDATER.
            string createtime = Login.UserInfo["PERSONNAME"];
            // The same text timestamp is used below for CREATETIME, UPDATESTAMP and, when stopped,
            // STOPTIME.
            string updatestamp = DateTime.Now.ToString();
            string stoptime = "";
            // Only the exact text "1" sets a stop time.
            if (stopflag == "1")
                stoptime = updatestamp;
            // Checks, code generation and the insert share this transaction, so the generated code
            // is chosen in the same transaction as the insert.
            using (DbConnection cnn = dbBusiness.CreateConnection())
            {
                cnn.Open();
                DbTransaction tran = cnn.BeginTransaction();
                try
                {
                    // A given SID is checked for duplicates, ignoring case through dbo.kyupper on
                    // the stored value and ToUpper on the input; a generated SID is not checked
                    // here.
                    if (sid != "")
                    {
                        // 1 编号不能重复
                        string strSql = "SELECT SID FROM WM_SUPPLIER WHERE dbo.kyupper(SID) ="
                                        + SqlHelper.Parameter("SID", SolvarixDB.Business);
                        // The command runs under the transaction opened above.
                        DbCommand cmd = dbBusiness.GetSqlStringCommand(strSql);
                        dbBusiness.AddInParameter(cmd, "SID", DbType.String, sid.ToUpper());
                        // Any existing row with that SID aborts the insert.
                        if (Convert.ToString(dbBusiness.ExecuteScalar(cmd, tran)) != "")
                            throw new Exception("供应商编号已存在。");
                    }
                    //2 验证所属分类是否已存在
                    SupplierKind supplierKind = new SupplierKind();
                    // The kind must exist before a supplier is filed under it or an SID is built
                    // from it.
                    if (!supplierKind.Exists(skid, dbBusiness, tran))
                        throw new Exception("所属分类已不存在。");

                    //3 验证新增的分类是否为最末级分类，当参数中“供应商分类必须以末级分类登记”为是时
                    if (supplierKind.HasChildren(skid, dbBusiness, tran) && SysConfig.Parameters.SupplierWithEndSort == 1)
                        throw new Exception("添加供应商时必须选择最末级分类。");

                    // A new GUID identifies the row; with the "N" format and ToUpper it is 32
                    // upper-case hex digits without hyphens.
                    Guid gid = Guid.NewGuid();
                    // This string is bound as GUID and returned to the caller.
                    string strGuid = gid.ToString("N").ToUpper();

                    // 4 如果编号为空，则后台生成
                    if (sid == "")
                        sid = GenerateCode(skid, dbBusiness, tran);

                    // Column order in the list and placeholder order in VALUES must match; values
                    // are bound by parameter name below.
                    string strSqlInser = "INSERT INTO WM_SUPPLIER "
                                         + "(GUID,SID,SNAME,SHORTNAME,MNEMONICCODE,ADDRESS,SKID,SCHARACTER,"
                                         + "CORPORATION,BUSINESSLICENS,OPENBANK,BANKACCOUNTS,TAXNO,LINKMAN,"
                                         + "POSTALCODE,EMAIL,PHONE,MOBILE,FAX,REMARK,CREATETIME,STOPFLAG,"
                                         + "STOPTIME,UPDATER,UPDATESTAMP) VALUES("
                                         + SqlHelper.Parameter("GUID", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SID", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SNAME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SHORTNAME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("ADDRESS", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SKID", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SCHARACTER", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("CORPORATION", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("BUSINESSLICENS", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("OPENBANK", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("BANKACCOUNTS", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("TAXNO", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("LINKMAN", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("POSTALCODE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("EMAIL", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("PHONE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("MOBILE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("FAX", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("CREATETIME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("STOPTIME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ")";
                    DbCommand cmdInsert = dbBusiness.GetSqlStringCommand(strSqlInser);
                    // The GUID bound here is the one returned in oResult.GUID.
                    dbBusiness.AddInParameter(cmdInsert, "GUID", DbType.String, strGuid);
                    // SID is either the submitted value or the one from GenerateCode.
                    dbBusiness.AddInParameter(cmdInsert, "SID", DbType.String, sid);
                    dbBusiness.AddInParameter(cmdInsert, "SNAME", DbType.String, sname);
                    dbBusiness.AddInParameter(cmdInsert, "SHORTNAME", DbType.String, shortname);
                    dbBusiness.AddInParameter(cmdInsert, "MNEMONICCODE", DbType.String, mnemoniccode);
                    dbBusiness.AddInParameter(cmdInsert, "ADDRESS", DbType.String, address);
                    dbBusiness.AddInParameter(cmdInsert, "SKID", DbType.String, skid);
                    dbBusiness.AddInParameter(cmdInsert, "SCHARACTER", DbType.String, scharacter);
                    dbBusiness.AddInParameter(cmdInsert, "CORPORATION", DbType.String, corporation);
                    dbBusiness.AddInParameter(cmdInsert, "BUSINESSLICENS", DbType.String, businesslicens);
                    dbBusiness.AddInParameter(cmdInsert, "OPENBANK", DbType.String, openbank);
                    dbBusiness.AddInParameter(cmdInsert, "BANKACCOUNTS", DbType.String, bankaccounts);
                    dbBusiness.AddInParameter(cmdInsert, "TAXNO", DbType.String, taxno);
                    dbBusiness.AddInParameter(cmdInsert, "LINKMAN", DbType.String, linkman);
                    dbBusiness.AddInParameter(cmdInsert, "POSTALCODE", DbType.String, postalcode);
                    dbBusiness.AddInParameter(cmdInsert, "EMAIL", DbType.String, email);
                    dbBusiness.AddInParameter(cmdInsert, "PHONE", DbType.String, phone);
                    dbBusiness.AddInParameter(cmdInsert, "MOBILE", DbType.String, mobile);
                    dbBusiness.AddInParameter(cmdInsert, "FAX", DbType.String, fax);
                    dbBusiness.AddInParameter(cmdInsert, "REMARK", DbType.String, remark);
                    // CREATETIME and UPDATESTAMP get the same timestamp on a new row.
                    dbBusiness.AddInParameter(cmdInsert, "CREATETIME", DbType.DateTime, updatestamp);
                    // STOPFLAG is passed as its submitted text with DbType.Int16.
                    dbBusiness.AddInParameter(cmdInsert, "STOPFLAG", DbType.Int16, stopflag);
                    // Stopped rows get the creation timestamp as STOPTIME, others DBNull.
                    if (stopflag == "1")
                        dbBusiness.AddInParameter(cmdInsert, "STOPTIME", DbType.DateTime, Convert.ToDateTime(stoptime));
                    else
                        dbBusiness.AddInParameter(cmdInsert, "STOPTIME", DbType.DateTime, DBNull.Value);
                    dbBusiness.AddInParameter(cmdInsert, "UPDATER", DbType.String, createtime);
                    dbBusiness.AddInParameter(cmdInsert, "UPDATESTAMP", DbType.DateTime, updatestamp);
                    // The insert runs in the same transaction as the checks.
                    dbBusiness.ExecuteNonQuery(cmdInsert, tran);
                    // Both the new GUID and the final SID, including a generated one, go back to
                    // the caller.
                    oResult.GUID = strGuid;
                    oResult.CUSTOMERINFO = sid;
                    // Commit happens only after every check and the insert.
                    tran.Commit();
                    Log.Write(
                        "WM_SUPPLIER",
                        "供应商",
                        Log.LogType.Add,
                        "新建供应商[" + sname + "(" + sid + ")]"
                        );
                }
                catch (Exception exp)
                {
                    // Any check or insert failure rolls back and returns its message in ERROR.
                    tran.Rollback();
                    oResult.ERROR = exp.Message;
                }
            }
            return oResult;
        }

        #region 私有方法

        //编码原则为 [分类编码]+5位流水号。
        private static string GenerateCode(string skid, Database db, DbTransaction dbtrans)
        {
            // Target SID length is the kind id length plus five serial digits; a kind id "01"
            // gives 7.
            int intLength = Convert.ToInt16(skid.Length) + 5;
            // 取最大编号
            string strSql =
                "SELECT SID FROM WM_SUPPLIER WHERE " + SqlHelper.SqlLike("SID", skid, false, true)
                + " AND dbo.kylength(SID) =" + intLength + " ORDER BY SID DESC";
            // Reads candidate SIDs under the caller's transaction; the SQL text holds the kind id
            // and length with no bound parameters.
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            // Rows come back sorted by SID descending, so the first usable row holds the highest
            // serial.
            DataSet ds = db.ExecuteDataSet(cmd, dbtrans);
            // No row of the target length yet means the first code: kind "01" gives "0100001".
            if (Convert.ToString(ds.Tables[0].Rows.Count) == "0")
                return skid + "00001";
            // Stays 0 if no row has a numeric five-character suffix, which also leads to serial
            // 00001.
            int lsh = 0;
            // Walks down the sorted SIDs until one has a numeric tail; rows whose tail fails to
            // parse are skipped by the empty catch.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                string sid = Convert.ToString(dr.ItemArray[0]);
                try
                {
                    // Takes the last five characters; since every row has the same length, a
                    // descending string sort puts the highest all-digit suffix first when the
                    // prefixes match.
                    lsh = Convert.ToInt32(sid.Substring(sid.Length - 5, 5));
                    break;
                }
                catch (Exception)
                {
                }
            }
            // Next serial is the highest found plus one: "0100042" gives 42, then 43.
            lsh++;
            // Padding keeps the serial at five digits: 43 becomes "00043", and the result is
            // "0100043".
            string strCode = lsh.ToString();
            if (strCode.Length < 5)
                strCode = strCode.PadLeft(5, '0');
            // After 99999 the next value 100000 has six digits and throws, which Add turns into a
            // rollback and ERROR.
            if (strCode.Length > 5)
                throw new Exception("供应商流水号超出限定范围（0~100000）。");
            // The code is the kind id followed by the five-digit serial.
            return skid + strCode;
        }

        /// <summary>
        /// Returns true as soon as any of the four tables has a row whose SGUID equals this
        /// supplier GUID; false means no reference was found.
        /// </summary>
        public bool IsUsed(string guid, Database db, DbTransaction dbtrans)
        {
            // The tables checked are quotations, purchase orders, arrival orders and stock bill
            // details, all linked by SGUID.
            List<string> tableName = new List<string>();
            tableName.Add("WM_QUOTATION");
            tableName.Add("WM_PURCHASEORDER");
            tableName.Add("WM_ARRIVALORDER");
            tableName.Add("WM_IOBILLDETAIL");
            string sql = "";
            // The loop bound 4 is written by hand, so a table added to the list also needs this
            // bound raised.
            for (int i = 0; i < 4; i++)
            {
                // The GUID is bound as a parameter; only the table name comes from the list.
                sql = "SELECT 1 FROM " + tableName[i] + " WHERE SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "SGUID", DbType.String, guid);
                // "SELECT 1" returns 1 for a match and null otherwise, which Convert.ToString maps
                // to "".
                if (Convert.ToString(db.ExecuteScalar(cmd)) != "")
                    return true;
            }
            // Reached only when none of the four tables holds the GUID.
            return false;
        }

        #endregion

        /// <summary>
        /// 导入供应商信息
        /// </summary>
        /// <param name="skid">供应商分类ID</param>
        /// <param name="dt">要导入的数据</param>
        /// <param name="logInfo">客户端提示信息，失败及成功原因</param>
        /// <returns>导入是否成功</returns>
        public static OperateResult Import(string skid, int repeatHandle, DataTable dt, out string logInfo)
        {
            // Imports rows of a spreadsheet-like DataTable into the given kind; repeatHandle 0
            // skips rows whose SID exists, any other value updates them, and each row is written
            // on its own with no shared transaction.
            OperateResult oResult = new OperateResult();
            StringBuilder sb = new StringBuilder();
            // Start time for the duration reported in logInfo.
            DateTime startTime = DateTime.Now;
            // dataCount counts processed rows and gives the 1-based row number in messages;
            // successCount plus failCount equals dataCount.
            int dataCount = 0;
            int successCount = 0;
            int failCount = 0;
            try
            {
                // The first 18 columns must carry these headers in this order, because rows are
                // read by index below, for example dr[5] as company nature; extra columns are
                // ignored.
                List<string> colName = new List<string> { "供应商编码", "供应商名称", "供应商简称", "助记码", "供应商地址", "企业性质", "企业法人", "营业执照", "开户银行", "银行帐号", "税务证号", "联系人", "邮编", "电子邮件", "电话", "移动电话", "传真", "备注" };
                for (int i = 0; i < colName.Count; i++)
                {
                    // A table with fewer than 18 columns throws inside dt.Columns[i], which the
                    // outer catch reports in ERROR.
                    if (colName[i].ToString() != dt.Columns[i].ToString())
                        throw new Exception("工作表的第一行标题必须按照【" + string.Join(",", colName.ToArray()) + "】的顺序输入");
                }
                SupplierKind supplierKind = new SupplierKind();
                // This overload runs without a transaction; a missing kind stops the import before
                // any row is written.
                if (!supplierKind.Exists(skid))
                    throw new Exception("所属分类已不存在。");

                //3 验证新增的分类是否为最末级分类，当参数中“供应商分类必须以末级分类登记”为是时
                if (supplierKind.HasChildren(skid) && SysConfig.Parameters.SupplierWithEndSort == 1)
                    throw new Exception("导入供应商时必须选择最末级分类。");
                // Existing codes are read once, upper-cased through dbo.kyupper, so duplicate
                // checks below run in memory.
                Database dbBusiness = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                // This query text variable is reused later for the update statement.
                string sqlQuery = "SELECT dbo.kyupper(SID) AS SID FROM  WM_SUPPLIER";
                DbCommand command = dbBusiness.GetSqlStringCommand(sqlQuery);
                DataTable dtall = dbBusiness.ExecuteDataSet(command).Tables[0];//数据库中已有的数据编号
                // Tracks upper-cased SIDs written in this run, because rows inserted now are not
                // in dtall.
                List<string> curSId = new List<string>();//当前事务数据中中已导入的数据编号
                // Rows are handled one at a time; a failure on one row is logged and the loop goes
                // on.
                foreach (DataRow dr in dt.Rows)
                {
                    // SID in column 0 is required; a null or blank value counts the row as failed
                    // with a message.
                    if (dr[0] == DBNull.Value || string.IsNullOrEmpty(dr[0].ToString().Trim()))
                    {
                        sb.Append("第" + (dataCount + 1) + "行[" + dt.Columns[0].ToString() + "]列不能为空\r\n");
                        failCount++; dataCount++;
                        continue;
                    }
                    else if (dr[1] == DBNull.Value || string.IsNullOrEmpty(dr[1].ToString().Trim()))
                    {
                        sb.Append("第" + (dataCount + 1) + "行[" + dt.Columns[1].ToString() + "]列不能为空\r\n");
                        failCount++; dataCount++;
                        continue;
                    }

                    try
                    {
                        // Builds a DataTable.Select filter with single quotes doubled, so an SID
                        // "A'B" becomes "SID='A''B'" and the quote does not end the literal.
                        string sql = "SID='" + dr[0].ToString().ToUpper().Replace("'", "''") + "'";
                        // A match in the database or among rows already written in this import
                        // counts as a duplicate, ignoring case.
                        if (dtall.Select(sql).Count() > 0 || curSId.Contains(dr[0].ToString().ToUpper()))
                        {//编号已经存在，根据用户设置的重复数据处理方式进行处理
                            // With repeatHandle 0 the duplicate row is counted as failed and
                            // skipped.
                            if (repeatHandle == 0)
                            {
                                sb.Append("第" + (dataCount + 1) + "行[" + dt.Columns[0].ToString() + "]列的值已存在，被跳过\r\n");
                                failCount++; dataCount++;
                                continue;
                            }
                            else
                            {//update
                                // Updates the matching row by dbo.kyupper(SID), overwriting name
                                // and detail columns and moving it to the import kind; SID,
                                // STOPFLAG, STOPTIME and CREATETIME are not changed.
                                sqlQuery = "UPDATE  WM_SUPPLIER SET SNAME =" + SqlHelper.Parameter("SNAME", SolvarixDB.Business)
                                     + ",SHORTNAME =" + SqlHelper.Parameter("SHORTNAME", SolvarixDB.Business)
                                     + ",MNEMONICCODE =" + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                                     + ",ADDRESS =" + SqlHelper.Parameter("ADDRESS", SolvarixDB.Business)
                                     + ",SKID =" + SqlHelper.Parameter("SKID", SolvarixDB.Business)
                                     + ",SCHARACTER =" + SqlHelper.Parameter("SCHARACTER", SolvarixDB.Business)
                                     + ",CORPORATION =" + SqlHelper.Parameter("CORPORATION", SolvarixDB.Business)
                                     + ",BUSINESSLICENS =" + SqlHelper.Parameter("BUSINESSLICENS", SolvarixDB.Business)
                                     + ",OPENBANK =" + SqlHelper.Parameter("OPENBANK", SolvarixDB.Business)
                                     + ",BANKACCOUNTS =" + SqlHelper.Parameter("BANKACCOUNTS", SolvarixDB.Business)
                                     + ",TAXNO =" + SqlHelper.Parameter("TAXNO", SolvarixDB.Business)
                                     + ",LINKMAN =" + SqlHelper.Parameter("LINKMAN", SolvarixDB.Business)
                                     + ",POSTALCODE =" + SqlHelper.Parameter("POSTALCODE", SolvarixDB.Business)
                                     + ",EMAIL =" + SqlHelper.Parameter("EMAIL", SolvarixDB.Business)
                                     + ",PHONE =" + SqlHelper.Parameter("PHONE", SolvarixDB.Business)
                                     + ",MOBILE =" + SqlHelper.Parameter("MOBILE", SolvarixDB.Business)
                                     + ",FAX =" + SqlHelper.Parameter("FAX", SolvarixDB.Business)
                                     + ",REMARK =" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                     + ",UPDATER =" + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                                     + ",UPDATESTAMP =" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                                     + " WHERE dbo.kyupper(SID) =" + SqlHelper.Parameter("SID", SolvarixDB.Business);
                                command = dbBusiness.GetSqlStringCommand(sqlQuery);
                                // The SID parameter is upper-cased to match the dbo.kyupper(SID)
                                // comparison.
                                dbBusiness.AddInParameter(command, "SID", DbType.String, dr[0].ToString().ToUpper());
                                dbBusiness.AddInParameter(command, "SNAME", DbType.String, dr[1]);
                                dbBusiness.AddInParameter(command, "SHORTNAME", DbType.String, dr[2]);
                                dbBusiness.AddInParameter(command, "MNEMONICCODE", DbType.String, dr[3]);
                                dbBusiness.AddInParameter(command, "ADDRESS", DbType.String, dr[4]);
                                // SKID comes from the method argument, not from the sheet, so
                                // every imported row lands in one kind.
                                dbBusiness.AddInParameter(command, "SKID", DbType.String, skid);
                                dbBusiness.AddInParameter(command, "SCHARACTER", DbType.String, dr[5]);
                                dbBusiness.AddInParameter(command, "CORPORATION", DbType.String, dr[6]);
                                dbBusiness.AddInParameter(command, "BUSINESSLICENS", DbType.String, dr[7]);
                                dbBusiness.AddInParameter(command, "OPENBANK", DbType.String, dr[8]);
                                dbBusiness.AddInParameter(command, "BANKACCOUNTS", DbType.String, dr[9]);
                                dbBusiness.AddInParameter(command, "TAXNO", DbType.String, dr[10]);
                                dbBusiness.AddInParameter(command, "LINKMAN", DbType.String, dr[11]);
                                dbBusiness.AddInParameter(command, "POSTALCODE", DbType.String, dr[12]);
                                dbBusiness.AddInParameter(command, "EMAIL", DbType.String, dr[13]);
                                dbBusiness.AddInParameter(command, "PHONE", DbType.String, dr[14]);
                                dbBusiness.AddInParameter(command, "MOBILE", DbType.String, dr[15]);
                                dbBusiness.AddInParameter(command, "FAX", DbType.String, dr[16]);
                                dbBusiness.AddInParameter(command, "REMARK", DbType.String, dr[17]);
                                // UPDATER is Login.PersonName here, not Login.UserInfo as in Add
                                // and Update.
                                dbBusiness.AddInParameter(command, "UPDATER", DbType.String, Login.PersonName);
                                dbBusiness.AddInParameter(command, "UPDATESTAMP", DbType.DateTime, DateTime.Now);
                                // Runs without a transaction, so the row is stored at once,
                                // whatever happens to later rows.
                                dbBusiness.ExecuteNonQuery(command);
                            }
                        }
                        else
                        {//insert 
                            // New rows get a fresh GUID, STOPFLAG 0 and no STOPTIME, with
                            // CREATETIME and UPDATESTAMP from the clock.
                            string strSqlInser = "INSERT INTO WM_SUPPLIER "
                                         + "(GUID,SID,SNAME,SHORTNAME,MNEMONICCODE,ADDRESS,SKID,SCHARACTER,"
                                         + "CORPORATION,BUSINESSLICENS,OPENBANK,BANKACCOUNTS,TAXNO,LINKMAN,"
                                         + "POSTALCODE,EMAIL,PHONE,MOBILE,FAX,REMARK,CREATETIME,STOPFLAG,"
                                         + "STOPTIME,UPDATER,UPDATESTAMP) VALUES("
                                         + SqlHelper.Parameter("GUID", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SID", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SNAME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SHORTNAME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("ADDRESS", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SKID", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("SCHARACTER", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("CORPORATION", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("BUSINESSLICENS", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("OPENBANK", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("BANKACCOUNTS", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("TAXNO", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("LINKMAN", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("POSTALCODE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("EMAIL", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("PHONE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("MOBILE", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("FAX", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("CREATETIME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("STOPTIME", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                                         + "," + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ")";
                                command = dbBusiness.GetSqlStringCommand(strSqlInser);
                                // Each inserted row gets its own 32-character upper-case GUID.
                                dbBusiness.AddInParameter(command, "GUID", DbType.String, Guid.NewGuid().ToString("N").ToUpper());
                                // The SID is stored as written in the sheet; only the duplicate
                                // tracking uses upper case.
                                dbBusiness.AddInParameter(command, "SID", DbType.String, dr[0]);
                                dbBusiness.AddInParameter(command, "SNAME", DbType.String, dr[1]);
                                dbBusiness.AddInParameter(command, "SHORTNAME", DbType.String, dr[2]);
                                dbBusiness.AddInParameter(command, "MNEMONICCODE", DbType.String, dr[3]);
                                dbBusiness.AddInParameter(command, "ADDRESS", DbType.String, dr[4]);
                                dbBusiness.AddInParameter(command, "SKID", DbType.String, skid);
                                dbBusiness.AddInParameter(command, "SCHARACTER", DbType.String, dr[5]);
                                dbBusiness.AddInParameter(command, "CORPORATION", DbType.String, dr[6]);
                                dbBusiness.AddInParameter(command, "BUSINESSLICENS", DbType.String, dr[7]);
                                dbBusiness.AddInParameter(command, "OPENBANK", DbType.String, dr[8]);
                                dbBusiness.AddInParameter(command, "BANKACCOUNTS", DbType.String, dr[9]);
                                dbBusiness.AddInParameter(command, "TAXNO", DbType.String, dr[10]);
                                dbBusiness.AddInParameter(command, "LINKMAN", DbType.String, dr[11]);
                                dbBusiness.AddInParameter(command, "POSTALCODE", DbType.String, dr[12]);
                                dbBusiness.AddInParameter(command, "EMAIL", DbType.String, dr[13]);
                                dbBusiness.AddInParameter(command, "PHONE", DbType.String, dr[14]);
                                dbBusiness.AddInParameter(command, "MOBILE", DbType.String, dr[15]);
                                dbBusiness.AddInParameter(command, "FAX", DbType.String, dr[16]);
                                dbBusiness.AddInParameter(command, "REMARK", DbType.String, dr[17]);
                                dbBusiness.AddInParameter(command, "CREATETIME", DbType.DateTime, DateTime.Now);
                                // Imported suppliers start active with STOPFLAG 0.
                                dbBusiness.AddInParameter(command, "STOPFLAG", DbType.Int16, 0);
                                dbBusiness.AddInParameter(command, "STOPTIME", DbType.DateTime, DBNull.Value);
                                dbBusiness.AddInParameter(command, "UPDATER", DbType.String, Login.PersonName);
                                dbBusiness.AddInParameter(command, "UPDATESTAMP", DbType.DateTime, DateTime.Now);
                                // Also runs without a transaction.
                                dbBusiness.ExecuteNonQuery(command);
                            }
                        // Recording the SID after a successful write makes a later row with the
                        // same SID, in any case, count as a duplicate and be skipped or applied as
                        // an update to this row.
                        curSId.Add(dr[0].ToString().ToUpper());
                        // Skipped and blank rows never reach this line, so they count as failures
                        // only.
                        successCount++; dataCount++;
                    }
                    catch (Exception ex)
                    {
                        // Database errors for one row are logged with its row number and the
                        // import continues.
                        sb.Append("第" + (dataCount + 1) + "行导入失败[" + ex.Message + "]\r\n");
                        failCount++; dataCount++;
                    }
                }
            }
            catch (Exception exp)
            {
                // Errors outside the row loop, such as a header or kind check, end the import;
                // rows written before them stay written.
                oResult.ERROR = exp.Message;
            }
            // Duration uses only the Hours, Minutes and Seconds parts of the TimeSpan, so whole
            // days are not shown.
            DateTime endTime = DateTime.Now;
            string strTime = "导入完成，耗时：";
            strTime = strTime + (endTime - startTime).Hours + "时";
            strTime = strTime + (endTime - startTime).Minutes + "分";
            strTime = strTime + (endTime - startTime).Seconds + "秒\r\n";
            // logInfo is assigned after the try block so the out parameter is set on every path;
            // ten rows with two failures gives "共10条，导入成功8条，失败2条" followed by the per-row
            // messages.
            logInfo = strTime + "共" + dataCount + "条，导入成功" + successCount + "条，失败"
                       + failCount + "条\r\n\r\n" + sb.ToString();
            // ERROR is set only for errors outside the row loop; row failures show up only in
            // logInfo.
            return oResult;
        }
    }
}
