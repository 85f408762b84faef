/*
 * Manages the rows of WM_ACCOUNTPERIOD (the accounting periods of each year) and moves the one
 * current period through its states. Create deletes and rebuilds a year's periods in one
 * transaction: GenerateNameAndDate supplies each name and date range, and Add inserts each row.
 * Update edits one period's name and dates. Closing and UndoClosing switch the current period's
 * STATE between 0 and 2. Close turns a state-2 period into state 1, saves a copy of plan prices
 * and hands ISCURRENT to the next period, and UndoClose moves ISCURRENT back; both then reprice
 * materials from posted price adjustments. The static check methods validate a document date, or
 * read the current period, inside the caller's own transaction.
 */
using System;
using System.Collections;
using System.Data.Common;
using System.Xml;
using System.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    ///  会计期间
    /// </summary>
    public class AccountPeriod
    {
        /// <summary>
        /// 取会计期间
        /// </summary>
        public static OperateResult Get(XmlDocument xmlDom)
        {
            // On success only XML is filled in; on any failure only ERROR is set and XML is left
            // unassigned.
            OperateResult oResult = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DataSet dsResult;

                // Takes the year from the first APYEAR element anywhere in the request. A missing
                // element makes InnerText throw NullReferenceException inside the try, so it is
                // reported in ERROR rather than escaping.
                string apYear = xmlDom.SelectSingleNode("//APYEAR").InnerText.Trim();

                // Rows are sorted by start date, so the XML lists the year's periods in time
                // order.
                string strSql = "SELECT * FROM WM_ACCOUNTPERIOD "
                            + "  WHERE APYEAR = " + SqlHelper.Parameter("APYEAR", SolvarixDB.Business)
                            + " ORDER BY BDATE";

                DbCommand cmd = db.GetSqlStringCommand(strSql);

                db.AddInParameter(cmd, "APYEAR", DbType.String, apYear);

                dsResult = db.ExecuteDataSet(cmd);

                oResult.XML = DataSetCast.DataSetToXml(dsResult, "R");

            }
            catch (Exception er)
            {
                oResult.ERROR = er.Message;
            }            

            return oResult;
        }
        /// <summary>
        /// 取会计期间
        /// </summary>
        public static DataSet Get(string apGuid)
        {
            // Opens its own Business database, so this read runs outside any caller transaction;
            // the three-argument overload below is the one that reads inside a transaction.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Any exception in the query is caught and discarded, and this empty DataSet, which
            // has no tables, is returned instead. A caller reading Tables[0] therefore fails at
            // that point rather than here.
            DataSet dsInDB=new DataSet();
            try
            {
                string strSql = "SELECT * FROM WM_ACCOUNTPERIOD "
                            + "  WHERE GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business)
                            + " ORDER BY BDATE";

                DbCommand cmd = db.GetSqlStringCommand(strSql);

                db.AddInParameter(cmd, "GUID", DbType.String, apGuid);

                dsInDB = db.ExecuteDataSet(cmd);

            }
            catch (Exception)
            {
            }            

            return dsInDB;
        }
        /// <summary>
        /// 取会计期间
        /// </summary>
        public static DataSet Get(string apGuid, Database db, DbTransaction dbTrans)
        {            
            // Same as the overload above except that the database and transaction come from the
            // caller. It can therefore see rows that transaction has written but not yet
            // committed. Commit and disposal stay with the caller.
            DataSet dsInDB = new DataSet();
            try
            {
                string strSql = "SELECT * FROM WM_ACCOUNTPERIOD "
                            + "  WHERE GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business)
                            + " ORDER BY BDATE";

                DbCommand cmd = db.GetSqlStringCommand(strSql);

                db.AddInParameter(cmd, "GUID", DbType.String, apGuid);

                // Passing dbTrans runs the query on the caller's open connection; exceptions are
                // swallowed just as in the overload above.
                dsInDB = db.ExecuteDataSet(cmd, dbTrans);

            }
            catch (Exception)
            {
            }

            return dsInDB;
        }
         /// <summary>
        /// 建立会计期间
        /// </summary>
        public static OperateResult Create(XmlDocument xmlDom)
        {
            OperateResult oResult = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // These three parses run before the try block. A missing element, non-numeric text or
            // a value outside Int16 throws to the caller instead of being returned in ERROR.
            int year = Convert.ToInt16(xmlDom.SelectSingleNode("//YEAR").InnerText.Trim());
            int unitType = Convert.ToInt16(xmlDom.SelectSingleNode("//UNIT").InnerText.Trim());
            int startDayOfMonth = Convert.ToInt16(xmlDom.SelectSingleNode("//STARTDAY").InnerText.Trim());
            try
            {
                // A year counts as in use if any of its periods has left state 0 or is the current
                // period. Rebuilding would delete those rows, so the method refuses and reports
                // the message in ERROR.
                string strSql = "SELECT COUNT(*) FROM WM_ACCOUNTPERIOD "
                             + "WHERE 1=1 AND (STATE>0 OR ISCURRENT=1) AND APYEAR = " + SqlHelper.Parameter("APYEAR_P", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "APYEAR_P", DbType.String, year);
                object rs = db.ExecuteScalar(cmd);
                if (0 < Convert.ToInt32(rs))
                {
                    throw new Exception("此年度期间已创建并正在使用。");
                }

                // The delete and every insert share one connection and transaction, so a failure
                // part way through leaves the old periods of the year in place.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction trans = conn.BeginTransaction();
                    try
                    {
                        // By the check above, every row removed here is in state 0 and not
                        // current. Afterwards the year holds only the rows generated below.
                        strSql = "DELETE FROM WM_ACCOUNTPERIOD "
                              + " WHERE APYEAR = " + SqlHelper.Parameter("APYEAR_P", SolvarixDB.Business);

                        cmd = db.GetSqlStringCommand(strSql);

                        db.AddInParameter(cmd, "APYEAR_P", DbType.String, year);

                        db.ExecuteNonQuery(cmd, trans);

                        //创建新会计期间
                        int pCount = 0;
                        // Units 1 and 2 give 12 periods, 3 gives 4 and 4 gives 1. Any other value
                        // leaves pCount at 0: the year's rows are then deleted, nothing is
                        // inserted, and the transaction still commits.
                        switch (unitType)
                        {
                            case 1:
                            case 2:
                                pCount = 12;
                                break;
                            case 3:
                                pCount = 4;
                                break;
                            case 4:
                                pCount = 1;
                                break;
                        }
                        // i becomes the period's PNO and is also the index GenerateNameAndDate
                        // uses to choose the month or quarter.
                        for (int i = 1; i <= pCount; i++)
                        {
                            // The returned list holds the name at [0], the start date at [1] and
                            // the end date at [2].
                            ArrayList arrNameAndDate = GenerateNameAndDate(year, unitType, i, startDayOfMonth);
                            Add(arrNameAndDate[0].ToString(),
                                year,
                                i,
                                Convert.ToDateTime(arrNameAndDate[1]),
                                Convert.ToDateTime(arrNameAndDate[2]),
                                db, trans);
                        }

                        // The log entry is written only after the commit, so a rolled-back rebuild
                        // leaves no log entry.
                        trans.Commit();

                        Log.Write("WM_ACCOUNTPERIOD", "会计期间", Log.LogType.R, "创建[" + year + "]年度会计期间");

                    }
                    catch
                    {
                        // A failure inside the transaction rolls back both the delete and the
                        // inserts. The exception is then passed on, so ERROR is set below.
                        trans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception er)
            {
                // Both the in-use refusal and any rethrown database error end here as a message
                // rather than an exception.
                oResult.ERROR = er.Message;
            }

            return oResult;
        }

        /// <summary>
        /// 更新会计期间
        /// </summary>
        public OperateResult Update(XmlDocument xmlDom)
        {
            OperateResult oResult = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // All four elements are required; if any is missing, NullReferenceException is
                // reported through ERROR.
                string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
                string name = xmlDom.SelectSingleNode("//NAME").InnerText.Trim();
                string bDate = xmlDom.SelectSingleNode("//BDATE").InnerText.Trim();
                string eDate = xmlDom.SelectSingleNode("//EDATE").InnerText.Trim();
                // The parsed dates are compared, so an equal start and end (a one-day period) is
                // accepted.
                if (Convert.ToDateTime(bDate) > Convert.ToDateTime(eDate))
                {
                    throw new Exception("起始时间不能大于终止时间。");
                }
                string strSql = "SELECT BDATE,STATE FROM WM_ACCOUNTPERIOD "
                             + " WHERE GUID =" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                // Rows[0] assumes the GUID exists. An unknown GUID throws
                // IndexOutOfRangeException, which ends up in ERROR.
                DataSet ds = db.ExecuteDataSet(cmd);
                string oldBDdate = Convert.ToString(ds.Tables[0].Rows[0].ItemArray[0]);
                int state = Convert.ToInt16(ds.Tables[0].Rows[0].ItemArray[1]);
                // Once a period has left state 0 (Closing sets 2, Close sets 1), its dates are
                // fixed and only APNAME may change.
                if (state != 0)
                {
                    strSql = "UPDATE WM_ACCOUNTPERIOD "
                           + "   SET APNAME =" + SqlHelper.Parameter("NAME",SolvarixDB.Business)
                           + " WHERE GUID =" + SqlHelper.Parameter("GUID",SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.AddInParameter(cmd, "NAME", DbType.String, name);
                    db.ExecuteNonQuery(cmd);

                    Log.Write("WM_ACCOUNTPERIOD", "会计期间", Log.LogType.U, "更新会计期间([" + name + "])");
                }
                else
                {
                    // The self-join collects every period before the edited one: an earlier PNO in
                    // the same year, or any period of an earlier year. Sorting by APYEAR and PNO
                    // descending puts the period just before it first, and ExecuteScalar returns
                    // that row's EDATE.
                    strSql = "SELECT A.EDATE FROM WM_ACCOUNTPERIOD A,WM_ACCOUNTPERIOD B "
                          + " WHERE ((A.APYEAR = B.APYEAR AND A.PNO <B.PNO) OR A.APYEAR <B.APYEAR) "
                          + " AND B.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business)
                          + " ORDER BY A.APYEAR DESC,A.PNO DESC";

                    cmd = db.GetSqlStringCommand(strSql);

                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    string lastEndDate = Convert.ToString(db.ExecuteScalar(cmd));
                    // With no earlier period the scalar converts to an empty string, and the start
                    // date can be set freely.
                    if (lastEndDate != "")
                    {
                        DateTime lastEndDateT = Convert.ToDateTime(lastEndDate);

                        // Example: if the preceding period ends 2024-03-25, the new BDATE must be
                        // exactly 2024-03-26, or the update is refused.
                        if (lastEndDateT.AddDays(1) != Convert.ToDateTime(bDate))
                        {
                            throw new Exception("开始日期必须和相邻会计期间的终止日期连续。");
                        }
                    }
                    // Name and both dates are written in one statement, so a period never keeps a
                    // new start with an old end.
                    strSql = "UPDATE WM_ACCOUNTPERIOD"
                            + "   SET APNAME =" + SqlHelper.Parameter("NAME",SolvarixDB.Business)
                            + "     , BDATE =" + SqlHelper.Parameter("BDATE",SolvarixDB.Business) + ""
                            + "     , EDATE =" + SqlHelper.Parameter("EDATE",SolvarixDB.Business) + ""
                            + " WHERE GUID =" + SqlHelper.Parameter("GUID",SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.AddInParameter(cmd, "BDATE", DbType.DateTime, bDate);
                    db.AddInParameter(cmd, "EDATE", DbType.DateTime, eDate);
                    db.AddInParameter(cmd, "NAME", DbType.String, name);
                    db.ExecuteNonQuery(cmd);

                    Log.Write("WM_ACCOUNTPERIOD", "会计期间", Log.LogType.U, "更新会计期间([" + name + "])");

                }
            }
            catch (Exception er)
            {
                oResult.ERROR = er.Message;
            }
            return oResult;
        }

        /// <summary>
        /// 生成期间名称和起始终止日期
        /// </summary>
        private static ArrayList GenerateNameAndDate(int year, int unit, int index, int startDay)
        {
            ArrayList ret = new ArrayList();            
            // Each case adds three entries in a fixed order: name, start date, end date.
            switch (unit)
            {
                case 1:
                    // 月
                    ret.Add(year + "年" + index + "月");
                    // The period is the whole calendar month given by index. Example: year 2024,
                    // index 2 gives 2024-02-01 to 2024-02-29, because the end is one month on,
                    // minus a day.
                    ret.Add(new DateTime(year, index, 1));
                    ret.Add(Convert.ToDateTime(ret[1]).AddMonths(1).AddDays(-1));
                    break;

                case 2:
                    // 自定义 
                    ret.Add(year + "年" + index + "月");
                    // A positive startDay starts the period in month index; zero or a negative
                    // value starts it in the month before. In both cases Math.Abs(startDay)-1 days
                    // are added to the 1st. Example for 2024: index 3 with startDay 26 gives
                    // 2024-03-26 to 2024-04-25, and startDay -26 gives 2024-02-26 to 2024-03-25.
                    // Index 1 with a negative day starts in December of the previous year.
                    ret.Add((new DateTime(year, index, 1)).AddMonths(
                        startDay > 0 ? 0 : -1).AddDays(Math.Abs(startDay) - 1));
                    ret.Add(Convert.ToDateTime(ret[1]).AddMonths(1).AddDays(-1));;
                    break;

                case 3:
                    // 季
                    ret.Add(year + "年" + index + "季度");
                    // Quarter index 1 to 4 maps to start months 1, 4, 7 and 10. Example: index 3
                    // of 2024 gives 2024-07-01 to 2024-09-30.
                    ret.Add(new DateTime(year, (index - 1) * 3 + 1, 1));
                    ret.Add(Convert.ToDateTime(ret[1]).AddMonths(3).AddDays(-1));
                    break;

                case 4:
                    // 年
                    ret.Add(year + "年");
                    // Create passes only index 1 for this unit, so the single period runs from
                    // January 1 to December 31 of year.
                    ret.Add(new DateTime(year, index, 1));
                    ret.Add(Convert.ToDateTime(ret[1]).AddYears(1).AddDays(-1));
                    break;
            }
            // An unknown unit returns an empty list. Create never asks for one, because pCount
            // stays 0 for such units.
            return ret;
        }

        /// <summary>
        /// 添加
        /// </summary>
        private static void Add(string name, int year, int pno, DateTime bDate, 
            DateTime eDate, Database db, DbTransaction transaction)
        {

            // The key is a new GUID written as 32 uppercase hex digits without hyphens.
            string str = System.Guid.NewGuid().ToString("N").ToUpper();
            // Every new period starts in state 0, not current, with no close-off user or date.
            // SetCurrent or Close is what later makes a period current.
            int state=0,isCurrent=0;

            string strSql = "INSERT INTO  WM_ACCOUNTPERIOD"
                            + "(GUID,APNAME,APYEAR,PNO,BDATE,EDATE,STATE,ISCURRENT,CLOSEOFFUSER,CLOSEOFFDATE)"
                          + "  VALUES(" + SqlHelper.Parameter("GUID_P",SolvarixDB.Business) + ","
                                          + SqlHelper.Parameter("APNAME_P",SolvarixDB.Business) + ","
                                          + SqlHelper.Parameter("APYEAR_P",SolvarixDB.Business) + "," 
                                          + SqlHelper.Parameter("PNO_P",SolvarixDB.Business)+ "," 
                                          + SqlHelper.Parameter("BDATE_P",SolvarixDB.Business) + "," 
                                          + SqlHelper.Parameter("EDATE_P",SolvarixDB.Business) + ","  
                                          + SqlHelper.Parameter("STATE_P",SolvarixDB.Business) + ","  
                                          + SqlHelper.Parameter("ISCURRENT_P",SolvarixDB.Business) + ","  
                                          + SqlHelper.Parameter("CLOSEOFFUSER_P",SolvarixDB.Business) + ","  
                                          + SqlHelper.Parameter("CLOSEOFFDATE_P",SolvarixDB.Business) + ")";

            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID_P", DbType.String, str);
            db.AddInParameter(cmd, "APNAME_P", DbType.String, name);
            db.AddInParameter(cmd, "APYEAR_P", DbType.Int32, year);
            db.AddInParameter(cmd, "PNO_P", DbType.Int32, pno);
            db.AddInParameter(cmd, "BDATE_P", DbType.DateTime, bDate);
            db.AddInParameter(cmd, "EDATE_P", DbType.DateTime, eDate);
            db.AddInParameter(cmd, "STATE_P", DbType.Int32, state);
            db.AddInParameter(cmd, "ISCURRENT_P", DbType.Int32, isCurrent);
            db.AddInParameter(cmd, "CLOSEOFFUSER_P", DbType.String, null);
            db.AddInParameter(cmd, "CLOSEOFFDATE_P", DbType.DateTime, null);
            // Executes on the caller's transaction without committing; Create commits after the
            // last period is inserted.
            db.ExecuteNonQuery(cmd,transaction);

        }

        /// <summary>
        /// 设置当前期间
        /// </summary>
        public static void SetCurrent(string apGuid, Database db, DbTransaction dbtrans)
        {
            // Marks the given period as current and resets it to state 0. Only this row is
            // touched, so ISCURRENT on any other row is left as it is. Runs on the caller's
            // transaction without committing.
            string  strSql="UPDATE WM_ACCOUNTPERIOD"
                                +" SET  ISCURRENT = 1,STATE=0"
                                +" WHERE 1=1 AND GUID = "+SqlHelper.Parameter("GUID",SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "GUID", DbType.String, apGuid);
            db.ExecuteNonQuery(cmd,dbtrans);
        }
        
        /// <summary>
        /// 期末反结账
        /// </summary>
        public OperateResult UndoClose( XmlDocument xmlDoc)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Every statement below shares this one transaction. Any exception rolls them all
            // back, and its message is returned in ERROR.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction(); 
            
                try
                {
                    // A system state of 0 blocks each of the four period operations in this class:
                    // UndoClose, Close, UndoClosing and Closing.
                    if (Sys.CurrentState == 0)
		            {
                        throw new Exception("物资系统尚未启用，不能反结账。");
		            }

                    //检查期间是否是未账状态
                    string strSql = "SELECT GUID,APYEAR,PNO,STATE,BDATE,EDATE FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1";
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    DataSet rst = db.ExecuteDataSet(cmd, dbTrans);
                    DataTable dt = rst.Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        string thisYear = dt.Rows[0]["APYEAR"].ToString();
                        string thisGuid = dt.Rows[0]["GUID"].ToString();
                        string thisNo = dt.Rows[0]["PNO"].ToString();
                        string thisBdate = dt.Rows[0]["BDATE"].ToString();
                        // A current period in state 2 must first be reopened with UndoClosing
                        // before closing can move back to the previous period.
                        if (dt.Rows[0]["STATE"].ToString()=="2")
                        {
                            throw new Exception("当前期间已关帐，不能反结账。");
                        }
                        //查询上个期间
                        strSql = "SELECT GUID,BDATE,EDATE FROM WM_ACCOUNTPERIOD WHERE BDATE<" + SqlHelper.SqlDate(thisBdate, SolvarixDB.Business) + " ORDER BY BDATE DESC";
                        cmd = db.GetSqlStringCommand(strSql);
                        rst = db.ExecuteDataSet(cmd, dbTrans);
                        dt = rst.Tables[0];
                        if (dt.Rows.Count > 0)
                        {
                            string lastGuid = dt.Rows[0]["GUID"].ToString();
                            string lastEdate = dt.Rows[0]["EDATE"].ToString();
                            string lastBdate = dt.Rows[0]["BDATE"].ToString();

                            //删除所有的单位计划价
                            strSql = "DELETE WM_MATPLANPRICE WHERE APGUID="+SqlHelper.Parameter("APGUID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(strSql);
                            db.AddInParameter(cmd, "APGUID", DbType.String, lastGuid);
                            db.ExecuteNonQuery(cmd, dbTrans);

                            //成功将当前期间的状态修改为未关帐
                            strSql = "UPDATE WM_ACCOUNTPERIOD SET ISCURRENT=0,STATE=0 WHERE ISCURRENT=1";
                            cmd = db.GetSqlStringCommand(strSql);
                            db.ExecuteNonQuery(cmd, dbTrans);

                            //成功将上个期间的状态修改为未关帐
                            //成功将上个期间的状态修改为当前
                            strSql = "UPDATE WM_ACCOUNTPERIOD SET STATE=0,CLOSEOFFUSER=null,CLOSEOFFDATE=null,ISCURRENT=1 WHERE GUID=" + SqlHelper.Parameter("APGUID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(strSql);
                            db.AddInParameter(cmd, "APGUID", DbType.String, lastGuid);
                            db.ExecuteNonQuery(cmd, dbTrans);

                            //按原始价格表，恢复计划价
                            //取出本期间内有单价调整过的单位列表
                            strSql = "SELECT DISTINCT A.MGUID FROM WM_PRICEADJUSTDETAIL A LEFT JOIN WM_PRICEADJUSTMENT B ON A.BILLGUID=B.GUID WHERE B.STATE=1 ";
                            strSql += " AND B.ACCOUNTDATE >=" + SqlHelper.SqlDate(lastBdate, SolvarixDB.Business);
                            strSql += " AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(lastEdate).AddDays(1), SolvarixDB.Business);

                            cmd = db.GetSqlStringCommand(strSql);
                            dt = db.ExecuteDataSet(cmd,dbTrans).Tables[0];
                            foreach(DataRow row in dt.Rows)
                            {
                                string mguid = row["MGUID"].ToString();

                                //query the most lastest price                          
                                strSql = "SELECT A.CURPRICE FROM WM_PRICEADJUSTDETAIL A LEFT JOIN WM_PRICEADJUSTMENT B ON  A.BILLGUID=B.GUID "
                                        + "WHERE A.MGUID =" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " "
                                        + "AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(lastEdate).AddDays(1), SolvarixDB.Business)
                                        + " AND B.STATE=1 "
                                        + "ORDER BY B.ACCOUNTDATE DESC,B.UPDATESTAMP DESC";
                                cmd = db.GetSqlStringCommand(strSql);
                                db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                // A null scalar means the query found no row, and this material is
                                // left unchanged.
                                if (db.ExecuteScalar(cmd, dbTrans) != null)
                                {
                                    string curPrice = db.ExecuteScalar(cmd, dbTrans).ToString();

                                    //update the basic table
                                    strSql = "UPDATE WM_MATCODE SET PLANP = " + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                            + " WHERE GUID= " + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                                    cmd = db.GetSqlStringCommand(strSql);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, curPrice);
                                    db.ExecuteNonQuery(cmd, dbTrans);

                                    //update the iobill
                                    strSql = "UPDATE WM_IOBILLDETAIL SET PP1 = "+SqlHelper.Parameter("CURPRICE",SolvarixDB.Business)
                                            + ", PP0= 1/CONV*"+SqlHelper.Parameter("CURPRICE",SolvarixDB.Business)
                                            +", PM= ROUND(N1*"+SqlHelper.Parameter("CURPRICE",SolvarixDB.Business)
                                            +",2), DM= FM-ROUND((N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                            + "),2) WHERE MGUID= " + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                                    // With system state 1, only lines of bills dated within the
                                    // previous period whose BILLTYPE is not 0 are repriced. With
                                    // any other state, every line for the material is repriced.
                                    if (Sys.CurrentState == 1)
                                    {
                                        strSql += " AND BILLGUID IN(SELECT B.GUID FROM WM_IOBILL B WHERE B.ACCOUNTDATE >="+SqlHelper.SqlDate(lastBdate, SolvarixDB.Business)
                                        +" AND B.ACCOUNTDATE <"+SqlHelper.SqlDate(Convert.ToDateTime(lastEdate).AddDays(1), SolvarixDB.Business)
                                        +" AND B.BILLTYPE <>0)";
                                    }
                                    cmd = db.GetSqlStringCommand(strSql);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double,curPrice);
                                    db.ExecuteNonQuery(cmd, dbTrans);

                                    //update the stock
                                    strSql = "UPDATE WM_MATSTOCK SET PP1 = " + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                            + ", PP0= 1/CONV*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                            +", PM= round(N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                            +",2), DM= FM-round((N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                            +"),2) WHERE MGUID= " + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                                    cmd = db.GetSqlStringCommand(strSql);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, curPrice);
                                    db.ExecuteNonQuery(cmd, dbTrans);

                                }

                            }
                        }
                        else
                        {
                            // Without an earlier period there is nothing to return to; the
                            // rollback in the catch undoes nothing, because nothing has been
                            // written yet.
                            throw new Exception("未找到上一期间，不能反结账。");
                        }
                        // Commit is reached only when a current period and an earlier period both
                        // exist. The log entry follows the commit.
                        dbTrans.Commit();
                        Log.Write("[WM_ACCOUNTPERIOD]", "会计期间", Log.LogType.U, "期末反结账");
                    }
                    else
                    {
                        // With no current period, no statement has run before this point.
                        throw new Exception("未找到当前会计期间。");
                    }


                }
                catch (Exception ee)
                {
                    oResult.ERROR = ee.Message;
                    // Rolls back the snapshot delete, both period updates and all repricing
                    // together.
                    dbTrans.Rollback();
                }
               
            }
            return oResult;
        }

        /// <summary>
        /// 期末结账
        /// </summary>
        public OperateResult Close(XmlDocument xmlDoc)
        {
            OperateResult oResult = new OperateResult();
            // Same transaction pattern as UndoClose: every step commits together or is rolled back
            // with its message placed in ERROR.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    if (Sys.CurrentState == 0)
                    {
                        throw new Exception("物资系统尚未启用，不能结帐。");
                    }

                    //检查期间是否是未账状态
                    string strSql = "SELECT GUID,APYEAR,PNO,STATE,BDATE,EDATE FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1";
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    DataSet rst = db.ExecuteDataSet(cmd, dbTrans);
                    DataTable dt = rst.Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        //从查询结果中读出数据，以备后续交易使用
                        string year = dt.Rows[0]["APYEAR"].ToString();
                        string guid = dt.Rows[0]["GUID"].ToString();
                        string no = dt.Rows[0]["PNO"].ToString();
                        string bDate = dt.Rows[0]["BDATE"].ToString();
                        string eDate = dt.Rows[0]["EDATE"].ToString();

                        // Only a period in state 2 passes these two tests. State 1 means it is
                        // already closed, and state 0 means Closing has not run yet.
                        if (dt.Rows[0]["STATE"].ToString() == "1")
                        {
                            throw new Exception("当前期间已结账。");
                        }
                        if (dt.Rows[0]["STATE"].ToString() == "0")
                        {
                            throw new Exception("当前期间未关帐，不能结账。");
                        }

                        // 判断当前期间内是否存在未确认的出入库单据
                        strSql = "SELECT GUID FROM WM_IOBILL WHERE STATE=0"
                                + " AND ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + "" 
                                + " AND ACCOUNTDATE<" + SqlHelper.Parameter("EDATE",SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(cmd, "BDATE", DbType.DateTime, Convert.ToDateTime(bDate));
                        db.AddInParameter(cmd, "EDATE", DbType.DateTime, Convert.ToDateTime(eDate).AddDays(1));

                        object rs = db.ExecuteScalar(cmd, dbTrans);
                        if(rs != null && rs.ToString() != "")
                        {
                            throw new Exception("当前期间有未确认的出入库单据，不能结账。");
                        }
                        //固化计划价
                        strSql = "INSERT INTO WM_MATPLANPRICE(APGUID,APYEAR,PNO,MGUID,MCODE,PLANP) "
                                + "(SELECT " + SqlHelper.Parameter("APGUID", SolvarixDB.Business) + ","
                                +SqlHelper.Parameter("APYEAR",SolvarixDB.Business)+","
                                +SqlHelper.Parameter("PNO",SolvarixDB.Business)+",GUID,MCODE,PLANP FROM WM_MATCODE "
                                + "WHERE PRICEPLAN=3)";
                        cmd = db.GetSqlStringCommand(strSql);
                        db.AddInParameter(cmd, "APGUID", DbType.String, guid);
                        db.AddInParameter(cmd, "APYEAR", DbType.String, year);
                        db.AddInParameter(cmd, "PNO", DbType.String, no);
                        db.ExecuteNonQuery(cmd, dbTrans);

                        // 成功执行上述sql后，本期间内出入库单不允许再做修改，不依赖功能模块自身的判断
                        strSql = "UPDATE WM_ACCOUNTPERIOD"
                             + "   SET STATE=1"
                             + "     , CLOSEOFFUSER=" + SqlHelper.Parameter("CLOSEOFFUSER",SolvarixDB.Business)
                             + "     , CLOSEOFFDATE=" + SqlHelper.Parameter("CLOSEOFFDATE",SolvarixDB.Business)
                             + "     , ISCURRENT=0 WHERE ISCURRENT=1";
                        cmd = db.GetSqlStringCommand(strSql);

                        db.AddInParameter(cmd, "CLOSEOFFUSER", DbType.String, Login.UserInfo["PERSONNAME"]);
                        db.AddInParameter(cmd, "CLOSEOFFDATE", DbType.DateTime, DateTime.Now);
                        db.ExecuteNonQuery(cmd, dbTrans);

                        //找到下一个期间
                        strSql = "SELECT GUID,BDATE,EDATE FROM WM_ACCOUNTPERIOD WHERE BDATE>" + SqlHelper.SqlDate(bDate, SolvarixDB.Business) + " ORDER BY BDATE";
                        cmd = db.GetSqlStringCommand(strSql);
                        rst = db.ExecuteDataSet(cmd, dbTrans);
                        dt = rst.Tables[0];
                        if (dt.Rows.Count > 0)
                        {
                            //从查询结果中读出数据，以备后续交易使用
                            string nextGuid = dt.Rows[0]["GUID"].ToString();
                            string nextEdate = dt.Rows[0]["EDATE"].ToString();
                            string nextBdate = dt.Rows[0]["BDATE"].ToString();

                            // Example: if the current period ends 2024-03-31, the next must begin
                            // 2024-04-01. A gap or an overlap aborts and rolls back the whole
                            // close.
                            if(Convert.ToDateTime(eDate).AddDays(1) != Convert.ToDateTime(nextBdate))
                            {
                                throw new Exception("下一会计期间不连续，请检查。");
                            }

                            //修改当前期间为下一个期间
                            strSql = "UPDATE WM_ACCOUNTPERIOD"
                                    + "   SET ISCURRENT=1"
                                    + " WHERE GUID=" + SqlHelper.Parameter("APGUID",SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(strSql);
                            db.AddInParameter(cmd, "APGUID", DbType.String, nextGuid);
                            db.ExecuteNonQuery(cmd, dbTrans);

                            //计算新的计划价

                            //取出本期间内有单价调整过的单位列表
                            strSql = "SELECT DISTINCT A.MGUID FROM WM_PRICEADJUSTDETAIL A LEFT JOIN WM_PRICEADJUSTMENT B ON A.BILLGUID=B.GUID WHERE B.STATE=1 ";
                            strSql += " AND B.ACCOUNTDATE >=" + SqlHelper.SqlDate(nextBdate, SolvarixDB.Business);
                            strSql += " AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(nextEdate).AddDays(1), SolvarixDB.Business);

                            cmd = db.GetSqlStringCommand(strSql);
                            dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
                            foreach(DataRow row in dt.Rows)
                            {
                                string mguid = row["MGUID"].ToString();
                                //query the most lastest price
                                strSql = "SELECT A.CURPRICE FROM WM_PRICEADJUSTDETAIL A LEFT JOIN WM_PRICEADJUSTMENT B ON  A.BILLGUID=B.GUID "
                                        + "WHERE A.MGUID =" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " "
                                        + "AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(nextEdate).AddDays(1), SolvarixDB.Business)
                                        + " AND B.STATE=1 "
                                        + "ORDER BY B.ACCOUNTDATE DESC,B.UPDATESTAMP DESC";
                                cmd = db.GetSqlStringCommand(strSql);
                                db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                if (db.ExecuteScalar(cmd, dbTrans) != null)
                                {
                                    string curPrice = db.ExecuteScalar(cmd,dbTrans).ToString();

                                    //update the basic table
                                    strSql = "UPDATE WM_MATCODE SET PLANP = " + SqlHelper.Parameter("CURPRICE",SolvarixDB.Business) 
                                            +" WHERE GUID= " + SqlHelper.Parameter("MGUID",SolvarixDB.Business);
                                    cmd = db.GetSqlStringCommand(strSql);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, curPrice);
                                    db.ExecuteNonQuery(cmd, dbTrans);

                                    //update the iobill
                                    strSql = "UPDATE WM_IOBILLDETAIL  SET PP1 = " + SqlHelper.Parameter("CURPRICE",SolvarixDB.Business) 
                                        + ", PP0= 1/CONV*" + SqlHelper.Parameter("CURPRICE",SolvarixDB.Business) 
                                        + ", PM= ROUND(N1*" + SqlHelper.Parameter("CURPRICE",SolvarixDB.Business)
                                        + ",2), DM= FM-ROUND((N1*" + SqlHelper.Parameter("CURPRICE",SolvarixDB.Business) 
                                        + "),2) WHERE MGUID= " + SqlHelper.Parameter("MGUID",SolvarixDB.Business);
                                    // With system state 1, only bills dated within the new current
                                    // period whose BILLTYPE is not 0 are repriced.
                                    if (Sys.CurrentState == 1)
                                    {
                                        strSql += " AND BILLGUID IN(SELECT GUID FROM WM_IOBILL B WHERE B.ACCOUNTDATE >=" + SqlHelper.SqlDate(nextBdate, SolvarixDB.Business)
                                        + " AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(nextEdate).AddDays(1), SolvarixDB.Business)
                                        + " AND B.BILLTYPE <>0)";
                                    }
                                    cmd = db.GetSqlStringCommand(strSql);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, curPrice);
                                    db.ExecuteNonQuery(cmd, dbTrans);

                                    //更新现存量
                                    strSql = "UPDATE WM_MATSTOCK SET PP1 = " + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                                + ", PP0= 1/CONV*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                                + ", PM= round(N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                                + ",2), DM= FM-round((N1*" + SqlHelper.Parameter("CURPRICE", SolvarixDB.Business)
                                                + "),2) WHERE MGUID= " + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                                    cmd = db.GetSqlStringCommand(strSql);
                                    db.AddInParameter(cmd, "MGUID", DbType.String, mguid);
                                    db.AddInParameter(cmd, "CURPRICE", DbType.Double, curPrice);
                                    db.ExecuteNonQuery(cmd, dbTrans);
                                    
                                }
                                
                            }

                        }
                        else
                        {
                            // Without a next period, ISCURRENT cannot be handed on, so the
                            // rollback also undoes the snapshot and the state-1 update above.
                            throw new Exception("下一会计期尚未创建，请检查。");
                        }
                        dbTrans.Commit();
                        Log.Write("[WM_ACCOUNTPERIOD]", "会计期间", Log.LogType.U, "期末结账");
                    }
                    else
                    {
                        throw new Exception("未找到当前会计期间。");
                    }
                    
                    
                }
                catch(Exception ee)
                {
                    oResult.ERROR = ee.Message;
                    // After a rollback the current period keeps its state 2 and stays current.
                    dbTrans.Rollback();
                }                
            }
            return oResult;
        }
 
        /// <summary>
        /// 期末反关帐
        /// </summary>
        public OperateResult UndoClosing(XmlDocument xmlDoc)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    if (Sys.CurrentState == 0)
                    {
                        throw new Exception("物资系统尚未启用，不能关帐。");
                    }

                    //检查期间是否是未账状态
                    string strSql = "SELECT STATE FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1";
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    object state = db.ExecuteScalar(cmd, dbTrans);
                    if (state == null || state.ToString() == "")
                    {
                        throw new Exception("未找到当前会计期间。");
                    }
                    if (state.ToString() == "1")
                    {
                        throw new Exception("当前期间已结账，不能反关帐。");
                    }
                    if (state.ToString() == "0")
                    {
                        throw new Exception("当前期间未关账，不能反关帐。");
                    }

                    //更改关帐状态
                    strSql = "UPDATE WM_ACCOUNTPERIOD SET STATE=0 WHERE ISCURRENT=1";
                    cmd = db.GetSqlStringCommand(strSql);
                    db.ExecuteNonQuery(cmd, dbTrans);
                    
                    dbTrans.Commit();
                    Log.Write("[WM_ACCOUNTPERIOD]", "会计期间", Log.LogType.U, "期末反关帐");
                }
                catch (Exception ee)
                {
                    oResult.ERROR = ee.Message;
                    // Only the single state update can be undone here.
                    dbTrans.Rollback();
                }
            }
            return oResult;
        }
      
        /// <summary>
        /// 期末关帐
        /// </summary>
        public OperateResult Closing(XmlDocument xmlDoc)
        {
            OperateResult oResult = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();

                try
                {
                    if (Sys.CurrentState == 0)
                    {
                        throw new Exception("物资系统尚未启用，不能关帐。");
                    }

                    //检查期间是否是未账状态
                    string strSql = "SELECT STATE FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1";
                    DbCommand cmd = db.GetSqlStringCommand(strSql);
                    object state = db.ExecuteScalar(cmd, dbTrans);
                    if (state == null || state.ToString() == "")
                    {
                        throw new Exception("未找到当前会计期间。");
                    }
                    if (state.ToString() == "1")
                    {
                        throw new Exception("当前期间已结账，不能关帐。");
                    }
                    if (state.ToString() == "2")
                    {
                        throw new Exception("当前期间已关帐。");
                    }

                    //更改关帐状态
                    strSql = "UPDATE WM_ACCOUNTPERIOD SET STATE=2 WHERE ISCURRENT=1";
                    cmd = db.GetSqlStringCommand(strSql);
                    db.ExecuteNonQuery(cmd, dbTrans);                   

                    dbTrans.Commit();
                    Log.Write("[WM_ACCOUNTPERIOD]", "会计期间", Log.LogType.U, "期末关帐");
                }
                catch (Exception ee)
                {
                    oResult.ERROR = ee.Message;
                    dbTrans.Rollback();
                }
            }
            return oResult;
        }

        /// <summary>
        /// Finds the period whose BDATE to EDATE range contains date, inside the caller's
        /// transaction, and returns its APYEAR and PNO. The period must be in state 0, and date
        /// must not be before the current period's start; each failure throws an exception.
        /// </summary>
        public static void CheckAccountDate(DateTime date, Database db, DbTransaction dbTrans, out int year, out int month)
        {

            // The scalar subquery attaches the current period's BDATE to the result row as SDATE;
            // the same parameter p1 is used for both range bounds.
            string strSql = "SELECT APYEAR,PNO,STATE,(SELECT B.BDATE FROM WM_ACCOUNTPERIOD B WHERE B.ISCURRENT=1) AS SDATE "
                            + " FROM WM_ACCOUNTPERIOD "
                            + " WHERE BDATE<=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND EDATE>=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "p1", DbType.DateTime, date);
            DataTable dt = db.ExecuteDataSet(cmd,dbTrans).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("未找到单据日期对应的会计期间。");
            }
            if (Convert.ToInt32(dt.Rows[0]["STATE"]) != 0)
            {
                throw new Exception("单据日期对应的期间须为未结账状态。");
            }
            // With no current period SDATE is DBNull and this test is skipped. Example: if the
            // current period starts 2024-04-01, a document dated 2024-03-15 is rejected, even if
            // March is still in state 0.
            if (dt.Rows[0]["SDATE"] != System.DBNull.Value && Convert.ToDateTime(dt.Rows[0]["SDATE"]) > date)
            {
                throw new Exception("单据日期不能早于当前期间开始日期。");
            }
            year = Convert.ToInt32(dt.Rows[0]["APYEAR"]);
            month = Convert.ToInt32(dt.Rows[0]["PNO"]);
        }

        /// <summary>
        /// Same lookup as CheckAccountDate, but date must also lie within the current period, whose
        /// BDATE and EDATE come back as SDATE and EDATE.
        /// </summary>
        public static void ValidateAccountDateForCheck(DateTime date, Database db, DbTransaction dbTrans, out int year, out int month)
        {

            string strSql = "SELECT APYEAR,PNO,STATE,(SELECT B.BDATE FROM WM_ACCOUNTPERIOD B WHERE B.ISCURRENT=1) AS SDATE,(SELECT C.EDATE FROM WM_ACCOUNTPERIOD C WHERE C.ISCURRENT=1) AS EDATE "
                            + " FROM WM_ACCOUNTPERIOD "
                            + " WHERE BDATE<=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND EDATE>=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "p1", DbType.DateTime, date);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("未找到单据日期对应的会计期间。");
            }
            if (Convert.ToInt32(dt.Rows[0]["STATE"]) != 0)
            {
                throw new Exception("单据日期对应的期间须为未结账状态。");
            }
            // SDATE and EDATE are converted with no DBNull test, so with no current period this
            // line throws InvalidCastException. The upper test allows up to EDATE plus one day:
            // for a current period ending 2024-03-31, 2024-04-01 00:00 passes it and any later
            // moment fails.
            if (Convert.ToDateTime(dt.Rows[0]["SDATE"]) > date || Convert.ToDateTime(dt.Rows[0]["EDATE"]).AddDays(1) < date)
            {
                throw new Exception("单据日期必须在当前会计期间内。");
            }
            year = Convert.ToInt32(dt.Rows[0]["APYEAR"]);
            month = Convert.ToInt32(dt.Rows[0]["PNO"]);
        }

        /// <summary>
        /// Returns the current period's start and end dates within the caller's transaction. It
        /// throws when no period is current or when the current one is in state 1; states 0 and 2
        /// are both accepted.
        /// </summary>
        public static void GetCurrent(Database db, DbTransaction dbTrans, out DateTime bDate, out DateTime eDate)
        {
            string strSql = "SELECT BDATE,EDATE,STATE FROM WM_ACCOUNTPERIOD "            
                            + " WHERE ISCURRENT=1";
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            // Only the first row is read if more than one period is marked current.
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("未找到当前会计期间。");
            }
            if (Convert.ToInt32(dt.Rows[0]["STATE"]) == 1)
            {
                throw new Exception("当前期间已结账，不能再进行出库计算。");
            }
            bDate = Convert.ToDateTime(dt.Rows[0]["BDATE"]);
            eDate = Convert.ToDateTime(dt.Rows[0]["EDATE"]);
        }
    }
}
