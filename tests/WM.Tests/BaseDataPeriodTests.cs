/*
 * Exercises account periods and plan price adjustment bills against the shared test database,
 * using raw SQL through Scalar and Execute both to set up rows and to check what the business
 * classes wrote. Small helpers build the request XML, look up period GUIDs by year and number, and
 * run period calls that need the caller's transaction inside one that is committed. The month-end
 * test moves the current-period flag to January 2030 and restores the previous current period in a
 * finally block, so later tests see the period they started with.
 */
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Xunit;

namespace WM.Tests
{
    /// <summary>Account periods (J8) and plan price adjustment bills (J19).</summary>
    public class BaseDataPeriodTests : WorldTest
    {
        /// <summary>
        /// Passes when ERROR contains the expected message; a null ERROR is compared as an empty
        /// string, so a call that succeeded fails the assertion instead of throwing.
        /// </summary>
        private static void Refused(OperateResult result, string error) => Assert.Contains(error, result.ERROR ?? "");

        /// <summary>
        /// Convert.ToString turns a missing row's null scalar into an empty string, so an unknown
        /// year or period number yields "" rather than null.
        /// </summary>
        private static string Period(int year, int pno) => Convert.ToString(Scalar("SELECT GUID FROM WM_ACCOUNTPERIOD WHERE APYEAR=" + year + " AND PNO=" + pno));

        /// <summary>
        /// Name and dates are concatenated unescaped, so they must be XML-safe text; dates are
        /// passed as yyyy-MM-dd.
        /// </summary>
        private static string PeriodXml(string guid, string name, string bdate, string edate) =>
            "<Data><GUID>" + guid + "</GUID><NAME>" + name + "</NAME><BDATE>" + bdate + "</BDATE><EDATE>" + edate + "</EDATE></Data>";

        /// <summary>Makes the given period the current one, as Sys.Initialize does; returns the one it replaced.</summary>
        private static string MakeCurrent(string apGuid)
        {
            // Read before the flag is cleared so the caller can put it back; empty when no period
            // is current.
            string old = Convert.ToString(Scalar("SELECT GUID FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1"));
            // Clearing every current flag first leaves only the period that SetCurrent marks as
            // current.
            Execute("UPDATE WM_ACCOUNTPERIOD SET ISCURRENT=0 WHERE ISCURRENT=1");
            // SetCurrent takes the caller's database and transaction, so it runs through
            // InTransaction, which commits.
            InTransaction((db, tran) => AccountPeriod.SetCurrent(apGuid, db, tran));
            return old;
        }

        /// <summary>Runs a call that takes the caller's transaction, as the bills do, and commits it.</summary>
        private static void InTransaction(Action<Database, DbTransaction> call)
        {
            // Each call opens its own connection, so work done here is separate from the Scalar
            // and Execute helpers.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                // If the call throws, Commit is skipped and the exception reaches the test with
                // nothing committed; the CheckAccountDate checks rely on this to read the thrown
                // message.
                call(db, tran);
                tran.Commit();
            }
        }

        [Fact]
        public void PeriodsAreCreatedReadAndUpdated()
        {
            // UNIT 1 with start day 1 is expected to give twelve monthly periods for 2031; the
            // second ends on 28 February because 2031 is not a leap year.
            Ok(AccountPeriod.Create(Xml("<Data><YEAR>2031</YEAR><UNIT>1</UNIT><STARTDAY>1</STARTDAY></Data>")));
            XmlNodeList months = Ok(AccountPeriod.Get(Xml("<Data><APYEAR>2031</APYEAR></Data>"))).SelectNodes("//R");
            Assert.Equal(12, months.Count);
            Assert.Equal(new DateTime(2031, 2, 28), Convert.ToDateTime(months[1].SelectSingleNode("EDATE").InnerText));
            // Renames December and moves its end one day earlier; both values are then read back
            // from the table as stored.
            Ok(new AccountPeriod().Update(Xml(PeriodXml(Period(2031, 12), "BD December", "2031-12-01", "2031-12-30"))));
            Assert.Equal("BD December", Scalar("SELECT APNAME FROM WM_ACCOUNTPERIOD WHERE APYEAR=2031 AND PNO=12"));
            Assert.Equal(new DateTime(2031, 12, 30), Convert.ToDateTime(Scalar("SELECT EDATE FROM WM_ACCOUNTPERIOD WHERE APYEAR=2031 AND PNO=12")));
        }

