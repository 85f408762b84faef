/*
 * Manages the supplier category table WM_SUPPLIERKIND: it lists the categories in display order,
 * adds and renames them, deletes them, and swaps the display order of two of them. Each write
 * method reads its input from element text in an XmlDocument and opens its own connection and
 * transaction. It runs every check and statement on that transaction, then commits and writes a
 * log entry. If any step throws, it rolls back and returns the message in OperateResult.ERROR
 * rather than throwing. HasChildren and Exists each come in two forms: one joins the caller's
 * transaction and one queries alone. GenerateOrder joins the caller's transaction, and categories
 * form a tree through PARENTID.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
	#region SupplierKind
	/// <summary>
	/// 该类实现了供应商分类的管理
	/// </summary>
	public class SupplierKind
	{
		#region 公开方法

	    /// <summary>
        /// 【WS_IN】
	    /// 获取供应商分类
	    /// </summary>
	    /// <returns>操作结果</returns>
		public static OperateResult Get()
		{
			// Returns every category sorted by SHOWORDER as XML, using "R" as the row name; no
			// transaction is used, and on failure only ERROR is set.
			OperateResult operateResult = new OperateResult();
			Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
			try
			{
				DbCommand dbCommand;
				string cmdText = "SELECT * FROM WM_SUPPLIERKIND ORDER BY SHOWORDER ASC";
				dbCommand = db.GetSqlStringCommand(cmdText);
				operateResult.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCommand),"R");
			}
			catch(Exception ex)
			{
				// The database message is prefixed with a fixed description, so callers get both
				// context and cause in one string.
				operateResult.ERROR = "获取供应商分类方法出错:"+ex.Message;
			}
			return operateResult;
		}

        /// <summary>
        /// 【WS_IN】
        /// 移动供应商分类  上移下移
        /// </summary>
		public OperateResult Move(XmlDocument xmlDom)
		{
			OperateResult operateResult = new OperateResult();
			Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
			
			// The using block disposes the connection, while the transaction is committed or
			// rolled back explicitly on each path.
			using(DbConnection dbConn = db.CreateConnection())
			{				
				dbConn.Open();
				DbTransaction dbTrans = dbConn.BeginTransaction();
				
				try
				{
					// CURSKID is the category being moved and REFSKID the one it trades places
					// with; a missing element makes SelectSingleNode return null, so InnerText
					// throws and the catch rolls back and reports it.
					string curSKId = xmlDom.SelectSingleNode("//CURSKID").InnerText.Trim();
                    string refSKId = xmlDom.SelectSingleNode("//REFSKID").InnerText.Trim();

					// One parameterised command serves both lookups; only the SKID value changes
					// between the two ExecuteScalar calls.
					string cmdText = "SELECT SHOWORDER FROM WM_SUPPLIERKIND WHERE SKID="+SqlHelper.Parameter("SKID",SolvarixDB.Business);
					DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbCommand, "SKID", DbType.String);

					//操作数的id
                    db.SetParameterValue(dbCommand, "SKID", curSKId);
					// Convert.ToString turns a missing row (null) into an empty string, so an
					// unknown id yields "" here rather than an exception.
					string showOrderA = Convert.ToString(db.ExecuteScalar(dbCommand, dbTrans));
					//被操作数的id
                    db.SetParameterValue(dbCommand, "SKID", refSKId);
					string showOrderB = Convert.ToString(db.ExecuteScalar(dbCommand, dbTrans));

					//首先交换二者的显示顺序编号
					cmdText = "UPDATE WM_SUPPLIERKIND SET SHOWORDER="+SqlHelper.Parameter("SHOWORDER",SolvarixDB.Business)
                        +" WHERE SKID="+SqlHelper.Parameter("SKID",SolvarixDB.Business);
					// The two orders are swapped: the moved row takes B's order and the other row
					// takes A's. For example, A=3 and B=2 give the moved row 2 and its neighbour
					// 3, which moves it up one place.
					dbCommand = db.GetSqlStringCommand(cmdText);
					db.AddInParameter(dbCommand, "SHOWORDER", DbType.String, showOrderB);
                    db.AddInParameter(dbCommand, "SKID", DbType.String, curSKId);
					// Zero affected rows means the moved category no longer exists; throwing here
					// rolls back, so neither row keeps a half-done swap.
					if(db.ExecuteNonQuery(dbCommand, dbTrans)==0)
					{
						throw new Exception("移动的分类已不存在");
					}

                    cmdText = "UPDATE  WM_SUPPLIERKIND SET SHOWORDER=" + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business)
                        + " WHERE SKID=" + SqlHelper.Parameter("SKID", SolvarixDB.Business);
					dbCommand = db.GetSqlStringCommand(cmdText);
					db.AddInParameter(dbCommand, "SHOWORDER", DbType.String, showOrderA);
                    db.AddInParameter(dbCommand, "SKID", DbType.String, refSKId);
					db.ExecuteNonQuery(dbCommand, dbTrans);
					if(db.ExecuteNonQuery(dbCommand, dbTrans)==0)
					{
						throw new Exception("相邻分类已不存在");
					}

					// Both updates become visible together only at commit; the log is written
					// after commit, so a rolled-back move leaves no log entry.
					dbTrans.Commit();

					//更新日志**************************************
					Log.Write("WM_SUPPLIERKIND","供应商分类",Log.LogType.Mod,"移动供应商分类["+curSKId+"]");
					//更新日志**************************************
				}
				catch(Exception err)
				{
					dbTrans.Rollback();
					operateResult.ERROR = err.Message;
				}
			}
			return operateResult;
		}

        /// <summary>
        /// 【WS_IN】
        /// 删除供应商分类中的某个类
        /// </summary>
		public OperateResult Delete(XmlDocument xmlDom)
		{
			OperateResult operateResult = new OperateResult();
			Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
			using(DbConnection dbConn = db.CreateConnection())
			{
				// skId is read before the try, so a missing SKID element throws out of the method
				// instead of being reported in ERROR; the using block still disposes the
				// connection.
				string skId = xmlDom.SelectSingleNode("//SKID").InnerText.Trim();

				dbConn.Open();
				DbTransaction dbTrans = dbConn.BeginTransaction();
				
				try
				{
					//判断该分类是否含有子分类
					if(HasChildren(skId,db,dbTrans))
					{
						// Deletion is refused while any row names this category as its PARENTID,
						// so children must be removed first.
						throw new Exception("该分类下包含子分类，请先删除。");
					}

                    //判断该分类下时候存在供应商
					string cmdText = "SELECT GUID FROM WM_SUPPLIER WHERE SKID="+SqlHelper.Parameter("SKID",SolvarixDB.Business);
					DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
					db.AddInParameter(dbCommand, "SKID", DbType.String, skId);
					// ExecuteScalar returns the first GUID found or null; any non-empty value
					// means at least one supplier still belongs to the category.
					if(Convert.ToString(db.ExecuteScalar(dbCommand, dbTrans))!="")
					{
						throw new Exception("该分类下存在供应商，不能删除。");
					}
					//删除该分类
					cmdText = "DELETE  FROM WM_SUPPLIERKIND WHERE SKID="+SqlHelper.Parameter("SKID",SolvarixDB.Business);
					dbCommand = db.GetSqlStringCommand(cmdText);
					db.AddInParameter(dbCommand, "SKID", DbType.String, skId);
					db.ExecuteNonQuery(dbCommand, dbTrans);

					// The log entry is written only after the delete is committed.
					dbTrans.Commit();

					//更新日志**************************************
					Log.Write("WM_SUPPLIERKIND","供应商分类",Log.LogType.Del,"删除供应商分类["+skId+"]");
					//更新日志**************************************
				}
				catch(Exception err)
				{
					dbTrans.Rollback();
					operateResult.ERROR = err.Message;
				}
			}
			return operateResult;
		}
        
		/// <summary>
        /// 【WS_IN】
        /// 新增供应商分类
		/// </summary>
        public OperateResult Add(XmlDocument xmlDom)
		{
			OperateResult operateResult = new OperateResult();
			Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
			using(DbConnection dbConn = db.CreateConnection())
			{
				dbConn.Open();
				DbTransaction dbTrans = dbConn.BeginTransaction();
				try
				{
					// All four elements ID, NAME, PID and REMARK must be present; a PID of "-1"
					// creates a top-level category.
					string id = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
					string name = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                    string parentId = xmlDom.SelectSingleNode("//PID").InnerText.Trim();
                    string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();

                    // Exists upper-cases the new id before matching it against dbo.kyupper(SKID),
                    // and its result decides whether the id is taken.
                    if(Exists(id,db,dbTrans))
                    {
                        throw new Exception("该分类编号已存在。");
                    }

                    //检查分类名重复性
                    string cmdText = "SELECT SKID FROM WM_SUPPLIERKIND WHERE PARENTID=" + SqlHelper.Parameter("PARENTID", SolvarixDB.Business)
                        + " AND SKNAME =" + SqlHelper.Parameter("SKNAME", SolvarixDB.Business);
                    // Names need only be unique among siblings with the same PARENTID; the same
                    // name under a different parent passes this check.
                    DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbCommand, "PARENTID", DbType.String, parentId);
                    db.AddInParameter(dbCommand, "SKNAME", DbType.String, name);
                    if (Convert.ToString(db.ExecuteScalar(dbCommand, dbTrans)) != "")
                    {
                        throw new Exception("该分类名称已存在。");
                    }

                    //上级分类不是－1表示该分类存在父类
					if (parentId != "-1")
					{	//检查父类是否存在
                        // A non-root parent must already be in the table; "-1" skips this check.
                        if (!Exists(parentId, db, dbTrans))
						{
							throw new Exception("上级分类已不存在。");
						}
					}

                    //检查子模块是里是否存在供应商或者配置为在末级下添加供应商或者本级分类下面不存在供应商可以添加子分类
                    cmdText = "SELECT GUID FROM WM_SUPPLIER WHERE SKID=" + SqlHelper.Parameter("SKID", SolvarixDB.Business);
					dbCommand = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbCommand, "SKID", DbType.String, parentId);

					// The category is added when the parent has no suppliers, or when
					// SupplierWithEndSort is 0 whatever the parent holds. Only a non-zero setting
					// combined with suppliers on the parent blocks it. For a top-level add, the
					// supplier lookup uses SKID "-1".
					if(Convert.ToString(db.ExecuteScalar(dbCommand, dbTrans))==""||SysConfig.Parameters.SupplierWithEndSort==0)
					{
						//添加分类
						int showOrder = GenerateOrder(db,dbTrans);
                        // GenerateOrder runs inside the same transaction, so the new row gets
                        // MAX(SHOWORDER)+1 over the whole table, not just its siblings; for
                        // example, a maximum of 7 gives 8.
                        cmdText = "INSERT INTO  WM_SUPPLIERKIND(SKID,SKNAME,PARENTID,SHOWORDER,REMARK) VALUES("
                            + SqlHelper.Parameter("SKID", SolvarixDB.Business) + ","
                            + SqlHelper.Parameter("SKNAME", SolvarixDB.Business) + ","
                            + SqlHelper.Parameter("PARENTID", SolvarixDB.Business) + ","
                            + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
                            + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";
						dbCommand = db.GetSqlStringCommand(cmdText);
						db.AddInParameter(dbCommand, "SKID", DbType.String, id);
						db.AddInParameter(dbCommand, "PARENTID", DbType.String, parentId);
						db.AddInParameter(dbCommand, "SKNAME", DbType.String, name);
						db.AddInParameter(dbCommand, "REMARK", DbType.String, remark);
						db.AddInParameter(dbCommand, "SHOWORDER", DbType.String, showOrder);
						db.ExecuteNonQuery(dbCommand, dbTrans);
						// Commit comes before the log entry, so a failed insert leaves neither a
						// row nor a log entry.
						dbTrans.Commit();
						//更新日志**************************************
						Log.Write("WM_SUPPLIERKIND","供应商分类",Log.LogType.Add,"添加供应商分类["+name+"("+id+")]");
						//更新日志**************************************
					}
					else
					{
						throw new Exception("系统参数设置为只能在最末级分类下添加供应商，此分类下已有供应商，不能再创建子分类。");
					}
				}
				catch(Exception err)
				{
					dbTrans.Rollback();
					operateResult.ERROR = err.Message;
				}
			}
			return operateResult;		
		}

        /// <summary>
        /// 【WS_IN】
        /// 更新供应商分类
        /// </summary>
		public OperateResult Update(XmlDocument xmlDom)
		{
			OperateResult operateResult = new OperateResult();
			Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
			using(DbConnection dbConn = db.CreateConnection())
			{
				dbConn.Open();
				DbTransaction dbTrans = dbConn.BeginTransaction();
				try
				{
					// PID is used only in the sibling-name check below; PARENTID itself is not
					// updated, so this method cannot move a category under another parent.
					string id = xmlDom.SelectSingleNode("//ID").InnerText.Trim();
					string name = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
					string parentId = xmlDom.SelectSingleNode("//PID").InnerText.Trim();
					string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();

                    //检查分类名重复性
                    string cmdText = "SELECT SKID FROM WM_SUPPLIERKIND WHERE PARENTID=" + SqlHelper.Parameter("PARENTID", SolvarixDB.Business)
                        + " AND SKNAME =" + SqlHelper.Parameter("SKNAME", SolvarixDB.Business)
                        + " AND SKID <>" + SqlHelper.Parameter("SKID", SolvarixDB.Business);
                    // Excluding the row's own SKID lets a record be saved with its name unchanged,
                    // while still blocking a name already used by a sibling.
                    DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbCommand, "SKID", DbType.String, id);
                    db.AddInParameter(dbCommand, "PARENTID", DbType.String, parentId);
                    db.AddInParameter(dbCommand, "SKNAME", DbType.String, name);

                    if (Convert.ToString(db.ExecuteScalar(dbCommand, dbTrans)) == "")
                    {
                        cmdText = "UPDATE WM_SUPPLIERKIND SET SKNAME =" + SqlHelper.Parameter("SKNAME", SolvarixDB.Business)
                            + ", REMARK =" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                            + " WHERE SKID =" + SqlHelper.Parameter("SKID", SolvarixDB.Business);
                        dbCommand = db.GetSqlStringCommand(cmdText);
                        db.AddInParameter(dbCommand, "SKID", DbType.String, id);
                        db.AddInParameter(dbCommand, "REMARK", DbType.String, remark);
                        db.AddInParameter(dbCommand, "SKNAME", DbType.String, name);
                        // Exactly one affected row confirms the id still exists; any other count
                        // raises an error, and the catch rolls back.
                        if (db.ExecuteNonQuery(dbCommand, dbTrans) == 1)
                        {
                            //提交事务
                            dbTrans.Commit();
                            //更新日志**************************************
                            Log.Write("WM_SUPPLIERKIND", "供应商分类", Log.LogType.Mod, "更新供应商分类[" + name + "(" + id + ")]");
                            //更新日志**************************************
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
				catch(Exception err)
				{
					dbTrans.Rollback();
					operateResult.ERROR = err.Message;
				}
			}
			return operateResult;
		}
		#endregion

		#region 辅助方法
		/// <summary>
		/// 获取下一个显示顺序
		/// </summary>
		 public static int GenerateOrder(Database db,DbTransaction dbtrans)
		 {
			 // Produces the next display number for a new category and is meant to run on the
			 // caller's transaction.
			 int order;
			 try
			 {
				 string cmdText  ="SELECT MAX(SHOWORDER) FROM WM_SUPPLIERKIND";
				 DbCommand dbCommand =db.GetSqlStringCommand(cmdText);
				 string showOrder = Convert.ToString(db.ExecuteScalar(dbCommand,dbtrans));
				 // An empty table makes MAX return NULL, which Convert.ToString turns into "", so
				 // numbering starts at 1.
				 if(showOrder=="")
				 {
					 order=1;
				 }
				 else
				 {
					 order=1+Convert.ToInt32(showOrder);
				 }
			 }
			 catch (Exception)
			 {
				 // Any failure is replaced by a fixed message, including a SHOWORDER value that
				 // Convert.ToInt32 cannot parse. The caller's catch then rolls back its
				 // transaction.
				 throw new Exception("生成显示顺序编号时发生异常");
			 }
		 	return order;
		 }
		#endregion

		#region 同事务版本
		/// <summary>
		/// Checks whether any row has PARENTID equal to id, inside the caller's transaction, so it
		/// sees changes made earlier in that transaction.
		/// </summary>
		public bool HasChildren(string id,Database db,DbTransaction dbtrans)
		{
			try
			{
				string cmdText = "SELECT PARENTID FROM WM_SUPPLIERKIND WHERE PARENTID="+SqlHelper.Parameter("PARENTID",SolvarixDB.Business);
				DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
				db.AddInParameter(dbCommand, "PARENTID", DbType.String, id);
				string sa = Convert.ToString(db.ExecuteScalar(dbCommand,dbtrans));
				// ExecuteScalar gives the first matching PARENTID or null, and Convert.ToString
				// maps null to "", which means no children.
				if(sa=="")
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			catch(Exception)
			{
				// The underlying error is discarded; callers see only this fixed message.
				throw new Exception("判断供应商分类是否存在子分类时发生异常。");			
			}
		}
        #endregion

        #region 独立事务版本

		/// <summary>
		/// Performs the same test as the transactional overload, but through a new Database and
		/// without a transaction, for callers outside a write.
		/// </summary>
		public bool HasChildren(string id)
		{
			try
			{
				Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
				string cmdText = "SELECT PARENTID FROM WM_SUPPLIERKIND WHERE PARENTID="+SqlHelper.Parameter("PARENTID",SolvarixDB.Business);
				DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
				db.AddInParameter(dbCommand, "PARENTID", DbType.String, id);
				string sa = Convert.ToString(db.ExecuteScalar(dbCommand));
				if(sa=="")
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			catch(Exception)
			{
				throw new Exception("判断供应商分类是否存在子分类时发生异常。");			
			}
		}
        #endregion

        #region 同事务用法

        /// <summary>
        /// Reports whether a category id is present, within the caller's transaction.
        /// </summary>
        public bool Exists(string id, Database db, DbTransaction dbtrans)
        {
            try
            {
                // The root marker "-1" counts as existing without a query, so parent checks accept
                // top-level categories.
                if (id == "-1")
                {
                    return true;
                }
                string cmdText = "SELECT PARENTID FROM WM_SUPPLIERKIND WHERE dbo.kyupper(SKID)=" + SqlHelper.Parameter("SKID", SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                // The id is upper-cased before it is compared with dbo.kyupper(SKID).
                db.AddInParameter(dbCommand, "SKID", DbType.String, id.ToUpper());
                string sa = Convert.ToString(db.ExecuteScalar(dbCommand, dbtrans));
                if (sa == "")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Any query failure is rethrown with this fixed message, which the calling write
                // method rolls back on.
                throw new Exception("判断供应商分类是否存在时发生异常。");
            }
        }
        #endregion

        #region 独立事务用法

        /// <summary>
        /// Performs the same check as the transactional overload on its own connection; the
        /// database is created outside the try, so a factory error propagates without the fixed
        /// message.
        /// </summary>
        public bool Exists(string id)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                if (id == "-1")
                {
                    return true;
                }
                string cmdText = "SELECT PARENTID FROM WM_SUPPLIERKIND WHERE dbo.kyupper(SKID)=" + SqlHelper.Parameter("SKID", SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCommand, "SKID", DbType.String, id.ToUpper());
                // A null result from ExecuteScalar becomes "", which is read as "not found".
                string sa = Convert.ToString(db.ExecuteScalar(dbCommand));
                if (sa == "")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                throw new Exception("判断供应商分类是否存在时发生异常。");
            }
        }

        #endregion
	}

	#endregion
    
}
