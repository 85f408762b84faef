/*
 * Checks the warehouse module's base-data classes end to end. Each fact calls the classes' public
 * methods with request XML or in-memory sheets, then reads the tables back with plain SQL through
 * Scalar and Execute from the WorldTest base. Refusals are checked through Refused, by their
 * message in OperateResult.ERROR. Codes are fixed and begin with BD, and not every fact removes
 * what it adds. The facts that need a supplier kind therefore add it only when it is missing. One
 * fact switches a system parameter and restores the old value in a finally block.
 */
using System;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Common;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Xunit;
using Mat = Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Material;
using Sup = Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Supplier;
using WH = Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Warehouse;

namespace WM.Tests
{
    /// <summary>Base data (J9–J18): warehouses, sorts, materials and their import, merge and move, supplier kinds, suppliers, charge sorts, projects.</summary>
    public class BaseDataTests : WorldTest
    {
        /// <summary>
        /// Gives the first matching GUID, or an empty string when no row matches, since
        /// Convert.ToString turns the null from Scalar into empty.
        /// </summary>
        private static string Guid(string table, string where) => Convert.ToString(Scalar("SELECT GUID FROM " + table + " WHERE " + where));

        /// <summary>
        /// A missing row gives 0, as Convert.ToInt32 maps null to 0.
        /// </summary>
        private static int Order(string table, string where) => Convert.ToInt32(Scalar("SELECT SHOWORDER FROM " + table + " WHERE " + where));

        /// <summary>
        /// Passes when ERROR contains the text, so a longer message still matches. A null ERROR is
        /// read as empty and fails the check.
        /// </summary>
        private static void Refused(OperateResult result, string error) => Assert.Contains(error, result.ERROR ?? "");

        /// <summary>
        /// An empty GUID asks for a new warehouse. Values go into the XML unescaped, so they must
        /// hold no markup characters. The custodian is User; the rights check further down swaps it
        /// for another name.
        /// </summary>
        private static string WarehouseXml(string guid, string id, string name, string stop) =>
            "<Data><GUID>" + guid + "</GUID><ID>" + id + "</ID><NAME>" + name + "</NAME><CUSTODIAN>" + User + "</CUSTODIAN><CUSTODIANNAME>管理员</CUSTODIANNAME><REMARK/><STOPFLAG>" + stop + "</STOPFLAG></Data>";

