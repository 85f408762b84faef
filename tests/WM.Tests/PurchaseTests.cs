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
        protected static string NewGuid()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }

        protected static string Mat(string mguid)
        {
            return "<MGUID>" + mguid + "</MGUID><MCODE>" + Scalar("SELECT MCODE FROM WM_MATCODE WHERE GUID='" + mguid + "'") + "</MCODE><MNAME>m</MNAME><SPECS/><MSID>PU</MSID><MAINUNIT>个</MAINUNIT><MUNIT>个</MUNIT><UNITFLAG>1</UNITFLAG><CONV/>";
        }

        /// <summary>The workflow engine ends a bill's route (CustomString End), after the approver agreed.</summary>
        protected static void End(IRouteHandle bill, string guid)
        {
            Assert.True(bill.Forwards(new RouteArgs { DataGuid = guid, CustomString = "End", CustomStringName = "结束", Opinion = "ok", UserGuid = User }));
        }

        protected static string Stamp(string table, string guid)
        {
            return Convert.ToString(Scalar("SELECT UPDATESTAMP FROM " + table + " WHERE GUID='" + guid + "'"), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A requirement for qty of the material at the price, audited as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedRequirement(string mguid, double qty, double price = 10)
        {
            Requirement req = new Requirement();
            string guid = NewGuid();
            Ok(req.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><REQUIREYEAR>" + DateTime.Today.Year + "</REQUIREYEAR><REQUIREMONTH>" + DateTime.Today.Month
                + "</REQUIREMONTH><APPLYTYPE>1</APPLYTYPE><DEPTNAME>PU dept</DEPTNAME><REMARK/></MASTER><MATS><R>" + Mat(mguid) + "<RN>" + qty + "</RN><UP>" + price + "</UP></R></MATS></Data>")));
            string line = Convert.ToString(Scalar("SELECT GUID FROM WM_REQUIREMENTDETAIL WHERE BILLGUID='" + guid + "'"));
            Ok(req.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + guid + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_REQUIREMENT", guid) + "</UPDATESTAMP><AGREE>1</AGREE>"
                + "<REQUIREYEAR>" + DateTime.Today.Year + "</REQUIREYEAR><REQUIREMONTH>" + DateTime.Today.Month + "</REQUIREMONTH><APPLYTYPE>1</APPLYTYPE></MASTER><MATS><R><GUID>" + line
                + "</GUID><UNITFLAG>1</UNITFLAG><CONV/><CN>" + qty + "</CN><UP>" + price + "</UP></R></MATS></Data>")));
            End(req, guid);
            return guid;
        }

        /// <summary>A plan taking qty from the requirement line, bought by the signed-in user, audited as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedPlan(string reqLine, double qty, double rn = -1)
        {
            PurchasePlan plan = new PurchasePlan();
            string guid = NewGuid(), client = NewGuid();
            string mguid = Convert.ToString(Scalar("SELECT MGUID FROM WM_REQUIREMENTDETAIL WHERE GUID='" + reqLine + "'"));
            Ok(plan.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><PLANYEAR>" + DateTime.Today.Year + "</PLANYEAR><PLANMONTH>" + DateTime.Today.Month + "</PLANMONTH><REMARK/></MASTER>"
                + "<MATS><R><GUID>" + client + "</GUID>" + Mat(mguid) + "<RN>" + (rn < 0 ? qty : rn) + "</RN><BUYERGUID>" + User + "</BUYERGUID><BUYERNAME>管理员</BUYERNAME></R></MATS>"
                + "<MATPLAN><R><PMGUID>" + client + "</PMGUID><RMGUID>" + reqLine + "</RMGUID><UNITFLAG>1</UNITFLAG><CONV/><PN>" + qty + "</PN><RN1>" + qty + "</RN1><RN0/></R></MATPLAN></Data>")));
            string line = Convert.ToString(Scalar("SELECT GUID FROM WM_PURCHASEPLANDETAIL WHERE BILLGUID='" + guid + "'"));
            string link = Convert.ToString(Scalar("SELECT GUID FROM WM_REQUIREMENTPLANNED WHERE PLANGUID='" + guid + "'"));
            Ok(plan.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + guid + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_PURCHASEPLAN", guid) + "</UPDATESTAMP><AGREE>1</AGREE>"
                + "<PLANYEAR>" + DateTime.Today.Year + "</PLANYEAR><PLANMONTH>" + DateTime.Today.Month + "</PLANMONTH></MASTER><MATS><R><GUID>" + line + "</GUID><UNITFLAG>1</UNITFLAG><BUYERGUID>" + User + "</BUYERGUID></R></MATS>"
                + "<MATPLAN><R><GUID>" + link + "</GUID><PMGUID>" + line + "</PMGUID><UNITFLAG>1</UNITFLAG><CONV/><CN>" + qty + "</CN></R></MATPLAN></Data>")));
            End(plan, guid);
            return guid;
        }

        /// <summary>A supplier's quotation of the plan line at the price, confirmed; returns its GUID.</summary>
        protected static string ConfirmedQuotation(string planLine, string sguid, double price)
        {
            string mguid = Convert.ToString(Scalar("SELECT MGUID FROM WM_PURCHASEPLANDETAIL WHERE GUID='" + planLine + "'"));
            string client = NewGuid();
            Solvarix.Common.OperateResult saved = new Quotation().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><SGUID>" + sguid + "</SGUID><SENDDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</SENDDATE><REMARK/></MASTER>"
                + "<MATS><R><GUID>" + client + "</GUID>" + Mat(mguid) + "<P>" + price + "</P><RN1>6</RN1><ADDEDTAX>0.1</ADDEDTAX></R></MATS>"
                + "<QUOTEPLAN><R><QMGUID>" + client + "</QMGUID><PMGUID>" + planLine + "</PMGUID></R></QUOTEPLAN></Data>"));
            Ok(saved);
            string guid = saved.GUID;
            Ok(new Quotation().Confirm(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            return guid;
        }

        /// <summary>A price sheet selecting the quotation line, audited as agreed and ended; returns its GUID.</summary>
        protected static string ApprovedPriceSheet(string quote, string quoteLine)
        {
            PriceSheet sheet = new PriceSheet();
            string guid = NewGuid();
            string mats = "<QUOTEMATS><R><GUID>" + quoteLine + "</GUID><SELECTED>1</SELECTED><REMARK>best</REMARK><BILLGUID>" + quote + "</BILLGUID></R></QUOTEMATS>";
            Ok(sheet.SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + guid + "</GUID><REMARK/></MASTER>" + mats + "</Data>")));
            Ok(sheet.SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + guid + "</GUID><BILLID>x</BILLID><UPDATESTAMP>" + Stamp("WM_PRICESHEET", guid) + "</UPDATESTAMP><AGREE>1</AGREE><REMARK/></MASTER>" + mats + "</Data>")));
            End(sheet, guid);
            return guid;
        }

        protected static string Line(string table, string billGuid)
        {
            return Convert.ToString(Scalar("SELECT GUID FROM " + table + " WHERE BILLGUID='" + billGuid + "' ORDER BY SHOWORDER LIMIT 1"));
        }
    }

    public class PurchaseTests : PurchaseTest
    {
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
            [Fact]
        public void QuotationIsSavedConfirmedAndFoundForThePlan()
        {
            string reqLine = Line("WM_REQUIREMENTDETAIL", ApprovedRequirement(Material("PU-Q1", "PU"), 6));
            string planLine = Line("WM_PURCHASEPLANDETAIL", ApprovedPlan(reqLine, 6));
            string mguid = Material("PU-Q1", "PU");
            string quote = ConfirmedQuotation(planLine, Supplier("PU-S1"), 10);
            XmlDocument bill = Ok(new Quotation().GetAll(Xml("<Data><GUID>" + quote + "</GUID></Data>")));
            Assert.Equal("1", bill.SelectSingleNode("/Data/MASTER/STATE").InnerText);
            Assert.Equal("66", bill.SelectSingleNode("/Data/MATS/R/TMONEY").InnerText);
            XmlDocument quotes = Ok(new Quotation().GetPlanMaterialQuotation(Xml("<Data><MGUID>" + mguid + "</MGUID><PMGUID>" + planLine + "</PMGUID><ISHISTORY>0</ISHISTORY></Data>")));
            Assert.Equal("PU-S1 Ltd", quotes.SelectSingleNode("//R/SNAME").InnerText);
            Assert.Equal("此单据已确认。", new Quotation().Confirm(Xml("<Data><GUID>" + quote + "</GUID></Data>")).ERROR);
        }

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
    }
}
