/*
 * Drives the stock in/out bill service through the shared Proxy: saving, finding, updating and
 * deleting bills, their numbering, costing other-in and other-out lines, undoing confirms, the
 * errors for bad requests, and the transfer and stocktake bill types. StockTest builds the request
 * XML as pages send it. Bill wraps the lines in a header and first makes sure the warehouse
 * exists. Line builds one main-unit line. Undo reverses a confirm with the stamp that confirm
 * returned. StockRow reads quantity, money and average price as one "N1|FM|FP1" string.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Xunit;

namespace WM.Tests
{
    /// <summary>Stock in/out bills through BillProxy (J31, J32).</summary>
    public class StockTests : StockTest
    {
        [Fact]
        public void BillIsSavedFoundUpdatedAndDeleted()
        {
            Started();
            string m = Material("ST-SAVE", "ST");
            // This category is set to number its bills itself, so AUTOCODE comes back as 1.
            Assert.Equal("1", Ok(Proxy.IsAutoCode(Xml("<Data><BILLTYPE>31</BILLTYPE><CHILDTYPE>" + OtherType(0) + "</CHILDTYPE></Data>"))).SelectSingleNode("//AUTOCODE").InnerText);
            OperateResult added = Proxy.Add(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "")));
            Ok(added);
            // An empty extra sends no BILLID, so one is generated with a date in yyyyMMdd and a
            // dash.
            Assert.StartsWith("QTRKD" + DateTime.Today.ToString("yyyyMMdd") + "-", added.CUSTOMERINFO);
            // STATE 0 means saved but not confirmed; SUMMONEY is the line money, 10 × 5 = 50.
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT STATE FROM WM_IOBILL WHERE GUID='" + added.GUID + "' AND BILLID='" + added.CUSTOMERINFO + "' AND SUMMONEY=50")));

            XmlDocument found = Ok(Proxy.Find(Xml("<Data><BILLTYPE>31</BILLTYPE><WHID>" + WH + "</WHID><STATE>0</STATE></Data>")));
            // The find result carries the warehouse name and the category name joined from their
            // tables.
            Assert.NotNull(found.SelectSingleNode("//R[GUID='" + added.GUID + "' and WHNAME='" + WH + " store' and TYPENAME='ST other 0']"));
            XmlDocument all = Ok(Proxy.GetAll(Xml("<Data><BILLTYPE>31</BILLTYPE><GUID>" + added.GUID + "</GUID></Data>")));
            Assert.Equal(added.CUSTOMERINFO, all.SelectSingleNode("/Data/MASTER/BILLID").InnerText);
            Assert.Equal("10", all.SelectSingleNode("/Data/MATS/R[MCODE='ST-SAVE']/N1").InnerText);

            // The update replaces the lines: 4 × 5 + 2 × 5 = 30, in 2 detail rows.
            OperateResult updated = Proxy.Update(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 4, 5, 20) + Line(m, 2, 5, 10), "<GUID>" + added.GUID + "</GUID><UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>")));
            Ok(updated);
            Assert.Equal(added.CUSTOMERINFO, updated.CUSTOMERINFO);
            Assert.Equal(30.0, Convert.ToDouble(Scalar("SELECT SUMMONEY FROM WM_IOBILL WHERE GUID='" + added.GUID + "'")));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE BILLGUID='" + added.GUID + "'")));
            // Sending the stale stamp from the add again is refused, because the update changed
            // it.
            Assert.Contains("已被其他用户处理", Proxy.Update(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 4, 5, 20), "<GUID>" + added.GUID + "</GUID><UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>"))).ERROR);

            Ok(Proxy.Delete(Xml("<Data><BILLTYPE>31</BILLTYPE><GUID>" + added.GUID + "</GUID></Data>")));
            // Delete removes both the header and its detail rows.
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE BILLGUID='" + added.GUID + "'")) + Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILL WHERE GUID='" + added.GUID + "'")));
        }

        [Fact]
        public void CategoryWithItsOwnNumberingNumbersItsBills()
        {
            Started();
            string m = Material("ST-NUM", "ST");
            // A category of its own is created with prefix STN, yyMM date, "-" and a 3-digit
            // running number; the GUID of the result is the category used below.
            string type = Passed(new Solvarix.SyncPlant.MIS.Bll.WM.SysConfig.OtherBillType().Add(Xml("<Data><Name>ST numbered</Name><Remark/><IOFLAG>1</IOFLAG><AUTOCODE>1</AUTOCODE><PREFIX>STN</PREFIX><DATEFORMAT>yyMM</DATEFORMAT><CONCAT>-</CONCAT><RUNNINGNOLEN>3</RUNNINGNOLEN></Data>"))).GUID;
            string prefix = "STN" + DateTime.Today.ToString("yyMM") + "-";
            // The running number starts at 001 and goes up by one for each bill added in this
            // category.
            Assert.Equal(prefix + "001", Passed(Proxy.Add(Xml(Bill(30, type, Today, 1, Line(m, 1, 1, 1), "")))).CUSTOMERINFO);
            Assert.Equal(prefix + "002", Passed(Proxy.Add(Xml(Bill(30, type, Today, 1, Line(m, 1, 1, 1), "")))).CUSTOMERINFO);
        }

        [Fact]
        public void OtherInAndOutMoveStockAndUndo()
        {
            Started();
            string m = Material("ST-IO", "ST");
            // A saved bill is confirmed with its GUID and stamp.
            OperateResult saved = Passed(Proxy.Add(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "<BILLID>ST-IO-IN</BILLID>"))));
            // Confirming a saved bill keeps its GUID instead of making a new one.
            OperateResult inBill = Passed(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "<GUID>" + saved.GUID + "</GUID><BILLID>ST-IO-IN</BILLID><UPDATESTAMP>" + saved.UPDATESTAMP + "</UPDATESTAMP>"))));
            Assert.Equal(saved.GUID, inBill.GUID);
            Assert.Equal("ST-IO-IN", inBill.CUSTOMERINFO);
            // 10 units at money 50 give an average price of 5.
            Assert.Equal("10|50|5", StockRow(m));
            Assert.Equal(10.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHID='" + WH + "'")));

            // Lines without money: quantity x the entered price, else x the stock's average price.
            OperateResult outBill = Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 4.5, null) + Line(m, 1, null, null), "<BILLID>ST-IO-OUT</BILLID>")));
            Ok(outBill);
            // The out lines cost 4 × 4.5 = 18 and 1 × 5 = 5, total 23: stock drops to 5 units with
            // money 50 − 23 = 27, and 27 / 5 = 5.4.
            Assert.Equal("5|27|5.4", StockRow(m));
            // The out bill is confirmed (STATE 1), stored with IOFLAG 0 and summed to 23.
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT STATE FROM WM_IOBILL WHERE GUID='" + outBill.GUID + "' AND SUMMONEY=23 AND IOFLAG=0")));

            // 7 are asked for but only 5 remain.
            Assert.Equal("第1行物料出库数量不能超出库存数量。", Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 7, 5, 35), "<BILLID>ST-IO-OUT2</BILLID>"))).ERROR);
            // Undoing the in bill would take 10 from the 5 left, so it is refused.
            Assert.Equal("单据中的物料[ST-IO]取消确认不能引起库存为负。", Undo(31, inBill).ERROR);
            // BILLTYPE accepts a comma-separated list of types here.
            Assert.NotNull(Ok(Proxy.Query(Xml("<Data><IOFLAG>0</IOFLAG><BILLTYPE>30,20</BILLTYPE><MCODE>ST-IO</MCODE><WHID>" + WH + "</WHID></Data>"))).SelectSingleNode("//R[BILLID='ST-IO-OUT' and WHNAME='" + WH + " store']"));
            Assert.NotNull(Ok(Proxy.QueryDetail(Xml("<Data><IOFLAG>0</IOFLAG><MCODE>ST-IO</MCODE><BILLID>ST-IO-OUT</BILLID></Data>"))).SelectSingleNode("//R[BILLID='ST-IO-OUT' and N1='4']"));
            // Both confirmed bills for this material are offered for undo.
            XmlDocument undoable = Ok(Proxy.GetBillForUndoConfirm(Xml("<Data><WHID>" + WH + "</WHID><MCODE>ST-IO</MCODE><MSID>ST</MSID></Data>")));
            Assert.NotNull(undoable.SelectSingleNode("//R[GUID='" + inBill.GUID + "' and BILLTYPE='31']"));
            Assert.NotNull(undoable.SelectSingleNode("//R[GUID='" + outBill.GUID + "' and BILLTYPE='30']"));
            Assert.Contains("已确认", Proxy.Delete(Xml("<Data><BILLTYPE>30</BILLTYPE><GUID>" + outBill.GUID + "</GUID></Data>")).ERROR);

            // The out bill is undone first, which lets the in bill be undone after it.
            Ok(Undo(30, outBill));
            Assert.Equal("10|50|5", StockRow(m));
            Ok(Undo(31, inBill));
            // Quantity and money return to 0, while the average price stays at 5.
            Assert.Equal("0|0|5", StockRow(m));
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILL WHERE STATE=1 AND GUID IN ('" + inBill.GUID + "','" + outBill.GUID + "')")));
        }

        [Fact]
        public void HarmlessMistakesGetTheCodesErrors()
        {
            Started();
            string m = Material("ST-ERR", "ST");
            string line = Line(m, 2, 5, 10);
            // Only the header's WHID is followed by <SGUID/>, so this replace blanks the header
            // warehouse and leaves the line's.
            Assert.Equal("仓库属性未设置。", Proxy.Add(Xml(Bill(31, OtherType(0), Today, 1, line, "").Replace("<WHID>" + WH + "</WHID><SGUID/>", "<WHID></WHID><SGUID/>"))).ERROR);
            // A date 20 years back falls in no accounting period.
            Assert.Equal("未找到单据日期对应的会计期间。", Proxy.Add(Xml(Bill(31, OtherType(0), DateTime.Today.AddYears(-20).ToString("yyyy-MM-dd"), 1, line, ""))).ERROR);
            Assert.Equal("请选择单据类别。", Proxy.Add(Xml(Bill(30, "", Today, 1, line, ""))).ERROR);
            // Type 0 is refused once the system has started.
            Assert.Equal("物资系统已启用，不能进行期初入库相关操作。", Proxy.Add(Xml(Bill(0, "", Today, 1, line, ""))).ERROR);
            Assert.Equal("请选择供应商。", Proxy.Add(Xml(Bill(11, "", Today, 1, line, ""))).ERROR);
            // 99 is not a bill type the service knows.
            Assert.Equal("传递参数billType错误。", Proxy.Add(Xml(Bill(99, "", Today, 1, line, ""))).ERROR);
            // Purchase and fetch lines must come from an arrival order or a requisition.
            Assert.Equal("第1行物料源单号或源单明细号未设置。", Proxy.Confirm(Xml(Bill(11, "", Today, 1, line, "").Replace("<SGUID/>", "<SGUID>" + Supplier("ST-S") + "</SGUID>"))).ERROR);
            // Type 20 lines need a source order too, and no supplier is needed here.
            Assert.Equal("第1行物料源单号或源单明细号未设置。", Proxy.Confirm(Xml(Bill(20, "", Today, 1, line, ""))).ERROR);
            // None of these refused requests left a detail row behind.
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE MCODE='ST-ERR'")));
        }

        [Fact]
        public void TransferAndStocktakeBillTypesAreListedButUndoneOnlyFromTheirSource()
        {
            Started();
            string m = Material("ST-TYPES", "ST");
            // Transfer and stocktake types can be added straight through the proxy with a batch.
            foreach (int type in new[] { 51, 61, 50, 60 })
            {
                OperateResult added = Passed(Proxy.Add(Xml(Bill(type, "", Today, 1, Line(m, 1, 5, 5, batch: "B"), "<BILLID>ST-T" + type + "</BILLID>"))));
                Assert.NotNull(Ok(Proxy.Find(Xml("<Data><BILLTYPE>" + type + "</BILLTYPE><WHID>" + WH + "</WHID></Data>"))).SelectSingleNode("//R[BILLID='ST-T" + type + "']"));
                Assert.Equal("ST-T" + type, Ok(Proxy.GetAll(Xml("<Data><BILLTYPE>" + type + "</BILLTYPE><GUID>" + added.GUID + "</GUID></Data>"))).SelectSingleNode("/Data/MATS/R/BILLID").InnerText);
                // Through the proxy these bills cannot be undone, because they have no source set.
                Assert.Equal("未设置源单属性。", Undo(type, added).ERROR);
            }
            // A loss bill without batch saves, updates and confirms; its confirm makes the confirmed copy.
            Passed(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 3, 5, 15), ""))));
            OperateResult loss = Passed(Proxy.Add(Xml(Bill(60, "", Today, 1, Line(m, 1, null, null), "<BILLID>ST-LOSS</BILLID>"))));
            string head = "<GUID>" + loss.GUID + "</GUID><BILLID>ST-LOSS</BILLID><UPDATESTAMP>";
            OperateResult updated = Passed(Proxy.Update(Xml(Bill(60, "", Today, 1, Line(m, 2, null, null), head + loss.UPDATESTAMP + "</UPDATESTAMP>"))));
            // Confirming the saved loss bill returns a new GUID, the confirmed copy, not the saved
            // one.
            Assert.NotEqual(loss.GUID, Passed(Proxy.Confirm(Xml(Bill(60, "", Today, 1, Line(m, 2, null, null), head + updated.UPDATESTAMP + "</UPDATESTAMP>")))).GUID);
            // The loss of 2 at the average price of 5 leaves 1 unit, money 15 − 10 = 5, price 5.
            Assert.Equal("1|5|5", StockRow(m));
        }
    }

    /// <summary>Helpers for stock bill requests, as the host's pages send them.</summary>
    public abstract class StockTest : WorldTest
    {
        /// <summary>
        /// This is the default warehouse for Bill, Line and StockRow.
        /// </summary>
        protected const string WH = "ST-W1";
        /// <summary>
        /// A single static proxy is shared by every test in the derived classes.
        /// </summary>
        protected static readonly BillProxy Proxy = new BillProxy();

        /// <summary>
        /// Warehouse(whid) is called only to make sure the warehouse exists; its return value is
        /// not used. The extra header fields go just before MATS.
        /// </summary>
        protected static string Bill(int type, string childType, string date, int flag, string lines, string extra, string whid = WH)
        {
            Warehouse(whid);
            return "<Data><BILLTYPE>" + type + "</BILLTYPE><CHILDTYPE>" + childType + "</CHILDTYPE><ACCOUNTDATE>" + date + "</ACCOUNTDATE><BILLFLAG>" + flag
                + "</BILLFLAG><WHID>" + whid + "</WHID><SGUID/><REMARK/>" + extra + "<MATS>" + lines + "</MATS></Data>";
        }

        /// <summary>
        /// A null p or m becomes an empty P or M element, which tells the service to work the value
        /// out itself.
        /// </summary>
        protected static string Line(string mguid, double n, double? p, double? m, string whid = WH, string pos = "", string batch = "", string extra = "")
        {
            return "<R><MGUID>" + mguid + "</MGUID><UNITFLAG>1</UNITFLAG><N>" + n + "</N><P>" + p + "</P><M>" + m + "</M><WHID>" + whid
                + "</WHID><WHPOSID>" + pos + "</WHPOSID><MATBATCH>" + batch + "</MATBATCH>" + extra + "</R>";
        }

        /// <summary>
        /// The bill type and the stamp returned by the confirm must both be sent, or the undo is
        /// refused.
        /// </summary>
        protected static OperateResult Undo(int type, OperateResult confirmed)
        {
            return Proxy.UndoConfirm(Xml("<Data><GUID>" + confirmed.GUID + "</GUID><BILLTYPE>" + type + "</BILLTYPE><UPDATESTAMP>" + confirmed.UPDATESTAMP + "</UPDATESTAMP></Data>"));
        }

        /// <summary>N1|FM|FP1 of the material's stock row in the warehouse.</summary>
        protected static string StockRow(string mguid, string whid = WH)
        {
            // Each value is rounded to 6 places before formatting, so 27/5 shows as "5.4"; a
            // missing row reads as 0.
            return string.Join("|", Array.ConvertAll(new[] { "N1", "FM", "FP1" }, c => Math.Round(Convert.ToDouble(Scalar("SELECT " + c + " FROM WM_MATSTOCK WHERE MGUID='" + mguid + "' AND WHID='" + whid + "'")), 6).ToString()));
        }
    }
}
