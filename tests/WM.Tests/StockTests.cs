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
    /// <summary>Stock in/out bills through BillProxy (J31, J32).</summary>
    public class StockTests : StockTest
    {
        [Fact]
        public void BillIsSavedFoundUpdatedAndDeleted()
        {
            Started();
            string m = Material("ST-SAVE", "ST");
            Assert.Equal("1", Ok(Proxy.IsAutoCode(Xml("<Data><BILLTYPE>31</BILLTYPE><CHILDTYPE>" + OtherType(0) + "</CHILDTYPE></Data>"))).SelectSingleNode("//AUTOCODE").InnerText);
            OperateResult added = Proxy.Add(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "")));
            Ok(added);
            Assert.StartsWith("QTRKD" + DateTime.Today.ToString("yyyyMMdd") + "-", added.CUSTOMERINFO);
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT STATE FROM WM_IOBILL WHERE GUID='" + added.GUID + "' AND BILLID='" + added.CUSTOMERINFO + "' AND SUMMONEY=50")));

            XmlDocument found = Ok(Proxy.Find(Xml("<Data><BILLTYPE>31</BILLTYPE><WHID>" + WH + "</WHID><STATE>0</STATE></Data>")));
            Assert.NotNull(found.SelectSingleNode("//R[GUID='" + added.GUID + "' and WHNAME='" + WH + " store' and TYPENAME='ST other 0']"));
            XmlDocument all = Ok(Proxy.GetAll(Xml("<Data><BILLTYPE>31</BILLTYPE><GUID>" + added.GUID + "</GUID></Data>")));
            Assert.Equal(added.CUSTOMERINFO, all.SelectSingleNode("/Data/MASTER/BILLID").InnerText);
            Assert.Equal("10", all.SelectSingleNode("/Data/MATS/R[MCODE='ST-SAVE']/N1").InnerText);

            OperateResult updated = Proxy.Update(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 4, 5, 20) + Line(m, 2, 5, 10), "<GUID>" + added.GUID + "</GUID><UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>")));
            Ok(updated);
            Assert.Equal(added.CUSTOMERINFO, updated.CUSTOMERINFO);
            Assert.Equal(30.0, Convert.ToDouble(Scalar("SELECT SUMMONEY FROM WM_IOBILL WHERE GUID='" + added.GUID + "'")));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE BILLGUID='" + added.GUID + "'")));
            Assert.Contains("已被其他用户处理", Proxy.Update(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 4, 5, 20), "<GUID>" + added.GUID + "</GUID><UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>"))).ERROR);

            Ok(Proxy.Delete(Xml("<Data><BILLTYPE>31</BILLTYPE><GUID>" + added.GUID + "</GUID></Data>")));
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE BILLGUID='" + added.GUID + "'")) + Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILL WHERE GUID='" + added.GUID + "'")));
        }

        [Fact]
        public void CategoryWithItsOwnNumberingNumbersItsBills()
        {
            Started();
            string m = Material("ST-NUM", "ST");
            string type = Ok2(new Solvarix.SyncPlant.MIS.Bll.WM.SysConfig.OtherBillType().Add(Xml("<Data><Name>ST numbered</Name><Remark/><IOFLAG>1</IOFLAG><AUTOCODE>1</AUTOCODE><PREFIX>STN</PREFIX><DATEFORMAT>yyMM</DATEFORMAT><CONCAT>-</CONCAT><RUNNINGNOLEN>3</RUNNINGNOLEN></Data>"))).GUID;
            string prefix = "STN" + DateTime.Today.ToString("yyMM") + "-";
            Assert.Equal(prefix + "001", Ok2(Proxy.Add(Xml(Bill(30, type, Today, 1, Line(m, 1, 1, 1), "")))).CUSTOMERINFO);
            Assert.Equal(prefix + "002", Ok2(Proxy.Add(Xml(Bill(30, type, Today, 1, Line(m, 1, 1, 1), "")))).CUSTOMERINFO);
        }

        [Fact]
        public void OtherInAndOutMoveStockAndUndo()
        {
            Started();
            string m = Material("ST-IO", "ST");
            // A saved bill is confirmed with its GUID and stamp.
            OperateResult saved = Ok2(Proxy.Add(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "<BILLID>ST-IO-IN</BILLID>"))));
            OperateResult inBill = Ok2(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "<GUID>" + saved.GUID + "</GUID><BILLID>ST-IO-IN</BILLID><UPDATESTAMP>" + saved.UPDATESTAMP + "</UPDATESTAMP>"))));
            Assert.Equal(saved.GUID, inBill.GUID);
            Assert.Equal("ST-IO-IN", inBill.CUSTOMERINFO);
            Assert.Equal("10|50|5", StockRow(m));
            Assert.Equal(10.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHID='" + WH + "'")));

            OperateResult outBill = Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 5, 20), "<BILLID>ST-IO-OUT</BILLID>")));
            Ok(outBill);
            Assert.Equal("6|30|5", StockRow(m));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT STATE FROM WM_IOBILL WHERE GUID='" + outBill.GUID + "' AND SUMMONEY=20 AND IOFLAG=0")));

            Assert.Equal("第1行物料出库数量不能超出库存数量。", Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 7, 5, 35), "<BILLID>ST-IO-OUT2</BILLID>"))).ERROR);
            Assert.Equal("单据中的物料[ST-IO]取消确认不能引起库存为负。", Undo(31, inBill).ERROR);
            Assert.NotNull(Ok(Proxy.Query(Xml("<Data><IOFLAG>0</IOFLAG><BILLTYPE>30,20</BILLTYPE><MCODE>ST-IO</MCODE><WHID>" + WH + "</WHID></Data>"))).SelectSingleNode("//R[BILLID='ST-IO-OUT' and WHNAME='" + WH + " store']"));
            Assert.Equal("4", Ok(Proxy.QueryDetail(Xml("<Data><IOFLAG>0</IOFLAG><MCODE>ST-IO</MCODE><BILLID>ST-IO-OUT</BILLID></Data>"))).SelectSingleNode("//R[BILLID='ST-IO-OUT']/N1").InnerText);
            XmlDocument undoable = Ok(Proxy.GetBillForUndoConfirm(Xml("<Data><WHID>" + WH + "</WHID><MCODE>ST-IO</MCODE><MSID>ST</MSID></Data>")));
            Assert.NotNull(undoable.SelectSingleNode("//R[GUID='" + inBill.GUID + "' and BILLTYPE='31']"));
            Assert.NotNull(undoable.SelectSingleNode("//R[GUID='" + outBill.GUID + "' and BILLTYPE='30']"));
            Assert.Contains("已确认", Proxy.Delete(Xml("<Data><BILLTYPE>30</BILLTYPE><GUID>" + outBill.GUID + "</GUID></Data>")).ERROR);

            Ok(Undo(30, outBill));
            Assert.Equal("10|50|5", StockRow(m));
            Ok(Undo(31, inBill));
            Assert.Equal("0|0|5", StockRow(m));
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILL WHERE STATE=1 AND GUID IN ('" + inBill.GUID + "','" + outBill.GUID + "')")));
        }

        [Fact]
        public void HarmlessMistakesGetTheCodesErrors()
        {
            Started();
            string m = Material("ST-ERR", "ST");
            string line = Line(m, 2, 5, 10);
            Assert.Equal("仓库属性未设置。", Proxy.Add(Xml(Bill(31, OtherType(0), Today, 1, line, "").Replace("<WHID>" + WH + "</WHID><SGUID/>", "<WHID></WHID><SGUID/>"))).ERROR);
            Assert.Equal("未找到单据日期对应的会计期间。", Proxy.Add(Xml(Bill(31, OtherType(0), DateTime.Today.AddYears(-20).ToString("yyyy-MM-dd"), 1, line, ""))).ERROR);
            Assert.Equal("请选择单据类别。", Proxy.Add(Xml(Bill(30, "", Today, 1, line, ""))).ERROR);
            Assert.Equal("物资系统已启用，不能进行期初入库相关操作。", Proxy.Add(Xml(Bill(0, "", Today, 1, line, ""))).ERROR);
            Assert.Equal("请选择供应商。", Proxy.Add(Xml(Bill(11, "", Today, 1, line, ""))).ERROR);
            Assert.Equal("传递参数billType错误。", Proxy.Add(Xml(Bill(99, "", Today, 1, line, ""))).ERROR);
            // Purchase and fetch lines must come from an arrival order or a requisition.
            Assert.Equal("第1行物料源单号或源单明细号未设置。", Proxy.Confirm(Xml(Bill(11, "", Today, 1, line, "").Replace("<SGUID/>", "<SGUID>" + Supplier("ST-S") + "</SGUID>"))).ERROR);
            Assert.Equal("第1行物料源单号或源单明细号未设置。", Proxy.Confirm(Xml(Bill(20, "", Today, 1, line, ""))).ERROR);
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE MCODE='ST-ERR'")));
        }

        [Fact]
        public void TransferAndStocktakeBillTypesAreListedButUndoneOnlyFromTheirSource()
        {
            Started();
            string m = Material("ST-TYPES", "ST");
            foreach (int type in new[] { 51, 61, 50, 60 })
            {
                OperateResult added = Ok2(Proxy.Add(Xml(Bill(type, "", Today, 1, Line(m, 1, 5, 5, batch: "B"), "<BILLID>ST-T" + type + "</BILLID>"))));
                Assert.NotNull(Ok(Proxy.Find(Xml("<Data><BILLTYPE>" + type + "</BILLTYPE><WHID>" + WH + "</WHID></Data>"))).SelectSingleNode("//R[BILLID='ST-T" + type + "']"));
                Assert.Equal("ST-T" + type, Ok(Proxy.GetAll(Xml("<Data><BILLTYPE>" + type + "</BILLTYPE><GUID>" + added.GUID + "</GUID></Data>"))).SelectSingleNode("/Data/MATS/R/BILLID").InnerText);
                Assert.Equal("未设置源单属性。", Undo(type, added).ERROR);
            }
        }
    }

    public class StockRuleTests : StockTest
    {
        [Fact]
        public void StockIsKeptByPositionAndBatch()
        {
            Started();
            string m = Material("ST-POS", "ST");
            Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='1' WHERE SPID='WAREHOUSEPOSITIONUSED'");
            try
            {
                // Positions go under a warehouse of their own, which must hold no stock yet.
                if (Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='ST-P1'") == null)
                    Ok(new Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Warehouse().AddPosition(Xml("<Data><ID>ST-P1</ID><NAME>ST shelf</NAME><PARENT>" + Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='" + Warehouse("ST-W2") + "'") + "</PARENT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
                Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 5, 2, 10, "ST-W2", "ST-P1", "b1") + Line(m, 3, 2, 6, "ST-W2", "ST-P1", "B2"), "<BILLID>ST-POS-IN</BILLID>", "ST-W2"))));
                Assert.Equal("8|16|2", StockRow(m, "ST-W2"));
                Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHPOSID='ST-P1' AND MATBATCH='b1'")));
                // The warehouse holds 8, but batch B2 only 3.
                Assert.Equal("第1行物料出库数量不能超出库存数量。", Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 2, 8, "ST-W2", "ST-P1", "B2"), "<BILLID>ST-POS-OUT1</BILLID>", "ST-W2"))).ERROR);
                Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 3, 2, 6, "ST-W2", "ST-P1", "b2"), "<BILLID>ST-POS-OUT2</BILLID>", "ST-W2"))));
                Assert.Equal("5|10|2", StockRow(m, "ST-W2"));
                Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHPOSID='ST-P1' AND MATBATCH='B2'")));
                XmlDocument byPosition = Ok(Proxy.StockQuery(Xml("<Data><MCODE>ST-POS</MCODE><WHID>ST-W2</WHID><WHPOSIDCHECK>1</WHPOSIDCHECK><MATBATCHCHECK>1</MATBATCHCHECK><WHPOSID>ST shelf</WHPOSID><GROUP>2</GROUP></Data>")));
                Assert.Equal("5", byPosition.SelectSingleNode("//R[WHPOSNAME='ST shelf' and MATBATCH='b1']/N1").InnerText);
                Assert.Null(byPosition.SelectSingleNode("//R[MATBATCH='B2']"));
                Assert.Equal("第1行物料库位只能选择最小单位的库位。", Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 1, 2, 2, "ST-W2", "ST-W2"), "<BILLID>ST-POS-IN2</BILLID>", "ST-W2"))).ERROR);
            }
            finally
            {
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='0' WHERE SPID='WAREHOUSEPOSITIONUSED'");
            }
        }

        [Fact]
        public void AuxiliaryUnitQuantitiesAreKeptInBothUnits()
        {
            Started();
            string m = Material("ST-AUX", "ST");
            Execute("UPDATE WM_MATCODE SET ASSUNIT='支', CONV=10 WHERE GUID='" + m + "'");
            string aux = "<R><MGUID>" + m + "</MGUID><UNITFLAG>0</UNITFLAG><N>{0}</N><P>{1}</P><M>{2}</M><WHID>" + WH + "</WHID><WHPOSID/><MATBATCH/></R>";
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, string.Format(aux, 30, 2, 60), "<BILLID>ST-AUX-IN</BILLID>"))));
            Assert.Equal("3|60|20", StockRow(m));
            Assert.Equal(30.0, Convert.ToDouble(Scalar("SELECT N0 FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            OperateResult outBill = Ok2(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, string.Format(aux, 5, 2, 10), "<BILLID>ST-AUX-OUT</BILLID>"))));
            Assert.Equal("2.5|50|20", StockRow(m));
            Assert.Equal(25.0, Convert.ToDouble(Scalar("SELECT N0 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "'")));
            Ok(Undo(30, outBill));
            Assert.Equal("3|60|20", StockRow(m));
        }

        [Fact]
        public void PlanPricedMaterialCarriesPlanAndDifferenceMoney()
        {
            Started();
            string m = Material("ST-PLAN", "ST", 4);
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "<BILLID>ST-PLAN-IN</BILLID>"))));
            Assert.Equal("40|10", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_IOBILLDETAIL WHERE BILLID='ST-PLAN-IN'")));
            Assert.Equal("40|10", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 5, 20), "<BILLID>ST-PLAN-OUT</BILLID>"))));
            Assert.Equal("16|4", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_IOBILLDETAIL WHERE BILLID='ST-PLAN-OUT'")));
            Assert.Equal("24|6", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
        }
    }

    /// <summary>Purchase receipts from an arrival order and their red (reversing) bills (J31 Purchase, J33).</summary>
    public class StockRedTests : StockTest
    {
        /// <summary>An arrival order of n units at price p, saved and audited as the purchase pages do; returns its GUID and line GUID.</summary>
        private static string[] ArrivalOrder(string mguid, string supplier, double n, double p)
        {
            var arrival = new Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack.ArrivalOrder();
            string guid = System.Guid.NewGuid().ToString("N").ToUpper();
            string master = "<GUID>" + guid + "</GUID><SGUID>" + supplier + "</SGUID><BILLFLAG>1</BILLFLAG><RETURNREASON/><ARRIVALDATE>" + Today + "</ARRIVALDATE><REMARK/>";
            string line = "<OBGUID/><OBMGUID/><REMARK/><MUNIT>个</MUNIT><UNITFLAG>1</UNITFLAG><CONV/><ADDEDTAX>0.17</ADDEDTAX><P>" + p + "</P><MONEY>" + n * p + "</MONEY><TMONEY>" + n * p * 1.17 + "</TMONEY>";
            OperateResult added = Ok2(arrival.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><BILLID/><MASTER>" + master + "</MASTER><MATS><R><MGUID>" + mguid + "</MGUID><MCODE/><MNAME/><SPECS/><MATERIAL/><IMAGECODE/><EQUIPGUID/><EQUIPNAME/><EQUIPMODEL/><EQUIPCODE/><MSID>ST</MSID><ISCURRENTMAT>0</ISCURRENTMAT><MAINUNIT>个</MAINUNIT><ASSUNIT/><RN>" + n + "</RN>" + line + "</R></MATS></Data>")));
            string lineGuid = Convert.ToString(Scalar("SELECT GUID FROM WM_ARRIVALORDERDETAIL WHERE BILLGUID='" + guid + "'"));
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
            OperateResult blue = Ok2(Proxy.Confirm(Xml(Bill(11, "", Today, 1, Line(m, 10, 6, 60, extra: "<OBID>" + arrival[0] + "</OBID><OBDID>" + arrival[1] + "</OBDID>"), "<BILLID>ST-RED-BLUE</BILLID>").Replace("<SGUID/>", sguid))));
            Assert.Equal("10|60|6", StockRow(m));
            Assert.Equal(10.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrival[1] + "'")));

            Assert.NotNull(Ok(Proxy.GetPurchaseBillForRedWash(Xml("<Data><SGUID>" + s + "</SGUID><WHID>" + WH + "</WHID><MCODE>ST-RED</MCODE></Data>"))).SelectSingleNode("//R[GUID='" + blue.GUID + "' and SNAME='ST-S Ltd']"));
            XmlNode mat = Ok(Proxy.GetPurchaseBillMatsForRedWash(Xml("<Data><BILLGUID>" + blue.GUID + "</BILLGUID></Data>"))).SelectSingleNode("//R[MCODE='ST-RED' and RN1='10']");
            string rubric = "<RUBRICOBDID>" + mat.SelectSingleNode("RUBRICOBDID").InnerText + "</RUBRICOBDID>";
            OperateResult red = Ok2(Proxy.Confirm(Xml(Bill(11, "", Today, 0, Line(m, 4, 6, 24, extra: rubric), "<BILLID>ST-RED-1</BILLID>").Replace("<SGUID/>", sguid))));
            Assert.Equal("6|36|6", StockRow(m));
            Assert.Equal("4|24", Convert.ToString(Scalar("SELECT CONCAT(RUBRICN1,'|',RUBRICMONEY) FROM WM_IOBILLDETAIL WHERE BILLID='ST-RED-BLUE'")));
            Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrival[1] + "'")));

            // A red bill may not take stock below zero, nor reverse more than the blue bill has left.
            Assert.Equal("第1行物料红字入库不能引起库存为负。", Proxy.Confirm(Xml(Bill(11, "", Today, 0, Line(m, 7, 6, 42, extra: rubric), "<BILLID>ST-RED-2</BILLID>").Replace("<SGUID/>", sguid))).ERROR);
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 5, 6, 30), "<BILLID>ST-RED-MORE</BILLID>"))));
            Assert.Equal("第1行物料红冲数量不能超过对应蓝单的可红冲数量。", Proxy.Confirm(Xml(Bill(11, "", Today, 0, Line(m, 7, 6, 42, extra: rubric), "<BILLID>ST-RED-2</BILLID>").Replace("<SGUID/>", sguid))).ERROR);

            Ok(Undo(11, red));
            Assert.Equal("0|0", Convert.ToString(Scalar("SELECT CONCAT(RUBRICN1,'|',RUBRICMONEY) FROM WM_IOBILLDETAIL WHERE BILLID='ST-RED-BLUE'")));
            Assert.Equal("15|90|6", StockRow(m));
            // The blue bill stays referenced until the red bill is deleted.
            Assert.Equal("单据已被引用，不能取消确认。", Undo(11, blue).ERROR);
            Ok(Proxy.Delete(Xml("<Data><BILLTYPE>11</BILLTYPE><GUID>" + red.GUID + "</GUID></Data>")));
            Ok(Undo(11, blue));
            Assert.Equal("5|30|6", StockRow(m));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrival[1] + "'")));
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
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50) + Line(m, 10, 8, 80), "<BILLID>ST-FETCH-IN</BILLID>"))));
            Assert.Equal("20|130|6.5", StockRow(m));
            string req = System.Guid.NewGuid().ToString("N").ToUpper();
            Ok(new Requisition().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><BILLID/><MASTER><GUID>" + req + "</GUID><AGREE/><BILLFLAG>1</BILLFLAG><REQUISITELDATE>" + Today + "</REQUISITELDATE><REMARK/><SPECID/><REQUISITEGUID/><REQUISITEID/><REQUISITENAME>ST dept</REQUISITENAME></MASTER>"
                + "<MATS><R><OBGUID/><OBMGUID/><REMARK/><MUNIT>个</MUNIT><DEPTGUID/><DEPTNAME/><CSID/><PID/><PURPOSE/><MGUID>" + m + "</MGUID><MCODE>ST-FETCH</MCODE><MNAME/><SPECS/><MATERIAL/><IMAGECODE/><EQUIPGUID/><EQUIPNAME/><EQUIPMODEL/><EQUIPCODE/><MSID>ST</MSID><SPECID/><ISCURRENTMAT>0</ISCURRENTMAT>"
                + "<MAINUNIT>个</MAINUNIT><ASSUNIT/><ADDEDTAX>0.17</ADDEDTAX><UNITFLAG>1</UNITFLAG><CONV/><RETURNOLD>0</RETURNOLD><RN>6</RN></R></MATS></Data>")));
            string source = "<OBID>" + req + "</OBID><OBDID>" + Scalar("SELECT GUID FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'") + "</OBDID>";

            // No price given: the issue goes out at the stock's average price.
            OperateResult fetch = Ok2(Proxy.Confirm(Xml(Bill(20, "", Today, 1, Line(m, 4, null, null, extra: source), "<BILLID>ST-FETCH-1</BILLID>"))));
            Assert.Equal(26.0, Convert.ToDouble(Scalar("SELECT SUMMONEY FROM WM_IOBILL WHERE GUID='" + fetch.GUID + "'")));
            Assert.Equal("16|104|6.5", StockRow(m));
            Assert.Equal(4.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'")));
            Assert.Equal("第1行物料累计出库数量不能超出领料单审核数量。", Proxy.Confirm(Xml(Bill(20, "", Today, 1, Line(m, 3, null, null, extra: source), "<BILLID>ST-FETCH-2</BILLID>"))).ERROR);

            Assert.NotNull(Ok(Proxy.GetFetchBillForRedWash(Xml("<Data><WHID>" + WH + "</WHID><MCODE>ST-FETCH</MCODE></Data>"))).SelectSingleNode("//R[GUID='" + fetch.GUID + "']"));
            XmlNode mat = Ok(Proxy.GetFetchBillMatsForRedWash(Xml("<Data><BILLGUID>" + fetch.GUID + "</BILLGUID></Data>"))).SelectSingleNode("//R[RN1='4' and MSNAME='ST sort']");
            string rubric = "<RUBRICOBDID>" + mat.SelectSingleNode("RUBRICOBDID").InnerText + "</RUBRICOBDID>";
            OperateResult red = Ok2(Proxy.Confirm(Xml(Bill(20, "", Today, 0, Line(m, 1, 6.5, 6.5, extra: rubric), "<BILLID>ST-FETCH-RED1</BILLID>"))));
            Assert.Equal("17|110.5|6.5", StockRow(m));
            Assert.Equal(3.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'")));
            Assert.Equal("第1行物料红冲数量不能超过对应蓝单的可红冲数量。", Proxy.Confirm(Xml(Bill(20, "", Today, 0, Line(m, 4, 6.5, 26, extra: rubric), "<BILLID>ST-FETCH-RED2</BILLID>"))).ERROR);
            Assert.Equal("单据已被引用，不能取消确认。", Undo(20, fetch).ERROR);
            Ok(Undo(20, red));
            Ok(Proxy.Delete(Xml("<Data><BILLTYPE>20</BILLTYPE><GUID>" + red.GUID + "</GUID></Data>")));
            Ok(Undo(20, fetch));
            Assert.Equal("20|130|6.5", StockRow(m));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + req + "'")));
        }
    }

    /// <summary>Month-end cost calculation and balances (J34).</summary>
    public class StockCostTests : StockTest
    {
        [Fact]
        public void CostCalculateRepricesIssuesAtTheMonthAverage()
        {
            Started();
            string m = Material("ST-AVG", "ST");
            Execute("UPDATE WM_MATCODE SET PRICEPLAN=1 WHERE GUID='" + m + "'");
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50, "ST-W3"), "<BILLID>ST-AVG-IN1</BILLID>", "ST-W3"))));
            OperateResult out1 = Ok2(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 5, 20, "ST-W3"), "<BILLID>ST-AVG-OUT1</BILLID>", "ST-W3"))));
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 8, 80, "ST-W3"), "<BILLID>ST-AVG-IN2</BILLID>", "ST-W3"))));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 2, 6, 12, "ST-W3"), "<BILLID>ST-AVG-OUT2</BILLID>", "ST-W3"))));
            string plan = Material("ST-AVGPLAN", "ST", 4);
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(plan, 10, 5, 50, "ST-W3"), "<BILLID>ST-AVGPLAN-IN</BILLID>", "ST-W3"))));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(plan, 4, 6, 24, "ST-W3"), "<BILLID>ST-AVGPLAN-OUT</BILLID>", "ST-W3"))));
            XmlDocument bills = Ok(Proxy.GetBillForCostCalculate(Xml("<Data><MSID>ST</MSID><WHID>ST-W3</WHID></Data>")));
            Assert.Equal(2, bills.SelectNodes("//R[MCODE='ST-AVG']").Count);

            Ok(Proxy.CostCalculate(Xml("<Data><MSID>ST</MSID><WHID>ST-W3</WHID></Data>")));
            // (50 + 80) / (10 + 10) = 6.5 for every issue of the month.
            Assert.Equal(26.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_IOBILLDETAIL WHERE BILLID='ST-AVG-OUT1'")));
            Assert.Equal(6.5, Convert.ToDouble(Scalar("SELECT FP1 FROM WM_IOBILLDETAIL WHERE BILLID='ST-AVG-OUT2'")));
            Assert.Equal(13.0, Convert.ToDouble(Scalar("SELECT SUMMONEY FROM WM_IOBILL WHERE BILLID='ST-AVG-OUT2'")));
            Assert.Equal("14|91|6.5", StockRow(m, "ST-W3"));
            // A plan-priced material's issue goes out at the day's average, its difference money with it.
            Assert.Equal("20|16|4", Convert.ToString(Scalar("SELECT CONCAT(FM,'|',PM,'|',DM) FROM WM_IOBILLDETAIL WHERE BILLID='ST-AVGPLAN-OUT'")));
            Assert.Equal(14.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHID='ST-W3'")));

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction tran = conn.BeginTransaction();
                DateTime bDate, eDate;
                AccountPeriod.GetCurrent(db, tran, out bDate, out eDate);
                List<string> mats = new List<string> { m };
                Assert.Null(Proxy.GetBalanceBroughtForward(bDate, mats, db, tran).SelectSingleNode("//R[MGUID='" + m + "']"));
                Assert.Equal("130", Proxy.GetBalanceIn(bDate, eDate, mats, db, tran).SelectSingleNode("//R[WHID='ST-W3']/FM").InnerText);
                Assert.Equal("39", Proxy.GetBalanceOut(bDate, eDate, mats, db, tran).SelectSingleNode("//R[WHID='ST-W3']/FM").InnerText);
                Assert.Equal("6", Proxy.GetDayBalance(bDate, eDate, mats, db, tran).SelectSingleNode("//R[WHID='ST-W3' and IOFLAG=0]/N1").InnerText);
                // Refresh rebuilds stock from the confirmed bills.
                Execute("UPDATE WM_MATSTOCK SET N1=999, FM=1 WHERE MGUID='" + m + "'");
                Stock.Refresh(db, tran);
                tran.Commit();
            }
            Assert.Equal("14|91|6.5", StockRow(m, "ST-W3"));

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
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50, "ST-W4", batch: "Q1"), "<BILLID>ST-Q-IN</BILLID>", "ST-W4"))));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 3, 5, 15, "ST-W4", batch: "Q1"), "<BILLID>ST-Q-OUT</BILLID>", "ST-W4"))));
            string filter = "<MCODE>ST-Q</MCODE><WHID>ST-W4</WHID>";
            XmlDocument total = Ok(Proxy.StockQuery(Xml("<Data>" + filter + "<WHPOSIDCHECK>0</WHPOSIDCHECK><MATBATCHCHECK>0</MATBATCHCHECK><GROUP>1</GROUP></Data>")));
            Assert.Equal("35", total.SelectSingleNode("//R[MCODE='ST-Q' and WHNAME='ST-W4 store' and N1='7']/FM").InnerText);
            XmlDocument batches = Ok(Proxy.StockQuery(Xml("<Data>" + filter + "<WHPOSIDCHECK>0</WHPOSIDCHECK><MATBATCHCHECK>1</MATBATCHCHECK><MATBATCH>Q</MATBATCH><GROUP>0</GROUP></Data>")));
            Assert.Equal("7", batches.SelectSingleNode("//R[MATBATCH='Q1']/N1").InnerText);

            Stock stock = new Stock();
            Assert.Equal("7", Ok(stock.GetStockMaterialsByWhid(Xml("<Data>" + filter + "<MSID>ST</MSID></Data>"))).SelectSingleNode("//R[MCODE='ST-Q']/SN1").InnerText);
            Assert.Equal("7", Ok(stock.GetDetail(Xml("<Data><WHID>ST-W4</WHID><MGUID>" + m + "</MGUID></Data>"))).SelectSingleNode("//R[MATBATCH='Q1']/N1").InnerText);
            Assert.Equal("7", Ok(stock.GetMaterialsStockDetail(Xml("<Data><WHID>ST-W4</WHID><MGUIDLIST>" + m + "</MGUIDLIST><MATCH>0</MATCH></Data>"))).SelectSingleNode("//R[MCODE='ST-Q']/N1").InnerText);

            string period = "<Data><BDATE>" + Today + "</BDATE><EDATE>" + Today + "</EDATE>" + filter + "<MNAME/><SPECS/><MSID/><HASTRANSFER>1</HASTRANSFER><HASINOUT>1</HASINOUT><NOINOUTNODIS>1</NOINOUTNODIS><NOENDMONEYNODIS>1</NOENDMONEYNODIS></Data>";
            XmlDocument balance = Ok(stock.GetBalance(Xml(period)));
            Assert.NotNull(balance.SelectSingleNode("/Data/MATS/R[MCODE='ST-Q']"));
            Assert.Equal("50", balance.SelectSingleNode("/Data/IN/R[MGUID='" + m + "']/FM").InnerText);
            Assert.Equal("15", balance.SelectSingleNode("/Data/OUT/R[MGUID='" + m + "']/FM").InnerText);
            XmlNode row = Ok(stock.GetBalanceNew(Xml(period))).SelectSingleNode("/Data/MATS/R[MCODE='ST-Q']");
            Assert.Equal("10|3|7|35", row.SelectSingleNode("IN1").InnerText + "|" + row.SelectSingleNode("ON1").InnerText + "|" + row.SelectSingleNode("EN1").InnerText + "|" + row.SelectSingleNode("EFM").InnerText);
        }
    }

    /// <summary>Helpers for stock bill requests, as the host's pages send them.</summary>
    public abstract class StockTest : WorldTest
    {
        protected const string WH = "ST-W1";
        protected static readonly BillProxy Proxy = new BillProxy();
        protected static string Today { get { return DateTime.Today.ToString("yyyy-MM-dd"); } }

        /// <summary>An other-bill category (0 in, 1 out) without its own numbering; returns its GUID.</summary>
        protected static string OtherType(int ioflag)
        {
            string name = "ST other " + ioflag;
            object guid = Scalar("SELECT GUID FROM WM_OTHERBILLTYPE WHERE TYPENAME='" + name + "'");
            if (guid != null) return guid.ToString();
            return Ok2(new Solvarix.SyncPlant.MIS.Bll.WM.SysConfig.OtherBillType().Add(Xml("<Data><Name>" + name + "</Name><Remark/><IOFLAG>" + ioflag + "</IOFLAG><AUTOCODE>0</AUTOCODE><PREFIX/><DATEFORMAT/><CONCAT/><RUNNINGNOLEN/></Data>"))).GUID;
        }

        protected static OperateResult Ok2(OperateResult result)
        {
            Ok(result);
            return result;
        }

        protected static string Bill(int type, string childType, string date, int flag, string lines, string extra, string whid = WH)
        {
            Warehouse(whid);
            return "<Data><BILLTYPE>" + type + "</BILLTYPE><CHILDTYPE>" + childType + "</CHILDTYPE><ACCOUNTDATE>" + date + "</ACCOUNTDATE><BILLFLAG>" + flag
                + "</BILLFLAG><WHID>" + whid + "</WHID><SGUID/><REMARK/>" + extra + "<MATS>" + lines + "</MATS></Data>";
        }

        protected static string Line(string mguid, double n, double? p, double? m, string whid = WH, string pos = "", string batch = "", string extra = "")
        {
            return "<R><MGUID>" + mguid + "</MGUID><UNITFLAG>1</UNITFLAG><N>" + n + "</N><P>" + p + "</P><M>" + m + "</M><WHID>" + whid
                + "</WHID><WHPOSID>" + pos + "</WHPOSID><MATBATCH>" + batch + "</MATBATCH>" + extra + "</R>";
        }

        protected static OperateResult Undo(int type, OperateResult confirmed)
        {
            return Proxy.UndoConfirm(Xml("<Data><GUID>" + confirmed.GUID + "</GUID><BILLTYPE>" + type + "</BILLTYPE><UPDATESTAMP>" + confirmed.UPDATESTAMP + "</UPDATESTAMP></Data>"));
        }

        /// <summary>N1|FM|FP1 of the material's stock row in the warehouse.</summary>
        protected static string StockRow(string mguid, string whid = WH)
        {
            return string.Join("|", Array.ConvertAll(new[] { "N1", "FM", "FP1" }, c => Math.Round(Convert.ToDouble(Scalar("SELECT " + c + " FROM WM_MATSTOCK WHERE MGUID='" + mguid + "' AND WHID='" + whid + "'")), 6).ToString()));
        }
    }
}
