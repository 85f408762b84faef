using System.Xml;
using Solvarix.SyncPlant.MIS.Bll.WM;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Xunit;

namespace WM.Tests
{
    public class StartTests : DbTest
    {
        [Fact]
        public void WarehouseIsAddedAndListed()
        {
            Ok(new Warehouse().Add(Xml("<Data><ID>WHS1</ID><NAME>Start store</NAME><CUSTODIAN/><CUSTODIANNAME/><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            XmlDocument all = Ok(Warehouse.GetAll(Xml("<Data/>")));
            Assert.NotNull(all.SelectSingleNode("//R[WHID='WHS1' and WHNAME='Start store']"));
        }

        [Fact]
        public void PurchaseBillNumberingIsReported()
        {
            XmlDocument doc = Ok(new BillProxy().IsAutoCode(Xml("<Data><BILLTYPE>11</BILLTYPE></Data>")));
            Assert.NotNull(doc.SelectSingleNode("//AUTOCODE"));
        }

        [Fact]
        public void StartInfoAnswers()
        {
            Ok(Sys.GetStartInfo());
        }
    }
}
