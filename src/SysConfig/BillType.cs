/*
 * Reads and updates the numbering settings in WM_BILLTYPE, and uses them to build the next bill
 * code and to check whether a bill changed since it was read. The static Get and Update methods
 * work on the settings table itself and report errors in OperateResult.ERROR instead of throwing.
 * The instance methods depend on a subclass supplying BillID, TypeTable and TableField, and they
 * throw on failure. GenerateCode and CheckTimeStamp take the caller's Database and transaction, so
 * they run inside the caller's unit of work.
 */
using System;
using System.Xml;
using System.Web;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Data.Common;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.SysConfig
{
    /// <summary>
    /// 物资单据类型业务逻辑层类
    /// </summary>

    public abstract class BillType
    {
        /// <summary>
        /// Key of this subclass's row in WM_BILLTYPE; AutoCode and GenerateCode read their settings
        /// from that row.
        /// </summary>
        protected abstract string BillID { get;}
        /// <summary>
        /// Table that holds this kind of bill; its name is joined into the SQL text, and
        /// CheckTimeStamp needs it to have GUID and UPDATESTAMP columns.
        /// </summary>
        protected abstract string TypeTable { get;}
        /// <summary>
        /// Column of TypeTable holding the bill code that GenerateCode scans for the last running
        /// number.
        /// </summary>
        protected abstract string TableField { get;}
        /// <summary>
        /// 返回物资单据类型列表
        /// </summary>
        /// <returns>操作结果</returns>
        public static OperateResult Get()
        {
            // Callers must check ERROR on the result, because exceptions are caught and stored
            // there rather than thrown.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string strQuery = "SELECT BILLID,BILLNAME,BILLTYPE,SHOWORDER,AUTOCODE,"
                                  + "PREFIX,DATEFORMAT,CONCAT,RUNNINGNOLEN "
                                  + "FROM WM_BILLTYPE " 
                                  + "ORDER BY SHOWORDER";

                DbCommand dbCommand = db.GetSqlStringCommand(strQuery);
                DataSet ds = db.ExecuteDataSet(dbCommand);
                // Every bill type is returned in SHOWORDER order, with no filtering by this
                // class's BillID.
                result.XML = DataSetCast.DataSetToXml(ds, "R");                
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// 更新物资单据类型
        /// </summary>
        /// <param name="xmlDoc">包含数据库的XML</param>
        /// <returns>操作结果</returns>
        public static OperateResult Update(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Each "//" query takes the first matching element anywhere in the document; a
                // missing element makes InnerText throw, and the catch turns that into ERROR.
                string billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
                string billName = xmlDoc.SelectSingleNode("//BILLNAME").InnerText.Trim();
                string autoCode = xmlDoc.SelectSingleNode("//AUTOCODE").InnerText.Trim();
                string prefix = xmlDoc.SelectSingleNode("//PREFIX").InnerText.Trim();
                string dateFormat = xmlDoc.SelectSingleNode("//DATEFORMAT").InnerText.Trim();
                string concat = xmlDoc.SelectSingleNode("//CONCAT").InnerText.Trim();
                string runningNoLen = xmlDoc.SelectSingleNode("//RUNNINGNOLEN").InnerText.Trim();                

                // Values are paired with columns by parameter name, so BILLID is bound as p1
                // although it comes last; BILLTYPE and SHOWORDER are left unchanged.
                string strUpdate = "UPDATE WM_BILLTYPE SET BILLNAME="
                                    + SqlHelper.Parameter("p2", SolvarixDB.Business) + ", AUTOCODE ="
                                    + SqlHelper.Parameter("p3", SolvarixDB.Business) + ", PREFIX ="
                                    + SqlHelper.Parameter("p4", SolvarixDB.Business) + ", DATEFORMAT ="
                                    + SqlHelper.Parameter("p5", SolvarixDB.Business) + ", CONCAT ="
                                    + SqlHelper.Parameter("p6", SolvarixDB.Business) + ", RUNNINGNOLEN ="
                                    + SqlHelper.Parameter("p7", SolvarixDB.Business) 
                                    + " WHERE BILLID ="
                                    + SqlHelper.Parameter("p1", SolvarixDB.Business);

                DbCommand dbCommand = db.GetSqlStringCommand(strUpdate);

                db.AddInParameter(dbCommand, "p1", DbType.String, billID);
                db.AddInParameter(dbCommand, "p2", DbType.String, billName);
                db.AddInParameter(dbCommand, "p3", DbType.String, autoCode);
                // Empty optional settings are stored as NULL rather than as empty strings, while
                // BILLNAME and AUTOCODE are written as given.
                db.AddInParameter(dbCommand, "p4", DbType.String, string.IsNullOrEmpty(prefix)?null:prefix);
                db.AddInParameter(dbCommand, "p5", DbType.String, string.IsNullOrEmpty(dateFormat)?null:dateFormat);
                db.AddInParameter(dbCommand, "p6", DbType.String, string.IsNullOrEmpty(concat)?null:concat);
                db.AddInParameter(dbCommand, "p7", DbType.String, string.IsNullOrEmpty(runningNoLen)?null:runningNoLen);
                db.ExecuteNonQuery(dbCommand);
                
                // The result's GUID carries the bill type key, not a newly generated GUID.
                result.GUID = billID;

                // The log entry is written only after the update has run.
                Log.Write("WM_BILLTYPE", "物资单据类型", Log.LogType.UPDATE, "更新物资单据类型[" + billID + "]");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// 取自动编码设置
        /// </summary>
        /// <returns>成功返回自动编码设置，0为手工编码，否则自动编码。抛出异常表示失败。</returns>
        public virtual int AutoCode()
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string sqlAutoCode = "SELECT AUTOCODE FROM WM_BILLTYPE WHERE BILLID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);

                DbCommand dbCommand = db.GetSqlStringCommand(sqlAutoCode);
                db.AddInParameter(dbCommand, "p1", DbType.String, BillID);

                object autoCode = db.ExecuteScalar(dbCommand);
                // A NULL AUTOCODE means manual numbering (0); when no row matches, ExecuteScalar
                // returns null, and Convert.ToInt32(null) is also 0.
                if (autoCode != DBNull.Value)
                {
                    return Convert.ToInt32(autoCode);
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                // Failures reach the caller unchanged.
                throw;
            }
        }
        /// <summary>
        /// 生成编号,编号由前缀+当前日期(按设置的日期格式)+连接符+累加号组成
        /// </summary>
        /// <returns>生成的编号</returns>
        public virtual string GenerateCode(Database db, DbTransaction dbTrans)
        {
            DbCommand dbCommand;
            string sqlGetInfo = "SELECT PREFIX,DATEFORMAT,CONCAT,RUNNINGNOLEN FROM WM_BILLTYPE WHERE BILLID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);

            dbCommand = db.GetSqlStringCommand(sqlGetInfo);
            db.AddInParameter(dbCommand, "p1", DbType.String, BillID);
            // The settings are read inside the caller's transaction, together with the bill query
            // further down.
            DataSet ds = db.ExecuteDataSet(dbCommand, dbTrans);
            DataTable dtInfo = ds.Tables[0];

            string prefix = "";
            string dateFormat = "";
            string concat = "";
            int runningNoLen = 0;
            string runningNo = "1";


            // With no settings row the prefix stays empty and runningNoLen stays 0, so the length
            // check below then throws.
            if (dtInfo.Rows.Count > 0)
            {
                prefix = dtInfo.Rows[0]["PREFIX"].ToString();
                dateFormat = dtInfo.Rows[0]["DATEFORMAT"].ToString();
                concat = dtInfo.Rows[0]["CONCAT"].ToString();
                // A NULL RUNNINGNOLEN makes Convert.ToInt32 throw, so every settings row needs a
                // length.
                runningNoLen = Convert.ToInt32(dtInfo.Rows[0]["RUNNINGNOLEN"]);
                if (dateFormat!="")
                {
                    DateTime dtNow = DateTime.Now.Date;
                    // The local date is formatted with the invariant culture, so the digits and
                    // names do not depend on the server locale; for example, prefix "RK", format
                    // "yyMM" and concat "-" give "RK", then the two-digit year and month, then
                    // "-".
                    dateFormat = dtNow.ToString(dateFormat, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    prefix = prefix + dateFormat + concat;
                }
                else
                {
                    // Without a date format, the connector is still appended to the prefix.
                    prefix += concat;
                }
            }
            else
            {
                prefix = "";
            }



            // Candidates must start with the full prefix and have a length, as computed by
            // dbo.kylength, of exactly prefix length plus runningNoLen; since their lengths match,
            // descending order puts the highest number first.
            string sqlRunningNo = "SELECT " + TableField + " FROM " + TypeTable
                                + " WHERE " + TableField + " LIKE "
                                + SqlHelper.Parameter("P1", SolvarixDB.Business)
                                + " AND dbo.kylength(" + TableField + ")="
                                + Convert.ToString(prefix.Length + runningNoLen)
                                + " ORDER BY " + TableField + " DESC";

            dbCommand = db.GetSqlStringCommand(sqlRunningNo);
            db.AddInParameter(dbCommand, "p1", DbType.String, prefix + "%");
            ds = db.ExecuteDataSet(dbCommand, dbTrans);
            dtInfo = ds.Tables[0];
            if (dtInfo.Rows.Count > 0)
            {
                // Rows whose last runningNoLen characters do not parse as an integer are skipped,
                // and the first one that parses is incremented; for example, with prefix
                // "RK2403-", length 4 and top code "RK2403-0041", the result is 42.
                for(int i=0;i<dtInfo.Rows.Count;i++)
                {
                    string billCode = dtInfo.Rows[i][TableField].ToString();
                    billCode = billCode.Substring(billCode.Length-runningNoLen);
                    int runningNoTemp;
                    if (int.TryParse(billCode,out runningNoTemp)==true)
                    {
                        runningNoTemp = Convert.ToInt32(billCode);
                        runningNoTemp++;
                        runningNo = Convert.ToString(runningNoTemp);
                        break;
                    }
                }
            }
            // If no bill matches, runningNo stays "1"; with length 3 and last number 999, "1000"
            // is too long, so code generation fails instead of widening the code.
            if (runningNo.Length > runningNoLen)
            {
                throw new Exception("设置的流水号长度不足，自动编码失败。");
            }
            // The number is zero-padded to the configured width, for example 42 with width 4 gives
            // "0042".
            return prefix + runningNo.PadLeft(runningNoLen, '0');
        }
        /// <summary>
        /// 检查操作时间戳是否与数据库中的更新时间戳相同
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <param name="timeStamp">操作时间戳</param>
        /// <param name="db">数据库对象</param>
        /// <param name="dbTrans">数据库事务</param>
        public virtual void CheckTimeStamp(String billGuid, Double timeStamp, Database db, DbTransaction dbTrans)
        {
            DbCommand dbCommand;
            // This is an optimistic concurrency check: the caller passes the UPDATESTAMP it read
            // earlier, and the method compares it with the current value within the same
            // transaction.
            string sqlQuery = "SELECT UPDATESTAMP FROM " + TypeTable + " WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);

            dbCommand = db.GetSqlStringCommand(sqlQuery);
            db.AddInParameter(dbCommand, "p1", DbType.String, billGuid);

            object timeTemp = db.ExecuteScalar(dbCommand, dbTrans);
            // A missing row makes ExecuteScalar return null, and that case is reported as a
            // deleted bill.
            if (timeTemp != null)
            {
                // Both stamps are OLE Automation date numbers; FromOADate resolves to whole
                // milliseconds, so any difference of a millisecond or more counts as a change by
                // someone else.
                if (Math.Abs((DateTime.FromOADate(timeStamp) - DateTime.FromOADate(Convert.ToDouble(timeTemp))).TotalMilliseconds) > 0.001)
                {
                    throw new Exception("您保存的单据已被修改，请重新打开。");
                }
            }
            else
            {
                throw new Exception("您保存的单据已不存在。");
            }
        }
    }
}
