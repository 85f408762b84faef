/*
 * Drives purchase-invoice matching and the monthly stock reports through their business objects on
 * the shared test database, and checks each result both in the returned XML and by direct SQL on
 * the detail, stock and invoice tables. Each matching test first builds a confirmed purchase
 * receipt line with Receipt, which enters and audits an arrival order and then confirms a stock
 * bill sourced from it. The test then blends invoices against that line and undoes them. The
 * assertions follow the unit price, line money, stock money and split-off remainder lines through
 * every blend and undo. The database is loaded once for the whole collection, so some steps look a
 * row up first and add it only when it is absent.
 */
using System;
using System.Globalization;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Xunit;

namespace WM.Tests
{
    /// <summary>Purchase invoices matched to purchase receipts (J40) and the monthly reports (J41).</summary>
    public class InvoiceReportTests : WorldTest
    {

        [Fact]
        public void InsertRecordWritesTestRow()
        {
            string text = new Invoice().InsertRecord();
            Assert.StartsWith("插入记录：", text);
            // InsertRecord returns a five-character prefix followed by the new row's GUID;
            // Substring(5) strips the prefix so the count can confirm that exactly one dev_test
            // row carries that GUID.
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM dev_test WHERE guid='" + text.Substring(5) + "'")));
        }

        [Fact]
        public void MonthlyReportsCarryTheMonthsBills()
        {
            Started();
            Warehouse("IV-WH");
            // The sort is added only when absent, so repeated runs against the database, which is
            // loaded once per collection, find it instead of adding it again; it is placed under
            // the sort that Sort("IVR") yields.
            if (Scalar("SELECT MSID FROM WM_MATSORT WHERE MSID='IVR01'") == null)
                Ok(new MaterialSort().Add(Xml("<Data><ID>IVR01</ID><NAME>IVR01 sort</NAME><PID>" + Sort("IVR") + "</PID><REMARK/></Data>")));
            string m = Material("IV-R1", "IVR01");
            // An other-in bill (type 31) of 20 units at 5 posts 100, and an other-out bill (type
            // 30) of 4 units at 5 posts 20 to the department IV dept; these two amounts are what
            // the report assertions below look for.
            Ok(new BillProxy().Confirm(Xml(StockBill(31, OtherType("0"), "", "<R><MGUID>" + m + "</MGUID><UNITFLAG>1</UNITFLAG><N>20</N><P>5</P><M>100</M></R>"))));
            Ok(new BillProxy().Confirm(Xml(StockBill(30, OtherType("1"), "", "<R><MGUID>" + m + "</MGUID><UNITFLAG>1</UNITFLAG><N>4</N><P>5</P><M>20</M><DEPTNAME>IV dept</DEPTNAME></R>"))));
            int year = DateTime.Today.Year, month = DateTime.Today.Month;
            Report report = new Report();

            // GetFundsMonthChange returns separate sections for sorts, sorts by warehouse, inward
            // money and outward money; the 100 in and the 20 out are the two bills above.
            XmlDocument funds = Ok(report.GetFundsMonthChange(year, month));
            Assert.NotNull(funds.SelectSingleNode("/ROOT/MSSORT/R[MSID='IVR01']"));
            Assert.NotNull(funds.SelectSingleNode("/ROOT/MSWH/R[MSID='IVR01' and WHID='IV-WH']"));
            Assert.Equal("100", funds.SelectSingleNode("/ROOT/IN/R[MSID='IVR01']/FM").InnerText);
            Assert.Equal("20", funds.SelectSingleNode("/ROOT/OUT/R[MSID='IVR01']/FM").InnerText);
            // The 20 issued to the department shows in both MFEE and YFEE, and GetCollectFee
            // groups the same 20 under its DEPTNAME.
            XmlDocument fee = Ok(report.GetMaterialFee(year, month));
            Assert.Equal("20", fee.SelectSingleNode("/ROOT/MFEE/R[MSID='IVR01']/FM").InnerText);
            Assert.Equal("20", fee.SelectSingleNode("/ROOT/YFEE/R[MSID='IVR01']/FM").InnerText);
            Assert.Equal("20", Ok(report.GetCollectFee(year, month)).SelectSingleNode("/ROOT/FEE/R[DEPTNAME='IV dept']/FM").InnerText);

            // Month 13 has no accounting period, so GetMaterialFee reports that in ERROR instead
            // of returning data.
            Assert.Equal("没找到对应会计期间。", report.GetMaterialFee(year, 13).ERROR);
        }

