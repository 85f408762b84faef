/*
 * Manages plan-price adjustment bills. Each bill is one header row in WM_PRICEADJUSTMENT plus
 * detail rows in WM_PRICEADJUSTDETAIL, and both are read and written through XML documents. GetAll
 * returns a Data document with MASTER and MATS parts, the same element names that Add and Update
 * look up when saving. SaveBill dispatches on CMDTYPE to Add, Update or Confirm; Add inserts and
 * Update replaces detail rows inside a caller's transaction, while Delete, SaveBill and Confirm
 * open their own. Confirm marks a bill confirmed and pushes the latest confirmed price of each
 * material into WM_MATCODE, WM_IOBILLDETAIL and WM_MATSTOCK.
 */
using System;
using System.Xml;
using Solvarix.Common;
using System.Xml.Serialization;
using Solvarix.SyncPlant.Bll.Frame;
using System.Data;

using Solvarix.SyncPlant.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;

namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    /// 计划价调整单
    /// </summary>
    public class PriceAdjustment : BillType
    {
        /// <summary>
        /// Fixed values supplied to the BillType base through its overridable properties: the bill
        /// code, the header table name and the column name BillID.
        /// </summary>
        protected override string BillID
        {
            get { return "TJD"; }
        }

        protected override string TypeTable
        {
            get { return "WM_PRICEADJUSTMENT"; }
        }

        protected override string TableField
        {
            get { return "BillID"; }
        }
        /// <summary>
        /// 单据全部信息[根据GUID]
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                // Only the first GUID element anywhere in the request is used; if there is none,
                // InnerText throws and the catch below returns the message in ERROR.
                string sGUID = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DataSet dsBill = GetBillInfo(sGUID);
                DataSet dsMat = GetBillMaterials(sGUID);
                XmlDocument xmlBill = new XmlDocument();
                XmlDocument xmlMat = new XmlDocument();
                // The XPath lookups below expect header rows as MASTER elements under Root and
                // detail rows as R elements under MATS.
                xmlBill.LoadXml(DataSetCast.DataSetToXml(dsBill, "MASTER", "Root"));
                xmlMat.LoadXml(DataSetCast.DataSetToXml(dsMat, "R", "MATS"));

                XmlDocument xmlTemp = new XmlDocument();
                XmlElement xeRoot = xmlTemp.CreateElement("Data");
                xmlTemp.AppendChild(xeRoot);
                // Only the first header row is taken; if the GUID matched no bill this returns
                // null, the OuterXml call throws, and the message ends up in ERROR.
                XmlNode xnMaster = xmlBill.SelectSingleNode("/Root/MASTER");
                XmlNode xnMats = xmlMat.SelectSingleNode("/MATS");
                // Setting InnerXml re-parses the two fragments inside xmlTemp, giving a Data root
                // that holds the MASTER element followed by the MATS element.
                xeRoot.InnerXml = xnMaster.OuterXml + xnMats.OuterXml;

                result.XML = xmlTemp.OuterXml;
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns the header row for one bill GUID, bound as a parameter whose placeholder text
        /// comes from SqlHelper.Parameter. Nothing is caught here, so database errors reach the
        /// caller; GetAll catches them.
        /// </summary>
        public DataSet GetBillInfo(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string sqlstr = @"SELECT A.* 
                                FROM WM_PRICEADJUSTMENT A 
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand command = db.GetSqlStringCommand(sqlstr);
            db.AddInParameter(command, "GUID", DbType.String, billGuid);

            DataSet ds = db.ExecuteDataSet(command);
            return ds;
        }


        /// <summary>
        /// Returns a bill's detail rows sorted by SHOWORDER, each joined with material columns from
        /// WM_MATCODE. FP1 is the average FP1 over all WM_MATSTOCK rows of the same material,
        /// rounded to 10 places. The LEFT JOIN keeps a detail row whose MGUID has no WM_MATCODE
        /// row, with the joined columns null. FP1 is null when the material has no stock rows,
        /// because AVG over no rows yields NULL.
        /// </summary>
        public DataSet GetBillMaterials(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string sqlstr = @"SELECT A.*,B.MCODE,B.MNAME,B.SPECS,B.MATERIAL,B.MAINUNIT,B.MP,B.AP,B.PP,B.PLANP,B.LSTOCKPRI,B.CSTORAGE,(SELECT round(AVG(C.FP1),10) FROM WM_MATSTOCK C WHERE C.MGUID=A.MGUID) AS FP1
                                FROM WM_PRICEADJUSTDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
            DbCommand command = db.GetSqlStringCommand(sqlstr);
            db.AddInParameter(command, "GUID", DbType.String, billGuid);
            DataSet ds = db.ExecuteDataSet(command);
            return ds;
        }


        /// <summary>
        /// 查询 计划价调整单
        /// </summary>
        /// <returns></returns>
        public static OperateResult Find(XmlDocument xmlDoc)
        {
            // Static, so it uses no instance state; it opens no transaction and only reads.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode xnYear = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode xnBeginMonth = xmlDoc.SelectSingleNode("//BMONTH");
                XmlNode xnEndMonth = xmlDoc.SelectSingleNode("//EMONTH");
                XmlNode xnState = xmlDoc.SelectSingleNode("//STATE");

                string sqlstr = @"SELECT A.*
                                FROM WM_PRICEADJUSTMENT A 
                                WHERE 1=1 ";
                // A filter is appended only when its element exists and has non-empty text. The
                // same test, negated, guards the matching AddInParameter call below, so every
                // placeholder gets its parameter. With no filters every bill is returned, ordered
                // by BILLID. Example: YEAR set with BMONTH 3 and EMONTH 6 selects that year's
                // bills whose ACCOUNTMONTH lies in 3 to 6 inclusive.
                sqlstr += xnBeginMonth == null || string.IsNullOrEmpty(xnBeginMonth.InnerText) ? "" : " AND A.ACCOUNTMONTH >=" + SqlHelper.Parameter("BMONTH", SolvarixDB.Business);
                sqlstr += xnEndMonth == null || string.IsNullOrEmpty(xnEndMonth.InnerText) ? "" : " AND A.ACCOUNTMONTH <=" + SqlHelper.Parameter("EMONTH", SolvarixDB.Business);
                sqlstr += xnYear == null || string.IsNullOrEmpty(xnYear.InnerText) ? "" : " AND A.ACCOUNTYEAR =" + SqlHelper.Parameter("YEAR", SolvarixDB.Business);
                sqlstr += xnState == null || string.IsNullOrEmpty(xnState.InnerText) ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                sqlstr += " ORDER BY A.BILLID";
                DbCommand command = db.GetSqlStringCommand(sqlstr);
                // Values are trimmed and bound as Int32. Text that cannot be used as a number
                // raises an exception inside the try, which is returned in ERROR.
                if (xnBeginMonth != null && !string.IsNullOrEmpty(xnBeginMonth.InnerText))
                    db.AddInParameter(command, "BMONTH", DbType.Int32, xnBeginMonth.InnerText.Trim());
                if (xnEndMonth != null && !string.IsNullOrEmpty(xnEndMonth.InnerText))
                    db.AddInParameter(command, "EMONTH", DbType.Int32, xnEndMonth.InnerText.Trim());
                if (xnYear != null && !string.IsNullOrEmpty(xnYear.InnerText))
                    db.AddInParameter(command, "YEAR", DbType.Int32, xnYear.InnerText.Trim());
                if (xnState != null && !string.IsNullOrEmpty(xnState.InnerText))
                    db.AddInParameter(command, "STATE", DbType.Int32, xnState.InnerText.Trim());

                DataSet ds = db.ExecuteDataSet(command);
                result.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception Err)
            {
                result.ERROR = Err.Message;
            }

            return result;
        }
        /// <summary>
        /// 根据GUID 删除 计划价调整单
        /// </summary>
        /// <returns></returns>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The state check, the header delete and the detail delete share one transaction, so a
            // failure at any step rolls back the others.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string GUID = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    //判断是否已复核
                    string sqlstr = "SELECT STATE FROM WM_PRICEADJUSTMENT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
                    DbCommand cmd = db.GetSqlStringCommand(sqlstr);
                    db.AddInParameter(cmd, "GUID", DbType.String, GUID);
                    // STATE is read inside the transaction. No row (null) means the bill is
                    // already gone. STATE 1 means Confirm has confirmed it, so it must stay. Any
                    // other value allows deletion. Either throw lands in the catch below, which
                    // records the message and rolls back.
                    Object objTemp = db.ExecuteScalar(cmd, dbTrans);
                    if (objTemp == null || objTemp.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    else if (objTemp.ToString() == "1")
                    {
                        throw new Exception("单据已确认，不能删除。");
                    }


                    sqlstr = "DELETE WM_PRICEADJUSTMENT WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
                    cmd = db.GetSqlStringCommand(sqlstr);
                    db.AddInParameter(cmd, "GUID", DbType.String, GUID);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    // Detail rows are removed on the same transaction as the header, so the commit
                    // that follows covers both.
                    DeleteBillMatereils(GUID, db, dbTrans);
                    dbTrans.Commit();
                    // Logged only after Commit, so a rolled-back delete writes no log entry.
                    Log.Write("WM_PRICEADJUSTMENT", "计划价调价单", Log.LogType.delete, "删除计划价调价单[" + GUID + "]");
                }
                catch (Exception Err)
                {
                    result.ERROR = Err.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// 删除 单据材料
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every detail row of the bill on the caller's transaction. It neither commits
            // nor catches, so a failure propagates and the caller rolls back. Delete calls it to
            // remove a bill, and Update calls it before inserting the details again.
            string sqlstr = "DELETE WM_PRICEADJUSTDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
            DbCommand cmd = db.GetSqlStringCommand(sqlstr);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// 保存 计划价调整单
        /// </summary>
        /// <returns></returns>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();
                    // CMDTYPE is compared case-insensitively against insert, update and confirm.
                    XmlNode node = xmlDoc.SelectSingleNode("//CMDTYPE");

                    // This throw happens before the inner try, so it skips the rollback and goes
                    // straight to the outer catch; the using block still disposes the connection.
                    if (node == null || string.IsNullOrEmpty(node.InnerText))
                    {
                        throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    }
                    try
                    {
                        // Add and Update run on dbTrans, so their header and detail writes commit
                        // or roll back together below.
                        if ("insert" == node.InnerText.ToLower())
                        {
                            result = Add(xmlDoc, db, dbTrans);
                        }
                        else if ("update" == node.InnerText.ToLower())
                        {
                            result = Update(xmlDoc, db, dbTrans);
                        }
                        else if ("confirm" == node.InnerText.ToLower())
                        {
                            // Confirm opens, commits or rolls back its own connection and
                            // transaction, so its writes are not part of dbTrans. A value matching
                            // none of the three branches leaves result as the fresh OperateResult
                            // created above.
                            result = Confirm(xmlDoc);
                        }

                        // Add, Update and Confirm can report failure through result.ERROR.
                        // Rethrowing it reaches the catch that rolls back dbTrans, then the outer
                        // catch, which puts the message back into ERROR.
                        if (!string.IsNullOrEmpty(result.ERROR))
                        {
                            throw new Exception(result.ERROR);
                        }

                        dbTrans.Commit();
                        // Logging follows the commit. Every command other than insert, confirm
                        // included, is logged as an update, with the bill number taken from
                        // CUSTOMERINFO.
                        if ("insert" == node.InnerText.ToLower())
                        {
                            Log.Write("WM_PRICEADJUSTMENT]", "物资计划价调价单", Log.LogType.insert, "添加计划价调价单[" + result.CUSTOMERINFO + "]");
                        }
                        else
                        {
                            Log.Write("WM_PRICEADJUSTMENT]", "物资计划价调价单", Log.LogType.update, "修改计划价调价单[" + result.CUSTOMERINFO + "]");
                        }
                    }
                    catch
                    {
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception Err)
            {
                result.ERROR = Err.Message;
            }
            return result;
        }

        /// <summary>
        /// Inserts a header with STATE 0 and its detail rows on the caller's transaction. It
        /// returns the new GUID, the bill number in CUSTOMERINFO and the update stamp. Nothing is
        /// caught here: a duplicate number or bad input throws to the caller, which rolls back.
        /// </summary>
        public OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();
            string billID = "";
            // When AutoCode() returns 0, the bill number is taken from the request's BILLID
            // element; otherwise GenerateCode produces one on the same transaction.
            if (base.AutoCode() == 0)//用户自定义
            {
                billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            }
            else
            {
                billID = GenerateCode(db, dbTrans);
            }


            // Bill numbers must be unique: a row with the same BILLID makes Add throw instead of
            // inserting. The parameter is named GUID but carries the bill number.
            string sqlstr = "SELECT BILLID FROM WM_PRICEADJUSTMENT WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
            DbCommand cmd = db.GetSqlStringCommand(sqlstr);
            db.AddInParameter(cmd, "GUID", DbType.String, billID);
            Object objTemp = db.ExecuteScalar(cmd, dbTrans);
            if (objTemp == null || objTemp.ToString() == "")
            {
                // The new key is a GUID formatted as 32 hex digits with no hyphens (format N),
                // upper-cased.
                string BILLGUID = Guid.NewGuid().ToString("N").ToUpper();

                XmlNode billDateNode = xmlDoc.SelectSingleNode("//MASTER/ACCOUNTDATE");
                int iYear = 0, iMonth = 0;
                DateTime dStartDate = DateTime.Now;
                // In the 正帐状态 state, AccountPeriod.ValidateAccountDateForCheck checks ACCOUNTDATE
                // and supplies the accounting year and month. Otherwise they are the calendar year
                // and month of that date, so a date in the fifth month gives iMonth 5. A missing
                // ACCOUNTDATE element throws on InnerText in both cases.
                if (Sys.CurrentState == (int)Sys.StateEnum.正帐状态)
                {
                    AccountPeriod.ValidateAccountDateForCheck(Convert.ToDateTime(billDateNode.InnerText.Trim()), db, dbTrans, out iYear, out iMonth);
                }
                else
                {
                    iYear = Convert.ToDateTime(billDateNode.InnerText.Trim()).Year;
                    iMonth = Convert.ToDateTime(billDateNode.InnerText.Trim()).Month;
                }

                result.GUID = BILLGUID;
                // The stamp is the current time as an OLE Automation date, a double counting days.
                // The same value is stored in UPDATESTAMP and returned to the client, and Update
                // later passes the stamp sent back to CheckTimeStamp.
                result.UPDATESTAMP = dStartDate.ToOADate().ToString();
                result.CUSTOMERINFO = billID;
                // STATE is written as the literal 0, which Delete accepts and Confirm later
                // changes to 1. The creator columns come from the logged-in user's Login data.
                sqlstr = "INSERT INTO WM_PRICEADJUSTMENT("
                        + "GUID,BILLID,ACCOUNTYEAR,ACCOUNTMONTH,ACCOUNTDATE,STATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP) VALUES("
                        + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ",0,"
                        + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ")";
                cmd = db.GetSqlStringCommand(sqlstr);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, BILLGUID);
                db.AddInParameter(cmd, "BILLID", DbType.String, billID);
                db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int16, iYear);
                db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int16, iMonth);
                db.AddInParameter(cmd, "ACCOUNTDATE", DbType.Date, billDateNode == null || string.IsNullOrEmpty(billDateNode.InnerText) ? null : billDateNode.InnerText.Trim());
                db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(cmd, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, dStartDate);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dStartDate.ToOADate());
                db.ExecuteNonQuery(cmd, dbTrans);

                //保存新增计划价调整单内容
                XmlNodeList xnl = xmlDoc.SelectNodes("//MATS//R");
                // Detail rows are numbered from 1 in document order of the MATS R elements. The
                // number is stored as SHOWORDER, which GetBillMaterials sorts by.
                for (int i = 0; i < xnl.Count; i++)
                {
                    AddBillMaterial(BILLGUID, billID, i + 1, xnl.Item(i), db, dbTrans);
                }
            }
            else
            {
                throw new Exception("单据编号已存在。");
            }
            return result;
        }

        /// <summary>
        /// 保存单据材料
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="billID"></param>
        /// <param name="showOrder"></param>
        /// <param name="matNode"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            string GUID = Guid.NewGuid().ToString("N").ToUpper();
            XmlNode nMGUID = matNode.SelectSingleNode("MGUID");//物资GUID
            XmlNode nN = matNode.SelectSingleNode("N");//数量
            XmlNode nPREPRICE = matNode.SelectSingleNode("PREPRICE");//上期单价
            XmlNode nCURPRICE = matNode.SelectSingleNode("CURPRICE");//当期单价
            XmlNode nPREMONEY = matNode.SelectSingleNode("PREMONEY");//上期金额
            XmlNode nDIFFPRICE = matNode.SelectSingleNode("DIFFPRICE");//差价
            XmlNode nDIFMONEY = matNode.SelectSingleNode("DIFMONEY");//差额
            string sqlstr = @"INSERT INTO WM_PRICEADJUSTDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,MGUID,N,PREPRICE,CURPRICE,PREMONEY,CURMONEY,DIFFPRICE,DIFMONEY)VALUES("
                       + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("N", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("PREPRICE", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("PREMONEY", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("CURMONEY", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("DIFFPRICE", SolvarixDB.Business) + ","
                       + SqlHelper.Parameter("DIFMONEY", SolvarixDB.Business) + ")";
            DbCommand cmd = db.GetSqlStringCommand(sqlstr);
            db.AddInParameter(cmd, "GUID", DbType.String, GUID);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "SHOWORDER", DbType.String, showOrder);
            db.AddInParameter(cmd, "MGUID", DbType.String, nMGUID.InnerText.Trim());
            db.AddInParameter(cmd, "N", DbType.Double, nN.InnerText.Trim());
            db.AddInParameter(cmd, "PREPRICE", DbType.Double, nPREPRICE == null || string.IsNullOrEmpty(nPREPRICE.InnerText) ? null : nPREPRICE.InnerText.Trim());
            db.AddInParameter(cmd, "CURPRICE", DbType.Double, nCURPRICE.InnerText.Trim());
            // PREMONEY, CURMONEY, DIFFPRICE and DIFMONEY are computed from N and the two prices.
            // Example: N 10, PREPRICE 2.5 and CURPRICE 3 give PREMONEY 25, CURMONEY 30, DIFFPRICE
            // 0.5 and DIFMONEY 5. Without PREPRICE, the four PREPRICE-based columns are stored as
            // null, while CURMONEY is still 30.
            db.AddInParameter(cmd, "PREMONEY", DbType.Double, nPREPRICE == null || string.IsNullOrEmpty(nPREPRICE.InnerText) ? null : (Convert.ToDouble(nPREPRICE.InnerText.Trim()) * Convert.ToDouble(nN.InnerText.Trim())).ToString());
            db.AddInParameter(cmd, "CURMONEY", DbType.Double, Convert.ToDouble(nCURPRICE.InnerText.Trim()) * Convert.ToDouble(nN.InnerText.Trim()));
            db.AddInParameter(cmd, "DIFFPRICE", DbType.Double, nPREPRICE == null || string.IsNullOrEmpty(nPREPRICE.InnerText) ? null : (Convert.ToDouble(nCURPRICE.InnerText.Trim()) - Convert.ToDouble(nPREPRICE.InnerText.Trim())).ToString());
            db.AddInParameter(cmd, "DIFMONEY", DbType.Double, nPREPRICE == null || string.IsNullOrEmpty(nPREPRICE.InnerText) ? null : ((Convert.ToDouble(nCURPRICE.InnerText.Trim()) - Convert.ToDouble(nPREPRICE.InnerText.Trim())) * Convert.ToDouble(nN.InnerText.Trim())).ToString());
            db.ExecuteNonQuery(cmd, dbTrans);
        }




        /// <summary>
        /// 修改 计划价调整单
        /// </summary>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();

            // These three reads happen before the try. A missing element, or a stamp that is not a
            // number, throws straight to the caller instead of being returned in result.ERROR.
            string BILLGUID = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double dTimeStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());

            try
            {
                // The client's stamp goes to the base CheckTimeStamp before anything is written.
                // Anything thrown from here on is caught below and returned in ERROR, which
                // SaveBill and Confirm turn back into a rollback.
                base.CheckTimeStamp(BILLGUID, dTimeStamp, db, dbTrans);
                XmlNode billDateNode = xmlDoc.SelectSingleNode("//MASTER/ACCOUNTDATE");
                int iYear = 0, iMonth = 0;
                DateTime dStartDate = DateTime.Now;
                if (Sys.CurrentState == (int)Sys.StateEnum.正帐状态)
                {
                    AccountPeriod.ValidateAccountDateForCheck(Convert.ToDateTime(billDateNode.InnerText.Trim()), db, dbTrans, out iYear, out iMonth);
                }
                else
                {
                    iYear = Convert.ToDateTime(billDateNode.InnerText.Trim()).Year;
                    iMonth = Convert.ToDateTime(billDateNode.InnerText.Trim()).Month;
                }
                result.GUID = BILLGUID;
                result.UPDATESTAMP = dStartDate.ToOADate().ToString();
                result.CUSTOMERINFO = billID;
                // Only the date columns and the stamp change on the header; BILLID and STATE keep
                // their stored values, and a fresh stamp replaces the one the client sent.
                string sqlstr = "UPDATE WM_PRICEADJUSTMENT SET ACCOUNTDATE=" + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business)
                        + ",ACCOUNTYEAR=" + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business)
                        + ",ACCOUNTMONTH=" + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business)
                        + ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                        + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(sqlstr);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, BILLGUID);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dStartDate.ToOADate());
                db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int16, iYear);
                db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int16, iMonth);
                db.AddInParameter(cmd, "ACCOUNTDATE", DbType.Date, billDateNode == null || string.IsNullOrEmpty(billDateNode.InnerText) ? null : billDateNode.InnerText.Trim());
                db.ExecuteNonQuery(cmd, dbTrans);


                #region 删除单据材料
                // Details are replaced wholesale. All stored rows are deleted, then the submitted
                // R elements are inserted with new GUIDs and SHOWORDER from 1, so rows left out of
                // the request disappear.
                DeleteBillMatereils(BILLGUID, db, dbTrans);
                #endregion
                XmlNodeList lNodeList = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < lNodeList.Count; i++)
                {
                    AddBillMaterial(BILLGUID, billID, i + 1, lNodeList.Item(i), db, dbTrans);
                }

            }
            catch (Exception Err)
            {
                result.ERROR = Err.Message;
            }
            return result;
        }

        /// <summary>
        /// 复核 计划价调整单（先新增或修改单据，再更新物资计划价）
        /// </summary>
        /// <returns></returns>
        public OperateResult Confirm(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                // Runs on its own connection and transaction, so saving the bill, setting its
                // state and pushing prices commit or roll back together.
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();

                    XmlNode node = xmlDoc.SelectSingleNode("/Data/MASTER/GUID");
                    try
                    {
                        // With no text at the absolute path Data/MASTER/GUID, the request is
                        // treated as a new bill and goes through Add; otherwise it goes through
                        // Update. Either way the bill is saved with the request's contents before
                        // being confirmed.
                        if (node == null || string.IsNullOrEmpty(node.InnerText.Trim()))
                        {
                            result = Add(xmlDoc, db, dbTrans);
                        }
                        else
                        {
                            result = Update(xmlDoc, db, dbTrans);
                        }
                        if (!string.IsNullOrEmpty(result.ERROR))
                        {
                            throw new Exception(result.ERROR);
                        }
                        DateTime dStartDate = DateTime.Now;
                        DateTime dEndDate = DateTime.Now;
                        // In the 正帐状态 state, the period bounds come from AccountPeriod.GetCurrent.
                        // Otherwise both dates are the current time, and only dEndDate is used
                        // below.
                        if (Sys.CurrentState == (int)Sys.StateEnum.正帐状态)
                        {
                            AccountPeriod.GetCurrent(db, dbTrans, out dStartDate, out dEndDate);
                        }

                        //复核计划价调整单
                        string sqlstr = "UPDATE WM_PRICEADJUSTMENT SET STATE=1 WHERE  GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
                        DbCommand cmd = db.GetSqlStringCommand(sqlstr);
                        db.AddInParameter(cmd, "GUID", DbType.String, result.GUID);
                        db.ExecuteNonQuery(cmd, dbTrans);

                        sqlstr = "SELECT * FROM WM_PRICEADJUSTDETAIL WHERE  BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
                        cmd = db.GetSqlStringCommand(sqlstr);
                        db.AddInParameter(cmd, "GUID", DbType.String, result.GUID);

                        DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
                        DataTable dt = ds.Tables[0];
                        if (dt.Rows.Count > 0)
                        {
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                string sCURPRICE = dt.Rows[i]["CURPRICE"].ToString();
                                string sMGUID = dt.Rows[i]["MGUID"].ToString();

                                // For each material on the bill, the price to push is the CURPRICE
                                // of the newest confirmed adjustment for that material. Only
                                // adjustments with ACCOUNTDATE before the day after dEndDate
                                // count, ordered by ACCOUNTDATE then UPDATESTAMP, newest first;
                                // ExecuteScalar takes the first row. A later-dated confirmed bill
                                // wins over this one: if this bill sets 3.0 and a later one in
                                // range sets 3.2, 3.2 is written. With no matching row, the
                                // material is left unchanged.
                                sqlstr = @"SELECT A.CURPRICE FROM WM_PRICEADJUSTDETAIL A LEFT JOIN WM_PRICEADJUSTMENT B ON  A.BILLGUID=B.GUID WHERE A.MGUID ="
                                    + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(dEndDate.AddDays(1), SolvarixDB.Business) + " AND B.STATE=1 ORDER BY B.ACCOUNTDATE DESC,B.UPDATESTAMP DESC";
                                cmd = db.GetSqlStringCommand(sqlstr);
                                db.AddInParameter(cmd, "MGUID", DbType.String, sMGUID);
                                //修改物资档案的计划价
                                if (db.ExecuteScalar(cmd, dbTrans) != null)
                                {
                                    // The same query is executed again to read the value, which
                                    // replaces the detail row's own CURPRICE read above.
                                    sCURPRICE = db.ExecuteScalar(cmd, dbTrans).ToString();

                                    sqlstr = "UPDATE WM_MATCODE SET PLANP = " + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + " WHERE GUID= " + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + "";
                                    cmd = db.GetSqlStringCommand(sqlstr);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, sMGUID);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, sCURPRICE);
                                    db.ExecuteNonQuery(cmd, dbTrans);

                                    //修改出入库单计划价
                                    sqlstr = "UPDATE WM_IOBILLDETAIL SET PP1 = " + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + ", PP0= 1/CONV*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + ", PM= ROUND(N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + ",2), DM= FM-ROUND((N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + "),2) WHERE MGUID= " + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + "";
                                    if (Sys.CurrentState == (int)Sys.StateEnum.正帐状态)
                                    {
                                        // In the 正帐状态 state, only rows whose bill has BILLTYPE
                                        // other than 0 are changed. The bill's ACCOUNTDATE must
                                        // also fall from dStartDate up to the whole end day,
                                        // through the day-after bound. Outside that state, every
                                        // row of the material is changed.
                                        sqlstr += " AND BILLGUID IN(SELECT GUID FROM WM_IOBILL B WHERE B.ACCOUNTDATE >=" + SqlHelper.SqlDate(dStartDate, SolvarixDB.Business) + " AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(dEndDate.AddDays(1), SolvarixDB.Business) + " AND B.BILLTYPE <>0)";
                                    }
                                    cmd = db.GetSqlStringCommand(sqlstr);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, sMGUID);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, sCURPRICE);
                                    db.ExecuteNonQuery(cmd, dbTrans);

                                    //修改物资台帐计划价
                                    sqlstr = "UPDATE WM_MATSTOCK SET PP1 = " + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + ", PP0= 1/CONV*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + ", PM= round(N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + ",2), DM= FM-round((N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business) + "),2) WHERE MGUID= " + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + "";
                                    cmd = db.GetSqlStringCommand(sqlstr);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, sMGUID);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, sCURPRICE);
                                    db.ExecuteNonQuery(cmd, dbTrans);
                                }
                            }
                        }
                        // One commit covers the save, the state change and all price updates. Any
                        // exception rolls all of it back and is rethrown to the outer catch, which
                        // returns its message in ERROR.
                        dbTrans.Commit();
                    }
                    catch
                    {
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception Err)
            {
                result.ERROR = Err.Message;
            }
            return result;
        }

    }
}
