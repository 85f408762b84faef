/*
 * Reads and changes project records in WM_PROJECT. Each method takes an XmlDocument, reads its
 * inputs from elements found by "//NAME" XPath, and returns an OperateResult. Success puts the
 * rows, as XML from DataSetCast, in XML; failure puts a message in ERROR instead of throwing. The
 * static GetAll and Find only read, while the instance methods Add, Update and Delete open a
 * connection, do a check and a write in one transaction, and log the change after committing.
 * Every value reaches SQL through a SqlHelper.Parameter placeholder paired with an AddInParameter
 * call of the same name.
 */
using System;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml;

namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    /// 项目
    /// </summary>
    public class Project
    {
        /// <summary>
        /// 项目
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns>XML串</returns>
        public static OperateResult GetAll(XmlDocument xmlDom)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Returns every project, stopped ones included, whereas Find only returns rows
                // with STOPFLAG 0; the xmlDom argument is not read here.
                string sqlCmd = "SELECT PID,PNAME,STOPFLAG FROM WM_PROJECT ORDER BY PID ASC";
                DbCommand dbCmd = db.GetSqlStringCommand(sqlCmd);
                oResult.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd));
            }
            catch (Exception ex)
            {
                // A database failure becomes ERROR text, and XML is left unset.
                oResult.ERROR = ex.Message;
            }
            return oResult;
        }
        /// <summary>
        /// 查询项目
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public static OperateResult Find(XmlDocument xmlDom)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // "//PID" takes the first PID element anywhere in the document. If the element is
                // missing, InnerText throws on null and the catch block reports it as ERROR.
                string PID = xmlDom.SelectSingleNode("//PID").InnerText.Trim();//项目编号
                string PNAME = xmlDom.SelectSingleNode("//PNAME").InnerText.Trim();//项目名称
                string sqlcmd = "SELECT PID,PNAME,STOPFLAG FROM WM_PROJECT WHERE STOPFLAG=0";
                // A filter is appended only for a non-empty value. With both values empty, the
                // query returns all active projects.
                sqlcmd += PID == "" ? "" : " AND PID LIKE " + SqlHelper.Parameter("PID", SolvarixDB.Business);
                sqlcmd += PNAME == "" ? "" : " AND PNAME LIKE " + SqlHelper.Parameter("PNAME", SolvarixDB.Business);
                sqlcmd += " ORDER BY PID ASC";
                DbCommand dbCmd = db.GetSqlStringCommand(sqlcmd);
                // Each parameter is added under the same non-empty test that added its placeholder
                // above, so the two must be changed together. For example, PID "P1" is bound as
                // "%P1%".
                if (PID != "") { db.AddInParameter(dbCmd, "PID", DbType.String, LikeContains(PID)); }
                if (PNAME != "") { db.AddInParameter(dbCmd, "PNAME", DbType.String, LikeContains(PNAME)); }
                oResult.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd));
            }
            catch (Exception ex)
            {
                oResult.ERROR = ex.Message;
            }
            return oResult;
        }
        /// <summary>
        /// 生成包含匹配的LIKE模式
        /// </summary>
        private static string LikeContains(string value)
        {
            // MariaDB escapes LIKE wildcards with "\" (it has no "[..]" classes); "\" goes first.
            // Example: "A_1%" becomes "%A\_1\%%", so the wildcards are matched as literal text
            // and the value may appear anywhere in the column.
            return "%" + value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        }
        /// <summary>
        /// 删除项目
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDom)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The reference checks and the delete share this transaction, so the delete runs
                // in the same unit of work as the checks that allowed it.
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    string PID = xmlDom.SelectSingleNode("//PID").InnerText.Trim();
                    string sqlCmd = "";
                    int interCounter = 0;
                    DbCommand dbCmd;
                    /* 判断有没有关联的表 */
                    // 领料单(WM_REQUISITION)
                    sqlCmd = "SELECT * FROM WM_REQUISITION WHERE PID = " + SqlHelper.Parameter("PID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(dbCmd, "PID", DbType.String, PID);
                    // ExecuteScalar returns null when the query yields no row, so the counter
                    // grows by one for each table that has no row with this PID.
                    if (db.ExecuteScalar(dbCmd, tran) == null) { interCounter++; }
                    // 领料单明细(WM_REQUISITIONDETAIL)
                    sqlCmd = "SELECT * FROM WM_REQUISITIONDETAIL WHERE PID = " + SqlHelper.Parameter("PID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(dbCmd, "PID", DbType.String, PID);
                    if (db.ExecuteScalar(dbCmd, tran) == null) { interCounter++; }
                    // 单据成本存储表[WM_IOBILLDETAIL]
                    sqlCmd = "SELECT * FROM WM_IOBILLDETAIL WHERE PID = " + SqlHelper.Parameter("PID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(dbCmd, "PID", DbType.String, PID);
                    if (db.ExecuteScalar(dbCmd, tran) == null) { interCounter++; }

                    // The counter reaches 3 only when none of the three tables references the
                    // project. A single referencing row in any of them blocks the delete.
                    if (interCounter == 3)
                    {
                        sqlCmd = "DELETE FROM WM_PROJECT WHERE PID = " + SqlHelper.Parameter("PID", SolvarixDB.Business);
                        dbCmd = db.GetSqlStringCommand(sqlCmd);
                        db.AddInParameter(dbCmd, "PID", DbType.String, PID);
                        db.ExecuteNonQuery(dbCmd, tran);
                        tran.Commit();
                        // The log entry is written only after the commit has succeeded.
                        Log.Write("WM_PROJECT", "项目", Log.LogType.OPERATETYPE_DELETE, "删除项目[" + PID + "]");
                    }
                    else
                    {
                        // The project is referenced, so nothing is deleted and the transaction is
                        // not committed.
                        oResult.ERROR = "该数据已被使用，不能删除。";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including a missing PID element, rolls back the transaction
                    // before the message is returned.
                    tran.Rollback();
                    oResult.ERROR = ex.Message;
                }
            }
            return oResult;
        }
        /// <summary>
        /// 增加项目
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Add(XmlDocument xmlDom)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    string PID = xmlDom.SelectSingleNode("//PID").InnerText.Trim();//项目编号
                    string PNAME = xmlDom.SelectSingleNode("//PNAME").InnerText.Trim();//项目名称
                    // Convert.ToInt16 throws on empty or non-numeric text. That lands in the
                    // catch, which rolls back, so nothing is inserted.
                    int STOPFLAG = Convert.ToInt16(xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim());//停用标识
                    // The duplicate check compares the result of dbo.kyupper on the stored PID
                    // with an upper-cased parameter. For example, an input of "ab1" is sent as
                    // "AB1".
                    string sqlCmd = "SELECT PID FROM WM_PROJECT WHERE dbo.kyupper(PID)=" + SqlHelper.Parameter("PID", SolvarixDB.Business);
                    DbCommand dbCmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(dbCmd, "PID", DbType.String, PID.ToUpper());
                    // The insert runs only when the check finds no matching row, and it runs
                    // inside the same transaction as the check.
                    if (db.ExecuteScalar(dbCmd, tran) == null)
                    {
                        // PID is stored exactly as entered, not upper-cased. Only the duplicate
                        // check uses the upper-cased form.
                        sqlCmd = "INSERT INTO WM_PROJECT (PID,PNAME,STOPFLAG)" + "  VALUES (" + SqlHelper.Parameter("PID", SolvarixDB.Business) + "," + SqlHelper.Parameter("PNAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business) + ")";
                        dbCmd = db.GetSqlStringCommand(sqlCmd);
                        db.AddInParameter(dbCmd, "PID", DbType.String, PID);
                        db.AddInParameter(dbCmd, "PNAME", DbType.String, PNAME);
                        db.AddInParameter(dbCmd, "STOPFLAG", DbType.Int16, STOPFLAG);
                        db.ExecuteNonQuery(dbCmd, tran);
                        tran.Commit();
                        Log.Write("WM_PROJECT", "项目", Log.LogType.OPERATETYPE_ADD, "添加项目[" + PNAME + "(" + PID + ")]");
                    }
                    else
                    {
                        // An existing PID leaves the table unchanged and returns this message.
                        oResult.ERROR = "该项目编号已存在。";
                    }
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    oResult.ERROR = ex.Message;
                }
            }
            return oResult;
        }
        /// <summary>
        /// 更新项目
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDom)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                try
                {
                    string PID = xmlDom.SelectSingleNode("//PID").InnerText.Trim();//项目编号
                    string PNAME = xmlDom.SelectSingleNode("//PNAME").InnerText.Trim();//项目名称
                    int STOPFLAG = Convert.ToInt16(xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim());//停用标识
                    // Unlike Add, this existence check compares PID directly, without the
                    // upper-case step.
                    string sqlCmd = "SELECT PID FROM WM_PROJECT WHERE PID=" + SqlHelper.Parameter("PID", SolvarixDB.Business);
                    DbCommand dbCmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(dbCmd, "PID", DbType.String, PID);
                    // A PID that is no longer in the table is reported as an error, and no update
                    // is attempted.
                    if (db.ExecuteScalar(dbCmd, tran) == null)
                    {
                        oResult.ERROR = "您更改的记录已不存在。";
                    }
                    else
                    {
                        // PID serves both as the SET value and as the WHERE key, so the row's key
                        // is written back with its own value. Only PNAME and STOPFLAG take new
                        // values.
                        sqlCmd = "UPDATE WM_PROJECT SET PID=" + SqlHelper.Parameter("PID", SolvarixDB.Business) + ",PNAME=" + SqlHelper.Parameter("PNAME", SolvarixDB.Business) + ",STOPFLAG=" + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business) + " WHERE PID=" + SqlHelper.Parameter("PID", SolvarixDB.Business);
                        dbCmd = db.GetSqlStringCommand(sqlCmd);
                        db.AddInParameter(dbCmd, "PID", DbType.String, PID);
                        db.AddInParameter(dbCmd, "PNAME", DbType.String, PNAME);
                        db.AddInParameter(dbCmd, "STOPFLAG", DbType.Int16, STOPFLAG);
                        db.ExecuteNonQuery(dbCmd, tran);
                        tran.Commit();
                        Log.Write("WM_PROJECT", "项目", Log.LogType.OPERATETYPE_UPDATE, "更新项目[" + PNAME + "(" + PID + ")]");
                    }
                }
                catch (Exception ex)
                {
                    // A failure in parsing or in SQL rolls back and returns the exception message.
                    tran.Rollback();
                    oResult.ERROR = ex.Message;
                }
            }
            return oResult;
        }
    }
}
