/*
 * Reads and maintains the member rows of table WM_ROLE on the business database. GetMembers
 * returns every row as XML built by DataSetCast.DataSetToXml with the name R. DeleteMember removes
 * one row by GUID, and AddMembers inserts or updates one row per R element of its input; each runs
 * in one transaction that is committed once and then logged. Failures inside the try blocks are
 * returned in OperateResult.ERROR rather than thrown.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.Common;
using Solvarix.Common;
using SolvarixConst = Solvarix.SyncPlant.Common.SolvarixDB;
using Log = Solvarix.SyncPlant.Common.Log;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.SysConfig
{
    public class Role
    {
        /// <summary>
        /// 获取成员
        /// </summary>
        /// <returns>成员</returns>
        public static OperateResult GetMembers()
        {
            // Runs without a transaction and reads every WM_ROLE row whatever its RTYPE. On
            // failure only ERROR is set and XML stays unset.
            OperateResult mr = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixConst.Business);

            try
            {
                string sql = @"SELECT GUID,USERGUID,USERID,USERNAME,ORGPATH,RTYPE FROM WM_ROLE";
                DbCommand cmd = db.GetSqlStringCommand(sql);
                DataSet ds = db.ExecuteDataSet(cmd);
                mr.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                mr.ERROR = ex.Message;
            }
            return mr;
        }

        /// <summary>
        /// 删除某个职工
        /// </summary>
        /// <param name="xmlDom">修改内容</param>
        public OperateResult DeleteMember(XmlDocument xmlDom)
        {
            OperateResult mr = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixConst.Business);

            using (DbConnection dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                DbTransaction dbTransaction = dbConnection.BeginTransaction();
                try
                {
                    // Uses the first GUID element found anywhere in the document. If there is
                    // none, SelectSingleNode returns null, and the exception this causes is
                    // caught, rolled back and reported in ERROR.
                    string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
                    string sql = @"DELETE FROM WM_ROLE WHERE GUID = " + SqlHelper.Parameter("GUID", SolvarixConst.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTransaction);

                    //提交
                    dbTransaction.Commit();
                    // The log entry is written only after the delete has been committed.
                    Log.Write("WM_ROLE", "物资角色", Log.LogType.删除记录, "删除成员");
                }
                catch (Exception ex)
                {
                    dbTransaction.Rollback();
                    mr.ERROR = ex.Message;
                }
            }
            return mr;
        }

        /// <summary>
        /// 批量添加职工
        /// </summary>
        /// <param name="xmlDom">添加职工信息集</param>
        public OperateResult AddMembers(XmlDocument xmlDom)
        {
            OperateResult mr = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixConst.Business);
            // Each R element at any depth is one member. With no R elements the transaction
            // commits nothing, and the log line carries empty lists.
            XmlNodeList xmlList = xmlDom.SelectNodes("//R");
            DbCommand cmd;

            using (DbConnection dbConnection = db.CreateConnection())
            {
                dbConnection.Open();
                DbTransaction dbTransaction = dbConnection.BeginTransaction();
                try
                {
                    string mGuid = "";
                    string mUserGuid = "";
                    string mUserID = "";
                    string mUserName = "";
                    string mOrgPath = "";
                    int mType = 0;
                    string mIDs = "";
                    string mNames = "";
                    string sql;

                    foreach (XmlNode node in xmlList)
                    {
                        mGuid = "";
                        mUserGuid = node.SelectSingleNode("USERGUID").InnerText.Trim();
                        mUserID = node.SelectSingleNode("USERID").InnerText.Trim();
                        mUserName = node.SelectSingleNode("USERNAME").InnerText.Trim();
                        mOrgPath = node.SelectSingleNode("ORGPATH").InnerText.Trim();
                        mType = 1;//明细账类型

                        //以下判断 职工是否存在
                        sql = @"SELECT USERGUID FROM WM_ROLE WHERE RTYPE=1 AND USERGUID =" + SqlHelper.Parameter("USERGUID", SolvarixConst.Business);
                        cmd = db.GetSqlStringCommand(sql);
                        db.AddInParameter(cmd, "USERGUID", DbType.String, mUserGuid);
                        // ExecuteScalar returns null when no row matches, so a user with no RTYPE
                        // 1 row is inserted. An existing user is updated, with the update matching
                        // on USERGUID alone.
                        if (db.ExecuteScalar(cmd, dbTransaction) == null)
                        {
                            //添加
                            Guid oGuid = System.Guid.NewGuid();
                            // Format "N" gives 32 hex digits without hyphens, which are then
                            // upper-cased.
                            mGuid = oGuid.ToString("N").ToUpper();
                            sql = @"INSERT INTO WM_ROLE (GUID,USERGUID,USERID,USERNAME,ORGPATH,RTYPE) VALUES("
                                + SqlHelper.Parameter("GUID", SolvarixConst.Business) + ","
                                + SqlHelper.Parameter("USERGUID", SolvarixConst.Business) + ","
                                + SqlHelper.Parameter("USERID", SolvarixConst.Business) + ","
                                + SqlHelper.Parameter("USERNAME", SolvarixConst.Business) + ","
                                + SqlHelper.Parameter("ORGPATH", SolvarixConst.Business) + ","
                                + SqlHelper.Parameter("RTYPE", SolvarixConst.Business) + ")";
                            // A new command is built, so the existence query's USERGUID parameter
                            // is not carried over. Only the insert needs GUID and RTYPE; the four
                            // shared parameters are added below for either branch.
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, mGuid);
                            db.AddInParameter(cmd, "RTYPE", DbType.Int16, mType);
                        }
                        else
                        {
                            //修改
                            sql = @"UPDATE WM_ROLE SET USERID ="
                                + SqlHelper.Parameter("USERID", SolvarixConst.Business) + ", USERNAME ="
                                + SqlHelper.Parameter("USERNAME", SolvarixConst.Business) + ", ORGPATH ="
                                + SqlHelper.Parameter("ORGPATH", SolvarixConst.Business) + " WHERE USERGUID="
                                + SqlHelper.Parameter("USERGUID", SolvarixConst.Business);
                            cmd = db.GetSqlStringCommand(sql);
                        }

                        db.AddInParameter(cmd, "USERGUID", DbType.String, mUserGuid);
                        db.AddInParameter(cmd, "USERID", DbType.String, mUserID);
                        db.AddInParameter(cmd, "USERNAME", DbType.String, mUserName);
                        db.AddInParameter(cmd, "ORGPATH", DbType.String, mOrgPath);

                        // The lists grow with a leading comma, so users A then B give ",A,B", and
                        // that is how they appear in the log text.
                        mIDs = mIDs + "," + mUserID;
                        mNames = mNames + "," + mUserName;

                        //如果添加、修改成功，就进行下一个处理
                        db.ExecuteNonQuery(cmd, dbTransaction);
                    }

                    //提交执行
                    dbTransaction.Commit();
                    Log.Write("WM_ROLE", "物资角色", Log.LogType.新建记录, "添加物资角色[" + mNames + "(" + mIDs + ")]");
                }
                catch (Exception ex)
                {
                    // A failure on any member rolls back the whole batch. Unlike DeleteMember,
                    // ERROR holds ex.ToString(), which includes the exception type and stack
                    // trace.
                    dbTransaction.Rollback();
                    mr.ERROR = ex.ToString();
                }
            }
            return mr;
        }
    }
}
