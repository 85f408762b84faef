/*
 * Runs stocktakes (Check, aliased StockCheck) and transfers (Transfer) through add, find, update,
 * confirm, undo and delete, and checks the errors returned for forbidden requests. StockedTest
 * puts stock in as a confirmed other-in bill, freezes a warehouse through the warehouse page and
 * reads N1 from WM_MATSTOCK. Each call returns an UPDATESTAMP that the next update, confirm or
 * undo on the same bill must carry. A confirmed stocktake is booked as bill types 60 and 61, and a
 * confirmed transfer as types 50 and 51. In both cases the detail rows carry the source GUID in
 * OBID.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Xunit;
using StockCheck = Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Check;

namespace WM.Tests
{
    /// <summary>Stock put in the way a user does it: a confirmed other-in bill (BILLTYPE 31).</summary>
    public abstract class StockedTest : WorldTest
    {
        /// <summary>
        /// The line is in the main unit (UNITFLAG 1) with money n × price, so the stock's average
        /// price equals price.
        /// </summary>
        protected static void StockIn(string whid, string mguid, double n, double price)
        {
            // A BillProxy is built here because StockedTest does not derive from StockTest and so
            // cannot use its shared Proxy.
            Ok(new BillProxy().Confirm(Xml("<Data><BILLTYPE>31</BILLTYPE><CHILDTYPE>" + OtherType(0) + "</CHILDTYPE><ACCOUNTDATE>" + Today + "</ACCOUNTDATE><BILLFLAG>1</BILLFLAG><WHID>" + whid
                + "</WHID><MATS><R><MGUID>" + mguid + "</MGUID><UNITFLAG>1</UNITFLAG><N>" + n + "</N><P>" + price + "</P><M>" + n * price + "</M><WHID>" + whid + "</WHID></R></MATS></Data>")));
        }

        /// <summary>Freezes a warehouse through the warehouse page (STOPFLAG 2).</summary>
        protected static void Freeze(string whid)
        {
            // The whole record is sent back with its GUID looked up by WHID, and the name is kept
            // as "<whid> store"; only STOPFLAG 2 changes.
            Ok(new Warehouse().Update(Xml("<Data><GUID>" + Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='" + whid + "'") + "</GUID><ID>" + whid + "</ID><NAME>" + whid
                + " store</NAME><CUSTODIAN>" + User + "</CUSTODIAN><CUSTODIANNAME>管理员</CUSTODIANNAME><REMARK/><STOPFLAG>2</STOPFLAG></Data>")));
        }

        protected static double Stock(string whid, string mguid)
        {
            return Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCK WHERE WHID='" + whid + "' AND MGUID='" + mguid + "'"));
        }

        /// <summary>
        /// The whole ERROR text must match, not only part of it.
        /// </summary>
        protected static void Fails(string error, OperateResult result)
        {
            Assert.Equal(error, result.ERROR);
        }
    }

    public class StockTakeTests : StockedTest
    {
        /// <summary>
        /// An empty head makes a new bill; each line gets the warehouse's WHID appended, which some
        /// tests replace to blank it.
        /// </summary>
        private static string CheckXml(string head, string whid, params string[] lines)
        {
            string xml = "<Data>" + head + "<ACCOUNTDATE>" + Today + "</ACCOUNTDATE><WHID>" + whid + "</WHID><REMARK>count</REMARK><MATS>";
            foreach (string line in lines) xml += "<R>" + line + "<WHID>" + whid + "</WHID></R>";
            return xml + "</MATS></Data>";
        }

        /// <summary>
        /// N is the counted quantity and SN the book quantity: counted 11 against book 10 is a
        /// surplus of 1.
        /// </summary>
        private static string Line(string mguid, double counted, double book)
        {
            return "<MGUID>" + mguid + "</MGUID><MAINUNIT>个</MAINUNIT><UNITFLAG>1</UNITFLAG><N>" + counted + "</N><SN>" + book + "</SN>";
        }

        [Fact]
        public void StocktakeBooksSurplusAndLossThenUndoes()
        {
            Started();
            string wh = Warehouse("TKWA"), m1 = Material("TK-C1", "TKS"), m2 = Material("TK-C2", "TKS");
            StockIn(wh, m1, 10, 2);
            StockIn(wh, m2, 5, 4);
            // The warehouse must be frozen before a stocktake is added; an unfrozen one is
            // refused.
            Freeze(wh);
            StockCheck check = new StockCheck();
            // CUSTOMERINFO of the result carries the generated BILLID, which later requests send
            // back with the GUID.
            OperateResult added = check.Add(Xml(CheckXml("", wh, Line(m1, 11, 10), Line(m2, 5, 5))));
            Ok(added);
            Assert.NotNull(Ok(check.Find(Xml("<Data><WHID>" + wh + "</WHID><STATE>0</STATE></Data>"))).SelectSingleNode("//R[BILLID='" + added.CUSTOMERINFO + "']"));
            Assert.Equal(2, Ok(check.GetAll(Xml("<Data><GUID>" + added.GUID + "</GUID></Data>"))).SelectNodes("/Data/MATS/R").Count);
            string head = "<GUID>" + added.GUID + "</GUID><BILLID>" + added.CUSTOMERINFO + "</BILLID>";
            // After the update, m1 counts 12 against 10 (a surplus of 2) and m2 counts 3 against 5
            // (a loss of 2).
            OperateResult updated = Passed(check.Update(Xml(CheckXml(head + "<UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>", wh, Line(m1, 12, 10), Line(m2, 3, 5)))));
            // The confirm must carry the stamp from the update; the stamp from the add is stale by
            // now.
            OperateResult confirmed = Passed(check.Confirm(Xml(CheckXml(head + "<UPDATESTAMP>" + updated.UPDATESTAMP + "</UPDATESTAMP>", wh, Line(m1, 12, 10), Line(m2, 3, 5)))));
            // Stock is set to the counted amounts: 10 + 2 = 12 and 5 − 2 = 3.
            Assert.Equal(12, Stock(wh, m1));
            Assert.Equal(3, Stock(wh, m2));
            // DISTINCT is used because both bill types show up once per matching detail row.
            Assert.Equal("60,61", Scalar("SELECT GROUP_CONCAT(DISTINCT B.BILLTYPE ORDER BY B.BILLTYPE) FROM WM_IOBILL B JOIN WM_IOBILLDETAIL D ON D.BILLGUID=B.GUID WHERE B.STATE=1 AND D.OBID='" + added.GUID + "'"));
            // After the confirm the warehouse's STATE is back to 0, so the undo below needs it
            // frozen again.
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT STATE FROM WM_WAREHOUSE WHERE WHID='" + wh + "'")));

            Freeze(wh);
            // Unlike the transfer undo, the stocktake undo also carries the WHID.
            Ok(check.UndoConfirm(Xml("<Data><GUID>" + added.GUID + "</GUID><UPDATESTAMP>" + confirmed.UPDATESTAMP + "</UPDATESTAMP><WHID>" + wh + "</WHID></Data>")));
            Assert.Equal(10, Stock(wh, m1));
            Assert.Equal(5, Stock(wh, m2));
            // Undoing removes the booked detail rows, not only their effect on stock.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE OBID='" + added.GUID + "'"));
            // Delete is allowed once the bill is back in its unconfirmed state.
            Ok(check.Delete(Xml("<Data><GUID>" + added.GUID + "</GUID></Data>")));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM WM_CHECKDETAIL WHERE BILLGUID='" + added.GUID + "'"));
            // REMARK is optional on confirm (the warehouse is still frozen).
            Passed(check.Confirm(Xml(CheckXml("", wh, Line(m1, 9, 10)).Replace("<REMARK>count</REMARK>", ""))));
            // Confirming with no add first creates and books the stocktake in one call: counted 9
            // against book 10 is a loss of 1.
            Assert.Equal(9, Stock(wh, m1));
        }

        [Fact]
        public void StocktakeRefusesWhatTheRulesForbid()
        {
            Started();
            string wh = Warehouse("TKWB"), m = Material("TK-C3", "TKS");
            StockIn(wh, m, 2, 1);
            StockCheck check = new StockCheck();
            // The warehouse is not frozen yet, so the add is refused.
            Fails("盘点仓库必须冻结。", check.Add(Xml(CheckXml("", wh, Line(m, 2, 2)))));
            Freeze(wh);
            // Blanking the warehouse on the line, with the header kept, gives the row-1 warehouse
            // error.
            Fails("第1行物料仓库属性未设置。", check.Add(Xml(CheckXml("", wh, Line(m, 2, 2)).Replace("<WHID>" + wh + "</WHID></R>", "<WHID/></R>"))));
            // Book 3 and counted 0 make a loss of 3 against the 2 in stock, which would push stock
            // below zero.
            Fails("第1行物料盘点不能引起库存为负。", check.Confirm(Xml(CheckXml("", wh, Line(m, 0, 3)))));
            // Counted 1 against book 2 is a loss of 1, leaving 2 − 1 = 1.
            OperateResult added = Passed(check.Confirm(Xml(CheckXml("", wh, Line(m, 1, 2)))));
            Assert.Equal(1, Stock(wh, m));
            string guid = "<GUID>" + added.GUID + "</GUID>";
            Fails("单据已提交，不能删除。", check.Delete(Xml("<Data>" + guid + "</Data>")));
            // A second confirm of a bill that is already confirmed is refused.
            Fails("此单据已确认。", check.Confirm(Xml(CheckXml(guid + "<BILLID>" + added.CUSTOMERINFO + "</BILLID><UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>", wh, Line(m, 1, 2)))));
            // The confirm above left the warehouse unfrozen, so it is frozen again before the next
            // add.
            Freeze(wh);
            OperateResult active = Passed(check.Add(Xml(CheckXml("", wh, Line(m, 1, 1)))));
            // Only one active stocktake is allowed per warehouse; the unconfirmed one from the
            // line above blocks a second.
            Fails("已经有该仓库的活动盘点单。", check.Add(Xml(CheckXml("", wh, Line(m, 1, 1)))));
            // Undoing a bill that was never confirmed is refused.
            Fails("此单据已处于编辑状态。", check.UndoConfirm(Xml("<Data><GUID>" + active.GUID + "</GUID><UPDATESTAMP>" + active.UPDATESTAMP + "</UPDATESTAMP><WHID>" + wh + "</WHID></Data>")));
            // the close-state filter (STATE of both joined tables)
            Ok(check.Find(Xml("<Data><CLOSESTATE>0</CLOSESTATE></Data>")));
        }

        /// <summary>
        /// Both warehouses go in the header and again on the line; M is the line's money.
        /// </summary>
        private static string TransferXml(string head, string from, string to, string mguid, double n, double money)
        {
            return "<Data>" + head + "<ACCOUNTDATE>" + Today + "</ACCOUNTDATE><WHID_OUT>" + from + "</WHID_OUT><WHID_IN>" + to + "</WHID_IN><REMARK>move</REMARK><MATS><R><MGUID>" + mguid
                + "</MGUID><MAINUNIT>个</MAINUNIT><UNITFLAG>1</UNITFLAG><N>" + n + "</N><M>" + money + "</M><WHID_OUT>" + from + "</WHID_OUT><WHID_IN>" + to + "</WHID_IN></R></MATS></Data>";
        }

        [Fact]
        public void TransferMovesStockAndUndoMovesItBack()
        {
            Started();
            string a = Warehouse("TKWC"), b = Warehouse("TKWD"), m = Material("TK-T1", "TKS");
            StockIn(a, m, 10, 2);
            Transfer transfer = new Transfer();
            OperateResult added = Passed(transfer.Add(Xml(TransferXml("", a, b, m, 4, 8))));
            Assert.NotNull(Ok(transfer.Find(Xml("<Data><WHID_OUT>" + a + "</WHID_OUT><WHID_IN>" + b + "</WHID_IN></Data>"))).SelectSingleNode("//R[BILLID='" + added.CUSTOMERINFO + "']"));
            // GetAll returns the saved line with its quantity in N1.
            Assert.Equal("4", Ok(transfer.GetAll(Xml("<Data><GUID>" + added.GUID + "</GUID></Data>"))).SelectSingleNode("/Data/MATS/R/N1").InnerText);
            string head = "<GUID>" + added.GUID + "</GUID><BILLID>" + added.CUSTOMERINFO + "</BILLID>";
            OperateResult updated = Passed(transfer.Update(Xml(TransferXml(head + "<UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>", a, b, m, 5, 10))));
            // The stamp from the update is used, and the confirm books the 5 units as changed by
            // that update.
            OperateResult confirmed = Passed(transfer.Confirm(Xml(TransferXml(head + "<UPDATESTAMP>" + updated.UPDATESTAMP + "</UPDATESTAMP>", a, b, m, 5, 10))));
            // 10 − 5 leaves 5 in a, and 5 arrive in b.
            Assert.Equal(5, Stock(a, m));
            Assert.Equal(5, Stock(b, m));
            // There is no DISTINCT here, so exactly one detail row per bill type is expected for
            // this one-line transfer.
            Assert.Equal("50,51", Scalar("SELECT GROUP_CONCAT(B.BILLTYPE ORDER BY B.BILLTYPE) FROM WM_IOBILL B JOIN WM_IOBILLDETAIL D ON D.BILLGUID=B.GUID WHERE B.STATE=1 AND D.OBID='" + added.GUID + "'"));

            Ok(transfer.UndoConfirm(Xml("<Data><GUID>" + added.GUID + "</GUID><UPDATESTAMP>" + confirmed.UPDATESTAMP + "</UPDATESTAMP></Data>")));
            Assert.Equal(10, Stock(a, m));
            // Warehouse b reads 0 after the undo, whether its row was emptied or removed.
            Assert.Equal(0, Stock(b, m));
            Ok(transfer.Delete(Xml("<Data><GUID>" + added.GUID + "</GUID></Data>")));
            // Deleting removes the transfer's own row from WM_TRANSFER.
            Assert.Null(Scalar("SELECT GUID FROM WM_TRANSFER WHERE GUID='" + added.GUID + "'"));
            // REMARK is optional on confirm.
            Passed(transfer.Confirm(Xml(TransferXml("", a, b, m, 2, 4).Replace("<REMARK>move</REMARK>", ""))));
            // The earlier transfer was undone, so stock is 10 again before this one: 10 − 2 = 8.
            Assert.Equal(8, Stock(a, m));
            Assert.Equal(2, Stock(b, m));
            // A line saved with an empty UNITFLAG is taken in the material's auxiliary unit.
            string boxed = Material("TK-T3", "TKS");
            // With CONV=1 the auxiliary and main quantities are equal, so 3 boxes move 3 main
            // units.
            Execute("UPDATE WM_MATCODE SET ASSUNIT='盒',CONV=1 WHERE GUID='" + boxed + "'");
            StockIn(a, boxed, 5, 2);
            // 5 − 3 leaves 2 in a and puts 3 in b.
            Passed(transfer.Confirm(Xml(TransferXml("", a, b, boxed, 3, 6).Replace("<UNITFLAG>1</UNITFLAG>", "<UNITFLAG/><CONV>1</CONV>"))));
            Assert.Equal(2, Stock(a, boxed));
            Assert.Equal(3, Stock(b, boxed));
        }

        [Fact]
        public void TransferRefusesWhatTheRulesForbid()
        {
            Started();
            string a = Warehouse("TKWE"), b = Warehouse("TKWF"), frozen = Warehouse("TKWG"), m = Material("TK-T2", "TKS");
            StockIn(a, m, 3, 1);
            Transfer transfer = new Transfer();
            // Moving 4 out of the 3 in stock is refused.
            Fails("第1行物料调拨不能引起库存为负。", transfer.Confirm(Xml(TransferXml("", a, b, m, 4, 4))));
            // Blanking only the line's outgoing warehouse gives the row-1 error.
            Fails("第1行物料调出仓库属性未设置。", transfer.Add(Xml(TransferXml("", a, b, m, 1, 1).Replace("<WHID_OUT>" + a + "</WHID_OUT><WHID_IN>" + b + "</WHID_IN></R>", "<WHID_OUT/><WHID_IN>" + b + "</WHID_IN></R>"))));
            Freeze(frozen);
            // A transfer refuses a frozen warehouse, while a stocktake needs one frozen.
            Fails("调出仓库或调入仓库状态为禁用或冻结，暂时不能使用。", transfer.Add(Xml(TransferXml("", a, frozen, m, 1, 1))));
            // All 3 units move, which is allowed because stock reaches exactly zero.
            OperateResult confirmed = Passed(transfer.Confirm(Xml(TransferXml("", a, b, m, 3, 3))));
            // Once confirmed, the transfer can be neither deleted nor updated.
            Fails("单据已提交，不能删除。", transfer.Delete(Xml("<Data><GUID>" + confirmed.GUID + "</GUID></Data>")));
            Fails("单据已提交，不能修改。", transfer.Update(Xml(TransferXml("<GUID>" + confirmed.GUID + "</GUID><BILLID>" + confirmed.CUSTOMERINFO + "</BILLID><UPDATESTAMP>" + confirmed.UPDATESTAMP + "</UPDATESTAMP>", a, b, m, 1, 1))));
            // b was created for this test, so the first confirmed row found for it is this
            // transfer.
            Assert.Equal(confirmed.GUID, Ok(transfer.Find(Xml("<Data><STATE>1</STATE><WHID_IN>" + b + "</WHID_IN></Data>"))).SelectSingleNode("//R/GUID").InnerText);
            // the close-state filter (STATE of both joined tables)
            Ok(transfer.Find(Xml("<Data><CLOSESTATE>0</CLOSESTATE></Data>")));
        }
    }
}
