/*
 * Create, read, update and delete operations on the WM_CONTRACTBASE table, whose rows form a tree
 * through PARENTGUID. Each public method reads its inputs by element name from an XmlDocument,
 * runs one parameterised statement against the business database and returns an OperateResult. No
 * exception leaves these methods: any failure, including a missing input element, is caught and
 * its message is stored in ERROR. Only GetAll and Get fill XML, and only AddItem writes a log
 * entry; the methods share no state.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.Web.UI;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.Bll.Frame;

namespace Solvarix.SyncPlant.MIS.Bll.WM.ContractPack
{
    /// <summary>
    /// 合同预设分类项业务逻辑层
    /// </summary>
    public class ContractBase
    {
        /// <summary>
        /// 查询全部分类项
        /// </summary>
        /// <param name="xmlDoc">查询条件</param>
        /// <returns></returns>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult oeResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                // "//PARENTGUID" takes the first element of that name anywhere in the document; if
                // there is none, the null result throws here and the caller gets the message in
                // ERROR.
                string strWhere = xmlDoc.SelectSingleNode("//PARENTGUID").InnerText.Trim();

                // The placeholder comes from SqlHelper.Parameter with the same name that
                // AddInParameter uses below, so the two names must stay in step. Only direct
                // children of the given parent match, not deeper descendants.
                string sql = "SELECT GUID,PARENTGUID,ITEMNAME FROM WM_CONTRACTBASE WHERE PARENTGUID=" + SqlHelper.Parameter("PARENTGUID", SolvarixDB.Business);

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "PARENTGUID", DbType.String, strWhere);

                oeResult.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd),"R");
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; XML is left unset on failure.
                oeResult.ERROR = ex.Message;
            }

            return oeResult;
        }

        /// <summary>
        /// 查询一条分类项
        /// </summary>
        /// <param name="xmlDoc">查询条件</param>
        /// <returns></returns>
        public OperateResult Get(XmlDocument xmlDoc)
        {
            OperateResult oeResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                // Matches on the key column, so at most one row is expected when keys come from
                // AddItem.
                string strWhere = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                string sql = "SELECT GUID,PARENTGUID,ITEMNAME FROM WM_CONTRACTBASE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, strWhere);

                oeResult.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                oeResult.ERROR = ex.Message;
            }

            return oeResult;
        }

        /// <summary>
        /// 添加一个分类项
        /// </summary>
        /// <param name="xmlDoc">插入条件</param>
        /// <returns></returns>
        public OperateResult AddItem(XmlDocument xmlDoc)
        {
            OperateResult oeResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                string strParentGuid = xmlDoc.SelectSingleNode("//PARENTGUID").InnerText.Trim();

                //获取自动生成的Guid
                string strGuid = Guid.NewGuid().ToString("N").ToUpper();

                string strItemName = xmlDoc.SelectSingleNode("//ITEMNAME").InnerText.Trim();

                // The new key is generated here rather than read from input: 32 upper-case hex
                // digits with no hyphens. It is not returned to the caller, because XML is never
                // set by this method.
                string sql = "INSERT INTO WM_CONTRACTBASE(GUID,PARENTGUID,ITEMNAME) VALUES(" + 
                    SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," +
                    SqlHelper.Parameter("PARENTGUID", SolvarixDB.Business) + "," +
                    SqlHelper.Parameter("ITEMNAME", SolvarixDB.Business) + ")";

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, strGuid);
                db.AddInParameter(cmd, "PARENTGUID", DbType.String, strParentGuid);
                db.AddInParameter(cmd, "ITEMNAME", DbType.String, strItemName);

                db.ExecuteNonQuery(cmd);

                // The log entry is written only after the insert succeeds; a failed insert jumps
                // to the catch and logs nothing.
                Log.Write("[WM_CONTRACTBASE]", "采购合同预设", Log.LogType.增加, "添加采购合同预设分类项[" + strGuid + "]");
            }
            catch (Exception ex)
            {
                oeResult.ERROR = ex.Message;
            }

            return oeResult;
        }

        /// <summary>
        /// 更新一个分类项
        /// </summary>
        /// <param name="xmlDoc">更新条件</param>
        /// <returns></returns>
        public OperateResult UpdateItem(XmlDocument xmlDoc)
        {
            OperateResult oeResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                string strGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                string strItemName = xmlDoc.SelectSingleNode("//ITEMNAME").InnerText.Trim();

                string sql = "UPDATE WM_CONTRACTBASE SET" +
                    " ITEMNAME=" + SqlHelper.Parameter("ITEMNAME", SolvarixDB.Business) + 
                    " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, strGuid);
                db.AddInParameter(cmd, "ITEMNAME", DbType.String, strItemName);

                // The affected row count is not checked, so an unknown GUID updates nothing and
                // still returns no ERROR.
                db.ExecuteNonQuery(cmd);
            }
            catch (Exception ex)
            {
                oeResult.ERROR = ex.Message;
            }

            return oeResult;
        }

        /// <summary>
        /// 删除一个分类项
        /// </summary>
        /// <param name="xmlDoc">删除条件</param>
        /// <returns></returns>
        public OperateResult DeleteItem(XmlDocument xmlDoc)
        {
            OperateResult oeResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                string strGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                string sql = "DELETE WM_CONTRACTBASE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, strGuid);

                // Only the row with this key is removed; rows whose PARENTGUID refers to it are
                // left as they are by this statement. An unknown GUID removes nothing and is not
                // reported as an error.
                db.ExecuteNonQuery(cmd);
            }
            catch (Exception ex)
            {
                oeResult.ERROR = ex.Message;
            }

            return oeResult;
        }
    }
}
