/*
 * Exercises the requisition bill end to end against the database. Requests are built as XML and
 * saved through SaveBill, then moved through the workflow by casting the bill to IRouteHandle.
 * They are then issued or taken back by fetch bills (BILLTYPE 20) confirmed through BillProxy.
 * Each test checks both the returned results and the rows left in WM_REQUISITION,
 * WM_REQUISITIONDETAIL and stock. The helpers chain: a saved request yields a GUID, Line maps it
 * to a detail line GUID, and Fetch posts against that pair. The last test changes system
 * parameters and restores them in a finally block.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Solvarix.SyncPlant.WorkFlow.Activities;
using Xunit;

namespace WM.Tests
{
    public class RequisitionTests : StockedTest
    {
        /// <summary>A requisition (flag 1) or return (flag 0) request; each line is (material, quantity, source bill, source line).</summary>
        private static XmlDocument Request(string cmd, string master, int flag, params string[][] lines)
        {
            // The master fragment is spliced in before BILLFLAG, so callers pass GUID and, as
            // needed, BILLID, UPDATESTAMP and AGREE as ready-made XML. Department RQ-D1 is fixed,
            // and Find filters on it later.
            string xml = "<Data><CMDTYPE>" + cmd + "</CMDTYPE><MASTER>" + master + "<BILLFLAG>" + flag + "</BILLFLAG><REQUISITELDATE>" + Today
                + "</REQUISITELDATE><REQUISITENAME>Zhang</REQUISITENAME><DEPTGUID>RQ-D1</DEPTGUID><DEPTNAME>Workshop</DEPTNAME><REMARK/></MASTER><MATS>";
            // For audit, l[0] is a detail line GUID and l[1] goes into CN, the approved quantity.
            // Otherwise l[0] is a material GUID whose MCODE is read from WM_MATCODE, and l[1] goes
            // into RN. A two-element line leaves OBGUID and OBMGUID empty; four elements link
            // source bill l[2] and source line l[3].
            foreach (string[] l in lines)
                xml += "<R>" + (cmd == "audit" ? "<GUID>" + l[0] + "</GUID><CN>" : "<MGUID>" + l[0] + "</MGUID><MCODE>" + Scalar("SELECT MCODE FROM WM_MATCODE WHERE GUID='" + l[0] + "'") + "</MCODE><MAINUNIT>个</MAINUNIT><RN>") + l[1] + (cmd == "audit" ? "</CN>" : "</RN>")
                    + "<UNITFLAG>1</UNITFLAG><OBGUID>" + (l.Length > 2 ? l[2] : "") + "</OBGUID><OBMGUID>" + (l.Length > 2 ? l[3] : "") + "</OBMGUID><PURPOSE>repair</PURPOSE></R>";
            return Xml(xml + "</MATS></Data>");
        }

        private static bool Forwards(Requisition bill, string guid, string step)
        {
            // Moves the bill with this GUID to the named workflow step and returns the handler's
            // result. Some tests expect it to throw when the bill breaks a rule, so a false result
            // and an exception are separate outcomes.
            return ((IRouteHandle)bill).Forwards(new RouteArgs { DataGuid = guid, CustomString = step, CustomStringName = step, Opinion = "ok", UserGuid = User });
        }

        /// <summary>An approved requisition (AGREE 1, workflow End); returns its GUID.</summary>
        private static string Approved(params string[][] lines)
        {
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            // AGREE 1 is set in the insert itself, so the bill goes straight to End with no
            // separate audit call.
            Passed(new Requisition().SaveBill(Request("insert", "<GUID>" + guid + "</GUID><AGREE>1</AGREE>", 1, lines)));
            Assert.True(Forwards(new Requisition(), guid, "End"));
            return guid;
        }

        private static string Line(string bill, string mguid)
        {
            // Relies on one line per material on the bill. The GUID found here serves as OBDID for
            // Fetch and as the key for Detail.
            return Convert.ToString(Scalar("SELECT GUID FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + bill + "' AND MGUID='" + mguid + "'"));
        }

        private static string Detail(string line, string column)
        {
            // The column name is spliced into the SQL, so callers pass literal names such as FN1
            // or CLOSESTATE.
            return Convert.ToString(Scalar("SELECT " + column + " FROM WM_REQUISITIONDETAIL WHERE GUID='" + line + "'"));
        }

        /// <summary>A fetch bill (BILLTYPE 20) issuing (flag 1) or taking back (flag 0) against a requisition line.</summary>
        private static OperateResult Fetch(int flag, string whid, string mguid, double n, string bill, string line)
        {
            // OBID and OBDID tie the fetched row to the requisition and its line, which is how the
            // confirm moves that line's FN1. Flag 1 issues from stock and flag 0 takes back into
            // it; whid is set on both the header and the row.
            return new BillProxy().Confirm(Xml("<Data><BILLTYPE>20</BILLTYPE><ACCOUNTDATE>" + Today + "</ACCOUNTDATE><BILLFLAG>" + flag + "</BILLFLAG><WHID>" + whid + "</WHID><REQUSITENAME>Zhang</REQUSITENAME><MATS><R><MGUID>"
                + mguid + "</MGUID><UNITFLAG>1</UNITFLAG><N>" + n + "</N><WHID>" + whid + "</WHID><OBID>" + bill + "</OBID><OBDID>" + line + "</OBDID></R></MATS></Data>"));
        }

        [Fact]
        public void RequisitionIsApprovedThenIssuedByAFetchBill()
        {
            Started();
            string wh = Warehouse("RQWA"), m = Material("RQ-M1", "RQS");
            StockIn(wh, m, 10, 2);
            Requisition req = new Requisition();
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            // Saved as a draft requesting 6. CUSTOMERINFO carries the generated BILLID, and the
            // draft shows in Find under STATE 0.
            OperateResult added = Passed(req.SaveBill(Request("insert", "<GUID>" + guid + "</GUID>", 1, new[] { m, "6" })));
            Assert.NotNull(Ok(req.Find(Xml("<Data><DEPTGUID>RQ-D1</DEPTGUID><STATE>0</STATE></Data>"))).SelectSingleNode("//R[BILLID='" + added.CUSTOMERINFO + "']"));
            string head = "<GUID>" + guid + "</GUID><BILLID>" + added.CUSTOMERINFO + "</BILLID>";
            // An update must repeat the BILLID and the UPDATESTAMP from the insert. It raises the
            // request to 7 and returns a fresh stamp, which the audit below must use.
            OperateResult updated = Passed(req.SaveBill(Request("update", head + "<UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>", 1, new[] { m, "7" })));
            Assert.True(Forwards(req, guid, "Approve1"));
            string line = Ok(req.GetAll(Xml("<Data><GUID>" + guid + "</GUID></Data>"))).SelectSingleNode("/Data/MATS/R/GUID").InnerText;
            // The audit approves 6 on the line read back by GetAll, below the 7 requested, and
            // that approved figure is what later limits issuing.
            Passed(req.SaveBill(Request("audit", head + "<UPDATESTAMP>" + updated.UPDATESTAMP + "</UPDATESTAMP><AGREE>1</AGREE>", 1, new[] { line, "6" })));
            Assert.True(Forwards(req, guid, "End"));
            // After End, the header STATE is 2 and APPROVER1 holds the approving user's name.
            Assert.Equal("2", Convert.ToString(Scalar("SELECT STATE FROM WM_REQUISITION WHERE GUID='" + guid + "'")));
            Assert.Equal("管理员", Convert.ToString(Scalar("SELECT APPROVER1 FROM WM_REQUISITION WHERE GUID='" + guid + "'")));

            // Issuing 4 against the line sets FN1 to 4 and lowers stock to 10 − 4 = 6. What is
            // left to issue is the approved 6 − 4 = 2, not 7 − 4.
            Passed(Fetch(1, wh, m, 4, guid, line));
            Assert.Equal("4", Detail(line, "FN1"));
            Assert.Equal(6, Stock(wh, m));
            Assert.Equal("2", Ok(req.GetBillMaterialsForStockOut(Xml("<Data><BILLGUID>" + guid + "</BILLGUID></Data>"))).SelectSingleNode("//R/N1").InnerText);
        }

        [Fact]
        public void RequisitionLookupsOfferWhatIsLeftToIssueAndToReturn()
        {
            Started();
            string wh = Warehouse("RQWB"), m = Material("RQ-M2", "RQS");
            // The barcode row lets GetMatsByBarCodeForStockOut resolve RQBAR2 to this material.
            Execute("INSERT INTO WM_MATBARCODE(MGUID,BARCODE) VALUES('" + m + "','RQBAR2')");
            StockIn(wh, m, 10, 1);
            string guid = Approved(new[] { m, "5" }), line = Line(guid, m);
            string billId = Convert.ToString(Scalar("SELECT BILLID FROM WM_REQUISITION WHERE GUID='" + guid + "'"));
            // With 5 approved and 2 issued, the stock-out lookups below offer 5 − 2 = 3, while the
            // return lookups offer the 2 already issued.
            Passed(Fetch(1, wh, m, 2, guid, line));
            Requisition req = new Requisition();
            string bill = "<Data><BILLID>" + billId + "</BILLID><BILLGUID>" + guid + "</BILLGUID></Data>";
            Assert.NotNull(Ok(req.GetBillForStockOut(Xml(bill))).SelectSingleNode("//R[GUID='" + guid + "']"));
            Assert.Equal("3", Ok(req.GetBillMaterialsForStockOut(Xml(bill))).SelectSingleNode("//R[OBDID='" + line + "']/N1").InnerText);
            Assert.Equal(line, Ok(req.GetMatsByBarCodeForStockOut(Xml("<Data><BARCODE>RQBAR2</BARCODE><BILLFLAG>1</BILLFLAG></Data>"))).SelectSingleNode("//R/OBDID").InnerText);
            // Here N1 is the issued 2 on the issuing line, whereas in GetBillMaterialsForStockOut
            // N1 is the remainder.
            Assert.Equal("2", Ok(req.QueryBillDetail(Xml("<Data><MCODE>RQ-M2</MCODE></Data>"))).SelectSingleNode("//R[BILLFLAG=1]/N1").InnerText);
            Assert.NotNull(Ok(req.GetBillForReturn(Xml(bill))).SelectSingleNode("//R[GUID='" + guid + "']"));
            Assert.Equal("2", Ok(req.GetBillMaterialsForReturn(Xml(bill))).SelectSingleNode("//R[OBMGUID='" + line + "']/RN1").InnerText);
            // STATE 2 is the approved state also checked in the first test.
            Assert.NotNull(Ok(req.Query(Xml("<Data><MCODE>RQ-M2</MCODE><MSORT>RQS</MSORT><STATE>2</STATE></Data>"))).SelectSingleNode("//R[GUID='" + guid + "']"));
        }

        [Fact]
        public void CloseAndDiscloseFollowTheIssuedQuantities()
        {
            Started();
            string wh = Warehouse("RQWC"), m1 = Material("RQ-M3", "RQS"), m2 = Material("RQ-M4", "RQS");
            StockIn(wh, m1, 10, 1);
            StockIn(wh, m2, 10, 1);
            string guid = Approved(new[] { m1, "5" }, new[] { m2, "2" }), l1 = Line(guid, m1), l2 = Line(guid, m2);
            // m1 is approved for 5 and m2 for 2. Issuing all 2 of m2 closes that line by itself
            // (CLOSESTATE 1), while l1 stays open.
            Passed(Fetch(1, wh, m2, 2, guid, l2));
            Assert.Equal("1", Detail(l2, "CLOSESTATE"));
            Requisition req = new Requisition();
            XmlDocument bill = Xml("<Data><GUID>" + guid + "</GUID><BILLFLAG>1</BILLFLAG></Data>");
            // Closing the whole bill closes the header, after which a fetch against its open line
            // l1 is refused.
            Ok(req.Close(bill));
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_REQUISITION WHERE GUID='" + guid + "'")));
            Fails("第1行物料对应的源单据已关闭。", Fetch(1, wh, m1, 1, guid, l1));
            // Disclose reopens only lines issued below their approved quantity: l1 (0 of 5)
            // reopens, while l2 (2 of 2) stays closed.
            Ok(req.Disclose(bill));
            Assert.Equal("0", Detail(l1, "CLOSESTATE"));
            Assert.Equal("1", Detail(l2, "CLOSESTATE"));
            // A second Disclose on the bill, which is now open, is refused.
            Fails("该单据不能被反关闭。", req.Disclose(bill));
            // Closing l1 line by line leaves every line closed, and that closes the header too.
            Ok(req.CloseMaterials(Xml("<Data><GUIDLIST>" + l1 + "</GUIDLIST><BILLFLAG>1</BILLFLAG></Data>")));
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_REQUISITION WHERE GUID='" + guid + "'")));
            // l2 cannot be reopened because its issued 2 equals its approved 2.
            Fails("第2行物料不能反关闭\r\n只有状态为关闭，并且已出库数量小于审核数量的时候才能反关闭。", req.DiscloseMaterials(Xml("<Data><GUIDLIST>" + l2 + "</GUIDLIST><BILLFLAG>1</BILLFLAG></Data>")));
            // Reopening l1 gives the bill an open line again, so the header reopens as well.
            Ok(req.DiscloseMaterials(Xml("<Data><GUIDLIST>" + l1 + "</GUIDLIST><BILLFLAG>1</BILLFLAG></Data>")));
            Assert.Equal("0", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_REQUISITION WHERE GUID='" + guid + "'")));
        }

        [Fact]
        public void RequisitionRefusesWhatTheRulesForbid()
        {
            Started();
            string wh = Warehouse("RQWD"), m = Material("RQ-M5", "RQS");
            StockIn(wh, m, 10, 1);
            Requisition req = new Requisition();
            // A request with an empty CMDTYPE is refused.
            Fails("参数中未给定保存类型参数(CMDTYPE)。", req.SaveBill(Request("", "<GUID/>", 1, new[] { m, "1" })));
            string guid = Approved(new[] { m, "3" }), line = Line(guid, m);
            // The approved quantity is 3, so issuing 4 is refused.
            Fails("第1行物料累计出库数量不能超出领料单审核数量。", Fetch(1, wh, m, 4, guid, line));
            Freeze(Warehouse("RQWF"));
            // The frozen warehouse is refused even though the line still has 3 left to issue.
            Fails("仓库状态为禁用或冻结，暂时不能使用。", Fetch(1, "RQWF", m, 1, guid, line));
            // Once approved, the bill cannot be deleted.
            Fails("单据已提交，不能删除。", req.Delete(Xml("<Data><GUID>" + guid + "</GUID><BILLFLAG>1</BILLFLAG></Data>")));

            string draft = Guid.NewGuid().ToString("N").ToUpper();
            // Saved through the IBizForm string entry point rather than SaveBill; this draft
            // serves the stale-stamp and delete checks.
            Passed(((IBizForm)req).Save(Request("insert", "<GUID>" + draft + "</GUID>", 1, new[] { m, "1" }).OuterXml));
            // An UPDATESTAMP of 1 does not match the draft's stamp, so the update is refused as
            // already modified.
            Fails("您保存的单据已被修改，请重新打开。", req.SaveBill(Request("update", "<GUID>" + draft + "</GUID><BILLID>X</BILLID><UPDATESTAMP>1</UPDATESTAMP>", 1, new[] { m, "2" })));
            Ok(req.Delete(Xml("<Data><GUID>" + draft + "</GUID><BILLFLAG>1</BILLFLAG></Data>")));
            // Deleting the draft also removes its detail rows.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM WM_REQUISITIONDETAIL WHERE BILLGUID='" + draft + "'"));
            // Routing a deleted bill throws rather than returning false.
            Assert.Equal("提交的单据已不存在。", Assert.Throws<Exception>(() => Forwards(req, draft, "End")).Message);

            // BlankOut voids the approved bill, and Find no longer lists it.
            req.BlankOut(new RouteArgs { DataGuid = guid });
            Assert.Null(Ok(req.Find(Xml("<Data><DEPTGUID>RQ-D1</DEPTGUID></Data>"))).SelectSingleNode("//R[GUID='" + guid + "']"));

            // final approval checks every line before any quantity is drawn from the requirement
            Execute("INSERT INTO WM_REQUIREMENT(GUID,BILLID,STATE,CLOSESTATE) VALUES('RQ-NEED','XQ-RQ5',2,0)");
            // The requirement line allows CN1 5 and has nothing drawn yet (REQUISITEN1 0).
            Execute("INSERT INTO WM_REQUIREMENTDETAIL(GUID,BILLGUID,MGUID,MCODE,CN1,REQUISITEN1,CLOSESTATE) VALUES('RQ-NEED-1','RQ-NEED','" + m + "','RQ-M5',5,0,0)");
            string over = Guid.NewGuid().ToString("N").ToUpper();
            // Two lines draw 3 and 4 from the same requirement line. Each fits within 5 alone, but
            // together 3 + 4 = 7 exceeds it.
            Passed(req.SaveBill(Request("insert", "<GUID>" + over + "</GUID><AGREE>1</AGREE>", 1, new[] { m, "3", "RQ-NEED", "RQ-NEED-1" }, new[] { m, "4", "RQ-NEED", "RQ-NEED-1" })));
            Assert.Equal("采购需求[XQ-RQ5]中的物料[RQ-M5]]领用数量不能超出需求范围。", Assert.Throws<Exception>(() => Forwards(req, over, "End")).Message);
            // REQUISITEN1 stays 0, so the first line's 3 was not drawn before the second line
            // failed.
            Assert.Equal("0", Convert.ToString(Scalar("SELECT REQUISITEN1 FROM WM_REQUIREMENTDETAIL WHERE GUID='RQ-NEED-1'")));
        }

        [Fact]
        public void ReturnRequisitionTakesIssuedMaterialsBack()
        {
            Started();
            string wh = Warehouse("RQWE"), m = Material("RQ-M6", "RQS");
            StockIn(wh, m, 10, 1);
            // The source is approved for 5 with 4 issued, so at most 4 can come back.
            string source = Approved(new[] { m, "5" }), issued = Line(source, m);
            Passed(Fetch(1, wh, m, 4, source, issued));
            string sourceId = Convert.ToString(Scalar("SELECT BILLID FROM WM_REQUISITION WHERE GUID='" + source + "'"));

            ReturnRequisition ret = new ReturnRequisition();
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            // Returns use BILLFLAG 0 and the ReturnRequisition class, and the generated BILLID
            // starts with TLD.
            OperateResult added = Passed(ret.SaveBill(Request("insert", "<GUID>" + guid + "</GUID><AGREE>1</AGREE>", 0, new[] { m, "5", source, issued })));
            Assert.StartsWith("TLD", added.CUSTOMERINFO);
            // Returning 5 against 4 issued is accepted at save time but fails when the bill is
            // first routed.
            Assert.Equal("物料[RQ-M6]的退料数量不能超出原领料单[" + sourceId + "]出库数量4。", Assert.Throws<Exception>(() => Forwards(ret, guid, "Approve1")).Message);
            // Lowered to 3 with the insert's stamp, the return passes through to End.
            Passed(ret.SaveBill(Request("update", "<GUID>" + guid + "</GUID><BILLID>" + added.CUSTOMERINFO + "</BILLID><UPDATESTAMP>" + added.UPDATESTAMP + "</UPDATESTAMP>", 0, new[] { m, "3", source, issued })));
            Assert.True(Forwards(ret, guid, "End"));
            Assert.NotNull(Ok(ret.GetBillForStockOut(Xml("<Data><BILLFLAG>0</BILLFLAG></Data>"))).SelectSingleNode("//R[GUID='" + guid + "']"));

            string back = Line(guid, m);
            // Taking back 3 sets the return line's FN1 to 3, drops the source line's FN1 to 4 − 3
            // = 1, and raises stock to 6 + 3 = 9.
            OperateResult red = Passed(Fetch(0, wh, m, 3, guid, back));
            Assert.Equal("3", Detail(back, "FN1"));
            Assert.Equal("1", Detail(issued, "FN1"));
            Assert.Equal(9, Stock(wh, m));
            // Undoing the take-back restores all three figures: 0, 4 and 6.
            Passed(new BillProxy().UndoConfirm(Xml("<Data><GUID>" + red.GUID + "</GUID><BILLTYPE>20</BILLTYPE><UPDATESTAMP>" + red.UPDATESTAMP + "</UPDATESTAMP></Data>")));
            Assert.Equal("0", Detail(back, "FN1"));
            Assert.Equal("4", Detail(issued, "FN1"));
            Assert.Equal(6, Stock(wh, m));

            // a part take-back closes the return line by CLOSEREQUISITIONALWAYS, not by the arrival order's setting
            try
            {
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='1' WHERE SPID='CLOSEARRIVALORDERALWAYS'");
                // Taking back 1 of 3 with only the arrival-order parameter on leaves the line
                // open.
                Passed(Fetch(0, wh, m, 1, guid, back));
                Assert.Equal("0", Detail(back, "CLOSESTATE"));
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='1' WHERE SPID='CLOSEREQUISITIONALWAYS'");
                // Another partial take-back of 1 now closes the line.
                Passed(Fetch(0, wh, m, 1, guid, back));
                Assert.Equal("1", Detail(back, "CLOSESTATE"));
            }
            finally
            {
                // Runs even when an assertion fails, so both parameters are off again for later
                // tests.
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='0' WHERE SPID IN ('CLOSEARRIVALORDERALWAYS','CLOSEREQUISITIONALWAYS')");
            }
        }
    }
}
