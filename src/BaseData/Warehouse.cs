/*
 * Maintains the WM_WAREHOUSE table and checks its rows for other business code. The table holds
 * top-level warehouses (FLAG 0, PARENTGUID '-1') and nested storage positions (FLAG 1) linked
 * through PARENTGUID. The request-facing methods read their input from an XmlDocument by XPath and
 * report back through an OperateResult, whose ERROR field carries any exception message instead of
 * throwing. Each writing method opens one connection and transaction, runs its validation queries,
 * then writes, commits and logs; any exception rolls back the whole step. STATE 0 is usable, 1 is
 * disabled and 2 is frozen for stocktaking, and the static check, freeze and unfreeze methods run
 * inside a transaction the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.Bll.Frame;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    /// Mixes static methods with instance methods. The only per-instance state is idList, which
    /// UpdatePosition fills through the recursive helpers.
    /// </summary>
    public class Warehouse
    { 
        #region 获得所有仓库

        /// <summary>
        /// 获得所有仓库
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public static OperateResult GetAll(XmlDocument xmlDom)
        {
            // Returns every row, warehouses and positions alike, ordered by SHOWORDER so the
            // client receives them in display order. The xmlDom argument is not read.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string sqlCmd = "SELECT * FROM WM_WAREHOUSE ORDER BY SHOWORDER ASC";
                DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd));
                // Along with the rows, CUSTOMERINFO carries Sys.CurrentState and CUSTOMERINFO1
                // carries the WarehousePositionUsed parameter, both as strings, so one call tells
                // the caller whether positions may be created. AddPosition refuses when that
                // parameter is 0.
                result.CUSTOMERINFO = Sys.CurrentState.ToString();
                result.CUSTOMERINFO1 = SysConfig.Parameters.WarehousePositionUsed.ToString(); //获取库位使用参数
            }
            catch (Exception ex)
            {
                // Failures surface only through ERROR. The XML property is then never assigned by
                // this method.
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Private overload used by UpdatePosition. It loads only GUID and PARENTGUID for all rows
        /// inside the caller's transaction, so it sees updates that are not yet committed. The
        /// XPath in GetParentID and GetChildID expects each row as an R element.
        /// </summary>
        private static XmlDocument GetAll(Database db, DbTransaction dbTrans)
        {
            string sqlCmd = "SELECT GUID,PARENTGUID FROM WM_WAREHOUSE";
            DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
            XmlDocument doc = new XmlDocument();
            // Parsed into a DOM rather than returned as a string because the recursive helpers
            // query it repeatedly with SelectNodes and SelectSingleNode.
            doc.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTrans)));
            return doc;
        }
        #endregion
        #region 获得仓库
        /// <summary>
        /// 获得仓库
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public static OperateResult Get(XmlDocument xmlDom)
        {
            // Unlike GetAll, this filters on FLAG=0, so only warehouses are returned and never
            // positions, still in SHOWORDER order. The xmlDom argument is not read.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string sqlCmd = "SELECT * FROM WM_WAREHOUSE WHERE FLAG=0 ORDER BY SHOWORDER ASC";
                DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd));
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion
        #region 获得子级别的仓库
        /// <summary>
        /// 获得子级别的仓库
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult GetNeed(XmlDocument xmlDom)
        {
            // Returns the direct children of one node, one level deep only. Grandchildren need
            // another call that passes a child's GUID as PARENTGUID.
            OperateResult result = new OperateResult();
            string parentId = string.Empty;
            //取得上级节点id
            XmlNode node = xmlDom.SelectSingleNode("//PARENTGUID");
            // When the request has no PARENTGUID element, parentId stays empty. The query then
            // matches only rows whose PARENTGUID is the empty string, so top-level rows, stored
            // with '-1', are not returned.
            if (node != null)
            {
                parentId = node.InnerText;
            }
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                // The placeholder name built here and the name given to AddInParameter below must
                // both be PARENTGUID for the value to bind.
                string sqlCmd = "SELECT * FROM WM_WAREHOUSE WHERE PARENTGUID=" + SqlHelper.Parameter("PARENTGUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
                DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                db.AddInParameter(cmd, "PARENTGUID", DbType.String, parentId);
                DataSet ds = db.ExecuteDataSet(cmd);
                result.XML = DataSetCast.DataSetToXml(ds);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion
        #region 删除仓库
        /// <summary>
        /// 删除仓库
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDom)
        {
            // Deletes one warehouse or position by GUID after a chain of refusals. Each refusal is
            // thrown as an exception so the catch rolls back and copies the message into ERROR.
            // The DELETE runs only when every check passes.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                // The GUID is read before the try block. A request without a GUID element
                // therefore throws here and leaves the method as an exception rather than being
                // reported in ERROR.
                string id = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    //是否存在子节点
                    string sqlCmd = "SELECT COUNT(*) FROM WM_WAREHOUSE WHERE PARENTGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, id);
                    // Counts rows that name this GUID as their parent. Any result other than "0"
                    // means the node still has children, so a tree has to be removed leaf first.
                    if (Convert.ToString(db.ExecuteScalar(cmd, trans)) != "0")
                    {
                        throw new Exception("该节点下包含子节点，请先删除。");
                    }
                    //仓库是否存在物，如果存在不能删除
                    sqlCmd = "SELECT A.* FROM WM_MATCODE A LEFT OUTER JOIN WM_WAREHOUSE B ON (B.GUID=A.WHGUID ) WHERE B.GUID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHID", DbType.String, id);
                    // ExecuteScalar returns the first column of the first row, or null when no row
                    // matches. Any material row assigned to this node therefore blocks the delete.
                    if (db.ExecuteScalar(cmd, trans) != null)
                    {
                        throw new Exception("该仓库下存在物料，不能删除。");
                    }

                    //判断是否正在盘点
                    sqlCmd = "SELECT STATE FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, id);
                    // STATE 2 is the value Freeze writes, so a node that is frozen for stocktaking
                    // cannot be deleted.
                    if (Convert.ToString(db.ExecuteScalar(cmd, trans)) == "2")
                    {
                        throw new Exception("该仓库/库位正在盘点，不能删除。");
                    }

                    //判断是否有被引用
                    #region  判断是否被引用
                    sqlCmd = "";
                    sqlCmd = "SELECT WHID FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, id);
                    // The detail tables store the node's WHID code, not its GUID. The code is
                    // looked up first and then matched against both position columns and warehouse
                    // columns below.
                    string whPosID = Convert.ToString(db.ExecuteScalar(cmd));

                    // Builds a UNION ALL of constant 1s from in/out bill details, from transfer
                    // details on either the in side or the out side, and from check details. Every
                    // placeholder has the name WHPOSID, so the single parameter added below
                    // supplies all of them.
                    sqlCmd = "(SELECT 1 FROM WM_IOBILLDETAIL WHERE WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") "
                            + "UNION ALL (SELECT 1 FROM WM_TRANSFERDETAIL WHERE WHPOSID_IN=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + " OR WHPOSID_OUT=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") "
                            + "UNION ALL (SELECT 1 FROM WM_CHECKDETAIL WHERE WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ")";
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHPOSID", DbType.String, whPosID);
                    // Convert.ToString turns a null scalar into "". A non-empty result therefore
                    // means at least one detail row references this code.
                    if (Convert.ToString(db.ExecuteScalar(cmd)) != "")
                    {
                        throw new Exception("该仓库/库位被使用，不能删除。");
                    }

                    // Checks the same three tables on their warehouse columns. A code that appears
                    // in any document, as a warehouse or as a position, blocks the delete.
                    sqlCmd = "(SELECT 1 FROM WM_IOBILLDETAIL WHERE WHID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") "
                            + "UNION ALL (SELECT 1 FROM WM_TRANSFERDETAIL WHERE WHID_IN=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + " OR WHID_OUT=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") "
                            + "UNION ALL (SELECT 1 FROM WM_CHECKDETAIL WHERE WHID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ")";
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHPOSID", DbType.String, whPosID);
                    if (Convert.ToString(db.ExecuteScalar(cmd)) != "")
                    {
                        throw new Exception("该仓库/库位被使用，不能删除。");
                    }
                    #endregion

                    //删除
                    string thesql = "DELETE  FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(thesql);
                    db.AddInParameter(cmd, "GUID", DbType.String, id);
                    db.ExecuteNonQuery(cmd, trans);
                    // The commit comes after the DELETE and before logging, so a rejected or
                    // failed delete writes no log entry.
                    trans.Commit();
                    Log.Write("WM_WAREHOUSE", "仓库", Log.LogType.DELETE, "删除供应商分类[" + id + "]");
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }
        #endregion
        #region 上移/下移
        /// <summary>
        /// 上移/下移
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Move(XmlDocument xmlDom)
        {
            // Exchanges the SHOWORDER values of the node being moved (CURGUID) and a reference
            // node (REFGUID) inside one transaction. The caller chooses the reference node; this
            // method only swaps the two values.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    //当前操作节点编号
                    string currentID = xmlDom.SelectSingleNode("//CURGUID").InnerText.Trim();
                    //取回参考节点编号
                    string referenceID = xmlDom.SelectSingleNode("//REFGUID").InnerText.Trim();
                    ///取回当前节点和目的节点的排序编号
                    string sqlCmd = "SELECT SHOWORDER FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    // One command serves both reads. Only the GUID parameter value changes between
                    // the two executions.
                    DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String);
                    db.SetParameterValue(cmd, "GUID", currentID);
                    // Both orders are read before any update, because a read after the first
                    // UPDATE would already see the swapped value. Example: current 5 and reference
                    // 4 end as current 4 and reference 5. A GUID with no row yields "" here.
                    string currentIndex = Convert.ToString(db.ExecuteScalar(cmd, trans));
                    db.SetParameterValue(cmd, "GUID", referenceID);
                    string referenceIndex = Convert.ToString(db.ExecuteScalar(cmd, trans));
                    //更新当前的排序值
                    string updateOrder1 = "UPDATE WM_WAREHOUSE SET SHOWORDER=" + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd1 = db.GetSqlStringCommand(updateOrder1);
                    db.AddInParameter(cmd1, "SHOWORDER", DbType.String, referenceIndex);
                    db.AddInParameter(cmd1, "GUID", DbType.String, currentID);
                    db.ExecuteNonQuery(cmd1, trans);
                    // A row count of zero means the current GUID no longer exists. Throwing here
                    // rolls back, so neither order changes.
                    if(db.ExecuteNonQuery(cmd1, trans)==0)
                    {
                        throw new Exception("移动的仓库已不存在");
                    }
                    //更新目的节点排序值
                    string updateOrder2 = "UPDATE  WM_WAREHOUSE SET SHOWORDER=" + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd2 = db.GetSqlStringCommand(updateOrder2);
                    db.AddInParameter(cmd2, "SHOWORDER", DbType.String, currentIndex);
                    db.AddInParameter(cmd2, "GUID", DbType.String, referenceID);
                    db.ExecuteNonQuery(cmd2, trans);
                    // Applies the same test to the reference node. Its failure also undoes the
                    // first update, so the swap happens completely or not at all.
                    if(db.ExecuteNonQuery(cmd2, trans)==0)
                    {
                        throw new Exception("相邻仓库已不存在");
                    }
                    trans.Commit();
                    Log.Write("WM_WAREHOUSE", "仓库", Log.LogType.UPDATE, "移动仓库[" + currentID + "]");
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }
        #endregion

        #region 添加仓库
        /// <summary>
        /// 添加仓库
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Add(XmlDocument xmlDom)
        {
            // Creates a top-level warehouse. The parent is always '-1', FLAG is 0, and SHOWORDER
            // is one past the current maximum across the whole table.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    #region 是否存在同编号及同名称
                    // Each SelectSingleNode result is used without a null test, so ID, NAME,
                    // CUSTODIAN, CUSTODIANNAME, REMARK and STOPFLAG must all be present. A missing
                    // element throws inside the try and is reported through ERROR after the
                    // rollback.
                    string whID = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
                    string whName = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string custodian = xmlDom.SelectSingleNode("//CUSTODIAN").InnerText.Trim();
                    string CustodianName = xmlDom.SelectSingleNode("//CUSTODIANNAME").InnerText.Trim();
                    string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
                    string stopFlag = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();
                    // The code must be unique across all rows, warehouses and positions alike. The
                    // stored WHID passes through dbo.kyupper and the input through ToUpper before
                    // the comparison, and any non-empty result counts as a clash.
                    string sqlCmd = "SELECT PARENTGUID FROM WM_WAREHOUSE WHERE dbo.kyupper(WHID)=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHID", DbType.String, whID.ToUpper());
                    string temp = Convert.ToString(db.ExecuteScalar(cmd, trans));
                    if (temp != "")
                    {
                        throw new Exception("该编号已存在。");
                    }
                    // Names need to be unique only among top-level warehouses. AddPosition checks
                    // position names only against siblings under the same parent.
                    sqlCmd = "SELECT GUID FROM WM_WAREHOUSE WHERE PARENTGUID='-1' AND WHNAME =" + SqlHelper.Parameter("WHNAME", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    if (Convert.ToString(db.ExecuteScalar(cmd, trans)) != "")
                    {
                        throw new Exception("该名称已存在。");
                    }
                    #endregion
                    #region 插入数据
                    // The "N" format gives 32 hex digits without hyphens, which are upper-cased
                    // here.
                    string guid = Guid.NewGuid().ToString("N").ToUpper(); //guid
                    string parentGuid = "-1"; //上级guid
                    // GenerateOrder runs on the same transaction, so it sees rows this transaction
                    // has already written.
                    int showOrder = GenerateOrder(db, trans); //显示顺序
                    string flag = "0";   //FLAG:0仓库,1库位
                    string userName = Login.UserInfo["PERSONNAME"];  //当前登录用户姓名
                    string dateString = DateTime.Now.ToString();   //当前时间

                    sqlCmd = "INSERT INTO  WM_WAREHOUSE(GUID,WHID,WHNAME,PARENTGUID,FLAG,SHOWORDER,CUSTODIAN,CUSTODIANAME,REMARK,STATE,UPDATER,UPDATESTAMP) VALUES(" +
                                SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("WHID", SolvarixDB.Business) + "," + SqlHelper.Parameter("WHNAME", SolvarixDB.Business)
                                + "," + SqlHelper.Parameter("PARENTGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("FLAG", SolvarixDB.Business) + "," + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business)
                                + "," + SqlHelper.Parameter("CUSTODIAN", SolvarixDB.Business) + "," + SqlHelper.Parameter("CUSTODIANAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                + "," + SqlHelper.Parameter("STATE", SolvarixDB.Business) + "," + SqlHelper.Parameter("UPDATER", SolvarixDB.Business) + "," + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ")";
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    //  添加输入参数
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.AddInParameter(cmd, "WHID", DbType.String, whID);
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    db.AddInParameter(cmd, "PARENTGUID", DbType.String, parentGuid);
                    // FLAG, SHOWORDER and STATE are declared as Int16, although flag and stopFlag
                    // are held as strings. STATE takes the STOPFLAG text from the request as it
                    // stands.
                    db.AddInParameter(cmd, "FLAG", DbType.Int16, flag);
                    db.AddInParameter(cmd, "SHOWORDER", DbType.Int16, showOrder);
                    db.AddInParameter(cmd, "CUSTODIAN", DbType.String, custodian);
                    db.AddInParameter(cmd, "CUSTODIANAME", DbType.String, CustodianName);
                    db.AddInParameter(cmd, "REMARK", DbType.String, remark);
                    db.AddInParameter(cmd, "STATE", DbType.Int16, stopFlag);
                    db.AddInParameter(cmd, "UPDATER", DbType.String, userName);
                    // UPDATESTAMP is declared as DateTime but is supplied as the local time
                    // formatted by DateTime.Now.ToString().
                    db.AddInParameter(cmd, "UPDATESTAMP", DbType.DateTime, dateString);
                    db.ExecuteNonQuery(cmd, trans);
                    // The caller gets the new GUID in GUID and the assigned SHOWORDER in
                    // CUSTOMERINFO, so it can place the new node without reloading the list.
                    result.GUID = guid;
                    result.CUSTOMERINFO = Convert.ToString(showOrder);
                    #endregion
                    trans.Commit();
                    Log.Write("WM_WAREHOUSE", "仓库", Log.LogType.INSERT, "添加仓库[" + whName + "(" + whID + ")]");
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    result.ERROR = ex.Message;
                }
            }

            return result;
        }
        #endregion

        #region 修改仓库
        /// <summary>
        /// 修改仓库
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDom)
        {
            // Edits a top-level warehouse's code, name, custodians and remark, and optionally its
            // state. It refuses when the record is gone or frozen.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    #region 获取参数，验证
                    string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
                    string whID = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
                    string whName = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string custodian = xmlDom.SelectSingleNode("//CUSTODIAN").InnerText.Trim();
                    string custodianame = xmlDom.SelectSingleNode("//CUSTODIANNAME").InnerText.Trim();
                    string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
                    string state = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();
                    //判断编码是否存在
                    string sqlCmd = "SELECT STATE FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    // Reading STATE doubles as an existence check: "" means no row has this GUID.
                    string curState = Convert.ToString(db.ExecuteScalar(cmd, trans));
                    if (curState == "")
                    {
                        throw new Exception("您更改的记录已不存在。");
                    }

                    // A frozen warehouse (STATE 2) cannot be edited until UnFreeze runs.
                    if (curState == "2")
                    {
                        throw new Exception("该仓库正在盘点，禁止修改");
                    }

                    // Checks name uniqueness among top-level warehouses while excluding this row,
                    // so saving under the unchanged name passes. COUNT(*) must come back as "0".
                    sqlCmd = "SELECT COUNT(*) FROM WM_WAREHOUSE WHERE PARENTGUID='-1' AND WHNAME =" + SqlHelper.Parameter("WHNAME", SolvarixDB.Business) + " AND GUID <>" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    string temp = Convert.ToString(db.ExecuteScalar(cmd, trans));
                    if (temp != "0")
                    {
                        throw new Exception("该名称已存在。");
                    }
                    #endregion
                    #region 更新信息
                    string userName = Login.UserInfo["PERSONNAME"];  //当前登录用户姓名
                    string dateString = DateTime.Now.ToString();   //当前时间
                    // The column is CUSTODIANAME while the placeholder and its parameter are both
                    // named CUSTODIANNAME. Binding needs only the placeholder and the
                    // AddInParameter name to agree. STATE is deliberately absent from this
                    // statement.
                    sqlCmd = "UPDATE WM_WAREHOUSE SET WHID ="+SqlHelper.Parameter("WHID", SolvarixDB.Business)+", "
                       +"WHNAME =" + SqlHelper.Parameter("WHNAME", SolvarixDB.Business) + ", "
                       + "CUSTODIAN =" + SqlHelper.Parameter("CUSTODIAN", SolvarixDB.Business) + ", "
                       + "CUSTODIANAME =" + SqlHelper.Parameter("CUSTODIANNAME", SolvarixDB.Business) + ", "
                                +"REMARK ="+SqlHelper.Parameter("REMARK", SolvarixDB.Business)+", "
                                +"UPDATER ="+SqlHelper.Parameter("UPDATER", SolvarixDB.Business)+", "
                                +"UPDATESTAMP ="+SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)+" WHERE GUID ="+SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHID", DbType.String, whID);
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    db.AddInParameter(cmd, "CUSTODIAN", DbType.String, custodian);
                    db.AddInParameter(cmd, "CUSTODIANNAME", DbType.String, custodianame);
                    db.AddInParameter(cmd, "REMARK", DbType.String, remark);
                    db.AddInParameter(cmd, "UPDATER", DbType.String, userName);
                    db.AddInParameter(cmd, "UPDATESTAMP", DbType.DateTime, dateString);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, trans);
                    // STATE changes only when the submitted STOPFLAG differs from the stored
                    // value. It then changes for every row whose WHID starts with the submitted
                    // code. Example: code "A1" updates "A1" and "A1-01", and also "A10".
                    // CUSTOMERINFO is set to "1" only on this path.
                    if (state != curState)
                    {
                        sqlCmd = "UPDATE WM_WAREHOUSE SET STATE =" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " WHERE WHID LIKE " + SqlHelper.Parameter("WHIDPREFIX", SolvarixDB.Business);
                        DbCommand cmd1 = db.GetSqlStringCommand(sqlCmd);
                        db.AddInParameter(cmd1, "p1", DbType.Int16, state);
                        db.AddInParameter(cmd1, "WHIDPREFIX", DbType.String, whID + "%");
                        db.ExecuteNonQuery(cmd1, trans);
                        result.CUSTOMERINFO = "1";
                    }
                    #endregion
                    trans.Commit();
                    Log.Write("WM_WAREHOUSE", "仓库", Log.LogType.UPDATE, "更新仓库信息[" + whName + "(" + whID + ")]");
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }
        #endregion

        #region 保存库位信息
        /// <summary>
        /// 添加库位
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult AddPosition(XmlDocument xmlDom)
        {
            // Creates a position (FLAG 1) under an existing parent, with both custodian columns
            // stored as DBNull. Every validation runs before the insert.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    #region 验证
                    // The WarehousePositionUsed system parameter controls the whole method. A
                    // value of 0 refuses before any input is read.
                    if (SysConfig.Parameters.WarehousePositionUsed == 0)
                    {
                        throw new Exception("系统当前设置为不能创建库位，请修改对应的系统参数。");
                    }
                    #region 是否存在同编号及同名称
                    string whID = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
                    string whName = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string parentGuid = xmlDom.SelectSingleNode("//PARENT").InnerText.Trim();
                    string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
                    string stopFlag = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();

                    // Applies the same table-wide code uniqueness test as Add, comparing against
                    // the upper-cased code.
                    string sqlCmd = "SELECT PARENTGUID FROM WM_WAREHOUSE WHERE dbo.kyupper(WHID)=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHID", DbType.String, whID.ToUpper());
                    string temp = Convert.ToString(db.ExecuteScalar(cmd, trans));
                    if (temp != "")
                    {
                        throw new Exception("该编号已存在。");
                    }
                    // The name must be unique only among siblings that share this parent, so
                    // different parents can each have a position with the same name.
                    sqlCmd = "SELECT GUID FROM WM_WAREHOUSE WHERE PARENTGUID=" + SqlHelper.Parameter("PARENTGUID", SolvarixDB.Business) + " AND WHNAME =" + SqlHelper.Parameter("WHNAME", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    db.AddInParameter(cmd, "PARENTGUID", DbType.String, parentGuid);
                    if (Convert.ToString(db.ExecuteScalar(cmd, trans)) != "")
                    {
                        throw new Exception("该名称已存在。");
                    }
                    // The parent GUID must name an existing row. An empty result means the parent
                    // was removed after the client loaded it.
                    sqlCmd = "SELECT GUID FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, parentGuid);

                    if (Convert.ToString(db.ExecuteScalar(cmd, trans)) == "")
                    {
                        throw new Exception("上级仓库/库位已不存在。");
                    }
                    #endregion
                    #region 判断上级仓库/库位状态
                    // A parent that is frozen (2) or disabled (1) cannot receive children. Only
                    // STATE 0 passes.
                    sqlCmd = "SELECT STATE FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, parentGuid);
                    string state = Convert.ToString(db.ExecuteScalar(cmd, trans));

                    if (state == "2")
                    {
                        throw new Exception("上级仓位正在盘点，禁止创建子库位。");
                    }
                    if (state == "1")
                    {
                        throw new Exception("上级仓位已被禁用，禁止创建子库位。");
                    }
                    #endregion

                   #region 判断上级仓库/库位是否被引用
                    sqlCmd = "";
                    // Looks up the parent's WHID because the detail tables refer to positions by
                    // code. This lookup and the reference query below are executed without the
                    // transaction argument.
                    sqlCmd = "SELECT WHID FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, parentGuid);
                    string whPosID = Convert.ToString(db.ExecuteScalar(cmd));

                    // A parent whose code already appears as a position in in/out bills, transfers
                    // or checks cannot get children. This matches the leaf-only rule that
                    // CheckPosition applies to document rows. Only the position columns are tested
                    // here.
                    sqlCmd = "(SELECT 1 FROM WM_IOBILLDETAIL WHERE WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") "
                            + "UNION ALL (SELECT 1 FROM WM_TRANSFERDETAIL WHERE WHPOSID_IN=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + " OR WHPOSID_OUT=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") "
                            + "UNION ALL (SELECT 1 FROM WM_CHECKDETAIL WHERE WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ")";
                    cmd = db.GetSqlStringCommand(sqlCmd);

                    db.AddInParameter(cmd, "WHPOSID", DbType.String, whPosID);
                    if (Convert.ToString(db.ExecuteScalar(cmd)) != "")
                    {
                        throw new Exception("上级仓位已被使用，禁止创建子库位。");
                    }
                    #endregion

                    #endregion
                    #region 插入数据
                    string guid = Guid.NewGuid().ToString("N").ToUpper(); //guid
                    // SHOWORDER is the table-wide maximum plus 1, not a sequence per parent.
                    int showOrder = GenerateOrder(db, trans); //显示顺序
                    string flag = "1";   //FLAG:0仓库,1库位
                    string userName = Login.UserInfo["PERSONNAME"];  //当前登录用户姓名
                    string dateString = DateTime.Now.ToString();   //当前时间

                    sqlCmd = "INSERT INTO  WM_WAREHOUSE(GUID,WHID,WHNAME,PARENTGUID,FLAG,SHOWORDER,CUSTODIAN,CUSTODIANAME,REMARK,STATE,UPDATER,UPDATESTAMP) VALUES(" +
                                SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("WHID", SolvarixDB.Business) + "," + SqlHelper.Parameter("WHNAME", SolvarixDB.Business)
                                + "," + SqlHelper.Parameter("PARENTGUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("FLAG", SolvarixDB.Business) + "," + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business)
                                + "," + SqlHelper.Parameter("CUSTODIAN", SolvarixDB.Business) + "," + SqlHelper.Parameter("CUSTODIANAME", SolvarixDB.Business) + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                + "," + SqlHelper.Parameter("STATE", SolvarixDB.Business) + "," + SqlHelper.Parameter("UPDATER", SolvarixDB.Business) + "," + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ")";
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    //  添加输入参数
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.AddInParameter(cmd, "WHID", DbType.String, whID);
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    db.AddInParameter(cmd, "PARENTGUID", DbType.String, parentGuid);
                    db.AddInParameter(cmd, "FLAG", DbType.Int16, flag);
                    db.AddInParameter(cmd, "SHOWORDER", DbType.Int16, showOrder);
                    // Both custodian columns are written as DBNull for positions. This makes the
                    // custodian list read by CheckStateAndRight empty for any position row.
                    db.AddInParameter(cmd, "CUSTODIAN", DbType.String, DBNull.Value);
                    db.AddInParameter(cmd, "CUSTODIANAME", DbType.String, DBNull.Value);
                    db.AddInParameter(cmd, "REMARK", DbType.String, remark);
                    db.AddInParameter(cmd, "STATE", DbType.Int16, stopFlag);
                    db.AddInParameter(cmd, "UPDATER", DbType.String, userName);
                    db.AddInParameter(cmd, "UPDATESTAMP", DbType.DateTime, dateString);
                    db.ExecuteNonQuery(cmd, trans);
                    result.GUID = guid;
                    result.CUSTOMERINFO = Convert.ToString(showOrder);
                    #endregion
                    trans.Commit();
                    Log.Write("WM_WAREHOUSE", "仓库", Log.LogType.INSERT, "添加库位[" + whName + "(" + whID + ")]");

                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }        

        #region 递归获取某个编号的所有父节点编号
        /// <summary>
        /// Shared accumulator for GetParentID and GetChildID. It lives on the instance and keeps
        /// its contents between calls, so a walk must start from a reset list, as UpdatePosition
        /// does.
        /// </summary>
        List<string> idList = new List<string>();
        private void GetParentID(string id,XmlDocument doc)
        {
            // Looks up this node's parent in the document built by GetAll(db, trans) and keeps
            // climbing until the parent is '-1'. Example: P3 under P2 under W turns idList [P3]
            // into [P3, P2, W]. A GUID missing from the document makes SelectSingleNode return
            // null, and the InnerText access then throws.
            string parentID = doc.SelectSingleNode("//R[GUID='" + id + "']/PARENTGUID").InnerText.Trim();
            if (parentID!="-1")
            {
                idList.Add(parentID);
                GetParentID(parentID, doc);
            }
        }
        #endregion

        #region 递归获取某个编号的所有子节点编号
        /// <summary>
        /// 递归获取某个编号的所有子节点编号
        /// </summary>
        /// <param name="id">编号</param>
        /// <param name="doc">全部仓库/库位的xml</param>
        private void GetChildID(string id, XmlDocument doc)
        {
            // Walks depth-first: each child is added, then its own subtree, before the next
            // sibling. Example: W with P1 (child P11) and P2 adds P1, P11, P2. A leaf adds
            // nothing.
            foreach (XmlNode node in doc.SelectNodes("//R[PARENTGUID='" + id + "']"))
            {
                string temId = node.SelectSingleNode("GUID").InnerText.Trim();
                idList.Add(temId);
                GetChildID(temId, doc);
            }  
        }
        #endregion

        /// <summary>
        /// 修改库位
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult UpdatePosition(XmlDocument xmlDom)
        {
            // Edits a position's code, name and remark, then spreads a state change up or down the
            // tree. The parent itself is never changed here.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                try
                {
                    #region 获取参数，验证
                    // GUID, ID, NAME, PARENT, REMARK and STOPFLAG must all be present. PARENT is
                    // used only for the sibling name check below.
                    string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
                    string whID = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
                    string whName = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string parentGuid = xmlDom.SelectSingleNode("//PARENT").InnerText.Trim();
                    string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
                    string state = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();
                    //判断编码是否存在
                    string sqlCmd = "SELECT STATE FROM WM_WAREHOUSE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sqlCmd);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    string curState = Convert.ToString(db.ExecuteScalar(cmd, trans));
                    if (curState == "")
                    {
                        throw new Exception("您更改的记录已不存在。");
                    }

                    if (curState == "2")
                    {
                        throw new Exception("该库位正在盘点，禁止修改。");
                    }

                    // Sibling name uniqueness excludes this row, so keeping the current name
                    // passes. Any GUID returned means another sibling already uses the name.
                    sqlCmd = "SELECT GUID FROM WM_WAREHOUSE WHERE PARENTGUID=" + SqlHelper.Parameter("PARENTGUID", SolvarixDB.Business) + " AND WHNAME =" + SqlHelper.Parameter("WHNAME", SolvarixDB.Business)
                        +" AND GUID <>" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                    cmd = db.GetSqlStringCommand(sqlCmd); 
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    db.AddInParameter(cmd, "PARENTGUID", DbType.String, parentGuid);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    
                    if (Convert.ToString(db.ExecuteScalar(cmd, trans)) != "")
                    {
                        throw new Exception("该名称已存在。");
                    }
                    #endregion
                    #region 更新信息
                    string userName = Login.UserInfo["PERSONNAME"];  //当前登录用户姓名
                    string dateString = DateTime.Now.ToString();   //当前时间
                    sqlCmd = "UPDATE WM_WAREHOUSE SET WHID ="+SqlHelper.Parameter("WHID", SolvarixDB.Business)+", "
                                +"WHNAME ="+SqlHelper.Parameter("WHNAME", SolvarixDB.Business)+", "
                                +"REMARK ="+SqlHelper.Parameter("REMARK", SolvarixDB.Business)+", "
                                +"UPDATER ="+SqlHelper.Parameter("UPDATER", SolvarixDB.Business)+", "
                                +"UPDATESTAMP ="+SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)+" WHERE GUID ="+SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sqlCmd);
                    //  添加输入参数 
                    db.AddInParameter(cmd, "WHID", DbType.String, whID);
                    db.AddInParameter(cmd, "WHNAME", DbType.String, whName);
                    db.AddInParameter(cmd, "REMARK", DbType.String, remark);
                    db.AddInParameter(cmd, "UPDATER", DbType.String, userName);
                    db.AddInParameter(cmd, "UPDATESTAMP", DbType.DateTime, dateString);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, trans);

                    // idList is reset and seeded with the node itself, so the node is included in
                    // whichever state update follows.
                    idList = new List<string>();
                    idList.Add(guid);
                    // The tree is loaded after the main UPDATE and on the same transaction, so it
                    // reflects the current structure.
                    XmlDocument doc = GetAll(db, trans);
                    if (state != curState)
                    {
                        // Enabling ("0") also enables every ancestor, so an enabled position never
                        // ends up under a disabled parent. Any other submitted state goes to the
                        // node and all its descendants. CUSTOMERINFO reports which branch ran: "1"
                        // for ancestors, "2" for descendants.
                        if (state == "0")
                        {
                            GetParentID(guid, doc);
                            //启用父节点
                            string sqlCmd2 = "UPDATE WM_WAREHOUSE SET STATE =" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " WHERE GUID IN ('" + string.Join("','", idList.ToArray()) + "')";
                            // GUIDs are placed in the IN list as quoted literals joined by "','".
                            // Example: [P3, P2, W] becomes IN ('P3','P2','W'). Only the state
                            // value is bound as a parameter.
                            DbCommand cmd2 = db.GetSqlStringCommand(sqlCmd2);
                            db.AddInParameter(cmd2, "p1", DbType.Int16, state);
                            db.ExecuteNonQuery(cmd2, trans);
                            result.CUSTOMERINFO = "1";
                        }
                        else
                        {
                            // Collects the node's whole subtree, so disabling or freezing a
                            // position also applies to every position beneath it.
                            GetChildID(guid, doc);
                            //禁用子节点
                            string sqlCmd2 = "UPDATE WM_WAREHOUSE SET STATE =" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " WHERE GUID IN ('" + string.Join("','", idList.ToArray()) + "')";
                            DbCommand cmd2 = db.GetSqlStringCommand(sqlCmd2);
                            db.AddInParameter(cmd2, "p1", DbType.Int16, state);
                            db.ExecuteNonQuery(cmd2, trans);
                            result.CUSTOMERINFO = "2";
                        }
                    }
                    #endregion
                    trans.Commit();
                    Log.Write("WM_WAREHOUSE", "仓库", Log.LogType.UPDATE, "更新库位信息[" + whName + "(" + whID + ")]");
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }
        #endregion

        #region 生成显示顺序
        /// <summary>
        /// 生成显示顺序编号
        /// </summary>
        /// <returns></returns>
        private static int GenerateOrder(Database db, DbTransaction dbtrans)
        {
            // Returns the largest SHOWORDER in the table plus 1, inside the caller's transaction.
            // Example: a maximum of 7 gives 8.
            int order;
            try
            {
                string sqlcmd = "SELECT MAX(SHOWORDER) FROM WM_WAREHOUSE";
                DbCommand cmd = db.GetSqlStringCommand(sqlcmd);
                string temp = Convert.ToString(db.ExecuteScalar(cmd, dbtrans));
                // On an empty table MAX returns NULL, Convert.ToString makes that "", and
                // numbering starts at 1.
                if (temp == "")
                {
                    order = 1;
                }
                else
                {
                    order = Convert.ToInt32(temp) + 1;
                }
            }
            catch (Exception)
            {
                // Any failure is replaced by a fixed message. The original exception is not
                // attached, so the caller's ERROR shows only this text.
                throw new Exception("生成显示顺序编号时发生异常");
            }
            return order;
        }
        #endregion

        #region 验证仓库/库位状态及保管员

        /// <summary>
        /// 验证仓库/库位状态及保管员
        /// </summary>
        /// <param name="whid">仓库/库位编码</param>
        /// <param name="checkRight">是否检查权限</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void CheckStateAndRight(string whid, bool checkRight, Database db, DbTransaction dbTrans)
        {
            // Used for in/out business. It throws instead of returning a result, leaving rollback
            // to the caller's transaction. The row is found by WHID code, not by GUID, and only
            // the first row returned is examined.
            string sqlcmd = "SELECT STATE,CUSTODIAN FROM WM_WAREHOUSE WHERE WHID=" + SqlHelper.Parameter("ID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlcmd);
            db.AddInParameter(cmd, "ID", DbType.String, whid);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("出入库仓库已不存在。");
            }

            int state = Convert.ToInt32(dt.Rows[0]["STATE"]);
            // Only STATE 0 passes. Disabled (1) and frozen (2) are both refused.
            if (state != 0)
            {
                throw new Exception("仓库状态为禁用或冻结，暂时不能使用。");
            }
            if (checkRight)
            {
                // CUSTODIAN holds comma-separated user GUIDs. When WarehouseWithRights is 1,
                // Login.UserGuid must equal one entry exactly. Example: "U1,U2" splits to
                // ["U1","U2"]. A NULL custodian becomes "" and then [""], which matches no user.
                string[] right = dt.Rows[0]["CUSTODIAN"].ToString().Split(',');
                if (1 == SysConfig.Parameters.WarehouseWithRights)
                {
                    if (!right.Contains(Login.UserGuid))
                    {
                        throw new Exception("您没有权限办理此仓库的出入库业务。");
                    }
                }
            }
        }

        /// <summary>
        /// 用于盘点,验证仓库冻结状态及保管员权限
        /// </summary>
        /// <param name="whid"></param>
        /// <param name="checkRight"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void ValidateStateAndRightForCheck(string whid, bool checkRight, Database db, DbTransaction dbTrans)
        {
            // Used for stocktaking and applies the opposite state rule: the warehouse must already
            // be frozen (STATE 2, as written by Freeze). The permission test is the same as in
            // CheckStateAndRight.
            string sqlcmd = "SELECT STATE,CUSTODIAN FROM WM_WAREHOUSE WHERE WHID=" + SqlHelper.Parameter("ID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlcmd);
            db.AddInParameter(cmd, "ID", DbType.String, whid);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("出入库仓库已不存在。");
            }

            int state = Convert.ToInt32(dt.Rows[0]["STATE"]);
            // Both usable (0) and disabled (1) warehouses are refused here.
            if (state != 2)
            {
                throw new Exception("盘点仓库必须冻结。");
            }
            if (checkRight)
            {
                string[] right = dt.Rows[0]["CUSTODIAN"].ToString().Split(',');
                if (1 == SysConfig.Parameters.WarehouseWithRights)
                {
                    if (!right.Contains(Login.UserGuid))
                    {
                        throw new Exception("您没有权限办理此仓库的盘点业务。");
                    }
                }
            }
        }

        /// <summary>
        /// 验证仓库/库位状态及保管员
        /// </summary>
        /// <param name="whid_Out">调出仓库编码</param>
        /// <param name="whid_In">调入仓库编码</param>
        /// <param name="checkRight">是否检查权限</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void CheckStateAndRight(string whid_Out, string whid_In, bool checkRight, Database db, DbTransaction dbTrans)
        {
            // Used for transfers. One query fetches both the out warehouse and the in warehouse by
            // code.
            string sqlcmd = "SELECT STATE,CUSTODIAN FROM WM_WAREHOUSE WHERE WHID =" + SqlHelper.Parameter("WHID_OUT", SolvarixDB.Business) + " OR WHID =" + SqlHelper.Parameter("WHID_IN", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sqlcmd);
            db.AddInParameter(cmd, "WHID_OUT", DbType.String, whid_Out);
            db.AddInParameter(cmd, "WHID_IN", DbType.String, whid_In);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            // The same code on both sides returns one row and passes. Different codes must return
            // exactly two rows. Example: out "A" and in "B" with only "A" present gives one row,
            // which throws.
            if (dt.Rows.Count == 0 || (whid_Out!=whid_In && dt.Rows.Count!=2))
            {
                throw new Exception("调出仓库或调入仓库已不存在。");
            }

            //要验证的所有保管员权限
            string custAll=string.Empty;
            foreach(DataRow row in dt.Rows)
            {
                int state = Convert.ToInt32(row["STATE"]);
                if (state != 0)
                {
                    throw new Exception("调出仓库或调入仓库状态为禁用或冻结，暂时不能使用。");
                }
                if (checkRight)
                {
                    // Custodian lists from both rows are appended, each preceded by a comma.
                    // Example: "U1" and "U2,U3" give ",U1,U2,U3", which splits to ["", "U1", "U2",
                    // "U3"].
                    custAll += "," + row["CUSTODIAN"].ToString();// 组装所有保管员
                }
            }
            if (checkRight && 1 == SysConfig.Parameters.WarehouseWithRights)
            {
                // The user passes if they appear in either warehouse's custodian list. Being
                // custodian of both is not required.
                string[] custAllArray = custAll.Split(',');
                if (!custAllArray.Contains(Login.UserGuid))
                {
                    throw new Exception("您没有权限办理此调出仓库和调入仓库的调拨业务。");
                }                
            }
        }

        /// <summary>
        /// 验证库位状态(用于调拨)
        /// </summary>
        /// <param name="whPosID"></param>
        /// <param name="showOrder"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void CheckPosition(string whPosID, int showOrder, Database db, DbTransaction dbTrans)
        {
            // Used for document rows in transfers. The CHILD subquery counts direct children of
            // the position found by code. The showOrder argument only supplies the row number
            // shown in the error messages.
            string sqlcmd = "SELECT A.FLAG,A.STATE,(SELECT COUNT(1) FROM WM_WAREHOUSE B WHERE B.PARENTGUID=A.GUID) AS CHILD  FROM WM_WAREHOUSE A WHERE A.WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sqlcmd);
            db.AddInParameter(cmd, "WHID", DbType.String, whPosID);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("第" + showOrder + "行物料设置的库位已不存在。");
            }

            // Rejects warehouses (FLAG 0) and any position that has children, so only leaf
            // positions can be used.
            if (Convert.ToInt32(dt.Rows[0]["FLAG"]) == 0 || Convert.ToInt32(dt.Rows[0]["CHILD"]) > 0)
            {
                throw new Exception("第" + showOrder + "行物料库位只能选择最小单位的库位。");
            }

            int state = Convert.ToInt32(dt.Rows[0]["STATE"]);
            // The leaf position must also be usable (STATE 0).
            if (state != 0)
            {
                throw new Exception("第" + showOrder + "行物料库位状态为禁用或冻结，暂不能使用。");
            }
        }

        /// <summary>
        /// 验证库位状态(用于盘点)
        /// </summary>
        /// <param name="whPosID"></param>
        /// <param name="showOrder"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void ValidatePositionForCheck(string whPosID, int showOrder, Database db, DbTransaction dbTrans)
        {
            // Applies the same leaf-position test for stocktaking rows, but requires the frozen
            // state instead.
            string sqlcmd = "SELECT A.FLAG,A.STATE,(SELECT COUNT(1) FROM WM_WAREHOUSE B WHERE B.PARENTGUID=A.GUID) AS CHILD  FROM WM_WAREHOUSE A WHERE A.WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sqlcmd);
            db.AddInParameter(cmd, "WHID", DbType.String, whPosID);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("第" + showOrder + "行物料设置的库位已不存在。");
            }

            if (Convert.ToInt32(dt.Rows[0]["FLAG"]) == 0 || Convert.ToInt32(dt.Rows[0]["CHILD"]) > 0)
            {
                throw new Exception("第" + showOrder + "行物料库位只能选择最小单位的库位。");
            }

            int state = Convert.ToInt32(dt.Rows[0]["STATE"]);
            // Accepts only STATE 2, the value Freeze writes. A usable or disabled position is
            // refused.
            if (state != 2)
            {
                throw new Exception("第" + showOrder + "行物料库位必须冻结。");
            }
        }
        #endregion

        #region 解冻盘点仓库
        /// <summary>
        /// 解冻盘点仓库
        /// </summary>
        /// <param name="whid"></param>
        public static void UnFreeze(string whid, Database db, DbTransaction dbTran)
        {
            //验证
            string sql = "SELECT STATE FROM WM_WAREHOUSE WHERE WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
            // Checks the warehouse and the open checks before lifting the freeze. Commit and
            // rollback belong to the caller's transaction.
            DbCommand dbcmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbcmd, "WHID", DbType.String, whid);
            DataSet ds = db.ExecuteDataSet(dbcmd, dbTran);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("此仓库已不存在。");
            }
            DataRow row = ds.Tables[0].Rows[0];
            // A disabled warehouse cannot be unfrozen. Only its first row is examined.
            if ("1" == row["STATE"].ToString())
            {
                throw new Exception("此仓库已禁用。");
            }
            //判断盘点单中是否有正在盘点中的单据
            string sql1 = "SELECT COUNT(1) FROM WM_CHECK WHERE WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND STATE=0";
            // Any WM_CHECK row for this code with STATE=0 blocks unfreezing. COUNT(1) always
            // returns a number, so the conversion succeeds.
            DbCommand dbcmd1 = db.GetSqlStringCommand(sql1);
            db.AddInParameter(dbcmd1, "WHID", DbType.String, whid);

            if (Convert.ToInt32(db.ExecuteScalar(dbcmd1, dbTran)) > 0)
            {
                throw new Exception("此仓库正在盘点不能取消冻结。");
            }
            string sqlCmd = "UPDATE WM_WAREHOUSE SET STATE=0 WHERE STATE<>1 AND WHID LIKE " + SqlHelper.Parameter("WHIDPREFIX", SolvarixDB.Business);
            // Resets every row whose WHID starts with the code to 0, except rows that are
            // disabled, which keep STATE 1. Example: "A1" resets "A1" and "A1-02" (and "A10"),
            // while a disabled "A1-03" stays 1.
            DbCommand updateCmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(updateCmd, "WHIDPREFIX", DbType.String, whid + "%");
            db.ExecuteNonQuery(updateCmd, dbTran);
        }
        #endregion

        #region 冻结盘点仓库
        /// <summary>
        /// 冻结盘点仓库
        /// </summary>
        /// <param name="whid"></param>
        public static void Freeze(string whid, Database db, DbTransaction dbTran)
        {
            //验证
            string sql = "SELECT STATE FROM WM_WAREHOUSE WHERE WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
            // Mirrors UnFreeze but does not look for open checks. The lookup confirms the
            // warehouse exists and is not disabled before freezing.
            DbCommand dbcmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbcmd, "WHID", DbType.String, whid);
            DataSet ds = db.ExecuteDataSet(dbcmd, dbTran);
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("此仓库已不存在。");
            }
            DataRow row = ds.Tables[0].Rows[0];
            if ("1" == row["STATE"].ToString())
            {
                throw new Exception("此仓库已禁用。");
            }
            string sqlCmd = "UPDATE WM_WAREHOUSE SET STATE=2 WHERE STATE<>1 AND WHID LIKE " + SqlHelper.Parameter("WHIDPREFIX", SolvarixDB.Business);
            // Sets STATE 2 on every prefix-matched row except disabled ones. CheckStateAndRight
            // then refuses these rows for normal business, and ValidatePositionForCheck accepts
            // them for stocktaking.
            DbCommand updateCmd = db.GetSqlStringCommand(sqlCmd);
            db.AddInParameter(updateCmd, "WHIDPREFIX", DbType.String, whid + "%");
            db.ExecuteNonQuery(updateCmd, dbTran);
        }
        #endregion
    }
}
