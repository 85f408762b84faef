/*
 * Builds three monthly warehouse reports as XML strings for an accounting year and period number.
 * Each public method first resolves the period's begin and end dates through GetAccountDate. It
 * then runs several queries against the business database and turns each DataSet into an XML
 * fragment with its own section name. The fragments are concatenated under a single ROOT element
 * and returned in OperateResult.XML. Any exception, including a period that cannot be resolved, is
 * caught and only its message is returned in ERROR. No fields exist, and each private query opens
 * its own Database from DatabaseFactory, so calls share no state.
 */
using System;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Xml;

using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// Holds no fields; every report is built from scratch on each call, so the methods can be
    /// called in any order.
    /// </summary>
    public class Report
    {

        #region 月进存报表
        /// <summary>
        /// Builds the stock movement report for one period: level-2 material sorts, active
        /// warehouses, the sort/warehouse pairs that have posted movement, the opening balance
        /// carried in, and the period's receipts and issues. Sections appear under ROOT in the
        /// order MSSORT, WH, MSWH, PRE, IN, OUT.
        /// </summary>
        public OperateResult GetFundsMonthChange(int year, int month)
        {
            OperateResult result = new OperateResult();

            try
            {
                DateTime bDate;
                DateTime eDate;
                // Must run first because every date range below comes from it; if it throws, the
                // catch leaves XML unset and reports the message.
                GetAccountDate(year, month, out bDate, out eDate);
                //物料大类
                DataSet dsMsSort = GetMatSort();
                //库
                DataSet dsWarehouse = GetWarehouse();
                //物料大类仓库
                DataSet dsMatSortWh = GetMatSortWarehouse(eDate, dsMsSort);
                //库存余额-上期结转
                DataSet dsPre = GetBalanceBroughtForward(bDate);
                //库存余额-本期收入
                DataSet dsIn = GetBalanceIn(bDate, eDate);
                //库存余额-本期领用
                DataSet dsOut = GetBalanceOut(bDate, eDate);

                XmlDocument xmlMsSort = new XmlDocument();
                XmlDocument xmlWarehouse = new XmlDocument();
                XmlDocument xmlMatSortWh = new XmlDocument();
                XmlDocument xmlPre = new XmlDocument();
                XmlDocument xmlIn = new XmlDocument();
                XmlDocument xmlOut = new XmlDocument();

                // The six conversions differ only in the last argument, which is the only thing
                // that tells the six sections apart.
                xmlMsSort.LoadXml(DataSetCast.DataSetToXml(dsMsSort, "R", "MSSORT"));
                xmlWarehouse.LoadXml(DataSetCast.DataSetToXml(dsWarehouse, "R", "WH"));
                xmlMatSortWh.LoadXml(DataSetCast.DataSetToXml(dsMatSortWh, "R", "MSWH"));
                xmlPre.LoadXml(DataSetCast.DataSetToXml(dsPre, "R", "PRE"));
                xmlIn.LoadXml(DataSetCast.DataSetToXml(dsIn, "R", "IN"));
                xmlOut.LoadXml(DataSetCast.DataSetToXml(dsOut, "R", "OUT"));


                XmlDocument docResult = new XmlDocument();
                XmlElement root = docResult.CreateElement("ROOT");
                docResult.AppendChild(root);
                // Assigning InnerXml reparses the joined string, so the concatenation order here
                // fixes the section order the caller reads.
                root.InnerXml = xmlMsSort.OuterXml + xmlWarehouse.OuterXml + xmlMatSortWh.OuterXml + xmlPre.OuterXml + xmlIn.OuterXml + xmlOut.OuterXml;

                result.XML = docResult.OuterXml;

            }
            catch (Exception ex)
            {
                // Only the message survives; result.XML stays at whatever OperateResult
                // initialises it to.
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 材料费用月报
        /// <summary>
        /// Builds the material cost report: the spec list, this period's issue costs and the
        /// year-to-date issue costs, both grouped by material and spec.
        /// </summary>
        public OperateResult GetMaterialFee(int year, int month)
        {
            OperateResult result = new OperateResult();
            try
            {
                DateTime bDate;
                DateTime eDate;
                GetAccountDate(year, month, out bDate, out eDate);
                //专业代码
                DataSet dsSpec = GetSpec();
                //当月材料费用
                DataSet dsFee = GetFee(bDate, eDate);
                // Year-to-date starts on January 1 of the given calendar year, not at the first
                // accounting period's BDATE. The string is parsed by Convert.ToDateTime under the
                // current culture.
                DateTime date = Convert.ToDateTime(year + "-1-1");
                //本年累计
                DataSet dsYFee = GetFee(date, eDate);

                XmlDocument xmlSpec = new XmlDocument();
                XmlDocument xmlFee = new XmlDocument();
                XmlDocument xmlYFee = new XmlDocument();
                xmlSpec.LoadXml(DataSetCast.DataSetToXml(dsSpec, "R", "SPEC"));
                xmlFee.LoadXml(DataSetCast.DataSetToXml(dsFee, "R", "MFEE"));
                xmlYFee.LoadXml(DataSetCast.DataSetToXml(dsYFee, "R", "YFEE"));

                XmlDocument docResult = new XmlDocument();
                XmlElement root = docResult.CreateElement("ROOT");
                docResult.AppendChild(root);
                root.InnerXml = xmlSpec.OuterXml + xmlFee.OuterXml + xmlYFee.OuterXml;

                result.XML = docResult.OuterXml;

            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 自制领用成本明细月报
        /// <summary>
        /// Builds the cost detail report: the spec list, the full charge-sort table and this
        /// period's issue costs grouped by charge sort, department name and spec.
        /// </summary>
        public OperateResult GetCollectFee(int year, int month)
        {
            OperateResult result = new OperateResult();
            try
            {
                DateTime bDate;
                DateTime eDate;
                GetAccountDate(year, month, out bDate, out eDate);
                //专业代码
                DataSet dsSpec = GetSpec();
                //物料费用资料表
                DataSet dsCharge = GetCharge();
                //当月材料费用
                DataSet dsMatsFee = GetMatsFee(bDate, eDate);


                XmlDocument xmlSpec = new XmlDocument();
                XmlDocument xmlCharge = new XmlDocument();
                XmlDocument xmlFee = new XmlDocument();

                xmlSpec.LoadXml(DataSetCast.DataSetToXml(dsSpec, "R", "SPEC"));
                xmlCharge.LoadXml(DataSetCast.DataSetToXml(dsCharge, "R", "CHARGE"));
                xmlFee.LoadXml(DataSetCast.DataSetToXml(dsMatsFee, "R", "FEE"));

                XmlDocument docResult = new XmlDocument();
                XmlElement root = docResult.CreateElement("ROOT");
                docResult.AppendChild(root);
                root.InnerXml = xmlSpec.OuterXml + xmlCharge.OuterXml + xmlFee.OuterXml;

                result.XML = docResult.OuterXml;

            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion


        #region 私有方法
        #region 获取会计期间
        /// <summary>
        /// Reads BDATE and EDATE from WM_ACCOUNTPERIOD, using month as the period number PNO.
        /// Exactly one matching row is required; none or duplicate rows throw. Parameter
        /// placeholders come from SqlHelper.Parameter, so the prefix matches the configured
        /// provider.
        /// </summary>
        private void GetAccountDate(int year, int month, out DateTime bDate, out DateTime eDate)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = "SELECT BDATE,EDATE FROM WM_ACCOUNTPERIOD WHERE APYEAR=" + SqlHelper.Parameter("APYEAR", SolvarixDB.Business)
                + " AND PNO=" + SqlHelper.Parameter("PNO", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "APYEAR", DbType.Int32, year);
            db.AddInParameter(cmd, "PNO", DbType.Int32, month);
            DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
            if (dt.Rows.Count == 1)
            {
                bDate = Convert.ToDateTime(dt.Rows[0]["BDATE"]);
                eDate = Convert.ToDateTime(dt.Rows[0]["EDATE"]);
            }
            else
            {
                throw new Exception("没找到对应会计期间。");
            }
        }
        #endregion

        #region 获取仓库
        /// <summary>
        /// Returns warehouses whose FLAG is 0, as WHID and WHNAME.
        /// </summary>
        private DataSet GetWarehouse()
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = "SELECT WHID,WHNAME FROM WM_WAREHOUSE WHERE FLAG=0";
            DbCommand cmd = db.GetSqlStringCommand(sql);

            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #region 获取物料大类
        /// <summary>
        /// Returns only level-2 material sorts, ordered by MSID. GetMatSortWarehouse treats their
        /// MSIDs as code prefixes.
        /// </summary>
        private DataSet GetMatSort()
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = "SELECT MSID,MSNAME,MSLEVEL FROM WM_MATSORT WHERE MSLEVEL=2 ORDER BY MSID";
            DbCommand cmd = db.GetSqlStringCommand(sql);

            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #region 获取物料大类仓库
        /// <summary>
        /// Lists which warehouses hold each level-2 sort. It fetches the distinct detail MSID/WHID
        /// pairs from posted bills dated before the day after eDate, or with ACCOUNTMONTH 0. It
        /// then maps each detail MSID to every sort MSID that is its prefix. Example: sort "01"
        /// with details "0101"/W1 and "0102"/W1 yields the single row ("01", W1).
        /// </summary>
        private DataSet GetMatSortWarehouse(DateTime eDate, DataSet dsMsSort)
        {
            Database db =DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql=@"SELECT DISTINCT A.MSID,A.WHID 
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID
                WHERE B.STATE=1 ";
            sql+=" AND ((B.ACCOUNTDATE<"+SqlHelper.Parameter("ACCOUNTDATE",SolvarixDB.Business)+") OR (B.ACCOUNTMONTH=0))";
            sql+=" GROUP BY A.MSID,A.WHID";
            DbCommand cmd=db.GetSqlStringCommand(sql);
            // Adding a day makes the strict less-than include bills on eDate itself. Pairs with
            // movement only inside the period are therefore listed, unlike in the carry-forward
            // query.
            db.AddInParameter(cmd,"ACCOUNTDATE",DbType.DateTime,eDate.AddDays(1));
            DataTable dt=db.ExecuteDataSet(cmd).Tables[0];
            
            DataSet ds = new DataSet();
            DataTable table = new DataTable();
            table.Columns.Add("MSID");
            table.Columns.Add("WHID");
            foreach (DataRow dr in dsMsSort.Tables[0].Rows)
            {
                string p = Convert.ToString(dr["MSID"]);
                foreach (DataRow item in dt.Rows)
                {
                    string msid = Convert.ToString(item["MSID"]);
                    string whid = Convert.ToString(item["WHID"]);
                    // A prefix match on strings means a detail code is counted under every level-2
                    // code it begins with. Details under no listed sort are dropped.
                    if (msid.StartsWith(p))
                    {
                        // Keeps each (sort, warehouse) pair once by searching the table built so
                        // far. Each check scans that table, so the cost grows with sorts × detail
                        // pairs × rows.
                        if (table.Select("MSID='" + p + "' and WHID='" + whid + "'").Length == 0)
                        {
                            table.Rows.Add(new object[] { p, whid });
                        }
                    }
                }
            }
            ds.Tables.Add(table);
            return ds;
        }
        #endregion

        #region 获取库存余额-上期结转
        /// <summary>
        /// Computes the balance carried into the period per MSID/WHID: the signed sum over posted
        /// bills dated strictly before date, plus all with ACCOUNTMONTH 0. IOFLAG 1 adds when
        /// BILLFLAG is 1 and subtracts when it is 0; IOFLAG 0 is the reverse. Example: receipt PM
        /// 100 with BILLFLAG 1 and issue PM 30 with BILLFLAG 1 give 70. Other IOFLAG values add 0;
        /// a BILLFLAG outside 0/1 yields NULL, which SUM skips.
        /// </summary>
        private DataSet GetBalanceBroughtForward(DateTime date)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql=@"SELECT 
                ROUND(SUM(CASE B.IOFLAG 
                      WHEN 1 THEN 
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.PM      
                          WHEN 0 THEN A.PM*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.PM*(-1) 
                          WHEN 0 THEN A.PM      
                        END 
                      ELSE 0
                    END
                    ),2) AS PM,
                 ROUND(SUM(CASE B.IOFLAG 
                      WHEN 1 THEN 
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.FM     
                          WHEN 0 THEN A.FM*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.FM*(-1)
                          WHEN 0 THEN A.FM      
                        END 
                      ELSE 0
                    END
                    ),2) AS FM,
                A.MSID,A.WHID 
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID

                WHERE B.STATE=1 ";
            sql+=" AND ((B.ACCOUNTDATE<"+SqlHelper.Parameter("ACCOUNTDATE",SolvarixDB.Business)+") OR (B.ACCOUNTMONTH=0))";
            sql+=" GROUP BY A.MSID,A.WHID";
            DbCommand cmd=db.GetSqlStringCommand(sql);
            // The period's bDate is passed unshifted, so bills dated on bDate fall into the period
            // queries, not here.
            db.AddInParameter(cmd,"ACCOUNTDATE",DbType.DateTime,date);
            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #region 获取库存余额-本期收入
        /// <summary>
        /// Sums the period's posted receipts (IOFLAG 1) per MSID/WHID over dates from bDate up to
        /// but not including the day after eDate. BILLFLAG 0 rows are negated, and BILLTYPE 51 is
        /// excluded. ACCOUNTMONTH 0 bills are left out here; they only count in the carry-forward
        /// sum.
        /// </summary>
        private DataSet GetBalanceIn(DateTime bDate, DateTime eDate)
        {
            Database db=DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql=@"SELECT 
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.PM      
                      WHEN 0 THEN A.PM*(-1) 
                    END 
                    ),2) AS PM,                   
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ),2) AS FM,
                A.MSID,A.WHID 
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID

                WHERE B.STATE=1 AND B.IOFLAG=1 AND B.ACCOUNTMONTH<>0 "+
                " AND (B.ACCOUNTDATE>="+SqlHelper.Parameter("BDATE",SolvarixDB.Business)+") AND (B.ACCOUNTDATE<"+SqlHelper.Parameter("EDATE",SolvarixDB.Business)+") AND B.BILLTYPE<>51 ";
            sql+=" GROUP BY A.MSID,A.WHID";
            DbCommand cmd=db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd,"BDATE",DbType.DateTime,bDate);
            db.AddInParameter(cmd,"EDATE",DbType.DateTime,eDate.AddDays(1));
            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #region 获取库存余额-本期领用
        /// <summary>
        /// Mirrors GetBalanceIn for issues (IOFLAG 0), excluding BILLTYPE 50. A BILLFLAG 1 issue
        /// comes out positive here, whereas the carry-forward query counts it as negative.
        /// </summary>
        private DataSet GetBalanceOut(DateTime bDate, DateTime eDate)
        {
            Database db=DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql=@"SELECT 
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.PM      
                      WHEN 0 THEN A.PM*(-1) 
                    END 
                    ),2) AS PM,
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ),2) AS FM,
                A.MSID,A.WHID 
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID

                WHERE B.STATE=1 AND B.IOFLAG=0 AND B.ACCOUNTMONTH<>0 "
                +" AND (B.ACCOUNTDATE>="+SqlHelper.Parameter("BDATE",SolvarixDB.Business)+") AND (B.ACCOUNTDATE<"+SqlHelper.Parameter("EDATE",SolvarixDB.Business)+") AND B.BILLTYPE<>50 ";
            sql+=" GROUP BY A.MSID,A.WHID";
            DbCommand cmd=db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd,"BDATE",DbType.DateTime,bDate);
            db.AddInParameter(cmd,"EDATE",DbType.DateTime,eDate.AddDays(1));
            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #region 获取专业代码
        /// <summary>
        /// Returns specs whose FDELFLAG is '0', ordered by SPECORDER. GetMaterialFee and
        /// GetCollectFee both use this list.
        /// </summary>
        private DataSet GetSpec()
        {
            string sql = "SELECT SPECID,SPECNAME,SPECORDER,EDITTIME,REMARK FROM EM_SPECDATA WHERE FDELFLAG='0' ORDER BY SPECORDER";
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            DataSet ds = db.ExecuteDataSet(cmd);
            return ds;
        }
        #endregion

        #region 获取物料费用资料表
        /// <summary>
        /// Returns every charge sort, with no filter on STOPFLAG, ordered by SHOWORDER; PARENTID is
        /// passed through unchanged.
        /// </summary>
        private DataSet GetCharge()
        {
            string sql = "SELECT CSID,CSNAME,PARENTID,SHOWORDER,ISPROJECT,STOPFLAG,REMARK FROM WM_CHARGESORT ORDER BY SHOWORDER";
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            DataSet ds = db.ExecuteDataSet(cmd);
            return ds;
        }
        #endregion

        #region 获取物料费用
        /// <summary>
        /// Sums posted issues of bill types 20 and 30 in the range from bDate to the end of eDate,
        /// per MSID and SPECID. SPECID comes through a left join on the requisition detail. Detail
        /// rows with no matching requisition line get a null SPECID and are summed together in one
        /// group per material.
        /// </summary>
        private DataSet GetFee(DateTime bDate, DateTime eDate)
        {
            Database db=DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql=@"SELECT 
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.PM      
                      WHEN 0 THEN A.PM*(-1) 
                    END 
                    ),2) AS PM,
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ),2) AS FM,
                A.MSID,C.SPECID
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID LEFT JOIN WM_REQUISITIONDETAIL C ON A.OBDID=C.GUID
                WHERE B.STATE=1 AND B.IOFLAG=0 AND B.ACCOUNTMONTH<>0                
                AND B.BILLTYPE IN (20,30)  AND (B.ACCOUNTDATE>="+SqlHelper.Parameter("BDATE",SolvarixDB.Business)+") AND (B.ACCOUNTDATE<"+SqlHelper.Parameter("EDATE",SolvarixDB.Business)+") AND B.BILLTYPE IN (20,30)  GROUP BY A.MSID,C.SPECID ";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd,"BDATE",DbType.DateTime,bDate);
            db.AddInParameter(cmd,"EDATE",DbType.DateTime,eDate.AddDays(1));
            return db.ExecuteDataSet(cmd);
        }
        #endregion

        #region 获取物料费用
        /// <summary>
        /// Uses the same filter as GetFee but groups by charge sort CSID, DEPTNAME and SPECID, so
        /// one material can contribute to several groups. Callers control the range only through
        /// bDate and eDate.
        /// </summary>
        private DataSet GetMatsFee(DateTime bDate, DateTime eDate)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql=@"SELECT 
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.PM      
                      WHEN 0 THEN A.PM*(-1) 
                    END 
                    ),2) AS PM,
                ROUND(SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ),2) AS FM,
                A.CSID,A.DEPTNAME,C.SPECID 
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID LEFT JOIN WM_REQUISITIONDETAIL C ON A.OBDID=C.GUID
                WHERE B.STATE=1 AND B.IOFLAG=0 AND B.ACCOUNTMONTH<>0                
                AND B.BILLTYPE IN (20,30)  AND (B.ACCOUNTDATE>="+SqlHelper.Parameter("BDATE",SolvarixDB.Business)+") AND (B.ACCOUNTDATE<"+SqlHelper.Parameter("EDATE",SolvarixDB.Business)+") GROUP BY A.CSID,A.DEPTNAME,C.SPECID ";

            DbCommand cmd=db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd,"BDATE",DbType.DateTime,bDate);
            db.AddInParameter(cmd,"EDATE",DbType.DateTime,eDate.AddDays(1));
            return db.ExecuteDataSet(cmd);
        }
        #endregion 
        #endregion
    }
}
