/*
 * Tracks whether the warehouse system has been started, and performs the one-time start.
 * CurrentState caches the STATE value of WM_SYSSTARTINFO in ASP.NET application state, which every
 * request shares, and loads it through GetState on first use. Initialize refuses to run once that
 * state is 1. Otherwise, inside one transaction, it checks planned prices, unconfirmed opening
 * receipts and period continuity, closes earlier accounting periods, sets the current period and
 * rewrites the start record. GetStartInfo returns the stored start record as XML.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.Bll.Frame;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM
{
    /// <summary>
    /// 系统相关。
    /// </summary>
    public static class Sys
    {
        /// <summary>
        /// 系统状态：启动后为正帐状态。
        /// </summary>
        public enum StateEnum
        {
            正帐状态 = 1
        }

        /// <summary>
        /// 系统当前状态。
        /// </summary>
        public static int CurrentState
        {
            get
            {
                // Testing the key for null separates a state that was never loaded from a loaded
                // 0, so a system that has not been started does not query the database on every
                // call.
                if (System.Web.HttpContext.Current.Application["WM.SysCurrentState"] != null)
                {
                    return Convert.ToInt32(System.Web.HttpContext.Current.Application["WM.SysCurrentState"]);
                }
                else
                {
                    // GetState leaves the value unset when the read fails, and a null lookup
                    // converts to 0, so the state is read again on the next request.
                    GetState();
                    return Convert.ToInt32(System.Web.HttpContext.Current.Application["WM.SysCurrentState"]);
                }
            }
        }



        private static void GetState()
        {
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                string strSql = @"SELECT STATE FROM WM_SYSSTARTINFO";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                object objCin = db.ExecuteScalar(dbCmd);
                // ExecuteScalar yields null when WM_SYSSTARTINFO has no row. That and an empty
                // STATE are both cached as 0, which Initialize treats as not started.
                if (objCin == null || objCin.ToString() == "")
                    System.Web.HttpContext.Current.Application["WM.SysCurrentState"] = 0;
                else
                    System.Web.HttpContext.Current.Application["WM.SysCurrentState"] = Convert.ToInt32(objCin);
            }
            catch
            {
                // Any database error leaves the state uncached, so the next lookup reads it again.
                System.Web.HttpContext.Current.Application.Remove("WM.SysCurrentState");
            }
        }

        /// <summary>
        /// 系统使用前的基础数据初始化,同时启动系统。
        /// 会计期间初始化（含会计年、各会计期间、当前会计期间初始设置）
        /// 计划价物料单价设置
        /// 期初已入库、将库款置已经确认。
        /// 这些都做完后才允许启动该系统。
        /// </summary>
        /// <param name="xmlDoc">含初始会计期间GUID（APGUID）。</param>
        public static OperateResult Initialize(XmlDocument xmlDoc)
        {
            // This is read before the try block, so a missing APGUID node throws to the caller
            // instead of coming back in ERROR.
            string strAPGUID = xmlDoc.SelectSingleNode("//APGUID").InnerText.Trim();
            OperateResult opResult = new OperateResult();
            try
            {
                //是否已经启动过了，重复启动则退出。
                if (Sys.CurrentState == 1)
                {
                    // The outer catch sets ERROR again with the same message, so the result is
                    // unchanged. The throw skips all database work.
                    opResult.ERROR = "系统已经启动。";
                    throw new Exception("系统已经启动。");
                }
                //数据库连接
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection con = db.CreateConnection())
                {
                    con.Open();
                    // All checks and writes below share this transaction. Any exception rolls them
                    // back in the inner catch and is rethrown to the outer catch, which turns it
                    // into ERROR.
                    DbTransaction dbtrans = con.BeginTransaction();
                    try
                    {
                        //是否采用计划价的物料都设置了金额。
                        if (!Material.PlanPriceSetted(db, dbtrans)) throw new Exception("某些采用计划价的物料未设置计划单价，请检查。");
                        //期初入库是否都未确认。
                        if (!StockFirst(db, dbtrans)) throw new Exception("有期初入库单未确认，请检查。");
                        //会计期间是否连续，开始日期比所有的日期都小，来自界面输入的APGUID为初始会计期间GUID。
                        DateTime acBDate;
                        // Only the first row is used. Its BDATE becomes the boundary for both the
                        // continuity check and the closing update below.
                        DataSet ds = AccountPeriod.Get(strAPGUID, db, dbtrans);
                        DataTable dt = ds.Tables[0];
                        acBDate = Convert.ToDateTime(dt.Rows[0]["BDATE"]);
                        Convert.ToInt16(dt.Rows[0]["APYEAR"]);
                        //获取起始会计期间小后的所有会计期间。判断连续性。
                        string strSql = @"SELECT BDATE,EDATE FROM  WM_ACCOUNTPERIOD WHERE BDATE<" + SqlHelper.Parameter("BDATE",SolvarixDB.Business) + " ORDER BY EDATE";
                        DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(dbCmd, "BDATE", DbType.DateTime, acBDate);
                        ds = db.ExecuteDataSet(dbCmd, dbtrans);
                        dt = ds.Tables[0];
                        DateTime bedate, eddate;
                        // Rows are ordered by EDATE and each pair of neighbours is compared, so
                        // the loop runs Count-1 times, and not at all with zero or one earlier
                        // period. Example: if one period ends on day D, the next must begin on
                        // D+1; a gap or overlap of even one day rejects the start.
                        for (int i = 0; i < dt.Rows.Count - 1; i++)
                        {
                            bedate = Convert.ToDateTime(dt.Rows[i + 1]["BDATE"]);
                            eddate = Convert.ToDateTime(dt.Rows[i]["EDATE"]);
                            if (bedate.Date != eddate.Date.AddDays(1))
                            {
                                opResult.ERROR = "会计期间日期设置不连续，请检查。";
                                throw new Exception("会计期间日期设置不连续，请检查。");
                            }
                        }
                        //所有的会计期间已经是连续的了。
                        //起始会计期间之前的会计期间都结转，只是这样设置的应该没有了，会计期间的开始日期必须得是期初时间，这里只所以这样的设计主要是为了以后去掉限制做准备。
                        DateTime dtNow = System.DateTime.Now;
                        // Every period starting before the chosen one is marked STATE 1, with the
                        // closing user and time, and ISCURRENT 0, so none of them stays current
                        // before AccountPeriod.SetCurrent marks the chosen period.
                        strSql = @"UPDATE WM_ACCOUNTPERIOD SET STATE=" + SqlHelper.Parameter("P1", SolvarixDB.Business) + ",CLOSEOFFUSER=" + SqlHelper.Parameter("P2", SolvarixDB.Business) + ",CLOSEOFFDATE=" + SqlHelper.Parameter("P3", SolvarixDB.Business) + ",ISCURRENT=" + SqlHelper.Parameter("P4", SolvarixDB.Business) + " WHERE BDATE<" + SqlHelper.Parameter("BDATE",SolvarixDB.Business);
                        dbCmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(dbCmd, "BDATE", DbType.DateTime, acBDate);
                        db.AddInParameter(dbCmd, "p1", DbType.String, "1");
                        db.AddInParameter(dbCmd, "p2", DbType.String, Login.PersonName);
                        db.AddInParameter(dbCmd, "p3", DbType.DateTime, dtNow);
                        db.AddInParameter(dbCmd, "p4", DbType.String, "0");
                        db.ExecuteNonQuery(dbCmd, dbtrans);
                        //设置当前会计期间
                        AccountPeriod.SetCurrent(strAPGUID, db, dbtrans);
                        //系统启动信息。
                        strSql = "DELETE WM_SYSSTARTINFO";
                        dbCmd = db.GetSqlStringCommand(strSql);
                        db.ExecuteNonQuery(dbCmd, dbtrans);
                        strSql = @"INSERT INTO WM_SYSSTARTINFO(STATE,STARTUSER,STARTDATE) VALUES(" + SqlHelper.Parameter("P1", SolvarixDB.Business) + "," + SqlHelper.Parameter("P2", SolvarixDB.Business) + "," + SqlHelper.Parameter("P3", SolvarixDB.Business) + ")";
                        dbCmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(dbCmd, "p1", DbType.String, "1");
                        db.AddInParameter(dbCmd, "p2", DbType.String, Login.PersonName);
                        db.AddInParameter(dbCmd, "p3", DbType.DateTime, dtNow);
                        db.ExecuteNonQuery(dbCmd, dbtrans);
                        // Updating the application cache here lets CurrentState report 1 on later
                        // requests without calling GetState.
                        System.Web.HttpContext.Current.Application["WM.SysCurrentState"] = 1;
                        // CUSTOMERINFO and CUSTOMERINFO1 carry the starting person and the start
                        // time back to the caller.
                        opResult.CUSTOMERINFO = Login.PersonName;
                        opResult.CUSTOMERINFO1 = dtNow.ToString();
                        dbtrans.Commit();
                    }
                    catch
                    {
                        dbtrans.Rollback(); throw;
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
        /// 是否所有的期初入库单都已经确认。
        /// </summary>
        private static Boolean StockFirst(Database db, DbTransaction dbtrans)
        {
            try
            {
                // ExecuteScalar returns the first column of the first row, so a matching
                // unconfirmed row (BILLTYPE 0, STATE 0) gives a non-empty value and false. No
                // match gives null, which Convert.ToString turns into an empty string, and the
                // method returns true.
                string strSql = "SELECT * FROM WM_IOBILL WHERE BILLTYPE=0 AND STATE=0";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                if (Convert.ToString(db.ExecuteScalar(dbCmd)) == "")
                    return true;
                return false;
            }
            catch (Exception)
            {
                // Any query failure is reported with this fixed message, and Initialize then rolls
                // back.
                throw new Exception("检测期初入库时发现有没有确认的单据。");
            }
        }

        /// <summary>
        /// 获取系统启动信息。
        /// </summary>
        public static OperateResult GetStartInfo()
        {
            OperateResult opResult = new OperateResult();
            try
            {
                // Errors such as a connection failure come back in ERROR rather than as
                // exceptions. Every row of WM_SYSSTARTINFO is returned, with STATE, STARTUSER and
                // STARTDATE.
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

                string strSql = @"SELECT STATE,STARTUSER,STARTDATE FROM WM_SYSSTARTINFO  ";
                opResult.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(CommandType.Text, strSql), "R");

            }
            catch (Exception e)
            {
                opResult.ERROR = e.Message;
            }
            return opResult;
        }
    }
}