        [Fact]
        public void InvoiceIsMatchedFoundAndUndone()
        {
            // Receipt leaves one confirmed line of 10 units for 100, a unit price of 10, which
            // every assertion below starts from.
            string line = Receipt("IV-M1", 10, 100);
            string m = Material("IV-M1", "IV");
            Invoice invoice = new Invoice();
            // Before any invoice, the whole 10 is open for matching and shows as BLENDINGN1 on the
            // line's own GUID.
            Assert.NotNull(Ok(invoice.GetBlendingBillMaterials(Xml("<Data><SGUID>" + Supplier("IV-S1") + "</SGUID></Data>"))).SelectSingleNode("//R[GUID='" + line + "' and BLENDINGN1='10']"));
            string period = "<APYEAR>" + DateTime.Today.Year + "</APYEAR><APMONTH>" + DateTime.Today.Month + "</APMONTH>";
            Assert.Equal("10", Ok(invoice.EvaluateMats(Xml("<Data><STATTYPE>0</STATTYPE>" + period + "<SGUID>IV-S1</SGUID><MSID>IV</MSID><WHID>IV-WH</WHID></Data>"))).SelectSingleNode("//R[MGUID='" + m + "']/N").InnerText);

            // Invoicing all 10 for 105, with tax 17.85 (105 × 0.17) and a total of 122.85,
            // reprices the line: FP1 becomes 105 / 10 = 10.5, FM 105 and HASINVOICE 1, and stock
            // money rises by the difference of 5, from 100 to 105.
            Ok(invoice.Blend(Xml(Blending("IV-INV1", line, 10, 105, 17.85, "122.85"))));
            Assert.Equal("10.5|105|1|IV-INV1", Scalar("SELECT CONCAT(FP1,'|',FM,'|',HASINVOICE,'|',INVOICENO) FROM WM_IOBILLDETAIL WHERE GUID='" + line + "'"));
            Assert.Equal(105.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            // Find is given the lower-case fragment inv1 and still finds IV-INV1, and GetAll below
            // is given iv-inv1, so neither lookup is an exact, case-sensitive match on the invoice
            // number.
            Assert.NotNull(Ok(invoice.Find(Xml("<Data><INVOICEID>inv1</INVOICEID><SGUID>IV-S1</SGUID><BMONEY>100</BMONEY><EDATE>" + Today + "</EDATE></Data>"))).SelectSingleNode("//R[BILLID='IV-INV1']"));
            XmlDocument all = Ok(invoice.GetAll(Xml("<Data><INVOICENO>iv-inv1</INVOICENO></Data>")));
            Assert.Equal("17.85", all.SelectSingleNode("/Data/MASTER/TM").InnerText);
            Assert.Equal("105", all.SelectSingleNode("/Data/MATS/R[GUID='" + line + "']/FM").InnerText);
            Assert.Equal("10.5", Ok(invoice.QueryMats(Xml("<Data>" + period + "<INVOICEID>IV-INV1</INVOICEID></Data>"))).SelectSingleNode("//R[MGUID='" + m + "']/FP").InnerText);

            // UndoBlend restores the receipt price and money, clears HASINVOICE, takes the 5 back
            // out of stock money and deletes the invoice row.
            Ok(invoice.UndoBlend(Xml("<Data><INVOICENO>IV-INV1</INVOICENO></Data>")));
            Assert.Equal("10|100|0", Scalar("SELECT CONCAT(FP1,'|',FM,'|',HASINVOICE) FROM WM_IOBILLDETAIL WHERE GUID='" + line + "'"));
            Assert.Equal(100.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            Assert.Null(Scalar("SELECT GUID FROM WM_INVOICE WHERE BILLID='IV-INV1'"));
        }

        [Fact]
        public void PartialMatchesKeepLimitsRoundingAndUndoOrder()
        {
            string line = Receipt("IV-M2", 10, 100);
            string m = Material("IV-M2", "IV");
            Invoice invoice = new Invoice();
            // Matching 10.5 against a line that holds only 10 is refused.
            Assert.Contains("勾兑数量不能超出可勾兑数量", invoice.Blend(Xml(Blending("IV-INV2", line, 10.5, 105, 0))).ERROR);

            // 6 of 10 invoiced, total with tax left empty: the line is reversed, the 6 re-entered at the invoice price, the 4 left open.
            Ok(invoice.Blend(Xml(Blending("IV-INV2", line, 6, 66, 11.22))));
            // The original line is reversed in full, so its RUBRICN1 records all 10, while a new
            // line linked to it by BLENDDID keeps the 4 still open at the old price: 4 × 10 = 40.
            Assert.Equal("10", Convert.ToString(Scalar("SELECT RUBRICN1 FROM WM_IOBILLDETAIL WHERE GUID='" + line + "'")));
            string rest = Convert.ToString(Scalar("SELECT GUID FROM WM_IOBILLDETAIL WHERE BLENDDID='" + line + "' AND HASINVOICE=0"));
            Assert.Equal("4|40", Scalar("SELECT CONCAT(N1,'|',FM) FROM WM_IOBILLDETAIL WHERE GUID='" + rest + "'"));
            // Stock money is 100 - 100 + 66 + 40 = 106: the reversal, then the 6 at 11, then the 4
            // at 10.
            Assert.Equal(106.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            // Even with the total left empty, GetAll reports the tax 11.22 (66 × 0.17) as TM.
            Assert.Equal("11.22", Ok(invoice.GetAll(Xml("<Data><INVOICENO>IV-INV2</INVOICENO></Data>"))).SelectSingleNode("/Data/MASTER/TM").InnerText);
            Assert.Equal("-6", Ok(invoice.RubricMats(Xml("<Data><MSID>IV</MSID></Data>"))).SelectSingleNode("//R[MGUID='" + m + "']/N").InnerText);
            // An invoice number can be used only once, so reusing IV-INV2 for the open remainder
            // is refused.
            Assert.Equal("发票编号已存在。", invoice.Blend(Xml(Blending("IV-INV2", rest, 1, 11, 0))).ERROR);
            string matched = Convert.ToString(Scalar("SELECT GUID FROM WM_IOBILLDETAIL WHERE INVOICENO='IV-INV2'"));
            // The line already matched by IV-INV2 cannot be matched again under a new number.
            Assert.Contains("已勾兑", invoice.Blend(Xml(Blending("IV-INV3", matched, 1, 11, 0))).ERROR);

            // 3.7 of the 4 leaves 0.2999999999999998, which 0.3 matches in full.
            Ok(invoice.Blend(Xml(Blending("IV-INV3", rest, 3.7, 40.7, 6.92))));
            // IV-INV3 splits the remainder again, taking 3.7 at 11 = 40.7 with tax 6.92; rest2 is
            // the new open line, and its BLENDDID points at rest, not at the original line.
            string rest2 = Convert.ToString(Scalar("SELECT GUID FROM WM_IOBILLDETAIL WHERE BLENDDID='" + rest + "' AND HASINVOICE=0"));
            // Because 0.3 covers the float leftover in full, no further split is made and rest2
            // itself takes the invoice number, as the next assertion checks.
            Ok(invoice.Blend(Xml(Blending("IV-INV4", rest2, 0.3, 3.3, 0.56))));
            Assert.Equal("IV-INV4", Scalar("SELECT INVOICENO FROM WM_IOBILLDETAIL WHERE GUID='" + rest2 + "'"));
            // Stock money is now 66 + 40.7 + 3.3 = 110, which is all 10 units at 11.
            Assert.Equal(110.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));

            // Undo must run newest first: IV-INV3 split a line that IV-INV2 created, so IV-INV2
            // cannot be undone while a later invoice still references its lines.
            Assert.Equal("发票生成的相关明细已被其他发票引用，不能取消勾兑。", invoice.UndoBlend(Xml("<Data><INVOICENO>IV-INV2</INVOICENO></Data>")).ERROR);
            foreach (string no in new[] { "IV-INV4", "IV-INV3", "IV-INV2" })
                Ok(invoice.UndoBlend(Xml("<Data><INVOICENO>" + no + "</INVOICENO></Data>")));
            // After all three undos, the original line is back to 10 at 10 with no reversal, and
            // no split line linked to it remains.
            Assert.Equal("10|100|0|0", Scalar("SELECT CONCAT(FP1,'|',FM,'|',HASINVOICE,'|',RUBRICN1) FROM WM_IOBILLDETAIL WHERE GUID='" + line + "'"));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_IOBILLDETAIL WHERE BLENDDID='" + line + "'")));
            Assert.Equal(100.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            // An empty invoice number is reported the same way as a number that no longer exists.
            Assert.Equal("发票编号已不存在。", invoice.UndoBlend(Xml("<Data><INVOICENO></INVOICENO></Data>")).ERROR);
        }

        [Fact]
        public void MatchAfterRedWashRepricesTheReversalToo()
        {
            string line = Receipt("IV-M3", 10, 100);
            string m = Material("IV-M3", "IV");
            // This red-wash stock bill is type 11 with BILLFLAG turned from 1 to 0; it returns 3
            // of the 10 units at 10 and points at the receipt line through RUBRICOBDID.
            OperateResult red = new BillProxy().Confirm(Xml(StockBill(11, "", Supplier("IV-S1"), "<R><MGUID>" + m + "</MGUID><UNITFLAG>1</UNITFLAG><N>3</N><P>10</P><M>30</M><RUBRICOBDID>" + line
                + "</RUBRICOBDID></R>").Replace("<BILLFLAG>1</BILLFLAG>", "<BILLFLAG>0</BILLFLAG>")));
            Ok(red);
            string redLine = "SELECT CONCAT(FP1,'|',FM) FROM WM_IOBILLDETAIL WHERE BILLGUID='" + red.GUID + "'";
            Invoice invoice = new Invoice();

            // The 7 still held are invoiced in full at 11: the line and its reversal take the new price.
            Ok(invoice.Blend(Xml(Blending("IV-INV5", line, 7, 77, 13.09))));
            // The line becomes 10 × 11 = 110 and its reversal money 3 × 11 = 33, so stock money is
            // 110 - 33 = 77.
            Assert.Equal("11|110|33", Scalar("SELECT CONCAT(FP1,'|',FM,'|',RUBRICMONEY) FROM WM_IOBILLDETAIL WHERE GUID='" + line + "'"));
            Assert.Equal("11|33", Scalar(redLine));
            Assert.Equal(77.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));

            Ok(invoice.UndoBlend(Xml("<Data><INVOICENO>IV-INV5</INVOICENO></Data>")));
            // The undo puts the old price back on both lines: 100 on the receipt line, 30 on the
            // reversal and 70 in stock.
            Assert.Equal("10|100|30", Scalar("SELECT CONCAT(FP1,'|',FM,'|',RUBRICMONEY) FROM WM_IOBILLDETAIL WHERE GUID='" + line + "'"));
            Assert.Equal("10|30", Scalar(redLine));
            Assert.Equal(70.0, Convert.ToDouble(Scalar("SELECT FM FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
        }

        /// <summary>An invoice of one receipt line; the total with tax may be left empty.</summary>
        private static string Blending(string no, string line, double n, double money, double tax, string total = "")
        {
            // ADDEDTAX is fixed at 0.17, and the single MATS row matches n units of the receipt
            // line; the same money and tax values also fill the master's MONEY and TM.
            return "<Data><MASTER><BILLID>" + no + "</BILLID><INVOICEDATE>" + Today + "</INVOICEDATE><SGUID>" + Supplier("IV-S1") + "</SGUID><ADDEDTAX>0.17</ADDEDTAX>"
                + "<TMONEY>" + total + "</TMONEY><TM>" + N(tax) + "</TM><MONEY>" + N(money) + "</MONEY><FEE/><FEEWAY/></MASTER>"
                + "<MATS><R><GUID>" + line + "</GUID><BLENDN>" + N(n) + "</BLENDN><BLENDM>" + N(money) + "</BLENDM><BLENDTAX>" + N(tax) + "</BLENDTAX><BLENDFEE/></R></MATS></Data>";
        }

        /// <summary>
        /// A confirmed purchase receipt of n main units for the given money, sourced from an
        /// arrival order entered and audited through ArrivalOrder.SaveBill; returns its line GUID.
        /// </summary>
        private static string Receipt(string mcode, double n, double money)
        {
            Started();
            Warehouse("IV-WH");
            string m = Material(mcode, "IV"), s = Supplier("IV-S1"), order = Guid.NewGuid().ToString("N").ToUpper();
            // These line fields are shared by the insert and the audit: the unit price is money /
            // n and TMONEY adds 17%, so 100 over 10 units gives P 10 and TMONEY 117.
            string mat = "<UNITFLAG>1</UNITFLAG><P>" + N(money / n) + "</P><MONEY>" + N(money) + "</MONEY><TMONEY>" + N(money * 1.17) + "</TMONEY><ADDEDTAX>0.17</ADDEDTAX>";
            string master = "<GUID>" + order + "</GUID><SGUID>" + s + "</SGUID><BILLFLAG>1</BILLFLAG><ARRIVALDATE>" + Today + "</ARRIVALDATE><REMARK/>";
            // The order GUID is chosen here so that its stamp and detail line can be read back by
            // SQL.
            Ok(new ArrivalOrder().SaveBill(Xml("<Data><CMDTYPE>insert</CMDTYPE><BILLFLAG>1</BILLFLAG><MASTER>" + master + "</MASTER><MATS><R><MGUID>" + m + "</MGUID><MCODE>" + mcode
                + "</MCODE><MNAME>" + mcode + "</MNAME><MSID>IV</MSID><MAINUNIT>个</MAINUNIT><MUNIT>个</MUNIT><RN>" + N(n) + "</RN>" + mat + "</R></MATS></Data>")));
            // The audit call must carry the stored UPDATESTAMP; formatting it with "R" and the
            // invariant culture writes the double back in a form that parses to the same value.
            string stamp = Convert.ToDouble(Scalar("SELECT UPDATESTAMP FROM WM_ARRIVALORDER WHERE GUID='" + order + "'")).ToString("R", CultureInfo.InvariantCulture);
            string detail = Convert.ToString(Scalar("SELECT GUID FROM WM_ARRIVALORDERDETAIL WHERE BILLGUID='" + order + "'"));
            // The audit agrees with AGREE 1 and confirms CN = n on the same detail line that the
            // stock bill below references through OBDID.
            Ok(new ArrivalOrder().SaveBill(Xml("<Data><CMDTYPE>audit</CMDTYPE><BILLFLAG>1</BILLFLAG><MASTER>" + master + "<BILLID/><AGREE>1</AGREE><UPDATESTAMP>" + stamp
                + "</UPDATESTAMP></MASTER><MATS><R><GUID>" + detail + "</GUID><CN>" + N(n) + "</CN>" + mat + "</R></MATS></Data>")));
            // OBID and OBDID tie the receipt line to the audited order and its detail; the GUID
            // read back afterwards is the receipt line that the tests match invoices against.
            OperateResult bill = new BillProxy().Confirm(Xml(StockBill(11, "", s, "<R><MGUID>" + m + "</MGUID><UNITFLAG>1</UNITFLAG><N>" + N(n) + "</N><P>" + N(money / n) + "</P><M>" + N(money)
                + "</M><OBID>" + order + "</OBID><OBDID>" + detail + "</OBDID></R>")));
            Ok(bill);
            return Convert.ToString(Scalar("SELECT GUID FROM WM_IOBILLDETAIL WHERE BILLGUID='" + bill.GUID + "'"));
        }

        private static string StockBill(int billType, string childType, string sGuid, string mats)
        {
            // Every row gets WHID IV-WH inserted before its closing tag, so callers write rows
            // without a warehouse; GUID, BILLID and UPDATESTAMP are left empty for a new bill.
            return "<Data><GUID/><BILLID/><BILLTYPE>" + billType + "</BILLTYPE><CHILDTYPE>" + childType + "</CHILDTYPE><ACCOUNTDATE>" + Today + "</ACCOUNTDATE><BILLFLAG>1</BILLFLAG>"
                + "<WHID>IV-WH</WHID><SGUID>" + sGuid + "</SGUID><REMARK/><UPDATESTAMP/><REQUSITENAME/><ACCEPTOR/><MATS>" + mats.Replace("</R>", "<WHID>IV-WH</WHID></R>") + "</MATS></Data>";
        }

        /// <summary>An other in (IOFLAG 0) or other out (1) business type, auto-numbered; returns its GUID.</summary>
        private static string OtherType(string ioFlag)
        {
            string name = "IV other " + ioFlag;
            // The type is looked up by name first, so repeated runs against the once-loaded
            // database reuse it instead of adding another.
            object guid = Scalar("SELECT GUID FROM WM_OTHERBILLTYPE WHERE TYPENAME='" + name + "'");
            if (guid != null) return guid.ToString();
            // Auto-numbering uses the prefix IVQ followed by the flag, a yyyyMMdd date, a -
            // separator and a four-digit running number.
            return new OtherBillType().Add(Xml("<Data><Name>" + name + "</Name><Remark/><IOFLAG>" + ioFlag + "</IOFLAG><AUTOCODE>1</AUTOCODE><PREFIX>IVQ" + ioFlag
                + "</PREFIX><DATEFORMAT>yyyyMMdd</DATEFORMAT><CONCAT>-</CONCAT><RUNNINGNOLEN>4</RUNNINGNOLEN></Data>")).GUID;
        }

        private static string N(double value)
        {
            // The invariant culture keeps the decimal point a dot, so 10.5 is never written into
            // the XML as 10,5.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
