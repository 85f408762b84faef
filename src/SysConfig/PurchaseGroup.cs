/*
 * Reads, adds, updates, deletes and reorders rows of WM_PURCHASEGROUP and manages their member
 * rows in WM_PURCHASEGROUPMEMBERS, taking input as XML documents and returning an OperateResult.
 * Each method gets a Database for SolvarixDB.Business from DatabaseFactory, builds SQL with
 * placeholders from SqlHelper.Parameter and binds values with AddInParameter under the same bare
 * names. Private checks run before writes: a duplicate code, a group still referenced or holding
 * members, or a group that no longer exists becomes an exception carrying a message. Get, Delete,
 * Move, GetMembers, DeleteMember, AddMembers and GetUserGroup catch exceptions raised inside their
 * try block and return the message in ERROR, while Add and Update let them propagate to the
 * caller. Move and AddMembers run all their statements on one opened connection and one
 * transaction, committed at the end and rolled back on any exception.
 */
using System;
using System.Linq;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Common;
using System.Data.Common;
using System.Data;
using Solvarix.Common;


namespace Solvarix.SyncPlant.MIS.Bll.WM.SysConfig
{
    /// <summary>
    /// Holds no fields, so every call is independent and shares state only through the database
    /// tables.
    /// </summary>
    public class PurchaseGroup
    {
        /// <summary>
        /// Returns every purchase group sorted by SHOWORDER as XML, passing "R" to DataSetToXml; on
        /// a failure inside the try, XML stays unset and the exception message is put in ERROR
        /// instead.
        /// </summary>
        public OperateResult Get()
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string cmdText = @"SELECT * FROM WM_PURCHASEGROUP ORDER BY SHOWORDER";
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                DataSet ds = db.ExecuteDataSet(dbCommand);
                result.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Reads seven fields from the first matching element anywhere in xmlDoc, trimmed; a
        /// missing element gives a null node and a NullReferenceException before any database work.
        /// Because Add has no try block, that exception and the duplicate-code exception both reach
        /// the caller, and a successful call returns an empty result.
        /// </summary>
        public OperateResult Add(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string id = xmlDoc.SelectSingleNode("//PGID").InnerText.Trim();
            string name = xmlDoc.SelectSingleNode("//PGNAME").InnerText.Trim();
            string orgGuid = xmlDoc.SelectSingleNode("//ORGGUID").InnerText.Trim();
            string orgName = xmlDoc.SelectSingleNode("//ORGNAME").InnerText.Trim();
            string phone = xmlDoc.SelectSingleNode("//PHONE").InnerText.Trim();
            string fax = xmlDoc.SelectSingleNode("//FAX").InnerText.Trim();
            string remark = xmlDoc.SelectSingleNode("//REMARK").InnerText.Trim();
            // Each placeholder name built by SqlHelper.Parameter must equal the name later given
            // to AddInParameter, since the values are bound to the command by that name.
            string cmdText = " INSERT INTO WM_PURCHASEGROUP(GUID,PGID,PGNAME,ORGGUID,ORGNAME,PHONE,FAX,REMARK,SHOWORDER) VALUES(" +
                SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("PGID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("PGNAME", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("ORGGUID", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("ORGNAME", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("PHONE", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("FAX", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("REMARK", SolvarixDB.Business) + "," +
                SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ")";
            //判断是否重复
            if (IDisExist(id, null))
            {
                // IDisExist gets null as guid, so no row is excluded and any existing row with the
                // same PGID counts as a duplicate.
                throw new Exception("采购组编码不能重复。");
            }
            else
            {
                // The new key is 32 uppercase hexadecimal digits with no hyphens, because of the
                // "N" format and ToUpper.
                string guid = System.Guid.NewGuid().ToString("N").ToUpper();
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                db.AddInParameter(dbCommand, "PGID", DbType.String, id);
                db.AddInParameter(dbCommand, "PGNAME", DbType.String, name);
                db.AddInParameter(dbCommand, "ORGGUID", DbType.String, orgGuid);
                db.AddInParameter(dbCommand, "ORGNAME", DbType.String, orgName);
                db.AddInParameter(dbCommand, "PHONE", DbType.String, phone);
                db.AddInParameter(dbCommand, "FAX", DbType.String, fax);
                db.AddInParameter(dbCommand, "REMARK", DbType.String, remark);
                // GetMaxOrder yields one more than the current largest SHOWORDER, so the new group
                // sorts after all existing groups in Get.
                db.AddInParameter(dbCommand, "SHOWORDER", DbType.Int32, GetMaxOrder());
                db.ExecuteNonQuery(dbCommand);
                // The log entry carries the generated guid rather than the user-facing PGID.
                Log.Write("WM_PURCHASEGROUP", "采购组", Log.LogType.INSERT, "添加采购组" + guid);
            }
            return result;
        }
        /// <summary>
        /// True when some row already has PGID equal to pgId; a non-empty guid excludes the row
        /// with that GUID, so Update can keep a group's own code without counting the group as its
        /// own duplicate. Example: row A has PGID "01"; updating A with PGID "01" and guid A finds
        /// no other row, so the result is false.
        /// </summary>
        private bool IDisExist(string pgId, string guid)
        {
            bool result = false;
            string cmdText = @"SELECT * FROM WM_PURCHASEGROUP WHERE PGID=" + SqlHelper.Parameter("PGID", SolvarixDB.Business);
            if (!string.IsNullOrEmpty(guid))
            {
                // The condition matches the one at 88, keeping the command text and its parameter
                // list in step; if one had the GUID placeholder and the other did not, the command
                // would fail.
                cmdText += " AND GUID !=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbCommand, "PGID", DbType.String, pgId);
            if (!string.IsNullOrEmpty(guid))
            {
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            }
            DataSet ds = db.ExecuteDataSet(dbCommand);
            if (ds.Tables[0].Rows.Count > 0)
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Returns the largest SHOWORDER plus one, or 0 when the table is empty. Example: existing
        /// orders 0, 1 and 4 give 5.
        /// </summary>
        private int GetMaxOrder()
        {
            int result = 0;
            string cmdText = @"SELECT MAX(SHOWORDER) FROM WM_PURCHASEGROUP";
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
            object obj = db.ExecuteScalar(dbCommand);
            // MAX over no rows yields NULL, which ExecuteScalar returns as DBNull whose ToString
            // is empty, so an empty table skips the addition and leaves result at 0.
            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
            {
                result = Convert.ToInt32(obj) + 1;
            }
            return result;
        }
        /// <summary>
        /// Finds the row by the GUID element and overwrites PGID, PGNAME, ORGGUID, ORGNAME, PHONE,
        /// FAX and REMARK; SHOWORDER is left as it is, so position changes only through Move. As in
        /// Add, a missing element or duplicate code throws out of the method. If no row has that
        /// GUID the UPDATE changes nothing, and the method still logs and returns an empty result.
        /// </summary>
        public OperateResult Update(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
            string id = xmlDoc.SelectSingleNode("//PGID").InnerText.Trim();
            string name = xmlDoc.SelectSingleNode("//PGNAME").InnerText.Trim();
            string orgGuid = xmlDoc.SelectSingleNode("//ORGGUID").InnerText.Trim();
            string orgName = xmlDoc.SelectSingleNode("//ORGNAME").InnerText.Trim();
            string phone = xmlDoc.SelectSingleNode("//PHONE").InnerText.Trim();
            string fax = xmlDoc.SelectSingleNode("//FAX").InnerText.Trim();
            string remark = xmlDoc.SelectSingleNode("//REMARK").InnerText.Trim();
            string cmdText = @" UPDATE WM_PURCHASEGROUP SET " +
                                " PGID=" + SqlHelper.Parameter("PGID", SolvarixDB.Business) + ", PGNAME=" + SqlHelper.Parameter("PGNAME", SolvarixDB.Business) +
                                ", ORGGUID=" + SqlHelper.Parameter("ORGGUID", SolvarixDB.Business) + ", ORGNAME=" + SqlHelper.Parameter("ORGNAME", SolvarixDB.Business) +
                                ", PHONE=" + SqlHelper.Parameter("PHONE", SolvarixDB.Business) + ", FAX=" + SqlHelper.Parameter("FAX", SolvarixDB.Business) +
                                ", REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) +
                                " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            //判断是否重复
            if (IDisExist(id, guid))
            {
                // The row's own guid was passed to IDisExist, so only another group with the same
                // PGID causes this exception.
                throw new Exception("采购组编码不能重复。");
            }
            else
            {
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                db.AddInParameter(dbCommand, "PGID", DbType.String, id);
                db.AddInParameter(dbCommand, "PGNAME", DbType.String, name);
                db.AddInParameter(dbCommand, "ORGGUID", DbType.String, orgGuid);
                db.AddInParameter(dbCommand, "ORGNAME", DbType.String, orgName);
                db.AddInParameter(dbCommand, "PHONE", DbType.String, phone);
                db.AddInParameter(dbCommand, "FAX", DbType.String, fax);
                db.AddInParameter(dbCommand, "REMARK", DbType.String, remark);
                db.ExecuteNonQuery(dbCommand);
                Log.Write("WM_PURCHASEGROUP", "采购组", Log.LogType.UPDATE, "更新采购组" + guid);
            }
            return result;
        }
        /// <summary>
        /// Deletes the group named by the GUID element only when no requirement or plan refers to
        /// it and it has no members. Both refusals are exceptions caught below, so the message
        /// comes back in ERROR; members have to be removed first, one by one, through DeleteMember.
        /// </summary>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                // The usage check runs before the member check, so a group that is both used and
                // non-empty reports the usage message.
                if (GroupIsUsed(guid))
                {
                    throw new Exception("此数据已被使用，不能删除。");
                }
                if (!GroupIsEmpty(guid))
                {
                    throw new Exception("该采购组下已有成员，不能删除。");
                }
                string cmdText = "DELETE FROM WM_PURCHASEGROUP WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "GUID", System.Data.DbType.String, guid);
                db.ExecuteNonQuery(dbCommand);
                // The log is written only after the delete statement has run without an exception.
                Log.Write("WM_PURCHASEGROUP", "采购组", Log.LogType.DELETE, "删除采购组" + guid);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Looks in WM_REQUIREMENT first and queries WM_PURCHASEPLAN only when no requirement row
        /// has PGGUID equal to guid; true when either table has such a row.
        /// </summary>
        private bool GroupIsUsed(string guid)
        {
            bool result = false;
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand dbCommand;
            string cmdText = @"SELECT * FROM WM_REQUIREMENT WHERE PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business);
            dbCommand = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbCommand, "PGGUID", DbType.String, guid);
            DataSet ds = db.ExecuteDataSet(dbCommand);
            if (ds.Tables[0].Rows.Count > 0)
            {
                result = true;
            }
            else
            {
                cmdText = @"SELECT * FROM WM_PURCHASEPLAN WHERE PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business);
                // A new command is built for the second query because the first one already has
                // its own PGGUID parameter bound.
                dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "PGGUID", DbType.String, guid);
                ds = db.ExecuteDataSet(dbCommand);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    result = true;
                }
            }
            
            return result;
        }
        /// <summary>
        /// The sense is the reverse of the other checks: true means no member rows reference the
        /// group, and Delete refuses when this returns false.
        /// </summary>
        private bool GroupIsEmpty(string guid)
        {
            bool result = true;
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string cmdText = @"SELECT * FROM WM_PURCHASEGROUPMEMBERS WHERE PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business);
            DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbCommand, "PGGUID", DbType.String, guid);
            DataSet ds = db.ExecuteDataSet(dbCommand);
            if (ds.Tables[0].Rows.Count > 0)
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Swaps the SHOWORDER values of the groups given by CURID and REFID, which are not trimmed
        /// as other inputs are. Example: the current group has 3 and the neighbour has 4;
        /// afterwards the current group has 4 and the neighbour 3, so their order in Get is
        /// reversed.
        /// </summary>
        public OperateResult Move(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            string curId = xmlDoc.SelectSingleNode("//CURID").InnerText;
            string refId = xmlDoc.SelectSingleNode("//REFID").InnerText;
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand dbCommand;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // Every command below passes dbTran, so the existence checks, the read and both
                // updates run on this connection and commit or roll back together.
                DbTransaction dbTran = conn.BeginTransaction();
                try
                {
                    // Checking existence first turns a group that is already gone into a readable
                    // message instead of an index error at the Select calls below.
                    if (!GroupIsExist(curId, db, dbTran))
                    {
                        throw new Exception("移动的采购组已不存在。");
                    }
                    if (!GroupIsExist(refId, db, dbTran))
                    {
                        throw new Exception("相邻采购组已不存在。");
                    }
                    string cmdText = @"SELECT GUID,SHOWORDER FROM WM_PURCHASEGROUP WHERE GUID=" + SqlHelper.Parameter("CURID", SolvarixDB.Business) +
                                    " OR GUID =" + SqlHelper.Parameter("REFID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbCommand, "CURID", DbType.String, curId);
                    db.AddInParameter(dbCommand, "REFID", DbType.String, refId);
                    DataSet ds = db.ExecuteDataSet(dbCommand, dbTran);
                    // DataTable.Select filters the rows already loaded into the DataSet; single
                    // quotes are doubled because the GUID is embedded in a filter expression
                    // string. If curId equals refId, both lookups hit the same row and the swap
                    // leaves it unchanged.
                    string curShowOrder = ds.Tables[0].Select("GUID='" + curId.Replace("'", "''") + "'")[0]["SHOWORDER"].ToString();
                    string refShowOrder = ds.Tables[0].Select("GUID='" + refId.Replace("'", "''") + "'")[0]["SHOWORDER"].ToString();
                    cmdText = " UPDATE WM_PURCHASEGROUP SET SHOWORDER=" + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) +
                                    " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCommand = db.GetSqlStringCommand(cmdText);
                    // The update command is built once with typed, value-less parameters and
                    // reused; SetParameterValue changes the values between the two executions.
                    db.AddInParameter(dbCommand, "SHOWORDER", DbType.Int32);
                    db.AddInParameter(dbCommand, "GUID", DbType.String);

                    db.SetParameterValue(dbCommand, "SHOWORDER", Convert.ToInt32(refShowOrder));
                    db.SetParameterValue(dbCommand, "GUID", curId);
                    db.ExecuteNonQuery(dbCommand, dbTran);

                    // The second update uses curShowOrder read before the first update, so the
                    // first write does not disturb the value being swapped in.
                    db.SetParameterValue(dbCommand, "SHOWORDER", Convert.ToInt32(curShowOrder));
                    db.SetParameterValue(dbCommand, "GUID", refId);
                    db.ExecuteNonQuery(dbCommand, dbTran);
                    
                    // Log.Write runs before Commit and inside the try block, so an exception from
                    // it rolls back the swap too.
                    Log.Write("WM_PURCHASEGROUP", "采购组", Log.LogType.UPDATE, "移动采购组" + curId + "和采购组" + refId + "互换序号");
                    dbTran.Commit();
                }
                catch (Exception ex)
                {
                    // The connection is disposed by the using block after rollback or commit, so
                    // the transaction does not stay open.
                    dbTran.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }
        /// <summary>
        /// Takes the caller's db and dbTran so the query runs inside that transaction and sees its
        /// uncommitted changes.
        /// </summary>
        private bool GroupIsExist(string guid, Database db, DbTransaction dbTran)
        {
            bool result = false;
            string cmdText = @"SELECT * FROM WM_PURCHASEGROUP WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
            DataSet ds = db.ExecuteDataSet(dbCommand, dbTran);
            if (ds.Tables[0].Rows.Count > 0)
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Lists the member rows of the group given by the GUID element, ordered by USERID. Unlike
        /// Get and GetUserGroup, DataSetToXml is called here without the "R" row name.
        /// </summary>
        public OperateResult GetMembers(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                // The placeholder is named GUID though it is compared with PGGUID; only its match
                // with the name at 296 matters.
                string cmdText = @"SELECT * FROM WM_PURCHASEGROUPMEMBERS WHERE PGGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) +
                                    " ORDER BY USERID";
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                DataSet ds = db.ExecuteDataSet(dbCommand);
                result.XML = DataSetCast.DataSetToXml(ds);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result; 
        }
        /// <summary>
        /// GUID here is the member row's own key, not the group's. A key that matches no row
        /// deletes nothing and reports no error, and unlike the group operations no log entry is
        /// written.
        /// </summary>
        public OperateResult DeleteMember(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                string cmdText = "DELETE FROM WM_PURCHASEGROUPMEMBERS WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(dbCommand);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result; 
        }
        /// <summary>
        /// Adds every R element as a member of the group in GROUPGUID, skipping users already in
        /// it. All inserts share one transaction, so a failure on any row, such as a missing child
        /// element, rolls back the rows inserted before it. GROUPGUID is read outside the try, so
        /// if it is missing the exception reaches the caller.
        /// </summary>
        public OperateResult AddMembers(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            string groupGuid = xmlDoc.SelectSingleNode("//GROUPGUID").InnerText.Trim();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand dbCommand;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTran = conn.BeginTransaction();
                try
                {
                    foreach (XmlNode node in xmlDoc.SelectNodes("//R"))
                    {
                        // These XPaths have no leading slashes, so they read child elements of the
                        // current R node rather than the first match in the whole document.
                        string userGuid = node.SelectSingleNode("USERGUID").InnerText.Trim();
                        string userId = node.SelectSingleNode("USERID").InnerText.Trim();
                        string userName = node.SelectSingleNode("USERNAME").InnerText.Trim();
                        string orgPath = node.SelectSingleNode("ORGPATH").InnerText.Trim();
                        // The check runs in the same transaction and so sees rows inserted earlier
                        // in this loop; a user listed twice in the input is inserted only once.
                        if (!MemberIsExist(userGuid, groupGuid, db, dbTran))
                        {
                            string cmdText = "INSERT INTO WM_PURCHASEGROUPMEMBERS(GUID,PGGUID,USERGUID,USERID,USERNAME,ORGPATH) VALUES(" +
                                    SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," +
                                    SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + "," +
                                    SqlHelper.Parameter("USERGUID", SolvarixDB.Business) + "," +
                                    SqlHelper.Parameter("USERID", SolvarixDB.Business) + "," +
                                    SqlHelper.Parameter("USERNAME", SolvarixDB.Business) + "," +
                                    SqlHelper.Parameter("ORGPATH", SolvarixDB.Business) + ")";
                            dbCommand = db.GetSqlStringCommand(cmdText);
                            // Each member row gets its own newly generated key, in the same
                            // 32-digit uppercase form used for groups.
                            db.AddInParameter(dbCommand, "GUID", DbType.String, System.Guid.NewGuid().ToString("N").ToUpper());
                            db.AddInParameter(dbCommand, "PGGUID", DbType.String, groupGuid);
                            db.AddInParameter(dbCommand, "USERGUID", DbType.String, userGuid);
                            db.AddInParameter(dbCommand, "USERID", DbType.String, userId);
                            db.AddInParameter(dbCommand, "USERNAME", DbType.String, userName);
                            db.AddInParameter(dbCommand, "ORGPATH", DbType.String, orgPath);
                            db.ExecuteNonQuery(dbCommand, dbTran);
                        }
                    }
                    dbTran.Commit();
                }
                catch(Exception ex)
                {
                    dbTran.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }
        /// <summary>
        /// True when a member row has both this group and this user, which keeps each user at most
        /// once per group when added through AddMembers.
        /// </summary>
        private bool MemberIsExist(string userGuid, string pgGuid, Database db, DbTransaction dbTran)
        {
            bool result = false;
            DbCommand dbCommand;
            string cmdText = " SELECT * FROM WM_PURCHASEGROUPMEMBERS WHERE PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) +
                            " AND USERGUID=" + SqlHelper.Parameter("USERGUID", SolvarixDB.Business);
            dbCommand = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbCommand, "PGGUID", DbType.String, pgGuid);
            db.AddInParameter(dbCommand, "USERGUID", DbType.String, userGuid);
            DataSet ds = db.ExecuteDataSet(dbCommand, dbTran);
            if(ds.Tables[0].Rows.Count > 0)
            {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Ignores xmlDoc and uses Login.UserGuid, returning only the GUIDs of the groups that user
        /// belongs to, in SHOWORDER order, with "R" as the row name.
        /// </summary>
        public OperateResult GetUserGroup(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string cmdText = @"SELECT GUID FROM WM_PURCHASEGROUP WHERE GUID IN (SELECT PGGUID FROM WM_PURCHASEGROUPMEMBERS WHERE USERGUID=" + 
                                    SqlHelper.Parameter("USERGUID", SolvarixDB.Business) + ") ORDER BY SHOWORDER";
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "USERGUID", DbType.String, Login.UserGuid);
                DataSet ds = db.ExecuteDataSet(dbCommand);
                result.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
    }
}
