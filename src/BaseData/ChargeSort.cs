/*
 * Keeps a tree of charge categories in WM_CHARGESORT, where each row points to its parent through
 * PARENTID and SHOWORDER sets the display order. Read methods run one query and return the rows as
 * XML in an OperateResult. Write methods open their own connection and transaction, run their
 * checks, change rows, commit, and then log. Any exception in a write method becomes a rollback
 * plus an ERROR message rather than a throw. Add appends rows after the current highest order via
 * GenerateOrder, and Move swaps two rows' order values. Update carries a change of the stop flag
 * up or down the tree by walking an XML snapshot of all rows with recursive helpers, which collect
 * ids in the idList field.
 */
using System;
using System.Data;
using System.Xml;
using System.Data.Common;
using Solvarix.Common;
using System.Collections.Generic;
using Solvarix.SyncPlant.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    /// Mixes static readers with instance writers; the instance members share idList, which Update
    /// renews on every call.
    /// </summary>
    public class ChargeSort
    {
        #region 获取信息
        /// <summary>
        /// 获取所有信息，在上下层关系维护的时候用
        /// </summary>
        /// <returns></returns>
        public static OperateResult GetAll()
        {
            OperateResult rslt = new OperateResult();
            // The database is resolved before the try, so a failure here reaches the caller as an
            // exception rather than as ERROR.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                // No STOPFLAG filter is applied here, unlike Get, so stopped rows are included and
                // the whole hierarchy can be rebuilt.
                string strSql = "SELECT * FROM WM_CHARGESORT ORDER BY SHOWORDER ASC";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                // DataSetCast.DataSetToXml turns the whole result set into one XML string stored
                // on the result.
                rslt.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd));
            }
            catch (Exception ex)
            {
                // Only the message is kept and XML stays unset, so callers should test ERROR
                // before reading XML.
                rslt.ERROR = ex.Message;
            }

            return rslt;
        }
        /// <summary>
        /// 获取下一级类型
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult GetNeed(XmlDocument xmlDom)
        {
            // If the request has no PARENTID element, pID stays empty and the query still runs,
            // with an empty parameter value.
            OperateResult _Result = new OperateResult();
            string pID = string.Empty; //上级ID

            // The "//" path searches the whole document, so the first PARENTID element anywhere in
            // the request is used.
            XmlNode nodeID = xmlDom.SelectSingleNode("//PARENTID");//获取上级ID

            if (nodeID != null)
            {
                pID = nodeID.InnerText;
            }

            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                // SqlHelper.Parameter builds the placeholder text for the business database, and
                // the name given to AddInParameter must match it.
                string sql = "SELECT * FROM WM_CHARGESORT WHERE PARENTID="
                    + SqlHelper.Parameter("PARENTID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "PARENTID", DbType.String, pID);
                DataSet ds = db.ExecuteDataSet(cmd);
                // Only direct children of the given parent are returned, in SHOWORDER order.
                _Result.XML = DataSetCast.DataSetToXml(ds);
            }
            catch (Exception e)
            {
                _Result.ERROR = e.Message;
            }

            return _Result;
        }
        /// <summary>
        /// 返回所有节点信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        private static XmlDocument GetAll(Database db, DbTransaction dbTrans)
        {
            // Only CSID and PARENTID are fetched, because the result serves only as the snapshot
            // that GetParentID and GetChildID search with XPath.
            string sql = "SELECT CSID,PARENTID FROM WM_CHARGESORT ORDER BY SHOWORDER ASC";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            XmlDocument xmlDom = new XmlDocument();
            // Runs inside the caller's transaction, so it sees rows Update has already changed;
            // the helpers expect each row as an R element holding CSID and PARENTID children.
            xmlDom.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTrans)));
            return xmlDom;
        }
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public static OperateResult Get(XmlDocument xmlDom)
        {
            OperateResult rslt = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Unlike the public GetAll, only rows with STOPFLAG 0 are returned.
                string strSql = "SELECT * FROM WM_CHARGESORT WHERE  STOPFLAG=0 ORDER BY SHOWORDER ASC";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                rslt.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd));
            }
            catch (Exception ex)
            {
                rslt.ERROR = ex.Message;
            }

            return rslt;
        }
        #endregion

        #region 删除
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDom)
        {

            OperateResult _Result = new OperateResult();
            Database db =
               DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                // The id comes from the first ID element anywhere in the request, trimmed so stray
                // whitespace does not break the equality matches below.
                string id = xmlDom.SelectSingleNode("//ID").InnerText.Trim();

                conn.Open();
                // The child check and the delete share this transaction, so a check that throws
                // leaves the table unchanged.
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    #region 判断子级是否有数据
                    // COUNT(*) always returns one value, so the text is "0" exactly when no row
                    // names this id as its parent.
                    string strR = "SELECT COUNT(*) FROM WM_CHARGESORT WHERE PARENTID="
                        + SqlHelper.Parameter("ID", SolvarixDB.Business);
                    DbCommand cmdr = db.GetSqlStringCommand(strR);
                    db.AddInParameter(cmdr, "ID", DbType.String, id);

                    if (Convert.ToString(db.ExecuteScalar(cmdr, dbTrans)) != "0")
                    {
                        throw new Exception("该类型下包含子类型，请先删除。");
                    }
                    #endregion

                    #region 判断费用类型是否被业务表使用
                    // Tables whose CSID column may refer to a category; a match in any of them
                    // blocks the delete.
                    List<string> list = new List<string>();
                    list.Add("WM_REQUIREMENT");//需求单
                    list.Add("WM_REQUIREMENTDETAIL");//需求单（详细信息）
                    list.Add("WM_REQUISITION");//领料单
                    list.Add("WM_REQUISITIONDETAIL");//领料单（详细信息）
                    list.Add("WM_IOBILLDETAIL");


                    for (int i = 0; i < list.Count; i++)
                    {


                        // The table name is spliced in from the fixed list above, while the id is
                        // bound as a parameter; each pass builds a fresh command.
                        string strR2 = "SELECT 1 FROM " + list[i] + " WHERE CSID="
                        + SqlHelper.Parameter("CSID", SolvarixDB.Business);
                        DbCommand cmdr2 = db.GetSqlStringCommand(strR2);
                        db.AddInParameter(cmdr2, "CSID", DbType.String, id);
                        // SELECT 1 yields 1 when a referencing row exists and no row otherwise,
                        // and Convert.ToString turns the null result into "", so any other text
                        // means the category is in use.
                        if (Convert.ToString(db.ExecuteScalar(cmdr2)) != "")
                        {
                            throw new Exception("该数据已被使用，不能删除。");
                        }
                    }

                    #endregion

                    // Reached only when there are no children and no references; only this one row
                    // is removed.
                    string strSql = "DELETE  FROM WM_CHARGESORT WHERE CSID="
                        + SqlHelper.Parameter("ID", SolvarixDB.Business);
                    DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCmd, "ID", DbType.String, id);
                    db.ExecuteNonQuery(dbCmd, dbTrans);

                    // The commit comes before logging, so a log entry is written only for a delete
                    // that succeeded.
                    dbTrans.Commit();
                    Log.Write("WM_CHARGESORT", "费用类型", Log.LogType.Delete, "删除费用类别[" + id + "]");
                }
                catch (Exception ex)
                {
                    // Rolls back whichever step threw, including the two check exceptions, whose
                    // messages become ERROR.
                    dbTrans.Rollback();

                    _Result.ERROR = ex.Message;
                }
                finally
                {
                }
            }

            return _Result;
        }
        #endregion

        #region 移动
        /// <summary>
        /// 移动
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Move(XmlDocument xmlDom)
        {
            // Swaps the SHOWORDER values of the current and reference rows in one transaction, so
            // neither change is kept alone.
            OperateResult _Result = new OperateResult();
            Database db =
                DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                string curShowOrder;
                string refShowOrder;
                try
                {
                    // CURGUID names the row being moved and REFGUID the row it trades places with;
                    // a missing element raises an exception inside the try, which ends as ERROR
                    // after rollback.
                    string currGuid = xmlDom.SelectSingleNode("//CURGUID").InnerText.Trim();
                    string refGuid = xmlDom.SelectSingleNode("//REFGUID").InnerText.Trim();
                    string strSql = "SELECT SHOWORDER FROM WM_CHARGESORT WHERE CSID="
                    + SqlHelper.Parameter("ID", SolvarixDB.Business);

                    DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                    // The parameter is declared once without a value and then filled twice, so one
                    // command reads both rows' order values.
                    db.AddInParameter(dbCmd, "ID", DbType.String);

                    db.SetParameterValue(dbCmd, "ID", currGuid);
                    // Example: if the current row has SHOWORDER 5 and the reference row has 7,
                    // then curShowOrder is "5" and refShowOrder is "7". The current row gets 7
                    // and the reference row gets 5.
                    curShowOrder = Convert.ToString(db.ExecuteScalar(dbCmd, dbTrans));
                    db.SetParameterValue(dbCmd, "ID", refGuid);
                    refShowOrder = Convert.ToString(db.ExecuteScalar(dbCmd, dbTrans));


                    /////////////////修改//////

                    string strSql2 = "UPDATE WM_CHARGESORT SET SHOWORDER="
                        + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + " WHERE CSID="
                        + SqlHelper.Parameter("ID", SolvarixDB.Business);

                    DbCommand dbCmd2 = db.GetSqlStringCommand(strSql2);
                    // The order values are passed back as the strings they were read as.
                    db.AddInParameter(dbCmd2, "SHOWORDER", DbType.String, refShowOrder);
                    db.AddInParameter(dbCmd2, "ID", DbType.String, currGuid);
                    db.ExecuteNonQuery(dbCmd2, dbTrans);

                    // ExecuteNonQuery returns the count of affected rows; zero means the moved row
                    // no longer exists, and the exception rolls back the transaction.
                    if (db.ExecuteNonQuery(dbCmd2, dbTrans) == 0)
                    {
                        throw new Exception("移动的费用类别已不存在");
                    }
                    //////////////转移/////////
                    string strSql3 = "UPDATE  WM_CHARGESORT SET SHOWORDER="
                        + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + " WHERE CSID="
                        + SqlHelper.Parameter("ID", SolvarixDB.Business);

                    DbCommand dbCmd3 = db.GetSqlStringCommand(strSql3);
                    // The reference row receives the current row's old order, which completes the
                    // swap traced above.
                    db.AddInParameter(dbCmd3, "SHOWORDER", DbType.String, curShowOrder);
                    db.AddInParameter(dbCmd3, "ID", DbType.String, refGuid);

                    db.ExecuteNonQuery(dbCmd3, dbTrans);
                    // Zero affected rows means the neighbour is gone; throwing here also undoes
                    // the first update, because both updates share dbTrans.
                    if (db.ExecuteNonQuery(dbCmd3, dbTrans) == 0)
                    {
                        throw new Exception("相邻费用类别已不存在");
                    }
                    // The swap is committed only after both rows are updated, and the log names
                    // the moved row.
                    dbTrans.Commit();
                    Log.Write("WM_CHARGESORT", "费用类别", Log.LogType.Update, "移动费用类别[" + currGuid + "]");
                }
                catch (Exception ex)
                {
                    // Rollback restores both SHOWORDER values; the caller sees only the message.
                    dbTrans.Rollback();
                    _Result.ERROR = ex.Message;
                }
                finally
                {
                }
            }
            return _Result;


        }

        #endregion
        #region 新增

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Add(XmlDocument xmlDom)
        {

            OperateResult _Result = new OperateResult();
            Database db =
                DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    // Each field is read from the first element of that name; a missing element
                    // raises an exception inside the try, which becomes ERROR after rollback.
                    string id = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
                    string pid = xmlDom.SelectSingleNode("//PARENT").InnerText.Trim();
                    string name = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string iSpro = xmlDom.SelectSingleNode("//ISPROJECT").InnerText.Trim();
                    string rk = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
                    string stop = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();
                    #region
                    // The code check ignores case: the stored CSID goes through dbo.kyupper, and
                    // the candidate is upper-cased before it is bound.
                    string sql = "SELECT PARENTID FROM WM_CHARGESORT WHERE dbo.kyupper(CSID)="
                        + SqlHelper.Parameter("CSID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);

                    db.AddInParameter(cmd, "CSID", DbType.String, id.ToUpper());
                    string hs = Convert.ToString(db.ExecuteScalar(cmd, dbTrans));
                    // A matching row returns its PARENTID as non-empty text, which stops the
                    // insert.
                    if (hs != "")
                    {
                        throw new Exception("该费用类型编号已存在。");
                    }

                    #endregion
                    #region
                    // Names only have to be unique among siblings; the same name under a different
                    // parent passes.
                    string sql2 = "SELECT CSID FROM WM_CHARGESORT WHERE PARENTID="
                        + SqlHelper.Parameter("PID", SolvarixDB.Business) + " AND CSNAME ="
        + SqlHelper.Parameter("CSNAME", SolvarixDB.Business);

                    DbCommand cmd2 = db.GetSqlStringCommand(sql2);
                    db.AddInParameter(cmd2, "CSNAME", DbType.String, name);
                    db.AddInParameter(cmd2, "PID", DbType.String, pid);
                    if (Convert.ToString(db.ExecuteScalar(cmd2, dbTrans)) != "")
                    {
                        throw new Exception("该费用类型名称已存在。");
                    }

                    #endregion

                    #region 检查包含关系：上级已被业务表更更新
                    // The new row's parent must not be referenced by any of these three tables.
                    List<string> list = new List<string>();

                    list.Add("WM_REQUISITION");//领料单
                    list.Add("WM_REQUISITIONDETAIL");//领料单（详细信息）
                    list.Add("WM_IOBILLDETAIL");


                    // The bound of 3 matches the three entries added above.
                    for (int i = 0; i < 3; i++)
                    {
                        string strR3 = "SELECT 1 FROM " + list[i] + " WHERE CSID="
                     + SqlHelper.Parameter("CSID", SolvarixDB.Business);

                        DbCommand cmdr3 = db.GetSqlStringCommand(strR3);

                        // The parent id is bound here, not the new id, because the check asks
                        // whether the parent is already in use.
                        db.AddInParameter(cmdr3, "CSID", DbType.String, pid);

                        if (Convert.ToString(db.ExecuteScalar(cmdr3)) != "")
                        {
                            throw new Exception("上级费用类型已被使用，不能新增子类别。");
                        }
                    }
                    #endregion

                    #region 插入
                    // Computed inside the same transaction; the new row goes after every existing
                    // row, whatever its parent.
                    int order = GenerateOrder(db, dbTrans);
                    string strSql = "INSERT INTO  WM_CHARGESORT(CSID,CSNAME,PARENTID,SHOWORDER,ISPROJECT,STOPFLAG,REMARK) VALUES("
                      + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ","
                      + SqlHelper.Parameter("CSNAME", SolvarixDB.Business) + ","
                      + SqlHelper.Parameter("PARENTID", SolvarixDB.Business) + ","
                      + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
                      + SqlHelper.Parameter("ISPROJECT", SolvarixDB.Business) + ","
                      + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business) + ","
                      + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";

                    DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCmd, "CSID", DbType.String, id);
                    db.AddInParameter(dbCmd, "CSNAME", DbType.String, name);
                    db.AddInParameter(dbCmd, "PARENTID", DbType.String, pid);
                    db.AddInParameter(dbCmd, "SHOWORDER", DbType.Int32, order);
                    // ISPROJECT and STOPFLAG are read as text and bound as Int16 with that trimmed
                    // text as the value.
                    db.AddInParameter(dbCmd, "ISPROJECT", DbType.Int16, iSpro);
                    db.AddInParameter(dbCmd, "STOPFLAG", DbType.Int16, stop);
                    db.AddInParameter(dbCmd, "REMARK", DbType.String, rk);
                    db.ExecuteNonQuery(dbCmd, dbTrans);

                    // GUID returns the new code, and CUSTOMERINFO returns the order value that was
                    // assigned.
                    _Result.GUID = id;
                    _Result.CUSTOMERINFO = Convert.ToString(order);

                    #endregion
                    dbTrans.Commit();
                    Log.Write("WM_CHARGESORT", "费用类别", Log.LogType.Add, "添加费用类别[" + name + "(" + id + ")]");

                }
                catch (Exception ex)
                {
                    // A failed check or a failed insert rolls back, and nothing is logged.
                    dbTrans.Rollback();
                    _Result.ERROR = ex.Message;
                }
                finally
                {

                }
            }
            return _Result;
        }
        #endregion

        #region
        /// <summary>
        /// 递归迭代父节点
        /// </summary>
        /// <param name="id">节点key值</param>
        /// <param name="doc"></param>
        private void GetParentID(string id, XmlDocument doc)
        {
            // Finds the snapshot row whose CSID equals id and reads its parent; the id is placed
            // between quotes in the XPath text.
            string pID = doc.SelectSingleNode("//R[CSID='" + id + "']/PARENTID").InnerText.Trim();

            // A parent of "-1" ends the climb; any other parent is collected and then climbed in
            // turn. For example, with C under B under A and A's parent "-1", starting at C adds B
            // and then A.
            if (pID != "-1")
            {
                this.idList.Add(pID);
                GetParentID(pID, doc);
            }
        }

        /// <summary>
        /// 递归迭代子节点
        /// </summary>
        /// <param name="id">节点key值</param>
        /// <param name="doc"></param>
        private void GetChildID(string id, XmlDocument doc)
        {
            // Finds every direct child of id and recurses into each one, so the list ends up
            // holding all descendants, depth first.
            XmlNodeList xmlList = doc.SelectNodes("//R[PARENTID='" + id + "']");

            foreach (XmlNode xml in xmlList)
            {
                // The CSID is read relative to the matched R element, not from the whole document.
                string cID = xml.SelectSingleNode("CSID").InnerText.Trim();
                this.idList.Add(cID);
                GetChildID(cID, doc);
            }
        }

        /// <summary>
        /// Collects ids during the walks; Update renews it and adds the edited row before calling
        /// either helper.
        /// </summary>
        private List<string> idList = new List<string>();
        #endregion

        #region 更新
        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDom)
        {

            OperateResult _Result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    // The code is read from CSID, unlike Add; PARENT feeds only the sibling name
                    // check, because the UPDATE below changes neither the parent nor SHOWORDER.
                    string code = xmlDom.SelectSingleNode("//CSID").InnerText.Trim();
                    string pid = xmlDom.SelectSingleNode("//PARENT").InnerText.Trim();
                    string name = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string iSpro = xmlDom.SelectSingleNode("//ISPROJECT").InnerText.Trim();
                    string rk = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
                    string stop = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();



                    #region 校验名称是否在上级编号下已经存在
                    // The CSID <> clause excludes the row being edited, so saving it with its own
                    // unchanged name passes.
                    string sql2 = "SELECT CSID FROM WM_CHARGESORT WHERE PARENTID="
                        + SqlHelper.Parameter("PARENTID", SolvarixDB.Business) + " AND CSNAME ="
        + SqlHelper.Parameter("CSNAME", SolvarixDB.Business) + " AND CSID <>"
        + SqlHelper.Parameter("CSID", SolvarixDB.Business);

                    DbCommand cmd2 = db.GetSqlStringCommand(sql2);
                    db.AddInParameter(cmd2, "CSNAME", DbType.String, name);
                    db.AddInParameter(cmd2, "PARENTID", DbType.String, pid);
                    db.AddInParameter(cmd2, "CSID", DbType.String, code);
                    if (Convert.ToString(db.ExecuteScalar(cmd2, dbTrans)) != "")
                    {
                        throw new Exception("该费用类型名称已存在。");
                    }
                    #endregion 校验是否存在该名称的编号

                    #region 更新数据
                    // STOPFLAG is not in this statement; it changes only through the cascade
                    // further down.
                    string sql = "UPDATE WM_CHARGESORT SET  CSNAME ="
                        + SqlHelper.Parameter("CSNAME", SolvarixDB.Business)
                        + ", ISPROJECT ="
                        + SqlHelper.Parameter("ISPROJECT", SolvarixDB.Business)
                        + ", REMARK ="
                        + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                        + " WHERE CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business);

                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "CSID", DbType.String, code);
                    db.AddInParameter(cmd, "CSNAME", DbType.String, name);
                    db.AddInParameter(cmd, "REMARK", DbType.String, rk);
                    db.AddInParameter(cmd, "ISPROJECT", DbType.Int16, iSpro);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    string sqli = "SELECT STOPFLAG FROM WM_CHARGESORT WHERE CSID="
                        + SqlHelper.Parameter("CSID", SolvarixDB.Business);

                    DbCommand cmdi = db.GetSqlStringCommand(sqli);
                    db.AddInParameter(cmdi, "CSID", DbType.String, code);

                    // Read after the UPDATE above, which does not touch STOPFLAG, so tipStop is
                    // the stored flag; it is compared as text with the requested one.
                    string tipStop = Convert.ToString(db.ExecuteScalar(cmdi, dbTrans));
                    /////
                    idList = new List<string>();
                    // The list is renewed on the line above and seeded with the edited row, so the
                    // cascade update also sets that row's own flag.
                    idList.Add(code);
                    // One snapshot of all rows is loaded before the branch, whether or not the
                    // flag changed.
                    XmlDocument doc = GetAll(db, dbTrans);

                    // The cascade runs only when the requested flag differs from the stored one,
                    // for example stored "1" and requested "0".
                    if (stop != tipStop)
                    {
                        if (stop == "0")
                        {
                            #region 启用上级
                            // Enabling a row also enables every ancestor collected by the upward
                            // walk.
                            GetParentID(code, doc);
                            List<string> idParams = new List<string>();
                            // Creates one placeholder per collected id, named ID0, ID1 and so on;
                            // in the C, B, A example the IN list holds three placeholders.
                            for (int n = 0; n < idList.Count; n++)
                            {
                                idParams.Add(SqlHelper.Parameter("ID" + n, SolvarixDB.Business));
                            }
                            string sql2i = "UPDATE WM_CHARGESORT SET STOPFLAG ="
                           + SqlHelper.Parameter("p1", SolvarixDB.Business)
                           + " WHERE CSID IN (" + string.Join(",", idParams.ToArray()) + ")";

                            DbCommand cmdi2 = db.GetSqlStringCommand(sql2i);
                            db.AddInParameter(cmdi2, "p1", DbType.Int16, stop);
                            // Values are bound with the same names and in the same order as the
                            // placeholders built above.
                            for (int n = 0; n < idList.Count; n++)
                            {
                                db.AddInParameter(cmdi2, "ID" + n, DbType.String, idList[n]);
                            }
                            db.ExecuteNonQuery(cmdi2, dbTrans);
                            // Set even when the row has no ancestors, in which case the list holds
                            // only the edited row.
                            _Result.CUSTOMERINFO = "1"; //1：同时启用了上级
                            #endregion
                        }
                        else
                        {
                            #region 停用下级
                            // Any other requested value stops the row together with every
                            // descendant that GetChildID finds.
                            GetChildID(code, doc);
                            List<string> idParams = new List<string>();
                            for (int n = 0; n < idList.Count; n++)
                            {
                                idParams.Add(SqlHelper.Parameter("ID" + n, SolvarixDB.Business));
                            }
                            string sql2i = "UPDATE WM_CHARGESORT SET STOPFLAG ="
                           + SqlHelper.Parameter("p1", SolvarixDB.Business)
                           + " WHERE  CSID IN (" + string.Join(",", idParams.ToArray()) + ")";

                            DbCommand cmdi2 = db.GetSqlStringCommand(sql2i);
                            db.AddInParameter(cmdi2, "p1", DbType.Int16, stop);
                            for (int n = 0; n < idList.Count; n++)
                            {
                                db.AddInParameter(cmdi2, "ID" + n, DbType.String, idList[n]);
                            }
                            db.ExecuteNonQuery(cmdi2, dbTrans);

                            // "2" tells the caller that descendants were stopped as well.
                            _Result.CUSTOMERINFO = "2"; //2：同时停用了下级
                            #endregion
                        }
                    }

                    #endregion 更新数据

                    // Commits the name fields and the cascaded flags together.
                    dbTrans.Commit();

                    Log.Write("WM_CHARGESORT", "费用类别", 
                        Log.LogType.Update, "更新费用类别[" + name + "(" + code + ")]");
                }
                catch (Exception ex)
                {
                    // Rollback leaves names and flags as they were; idList keeps whatever the walk
                    // collected until the next Update renews it.
                    dbTrans.Rollback();
                    _Result.ERROR = ex.Message;
                }
            }

            return _Result;
        }
        #endregion

        #region 内方法

        /// <summary>
        /// 生成显示顺序编号
        /// </summary>
        /// <returns></returns>
        private static int GenerateOrder(Database db,DbTransaction dbtrans)
        {
            int iOrder;

            try
            {
                // The maximum is taken over the whole table, so order values increase table-wide
                // rather than per parent.
                string strSql = "SELECT MAX(SHOWORDER) FROM WM_CHARGESORT";

                DbCommand DbCmd = db.GetSqlStringCommand(strSql);
                string numberStr = Convert.ToString(db.ExecuteScalar(DbCmd, dbtrans));

                // MAX over an empty table returns NULL, which Convert.ToString turns into "", so
                // the first row gets 1.
                if (numberStr == "")
                {
                    iOrder = 1;
                }
                else
                {
                    // For example, with a current maximum of 12 the new row gets 13.
                    iOrder = 1 + Convert.ToInt32(numberStr);
                }
            }
            catch (Exception)
            {
                // Any failure here, including a value that cannot be converted, is replaced by
                // this message; Add catches it and rolls back.
                throw new Exception("生成显示顺序编号时发生异常");
            }

            return iOrder;
        }
        #endregion

    }
}
