/*
 * These tests drive the purchasing chain through its business classes, from requirement to plan,
 * quotation, price sheet, order, arrival, stock-in and return. The abstract base builds each bill
 * the way the host does. It posts an insert command to SaveBill, reads the generated detail GUIDs
 * and the update stamp back from the database, posts an audit command with AGREE 1 that refers to
 * those rows, and then ends the workflow route. Each helper returns the bill GUID, and the next
 * stage takes that bill's first line as its source. The tests assert the quantities written back
 * onto source lines and what each stage offers to the next.
 */
using System;
using System.Xml;
using Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack;
using Solvarix.SyncPlant.WorkFlow.Activities;
using Xunit;

namespace WM.Tests
{
    /// <summary>Purchasing bills made as the host's pages and the workflow engine make them (codes "PU-").</summary>
    public abstract class PurchaseTest : WorldTest
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, upper-cased here. Bills inserted
        /// with such a GUID can be queried by it straight after the save.
        /// </summary>
        protected static string NewGuid()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }

        /// <summary>
        /// Builds the material fields every detail row shares. MCODE is read from WM_MATCODE by
        /// GUID, so the material must already exist. UNITFLAG 1 with an empty CONV keeps the
        /// entered unit equal to the main unit.
        /// </summary>
        protected static string Mat(string mguid)
        {
            return "<MGUID>" + mguid + "</MGUID><MCODE>" + Scalar("SELECT MCODE FROM WM_MATCODE WHERE GUID='" + mguid + "'") + "</MCODE><MNAME>m</MNAME><SPECS/><MSID>PU</MSID><MAINUNIT>个</MAINUNIT><MUNIT>个</MUNIT><UNITFLAG>1</UNITFLAG><CONV/>";
        }

        /// <summary>The workflow engine ends a bill's route (CustomString End), after the approver agreed.</summary>
        protected static void End(IRouteHandle bill, string guid)
        {
            // The route is forwarded as the signed-in User, and the test fails at once if Forwards
            // returns false.
            Assert.True(bill.Forwards(new RouteArgs { DataGuid = guid, CustomString = "End", CustomStringName = "结束", Opinion = "ok", UserGuid = User }));
        }

        /// <summary>
        /// The audit commands echo this value back in MASTER/UPDATESTAMP, so it must be read after
        /// the insert and before the audit. Invariant culture keeps the text independent of the
        /// thread's culture.
        /// </summary>
        protected static string Stamp(string table, string guid)
        {
            return Convert.ToString(Scalar("SELECT UPDATESTAMP FROM " + table + " WHERE GUID='" + guid + "'"), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A requirement for qty of the material at the price, audited as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedRequirement(string mguid, double qty, double price = 10)
        {
            // A fresh instance is used for each helper call.
            Requirement req = new Requirement();
            string guid = NewGuid();
            // The insert carries RN (requested quantity) and UP (unit price). A requirement of 5
            // at 12 is later read back with REQUIREMONEY 60.
            Ok(req.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><REQUIREYEAR>" + DateTime.Today.Year + "</REQUIREYEAR><REQUIREMONTH>" + DateTime.Today.Month
                + "</REQUIREMONTH><APPLYTYPE>1</APPLYTYPE><DEPTNAME>PU dept</DEPTNAME><REMARK/></MASTER><MATS><R>" + Mat(mguid) + "<RN>" + qty + "</RN><UP>" + price + "</UP></R></MATS></Data>")));
            // The detail GUID is generated by the save, so it is read back through BILLGUID. This
            // takes whichever row the query returns, so it assumes the bill has a single line.
            string line = Convert.ToString(Scalar("SELECT GUID FROM WM_REQUIREMENTDETAIL WHERE BILLGUID='" + guid + "'"));
            // BILLID is only the placeholder "x". CN confirms the full requested quantity, so
            // after approval CN1 reads back as qty.
            Ok(req.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + guid + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_REQUIREMENT", guid) + "</UPDATESTAMP><AGREE>1</AGREE>"
                + "<REQUIREYEAR>" + DateTime.Today.Year + "</REQUIREYEAR><REQUIREMONTH>" + DateTime.Today.Month + "</REQUIREMONTH><APPLYTYPE>1</APPLYTYPE></MASTER><MATS><R><GUID>" + line
                + "</GUID><UNITFLAG>1</UNITFLAG><CONV/><CN>" + qty + "</CN><UP>" + price + "</UP></R></MATS></Data>")));
            // Ending the route comes after the agreed audit. The tests then see STATE 2 on the
            // approved bill.
            End(req, guid);
            return guid;
        }

        /// <summary>A plan taking qty from the requirement line, bought by the signed-in user, audited as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedPlan(string reqLine, double qty, double rn = -1)
        {
            // When rn is negative (the default), the plan line requests exactly qty. A
            // non-negative rn lets the requested quantity differ from the quantity drawn from the
            // requirement.
            PurchasePlan plan = new PurchasePlan();
            // The client GUID is given to the MATS row and repeated as PMGUID in the MATPLAN row.
            // That is how the insert ties the draw on the requirement line to its plan line.
            string guid = NewGuid(), client = NewGuid();
            string mguid = Convert.ToString(Scalar("SELECT MGUID FROM WM_REQUIREMENTDETAIL WHERE GUID='" + reqLine + "'"));
            // PN and RN1 take qty from the requirement line and RN0 is left empty. After the
            // approval chain, the requirement's PLANN1 rises by qty, for example to 6 from a
            // requirement of 10.
            Ok(plan.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><PLANYEAR>" + DateTime.Today.Year + "</PLANYEAR><PLANMONTH>" + DateTime.Today.Month + "</PLANMONTH><REMARK/></MASTER>"
                + "<MATS><R><GUID>" + client + "</GUID>" + Mat(mguid) + "<RN>" + (rn < 0 ? qty : rn) + "</RN><BUYERGUID>" + User + "</BUYERGUID><BUYERNAME>管理员</BUYERNAME></R></MATS>"
                + "<MATPLAN><R><PMGUID>" + client + "</PMGUID><RMGUID>" + reqLine + "</RMGUID><UNITFLAG>1</UNITFLAG><CONV/><PN>" + qty + "</PN><RN1>" + qty + "</RN1><RN0/></R></MATPLAN></Data>")));
            // After the insert, the stored plan line and the WM_REQUIREMENTPLANNED link row both
            // have server GUIDs. The audit must name these rows, not the client GUID.
            string line = Convert.ToString(Scalar("SELECT GUID FROM WM_PURCHASEPLANDETAIL WHERE BILLGUID='" + guid + "'"));
            string link = Convert.ToString(Scalar("SELECT GUID FROM WM_REQUIREMENTPLANNED WHERE PLANGUID='" + guid + "'"));
            // The audit confirms the link at CN = qty and keeps the signed-in user as buyer, so
            // GetMaterialsForOrder filtered by that BUYERGUID offers the line.
            Ok(plan.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + guid + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_PURCHASEPLAN", guid) + "</UPDATESTAMP><AGREE>1</AGREE>"
                + "<PLANYEAR>" + DateTime.Today.Year + "</PLANYEAR><PLANMONTH>" + DateTime.Today.Month + "</PLANMONTH></MASTER><MATS><R><GUID>" + line + "</GUID><UNITFLAG>1</UNITFLAG><BUYERGUID>" + User + "</BUYERGUID></R></MATS>"
                + "<MATPLAN><R><GUID>" + link + "</GUID><PMGUID>" + line + "</PMGUID><UNITFLAG>1</UNITFLAG><CONV/><CN>" + qty + "</CN></R></MATPLAN></Data>")));
            End(plan, guid);
            return guid;
        }

        /// <summary>A supplier's quotation of the plan line at the price, confirmed; returns its GUID.</summary>
        protected static string ConfirmedQuotation(string planLine, string sguid, double price)
        {
            // The quoted material is taken from the plan line so that the quotation matches the
            // plan.
            string mguid = Convert.ToString(Scalar("SELECT MGUID FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "'"));
            string client = NewGuid();
            // No master GUID is sent; the saved result supplies it. P is the price, RN1 the
            // quantity and ADDEDTAX 0.1. With 6 at 10 the test reads TMONEY 66, which is 6 × 10 ×
            // 1.1.
            Solvarix.Common.OperateResult saved = new Quotation().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><SGUID>" + sguid + "</SGUID><SENDDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</SENDDATE><REMARK/></MASTER>"
                + "<MATS><R><GUID>" + client + "</GUID>" + Mat(mguid) + "<P>" + price + "</P><RN1>6</RN1><ADDEDTAX>0.1</ADDEDTAX></R></MATS>"
                + "<QUOTEPLAN><R><QMGUID>" + client + "</QMGUID><PMGUID>" + planLine + "</PMGUID></R></QUOTEPLAN></Data>"));
            Ok(saved);
            string guid = saved.GUID;
            // Confirming moves the quotation to STATE 1. A second Confirm on the same GUID returns
            // an ERROR text rather than succeeding, as the quotation test checks.
            Ok(new Quotation().Confirm(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            return guid;
        }

        /// <summary>A price sheet selecting the quotation line, audited as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedPriceSheet(string quote, string quoteLine)
        {
            PriceSheet sheet = new PriceSheet();
            string guid = NewGuid();
            // The same row list is sent to both insert and audit. SELECTED 1 marks this quotation
            // line as the chosen one, and BILLGUID names its quotation.
            string mats = "<QUOTEMATS><R><GUID>" + quoteLine + "</GUID><SELECTED>1</SELECTED><REMARK>best</REMARK><BILLGUID>" + quote + "</BILLGUID></R></QUOTEMATS>";
            Ok(sheet.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><REMARK/></MASTER>" + mats + "</Data>")));
            // Once approved, the sheet writes the chosen supplier and price onto the plan line.
            // The price sheet test reads these back as SGUID and RP1.
            Ok(sheet.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + guid + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_PRICESHEET", guid) + "</UPDATESTAMP><AGREE>1</AGREE><REMARK/></MASTER>" + mats + "</Data>")));
            End(sheet, guid);
            return guid;
        }

        /// <summary>An order of qty from the plan line (or, with source "req", the requirement line) at the price, audited (links confirmed at cn, default qty) as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedOrder(string planLine, string sguid, double qty, double price, double cn = -1, string source = "")
        {
            PurchaseOrder order = new PurchaseOrder();
            string guid = NewGuid(), client = NewGuid();
            // The UNION looks the GUID up in both plan and requirement details, so one helper
            // serves orders drawn from either source.
            string mguid = Convert.ToString(Scalar("SELECT MGUID FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "' UNION SELECT MGUID FROM WM_REQUIREMENTDETAIL WHERE GUID='" + planLine + "'"));
            // An empty ORDERSOURCE draws from a plan line; "req" draws from a requirement line.
            // PLANORDER ties the client MATS row to the source through POMGUID and PMGUID, with
            // PN1 and ON equal to qty.
            Ok(order.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><SGUID>" + sguid + "</SGUID><BUYERGUID>" + User + "</BUYERGUID><BUYERNAME>管理员</BUYERNAME><ORDERDATE>"
                + DateTime.Today.ToString("yyyy-MM-dd") + "</ORDERDATE><ORDERSOURCE>" + source + "</ORDERSOURCE></MASTER><MATS><R><GUID>" + client + "</GUID>" + Mat(mguid) + "<ADDEDTAX>0.1</ADDEDTAX><RN>" + qty + "</RN><P>" + price + "</P></R></MATS>"
                + "<PLANORDER><R><POMGUID>" + client + "</POMGUID><PMGUID>" + planLine + "</PMGUID><PN1>" + qty + "</PN1><PN0/><UNITFLAG>1</UNITFLAG><CONV/><ON>" + qty + "</ON></R></PLANORDER></Data>")));
            string line = Line("WM_PURCHASEORDERDETAIL", guid);
            // This reads the link row the insert wrote in WM_PURCHASEPLANORDERED; the audit must
            // refer to it by its GUID.
            string link = Convert.ToString(Scalar("SELECT GUID FROM WM_PURCHASEPLANORDERED WHERE POGUID='" + guid + "'"));
            // A negative cn (the default) confirms the link at qty. Passing a different cn
            // confirms the link at another quantity while the order line itself stays at qty.
            if (cn < 0) cn = qty;
            // The order line is confirmed at CN = qty and price P. For 5 at 20 with tax 0.1, the
            // master TMONEY reads 110.
            Ok(order.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + guid + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_PURCHASEORDER", guid) + "</UPDATESTAMP><AGREE>1</AGREE><SGUID>" + sguid
                + "</SGUID><BUYERGUID>" + User + "</BUYERGUID><ORDERDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</ORDERDATE></MASTER><MATS><R><GUID>" + line + "</GUID><UNITFLAG>1</UNITFLAG><CONV/><ADDEDTAX>0.1</ADDEDTAX><CN>" + qty + "</CN><P>" + price + "</P></R></MATS>"
                + "<PLANORDER><R><GUID>" + link + "</GUID><POMGUID>" + line + "</POMGUID><UNITFLAG>1</UNITFLAG><CONV/><CN>" + cn + "</CN></R></PLANORDER></Data>")));
            // After the route ends, the order's ON1 on the plan line equals the linked quantity,
            // and the order is offered for arrival.
            End(order, guid);
            return guid;
        }

        /// <summary>An arrival (or, with a ReturnedPurchaseInvoice, a return: BILLFLAG 0) of qty against the source line, audited as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedArrival(ArrivalOrder bill, string table, string srcLine, string sguid, double qty, double money)
        {
            string guid = NewGuid();
            // Returns and arrivals share the same helper and the same tables; only BILLFLAG tells
            // them apart, with 0 for a return and 1 for an arrival.
            string flag = bill is ReturnedPurchaseInvoice ? "0" : "1";
            // The source bill and material are read from whichever detail table the caller names.
            // That is an order detail for an arrival, or a stock bill detail for a return.
            string src = Convert.ToString(Scalar("SELECT BILLGUID FROM " + table + " WHERE GUID='" + srcLine + "'"));
            string mguid = Convert.ToString(Scalar("SELECT MGUID FROM " + table + " WHERE GUID='" + srcLine + "'"));
            // The master fields are reused unchanged in the audit so that it matches the inserted
            // bill.
            string master = "<GUID>" + guid + "</GUID><SGUID>" + sguid + "</SGUID><BILLFLAG>" + flag + "</BILLFLAG><ARRIVALDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</ARRIVALDATE>";
            // TMONEY is money plus 10% tax. For example, 50 gives 55, which is 50 × 1.1.
            string line = "<OBGUID>" + src + "</OBGUID><OBMGUID>" + srcLine + "</OBMGUID><ADDEDTAX>0.1</ADDEDTAX><MONEY>" + money + "</MONEY><TMONEY>" + money * 1.1 + "</TMONEY>";
            Ok(bill.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER>" + master + "</MASTER><MATS><R>" + Mat(mguid) + line + "<RN>" + qty + "</RN></R></MATS></Data>")));
            // The stamp and line are read from WM_ARRIVALORDER tables even for a return, because
            // ReturnedPurchaseInvoice bills are stored there as well.
            Ok(bill.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER>" + master + "<BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_ARRIVALORDER", guid) + "</UPDATESTAMP><AGREE>1</AGREE></MASTER>"
                + "<MATS><R><GUID>" + Line("WM_ARRIVALORDERDETAIL", guid) + "</GUID><UNITFLAG>1</UNITFLAG><CONV/>" + line + "<CN>" + qty + "</CN></R></MATS></Data>")));
            End(bill, guid);
            return guid;
        }

        /// <summary>A confirmed Purchase stock bill (BILLTYPE 11; BILLFLAG 0 for a return) taking qty from the arrival line; returns the XML to confirm it with.</summary>
        protected static string StockIn(string arrivalLine, string whid, double qty, int billFlag = 1)
        {
            // The supplier comes from the arrival master and the material from its line, so the
            // stock bill matches its source.
            string arrival = Convert.ToString(Scalar("SELECT BILLGUID FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrivalLine + "'"));
            string sguid = Convert.ToString(Scalar("SELECT SGUID FROM WM_ARRIVALORDER WHERE GUID='" + arrival + "'"));
            string mguid = Convert.ToString(Scalar("SELECT MGUID FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrivalLine + "'"));
            // Only the XML is built here; the caller confirms it, which lets a test change it
            // first, as the red bill does. BILLTYPE 11 is the purchase stock bill, the price is
            // fixed at 10 and M is qty × 10. OBID and OBDID point the stock line at the arrival
            // and its line.
            return "<Data><BILLTYPE>11</BILLTYPE><ACCOUNTDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</ACCOUNTDATE><BILLFLAG>" + billFlag + "</BILLFLAG><WHID>" + whid + "</WHID><SGUID>" + sguid + "</SGUID><REMARK/>"
                + "<MATS><R><MGUID>" + mguid + "</MGUID><UNITFLAG>1</UNITFLAG><N>" + qty + "</N><P>10</P><M>" + qty * 10 + "</M><WHID>" + whid + "</WHID><OBID>" + arrival + "</OBID><OBDID>" + arrivalLine + "</OBDID></R></MATS></Data>";
        }

        protected static string Line(string table, string billGuid)
        {
            // The first line by SHOWORDER is returned. Every helper bill here has one line, so
            // this is that line.
            return Convert.ToString(Scalar("SELECT GUID FROM " + table + " WHERE BILLGUID='" + billGuid + "' ORDER BY SHOWORDER LIMIT 1"));
        }
    }

    /// <summary>
    /// Each test builds its own chain through the base helpers under its own material and supplier
    /// codes. It then checks both the XML returned by the business classes and columns read
    /// straight from the tables.
    /// </summary>
    public class PurchaseTests : PurchaseTest
    {
        /// <summary>
        /// After approval, STATE is 2 and REQUIREMONEY is 60 (5 × 12). The BILLID gets the
        /// requirement prefix, and CN1 holds the confirmed 5.
        /// </summary>
        [Fact]
        public void RequirementIsSavedAuditedApprovedAndRead()
        {
            string mguid = Material("PU-R1", "PU");
            string guid = ApprovedRequirement(mguid, 5, 12);
            XmlDocument bill = Ok(new Requirement().GetAll(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            Assert.Equal("2", bill.SelectSingleNode("/Data/MASTER/STATE").InnerText);
            Assert.Equal("60", bill.SelectSingleNode("/Data/MASTER/REQUIREMONEY").InnerText);
            Assert.StartsWith("WLXQD", bill.SelectSingleNode("/Data/MASTER/BILLID").InnerText);
            Assert.Equal("5", bill.SelectSingleNode("/Data/MATS/R/CN1").InnerText);
            XmlDocument found = Ok(new Requirement().Find(Xml("<Data><STATE>2</STATE></Data>")));
            Assert.NotNull(found.SelectSingleNode("//R[GUID='" + guid + "']"));
        }
        /// <summary>
        /// One approved requirement of 7 is offered unchanged to each downstream query: reports,
        /// orders, quotes and requisitions. Each finds it by bill or line GUID.
        /// </summary>
        [Fact]
        public void RequirementIsOfferedToLaterBillsAndReports()
        {
            string mguid = Material("PU-R4", "PU");
            string guid = ApprovedRequirement(mguid, 7);
            string line = Line("WM_REQUIREMENTDETAIL", guid);
            Requirement req = new Requirement();
            string ym = "<YEAR>" + DateTime.Today.Year + "</YEAR><MONTH>" + DateTime.Today.Month + "</MONTH><MCODE>PU-R4</MCODE>";
            Assert.NotNull(Ok(req.Query(Xml("<Data>" + ym + "</Data>"))).SelectSingleNode("//R[GUID='" + guid + "']"));
            Assert.Equal("7", Ok(req.QueryMaterials(Xml("<Data>" + ym + "</Data>"))).SelectSingleNode("//R[GUID='" + line + "']/CN1").InnerText);
            Assert.Equal("7", Ok(req.GetMaterialsForOrder(Xml("<Data><PGGUID/><SGUID/><REQUIREYEAR>" + DateTime.Today.Year + "</REQUIREYEAR><REQUIREMONTH>" + DateTime.Today.Month + "</REQUIREMONTH></Data>"))).SelectSingleNode("//R[PMGUID='" + line + "']/PN1").InnerText);
            Assert.NotNull(Ok(req.GetMaterialsForQuote(Xml("<Data><MCODE>PU-R4</MCODE></Data>"))).SelectSingleNode("//R[GUID='" + line + "']"));
            Assert.NotNull(Ok(req.GetBillForRequsite(Xml("<Data/>"))).SelectSingleNode("//R[GUID='" + guid + "']"));
            Assert.Equal("7", Ok(req.GetBillMaterialsForRequsite(Xml("<Data><BILLGUID>" + guid + "</BILLGUID></Data>"))).SelectSingleNode("//R[OBMGUID='" + line + "']/RN1").InnerText);
            // UpdateBIllDetail writes the description fields straight onto the detail row; the
            // check reads ARRIVEDESC back from the table.
            Ok(req.UpdateBIllDetail(Xml("<Data><GUID>" + line + "</GUID><ORDERDESC>ordered</ORDERDESC><ARRIVEDESC>due</ARRIVEDESC></Data>")));
            Assert.Equal("due", Convert.ToString(Scalar("SELECT ARRIVEDESC FROM WM_REQUIREMENTDETAIL WHERE GUID='" + line + "'")));
        }

        /// <summary>
        /// No audit is posted here. The insert alone leaves WFSTATEID at "Approve1" and
        /// REQUIREMONEY at 12 (3 × 4), and End then moves the bill to the "End" state used by Find
        /// and Query.
        /// </summary>
        [Fact]
        public void ExtendedRequirementGoesThroughTheWorkflowAndIsSummed()
        {
            RequirementExtender ext = new RequirementExtender();
            string guid = NewGuid();
            Ok(ext.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><REQUIREYEAR>" + DateTime.Today.Year + "</REQUIREYEAR><REQUIREMONTH>" + DateTime.Today.Month
                + "</REQUIREMONTH><DEPTNAME>PU ext</DEPTNAME></MASTER><MATS><R>" + Mat(Material("PU-X1", "PU")) + "<RN>3</RN><UP>4</UP></R></MATS></Data>")));
            Assert.Equal("Approve1", Convert.ToString(Scalar("SELECT WFSTATEID FROM WM_REQUIREMENT WHERE GUID='" + guid + "'")));
            Assert.Equal(12.0, Convert.ToDouble(Scalar("SELECT REQUIREMONEY FROM WM_REQUIREMENT WHERE GUID='" + guid + "'")));
            End(ext, guid);
            Assert.NotNull(Ok(ext.Find(Xml("<Data><STATE>End</STATE></Data>"))).SelectSingleNode("//R[GUID='" + guid + "']"));
            Assert.NotNull(Ok(ext.Query(Xml("<Data><MCODE>PU-X1</MCODE><STATE>End</STATE></Data>"))).SelectSingleNode("//R[GUID='" + guid + "']"));
            Assert.NotNull(Ok(ext.QueryMaterials(Xml("<Data/>"))).SelectSingleNode("/Data/DEPT/R[DEPTNAME='PU ext']"));
        }

        /// <summary>
        /// A plan of 6 against a requirement of 10 writes 6 back to PLANN1. The plan's own line
        /// shows RN1 6 and is offered for ordering with PN1 6.
        /// </summary>
        [Fact]
        public void PlanTakesRequirementQuantityAndWritesItBack()
        {
            string req = ApprovedRequirement(Material("PU-P1", "PU"), 10);
            string reqLine = Line("WM_REQUIREMENTDETAIL", req);
            string plan = ApprovedPlan(reqLine, 6);
            Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT PLANN1 FROM WM_REQUIREMENTDETAIL WHERE GUID='" + reqLine + "'")));
            XmlDocument bill = Ok(new PurchasePlan().GetAll(Xml("<Data><GUID>" + plan + "</GUID></Data>")));
            Assert.Equal("2", bill.SelectSingleNode("/Data/MASTER/STATE").InnerText);
            Assert.Equal("6", bill.SelectSingleNode("/Data/MATS/R/RN1").InnerText);
            Assert.Equal(reqLine, bill.SelectSingleNode("/Data/MATPLAN/R/RMGUID").InnerText);
            XmlDocument forOrder = Ok(new PurchasePlan().GetMaterialsForOrder(Xml("<Data><PGGUID/><BUYERGUID>" + User + "</BUYERGUID><SGUID/><PLANYEAR>" + DateTime.Today.Year + "</PLANYEAR><PLANMONTH>" + DateTime.Today.Month + "</PLANMONTH><MCODE>PU-P1</MCODE></Data>")));
            Assert.Equal("6", forOrder.SelectSingleNode("//R[BILLID='" + bill.SelectSingleNode("/Data/MASTER/BILLID").InnerText + "']/PN1").InnerText);
        }
            /// <summary>
            /// The quotation reads STATE 1 after Confirm. Its TMONEY is 66 (6 × 10 × 1.1), and TP1
            /// in QueryMaterials is 11 (10 × 1.1).
            /// </summary>
            [Fact]
        public void QuotationIsSavedConfirmedAndFoundForThePlan()
        {
            string reqLine = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-Q1", "PU"), 6));
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(reqLine, 6));
            // Material is called again with the same code, and the test relies on it returning the
            // GUID used in the chain.
            string mguid = Material("PU-Q1", "PU");
            string quote = ConfirmedQuotation(planLine, Supplier("PU-S1"), 10);
            XmlDocument bill = Ok(new Quotation().GetAll(Xml("<Data><GUID>" + quote + "</GUID></Data>")));
            Assert.Equal("1", bill.SelectSingleNode("/Data/MASTER/STATE").InnerText);
            Assert.Equal("66", bill.SelectSingleNode("/Data/MATS/R/TMONEY").InnerText);
            XmlDocument quotes = Ok(new Quotation().GetPlanMaterialQuotation(Xml("<Data><MGUID>" + mguid + "</MGUID><PMGUID>" + planLine + "</PMGUID><ISHISTORY>0</ISHISTORY></Data>")));
            Assert.Equal("PU-S1 Ltd", quotes.SelectSingleNode("//R/SNAME").InnerText);
            Assert.Equal("此单据已确认。", new Quotation().Confirm(Xml("<Data><GUID>" + quote + "</GUID></Data>")).ERROR);
            Assert.Equal("11", Ok(new Quotation().QueryMaterials(Xml("<Data><MCODE>PU-Q1</MCODE></Data>"))).SelectSingleNode("//R[MGUID='" + mguid + "']/TP1").InnerText);
        }

        /// <summary>
        /// Approving the sheet copies the chosen supplier and its price of 9 onto the plan line as
        /// SGUID and RP1.
        /// </summary>
        [Fact]
        public void PriceSheetChoosesTheSupplierForPlanAndRequirement()
        {
            string reqLine = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-C1", "PU"), 6));
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(reqLine, 6));
            string sguid = Supplier("PU-S2");
            string quote = ConfirmedQuotation(planLine, sguid, 9);
            string quoteLine = Line("WM_QUOTATIONDETAIL", quote);
            string guid = ApprovedPriceSheet(quote, quoteLine);
            Assert.Equal("2", Convert.ToString(Scalar("SELECT STATE FROM WM_PRICESHEET WHERE GUID='" + guid + "'")));
            Assert.Equal(sguid, Convert.ToString(Scalar("SELECT SGUID FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "'")));
            Assert.Equal(9.0, Convert.ToDouble(Scalar("SELECT RP1 FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "'")));
            XmlDocument bill = Ok(new PriceSheet().GetAll(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            Assert.Equal(sguid, bill.SelectSingleNode("/Data/QUOTATION/R/SGUID").InnerText);
            Assert.Equal("1", bill.SelectSingleNode("/Data/QUOTEMATS/R/SELECTED").InnerText);
        }
            /// <summary>
            /// Ordering 5 of a planned 8 at price 20 sets ON1 to 5 and TMONEY to 110 (5 × 20 ×
            /// 1.1), and leaves 5 on the order to arrive.
            /// </summary>
            [Fact]
        public void OrderTakesPlanQuantityAndIsOfferedForArrival()
        {
            string reqLine = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-O1", "PU"), 8));
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(reqLine, 8));
            string sguid = Supplier("PU-S3");
            string order = ApprovedOrder(planLine, sguid, 5, 20);
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT ON1 FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "'")));
            XmlDocument bill = Ok(new PurchaseOrder().GetAll(Xml("<Data><GUID>" + order + "</GUID></Data>")));
            Assert.Equal("2", bill.SelectSingleNode("/Data/MASTER/STATE").InnerText);
            Assert.Equal("110", bill.SelectSingleNode("/Data/MASTER/TMONEY").InnerText);
            Assert.NotNull(Ok(new PurchaseOrder().GetBillForArrive(Xml("<Data><SGUID>" + sguid + "</SGUID><PGGUID>PU-G1</PGGUID></Data>"))).SelectSingleNode("//R[GUID='" + order + "']"));
            XmlDocument mats = Ok(new PurchaseOrder().GetBillMaterialsForArrive(Xml("<Data><BILLGUID>" + order + "</BILLGUID></Data>")));
            Assert.Equal("5", mats.SelectSingleNode("//R/RN1").InnerText);
        }
            /// <summary>
            /// Out of an order of 8, 5 arrive, so AN1 is 5 and 5 are offered for stock-in. Stocking
            /// all 5 sets FN1 to 5 and closes the arrival with CLOSESTATE 1.
            /// </summary>
            [Fact]
        public void ArrivalTakesOrderQuantityAndStockInConsumesIt()
        {
            Started();
            string reqLine = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-A1", "PU"), 8));
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(reqLine, 8));
            string sguid = Supplier("PU-S4");
            string orderLine = Line("WM_PURCHASEORDERDETAIL", ApprovedOrder(planLine, sguid, 8, 10));
            string arrival = ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", orderLine, sguid, 5, 50);
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT AN1 FROM WM_PURCHASEORDERDETAIL WHERE GUID='" + orderLine + "'")));
            Assert.NotNull(Ok(new ArrivalOrder().GetBillForStockIn(Xml("<Data><SGUID>" + sguid + "</SGUID></Data>"))).SelectSingleNode("//R[GUID='" + arrival + "']"));
            string arrivalLine = Line("WM_ARRIVALORDERDETAIL", arrival);
            XmlDocument mats = Ok(new ArrivalOrder().GetBillMaterialsForStockIn(Xml("<Data><BILLGUID>" + arrival + "</BILLGUID></Data>")));
            Assert.Equal("5", mats.SelectSingleNode("//R[OBDID='" + arrivalLine + "']/N1").InnerText);
            Ok(new Solvarix.SyncPlant.MIS.Bll.WM.StockPack.BillProxy().Confirm(Xml(StockIn(arrivalLine, Warehouse("PU-W1"), 5))));
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrivalLine + "'")));
            Assert.Equal("1", Convert.ToString(Scalar("SELECT CLOSESTATE FROM WM_ARRIVALORDER WHERE GUID='" + arrival + "'")));
        }
            /// <summary>
            /// Trace: 6 are stocked in, and 2 are returned against the receipt line. The red stock
            /// bill sets the return line's FN1 to 2 and the receipt line's RUBRICN1 to 2, and
            /// lowers the arrival line's FN1 from 6 to 4. UndoConfirm then puts these back to 0 and
            /// 6.
            /// </summary>
            [Fact]
        public void ReturnTakesReceiptQuantityAndRedStockBillReversesIt()
        {
            Started();
            string reqLine = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-T1", "PU"), 6));
            string sguid = Supplier("PU-S5");
            string orderLine = Line("WM_PURCHASEORDERDETAIL", ApprovedOrder(Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(reqLine, 6)), sguid, 6, 10));
            string arrivalLine = Line("WM_ARRIVALORDERDETAIL", ApprovedArrival(new ArrivalOrder(), "WM_PURCHASEORDERDETAIL", orderLine, sguid, 6, 60));
            Ok(new Solvarix.SyncPlant.MIS.Bll.WM.StockPack.BillProxy().Confirm(Xml(StockIn(arrivalLine, Warehouse("PU-W1"), 6))));
            string receipt = Convert.ToString(Scalar("SELECT BILLGUID FROM WM_IOBILLDETAIL WHERE OBDID='" + arrivalLine + "'"));
            Assert.NotNull(Ok(new ReturnedPurchaseInvoice().GetBillForReturn(Xml("<Data><SGUID>" + sguid + "</SGUID></Data>"))).SelectSingleNode("//R[GUID='" + receipt + "']"));
            XmlDocument mats = Ok(new ReturnedPurchaseInvoice().GetBillMaterialsForReturn(Xml("<Data><BILLGUID>" + receipt + "</BILLGUID></Data>")));
            // The return is drawn on the receipt's stock line, found through
            // GetBillMaterialsForReturn as OBMGUID.
            string receiptLine = mats.SelectSingleNode("//R/OBMGUID").InnerText;
            string ret = ApprovedArrival(new ReturnedPurchaseInvoice(), "WM_IOBILLDETAIL", receiptLine, sguid, 2, 20);
            Assert.Equal("2", Convert.ToString(Scalar("SELECT STATE FROM WM_ARRIVALORDER WHERE GUID='" + ret + "'")));
            string retLine = Line("WM_ARRIVALORDERDETAIL", ret);
            // BILLFLAG 0 makes this a red stock bill. RUBRICOBDID, inserted after OBDID, points it
            // at the receipt line it reverses.
            string red = StockIn(retLine, "PU-W1", 2, 0).Replace("</OBDID>", "</OBDID><RUBRICOBDID>" + receiptLine + "</RUBRICOBDID>");
            Solvarix.Common.OperateResult redBill = new Solvarix.SyncPlant.MIS.Bll.WM.StockPack.BillProxy().Confirm(Xml(red));
            Ok(redBill);
            Assert.Equal(2.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + retLine + "'")));
            Assert.Equal(2.0, Convert.ToDouble(Scalar("SELECT RUBRICN1 FROM WM_IOBILLDETAIL WHERE GUID='" + receiptLine + "'")));
            Assert.Equal(4.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrivalLine + "'")));
            // Undoing the confirmation needs the GUID and UPDATESTAMP that the confirming call
            // returned.
            Ok(new Solvarix.SyncPlant.MIS.Bll.WM.StockPack.BillProxy().UndoConfirm(Xml("<Data><GUID>" + redBill.GUID + "</GUID><BILLTYPE>11</BILLTYPE><UPDATESTAMP>" + redBill.UPDATESTAMP + "</UPDATESTAMP></Data>")));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + retLine + "'")));
            Assert.Equal(6.0, Convert.ToDouble(Scalar("SELECT FN1 FROM WM_ARRIVALORDERDETAIL WHERE GUID='" + arrivalLine + "'")));
        }
    }
}
