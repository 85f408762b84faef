/*
 * Checks month-end costing and stock queries by confirming bills with set quantities and prices
 * through the shared Proxy and Stock classes. The results of cost calculation, balance reports and
 * stock queries are then compared with worked totals. StockCostTests reprices the month's issues
 * at the weighted average, reads the balance functions inside a transaction, and rebuilds stock
 * with Refresh. StockQueryTests reads stock by warehouse, batch and period, including transfers
 * and a plan-priced material.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Xunit;

namespace WM.Tests
{
    /// <summary>Month-end cost calculation and balances (J34).</summary>
    public class StockCostTests : StockTest
    {
        [Fact]
        public void CostCalculateRepricesIssuesAtTheMonthAverage()
        {
            Started();
            string m = Material("ST-AVG", "ST");
            Execute("UPDATE WM_MATCODE SET PRICEPLAN=1 WHERE GUID='" + m + "'");
            // Receipts of 10 at 5 (50) and 10 at 8 (80) surround issues of 4 and 2. The first
            // issue is posted at 5, a price the cost run later replaces.
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50, "ST-W3"), "<BILLID>ST-AVG-IN1</BILLID>", "ST-W3"))));
            OperateResult out1 = Passed(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 5, 20, "ST-W3"), "<BILLID>ST-AVG-OUT1</BILLID>", "ST-W3"))));
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 8, 80, "ST-W3"), "<BILLID>ST-AVG-IN2</BILLID>", "ST-W3"))));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 2, 6, 12, "ST-W3"), "<BILLID>ST-AVG-OUT2</BILLID>", "ST-W3"))));
            // The plan-priced material receives 10 at 5 and issues 4 at 6. After the run the issue
            // carries FM 4 × 5 = 20, PM 16 (4 per unit) and DM 20 − 16 = 4.
            string plan = Material("ST-AVGPLAN", "ST", 4);
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(plan, 10, 5, 50, "ST-W3"), "<BILLID>ST-AVGPLAN-IN</BILLID>", "ST-W3"))));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(plan, 4, 6, 24, "ST-W3"), "<BILLID>ST-AVGPLAN-OUT</BILLID>", "ST-W3"))));
            // Of the four ST-AVG bills confirmed, this lookup returns two rows for the material.
            XmlDocument bills = Ok(Proxy.GetBillForCostCalculate(Xml("<Data><MSID>ST</MSID><WHID>ST-W3</WHID></Data>")));
            Assert.Equal(2, bills.SelectNodes("//R[MCODE='ST-AVG']").Count);

            Ok(Proxy.CostCalculate(Xml("<Data><MSID>ST</MSID><WHID>ST-W3</WHID></Data>")));
            // (50 + 80) / (10 + 10) = 6.5 for every issue of the month.
            Assert.Equal(26.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_IOBILLDETAIL WHERE BILLID='ST-AVG-OUT1'")));
            Assert.Equal(6.5, Convert.ToDouble(Scalar("SELECT FP1 FROM WM_IOBILLDETAIL WHERE BILLID='ST-AVG-OUT2'")));
            Assert.Equal(13.0, Convert.ToDouble(Scalar("SELECT SUMMONEY FROM WM_IOBILL WHERE BILLID='ST-AVG-OUT2'")));
            // Stock after the run is 20 − 6 = 14 units and 130 − 39 = 91 money, giving 91 / 14 =
            // 6.5.
            Assert.Equal("14|91|6.5", StockRow(m, "ST-W3"));
            // A plan-priced material's issue goes out at the day's average, its difference money with it.
            Assert.Equal("20|16|4", Convert.ToString(Scalar("SELECT CONCAT(FM,'|',PM,'|',DM) FROM WM_IOBILLDETAIL WHERE BILLID='ST-AVGPLAN-OUT'")));
            // The stock detail row agrees with the 14 units on the stock row.
            Assert.Equal(14.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHID='ST-W3'")));

            // The balance functions take an open database and transaction, so they run inside one
            // with the current account period's dates.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                DateTime bDate, eDate;
                AccountPeriod.GetCurrent(db, tran, out bDate, out eDate);
                List<string> mats = new List<string> { m };
                // A material first stocked in this period has no brought-forward row.
                Assert.Null(Proxy.GetBalanceBroughtForward(bDate, mats, db, tran).SelectSingleNode("//R[MGUID='" + m + "']"));
                // Money in is 50 + 80 = 130, money out after repricing is 26 + 13 = 39, and the
                // IOFLAG 0 day row holds 4 + 2 = 6 units issued.
                Assert.Equal("130", Proxy.GetBalanceIn(bDate, eDate, mats, db, tran).SelectSingleNode("//R[WHID='ST-W3']/FM").InnerText);
                Assert.Equal("39", Proxy.GetBalanceOut(bDate, eDate, mats, db, tran).SelectSingleNode("//R[WHID='ST-W3']/FM").InnerText);
                Assert.Equal("6", Proxy.GetDayBalance(bDate, eDate, mats, db, tran).SelectSingleNode("//R[WHID='ST-W3' and IOFLAG=0]/N1").InnerText);
                // Refresh rebuilds stock from the confirmed bills.
                Execute("UPDATE WM_MATSTOCK SET N1=999, FM=1 WHERE MGUID='" + m + "'");
                // The stock row was corrupted first, so matching values afterwards can only come
                // from rebuilding out of the confirmed bills.
                Stock.Refresh(db, tran);
                // Committing keeps the rebuilt rows, so StockRow can read them after the
                // connection closes.
                tran.Commit();
            }
            Assert.Equal("14|91|6.5", StockRow(m, "ST-W3"));

            // Attaches an invoice number to the first issue bill, found by its GUID.
            Ok(Proxy.AddInvoiceNo(Xml("<Data><GUID>" + out1.GUID + "</GUID><INVOICENO>ST-INV-1</INVOICENO></Data>")));
            Assert.Equal("ST-INV-1", Scalar("SELECT INVOICENO FROM WM_IOBILL WHERE GUID='" + out1.GUID + "'"));
        }
    }

    /// <summary>Stock queries (J35).</summary>
    public class StockQueryTests : StockTest
    {
        [Fact]
        public void StockIsQueriedByWarehouseBatchAndPeriod()
        {
            Started();
            string m = Material("ST-Q", "ST");
            // 10 in at 5 and 3 out at 5, both in batch Q1, leave 7 units worth 50 − 15 = 35.
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50, "ST-W4", batch: "Q1"), "<BILLID>ST-Q-IN</BILLID>", "ST-W4"))));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 3, 5, 15, "ST-W4", batch: "Q1"), "<BILLID>ST-Q-OUT</BILLID>", "ST-W4"))));
            string filter = "<MCODE>ST-Q</MCODE><WHID>ST-W4</WHID>";
            // With GROUP 1 and the batch and position checks off, the total row carries N1 7 and
            // FM 35.
            XmlDocument total = Ok(Proxy.StockQuery(Xml("<Data>" + filter + "<WHPOSIDCHECK>0</WHPOSIDCHECK><MATBATCHCHECK>0</MATBATCHCHECK><GROUP>1</GROUP></Data>")));
            Assert.Equal("35", total.SelectSingleNode("//R[MCODE='ST-Q' and WHNAME='ST-W4 store' and N1='7']/FM").InnerText);
            // With MATBATCHCHECK 1, the MATBATCH value Q still returns the Q1 row with its 7
            // units.
            XmlDocument batches = Ok(Proxy.StockQuery(Xml("<Data>" + filter + "<WHPOSIDCHECK>0</WHPOSIDCHECK><MATBATCHCHECK>1</MATBATCHCHECK><MATBATCH>Q</MATBATCH><GROUP>0</GROUP></Data>")));
            Assert.Equal("7", batches.SelectSingleNode("//R[MATBATCH='Q1']/N1").InnerText);

            Stock stock = new Stock();
            // Each of the three Stock reads reports the 7 left.
            Assert.Equal("7", Ok(stock.GetStockMaterialsByWhid(Xml("<Data>" + filter + "<MSID>ST</MSID></Data>"))).SelectSingleNode("//R[MCODE='ST-Q']/SN1").InnerText);
            Assert.Equal("7", Ok(stock.GetDetail(Xml("<Data><WHID>ST-W4</WHID><MGUID>" + m + "</MGUID></Data>"))).SelectSingleNode("//R[MATBATCH='Q1']/N1").InnerText);
            Assert.Equal("7", Ok(stock.GetMaterialsStockDetail(Xml("<Data><WHID>ST-W4</WHID><MGUIDLIST>" + m + "</MGUIDLIST><MATCH>0</MATCH></Data>"))).SelectSingleNode("//R[MCODE='ST-Q']/N1").InnerText);

            // The filter covers today only, with transfers and in/out rows included. The same
            // string is reused below for the plan-priced material by swapping the filter.
            string period = "<Data><BDATE>" + Today + "</BDATE><EDATE>" + Today + "</EDATE>" + filter + "<MNAME/><SPECS/><MSID/><HASTRANSFER>1</HASTRANSFER><HASINOUT>1</HASINOUT><NOINOUTNODIS>1</NOINOUTNODIS><NOENDMONEYNODIS>1</NOENDMONEYNODIS></Data>";
            XmlDocument balance = Ok(stock.GetBalance(Xml(period)));
            Assert.NotNull(balance.SelectSingleNode("/Data/MATS/R[MCODE='ST-Q']"));
            Assert.Equal("50", balance.SelectSingleNode("/Data/IN/R[MGUID='" + m + "']/FM").InnerText);
            Assert.Equal("15", balance.SelectSingleNode("/Data/OUT/R[MGUID='" + m + "']/FM").InnerText);
            // A single row gives in 10, out 3, end 7 and end money 35.
            XmlNode row = Ok(stock.GetBalanceNew(Xml(period))).SelectSingleNode("/Data/MATS/R[MCODE='ST-Q']");
            Assert.Equal("10|3|7|35", row.SelectSingleNode("IN1").InnerText + "|" + row.SelectSingleNode("ON1").InnerText + "|" + row.SelectSingleNode("EN1").InnerText + "|" + row.SelectSingleNode("EFM").InnerText);

            // a warehouse that only took a transfer in has no row when transfers are left out
            Ok(new Transfer().Confirm(Xml("<Data><ACCOUNTDATE>" + Today + "</ACCOUNTDATE><WHID_OUT>ST-W4</WHID_OUT><WHID_IN>" + Warehouse("ST-W5") + "</WHID_IN><REMARK/><MATS><R><MGUID>" + m
                + "</MGUID><MAINUNIT>个</MAINUNIT><UNITFLAG>1</UNITFLAG><N>2</N><M>10</M><WHID_OUT>ST-W4</WHID_OUT><MATBATCH_OUT>Q1</MATBATCH_OUT><WHID_IN>ST-W5</WHID_IN></R></MATS></Data>")));
            // HASTRANSFER is left open at the end, so each call below closes it with 0 or 1.
            string moved = "<Data><BDATE>" + Today + "</BDATE><EDATE>" + Today + "</EDATE><MCODE>ST-Q</MCODE><WHID>ST-W5</WHID><HASINOUT>1</HASINOUT><NOINOUTNODIS>0</NOINOUTNODIS><NOENDMONEYNODIS>0</NOENDMONEYNODIS><HASTRANSFER>";
            Assert.Null(Ok(stock.GetBalance(Xml(moved + "0</HASTRANSFER></Data>"))).SelectSingleNode("/Data/MATS/R"));
            Assert.Null(Ok(stock.GetBalanceNew(Xml(moved + "0</HASTRANSFER></Data>"))).SelectSingleNode("/Data/MATS/R"));
            // With transfers counted, ST-W5 ends with the 2 units moved in.
            Assert.Equal("2", Ok(stock.GetBalanceNew(Xml(moved + "1</HASTRANSFER></Data>"))).SelectSingleNode("/Data/MATS/R[WHID='ST-W5']/EN1").InnerText);

            // a plan-priced material stocked in two warehouses has exactly one row per warehouse
            string pm = Material("ST-PQ", "ST", 4);
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(pm, 2, 4, 8, "ST-W4"), "<BILLID>ST-PQ-IN1</BILLID>", "ST-W4"))));
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(pm, 3, 4, 12, "ST-W5"), "<BILLID>ST-PQ-IN2</BILLID>", "ST-W5"))));
            // Stores a plan price of 4 for whichever account period covers today.
            Execute("INSERT INTO WM_MATPLANPRICE(APGUID,MGUID,MCODE,PLANP) SELECT GUID,'" + pm + "','ST-PQ',4 FROM WM_ACCOUNTPERIOD WHERE BDATE<=NOW() AND EDATE>=CURDATE()");
            // Replacing the filter drops the WHID, so both warehouses come back: 2 at 4 in ST-W4
            // and 3 at 4 in ST-W5.
            XmlDocument planned = Ok(stock.GetBalanceNew(Xml(period.Replace(filter, "<MCODE>ST-PQ</MCODE>"))));
            Assert.Equal("1|1", planned.SelectNodes("/Data/MATS/R[WHID='ST-W4']").Count + "|" + planned.SelectNodes("/Data/MATS/R[WHID='ST-W5']").Count);
        }
    }
}
