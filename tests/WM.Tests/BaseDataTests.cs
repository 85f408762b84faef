using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Xunit;
using Mat = Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Material;
using Sup = Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Supplier;
using WH = Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Warehouse;

namespace WM.Tests
{
    /// <summary>Base data (J9, J10, J14, J17, J18): warehouses, sorts, supplier kinds, charge sorts, projects.</summary>
    public class BaseDataTests : WorldTest
    {
        private static string Guid(string table, string where) => Convert.ToString(Scalar("SELECT GUID FROM " + table + " WHERE " + where));

        private static int Order(string table, string where) => Convert.ToInt32(Scalar("SELECT SHOWORDER FROM " + table + " WHERE " + where));

        private static void Refused(OperateResult result, string error) => Assert.Contains(error, result.ERROR ?? "");

        private static string WarehouseXml(string guid, string id, string name, string stop) =>
            "<Data><GUID>" + guid + "</GUID><ID>" + id + "</ID><NAME>" + name + "</NAME><CUSTODIAN>" + User + "</CUSTODIAN><CUSTODIANNAME>管理员</CUSTODIANNAME><REMARK/><STOPFLAG>" + stop + "</STOPFLAG></Data>";

        [Fact]
        public void WarehouseIsAddedUpdatedMovedListedAndDeleted()
        {
            Warehouse wh = new Warehouse();
            Ok(wh.Add(Xml(WarehouseXml("", "BDW1", "BD store 1", "0"))));
            Ok(wh.Add(Xml(WarehouseXml("", "BDW2", "BD store 2", "0"))));
            string g1 = Guid("WM_WAREHOUSE", "WHID='BDW1'"), g2 = Guid("WM_WAREHOUSE", "WHID='BDW2'");
            Ok(wh.Update(Xml(WarehouseXml(g1, "BDW1", "BD store one", "0"))));
            int o1 = Order("WM_WAREHOUSE", "WHID='BDW1'"), o2 = Order("WM_WAREHOUSE", "WHID='BDW2'");
            Ok(wh.Move(Xml("<Data><CURGUID>" + g1 + "</CURGUID><REFGUID>" + g2 + "</REFGUID></Data>")));
            Assert.Equal(o2, Order("WM_WAREHOUSE", "WHID='BDW1'"));
            Assert.Equal(o1, Order("WM_WAREHOUSE", "WHID='BDW2'"));
            Assert.NotNull(Ok(WH.GetAll(Xml("<Data/>"))).SelectSingleNode("//R[WHID='BDW1' and WHNAME='BD store one']"));
            Assert.NotNull(Ok(WH.Get(Xml("<Data/>"))).SelectSingleNode("//R[WHID='BDW2']"));
            Assert.NotNull(Ok(wh.GetNeed(Xml("<Data><PARENTGUID>-1</PARENTGUID></Data>"))).SelectSingleNode("//R[WHID='BDW2']"));
            Ok(wh.Delete(Xml("<Data><GUID>" + g2 + "</GUID></Data>")));
            Assert.Null(Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='BDW2'"));
        }

        [Fact]
        public void SortTreeIsAddedUpdatedMovedAndDeleted()
        {
            MaterialSort ms = new MaterialSort();
            Ok(ms.Add(Xml("<Data><ID>BDS1</ID><NAME>BD sort 1</NAME><PID>-1</PID><REMARK/></Data>")));
            Ok(ms.Add(Xml("<Data><ID>BDS101</ID><NAME>BD sort 1.1</NAME><PID>BDS1</PID><REMARK/></Data>")));
            Ok(ms.Add(Xml("<Data><ID>BDS102</ID><NAME>BD sort 1.2</NAME><PID>BDS1</PID><REMARK/></Data>")));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT MSLEVEL FROM WM_MATSORT WHERE MSID='BDS101'")));
            Ok(ms.Update(Xml("<Data><ID>BDS101</ID><NAME>BD sort one.one</NAME><PID>BDS1</PID><REMARK>r</REMARK></Data>")));
            int o1 = Order("WM_MATSORT", "MSID='BDS101'"), o2 = Order("WM_MATSORT", "MSID='BDS102'");
            Ok(ms.Move(Xml("<Data><CURMSID>BDS101</CURMSID><REFMSID>BDS102</REFMSID></Data>")));
            Assert.Equal(o2, Order("WM_MATSORT", "MSID='BDS101'"));
            Assert.Equal(o1, Order("WM_MATSORT", "MSID='BDS102'"));
            Assert.NotNull(Ok(MaterialSort.Get(Xml("<Data/>"))).SelectSingleNode("//R[MSID='BDS101' and MSNAME='BD sort one.one']"));
            Ok(ms.Delete(Xml("<Data><MSID>BDS102</MSID></Data>")));
            Assert.Null(Scalar("SELECT MSID FROM WM_MATSORT WHERE MSID='BDS102'"));
        }

        [Fact]
        public void SupplierKindIsAddedUpdatedMovedAndDeleted()
        {
            SupplierKind sk = new SupplierKind();
            Ok(sk.Add(Xml("<Data><ID>BDK1</ID><NAME>BD kind 1</NAME><PID>-1</PID><REMARK/></Data>")));
            Ok(sk.Add(Xml("<Data><ID>BDK2</ID><NAME>BD kind 2</NAME><PID>-1</PID><REMARK/></Data>")));
            Ok(sk.Update(Xml("<Data><ID>BDK1</ID><NAME>BD kind one</NAME><PID>-1</PID><REMARK/></Data>")));
            int o1 = Order("WM_SUPPLIERKIND", "SKID='BDK1'"), o2 = Order("WM_SUPPLIERKIND", "SKID='BDK2'");
            Ok(sk.Move(Xml("<Data><CURSKID>BDK1</CURSKID><REFSKID>BDK2</REFSKID></Data>")));
            Assert.Equal(o2, Order("WM_SUPPLIERKIND", "SKID='BDK1'"));
            Assert.Equal(o1, Order("WM_SUPPLIERKIND", "SKID='BDK2'"));
            Assert.NotNull(Ok(SupplierKind.Get()).SelectSingleNode("//R[SKID='BDK1' and SKNAME='BD kind one']"));
            Ok(sk.Delete(Xml("<Data><SKID>BDK2</SKID></Data>")));
            Assert.Null(Scalar("SELECT SKID FROM WM_SUPPLIERKIND WHERE SKID='BDK2'"));
        }

        [Fact]
        public void ChargeSortIsAddedUpdatedMovedAndDeleted()
        {
            ChargeSort cs = new ChargeSort();
            Ok(cs.Add(Xml("<Data><ID>BDC1</ID><PARENT>-1</PARENT><NAME>BD charge 1</NAME><ISPROJECT>0</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(cs.Add(Xml("<Data><ID>BDC101</ID><PARENT>BDC1</PARENT><NAME>BD charge 1.1</NAME><ISPROJECT>1</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(cs.Add(Xml("<Data><ID>BDC102</ID><PARENT>BDC1</PARENT><NAME>BD charge 1.2</NAME><ISPROJECT>0</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(cs.Update(Xml("<Data><CSID>BDC101</CSID><PARENT>BDC1</PARENT><NAME>BD charge one.one</NAME><ISPROJECT>1</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            int o1 = Order("WM_CHARGESORT", "CSID='BDC101'"), o2 = Order("WM_CHARGESORT", "CSID='BDC102'");
            Ok(cs.Move(Xml("<Data><CURGUID>BDC101</CURGUID><REFGUID>BDC102</REFGUID></Data>")));
            Assert.Equal(o2, Order("WM_CHARGESORT", "CSID='BDC101'"));
            Assert.Equal(o1, Order("WM_CHARGESORT", "CSID='BDC102'"));
            Assert.NotNull(Ok(ChargeSort.GetAll()).SelectSingleNode("//R[CSID='BDC101' and CSNAME='BD charge one.one']"));
            Assert.NotNull(Ok(ChargeSort.Get(Xml("<Data/>"))).SelectSingleNode("//R[CSID='BDC102']"));
            Assert.Equal(2, Ok(cs.GetNeed(Xml("<Data><PARENTID>BDC1</PARENTID></Data>"))).SelectNodes("//R").Count);
            Ok(cs.Delete(Xml("<Data><ID>BDC102</ID></Data>")));
            Assert.Null(Scalar("SELECT CSID FROM WM_CHARGESORT WHERE CSID='BDC102'"));
        }

        [Fact]
        public void ProjectIsAddedUpdatedFoundAndDeleted()
        {
            Project p = new Project();
            Ok(p.Add(Xml("<Data><PID>BDP_1</PID><PNAME>BD project 1</PNAME><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(p.Add(Xml("<Data><PID>BDPX1</PID><PNAME>BD project 2</PNAME><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(p.Update(Xml("<Data><PID>BDP_1</PID><PNAME>BD project one</PNAME><STOPFLAG>0</STOPFLAG></Data>")));
            Assert.NotNull(Ok(Project.GetAll(Xml("<Data/>"))).SelectSingleNode("//R[PID='BDP_1' and PNAME='BD project one']"));
            Assert.Equal(2, Ok(Project.Find(Xml("<Data><PID>BDP</PID><PNAME/></Data>"))).SelectNodes("//R").Count);
            // "_" is searched as itself, not as any one character
            XmlNodeList found = Ok(Project.Find(Xml("<Data><PID>BDP_</PID><PNAME/></Data>"))).SelectNodes("//R");
            Assert.Equal(1, found.Count);
            Ok(p.Delete(Xml("<Data><PID>BDPX1</PID></Data>")));
            Assert.Null(Scalar("SELECT PID FROM WM_PROJECT WHERE PID='BDPX1'"));
        }

        private static string MatXml(string guid, string mcode, string msid, string priceplan = "1", string planp = "", string barcode = "", string lbound = "", string cf = "1") =>
            "<Data><GUID>" + guid + "</GUID><MCODE>" + mcode + "</MCODE><MNAME>BD mat " + mcode + "</MNAME><MNEMONICCODE>bdm</MNEMONICCODE><MSID>" + msid + "</MSID>"
            + "<SPECS>S1</SPECS><MATERIAL/><BARCODE>" + barcode + "</BARCODE><IMAGECODE/><EQUIPNAME/><EQUIPMODEL/><MAINUNIT>个</MAINUNIT><ASSUNIT/><AP/><CONV/>"
            + "<WHGUID/><MABC>A</MABC><PRICEPLAN>" + priceplan + "</PRICEPLAN><PLANP>" + planp + "</PLANP><MP>2</MP><PP>2</PP><SOTCKPERIOD/><ADDEDTAX>0.17</ADDEDTAX>"
            + "<REMARK/><UBOUND/><LBOUND>" + lbound + "</LBOUND><SBOUND/><CTRLFLAG>" + (lbound == "" ? 0 : 1) + "</CTRLFLAG><MASSFLAG>0</MASSFLAG><BATCHFLAG>0</BATCHFLAG><MASSDAYS/><AGEFLAG>0</AGEFLAG>"
            + "<ISCURRENTMAT>0</ISCURRENTMAT><STOPFLAG>0</STOPFLAG><CF>" + cf + "</CF></Data>";

        private static int Rows(string sql) => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM (" + sql + ") Q"));

        [Fact]
        public void MaterialIsAddedWithCodeUpdatedFoundAndDeleted()
        {
            Sort("BDM1");
            Material m = new Material();
            OperateResult added = m.Add(Xml(MatXml("", "", "BDM1", barcode: "BD-BAR1", lbound: "5")));
            Ok(added);
            Assert.Equal("BDM100001", added.CUSTOMERINFO);
            string guid = added.GUID;
            Ok(m.Update(Xml(MatXml(guid, "BDM100001", "BDM1", barcode: "BD-BAR1,BD-BAR2", lbound: "5").Replace("<SPECS>S1", "<SPECS>S2"))));
            OperateResult got = m.Get(Xml("<Data><GUID>" + guid + "</GUID></Data>"));
            Assert.Equal("S2", Ok(got).SelectSingleNode("//R/SPECS").InnerText);
            Assert.Equal("BD-BAR1,BD-BAR2", got.CUSTOMERINFO);
            Assert.Equal("0", got.CUSTOMERINFO1);
            Assert.NotNull(Ok(m.GetByBarCode(Xml("<Data><BARCODE>BD-BAR2</BARCODE><WHID/></Data>"))).SelectSingleNode("//R[MCODE='BDM100001']"));
            Assert.NotNull(Ok(m.GetLowStock(Xml("<Data><MSID>BDM1</MSID><MCODE/></Data>"))).SelectSingleNode("//R[MCODE='BDM100001' and RN=5]"));
            XmlDocument query = Xml("<Data><MSID>BDM1</MSID><MCODE>bdm1</MCODE><MNAME/><SPECS>s2</SPECS><IMAGECODE/><MATERIAL/><MNEMONICCODE/><STOPFLAG>0</STOPFLAG><WHID>BDW1</WHID><CSTORAGE/><ZERO>0</ZERO></Data>");
            Assert.Equal(1, Rows(Mat.GetQuerySqlForMng(query)));
            Assert.Equal(1, Rows(Mat.GetQuerySqlForSelect(query)));
            Assert.Equal(0, Rows(Mat.GetPlanMatQuerySqlForSelect(query)));
            Ok(m.Delete(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            Assert.Null(Scalar("SELECT GUID FROM WM_MATCODE WHERE GUID='" + guid + "'"));
            Assert.Null(Scalar("SELECT MGUID FROM WM_MATBARCODE WHERE MGUID='" + guid + "'"));
        }

        private static string SupplierXml(string guid, string sid, string skid, string name) =>
            "<Data><GUID>" + guid + "</GUID><SID>" + sid + "</SID><SNAME>" + name + "</SNAME><SHORTNAME/><SKID>" + skid + "</SKID><MNEMONICCODE>bds</MNEMONICCODE><SCHARACTER/><CORPORATION/><PHONE/><FAX/>"
            + "<ADDRESS/><POSTALCODE/><EMAIL/><BUSINESSLICENS/><OPENBANK/><BANKACCOUNTS/><TAXNO/><LINKMAN>Li</LINKMAN><MOBILE/><REMARK/><STOPFLAG>0</STOPFLAG></Data>";

        [Fact]
        public void SupplierIsAddedWithCodeUpdatedFoundAndDeleted()
        {
            SupplierKind sk = new SupplierKind();
            if (Scalar("SELECT SKID FROM WM_SUPPLIERKIND WHERE SKID='BDSK'") == null)
                Ok(sk.Add(Xml("<Data><ID>BDSK</ID><NAME>BD suppliers</NAME><PID>-1</PID><REMARK/></Data>")));
            Supplier s = new Supplier();
            OperateResult added = s.Add(Xml(SupplierXml("", "", "BDSK", "BD supplier 1")));
            Ok(added);
            string guid = Guid("WM_SUPPLIER", "SNAME='BD supplier 1'");
            Assert.StartsWith("BDSK", Convert.ToString(Scalar("SELECT SID FROM WM_SUPPLIER WHERE GUID='" + guid + "'")));
            string sid = Convert.ToString(Scalar("SELECT SID FROM WM_SUPPLIER WHERE GUID='" + guid + "'"));
            Ok(s.Update(Xml(SupplierXml(guid, sid, "BDSK", "BD supplier one"))));
            Assert.NotNull(Ok(s.Get(Xml("<Data><GUID>" + guid + "</GUID></Data>"))).SelectSingleNode("//R[SNAME='BD supplier one']"));
            XmlDocument query = Xml("<Data><SKID>BDSK</SKID><SID/><SNAME>supplier ONE</SNAME><MNEMONICCODE/><LINKMAN>li</LINKMAN><STOPFLAG>2</STOPFLAG></Data>");
            Assert.Equal(1, Rows(Sup.GetQuerySqlForMng(query)));
            Assert.Equal(1, Rows(Sup.GetQuerySqlForSelect(query)));
            Ok(s.Delete(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            Assert.Null(Scalar("SELECT GUID FROM WM_SUPPLIER WHERE GUID='" + guid + "'"));
        }
    }
}
