/*
 * Maintains the configurable in/out business types stored in WM_OTHERBILLTYPE by listing, adding,
 * updating and deleting rows. Each method creates its own Business database and runs its
 * statements without a shared transaction. Failures are reported through OperateResult.ERROR
 * instead of being thrown. Add and Update reject a TYPENAME that already exists with the same
 * IOFLAG. Delete skips any type that a bill in WM_IOBILL still references as CHILDTYPE, and names
 * it through GetOrderID. Get and Delete are static, while Add and Update need an instance.
 */
using System;
using System.Data;
using System.Data.Common;

using Solvarix.SyncPlant.Bll.Frame;
using Solvarix.SyncPlant.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using System.Xml;
namespace Solvarix.SyncPlant.MIS.Bll.WM.SysConfig
{
    /// <summary>
    /// 物资业务类型设置
    /// </summary>
    public class OtherBillType
    {
        /// <summary>
        /// 获取其它出入库类型
        /// </summary>
        /// <returns>xml</returns>
        public static OperateResult Get()
        {
            OperateResult orest = new OperateResult();
            // The database object is created outside the try, so a failure there propagates as an
            // exception rather than filling ERROR.
            Database myDb = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string strSql;
                // BILLSAMPLE is a computed column holding a single space in every row; no stored
                // value backs it.
                strSql = "SELECT GUID,IOFLAG,TYPENAME,REMARK,AUTOCODE,PREFIX,DATEFORMAT,CONCAT,RUNNINGNOLEN,' ' AS BILLSAMPLE FROM WM_OTHERBILLTYPE";
                DbCommand myCmd = myDb.GetSqlStringCommand(strSql);
                DataSet ds = myDb.ExecuteDataSet(myCmd);
                orest.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception e)
            {
                orest.ERROR = e.Message;
            }
            return orest;

        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="xmlDoc">GuidList：逗号分隔的类型GUID。</param>
        public static OperateResult Delete(XmlDocument xmlDoc)
        {
            OperateResult opResult = new OperateResult();
            Database myDb = DatabaseFactory.CreateDatabase(SolvarixDB.Business);


            try
            {
                DbCommand myCmd;
                // A missing GuidList node makes childTypes null, and the resulting exception is
                // caught into ERROR.
                XmlElement childTypes = (XmlElement)xmlDoc.SelectSingleNode("//GuidList");
                string guidlist = childTypes.InnerText.Trim();
                // Pieces are not trimmed, so a space after a comma becomes part of the GUID being
                // compared. Each GUID is checked and deleted on its own without a transaction, so
                // types deleted before a later failure stay deleted. Example: "A,B" with B
                // referenced deletes A and reports B.
                foreach (string guid in guidlist.Split(','))
                {
                    string strSql = "SELECT CHILDTYPE FROM WM_IOBILL WHERE CHILDTYPE=" + SqlHelper.Parameter("P1", SolvarixDB.Business); ;
                    myCmd = myDb.GetSqlStringCommand(strSql);

                    myDb.AddInParameter(myCmd, "p1", DbType.String, guid);
                    // Null means no bill row carries this GUID as CHILDTYPE, so the type is unused
                    // and may be removed.
                    if (myDb.ExecuteScalar(myCmd) == null)
                    {
                        strSql = "DELETE WM_OTHERBILLTYPE WHERE GUID =" + SqlHelper.Parameter("P1", SolvarixDB.Business);

                        myCmd = myDb.GetSqlStringCommand(strSql);
                        myDb.AddInParameter(myCmd, "p1", DbType.String, guid);

                        myDb.ExecuteNonQuery(myCmd);
                        // A log entry is written only after the delete statement has run; a
                        // referenced type logs nothing.
                        Log.Write("WM_OTHERBILLTYPE", "物资其它出入库类型", Log.LogType.Delete, "删除其它出入库类型" + guid);
                    }
                    else
                    {
                        // ERROR is overwritten for each referenced GUID, so when several are
                        // referenced only the last one's name is returned. The unreferenced ones
                        // are still deleted.
                        opResult.ERROR = "类型：" + GetOrderID(guid) + " 已被引用，不能删除。";
                    }
                }
            }
            catch (Exception e)
            {
                opResult.ERROR = e.Message;
            }
            return opResult;
        }

