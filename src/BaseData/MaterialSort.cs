/*
 * Maintains the material category tree in WM_MATSORT: it reads the whole table, adds, renames and
 * deletes categories, and swaps the display order of two categories. Each write method opens its
 * own connection and transaction and reads its inputs from nodes in the XmlDocument. It runs its
 * checks through HasChildren, Exists or GenerateOrder on that same transaction, commits, and only
 * then writes an operation log. Any exception rolls the transaction back and puts its message in
 * OperateResult.ERROR instead of throwing, so callers must inspect ERROR to learn whether the call
 * succeeded.
 */
using System;
using Solvarix.SyncPlant.Bll.Frame;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Xml;
using Solvarix.SyncPlant.Common;
using System.Data;
using Solvarix.Common;
using System.Data.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;

namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    /// 物料分类管理类。
    /// </summary>
    public class MaterialSort
    {
        /// <summary>
        /// 获取物料分类树型列表数据.
        /// </summary>
        /// <param name="xmlDom">参数XML.</param>
        /// <returns> OperateResult.XML 物料分类数据.</returns>
        public static OperateResult Get(XmlDocument xmlDom)
        {
            // The xmlDom argument is not read; every call returns the full category table.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // There is no filtering by parent or level. Ordering uses the single SHOWORDER
                // column shared by categories at all levels, so siblings interleave with other
                // branches according to that global number.
                string strSql = "SELECT * FROM WM_MATSORT ORDER BY SHOWORDER";
                DbCommand dbCommand = db.GetSqlStringCommand(strSql);
                DataSet ds = db.ExecuteDataSet(dbCommand);
                result.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                // On failure result.XML is never assigned, so ERROR is the only output.
                result.ERROR = ex.Message;
            }

            return result;

        }


        /// <summary>
        /// 上下移动物料分类显示顺序.
        /// </summary>
        /// <param name="xmlDom">
        /// 参数XML.
        /// <CURMSID>当前物料分类ID</CURMSID>
        /// <REFMSID>参照物料分类ID</REFMSID>
        /// </param>
        /// <returns></returns>
        public OperateResult Move(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The using block disposes the connection after either Commit or Rollback has run
            // below.
            using (DbConnection dbConn = db.CreateConnection())
            {
                dbConn.Open();
                DbTransaction dbtrans = dbConn.BeginTransaction();
                try
                {
                    // A missing CURMSID or REFMSID node throws a NullReferenceException inside the
                    // try block, which rolls back and reports that message in ERROR.
                    string strMSID = xmlDom.SelectSingleNode("//CURMSID").InnerText.Trim();
                    string strRMSID = xmlDom.SelectSingleNode("//REFMSID").InnerText.Trim();
                    // One command serves both reads below; only the MSID parameter value changes
                    // between them.
                    string strSql = "SELECT SHOWORDER FROM WM_MATSORT WHERE MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                    DbCommand dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "MSID", DbType.String);

                    //读取当前物料分类组的显示顺序
                    db.SetParameterValue(dbCommand, "MSID", strMSID);
                    // Convert.ToString turns a null scalar (no such row) into an empty string, so
                    // an unknown id does not fail here. The UPDATE row counts further down catch
                    // that case.
                    string showorder1 = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));

                    //读取被参照物料分类组的显示顺序
                    db.SetParameterValue(dbCommand, "MSID", strRMSID);
                    string showorder2 = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));

                    //修改当前物料分类组的显示顺序
                    strSql = "UPDATE WM_MATSORT SET SHOWORDER=" + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + " WHERE MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "SHOWORDER", DbType.String, showorder2);
                    db.AddInParameter(dbCommand, "MSID", DbType.String, strMSID);
                    int len = db.ExecuteNonQuery(dbCommand, dbtrans);
                    // Zero rows means the current category vanished after it was read. Throwing
                    // here rolls back before the reference row is touched.
                    if (len == 0)
                    {
                        throw new Exception("移动的分类已不存在");
                    }

                    //修改被参照物料分类组的显示顺序
                    strSql = "UPDATE  WM_MATSORT SET SHOWORDER=" + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + " WHERE MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "SHOWORDER", DbType.String, showorder1);
                    db.AddInParameter(dbCommand, "MSID", DbType.String, strRMSID);
                    db.ExecuteNonQuery(dbCommand, dbtrans);

                    len = db.ExecuteNonQuery(dbCommand, dbtrans);
                    if (len == 0)
                    {
                        throw new Exception("相邻分类已不存在");
                    }
                    // The commit comes before the log write, so a log entry is only produced for a
                    // swap that was committed.
                    dbtrans.Commit();

                    //记录操作日志
                    Log.Write("WM_MATSORT", "物料分类", Log.LogType.修改, "移动物料分类[" + strMSID + "]");
                }
                catch (Exception ex)
                {
                    // Reached for any failure, including the "no longer exists" checks, so neither
                    // category keeps a changed SHOWORDER.
                    dbtrans.Rollback();
                    result.ERROR = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// 删除物料分类.
        /// </summary>
        /// <param name="xmlDom">
        /// 参数XML.
        /// <MSID>物料分类ID</MSID>
        /// </param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection dbConn = db.CreateConnection())
            {
                string strMSID = xmlDom.SelectSingleNode("//MSID").InnerText.Trim();
                dbConn.Open();
                DbTransaction dbtrans = dbConn.BeginTransaction();
                try
                {
                    //判断物料分类是否存在子分类
                    if (this.HasChildren(strMSID, db, dbtrans))
                    {
                        throw new Exception("该分类下包含子分类，请先删除。");
                    }

                    //判断是否有物料属于该物料分类
                    string strSql = "SELECT MSID FROM WM_MATCODE WHERE MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                    DbCommand dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "MSID", DbType.String, strMSID);
                    // Any WM_MATCODE row that references this MSID blocks deletion. A null scalar
                    // becomes an empty string, which means no materials are attached.
                    string strTemp = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                    if (strTemp != "")
                    {
                        throw new Exception("该分类下存在物料，不能删除。");
                    }

                    //删除物料分类信息
                    strSql = "DELETE  FROM WM_MATSORT WHERE MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "MSID", DbType.String, strMSID);
                    // Child categories and attached materials were ruled out above, so only this
                    // category's own row is removed.
                    db.ExecuteNonQuery(dbCommand, dbtrans);
                    // Commit happens before logging, so the log records only completed deletions.
                    dbtrans.Commit();

                    //记录操作日志
                    Log.Write("WM_MATSORT", "物料分类", Log.LogType.删除, "删除物料分类[" + strMSID + "]");
                }
                catch (Exception ex)
                {
                    dbtrans.Rollback();
                    result.ERROR = ex.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// 添加物料分类.
        /// </summary>
        /// <param name="xmlDom">
        /// 参数XML.
        /// <ID>物料分类ID</ID>
        /// <NAME>物料分类名称</NAME>
        /// <PID>父分类ID</PID>
        /// <REMARK>备注</REMARK>
        /// </param>
        /// <returns></returns>
        public OperateResult Add(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection dbConn = db.CreateConnection())
            {
                dbConn.Open();
                DbTransaction dbtrans = dbConn.BeginTransaction();
                try
                {
                    // All four nodes are required. A missing one throws inside the try block and
                    // is reported through ERROR after the rollback.
                    string id = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
                    string name = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string pid = xmlDom.SelectSingleNode("//PID").InnerText.Trim();
                    string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();

                    //判断是否已存在指定编号或名称的物料分类
                    if (Exists(id, db, dbtrans))
                    {
                        throw new Exception("该分类编号已存在。");
                    }
                    // Names only need to be unique among children of the same PARENTID. The same
                    // name under a different parent is accepted.
                    string strSql = "SELECT MSID FROM WM_MATSORT WHERE PARENTID=" + SqlHelper.Parameter("PARENTID", SolvarixDB.Business) + " AND MSNAME =" + SqlHelper.Parameter("MSNAME", SolvarixDB.Business);
                    DbCommand dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "PARENTID", DbType.String, pid);
                    db.AddInParameter(dbCommand, "MSNAME", DbType.String, name);
                    string strTemp = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                    if (strTemp != "")
                    {
                        throw new Exception("该分类名称已存在。");
                    }

                    //判断指定父分类是否存在
                    if (pid != "-1" && !Exists(pid, db, dbtrans))
                    {
                        throw new Exception("上级分类已不存在。");
                    }

                    //判断指定父物料分类下是否已经存在物料
                    strSql = "SELECT MSID FROM WM_MATCODE WHERE MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "MSID", DbType.String, pid);
                    strTemp = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                    // The add is refused only when the parent already has materials and
                    // Parameters.MaterialWithEndSort is non-zero. When the setting is 0, a
                    // subcategory may be created under a category that holds materials.
                    if (strTemp != "" && Parameters.MaterialWithEndSort != 0)
                    {
                        throw new Exception("系统参数设置为只能在最末级分类下添加物料，此分类下已有物料，不能再创建子分类。");
                    }

                    //获取物料分类级别
                    int level;
                    // The level is the parent's MSLEVEL plus one, and root categories get 1.
                    // Example: parent MSLEVEL 2 gives a new level of 3.
                    if (pid == "-1")
                    {
                        level = 1;
                    }
                    else
                    {
                        strSql = "SELECT MSLEVEL FROM WM_MATSORT WHERE MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                        dbCommand = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(dbCommand, "MSID", DbType.String, pid);
                        // The parent's existence was confirmed above, so the scalar here is that
                        // parent's stored MSLEVEL.
                        level = Convert.ToInt16(db.ExecuteScalar(dbCommand, dbtrans)) + 1;
                    }

                    //获取显示顺序
                    int showorder = GenerateOrder(db, dbtrans);

                    //执行添加操作
                    strSql = "INSERT INTO  WM_MATSORT(MSID,MSNAME,PARENTID,MSLEVEL,SHOWORDER,REMARK) VALUES("
                        + SqlHelper.Parameter("MSID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MSNAME", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("PARENTID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MSLEVEL", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";

                    dbCommand = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCommand, "MSID", DbType.String, id);
                    db.AddInParameter(dbCommand, "PARENTID", DbType.String, pid);
                    db.AddInParameter(dbCommand, "MSNAME", DbType.String, name);
                    db.AddInParameter(dbCommand, "REMARK", DbType.String, remark);
                    db.AddInParameter(dbCommand, "MSLEVEL", DbType.Int16, level);
                    db.AddInParameter(dbCommand, "SHOWORDER", DbType.String, showorder);
                    db.ExecuteNonQuery(dbCommand, dbtrans);
                    // The insert and all its checks commit together. A failure in any check leaves
                    // nothing inserted.
                    dbtrans.Commit();

                    //记录操作日志
                    Log.Write("WM_MATSORT", "物料分类", Log.LogType.新建, "添加物料分类[" + name + "(" + id + ")]");

                }
                catch (Exception ex)
                {
                    dbtrans.Rollback();
                    result.ERROR = ex.Message;
                }
            }

            return result;
        }


        /// <summary>
        /// 修改物料分类.
        /// </summary>
        /// <param name="xmlDom">
        /// 参数XML.
        /// <ID>物料分类ID</ID>
        /// <NAME>物料分类名称</NAME>
        /// <PID>父分类ID</PID>
        /// <REMARK>备注</REMARK>
        /// </param>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection dbConn = db.CreateConnection())
            {
                dbConn.Open();
                DbTransaction dbtrans = dbConn.BeginTransaction();
                try
                {
                    // PID is used only in the sibling-name check. The UPDATE below changes only
                    // MSNAME and REMARK, so the parent and level stay as stored.
                    string strMsid = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
                    string name = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string pid = xmlDom.SelectSingleNode("//PID").InnerText.Trim();
                    string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
                    //判断修改后物料分类名称是否已存在
                    string strSql = "SELECT MSID FROM WM_MATSORT WHERE PARENTID=" + SqlHelper.Parameter("PARENTID", SolvarixDB.Business) + " AND MSNAME =" + SqlHelper.Parameter("MSNAME", SolvarixDB.Business) + " AND MSID <>" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                    DbCommand dbCommand = db.GetSqlStringCommand(strSql);

                    db.AddInParameter(dbCommand, "MSID", DbType.String, strMsid);
                    db.AddInParameter(dbCommand, "PARENTID", DbType.String, pid);
                    db.AddInParameter(dbCommand, "MSNAME", DbType.String, name);
                    string strTemp = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                    if (strTemp == "")
                    {
                        //执行更新
                        strSql = "UPDATE WM_MATSORT SET MSNAME =" + SqlHelper.Parameter("MSNAME", SolvarixDB.Business) + ", REMARK =" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + " WHERE MSID =" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                        dbCommand = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(dbCommand, "MSID", DbType.String, strMsid);
                        db.AddInParameter(dbCommand, "REMARK", DbType.String, remark);
                        db.AddInParameter(dbCommand, "MSNAME", DbType.String, name);
                        // The row count must be exactly 1. Zero means the category was deleted
                        // meanwhile, which throws and rolls back.
                        int len = db.ExecuteNonQuery(dbCommand, dbtrans);
                        if (len == 1)
                        {
                            dbtrans.Commit();

                            //记录操作日志
                            Log.Write("WM_MATSORT", "物料分类", Log.LogType.修改, "更新物料分类[" + name + "(" + strMsid + ")]");

                        }
                        else
                        {
                            throw new Exception("您更改的记录已不存在。");
                        }
                    }
                    else
                    {
                        throw new Exception("该分类名称已存在。");
                    }
                }
                catch (Exception ex)
                {
                    // Covers both the duplicate-name and the missing-record cases, leaving the row
                    // unchanged.
                    dbtrans.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// 获取显示顺序。
        /// </summary>
        /// <param name="db">Database对象。</param>
        /// <param name="dbtrans">DbTransaction对象。</param>
        /// <returns>返回生成的显示顺序编号。</returns>
        public static int GenerateOrder(Database db, DbTransaction dbtrans)
        {
            int showOrder;
            try
            {
                // MAX over an empty table yields NULL, which Convert.ToString turns into an empty
                // string, so the first category gets 1. Example: a maximum of 7 gives 8.
                string strSql = "SELECT MAX(SHOWORDER) FROM WM_MATSORT";
                DbCommand dbCommand = db.GetSqlStringCommand(strSql);
                string strOrder = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                if (strOrder == "")
                {
                    showOrder = 1;
                }
                else
                {
                    showOrder = 1 + Convert.ToInt32(strOrder);
                }
            }
            catch (Exception)
            {
                // The original exception is replaced by this fixed message, and that message is
                // what the calling method's catch block writes to ERROR.
                throw (new Exception("生成显示顺序编号时发生异常"));
            }
            return showOrder;

        }

        /// <summary>
        /// 判断指定的物料分类是否存在子分类。
        /// </summary>
        /// <param name="db">Database对象。</param>
        /// <param name="dbtrans">DbTransaction对象。</param>
        /// <param name="id">物料分类ID。</param>
        /// <returns></returns>
        public bool HasChildren(string id, Database db, DbTransaction dbtrans)
        {
            try
            {
                string strSql = "SELECT PARENTID FROM WM_MATSORT WHERE PARENTID=" + SqlHelper.Parameter("PARENTID", SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCommand, "PARENTID", DbType.String, id);
                // ExecuteScalar gives the first column of the first matching row. No match yields
                // null, which becomes an empty string and means no children.
                string strTemp = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                if (strTemp == "")
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Wrapping the failure in this message means a failed lookup aborts the caller's
                // transaction rather than being treated as having no children.
                throw (new Exception("判断物料分类是否存在子分类时发生异常。"));
            }
        }

        /// <summary>
        /// 判断物料分类是否存在。
        /// </summary>
        /// <param name="db">Database对象。</param>
        /// <param name="dbtrans">DbTransaction对象。</param>
        /// <param name="id">物料分类ID。</param>
        /// <returns></returns>
        public bool Exists(string id, Database db, DbTransaction dbtrans)
        {
            try
            {
                // "-1" returns true without any query, so the root marker always passes the parent
                // check in Add.
                if (id == "-1")
                {
                    return true;
                }
                string strSql = "SELECT PARENTID FROM WM_MATSORT WHERE dbo.kyupper(MSID)=" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(strSql);
                // The id is upper-cased here and compared to dbo.kyupper(MSID) in the SQL above.
                db.AddInParameter(dbCommand, "MSID", DbType.String, id.ToUpper());
                string strTemp = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                if (strTemp == "")
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any database error surfaces to the caller under this fixed message.
                throw (new Exception("判断物料分类是否存在时发生异常。"));
            }

        }
    }
}
