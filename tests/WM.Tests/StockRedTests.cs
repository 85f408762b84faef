/*
 * Checks blue and red (reversing) bills for purchase receipts and fetch issues. A blue bill is
 * confirmed against a source line, and its remaining reversible quantity is read through the
 * red-wash lookups. Red bills posted with the blue line's RUBRICOBDID return stock and lower the
 * source line's FN1. The tests also fix the order of unwinding: a red bill must be undone and
 * deleted before its blue bill can be unconfirmed, after which stock and source figures are back
 * where they started.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Xunit;

namespace WM.Tests
{
    /// <summary>Purchase receipts from an arrival order and their red (reversing) bills (J31 Purchase, J33).</summary>
    public class StockRedTests : StockTest
    {
        /// <summary>An arrival order of n units at price p, saved and audited as the purchase pages do; returns its GUID and line GUID.</summary>
        private static string[] ArrivalOrder(string mguid, string supplier, double n, double p)
        {
            // Builds an arrival order through the purchase bill class, inserting and then auditing
            // it, so the receipt below has an audited line to post against.
            var arrival = new Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack.ArrivalOrder();
            string guid = System.Guid.NewGuid().ToString("N").ToUpper();
            string master = "<GUID>" + guid + "</GUID><SGUID>" + supplier + "</SGUID><BILLFLAG>1</BILLFLAG><RETURNREASON/><ARRIVALDATE>" + Today + "</ARRIVALDATE><REMARK/>";
            // Money fields are derived from n and p at a tax rate of 0.17; for 10 at 6 that gives
            // MONEY 60 and TMONEY about 70.2.
            string line = "<OBGUID/><OBMGUID/><REMARK/><MUNIT>个</MUNIT><UNITFLAG>1</UNITFLAG><CONV/><ADDEDTAX>0.17</ADDEDTAX><P>" + p + "</P><MONEY>" + n * p + "</MONEY><TMONEY>" + n * p * 1.17 + "</TMONEY>";
            OperateResult added = Passed(arrival.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><BILLID/><MASTER>" + master + "</MASTER><MATS><R><MGUID>" + mguid + "</MGUID><MCODE/><MNAME/><SPECS/><MATERIAL/><IMAGECODE/><EQUIPGUID/><EQUIPNAME/><EQUIPMODEL/><EQUIPCODE/><MSID>ST</MSID><ISCURRENTMAT>0</ISCURRENTMAT><MAINUNIT>个</MAINUNIT><ASSUNIT/><RN>" + n + "</RN>" + line + "</R></MATS></Data>")));
            string lineGuid = Convert.ToString(Scalar("SELECT GUID FROM WM_ARRIVALORDERDETAIL WHERE BILLGUID='" + guid + "'"));
            // The audit repeats the master, adds the BILLID and stamp from the insert, and
            // approves CN = n on the line GUID read back from the detail table.
            Ok(arrival.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER>" + master + "<BILLID>" + added.CUSTOMERINFO + "</BILLID><UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP><AGREE>1</AGREE></MASTER><MATS><R><GUID>" + lineGuid + "</GUID><CN>" + n + "</CN>" + line + "</R></MATS></Data>")));
            return new[] { guid, lineGuid };
        }

        [Fact]
        public void PurchaseReceiptIsReversedByRedBillsWithinItsQuantity()
        {
            Started();
            string m = Material("ST-RED", "ST"), s = Supplier("ST-S");
            string[] arrival = ArrivalOrder(m, s, 10, 6);
            string sguid = "<SGUID>" + s + "</SGUID>";
            // The blue receipt of 10 at 6 names the arrival line in OBID/OBDID, and the supplier
            // replaces the empty SGUID. It sets the arrival line's FN1 to 10.
            OperateResult blue = Passed(Proxy.Confirm(Xml(Bill(11, "", Today, 1, Line(m, 10, 6, 60, extra: "<OBID>" + arrival[0] + "</OBID><OBDID>" + arrival[1] + "</OBDID>"), "<BILLID>ST-RED-BLUE</BILLID>").Replace("<SGUID/>", sguid))));
            Assert.Equal("10|60|6", StockRow(m));
            Assert.Equal(10.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrival[1] + "'")));

            Assert.NotNull(Ok(Proxy.GetPurchaseBillForRedWash(Xml("<Data><SGUID>" + s + "</SGUID><WHID>" + WH + "</WHID><MCODE>ST-RED</MCODE></Data>"))).SelectSingleNode("//R[GUID='" + blue.GUID + "' and SNAME='ST-S Ltd']"));
            XmlNode mat = Ok(Proxy.GetPurchaseBillMatsForRedWash(Xml("<Data><BILLGUID>" + blue.GUID + "</BILLGUID></Data>"))).SelectSingleNode("//R[MCODE='ST-RED' and RN1='10']");
            // This RUBRICOBDID, taken from the lookup row, is what ties a red bill to the blue
            // line.
            string rubric = "<RUBRICOBDID>" + mat.SelectSingleNode("RUBRICOBDID").InnerText + "</RUBRICOBDID>";
            // Red 4 at 6 leaves 10 − 4 = 6 units worth 36. The blue line records 4 and 24
            // reversed, and the arrival line's FN1 drops to 6.
            OperateResult red = Passed(Proxy.Confirm(Xml(Bill(11, "", Today, 0, Line(m, 4, 6, 24, extra: rubric), "<BILLID>ST-RED-1</BILLID>").Replace("<SGUID/>", sguid))));
            Assert.Equal("6|36|6", StockRow(m));
            Assert.Equal("4|24", Convert.ToString(Scalar("SELECT CONCAT(RUBRICN1,'|',RUBRICMONEY) FROM WM_IOBILLDETAIL WHERE BILLID='ST-RED-BLUE'")));
            Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrival[1] + "'")));

            // A red bill may not take stock below zero, nor reverse more than the blue bill has left.
            Assert.Equal("第1行物料红字入库不能引起库存为负。", Proxy.Confirm(Xml(Bill(11, "", Today, 0, Line(m, 7, 6, 42, extra: rubric), "<BILLID>ST-RED-2</BILLID>").Replace("<SGUID/>", sguid))).ERROR);
            // After 5 more are received, stock is 11, so the same red 7 now fails because the blue
            // line has only 10 − 4 = 6 left, not because of stock.
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 5, 6, 30), "<BILLID>ST-RED-MORE</BILLID>"))));
            Assert.Equal("第1行物料红冲数量不能超过对应蓝单的可红冲数量。", Proxy.Confirm(Xml(Bill(11, "", Today, 0, Line(m, 7, 6, 42, extra: rubric), "<BILLID>ST-RED-2</BILLID>").Replace("<SGUID/>", sguid))).ERROR);

            // Undoing the red clears the reversed figures and puts the 4 back, giving 11 + 4 = 15
            // units worth 90.
            Ok(Undo(11, red));
            Assert.Equal("0|0", Convert.ToString(Scalar("SELECT CONCAT(RUBRICN1,'|',RUBRICMONEY) FROM WM_IOBILLDETAIL WHERE BILLID='ST-RED-BLUE'")));
            Assert.Equal("15|90|6", StockRow(m));
            // The blue bill stays referenced until the red bill is deleted.
            Assert.Equal("单据已被引用，不能取消确认。", Undo(11, blue).ERROR);
            // Deleting the red bill releases the reference, so the blue bill can be undone,
            // leaving 15 − 10 = 5 units and the arrival line's FN1 back at 0.
            Ok(Proxy.Delete(Xml("<Data><BILLTYPE>11</BILLTYPE><GUID>" + red.GUID + "</GUID></Data>")));
            Ok(Undo(11, blue));
            Assert.Equal("5|30|6", StockRow(m));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrival[1] + "'")));
            // No fetch bill exists for this material, so the fetch red-wash lookup returns no
            // rows.
            Assert.Null(Ok(Proxy.GetFetchBillForRedWash(Xml("<Data><WHID>" + WH + "</WHID><MCODE>ST-RED</MCODE></Data>"))).SelectSingleNode("//R"));
        }
    }

    /// <summary>Fetch bills issued against a requisition at the stock's moving average, and their red bills (J31 Fetch, J33).</summary>
    public class StockFetchTests : StockTest
    {
        [Fact]
        public void FetchIssuesAtStockPriceAndIsReversedByRedBill()
        {
            Started();
            string m = Material("ST-FETCH", "ST");
            // One receipt with two lines, 10 at 5 and 10 at 8, averages 130 / 20 = 6.5.
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50) + Line(m, 10, 8, 80), "<BILLID>ST-FETCH-IN</BILLID>"))));
            Assert.Equal("20|130|6.5", StockRow(m));
            string req = System.Guid.NewGuid().ToString("N").ToUpper();
            // The requisition is only inserted, with RN 6 and no workflow step, and the fetches
            // below post against its single line.
            Ok(new Requisition().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><BILLID/><MASTER><GUID>" + req + "</GUID><AGREE/><BILLFLAG>1</BILLFLAG><REQUISITELDATE>" + Today + "</REQUISITELDATE><REMARK/><SPECID/><REQUISITEGUID/><REQUISITEID/><REQUISITENAME>ST dept</REQUISITENAME></MASTER>"
                + "<MATS><R><OBGUID/><OBMGUID/><REMARK/><MUNIT>个</MUNIT><DEPTGUID/><DEPTNAME/><CSID/><PID/><PURPOSE/><MGUID>" + m + "</MGUID><MCODE>ST-FETCH</MCODE><MNAME/><SPECS/><MATERIAL/><IMAGECODE/><EQUIPGUID/><EQUIPNAME/><EQUIPMODEL/><EQUIPCODE/><MSID>ST</MSID><SPECID/><ISCURRENTMAT>0</ISCURRENTMAT>"
                + "<MAINUNIT>个</MAINUNIT><ASSUNIT/><ADDEDTAX>0.17</ADDEDTAX><UNITFLAG>1</UNITFLAG><CONV/><RETURNOLD>0</RETURNOLD><RN>6</RN></R></MATS></Data>")));
            string source = "<OBID>" + req + "</OBID><OBDID>" + Scalar("SELECT GUID FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'") + "</OBDID>";

            // No price given: the issue goes out at the stock's average price.
            OperateResult fetch = Passed(Proxy.Confirm(Xml(Bill(20, "", Today, 1, Line(m, 4, null, null, extra: source), "<BILLID>ST-FETCH-1</BILLID>"))));
            // 4 × 6.5 = 26 goes out, leaving 16 units worth 104 at an unchanged 6.5, and the
            // line's FN1 becomes 4.
            Assert.Equal(26.0, Convert.ToDouble(Scalar("SELECT SUMMONEY FROM WM_IOBILL WHERE GUID='" + fetch.GUID + "'")));
            Assert.Equal("16|104|6.5", StockRow(m));
            Assert.Equal(4.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'")));
            // A further 3 would bring the line to 4 + 3 = 7, above its 6.
            Assert.Equal("第1行物料累计出库数量不能超出领料单审核数量。", Proxy.Confirm(Xml(Bill(20, "", Today, 1, Line(m, 3, null, null, extra: source), "<BILLID>ST-FETCH-2</BILLID>"))).ERROR);

            Assert.NotNull(Ok(Proxy.GetFetchBillForRedWash(Xml("<Data><WHID>" + WH + "</WHID><MCODE>ST-FETCH</MCODE></Data>"))).SelectSingleNode("//R[GUID='" + fetch.GUID + "']"));
            XmlNode mat = Ok(Proxy.GetFetchBillMatsForRedWash(Xml("<Data><BILLGUID>" + fetch.GUID + "</BILLGUID></Data>"))).SelectSingleNode("//R[RN1='4' and MSNAME='ST sort']");
            string rubric = "<RUBRICOBDID>" + mat.SelectSingleNode("RUBRICOBDID").InnerText + "</RUBRICOBDID>";
            // Red 1 at 6.5 returns one unit, giving 17 units worth 110.5, and FN1 falls to 3.
            OperateResult red = Passed(Proxy.Confirm(Xml(Bill(20, "", Today, 0, Line(m, 1, 6.5, 6.5, extra: rubric), "<BILLID>ST-FETCH-RED1</BILLID>"))));
            Assert.Equal("17|110.5|6.5", StockRow(m));
            Assert.Equal(3.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'")));
            // Reversing 4 fails because only 4 − 1 = 3 of the blue bill is left.
            Assert.Equal("第1行物料红冲数量不能超过对应蓝单的可红冲数量。", Proxy.Confirm(Xml(Bill(20, "", Today, 0, Line(m, 4, 6.5, 26, extra: rubric), "<BILLID>ST-FETCH-RED2</BILLID>"))).ERROR);
            // While the red bill exists, the fetch cannot be undone; the red is undone and deleted
            // first, then the fetch.
            Assert.Equal("单据已被引用，不能取消确认。", Undo(20, fetch).ERROR);
            Ok(Undo(20, red));
            Ok(Proxy.Delete(Xml("<Data><BILLTYPE>20</BILLTYPE><GUID>" + red.GUID + "</GUID></Data>")));
            Ok(Undo(20, fetch));
            // Stock is back at its start, and nothing is issued on the line.
            Assert.Equal("20|130|6.5", StockRow(m));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'")));
        }
    }
}