        [Fact]
        public void PeriodRulesRefuseGapsReversedDatesAndAYearInUse()
        {
            Started();
            // UNIT 3 gives quarters, so four periods are expected for 2032.
            Ok(AccountPeriod.Create(Xml("<Data><YEAR>2032</YEAR><UNIT>3</UNIT><STARTDAY>1</STARTDAY></Data>")));
            Assert.Equal(4, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_ACCOUNTPERIOD WHERE APYEAR=2032")));
            AccountPeriod ap = new AccountPeriod();
            // With quarters starting on the 1st, Q1 ends on 31 March, so a Q2 that starts on 2
            // April leaves a one-day gap and the adjacency rule refuses it.
            Refused(ap.Update(Xml(PeriodXml(Period(2032, 2), "Q2", "2032-04-02", "2032-06-30"))), "开始日期必须和相邻会计期间的终止日期连续。");
            // A start after the end is refused; each rule is checked with its own call so one
            // refusal cannot hide another.
            Refused(ap.Update(Xml(PeriodXml(Period(2032, 2), "Q2", "2032-06-30", "2032-04-01"))), "起始时间不能大于终止时间。");
            // Periods for the current year are already in use once Started() has run, so creating
            // them again is refused.
            Refused(AccountPeriod.Create(Xml("<Data><YEAR>" + DateTime.Today.Year + "</YEAR><UNIT>1</UNIT><STARTDAY>1</STARTDAY></Data>")), "此年度期间已创建并正在使用。");
        }

        [Fact]
        public void MonthEndCloseKeepsPlanPricesAndUndoCloseReturns()
        {
            Started();
            // Plan price 10; the confirmed adjustment below raises it to 12 inside January.
            string mguid = PlanMaterial("BDPP1", 10);
            Ok(AccountPeriod.Create(Xml("<Data><YEAR>2030</YEAR><UNIT>1</UNIT><STARTDAY>1</STARTDAY></Data>")));
            string jan = Period(2030, 1), feb = Period(2030, 2);
            // January 2030 becomes current so the closing calls act on it; the period it replaced
            // is restored in finally.
            string old = MakeCurrent(jan);
            try
            {
                AccountPeriod ap = new AccountPeriod();
                // Close is refused before Closing has run, and UndoClosing is refused when nothing
                // has been closed with Closing.
                Refused(ap.Close(Xml("<Data/>")), "当前期间未关帐，不能结账。");
                Refused(ap.UndoClosing(Xml("<Data/>")), "当前期间未关账，不能反关帐。");
                Ok(new PriceAdjustment().SaveBill(Xml(AdjustXml("confirm", null, mguid, "12", new DateTime(2030, 1, 15)))));
                Ok(ap.Closing(Xml("<Data/>")));
                // Closing twice is refused.
                Refused(ap.Closing(Xml("<Data/>")), "当前期间已关帐。");
                // After Closing, a new bill dated inside January is refused.
                Refused(new PriceAdjustment().SaveBill(Xml(AdjustXml("insert", null, mguid, "13", new DateTime(2030, 1, 16)))), "单据日期对应的期间须为未结账状态。");
                // UndoClose is refused until Close has run.
                Refused(ap.UndoClose(Xml("<Data/>")), "当前期间已关帐，不能反结账。");
                // Close moves the current flag to February, sets January's STATE to 1 and keeps
                // January's plan price of 12 in WM_MATPLANPRICE.
                Ok(ap.Close(Xml("<Data/>")));
                Assert.Equal(feb, Scalar("SELECT GUID FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1"));
                Assert.Equal(1, Convert.ToInt32(Scalar("SELECT STATE FROM WM_ACCOUNTPERIOD WHERE GUID='" + jan + "'")));
                Assert.Equal(12.0, Convert.ToDouble(Scalar("SELECT PLANP FROM WM_MATPLANPRICE WHERE APGUID='" + jan + "' AND MGUID='" + mguid + "'")));
                // UndoClose returns the current flag to January with STATE 0 and drops January's
                // kept price rows, while the material's own PLANP stays 12.
                Ok(ap.UndoClose(Xml("<Data/>")));
                Assert.Equal(jan, Scalar("SELECT GUID FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1"));
                Assert.Equal(0, Convert.ToInt32(Scalar("SELECT STATE FROM WM_ACCOUNTPERIOD WHERE GUID='" + jan + "'")));
                Assert.Null(Scalar("SELECT PLANP FROM WM_MATPLANPRICE WHERE APGUID='" + jan + "'"));
                Assert.Equal(12.0, Convert.ToDouble(Scalar("SELECT PLANP FROM WM_MATCODE WHERE GUID='" + mguid + "'")));
                // A Closing followed by UndoClosing leaves January open again with STATE 0.
                Ok(ap.Closing(Xml("<Data/>")));
                Ok(ap.UndoClosing(Xml("<Data/>")));
                Assert.Equal(0, Convert.ToInt32(Scalar("SELECT STATE FROM WM_ACCOUNTPERIOD WHERE GUID='" + jan + "'")));
            }
            finally
            {
                // Runs even when an assertion failed; the 2030 periods and the material stay in
                // the database.
                MakeCurrent(old);
            }
        }

        [Fact]
        public void BillDatesAreCheckedAgainstTheCurrentPeriod()
        {
            Started();
            int year = 0, month = 0;
            DateTime bDate = DateTime.MinValue, eDate = DateTime.MinValue;
            // CheckAccountDate maps a date to the year and month of the period that covers it.
            InTransaction((db, tran) => AccountPeriod.CheckAccountDate(DateTime.Today, db, tran, out year, out month));
            Assert.Equal(DateTime.Today.Year, year);
            Assert.Equal(DateTime.Today.Month, month);
            // The current period is expected to span a calendar month: for a date of 15 March that
            // is 1 March to 31 March, from AddMonths(1).AddDays(-1).
            InTransaction((db, tran) => AccountPeriod.GetCurrent(db, tran, out bDate, out eDate));
            Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), bDate);
            Assert.Equal(bDate.AddMonths(1).AddDays(-1), eDate);
            // No period covers 2099, so the call throws and InTransaction lets the exception
            // through.
            Assert.Equal("未找到单据日期对应的会计期间。", Assert.Throws<Exception>(() => InTransaction((db, tran) => AccountPeriod.CheckAccountDate(new DateTime(2099, 1, 1), db, tran, out year, out month))).Message);
            // The day before the current period lies in the previous, settled month; the check is
            // skipped in January, when that day falls in the year before.
            if (DateTime.Today.Month > 1)
                Assert.Equal("单据日期对应的期间须为未结账状态。", Assert.Throws<Exception>(() => InTransaction((db, tran) => AccountPeriod.CheckAccountDate(bDate.AddDays(-1), db, tran, out year, out month))).Message);
        }

        /// <summary>
        /// One material row with quantity 4, previous price 10 and the given new price. For update
        /// and confirm, saved supplies GUID, BILLID (from CUSTOMERINFO) and UPDATESTAMP; when saved
        /// is null, ?. and concatenation leave those elements empty. The account date defaults to
        /// today.
        /// </summary>
        private static string AdjustXml(string cmd, OperateResult saved, string mguid, string price, DateTime? date = null) =>
            "<Data><CMDTYPE>" + cmd + "</CMDTYPE><MASTER><GUID>" + saved?.GUID + "</GUID><BILLID>" + saved?.CUSTOMERINFO + "</BILLID><UPDATESTAMP>" + saved?.UPDATESTAMP + "</UPDATESTAMP>"
            + "<ACCOUNTDATE>" + (date ?? DateTime.Today).ToString("yyyy-MM-dd") + "</ACCOUNTDATE></MASTER><MATS><R><MGUID>" + mguid + "</MGUID><N>4</N><PREPRICE>10</PREPRICE><CURPRICE>" + price + "</CURPRICE></R></MATS></Data>";

        [Fact]
        public void PriceAdjustmentIsSavedFoundConfirmedAndRepricesStock()
        {
            Started();
            string mguid = PlanMaterial("BDPP2", 10);
            // Stock of 4 units at plan price 10 (money 40, difference 0); repricing to 12 is
            // expected to give PP1 12, PM 4 × 12 = 48 and DM 40 − 48 = −8.
            Execute("INSERT INTO WM_MATSTOCK(MGUID,WHID,MCODE,CONV,N1,FM,FP1,PP1,PM,DM) VALUES('" + mguid + "','" + Warehouse("BDW9") + "','BDPP2',1,4,40,10,10,40,0)");
            PriceAdjustment pa = new PriceAdjustment();
            OperateResult added = pa.SaveBill(Xml(AdjustXml("insert", null, mguid, "11")));
            Ok(added);
            OperateResult updated = pa.SaveBill(Xml(AdjustXml("update", added, mguid, "12")));
            Ok(updated);
            // Reuses the first save's UPDATESTAMP after the update has changed it, so the save is
            // refused as stale.
            Refused(pa.SaveBill(Xml(AdjustXml("update", added, mguid, "13"))), "您保存的单据已被修改，请重新打开。");
            // DIFMONEY 8 is 4 units × (12 − 10).
            Assert.NotNull(Ok(pa.GetAll(Xml("<Data><GUID>" + added.GUID + "</GUID></Data>"))).SelectSingleNode("/Data[MASTER/BILLID='" + added.CUSTOMERINFO + "']/MATS/R[CURPRICE=12 and DIFMONEY=8]"));
            string find = "<Data><YEAR>" + DateTime.Today.Year + "</YEAR><BMONTH>" + DateTime.Today.Month + "</BMONTH><EMONTH>" + DateTime.Today.Month + "</EMONTH><STATE>{0}</STATE></Data>";
            Assert.NotNull(Ok(PriceAdjustment.Find(Xml(string.Format(find, 0)))).SelectSingleNode("//R[GUID='" + added.GUID + "']"));
            // An added row with quantity "x" makes the confirm fail with the .NET number-parse
            // message; the next check shows STATE still 0 and PLANP still 10, so nothing of the
            // failed confirm was kept.
            Refused(pa.SaveBill(Xml(AdjustXml("confirm", updated, mguid, "12").Replace("</R>", "</R><R><MGUID>" + mguid + "</MGUID><N>x</N><CURPRICE>12</CURPRICE></R>"))), "Input string was not in a correct format.");
            Assert.Equal("0 10", Scalar("SELECT CONCAT(A.STATE,' ',M.PLANP) FROM WM_PRICEADJUSTMENT A, WM_MATCODE M WHERE A.GUID='" + added.GUID + "' AND M.GUID='" + mguid + "'"));
            Ok(pa.SaveBill(Xml(AdjustXml("confirm", updated, mguid, "12"))));
            Assert.NotNull(Ok(PriceAdjustment.Find(Xml(string.Format(find, 1)))).SelectSingleNode("//R[GUID='" + added.GUID + "']"));
            Assert.Equal(12.0, Convert.ToDouble(Scalar("SELECT PLANP FROM WM_MATCODE WHERE GUID='" + mguid + "'")));
            Assert.Equal("12/48/-8", Scalar("SELECT CONCAT(PP1,'/',PM,'/',DM) FROM WM_MATSTOCK WHERE MGUID='" + mguid + "'"));
            // A confirmed bill cannot be deleted.
            Refused(pa.Delete(Xml("<Data><GUID>" + added.GUID + "</GUID></Data>")), "单据已确认，不能删除。");
            OperateResult other = pa.SaveBill(Xml(AdjustXml("insert", null, mguid, "15")));
            Ok(other);
            Ok(pa.Delete(Xml("<Data><GUID>" + other.GUID + "</GUID></Data>")));
            // Deleting an unconfirmed bill also removes its detail rows.
            Assert.Null(Scalar("SELECT BILLGUID FROM WM_PRICEADJUSTDETAIL WHERE BILLGUID='" + other.GUID + "'"));
            // Strips MATS, so a confirm with no earlier save and no material rows is expected to
            // create the bill with STATE 1.
            OperateResult empty = pa.SaveBill(Xml(Regex.Replace(AdjustXml("confirm", null, mguid, "15"), "<MATS>.*</MATS>", "")));
            Ok(empty);
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT STATE FROM WM_PRICEADJUSTMENT WHERE GUID='" + empty.GUID + "'")));
        }

        /// <summary>A plan-priced material (PRICEPLAN 3); returns its GUID.</summary>
        private static string PlanMaterial(string mcode, double planPrice)
        {
            // Returns the existing GUID when the code is already there, so the material is added
            // once per database; its plan price is then whatever earlier tests left.
            object guid = Scalar("SELECT GUID FROM WM_MATCODE WHERE MCODE='" + mcode + "'");
            if (guid != null) return guid.ToString();
            Ok(new Material().Add(Xml("<Data><MCODE>" + mcode + "</MCODE><MNAME>" + mcode + " name</MNAME><MNEMONICCODE/><MSID>" + Sort("BDPS") + "</MSID>"
                + "<SPECS/><MATERIAL/><BARCODE/><IMAGECODE/><EQUIPNAME/><EQUIPMODEL/><MAINUNIT>个</MAINUNIT><ASSUNIT/><AP/><CONV>1</CONV>"
                + "<WHGUID/><MABC/><PRICEPLAN>3</PRICEPLAN><PLANP>" + planPrice + "</PLANP><MP>0</MP><PP>2</PP><SOTCKPERIOD/><ADDEDTAX>0.17</ADDEDTAX>"
                + "<REMARK/><UBOUND/><LBOUND/><SBOUND/><CTRLFLAG>0</CTRLFLAG><MASSFLAG>0</MASSFLAG><BATCHFLAG>0</BATCHFLAG><MASSDAYS/><AGEFLAG>0</AGEFLAG>"
                + "<ISCURRENTMAT>0</ISCURRENTMAT><STOPFLAG>0</STOPFLAG><CF>1</CF></Data>")));
            // Read back by code because only Add's error is checked.
            return Scalar("SELECT GUID FROM WM_MATCODE WHERE MCODE='" + mcode + "'").ToString();
        }
    }
}
