/*
 * Checks the rules of the purchasing chain, from requirement through plan, quotation and price
 * sheet, order, arrival, stock-in and return. Each test builds the earlier stages with helpers and
 * then asserts the quantities written back to source lines, the STATE and CLOSESTATE flags, and
 * the error texts. Some rules come back in OperateResult.ERROR, while others are thrown, for
 * example those from the Approved helpers and from Forwards, and Error captures those. A test that
 * needs a system parameter switched on sets it in WM_SYSPARAMETER and resets it in finally,
 * because every test shares one database that is loaded once for the collection.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Solvarix.SyncPlant.WorkFlow.Activities;
using Xunit;

namespace WM.Tests
{
    /// <summary>The rules the purchasing bills rest on: quantities carried between bills, states, close/disclose, errors.</summary>
    public class PurchaseRuleTests : PurchaseTest
    {
        private static string Error(Action action)
        {
            // Runs an action that must throw and returns its message, for rules that are reported
            // by an exception rather than through ERROR.
            return Assert.ThrowsAny<Exception>(action).Message;
        }

        private static string Draft(string mguid, double qty)
        {
            // The GUID is chosen here so that the caller can find the header and its lines by SQL.
            string guid = NewGuid();
            // The requirement has one line of qty units at unit price 2, for the current year and
            // month.
            Ok(new Requirement().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><REQUIREYEAR>" + DateTime.Today.Year + "</REQUIREYEAR><REQUIREMONTH>" + DateTime.Today.Month
                + "</REQUIREMONTH></MASTER><MATS><R>" + Mat(mguid) + "<RN>" + qty + "</RN><UP>2</UP></R></MATS></Data>")));
            return guid;
        }

        [Fact]
        public void RequirementSaveDeleteAndRouteRules()
        {
            string mguid = Material("PU-R2", "PU");
            Requirement req = new Requirement();
            // Without CMDTYPE, SaveBill cannot tell an insert from an update, so it returns an
            // error instead of saving.
            Assert.Equal("参数中未给定保存类型参数(CMDTYPE)。", req.SaveBill(Xml("<Data><MASTER/></Data>")).ERROR);
            string draft = Draft(mguid, 3);
            // A stamp of 1 does not match the stored UPDATESTAMP, so the update is refused as if
            // someone else had changed the bill.
            Assert.Equal("您保存的单据已被修改，请重新打开。", req.SaveBill(Xml("<Data><CMDTYPE>update</CMDTYPE><MASTER><GUID>" + draft + "</GUID><BILLID>x</BILLID><UPDATESTAMP>1</UPDATESTAMP></MASTER></Data>")).ERROR);
            // An update with the current stamp replaces the lines: lines of 4 and 1 at 2 give
            // REQUIREMONEY (4 + 1) × 2 = 10, and the count of 2, not 3, shows that the draft's
            // original line was removed.
            Ok(req.SaveBill(Xml("<Data><CMDTYPE>update</CMDTYPE><MASTER><GUID>" + draft + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_REQUIREMENT", draft) + "</UPDATESTAMP></MASTER>"
                + "<MATS><R>" + Mat(mguid) + "<RN>4</RN><UP>2</UP></R><R>" + Mat(mguid) + "<RN>1</RN><UP>2</UP></R></MATS></Data>")));
            Assert.Equal(10.0, Convert.ToDouble(Scalar("SELECT REQUIREMONEY FROM WM_REQUIREMENT WHERE GUID='" + draft + "'")));
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_REQUIREMENTDETAIL WHERE BILLGUID='" + draft + "'")));
            // Forwards is reached through IRouteHandle, and each call's CustomString names the
            // workflow step to apply.
            IRouteHandle route = req;
            route.Forwards(new RouteArgs { DataGuid = draft, CustomString = "Approve2", CustomStringName = "审核" });
            // Approve2 sets STATE 1 and End sets 3; once the requirement has been submitted it can
            // no longer be deleted.
            Assert.Equal("1", Convert.ToString(Scalar("SELECT STATE FROM WM_REQUIREMENT WHERE GUID='" + draft + "'")));
            Assert.Equal("单据已提交，不能删除。", req.Delete(Xml("<Data><GUID>" + draft + "</GUID></Data>")).ERROR);
            route.Forwards(new RouteArgs { DataGuid = draft, CustomString = "End", CustomStringName = "结束" });
            Assert.Equal("3", Convert.ToString(Scalar("SELECT STATE FROM WM_REQUIREMENT WHERE GUID='" + draft + "'")));
            route.Forwards(new RouteArgs { DataGuid = draft, CustomString = "Invalid", CustomStringName = "作废" });
            // After Invalid, the requirement no longer appears in Find.
            Assert.Null(Ok(req.Find(Xml("<Data/>"))).SelectSingleNode("//R[GUID='" + draft + "']"));
            string other = Draft(mguid, 1);
            // Deleting a draft removes its detail lines as well, and Forwards then throws for the
            // deleted bill.
            Ok(req.Delete(Xml("<Data><GUID>" + other + "</GUID></Data>")));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_REQUIREMENTDETAIL WHERE BILLGUID='" + other + "'")));
            Assert.Equal("提交的单据已不存在。", Error(() => req.Forwards(new RouteArgs { DataGuid = other, CustomString = "End" })));
        }

        [Fact]
        public void RequirementLinesCloseAndReopen()
        {
            string guid = ApprovedRequirement(Material("PU-R3", "PU"), 4);
            string line = Line("WM_REQUIREMENTDETAIL", guid);
            Requirement req = new Requirement();
            // A line that is still open cannot be reopened; the message names it by row number, 1.
            Assert.Equal("第1行物料不能反关闭。", req.DiscloseMaterials(Xml("<Data><GUIDLIST>" + line + "</GUIDLIST></Data>")).ERROR);
            // Closing the requirement's only line also closes the header and hides the line from
            // GetMaterialsForPlan.
            Ok(req.CloseMaterials(Xml("<Data><GUIDLIST>" + line + "</GUIDLIST></Data>")));
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_REQUIREMENT WHERE GUID='" + guid + "'")));
            Assert.Null(Ok(req.GetMaterialsForPlan(Xml("<Data/>"))).SelectSingleNode("//R[RMGUID='" + line + "']"));
            // Disclose on the header reopens its lines.
            Ok(req.Disclose(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            Assert.Equal("0", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_REQUIREMENTDETAIL WHERE GUID='" + line + "'")));
            // Planning all 4 units closes the requirement automatically, and a requirement closed
            // this way cannot be reopened.
            ApprovedPlan(line, 4);
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_REQUIREMENT WHERE GUID='" + guid + "'")));
            Assert.Equal("该单据不能被反关闭。", req.Disclose(Xml("<Data><GUID>" + guid + "</GUID></Data>")).ERROR);
        }

        [Fact]
        public void PlannedQuantityIsCarriedAndLimitedByTheRequirement()
        {
            // The test switches REQUIREMENTTIMESPLANALLOWED on, plans the same requirement line
            // twice under it, and resets the parameter to 0 in finally.
            Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='1' WHERE SPID='REQUIREMENTTIMESPLANALLOWED'");
            try
            {
                string guid = ApprovedRequirement(Material("PU-P2", "PU"), 10);
                string line = Line("WM_REQUIREMENTDETAIL", guid);
                ApprovedPlan(line, 6, 9);
                // After 6 of the 10 units are planned, GetMaterialsForPlan offers the remaining 10
                // - 6 = 4 as RN1.
                Assert.Equal("4", Ok(new Requirement().GetMaterialsForPlan(Xml("<Data/>"))).SelectSingleNode("//MATPLAN/R[RMGUID='" + line + "']/RN1").InnerText);
                // Planning 5 more exceeds the 4 that are left and throws, and the failed plan
                // leaves PLANN1 at 6.
                Assert.Contains("下计划数量已超出可下计划数量", Error(() => ApprovedPlan(line, 5)));
                Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT PLANN1 FROM WM_REQUIREMENTDETAIL WHERE GUID='" + line + "'")));
                // The last 4 bring the planned total to 10, which closes the requirement.
                ApprovedPlan(line, 4);
                Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_REQUIREMENT WHERE GUID='" + guid + "'")));
            }
            finally
            {
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='0' WHERE SPID='REQUIREMENTTIMESPLANALLOWED'");
            }
        }

        [Fact]
        public void PlanLineTakesItsLinkTotalsOnSave()
        {
            string line = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-P3", "PU"), 10));
            string plan = NewGuid(), client = NewGuid();
            // The plan line carries RN 9, and its link to the requirement line carries PN 6 with
            // RN1 10; the saved line's RN1 is 6, taken from the link's PN.
            Ok(new PurchasePlan().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + plan + "</GUID></MASTER><MATS><R><GUID>" + client + "</GUID>" + Mat(Material("PU-P3", "PU")) + "<RN>9</RN></R></MATS>"
                + "<MATPLAN><R><PMGUID>" + client + "</PMGUID><RMGUID>" + line + "</RMGUID><UNITFLAG>1</UNITFLAG><PN>6</PN><RN1>10</RN1></R></MATPLAN></Data>")));
            Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT RN1 FROM WM_PURCHASEPLANDETAIL WHERE BILLGUID='" + plan + "'")));
            // On update, the link's PN of 5 replaces the earlier 6 in the line's RN1.
            Ok(new PurchasePlan().SaveBill(Xml("<Data><CMDTYPE>update</CMDTYPE><MASTER><GUID>" + plan + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_PURCHASEPLAN", plan) + "</UPDATESTAMP></MASTER><MATS><R><GUID>" + client + "</GUID>"
                + Mat(Material("PU-P3", "PU")) + "<RN>9</RN></R></MATS><MATPLAN><R><PMGUID>" + client + "</PMGUID><RMGUID>" + line + "</RMGUID><UNITFLAG>1</UNITFLAG><PN>5</PN><RN1>10</RN1></R></MATPLAN></Data>")));
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT RN1 FROM WM_PURCHASEPLANDETAIL WHERE BILLGUID='" + plan + "'")));
        }

        [Fact]
        public void PlanAndOrderCloseAndReopen()
        {
            string planGuid = ApprovedPlan(Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-P4", "PU"), 5)), 5);
            string planLine = Line("WM_PURCHASEPLANDETAIL", planGuid);
            PurchasePlan plan = new PurchasePlan();
            // The lines of a closed plan are not offered to the buyer for quoting, and Disclose
            // brings them back.
            Ok(plan.Close(Xml("<Data><GUID>" + planGuid + "</GUID></Data>")));
            Assert.Null(Ok(plan.GetMaterialsForQuote(Xml("<Data><BUYERGUID>" + User + "</BUYERGUID></Data>"))).SelectSingleNode("//R[GUID='" + planLine + "']"));
            Ok(plan.Disclose(Xml("<Data><GUID>" + planGuid + "</GUID></Data>")));
            Assert.NotNull(Ok(plan.GetMaterialsForQuote(Xml("<Data><BUYERGUID>" + User + "</BUYERGUID></Data>"))).SelectSingleNode("//R[GUID='" + planLine + "']"));
            // Ordering all 5 planned units closes the plan, and a plan closed this way cannot be
            // reopened with Disclose.
            string orderGuid = ApprovedOrder(planLine, Supplier("PU-S6"), 5, 10);
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_PURCHASEPLAN WHERE GUID='" + planGuid + "'")));
            Assert.Equal("该单据不能被反关闭。", plan.Disclose(Xml("<Data><GUID>" + planGuid + "</GUID></Data>")).ERROR);
            string orderLine = Line("WM_PURCHASEORDERDETAIL", orderGuid);
            PurchaseOrder order = new PurchaseOrder();
            // Closing the order's only line hides the order from GetBillForArrive, and reopening
            // the line shows it again.
            Ok(order.CloseMaterials(Xml("<Data><GUIDLIST>" + orderLine + "</GUIDLIST></Data>")));
            Assert.Null(Ok(order.GetBillForArrive(Xml("<Data/>"))).SelectSingleNode("//R[GUID='" + orderGuid + "']"));
            Ok(order.DiscloseMaterials(Xml("<Data><GUIDLIST>" + orderLine + "</GUIDLIST></Data>")));
            Assert.NotNull(Ok(order.GetBillForArrive(Xml("<Data/>"))).SelectSingleNode("//R[GUID='" + orderGuid + "']"));
            // Close and Disclose on the order header set and clear CLOSESTATE on its lines.
            Ok(order.Close(Xml("<Data><GUID>" + orderGuid + "</GUID></Data>")));
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_PURCHASEORDERDETAIL WHERE GUID='" + orderLine + "'")));
            Ok(order.Disclose(Xml("<Data><GUID>" + orderGuid + "</GUID></Data>")));
            Assert.Equal("0", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_PURCHASEORDERDETAIL WHERE GUID='" + orderLine + "'")));
        }

        [Fact]
        public void OrderedQuantityIsLimitedByThePlanAndAuditedLinksSetTheLine()
        {
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-O2", "PU"), 8)), 8));
            string sguid = Supplier("PU-S6");
            // Ordering 9 against a plan line of 8 throws, and ON1 stays 0, so the failed attempt
            // writes nothing back.
            Assert.Contains("下订单数量不能超出计划数量", Error(() => ApprovedOrder(planLine, sguid, 9, 10)));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT ON1 FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "'")));
            string reqLine = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-O2", "PU"), 5));
            // With the "req" argument the order is drawn directly from a requirement line and is
            // limited by its 5 units; ordering exactly 5 succeeds and is written to ORDN1.
            Assert.Contains("下订单数量不能超出需求数量", Error(() => ApprovedOrder(reqLine, sguid, 6, 10, -1, "req")));
            ApprovedOrder(reqLine, sguid, 5, 10, -1, "req");
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT ORDN1 FROM WM_REQUIREMENTDETAIL WHERE GUID='" + reqLine + "'")));
            // The order is entered for 8 with the extra argument 6; the line's CN1, the header's
            // TMONEY of 66 and the plan's ON1 all follow the 6 rather than the 8.
            string order = ApprovedOrder(planLine, sguid, 8, 10, 6);
            Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT CN1 FROM WM_PURCHASEORDERDETAIL WHERE BILLGUID='" + order + "'")));
            Assert.Equal(66.0, Convert.ToDouble(Scalar("SELECT TMONEY FROM WM_PURCHASEORDER WHERE GUID='" + order + "'")));
            Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT ON1 FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "'")));
            // Forwards throws when no bill exists for the GUID.
            Assert.Equal("提交的单据已不存在。", Error(() => new PurchaseOrder().Forwards(new RouteArgs { DataGuid = NewGuid(), CustomString = "End" })));
            // With REQUIREMENTTIMESORDERALLOWED at 1, a plan line of 7 is ordered in two parts, 5
            // and 2, and the order line of 5 is received in two arrivals, 3 and 2, that together
            // equal it; finally resets the parameter.
            Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='1' WHERE SPID='REQUIREMENTTIMESORDERALLOWED'");
            try
            {
                string line = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-O2", "PU"), 7)), 7));
                string orderLine = Line("WM_PURCHASEORDERDETAIL", ApprovedOrder(line, sguid, 5, 10));
                ApprovedOrder(line, sguid, 2, 10);
                ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", orderLine, sguid, 3, 30);
                ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", orderLine, sguid, 2, 20);
            }
            finally
            {
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='0' WHERE SPID='REQUIREMENTTIMESORDERALLOWED'");
            }
        }

        [Fact]
        public void ArrivalIsLimitedByTheOrderAndStockInByTheArrival()
        {
            Started();
            string sguid = Supplier("PU-S7");
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-A2", "PU"), 8)), 8));
            string order = ApprovedOrder(planLine, sguid, 8, 10), orderLine = Line("WM_PURCHASEORDERDETAIL", order);
            // An arrival of 9 against the 8 ordered throws, and so does 2 units for 30, a unit
            // price of 15, which is refused on price.
            Assert.Contains("到货数量不能超出订单范围", Error(() => ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", orderLine, sguid, 9, 90)));
            Assert.Contains("到货价已超出订单价格", Error(() => ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", orderLine, sguid, 2, 30)));
            // final approval of two lines (5 + 5 > the 8 ordered) writes neither back to the order line
            string two = NewGuid(), head = "<GUID>" + two + "</GUID><SGUID>" + sguid + "</SGUID><BILLFLAG>1</BILLFLAG><ARRIVALDATE>" + Today + "</ARRIVALDATE>";
            string twoLine = "<R>" + Mat(Material("PU-A2", "PU")) + "<OBGUID>" + order + "</OBGUID><OBMGUID>" + orderLine + "</OBMGUID><ADDEDTAX>0.1</ADDEDTAX><MONEY>50</MONEY><TMONEY>55</TMONEY><RN>5</RN></R>";
            // Saving and auditing the two-line arrival both succeed; only End, the final step,
            // checks the total of 10 against the order and throws, which leaves AN1 at 0.
            Ok(new ArrivalOrder().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER>" + head + "</MASTER><MATS>" + twoLine + twoLine + "</MATS></Data>")));
            Ok(new ArrivalOrder().SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER>" + head + "<BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_ARRIVALORDER", two) + "</UPDATESTAMP><AGREE>1</AGREE></MASTER></Data>")));
            Assert.Contains("到货数量不能超出订单范围", Error(() => End(new ArrivalOrder(), two)));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT AN1 FROM WM_PURCHASEORDERDETAIL WHERE GUID='" + orderLine + "'")));
            // A single arrival of 5 units for 50 stays within the order.
            string arrival = ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", orderLine, sguid, 5, 50);
            string arrivalLine = Line("WM_ARRIVALORDERDETAIL", arrival);
            ArrivalOrder bill = new ArrivalOrder();
            string arrivalXml = "<Data><GUID>" + arrival + "</GUID><BILLFLAG>1</BILLFLAG><SGUID>" + sguid + "</SGUID></Data>";
            // A submitted arrival cannot be deleted; Close hides it from GetBillForStockIn, and
            // Disclose shows it again.
            Assert.Equal("单据已提交，不能删除。", bill.Delete(Xml(arrivalXml)).ERROR);
            Ok(bill.Close(Xml(arrivalXml)));
            Assert.Null(Ok(bill.GetBillForStockIn(Xml("<Data><SGUID>" + sguid + "</SGUID></Data>"))).SelectSingleNode("//R[GUID='" + arrival + "']"));
            Ok(bill.Disclose(Xml(arrivalXml)));
            Assert.NotNull(Ok(bill.GetBillForStockIn(Xml("<Data><SGUID>" + sguid + "</SGUID></Data>"))).SelectSingleNode("//R[GUID='" + arrival + "']"));
            // Once a barcode is registered, GetMatsByBarCodeForStockIn finds the material and
            // offers the arrival line's 5 units as N1.
            Execute("INSERT INTO WM_MATBARCODE(MGUID,BARCODE) VALUES('" + Material("PU-A2", "PU") + "','PU-A2-BAR')");
            Assert.Equal("5", Ok(bill.GetMatsByBarCodeForStockIn(Xml("<Data><BARCODE>PU-A2-BAR</BARCODE></Data>"))).SelectSingleNode("//R[OBDID='" + arrivalLine + "']/N1").InnerText);
            BillProxy proxy = new BillProxy();
            // Stocking in 6 against the 5 that arrived is refused.
            Assert.Equal("第1行物料入库数量不能超出系统允许范围。", proxy.Confirm(Xml(StockIn(arrivalLine, Warehouse("PU-W1"), 6))).ERROR);
            OperateResult stockIn = proxy.Confirm(Xml(StockIn(arrivalLine, "PU-W1", 5)));
            Ok(stockIn);
            // Stocking in all 5 units closes the arrival line.
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrivalLine + "'")));
            // UndoConfirm needs bill type 11 and the stamp that the confirm returned; afterwards
            // FN1 is back to 0 and the arrival header is open again.
            Ok(proxy.UndoConfirm(Xml("<Data><GUID>" + stockIn.GUID + "</GUID><BILLTYPE>11</BILLTYPE><UPDATESTAMP>" + stockIn.UPDATESTAMP + "</UPDATESTAMP></Data>")));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrivalLine + "'")));
            Assert.Equal("0", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_ARRIVALORDER WHERE GUID='" + arrival + "'")));
        }

        [Fact]
        public void ReturnIsLimitedByTheReceipt()
        {
            Started();
            string sguid = Supplier("PU-S8");
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-T2", "PU"), 3)), 3));
            string arrivalLine = Line("WM_ARRIVALORDERDETAIL", ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", Line("WM_PURCHASEORDERDETAIL", ApprovedOrder(planLine, sguid, 3, 10)), sguid, 3, 30));
            Ok(new BillProxy().Confirm(Xml(StockIn(arrivalLine, Warehouse("PU-W1"), 3))));
            string receiptLine = Convert.ToString(Scalar("SELECT GUID FROM WM_IOBILLDETAIL WHERE OBDID='" + arrivalLine + "'"));
            // Only 3 units were received, so a return of 4 drawn from the receipt line throws, and
            // the message names the material code.
            Assert.Equal("物料[PU-T2]的退货数量不能超出已入库数量。", Error(() => ApprovedArrival(new ReturnedPurchaseInvoice(), "WM_IOBILLDETAIL", receiptLine, sguid, 4, 40)));
        }

        [Fact]
        public void QuotationAndPriceSheetStateRules()
        {
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-Q2", "PU"), 6)), 6));
            Quotation quotation = new Quotation();
            // The client GUID X ties the quotation line to its QUOTEPLAN row, which links it to
            // the plan line.
            OperateResult unpriced = quotation.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><SGUID>" + Supplier("PU-S9") + "</SGUID></MASTER><MATS><R><GUID>X</GUID>" + Mat(Material("PU-Q2", "PU")) + "<RN1>6</RN1></R></MATS>"
                + "<QUOTEPLAN><R><QMGUID>X</QMGUID><PMGUID>" + planLine + "</PMGUID></R></QUOTEPLAN></Data>"));
            Ok(unpriced);
            // A quotation whose line has no price or money cannot be confirmed.
            Assert.Equal("询价物料的单价或金额栏位未填写完整，不能确认。", quotation.Confirm(Xml("<Data><GUID>" + unpriced.GUID + "</GUID></Data>")).ERROR);
            // Deleting the quotation removes both its lines and its links to the plan.
            Ok(quotation.Delete(Xml("<Data><GUID>" + unpriced.GUID + "</GUID></Data>")));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_QUOTATIONDETAIL WHERE BILLGUID='" + unpriced.GUID + "'")));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_PURCHASEPLANQUOTATION WHERE QGUID='" + unpriced.GUID + "'")));
            // With UNITFLAG 0 the price applies to RN0, not RN1 3: 12 × 2.5 = 30 becomes MONEY,
            // and 30 × 1.13 = 33.9 becomes TMONEY.
            string aux = Passed(quotation.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><SGUID>" + Supplier("PU-S9") + "</SGUID></MASTER><MATS><R><GUID>A</GUID>"
                + Mat(Material("PU-Q2", "PU")).Replace("<UNITFLAG>1</UNITFLAG>", "<UNITFLAG>0</UNITFLAG>") + "<P>2.5</P><RN1>3</RN1><RN0>12</RN0><ADDEDTAX>0.13</ADDEDTAX></R></MATS></Data>"))).GUID;
            Assert.Equal("30/33.9", Convert.ToString(Scalar("SELECT CONCAT(MONEY,'/',TMONEY) FROM WM_QUOTATIONDETAIL WHERE BILLGUID='" + aux + "'")));
            string quote = ConfirmedQuotation(planLine, Supplier("PU-S9"), 5);
            // A confirmed quotation cannot be deleted.
            Assert.Equal("此单据已确认，不能删除。", quotation.Delete(Xml("<Data><GUID>" + quote + "</GUID></Data>")).ERROR);
            PriceSheet sheet = new PriceSheet();
            string draft = NewGuid();
            Ok(sheet.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + draft + "</GUID></MASTER><QUOTEMATS><R><GUID>" + Line("WM_QUOTATIONDETAIL", quote)
                + "</GUID><SELECTED>1</SELECTED><REMARK/><BILLGUID>" + quote + "</BILLGUID></R></QUOTEMATS></Data>")));
            // A draft price sheet that selects the quotation's line moves the quotation to STATE
            // 2, and deleting the sheet returns it to 1.
            Assert.Equal("2", Convert.ToString(Scalar("SELECT STATE FROM WM_QUOTATION WHERE GUID='" + quote + "'")));
            Ok(sheet.Delete(Xml("<Data><GUID>" + draft + "</GUID></Data>")));
            Assert.Equal("1", Convert.ToString(Scalar("SELECT STATE FROM WM_QUOTATION WHERE GUID='" + quote + "'")));
            string sheetGuid = ApprovedPriceSheet(quote, Line("WM_QUOTATIONDETAIL", quote));
            // An approved price sheet counts as submitted, so it cannot be deleted.
            Assert.Equal("单据已提交，不能删除。", sheet.Delete(Xml("<Data><GUID>" + sheetGuid + "</GUID></Data>")).ERROR);
        }
    }
}