        /// <summary>
        /// 添加 
        /// </summary>
        /// <param name="xmlDoc">
        /// IOFLAG：0入库 1出库。
        /// Name：类型名，最经典的有领料出库，采购入库，其它入库，其它出库四种。
        /// Remark：备注。
        /// AUTOCODE：是否自动编码流水号根据下面的PREFIX，DATEFORMAT，CONCAT的定义进行编码，但是不允许用户修改，软件实现方式代码实现，因为有年月日格式化等。
        /// PREFIX：流水号前缀，自动编码时用户的输入。
        /// DATEFORMAT：日期格式化字符，自动编码时用户的输入。
        /// CONCAT：流水号是否连续，自动编码时用户的输入。
        /// RUNNINGNOLEN：流水号位数，3到8位，自动编码时用户的输入，为空时前缀、日期格式、连续标志均保存为NULL。
        /// </param>
        public OperateResult Add(XmlDocument xmlDoc)
        {
            OperateResult opResult = new OperateResult();
            Database myDb = DatabaseFactory.CreateDatabase(SolvarixDB.Business);


            try
            {
                DbCommand myCmd;
                // The new key is a fresh GUID in "N" format, which is 32 hex digits without
                // hyphens, upper-cased.
                string guid = System.Guid.NewGuid().ToString("N").ToUpper();
                string atypeName =xmlDoc.SelectSingleNode("//Name").InnerText.Trim();
                string aRemark = xmlDoc.SelectSingleNode("//Remark").InnerText.Trim();
                string atypeIOFlag =xmlDoc.SelectSingleNode("//IOFLAG").InnerText.Trim();
                // Uniqueness is by name and direction together: the same TYPENAME may exist once
                // with IOFLAG 0 and once with IOFLAG 1.
                string strSql = "SELECT GUID FROM WM_OTHERBILLTYPE WHERE TYPENAME=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND IOFLAG=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
                myCmd = myDb.GetSqlStringCommand(strSql);

                myDb.AddInParameter(myCmd, "p1", DbType.String, atypeName);
                myDb.AddInParameter(myCmd, "p2", DbType.String, atypeIOFlag);

                if (myDb.ExecuteScalar(myCmd) == null)
                {
                    // The coding fields are read only after the duplicate check passes, so a
                    // missing node fails only when an insert is attempted.
                    string Autocode =xmlDoc.SelectSingleNode("//AUTOCODE").InnerText.Trim();
                    string aPrefix = xmlDoc.SelectSingleNode("//PREFIX").InnerText.Trim();
                    string aDateFormat =xmlDoc.SelectSingleNode("//DATEFORMAT").InnerText.Trim();
                    string aConcat =xmlDoc.SelectSingleNode("//CONCAT").InnerText.Trim();
                    string aRunningNoLen =xmlDoc.SelectSingleNode("//RUNNINGNOLEN").InnerText.Trim();
                    
                    strSql = "INSERT INTO WM_OTHERBILLTYPE (GUID,IOFLAG,TYPENAME,REMARK,AUTOCODE,PREFIX,DATEFORMAT,CONCAT,RUNNINGNOLEN) "
                        + " VALUES (" + SqlHelper.Parameter("p1", SolvarixDB.Business) + "," + SqlHelper.Parameter("p2", SolvarixDB.Business) + "," + SqlHelper.Parameter("p3", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("p4", SolvarixDB.Business) + "," + SqlHelper.Parameter("p5", SolvarixDB.Business)
                        + "," + SqlHelper.Parameter("p6", SolvarixDB.Business) + "," + SqlHelper.Parameter("p7", SolvarixDB.Business) + "," + SqlHelper.Parameter("p8", SolvarixDB.Business) + "," + SqlHelper.Parameter("p9", SolvarixDB.Business) + ")";

                    myCmd = myDb.GetSqlStringCommand(strSql);

                    myDb.AddInParameter(myCmd, "p1", DbType.String, guid);
                    myDb.AddInParameter(myCmd, "p2", DbType.String, atypeIOFlag);
                    myDb.AddInParameter(myCmd, "p3", DbType.String, atypeName);
                    myDb.AddInParameter(myCmd, "p4", DbType.String, aRemark);
                    myDb.AddInParameter(myCmd, "p5", DbType.String, Autocode);
                    // When RUNNINGNOLEN is empty, the prefix, date format and concat flag are
                    // stored as null whatever was sent, while AUTOCODE is stored as given. With a
                    // length such as 4, all three are kept.
                    myDb.AddInParameter(myCmd, "p6", DbType.String, string.IsNullOrEmpty(aRunningNoLen) ? null : aPrefix);
                    myDb.AddInParameter(myCmd, "p7", DbType.String, string.IsNullOrEmpty(aRunningNoLen) ? null : aDateFormat);
                    myDb.AddInParameter(myCmd, "p8", DbType.String, string.IsNullOrEmpty(aRunningNoLen) ? null : aConcat);
                    // RUNNINGNOLEN itself goes in as DBNull.Value when empty, so the column is
                    // null rather than an empty string.
                    if (!string.IsNullOrEmpty(aRunningNoLen))
                        myDb.AddInParameter(myCmd, "p9", DbType.String, aRunningNoLen);
                    else
                        myDb.AddInParameter(myCmd, "p9", DbType.String, DBNull.Value);
                    myDb.ExecuteNonQuery(myCmd);
                    // The generated GUID is returned so the caller can refer to the new row.
                    opResult.GUID = guid;
                    Log.Write("WM_OTHERBILLTYPE", "物资其它出入库类型", Log.LogType.Add, "添加其它出入库类型" + atypeName + "(" + guid + ")");
                }
                else
                    opResult.ERROR = "该类型已存在。";
            }
            catch (Exception e)
            {
                opResult.ERROR = e.Message;
            }
            return opResult;
        }

        /// <summary>
        /// 修改 
        /// </summary>
        /// <param name="xmlDoc">
        /// Guid：类型GUID。
        /// IOFLAG：0入库 1出库。
        /// Name：类型名，最经典的有领料出库，采购入库，其它入库，其它出库四种。
        /// Remark：备注。
        /// AUTOCODE：是否自动编码流水号根据下面的PREFIX，DATEFORMAT，CONCAT的定义进行编码，但是不允许用户修改，软件实现方式代码实现，因为有年月日格式化等。
        /// PREFIX：流水号前缀，自动编码时用户的输入。
        /// DATEFORMAT：日期格式化字符，自动编码时用户的输入。
        /// CONCAT：流水号是否连续，自动编码时用户的输入。
        /// RUNNINGNOLEN：流水号位数，3到8位，自动编码时用户的输入，为空时前缀、日期格式、连续标志均保存为NULL。
        /// </param>
        public OperateResult Update(XmlDocument xmlDoc)
        {
            OperateResult opResult = new OperateResult();
            Database myDb = DatabaseFactory.CreateDatabase(SolvarixDB.Business);


            try
            {
                DbCommand myCmd;
                string guid = xmlDoc.SelectSingleNode("//Guid").InnerText.Trim();
                string atypeName =xmlDoc.SelectSingleNode("//Name").InnerText.Trim();
                string aRemark = xmlDoc.SelectSingleNode("//Remark").InnerText.Trim();
                string atypeIOFlag =xmlDoc.SelectSingleNode("//IOFLAG").InnerText.Trim();

                // Excluding the row's own GUID lets a type be saved under its current name and
                // direction without being reported as a duplicate. Another row with the same pair
                // still blocks the update.
                string strSql = "SELECT GUID FROM WM_OTHERBILLTYPE WHERE TYPENAME=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND IOFLAG=" + SqlHelper.Parameter("p2", SolvarixDB.Business) + " AND GUID<>" + SqlHelper.Parameter("p3", SolvarixDB.Business);
                myCmd = myDb.GetSqlStringCommand(strSql);

                myDb.AddInParameter(myCmd, "p1", DbType.String, atypeName);
                myDb.AddInParameter(myCmd, "p2", DbType.String, atypeIOFlag);
                myDb.AddInParameter(myCmd, "p3", DbType.String, guid);

                if (myDb.ExecuteScalar(myCmd) == null)
                {
                    string Autocode = xmlDoc.SelectSingleNode("//AUTOCODE").InnerText.Trim();
                    string aPrefix =xmlDoc.SelectSingleNode("//PREFIX").InnerText.Trim();
                    string aDateFormat =xmlDoc.SelectSingleNode("//DATEFORMAT").InnerText.Trim();
                    string aConcat = xmlDoc.SelectSingleNode("//CONCAT").InnerText.Trim();
                    string aRunningNoLen =xmlDoc.SelectSingleNode("//RUNNINGNOLEN").InnerText.Trim();
                    strSql = "UPDATE WM_OTHERBILLTYPE SET IOFLAG=" + SqlHelper.Parameter("p2", SolvarixDB.Business) + ", TYPENAME =" + SqlHelper.Parameter("p3", SolvarixDB.Business) + ", REMARK =" + SqlHelper.Parameter("p4", SolvarixDB.Business) +", AUTOCODE ="
                    + SqlHelper.Parameter("p5", SolvarixDB.Business) + ", PREFIX =" + SqlHelper.Parameter("p6", SolvarixDB.Business) + ", DATEFORMAT =" + SqlHelper.Parameter("p7", SolvarixDB.Business) + ", CONCAT =" +
                    SqlHelper.Parameter("p8", SolvarixDB.Business) + ", RUNNINGNOLEN =" + SqlHelper.Parameter("p9", SolvarixDB.Business) + " WHERE GUID =" + SqlHelper.Parameter("p1", SolvarixDB.Business);

                    myCmd = myDb.GetSqlStringCommand(strSql);

                    myDb.AddInParameter(myCmd, "p1", DbType.String, guid);
                    myDb.AddInParameter(myCmd, "p2", DbType.String, atypeIOFlag);
                    myDb.AddInParameter(myCmd, "p3", DbType.String, atypeName);
                    myDb.AddInParameter(myCmd, "p4", DbType.String, aRemark);
                    myDb.AddInParameter(myCmd, "p5", DbType.String, Autocode);
                    // Same rule as Add: an empty RUNNINGNOLEN clears the prefix, date format and
                    // concat flag to null.
                    myDb.AddInParameter(myCmd, "p6", DbType.String, string.IsNullOrEmpty(aRunningNoLen) ? null : aPrefix);
                    myDb.AddInParameter(myCmd, "p7", DbType.String, string.IsNullOrEmpty(aRunningNoLen) ? null : aDateFormat);
                    myDb.AddInParameter(myCmd, "p8", DbType.String, string.IsNullOrEmpty(aRunningNoLen) ? null : aConcat);
                    // Unlike Add, the trimmed text is passed as is, so an empty RUNNINGNOLEN is
                    // sent as an empty string.
                    myDb.AddInParameter(myCmd, "p9", DbType.String, aRunningNoLen);

                    // An unknown GUID updates no row and still returns that GUID with no ERROR,
                    // since the affected row count is not checked.
                    myDb.ExecuteNonQuery(myCmd);
                    opResult.GUID = guid;
                }
                else
                    opResult.ERROR = "该类型已存在。";
            }
            catch (Exception e)
            {
                opResult.ERROR = e.Message;
            }
            return opResult;
        }

        /// <summary>
        /// Looks up the TYPENAME for a type GUID so Delete can name the blocked type. It uses its
        /// own database object and lets any exception reach Delete's catch.
        /// </summary>
        private static string GetOrderID(string aGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = @"SELECT TYPENAME FROM WM_OTHERBILLTYPE
                            WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "BILLGUID", DbType.String, aGuid);
            object obj = db.ExecuteScalar(dbCmd);
            // A missing row and an empty TYPENAME both yield the fixed text 没找到。 in place of a
            // name.
            if (obj != null && obj.ToString() != "")
                return obj.ToString();
            else
                return "没找到。";
        }
    }


}