        [Fact]
        public void WarehouseIsAddedUpdatedMovedListedAndDeleted()
        {
            Warehouse wh = new Warehouse();
            Ok(wh.Add(Xml(WarehouseXml("", "BDW1", "BD store 1", "0"))));
            Ok(wh.Add(Xml(WarehouseXml("", "BDW2", "BD store 2", "0"))));
            // Add's result is not read here; the new GUIDs are looked up by code.
            string g1 = Guid("WM_WAREHOUSE", "WHID='BDW1'"), g2 = Guid("WM_WAREHOUSE", "WHID='BDW2'");
            Ok(wh.Update(Xml(WarehouseXml(g1, "BDW1", "BD store one", "0"))));
            int o1 = Order("WM_WAREHOUSE", "WHID='BDW1'"), o2 = Order("WM_WAREHOUSE", "WHID='BDW2'");
            // Move swaps the SHOWORDER of the current and the reference warehouse: BDW1 takes
            // BDW2's old order and BDW2 takes BDW1's.
            Ok(wh.Move(Xml("<Data><CURGUID>" + g1 + "</CURGUID><REFGUID>" + g2 + "</REFGUID></Data>")));
            Assert.Equal(o2, Order("WM_WAREHOUSE", "WHID='BDW1'"));
            Assert.Equal(o1, Order("WM_WAREHOUSE", "WHID='BDW2'"));
            Assert.NotNull(Ok(WH.GetAll(Xml("<Data/>"))).SelectSingleNode("//R[WHID='BDW1' and WHNAME='BD store one']"));
            Assert.NotNull(Ok(WH.Get(Xml("<Data/>"))).SelectSingleNode("//R[WHID='BDW2']"));
            // GetNeed under PARENTGUID -1 finds the top-level BDW2.
            Assert.NotNull(Ok(wh.GetNeed(Xml("<Data><PARENTGUID>-1</PARENTGUID></Data>"))).SelectSingleNode("//R[WHID='BDW2']"));
            Ok(wh.Delete(Xml("<Data><GUID>" + g2 + "</GUID></Data>")));
            Assert.Null(Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='BDW2'"));
            // a warehouse may be given a new code
            string g3 = Guid("WM_WAREHOUSE", "WHID='" + Warehouse("BDW3") + "'");
            Ok(wh.Update(Xml(WarehouseXml(g3, "BDW3X", "BDW3 store", "0"))));
            // Update finds the row by GUID, so a new ID renames the code in place.
            Assert.Equal("BDW3X", Scalar("SELECT WHID FROM WM_WAREHOUSE WHERE GUID='" + g3 + "'"));
        }

        [Fact]
        public void SortTreeIsAddedUpdatedMovedAndDeleted()
        {
            MaterialSort ms = new MaterialSort();
            Ok(ms.Add(Xml("<Data><ID>BDS1</ID><NAME>BD sort 1</NAME><PID>-1</PID><REMARK/></Data>")));
            Ok(ms.Add(Xml("<Data><ID>BDS101</ID><NAME>BD sort 1.1</NAME><PID>BDS1</PID><REMARK/></Data>")));
            Ok(ms.Add(Xml("<Data><ID>BDS102</ID><NAME>BD sort 1.2</NAME><PID>BDS1</PID><REMARK/></Data>")));
            // BDS101 sits one level below BDS1, which was added with PID -1, so its MSLEVEL is 2.
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT MSLEVEL FROM WM_MATSORT WHERE MSID='BDS101'")));
            // Sorts are identified by code: ID on update, MSID on delete.
            Ok(ms.Update(Xml("<Data><ID>BDS101</ID><NAME>BD sort one.one</NAME><PID>BDS1</PID><REMARK>r</REMARK></Data>")));
            int o1 = Order("WM_MATSORT", "MSID='BDS101'"), o2 = Order("WM_MATSORT", "MSID='BDS102'");
            // Each class names its two Move keys its own way: CURMSID and REFMSID here, CURSKID
            // and REFSKID for kinds, CURGUID and REFGUID for warehouses and charge sorts.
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
            // Charge sorts are added with ID, updated through CSID and deleted by ID again.
            Ok(cs.Update(Xml("<Data><CSID>BDC101</CSID><PARENT>BDC1</PARENT><NAME>BD charge one.one</NAME><ISPROJECT>1</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            int o1 = Order("WM_CHARGESORT", "CSID='BDC101'"), o2 = Order("WM_CHARGESORT", "CSID='BDC102'");
            // Despite their names, CURGUID and REFGUID carry charge sort codes here.
            Ok(cs.Move(Xml("<Data><CURGUID>BDC101</CURGUID><REFGUID>BDC102</REFGUID></Data>")));
            Assert.Equal(o2, Order("WM_CHARGESORT", "CSID='BDC101'"));
            Assert.Equal(o1, Order("WM_CHARGESORT", "CSID='BDC102'"));
            Assert.NotNull(Ok(ChargeSort.GetAll()).SelectSingleNode("//R[CSID='BDC101' and CSNAME='BD charge one.one']"));
            Assert.NotNull(Ok(ChargeSort.Get(Xml("<Data/>"))).SelectSingleNode("//R[CSID='BDC102']"));
            // At this point BDC1 has the two children BDC101 and BDC102, so two rows come back.
            Assert.Equal(2, Ok(cs.GetNeed(Xml("<Data><PARENTID>BDC1</PARENTID></Data>"))).SelectNodes("//R").Count);
            Ok(cs.Delete(Xml("<Data><ID>BDC102</ID></Data>")));
            Assert.Null(Scalar("SELECT CSID FROM WM_CHARGESORT WHERE CSID='BDC102'"));
        }

        [Fact]
        public void ProjectIsAddedUpdatedFoundAndDeleted()
        {
            Project p = new Project();
            // The two codes differ only where BDP_1 has its underscore, so a search that treated _
            // as a wildcard would find both.
            Ok(p.Add(Xml("<Data><PID>BDP_1</PID><PNAME>BD project 1</PNAME><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(p.Add(Xml("<Data><PID>BDPX1</PID><PNAME>BD project 2</PNAME><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(p.Update(Xml("<Data><PID>BDP_1</PID><PNAME>BD project one</PNAME><STOPFLAG>0</STOPFLAG></Data>")));
            Assert.NotNull(Ok(Project.GetAll(Xml("<Data/>"))).SelectSingleNode("//R[PID='BDP_1' and PNAME='BD project one']"));
            // BDP is part of both codes, so the partial search returns 2.
            Assert.Equal(2, Ok(Project.Find(Xml("<Data><PID>BDP</PID><PNAME/></Data>"))).SelectNodes("//R").Count);
            // "_" is searched as itself, not as any one character
            XmlNodeList found = Ok(Project.Find(Xml("<Data><PID>BDP_</PID><PNAME/></Data>"))).SelectNodes("//R");
            // Only BDP_1 matches; BDPX1 would raise the count to 2.
            Assert.Equal(1, found.Count);
            Ok(p.Delete(Xml("<Data><PID>BDPX1</PID></Data>")));
            Assert.Null(Scalar("SELECT PID FROM WM_PROJECT WHERE PID='BDPX1'"));
        }

        /// <summary>
        /// The optional arguments fill the fields the facts vary. CTRLFLAG is 1 exactly when a
        /// lower bound is given. cf fills CF, which the duplicate check at the end of the file sets
        /// to 0.
        /// </summary>
        private static string MatXml(string guid, string mcode, string msid, string priceplan = "1", string planp = "", string barcode = "", string lbound = "", string cf = "1") =>
            "<Data><GUID>" + guid + "</GUID><MCODE>" + mcode + "</MCODE><MNAME>BD mat " + mcode + "</MNAME><MNEMONICCODE>bdm</MNEMONICCODE><MSID>" + msid + "</MSID>"
            + "<SPECS>S1</SPECS><MATERIAL/><BARCODE>" + barcode + "</BARCODE><IMAGECODE/><EQUIPNAME/><EQUIPMODEL/><MAINUNIT>个</MAINUNIT><ASSUNIT/><AP/><CONV/>"
            + "<WHGUID/><MABC>A</MABC><PRICEPLAN>" + priceplan + "</PRICEPLAN><PLANP>" + planp + "</PLANP><MP>2</MP><PP>2</PP><SOTCKPERIOD/><ADDEDTAX>0.17</ADDEDTAX>"
            + "<REMARK/><UBOUND/><LBOUND>" + lbound + "</LBOUND><SBOUND/><CTRLFLAG>" + (lbound == "" ? 0 : 1) + "</CTRLFLAG><MASSFLAG>0</MASSFLAG><BATCHFLAG>0</BATCHFLAG><MASSDAYS/><AGEFLAG>0</AGEFLAG>"
            + "<ISCURRENTMAT>0</ISCURRENTMAT><STOPFLAG>0</STOPFLAG><CF>" + cf + "</CF></Data>";

        /// <summary>
        /// Wraps any SELECT as the derived table Q and counts its rows, so the query builders' SQL
        /// can be checked by result size.
        /// </summary>
        private static int Rows(string sql) => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM (" + sql + ") Q"));

        [Fact]
        public void MaterialIsAddedWithCodeUpdatedFoundAndDeleted()
        {
            Sort("BDM1");
            Material m = new Material();
            // An empty MCODE lets Add make the code. Here the material in sort BDM1 gets
            // BDM100001, which comes back in CUSTOMERINFO, with the new GUID in GUID.
            OperateResult added = m.Add(Xml(MatXml("", "", "BDM1", "3", "10", "BD-BAR1", "5")));
            Ok(added);
            Assert.Equal("BDM100001", added.CUSTOMERINFO);
            string guid = added.GUID;
            // Two comma-separated barcodes replace the one given at Add, and SPECS moves from S1
            // to S2.
            Ok(m.Update(Xml(MatXml(guid, "BDM100001", "BDM1", "3", "10", "BD-BAR1,BD-BAR2", "5").Replace("<SPECS>S1", "<SPECS>S2"))));
            OperateResult got = m.Get(Xml("<Data><GUID>" + guid + "</GUID></Data>"));
            Assert.Equal("S2", Ok(got).SelectSingleNode("//R/SPECS").InnerText);
            // Get returns the barcodes joined with commas in CUSTOMERINFO. CUSTOMERINFO1 is 0
            // here; the used-materials fact sees 1 once a bill line uses the material.
            Assert.Equal("BD-BAR1,BD-BAR2", got.CUSTOMERINFO);
            Assert.Equal("0", got.CUSTOMERINFO1);
            Assert.NotNull(Ok(m.GetByBarCode(Xml("<Data><BARCODE>BD-BAR2</BARCODE><WHID/></Data>"))).SelectSingleNode("//R[MCODE='BDM100001']"));
            // The row's RN equals the lower bound of 5 given in MatXml.
            Assert.NotNull(Ok(m.GetLowStock(Xml("<Data><MSID>BDM1</MSID><MCODE/></Data>"))).SelectSingleNode("//R[MCODE='BDM100001' and RN=5]"));
            // XBDM1 contains BDM1 as text, yet its material is not listed under MSID BDM1, so the
            // sort filter is not a substring match.
            Ok(m.Add(Xml(MatXml("", "", Sort("XBDM1"), "3", "10", "", "5"))));
            Assert.Null(Ok(m.GetLowStock(Xml("<Data><MSID>BDM1</MSID><MCODE/></Data>"))).SelectSingleNode("//R[MSID='XBDM1']"));
            // The query is lower-case (bdm1, s2) against BDM100001 and S2, so each builder must
            // match regardless of case.
            XmlDocument query = Xml("<Data><MSID>BDM1</MSID><MCODE>bdm1</MCODE><MNAME/><SPECS>s2</SPECS><IMAGECODE/><MATERIAL/><MNEMONICCODE/><STOPFLAG>0</STOPFLAG><WHID>BDW1</WHID><CSTORAGE/><ZERO>0</ZERO></Data>");
            Assert.Equal(1, Rows(Mat.GetQuerySqlForMng(query)));
            Assert.Equal(1, Rows(Mat.GetQuerySqlForSelect(query)));
            Assert.Equal(1, Rows(Mat.GetPlanMatQuerySqlForSelect(query)));
            // ZERO 1 instead of 0 takes the plan-material query from 1 row to none.
            Assert.Equal(0, Rows(Mat.GetPlanMatQuerySqlForSelect(Xml(query.OuterXml.Replace("<ZERO>0", "<ZERO>1")))));
            Ok(m.Delete(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            Assert.Null(Scalar("SELECT GUID FROM WM_MATCODE WHERE GUID='" + guid + "'"));
            // Deleting the material also clears its barcode rows.
            Assert.Null(Scalar("SELECT MGUID FROM WM_MATBARCODE WHERE MGUID='" + guid + "'"));
        }

        private static string SupplierXml(string guid, string sid, string skid, string name) =>
            "<Data><GUID>" + guid + "</GUID><SID>" + sid + "</SID><SNAME>" + name + "</SNAME><SHORTNAME/><SKID>" + skid + "</SKID><MNEMONICCODE>bds</MNEMONICCODE><SCHARACTER/><CORPORATION/><PHONE/><FAX/>"
            + "<ADDRESS/><POSTALCODE/><EMAIL/><BUSINESSLICENS/><OPENBANK/><BANKACCOUNTS/><TAXNO/><LINKMAN>Li</LINKMAN><MOBILE/><REMARK/><STOPFLAG>0</STOPFLAG></Data>";

        [Fact]
        public void SupplierIsAddedWithCodeUpdatedFoundAndDeleted()
        {
            SupplierKind sk = new SupplierKind();
            // The kind is added only when missing, so a later run does not stop at the
            // duplicate-code refusal.
            if (Scalar("SELECT SKID FROM WM_SUPPLIERKIND WHERE SKID='BDSK'") == null)
                Ok(sk.Add(Xml("<Data><ID>BDSK</ID><NAME>BD suppliers</NAME><PID>-1</PID><REMARK/></Data>")));
            Supplier s = new Supplier();
            OperateResult added = s.Add(Xml(SupplierXml("", "", "BDSK", "BD supplier 1")));
            Ok(added);
            string guid = Guid("WM_SUPPLIER", "SNAME='BD supplier 1'");
            // An empty SID lets Add make one that starts with the kind code BDSK.
            Assert.StartsWith("BDSK", Convert.ToString(Scalar("SELECT SID FROM WM_SUPPLIER WHERE GUID='" + guid + "'")));
            string sid = Convert.ToString(Scalar("SELECT SID FROM WM_SUPPLIER WHERE GUID='" + guid + "'"));
            Ok(s.Update(Xml(SupplierXml(guid, sid, "BDSK", "BD supplier one"))));
            Assert.NotNull(Ok(s.Get(Xml("<Data><GUID>" + guid + "</GUID></Data>"))).SelectSingleNode("//R[SNAME='BD supplier one']"));
            // supplier ONE and li match BD supplier one and Li, so both builders match on part of
            // the text and regardless of case.
            XmlDocument query = Xml("<Data><SKID>BDSK</SKID><SID/><SNAME>supplier ONE</SNAME><MNEMONICCODE/><LINKMAN>li</LINKMAN><STOPFLAG>2</STOPFLAG></Data>");
            Assert.Equal(1, Rows(Sup.GetQuerySqlForMng(query)));
            Assert.Equal(1, Rows(Sup.GetQuerySqlForSelect(query)));
            Ok(s.Delete(Xml("<Data><GUID>" + guid + "</GUID></Data>")));
            Assert.Null(Scalar("SELECT GUID FROM WM_SUPPLIER WHERE GUID='" + guid + "'"));
        }

        /// <summary>
        /// Import refuses a sheet whose first row differs from these 33 titles, as the changed
        /// fourth title further down shows. MatRow lists its values in the same order.
        /// </summary>
        private static readonly string[] MatTitles = { "物料编码", "物料名称", "助记码", "规格型号", "材质", "图号", "主设备GUID", "主设备编码", "主设备名称", "主设备型号", "主计量单位",
            "主计量单位显示精度", "辅助计量单位", "辅助计量单位显示精度", "换算率", "默认仓库/库位", "ABC分类", "物料计价方法", "当前计划价", "单价显示精度", "采购周期", "税率", "备注",
            "是否控制库存", "库存上限", "库存下限", "安全库存量", "是否采用保质期管理", "保质期天数", "是否采用批次管理", "是否采用库龄管理", "是否通用物料", "是否停用" };

        /// <summary>A sheet as the host reads it: the first row's titles as columns, then the rows, an empty cell as DBNull.</summary>
        private static System.Data.DataTable Sheet(string[] titles, params string[][] rows)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            foreach (string title in titles) dt.Columns.Add(title);
            // Row i fills column i, and empty text becomes DBNull, as a read sheet gives it.
            foreach (string[] row in rows) dt.Rows.Add(Array.ConvertAll(row, f => f == "" ? DBNull.Value : (object)f));
            return dt;
        }

        /// <summary>
        /// Index 0 is the code, 1 the name and 16 the ABC class. Index 23 is 是否控制库存 and 25 is 库存下限,
        /// which the lower-bound case sets.
        /// </summary>
        private static string[] MatRow(string code, string name, string abc) =>
            new[] { code, name, "", "S", "", "", "", "", "", "", "个", "2", "", "", "", "", abc, "1", "", "2", "", "0.17", "", "0", "", "", "", "0", "", "0", "0", "0", "0" };

        [Fact]
        public void MaterialsAreImportedFromASheet()
        {
            Sort("BDI1");
            string log;
            // With mode 0, rows whose code already exists are skipped and logged; mode 1, used
            // below, overwrites them.
            Ok(Mat.Import("BDI1", 0, Sheet(MatTitles, MatRow("BDI-1", "BD import 1", "A"), MatRow("BDI-2", "BD import 2", "B")), out log));
            // The summary reads total 2, imported 2, failed 0. Row problems go into the log, not
            // into ERROR.
            Assert.True(log.Contains("共2条，导入成功2条，失败0条"), log);
            Assert.Equal("BD import 2", Scalar("SELECT MNAME FROM WM_MATCODE WHERE MCODE='BDI-2' AND MSID='BDI1'"));
            // stock control with only a lower bound is imported
            string[] lowOnly = MatRow("BDI-6", "BD import 6", "A");
            // Index 23 turns stock control on and index 25 sets the lower bound to 5, leaving the
            // upper bound empty.
            lowOnly[23] = "1";
            lowOnly[25] = "5";
            Ok(Mat.Import("BDI1", 0, Sheet(MatTitles, lowOnly), out log));
            Assert.True(log.Contains("共1条，导入成功1条，失败0条"), log);
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT LBOUND FROM WM_MATCODE WHERE MCODE='BDI-6' AND CTRLFLAG=1")));
        }

        [Fact]
        public void MaterialImportChecksTitlesRowsAndRepeats()
        {
            Sort("BDI2");
            string log;
            string[] titles = (string[])MatTitles.Clone();
            // Renaming the fourth title from 规格型号 to 规格 is enough to refuse the whole sheet.
            titles[3] = "规格";
            Refused(Mat.Import("BDI2", 0, Sheet(titles, MatRow("BDI-3", "x", "A")), out log), "工作表的第一行标题必须按照");
            Refused(Mat.Import("BD-NONE", 0, Sheet(MatTitles, MatRow("BDI-3", "x", "A")), out log), "所属分类已不存在。");
            Ok(Mat.Import("BDI2", 0, Sheet(MatTitles, MatRow("BDI-3", "BD import 3", "A")), out log));
            // All three rows fail for different reasons: bdi-3 repeats BDI-3 in another case, row
            // 2 has an empty name (DBNull), and row 3 has ABC class D. Log row numbers count data
            // rows from 1. The result still has no ERROR.
            Ok(Mat.Import("BDI2", 0, Sheet(MatTitles, MatRow("bdi-3", "BD skipped", "A"), MatRow("BDI-4", "", "A"), MatRow("BDI-5", "BD five", "D")), out log));
            Assert.Contains("共3条，导入成功0条，失败3条", log);
            Assert.Contains("第1行[物料编码]列的值已存在，被跳过", log);
            Assert.Contains("第2行[物料名称]列不能为空", log);
            Assert.Contains("第3行[ABC分类]列必须输入A/B/C", log);
            // Mode 1 overwrites the existing BDI-3 even though the sheet spells it bdi-3.
            Ok(Mat.Import("BDI2", 1, Sheet(MatTitles, MatRow("bdi-3", "BD overwritten", "B")), out log));
            Assert.Contains("导入成功1条", log);
            Assert.Equal("BD overwritten", Scalar("SELECT MNAME FROM WM_MATCODE WHERE MCODE='BDI-3'"));
        }

        private static readonly string[] SupTitles = { "供应商编码", "供应商名称", "供应商简称", "助记码", "供应商地址", "企业性质", "企业法人", "营业执照", "开户银行", "银行帐号", "税务证号", "联系人", "邮编", "电子邮件", "电话", "移动电话", "传真", "备注" };

        /// <summary>
        /// Eighteen values in SupTitles order; Wang fills the twelfth title, 联系人.
        /// </summary>
        private static string[] SupRow(string sid, string name) => new[] { sid, name, "", "", "", "", "", "", "", "", "", "Wang", "", "", "", "", "", "" };

        [Fact]
        public void SuppliersAreImportedFromASheetSkippingOrOverwritingRepeats()
        {
            if (Scalar("SELECT SKID FROM WM_SUPPLIERKIND WHERE SKID='BDSI'") == null)
                Ok(new SupplierKind().Add(Xml("<Data><ID>BDSI</ID><NAME>BD imported</NAME><PID>-1</PID><REMARK/></Data>")));
            string log;
            // Rows 1 and 2 are imported. Row 3 repeats row 1's code in another case within the
            // same sheet and is skipped, and row 4 has no name: 4 rows, 2 imported, 2 failed.
            Ok(Sup.Import("BDSI", 0, Sheet(SupTitles, SupRow("BDSI-1", "BD imp 1"), SupRow("BDSI-2", "BD imp 2"), SupRow("bdsi-1", "BD again"), SupRow("BDSI-3", "")), out log));
            Assert.Contains("共4条，导入成功2条，失败2条", log);
            Assert.Contains("第3行[供应商编码]列的值已存在，被跳过", log);
            Assert.Contains("第4行[供应商名称]列不能为空", log);
            // Mode 1 overwrites BDSI-2's name from a row spelled bdsi-2.
            Ok(Sup.Import("BDSI", 1, Sheet(SupTitles, SupRow("bdsi-2", "BD imp two")), out log));
            Assert.Equal("BD imp two", Scalar("SELECT SNAME FROM WM_SUPPLIER WHERE SID='BDSI-2'"));
            // Correct titles in the wrong order are refused too, even with no rows.
            Refused(Sup.Import("BDSI", 0, Sheet(new[] { "供应商名称", "供应商编码" }), out log), "工作表的第一行标题必须按照");
        }

        [Fact]
        public void MaterialsAreMergedWithTheirStockAndMovedToAnotherSort()
        {
            // kept survives the merge and merged is removed; both hold the GUIDs that Material
            // returns.
            string kept = Material("BDMG-1", "BDMG"), merged = Material("BDMG-2", "BDMG");
            // In BDW1, kept has N1 2, FM 20, FP1 10 and merged has N1 3, FM 45, FP1 15. After the
            // merge, kept's row reads 5/65/13: N1 is 2+3, FM is 20+45, and FP1 is 65/5. The price
            // is worked out again from the sums, not added.
            Execute("INSERT INTO WM_MATSTOCK(MGUID,WHID,MCODE,N1,FM,FP1) VALUES('" + kept + "','BDW1','BDMG-1',2,20,10),('" + merged + "','BDW1','BDMG-2',3,45,15)");
            // Both detail rows share warehouse, empty position and empty batch, so they become one
            // row of 5.
            Execute("INSERT INTO WM_MATSTOCKDETAIL(MGUID,WHID,WHPOSID,MATBATCH,N1,N0) VALUES('" + kept + "','BDW1',NULL,'',2,2),('" + merged + "','BDW1',NULL,'',3,3)");
            Execute("INSERT INTO WM_MATBARCODE(MGUID,BARCODE) VALUES('" + merged + "','BD-MGBAR')");
            // This bill line points at merged and must be repointed to kept, code included.
            UsedByABill("BDMGLINE", merged, "", "", "", "BDW1");
            Ok(new Material().MergeMats(Xml("<Data><MGUID>" + kept + "</MGUID><MERGING>" + merged + "</MERGING></Data>")));
            Assert.Null(Scalar("SELECT GUID FROM WM_MATCODE WHERE GUID='" + merged + "'"));
            Assert.Equal("5/65/13", Scalar("SELECT CONCAT(N1,'/',FM,'/',FP1) FROM WM_MATSTOCK WHERE MGUID='" + kept + "' AND WHID='BDW1'"));
            // CSTORAGE holds the merged total, 5.
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT CSTORAGE FROM WM_MATCODE WHERE GUID='" + kept + "'")));
            Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT SUM(N1) FROM WM_MATSTOCKDETAIL WHERE MGUID='" + kept + "'")));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_MATSTOCKDETAIL WHERE MGUID IN ('" + kept + "','" + merged + "')")));
            Assert.Equal(kept, Scalar("SELECT MGUID FROM WM_MATBARCODE WHERE BARCODE='BD-MGBAR'"));
            Assert.Equal(kept + " BDMG-1", Scalar("SELECT CONCAT(MGUID,' ',MCODE) FROM WM_IOBILLDETAIL WHERE GUID='BDMGLINE'"));
            string plan = Material("BDMG-3", "BDMG"), box = Material("BDMG-4", "BDMG");
            // PRICEPLAN 3 on one material and a different main unit on the other set up the two
            // refused merges below.
            Execute("UPDATE WM_MATCODE SET PRICEPLAN=3 WHERE GUID='" + plan + "'");
            Execute("UPDATE WM_MATCODE SET MAINUNIT='箱' WHERE GUID='" + box + "'");
            Refused(new Material().MergeMats(Xml("<Data><MGUID>" + kept + "</MGUID><MERGING>" + plan + "</MERGING></Data>")), "物料[BDMG-3]的计价方式为计划成本法，不能进行合并。");
            Refused(new Material().MergeMats(Xml("<Data><MGUID>" + kept + "</MGUID><MERGING>" + box + "</MERGING></Data>")), "待合并物料[BDMG-4]的主计量单位必须和合并后的物料一致。");
            Sort("BDMG2");
            // MoveMats changes only the sort of kept. An unknown sort is refused with the same
            // message as in the import.
            Ok(new Material().MoveMats(Xml("<Data><MSID>BDMG2</MSID><MOVING>" + kept + "</MOVING></Data>")));
            Assert.Equal("BDMG2", Scalar("SELECT MSID FROM WM_MATCODE WHERE GUID='" + kept + "'"));
            Refused(new Material().MoveMats(Xml("<Data><MSID>BD-NONE</MSID><MOVING>" + kept + "</MOVING></Data>")), "所属分类已不存在。");
        }

        /// <summary>A stock bill line that uses the given material, supplier, charge sort, project and warehouse.</summary>
        private static void UsedByABill(string line, string mguid, string sguid, string csid, string pid, string whid) =>
            Execute("INSERT INTO WM_IOBILLDETAIL(GUID,MGUID,SGUID,CSID,PID,WHID) VALUES('" + line + "','" + mguid + "','" + sguid + "','" + csid + "','" + pid + "','" + whid + "')");

        /// <summary>Sets a system parameter; returns its old value.</summary>
        private static string SetParameter(string spid, string value)
        {
            // An unknown SPID reads back as empty, and the UPDATE then changes nothing.
            string old = Convert.ToString(Scalar("SELECT SPVALUE FROM WM_SYSPARAMETER WHERE SPID='" + spid + "'"));
            Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='" + value + "' WHERE SPID='" + spid + "'");
            return old;
        }

        [Fact]
        public void PositionsFollowTheirParentsStateAndFreezingBlocksStockWork()
        {
            WH wh = new WH();
            string store = Guid("WM_WAREHOUSE", "WHID='" + Warehouse("BDW5") + "'");
            // PARENT takes the parent's GUID: the store's for a first-level position, a position's
            // for one below it.
            string Position(string id, string parent, string stop) => "<Data><ID>" + id + "</ID><NAME>" + id + " pos</NAME><PARENT>" + parent + "</PARENT><REMARK/><STOPFLAG>" + stop + "</STOPFLAG></Data>";
            // The old value is kept so the finally block can restore it whatever the asserts do.
            // With 0, AddPosition is refused.
            string used = SetParameter("WAREHOUSEPOSITIONUSED", "0");
            Refused(wh.AddPosition(Xml(Position("BDW5-01", store, "0"))), "系统当前设置为不能创建库位，请修改对应的系统参数。");
            SetParameter("WAREHOUSEPOSITIONUSED", "1");
            try
            {
                Ok(wh.AddPosition(Xml(Position("BDW5-01", store, "0"))));
                string pos = Guid("WM_WAREHOUSE", "WHID='BDW5-01'");
                Ok(wh.AddPosition(Xml(Position("BDW5-0101", pos, "0"))));
                string leaf = Guid("WM_WAREHOUSE", "WHID='BDW5-0101'");
                Refused(wh.AddPosition(Xml(Position("BDW5-0101", pos, "0"))), "该编号已存在。");
                // Disabling BDW5-01 returns 2 in CUSTOMERINFO and puts its child BDW5-0101 in
                // STATE 1.
                Assert.Equal("2", wh.UpdatePosition(Xml(Position("BDW5-01", store, "1").Replace("<Data>", "<Data><GUID>" + pos + "</GUID>"))).CUSTOMERINFO);
                Assert.Equal(1, Convert.ToInt32(Scalar("SELECT STATE FROM WM_WAREHOUSE WHERE GUID='" + leaf + "'")));
                Refused(wh.AddPosition(Xml(Position("BDW5-0102", pos, "0"))), "上级仓位已被禁用，禁止创建子库位。");
                // Enabling the child returns 1 and puts its parent back in STATE 0, so a state
                // change reaches both up and down.
                Assert.Equal("1", wh.UpdatePosition(Xml(Position("BDW5-0101", pos, "0").Replace("<Data>", "<Data><GUID>" + leaf + "</GUID>"))).CUSTOMERINFO);
                Assert.Equal(0, Convert.ToInt32(Scalar("SELECT STATE FROM WM_WAREHOUSE WHERE GUID='" + pos + "'")));
                Refused(wh.Delete(Xml("<Data><GUID>" + pos + "</GUID></Data>")), "该节点下包含子节点，请先删除。");
            }
            finally
            {
                SetParameter("WAREHOUSEPOSITIONUSED", used);
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Each call gets its own connection and transaction and is committed only if it
            // returns. When it throws, Commit is skipped and the exception reaches Assert.Throws.
            void Run(Action<DbTransaction> call)
            {
                using (DbConnection conn = db.CreateConnection()) { conn.Open(); DbTransaction tran = conn.BeginTransaction(); call(tran); tran.Commit(); }
            }
            Run(tran => WH.CheckStateAndRight("BDW5", true, db, tran));
            // Freezing BDW5 also sets its position BDW5-0101 to STATE 2; UnFreeze sets it back to
            // 0.
            Run(tran => WH.Freeze("BDW5", db, tran));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT STATE FROM WM_WAREHOUSE WHERE WHID='BDW5-0101'")));
            // Once frozen, the warehouse fails the check called with false and refuses Update;
            // before freezing, the check called with true passed.
            Assert.Equal("仓库状态为禁用或冻结，暂时不能使用。", Assert.Throws<Exception>(() => Run(tran => WH.CheckStateAndRight("BDW5", false, db, tran))).Message);
            Refused(wh.Update(Xml(WarehouseXml(store, "BDW5", "BDW5 store", "0"))), "该仓库正在盘点，禁止修改");
            Run(tran => WH.UnFreeze("BDW5", db, tran));
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT STATE FROM WM_WAREHOUSE WHERE WHID='BDW5-0101'")));
            // Replacing User with SOMEONE makes another person custodian, and the rights check
            // then refuses the test's user.
            Ok(wh.Add(Xml(WarehouseXml("", "BDW7", "BD store 7", "0").Replace(User, "SOMEONE"))));
            Assert.Equal("您没有权限办理此仓库的出入库业务。", Assert.Throws<Exception>(() => Run(tran => WH.CheckStateAndRight("BDW7", true, db, tran))).Message);
            Assert.Equal("出入库仓库已不存在。", Assert.Throws<Exception>(() => Run(tran => WH.CheckStateAndRight("BD-NONE", true, db, tran))).Message);
            // A single bill line on BDW7 is enough to block its deletion.
            UsedByABill("BDUSEDW", "", "", "", "", "BDW7");
            Refused(wh.Delete(Xml("<Data><GUID>" + Guid("WM_WAREHOUSE", "WHID='BDW7'") + "</GUID></Data>")), "该仓库/库位被使用，不能删除。");
        }

        [Fact]
        public void SortsRefuseDuplicatesAndDeletesOfUsedNodes()
        {
            MaterialSort ms = new MaterialSort();
            Sort("BDT1");
            // Both the code and the name must be new: the second add fails on the name alone.
            Refused(ms.Add(Xml("<Data><ID>BDT1</ID><NAME>other</NAME><PID>-1</PID><REMARK/></Data>")), "该分类编号已存在。");
            Refused(ms.Add(Xml("<Data><ID>BDT2</ID><NAME>BDT1 sort</NAME><PID>-1</PID><REMARK/></Data>")), "该分类名称已存在。");
            Refused(ms.Add(Xml("<Data><ID>BDT2</ID><NAME>BDT2 sort</NAME><PID>BD-NONE</PID><REMARK/></Data>")), "上级分类已不存在。");
            Ok(ms.Add(Xml("<Data><ID>BDT101</ID><NAME>BDT101 sort</NAME><PID>BDT1</PID><REMARK/></Data>")));
            Refused(ms.Delete(Xml("<Data><MSID>BDT1</MSID></Data>")), "该分类下包含子分类，请先删除。");
            // BDT1 now has a child, so it is not a last-level sort and takes no material.
            Refused(new Material().Add(Xml(MatXml("", "BDT-X", "BDT1"))), "添加物料时必须选择最末级分类。");
            Material("BDT-1", "BDT101");
            // With a material in it, BDT101 can neither be deleted nor take a child sort.
            Refused(ms.Delete(Xml("<Data><MSID>BDT101</MSID></Data>")), "该分类下存在物料，不能删除。");
            Refused(ms.Add(Xml("<Data><ID>BDT10101</ID><NAME>BDT10101 sort</NAME><PID>BDT101</PID><REMARK/></Data>")), "此分类下已有物料，不能再创建子分类。");

            SupplierKind sk = new SupplierKind();
            Ok(sk.Add(Xml("<Data><ID>BDK3</ID><NAME>BD kind 3</NAME><PID>-1</PID><REMARK/></Data>")));
            Ok(sk.Add(Xml("<Data><ID>BDK301</ID><NAME>BD kind 3.1</NAME><PID>BDK3</PID><REMARK/></Data>")));
            Refused(sk.Add(Xml("<Data><ID>BDK301</ID><NAME>BD kind x</NAME><PID>BDK3</PID><REMARK/></Data>")), "该分类编号已存在。");
            Refused(sk.Delete(Xml("<Data><SKID>BDK3</SKID></Data>")), "该分类下包含子分类，请先删除。");
            // Suppliers follow the same rule: only a last-level kind such as BDK301 takes one.
            Refused(new Supplier().Add(Xml(SupplierXml("", "BDS-X", "BDK3", "BD x"))), "添加供应商时必须选择最末级分类。");
            Ok(new Supplier().Add(Xml(SupplierXml("", "BDS-3", "BDK301", "BD supplier 3"))));
            Refused(sk.Delete(Xml("<Data><SKID>BDK301</SKID></Data>")), "该分类下存在供应商，不能删除。");

            ChargeSort cs = new ChargeSort();
            Ok(cs.Add(Xml("<Data><ID>BDC2</ID><PARENT>-1</PARENT><NAME>BD charge 2</NAME><ISPROJECT>0</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            Ok(cs.Add(Xml("<Data><ID>BDC201</ID><PARENT>BDC2</PARENT><NAME>BD charge 2.1</NAME><ISPROJECT>0</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            Refused(cs.Delete(Xml("<Data><ID>BDC2</ID></Data>")), "该类型下包含子类型，请先删除。");
            // Stopping BDC2 returns 2 and stops its child BDC201 as well.
            Assert.Equal("2", cs.Update(Xml("<Data><CSID>BDC2</CSID><PARENT>-1</PARENT><NAME>BD charge 2</NAME><ISPROJECT>0</ISPROJECT><REMARK/><STOPFLAG>1</STOPFLAG></Data>")).CUSTOMERINFO);
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT STOPFLAG FROM WM_CHARGESORT WHERE CSID='BDC201'")));
            UsedByABill("BDUSEDC", "", "", "BDC201", "", "");
            // Once a bill line uses it, BDC201 can neither be deleted nor take a child type.
            Refused(cs.Delete(Xml("<Data><ID>BDC201</ID></Data>")), "该数据已被使用，不能删除。");
            Refused(cs.Add(Xml("<Data><ID>BDC20101</ID><PARENT>BDC201</PARENT><NAME>BD charge x</NAME><ISPROJECT>0</ISPROJECT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")), "上级费用类型已被使用，不能新增子类别。");
        }

        [Fact]
        public void UsedMaterialsSuppliersAndProjectsAreKept()
        {
            string mguid = Material("BDU-1", "BDU"), sguid = Supplier("BDU-S1");
            Ok(new Project().Add(Xml("<Data><PID>BDU-P1</PID><PNAME>BD used project</PNAME><STOPFLAG>0</STOPFLAG></Data>")));
            // Project codes are compared regardless of case.
            Refused(new Project().Add(Xml("<Data><PID>bdu-p1</PID><PNAME>again</PNAME><STOPFLAG>0</STOPFLAG></Data>")), "该项目编号已存在。");
            Refused(new Project().Update(Xml("<Data><PID>BDU-NONE</PID><PNAME>x</PNAME><STOPFLAG>0</STOPFLAG></Data>")), "您更改的记录已不存在。");
            UsedByABill("BDUSEDM", mguid, sguid, "", "BDU-P1", "");
            Material m = new Material();
            // With the bill line in place, the material reports 1 in CUSTOMERINFO1, against 0 for
            // an unused one.
            Assert.Equal("1", m.Get(Xml("<Data><GUID>" + mguid + "</GUID></Data>")).CUSTOMERINFO1);
            // Once used, the main unit cannot change, the code cannot be reused in any case, and
            // the material, supplier and project cannot be deleted. The supplier message quotes
            // the supplier's name.
            Refused(m.Update(Xml(MatXml(mguid, "BDU-1", "BDU").Replace("<MAINUNIT>个", "<MAINUNIT>箱"))), "物料已被使用，主计量单位字段不能更新。");
            Refused(m.Add(Xml(MatXml("", "bdu-1", "BDU"))), "物料编码已存在。");
            Refused(m.Delete(Xml("<Data><GUID>" + mguid + "</GUID></Data>")), "物料[BDU-1]已被使用，未能删除。");
            Refused(new Supplier().Delete(Xml("<Data><GUID>" + sguid + "</GUID></Data>")), "记录[BDU-S1 Ltd]已被使用，未能删除。");
            Refused(new Project().Delete(Xml("<Data><PID>BDU-P1</PID></Data>")), "该数据已被使用，不能删除。");
            // the same name and specification (any case) is reported, not added, when duplicates are checked
            Ok(m.Add(Xml(MatXml("", "BDU-3", "BDU"))));
            // BDU-2 is sent with cf 0 and the name bd MAT bdu-3, which equals BDU-3's name BD mat
            // BDU-3 apart from case, with the same SPECS S1. Add succeeds, names BDU-3 in
            // CUSTOMERINFO1 and writes no BDU-2 row.
            OperateResult twin = m.Add(Xml(MatXml("", "BDU-2", "BDU", cf: "0").Replace("BD mat BDU-2", "bd MAT bdu-3")));
            Ok(twin);
            Assert.Equal("BDU-3", twin.CUSTOMERINFO1);
            Assert.Null(Scalar("SELECT GUID FROM WM_MATCODE WHERE MCODE='BDU-2'"));
        }
    }
}
