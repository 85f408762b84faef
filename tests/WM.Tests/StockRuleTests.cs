/*
 * Confirms stock bills through the shared Proxy and reads back WM_MATSTOCK and WM_MATSTOCKDETAIL
 * to check three stock rules. The first is stock kept per position and batch, which needs the
 * WAREHOUSEPOSITIONUSED parameter switched on and then reset in a finally block. The second is
 * quantities held in both the main and the auxiliary unit. The third is plan-priced material,
 * whose money is split into plan money PM and difference money DM.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Xunit;

namespace WM.Tests
{
    /// <summary>Stock by position and batch, in two units, and plan price money.</summary>
    public class StockRuleTests : StockTest
    {
        [Fact]
        public void StockIsKeptByPositionAndBatch()
        {
            Started();
            string m = Material("ST-POS", "ST");
            // This parameter is shared database state, so the finally block sets it back to '0'
            // even when an assert fails.
            Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='1' WHERE SPID='WAREHOUSEPOSITIONUSED'");
            try
            {
                // Positions go under a warehouse of their own, which must hold no stock yet.
                if (Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='ST-P1'") == null)
                    Ok(new Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Warehouse().AddPosition(Xml("<Data><ID>ST-P1</ID><NAME>ST shelf</NAME><PARENT>" + Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='" + Warehouse("ST-W2") + "'") + "</PARENT><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
                // Two lines go to position ST-P1: batch b1 with 5 at price 2 (money 10) and batch
                // B2 with 3 at price 2 (money 6). The warehouse row is then 8 units, money 16,
                // average 2.
                Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 5, 2, 10, "ST-W2", "ST-P1", "b1") + Line(m, 3, 2, 6, "ST-W2", "ST-P1", "B2"), "<BILLID>ST-POS-IN</BILLID>", "ST-W2"))));
                Assert.Equal("8|16|2", StockRow(m, "ST-W2"));
                Assert.Equal(5.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHPOSID='ST-P1' AND MATBATCH='b1'")));
                // The warehouse holds 8, but batch B2 only 3.
                Assert.Equal("第1行物料出库数量不能超出库存数量。", Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 2, 8, "ST-W2", "ST-P1", "B2"), "<BILLID>ST-POS-OUT1</BILLID>", "ST-W2"))).ERROR);
                // The line names batch "b2" in lower case, yet the next asserts show B2 emptied,
                // so the batch match here does not tell case apart.
                Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 3, 2, 6, "ST-W2", "ST-P1", "b2"), "<BILLID>ST-POS-OUT2</BILLID>", "ST-W2"))));
                // 8 − 3 = 5 units and 16 − 6 = 10 money; the average price stays 2.
                Assert.Equal("5|10|2", StockRow(m, "ST-W2"));
                Assert.Equal(0.0, Convert.ToDouble(Scalar("SELECT N1 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "' AND WHPOSID='ST-P1' AND MATBATCH='B2'")));
                // WHPOSID is given as the position's name here, not its ID, and both check flags
                // ask for rows split by position and batch.
                XmlDocument byPosition = Ok(Proxy.StockQuery(Xml("<Data><MCODE>ST-POS</MCODE><WHID>ST-W2</WHID><WHPOSIDCHECK>1</WHPOSIDCHECK><MATBATCHCHECK>1</MATBATCHCHECK><WHPOSID>ST shelf</WHPOSID><GROUP>2</GROUP></Data>")));
                Assert.Equal("5", byPosition.SelectSingleNode("//R[WHPOSNAME='ST shelf' and MATBATCH='b1']/N1").InnerText);
                // The emptied batch B2 no longer appears in the query result.
                Assert.Null(byPosition.SelectSingleNode("//R[MATBATCH='B2']"));
                // Naming the warehouse itself as the position is refused, because a line may only
                // use a position at the lowest level.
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
            // CONV=10 sets 10 auxiliary units to 1 main unit for this material.
            Execute("UPDATE WM_MATCODE SET ASSUNIT='支', CONV=10 WHERE GUID='" + m + "'");
            // UNITFLAG 0 means N is counted in the auxiliary unit.
            string aux = "<R><MGUID>" + m + "</MGUID><UNITFLAG>0</UNITFLAG><N>{0}</N><P>{1}</P><M>{2}</M><WHID>" + WH + "</WHID><WHPOSID/><MATBATCH/></R>";
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, string.Format(aux, 30, 2, 60), "<BILLID>ST-AUX-IN</BILLID>"))));
            // 30 auxiliary units / 10 = 3 main units, money 60, so the main-unit price is 60 / 3 =
            // 20.
            Assert.Equal("3|60|20", StockRow(m));
            Assert.Equal(30.0, Convert.ToDouble(Scalar("SELECT N0 FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            // 5 auxiliary units are 0.5 main units at money 10, leaving 2.5 units, money 50, price
            // 20.
            OperateResult outBill = Passed(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, string.Format(aux, 5, 2, 10), "<BILLID>ST-AUX-OUT</BILLID>"))));
            Assert.Equal("2.5|50|20", StockRow(m));
            Assert.Equal(25.0, Convert.ToDouble(Scalar("SELECT N0 FROM WM_MATSTOCKDETAIL WHERE MGUID='" + m + "'")));
            // Undoing the out bill puts back both units: main 3 and auxiliary 30.
            Ok(Undo(30, outBill));
            Assert.Equal("3|60|20", StockRow(m));
        }

        [Fact]
        public void PlanPricedMaterialCarriesPlanAndDifferenceMoney()
        {
            Started();
            // The asserts below expect a plan price of 4 per unit for this material.
            string m = Material("ST-PLAN", "ST", 4);
            Ok(Proxy.Confirm(Xml(Bill(31, OtherType(0), Today, 1, Line(m, 10, 5, 50), "<BILLID>ST-PLAN-IN</BILLID>"))));
            // 10 units at price 5 give money 50: PM = 10 × 4 = 40 and DM = 50 − 40 = 10.
            Assert.Equal("40|10", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_IOBILLDETAIL WHERE BILLID='ST-PLAN-IN'")));
            Assert.Equal("40|10", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
            Ok(Proxy.Confirm(Xml(Bill(30, OtherType(1), Today, 1, Line(m, 4, 5, 20), "<BILLID>ST-PLAN-OUT</BILLID>"))));
            // Taking out 4 of 10 units takes 4 × 4 = 16 plan money and 4/10 of the difference, 10
            // × 0.4 = 4.
            Assert.Equal("16|4", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_IOBILLDETAIL WHERE BILLID='ST-PLAN-OUT'")));
            // What remains is 40 − 16 = 24 and 10 − 4 = 6.
            Assert.Equal("24|6", Convert.ToString(Scalar("SELECT CONCAT(PM,'|',DM) FROM WM_MATSTOCK WHERE MGUID='" + m + "'")));
        }
    }
}
