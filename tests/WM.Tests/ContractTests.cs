/*
 * Drives the contract pack end to end: preset items, purchase contracts and contract payments go
 * through their XML save, query and workflow entry points. Results are checked in the returned
 * documents and by reading WM_CONTRACT, WM_CONTRACTDETAIL, WM_PAYMENT and WM_PAYMENTDETAIL
 * directly through Scalar. Private builders assemble the <Data> payloads: ContractXml and Line for
 * contracts, NewPayment and PayRow for payments, Route for workflow arguments. An audit or update
 * must echo the UPDATESTAMP of the previous save, so tests chain one SaveBill's OperateResult into
 * the next. Payments need an approved contract, which ApprovedContract makes by routing a new 1000
 * contract to End.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.ContractPack;
using Solvarix.SyncPlant.WorkFlow.Activities;
using Xunit;

namespace WM.Tests
{
    /// <summary>Contract preset items, purchase contracts and contract payments (J28–J30).</summary>
    public class ContractTests : WorldTest
    {
        /// <summary>
        /// Takes one preset item through add, lookup, rename, fetch and delete, then checks that an
        /// add without ITEMNAME is refused.
        /// </summary>
        [Fact]
        public void PresetItemIsAddedRenamedAndDeleted()
        {
            ContractBase items = new ContractBase();
            Ok(items.AddItem(Xml("<Data><PARENTGUID>CT-P1</PARENTGUID><ITEMNAME>CT-质量标准</ITEMNAME></Data>")));
            // The new item's GUID is read back from GetAll under the same PARENTGUID, picking the
            // row by its ITEMNAME.
            string guid = Ok(items.GetAll(Xml("<Data><PARENTGUID>CT-P1</PARENTGUID></Data>"))).SelectSingleNode("//R[ITEMNAME='CT-质量标准']/GUID").InnerText;
            Ok(items.UpdateItem(Xml("<Data><GUID>" + guid + "</GUID><ITEMNAME>CT-检验标准</ITEMNAME></Data>")));
            Assert.Equal("CT-检验标准", Ok(items.Get(Xml("<Data><GUID>" + guid + "</GUID></Data>"))).SelectSingleNode("//R/ITEMNAME").InnerText);
            Ok(items.DeleteItem(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            // After deletion Get still returns a document; the item's absence shows as no R node
            // rather than as an error.
            Assert.Null(Ok(items.Get(Xml("<Data><GUID>" + guid + "</GUID></Data>"))).SelectSingleNode("//R"));
            // An add missing ITEMNAME reports its failure through ERROR instead of throwing.
            Assert.NotNull(items.AddItem(Xml("<Data><PARENTGUID>CT-P1</PARENTGUID></Data>")).ERROR);
        }

        [Fact]
        public void ContractIsSavedUpdatedAndFound()
        {
            // Only ISSTAT 0 lines count: 3 x 12.345 = 37.035 -> 37.04; the freight line keeps its own money.
            OperateResult saved = Passed(new Contract().SaveBill(Xml(ContractXml("insert", Guid.NewGuid().ToString("N").ToUpper(), "CT-HT01", "",
                Line("CT-螺栓", "3", "12.345", "", 0) + Line("CT-运费", "", "", "50", 1)))));
            XmlDocument all = Ok(new Contract().GetAll(Xml("<Data><GUID>" + saved.GUID + "</GUID></Data>")));
            Assert.Equal("37.04", all.SelectSingleNode("//MASTER/TOTALMONEY").InnerText);
            Assert.Equal("50", all.SelectSingleNode("//MATS/R[MNAME='CT-运费']/MMONEY").InnerText);
            // SHOWORDER follows the order of the MATS rows, so the freight line, second in the
            // payload, gets 2.
            Assert.Equal("CT-运费", all.SelectSingleNode("//MATS/R[SHOWORDER='2']/MNAME").InnerText);

            // The audit must name the existing detail row by GUID, so the single ISSTAT 0 line's
            // GUID is read straight from the table.
            string line = Convert.ToString(Scalar("SELECT GUID FROM WM_CONTRACTDETAIL WHERE BILLGUID='" + saved.GUID + "' AND ISSTAT=0"));
            // The audit echoes the insert's stamp and resets the line to 3 x 12 with ADDEDTAX 0.1;
            // the asserted MONEY of 36 equals CN x P, so the tax is not added into it, and AGREE
            // is stored on the master.
            OperateResult audited = Passed(new Contract().SaveBill(Xml(ContractXml("audit", saved.GUID, "CT-HT01", "<BILLID>CT-HT01</BILLID><UPDATESTAMP>" + saved.UPDATESTAMP + "</UPDATESTAMP><AGREE>CT-同意</AGREE>",
                "<R><GUID>" + line + "</GUID><UNITFLAG>1</UNITFLAG><CN>3</CN><P>12</P><ADDEDTAX>0.1</ADDEDTAX></R>"))));
            Assert.Equal(36.0, Convert.ToDouble(Scalar("SELECT MONEY FROM WM_CONTRACT WHERE AGREE='CT-同意' AND GUID='" + saved.GUID + "'")));
            // The update must carry the audit's newer stamp, since the audit changed the row; its
            // MATS replace the old lines, leaving one line of 10 x 100 = 1000 and no freight line.
            Ok(new Contract().SaveBill(Xml(ContractXml("update", saved.GUID, "CT-HT01", "<UPDATESTAMP>" + audited.UPDATESTAMP + "</UPDATESTAMP><JHSJ>CT-一月底</JHSJ>",
                Line("CT-螺栓", "10", "100", "", 0)))));
            all = Ok(new Contract().GetAll(Xml("<Data><GUID>" + saved.GUID + "</GUID></Data>")));
            Assert.Equal("1000", all.SelectSingleNode("//MASTER/TOTALMONEY").InnerText);
            Assert.Equal("CT-一月底", all.SelectSingleNode("//MASTER/JHSJ").InnerText);
            Assert.Single(all.SelectNodes("//MATS/R"));

            // Find filters by creator and supplier GUID, while Query takes the supplier code and a
            // fragment of the contract number; PAYMONEY is 0 because no payment exists yet.
            Assert.NotNull(Ok(new Contract().Find(Xml("<Data><CREATORGUID>" + User + "</CREATORGUID><SGUID>" + Supplier("CT-S1") + "</SGUID></Data>"))).SelectSingleNode("//R[CONTRACTID='CT-HT01']"));
            Assert.NotNull(Ok(new Contract().Query(Xml("<Data><SGUID>CT-S1</SGUID><CONTRACTID>HT01</CONTRACTID></Data>"))).SelectSingleNode("//R[CONTRACTID='CT-HT01' and PAYMONEY='0']"));
            Assert.NotNull(Ok(new Contract().QueryMats(Xml("<Data><CONTRACTID>CT-HT01</CONTRACTID><MNAME>螺栓</MNAME></Data>"))).SelectSingleNode("//R[RN1='10' and MMONEY='1000']"));

            // An audit payload needs no BILLID: the contract's number is its CONTRACTID.
            OperateResult plain = Passed(new Contract().SaveBill(Xml(ContractXml("insert", Guid.NewGuid().ToString("N").ToUpper(), "CT-HT09", "", ""))));
            // With empty MATS, a contract that has no lines can still be inserted and audited.
            Passed(new Contract().SaveBill(Xml(ContractXml("audit", plain.GUID, "CT-HT09", "<UPDATESTAMP>" + plain.UPDATESTAMP + "</UPDATESTAMP><AGREE>CT-无编号</AGREE>", ""))));
            Assert.Equal("CT-无编号", Convert.ToString(Scalar("SELECT AGREE FROM WM_CONTRACT WHERE GUID='" + plain.GUID + "'")));
        }

        [Fact]
        public void ContractSaveRefusesMistakes()
        {
            Contract contract = new Contract();
            string guid = NewContract("CT-HT02", Line("CT-螺栓", "1", "5", "", 0));
            // A fresh GUID does not get round the duplicate CONTRACTID check; messages are
            // compared word for word, so changing their text breaks these asserts.
            Assert.Equal("合同编号已存在。", contract.SaveBill(Xml(ContractXml("insert", Guid.NewGuid().ToString("N"), "CT-HT02", "", ""))).ERROR);
            Assert.Equal("参数中未给定保存类型参数(CMDTYPE)。", contract.SaveBill(Xml("<Data><MASTER/></Data>")).ERROR);
            // A stamp of 1 does not match the one from the fresh insert, so both update and audit
            // hit the same concurrency message.
            Assert.Equal("您保存的单据已被修改，请重新打开。", contract.SaveBill(Xml(ContractXml("update", guid, "CT-HT02", "<UPDATESTAMP>1</UPDATESTAMP>", ""))).ERROR);
            Assert.Equal("您保存的单据已被修改，请重新打开。", contract.SaveBill(Xml(ContractXml("audit", guid, "CT-HT02", "<BILLID>CT-HT02</BILLID><UPDATESTAMP>1</UPDATESTAMP>", ""))).ERROR);

            // An empty signing date fails the insert and nothing of it stays.
            string bad = ContractXml("insert", Guid.NewGuid().ToString("N"), "CT-HT03", "", Line("CT-螺栓", "1", "5", "", 0)).Replace(DateTime.Today.ToString("yyyy-MM-dd"), "");
            Assert.NotNull(contract.SaveBill(Xml(bad)).ERROR);
            // Scalar gives null when no row matches, which shows the failed insert left no master
            // row behind.
            Assert.Null(Scalar("SELECT GUID FROM WM_CONTRACT WHERE CONTRACTID='CT-HT03'"));
        }

        [Fact]
        public void ContractWorkflowMovesItsState()
        {
            // The route methods are called through the IRouteHandle interface rather than on
            // Contract directly.
            IRouteHandle route = new Contract();
            string guid = NewContract("CT-HT04", Line("CT-螺栓", "2", "50", "", 0));
            // Forwarding to Approve2 sets STATE 1, and a contract in that state refuses Delete.
            Assert.True(route.Forwards(Route(guid, "Approve2")));
            Assert.Equal(1, State("WM_CONTRACT", guid));
            Assert.Equal("单据已提交，不能删除。", new Contract().Delete(Xml("<Data><GUID>" + guid + "</GUID></Data>")).ERROR);
            // Going back and then forward to End leaves STATE 2, after which the contract is
            // offered for payment with its whole 2 x 50 = 100 as NOMONEY.
            Assert.True(route.Backwards(Route(guid, "Reject")));
            Assert.True(route.Forwards(Route(guid, "End")));
            Assert.Equal(2, State("WM_CONTRACT", guid));
            Assert.NotNull(Ok(new Contract().GetBillForPayment(Xml("<Data/>"))).SelectSingleNode("//R[GUID='" + guid + "' and NOMONEY='100']"));
            // The return value of the Invalid step is not asserted; only its effect, the contract
            // dropping out of Find, is checked.
            route.Forwards(Route(guid, "Invalid"));
            Assert.Null(Ok(new Contract().Find(Xml("<Data/>"))).SelectSingleNode("//R[GUID='" + guid + "']"));

            // A draft saved by the engine through IBizForm can be deleted, once.
            string draft = Guid.NewGuid().ToString("N").ToUpper();
            // IBizForm.Save takes the payload as a string, not as an XmlDocument.
            Ok(((IBizForm)new Contract()).Save(ContractXml("insert", draft, "CT-HT05", "", "")));
            Ok(new Contract().Delete(Xml("<Data><GUID>" + draft + "</GUID></Data>")));
            // The second delete finds no row and reports that instead of succeeding.
            Assert.Equal("您删除的记录已不存在。", new Contract().Delete(Xml("<Data><GUID>" + draft + "</GUID></Data>")).ERROR);
        }

        [Fact]
        public void ApprovedPaymentIsFoundByCreatorAndPaysTheContract()
        {
            string contract = ApprovedContract("CT-HT06");
            // A payment of 400 against a contract whose open amount is 1000.
            string payment = NewPayment("CT-HT06", "400");
            // Inserted with an empty BILLID, the payment is given a number beginning with HTFKD.
            Assert.StartsWith("HTFKD", Convert.ToString(Scalar("SELECT BILLID FROM WM_PAYMENT WHERE GUID='" + payment + "'")));
            Assert.NotNull(Ok(new Payment().Find(Xml("<Data><CREATORGUID>" + User + "</CREATORGUID></Data>"))).SelectSingleNode("//R[GUID='" + payment + "']"));
            Assert.NotNull(Ok(new Payment().QueryPayment(Xml("<Data><CREATORGUID>" + User + "</CREATORGUID><CONTRACTID>CT-HT06</CONTRACTID></Data>"))).SelectSingleNode("//R[GUID='" + payment + "' and RM='400']"));
            // Contract.QueryPayment lists payments by contract GUID and also returns the creator's
            // display name.
            Assert.NotNull(Ok(new Contract().QueryPayment(Xml("<Data><GUID>" + contract + "</GUID></Data>"))).SelectSingleNode("//R[RM='400' and CREATORNAME='管理员']"));

            // The amount actually paid (CM) is registered through an audit before End, and End
            // adds it to the contract: PAYMONEY 0 + 400 = 400.
            Register(payment, "400");
            Assert.True(new Payment().Forwards(Route(payment, "End")));
            Assert.Equal(2, State("WM_PAYMENT", payment));
            Assert.Equal(400.0, Convert.ToDouble(Scalar("SELECT PAYMONEY FROM WM_CONTRACT WHERE GUID='" + contract + "'")));
            // The detail row then reports both CM and PAYMONEY as 400.
            Assert.NotNull(Ok(new Payment().GetAll(Xml("<Data><GUID>" + payment + "</GUID></Data>"))).SelectSingleNode("//MATS/R[CM='400' and PAYMONEY='400']"));
        }

        [Fact]
        public void PaymentRulesAndErrors()
        {
            string contract = ApprovedContract("CT-HT07");
            string payment = NewPayment("CT-HT07", "100");
            // Approve1 already counts as submitted, so the delete that follows is refused.
            Assert.True(new Payment().Forwards(Route(payment, "Approve1")));
            Assert.Equal("单据已提交，不能删除。", new Payment().Delete(Xml("<Data><GUID>" + payment + "</GUID></Data>")).ERROR);

            // Paying more than is still open (1000) is refused and the contract stays unpaid.
            Register(payment, "1000.5");
            // An overrun surfaces as an Exception thrown from Forwards, not a false return, and
            // its message names the contract GUID.
            Exception ex = Assert.Throws<Exception>(() => new Payment().Forwards(Route(payment, "End")));
            Assert.Equal("合同[" + contract + "]中的金额不能超出范围。", ex.Message);
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT PAYMONEY FROM WM_CONTRACT WHERE GUID='" + contract + "'")));

            // A voided payment drops out of QueryPayment, leaving CT-HT07 with no listed payments.
            new Payment().BlankOut(Route(payment, "Invalid"));
            Assert.Null(Ok(new Payment().QueryPayment(Xml("<Data><CONTRACTID>CT-HT07</CONTRACTID></Data>"))).SelectSingleNode("//R"));

            string draft = NewPayment("CT-HT07", "1");
            Ok(new Payment().Delete(Xml("<Data><GUID>" + draft + "</GUID></Data>")));
            // Deleting a draft also removes its detail rows, checked by counting WM_PAYMENTDETAIL
            // directly.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_PAYMENTDETAIL WHERE BILLGUID='" + draft + "'")));

            // One payment for two contracts: CT-HT08's two rows of 600 are each within its 1000 but not together,
            // so the approval fails (whatever order the rows are read in) and neither contract is paid anything.
            string other = ApprovedContract("CT-HT08");
            // NewPayment's own row comes first, so the bill has three rows: CT-HT08 600, CT-HT07
            // 100, CT-HT08 600.
            string both = NewPayment("CT-HT08", "600", PayRow("CT-HT07", "100") + PayRow("CT-HT08", "600"));
            // CM amounts are matched to rows by position, in the order GetAll returns them.
            Register(both, "600", "100", "600");
            ex = Assert.Throws<Exception>(() => new Payment().Forwards(Route(both, "End")));
            // The message names CT-HT08 because 600 + 600 = 1200 exceeds its 1000; CT-HT07's 100
            // alone would fit, yet its PAYMONEY also stays 0, so nothing of the approval is kept.
            Assert.Equal("合同[" + other + "]中的金额不能超出范围。", ex.Message);
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT PAYMONEY FROM WM_CONTRACT WHERE GUID='" + other + "'")));
            Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT PAYMONEY FROM WM_CONTRACT WHERE GUID='" + contract + "'")));
        }

        /// <summary>
        /// Spliced into MASTER after HAVESTAT, extra is how stamps, BILLID, AGREE or JHSJ reach the
        /// master; lines fills MATS. The signing date is today in yyyy-MM-dd form, which
        /// ContractSaveRefusesMistakes relies on when blanking it.
        /// </summary>
        private static string ContractXml(string cmd, string guid, string id, string extra, string lines)
        {
            return "<Data><CMDTYPE>" + cmd + "</CMDTYPE><MASTER><GUID>" + guid + "</GUID><CONTRACTID>" + id + "</CONTRACTID><CONTRACTTYPE>CT-钢材</CONTRACTTYPE>"
                + "<SUPPLYID>" + Supplier("CT-S1") + "</SUPPLYID><SUPPLY>CT-S1 Ltd</SUPPLY><NEEDID>CT-ORG</NEEDID><NEED>CT-需方</NEED><ADDRES>CT-本地</ADDRES>"
                + "<CONTRACTDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</CONTRACTDATE><HAVESTAT>1</HAVESTAT>" + extra + "</MASTER><MATS>" + lines + "</MATS></Data>";
        }

        /// <summary>
        /// Empty strings leave a field blank, as the freight line does with quantity and price
        /// while giving MMONEY; only ISSTAT 0 lines were summed into TOTALMONEY above.
        /// </summary>
        private static string Line(string mname, string rn1, string p1, string mmoney, int isstat)
        {
            return "<R><MNAME>" + mname + "</MNAME><MAINUNIT>个</MAINUNIT><RN1>" + rn1 + "</RN1><P1>" + p1 + "</P1><MMONEY>" + mmoney + "</MMONEY><ISSTAT>" + isstat + "</ISSTAT></R>";
        }

        private static string NewContract(string id, string lines)
        {
            // Inserts under an upper-case GUID and hands back the GUID from the save result for
            // later lookups.
            return Passed(new Contract().SaveBill(Xml(ContractXml("insert", Guid.NewGuid().ToString("N").ToUpper(), id, "", lines)))).GUID;
        }

        /// <summary>A contract of 1000 through to the workflow's end.</summary>
        private static string ApprovedContract(string id)
        {
            // 10 x 100 gives the 1000 that the payment tests treat as the contract's open amount.
            string guid = NewContract(id, Line("CT-钢板", "10", "100", "", 0));
            ((IRouteHandle)new Contract()).Forwards(Route(guid, "End"));
            return guid;
        }

        private static string NewPayment(string contractId, string rm, string moreRows = "")
        {
            // BILLID is sent empty so the save assigns one; the first detail row is built from
            // contractId and rm, and moreRows are appended after it.
            return Passed(new Payment().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><MASTER><GUID>" + Guid.NewGuid().ToString("N").ToUpper() + "</GUID><BILLID/>"
                + "<SGUID>" + Supplier("CT-S1") + "</SGUID><PAYDEPTID>CT-D1</PAYDEPTID><PAYDEPT>CT-财务</PAYDEPT><PAYDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</PAYDATE><REMARK/></MASTER>"
                + "<MATS>" + PayRow(contractId, rm) + moreRows + "</MATS></Data>"))).GUID;
        }

        private static string PayRow(string contractId, string rm)
        {
            return "<R><CONTRACTID>" + contractId + "</CONTRACTID><RM>" + rm + "</RM><REMARK/></R>";
        }

        /// <summary>Registers the amounts actually paid on the payment's lines, in line order (CMDTYPE audit).</summary>
        private static void Register(string payment, params string[] cm)
        {
            // Fetching the bill supplies the detail GUIDs, the BILLID assigned on insert and the
            // current UPDATESTAMP the audit must echo.
            XmlDocument bill = Ok(new Payment().GetAll(Xml("<Data><GUID>" + payment + "</GUID></Data>")));
            string rows = "";
            // cm[i] is written to the i-th detail row, so callers pass at most as many amounts as
            // the payment has rows.
            for (int i = 0; i < cm.Length; i++)
                rows += "<R><GUID>" + bill.SelectNodes("//MATS/R/GUID")[i].InnerText + "</GUID><CM>" + cm[i] + "</CM></R>";
            Ok(new Payment().SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><MASTER><GUID>" + payment + "</GUID><BILLID>" + bill.SelectSingleNode("//MASTER/BILLID").InnerText + "</BILLID>"
                + "<UPDATESTAMP>" + bill.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText + "</UPDATESTAMP></MASTER>"
                + "<MATS>" + rows + "</MATS></Data>")));
        }

        private static RouteArgs Route(string guid, string state)
        {
            // The same state name fills both CustomString and CustomStringName; opinion and user
            // are fixed for every step.
            return new RouteArgs { DataGuid = guid, CustomString = state, CustomStringName = state, Opinion = "CT-同意", UserGuid = User };
        }

        private static int State(string table, string guid)
        {
            // STATE is read straight from the table; in these tests it is 1 after Approve2 and 2
            // after End.
            return Convert.ToInt32(Scalar("SELECT STATE FROM " + table + " WHERE GUID='" + guid + "'"));
        }
    }
}
