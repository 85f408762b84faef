using System;
using System.Web;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Xunit;

namespace WM.Tests
{
    public class SettingsTests : WorldTest
    {
        private static string Current()
        {
            return Convert.ToString(Scalar("SELECT GUID FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1 ORDER BY BDATE DESC LIMIT 1"));
        }

        private static string StartError(string apGuid)
        {
            return Sys.Initialize(Xml("<Data><APGUID>" + apGuid + "</APGUID></Data>")).ERROR;
        }

        [Fact]
        public void SystemStartIsRecordedAndNotRepeated()
        {
            Started();
            Assert.Equal(1, Sys.CurrentState);
            Assert.Equal("系统已经启动。", StartError(Current()));
            XmlDocument info = Ok(Sys.GetStartInfo());
            Assert.NotNull(info.SelectSingleNode("//R[STATE='1' and STARTUSER='管理员' and STARTDATE!='']"));
        }

        [Fact]
        public void SystemStartChecksPlanPricesOpeningReceiptsAndPeriodsThenClosesEarlierOnes()
        {
            Started();
            string apGuid = Current();
            try
            {
                Execute("DELETE FROM WM_SYSSTARTINFO");
                HttpContext.Current.Application.Remove("WM.SysCurrentState");
                Assert.Equal(0, Sys.CurrentState);
                Execute("INSERT INTO WM_MATCODE(GUID,MCODE,PRICEPLAN,PLANP) VALUES('SET-MP','SET-MP',3,0)");
                Assert.Equal("某些采用计划价的物料未设置计划单价，请检查。", StartError(apGuid));
                Execute("DELETE FROM WM_MATCODE WHERE GUID='SET-MP'");
                // An opening receipt the user left without an acceptor.
                Execute("INSERT INTO WM_IOBILL(GUID,BILLID,BILLTYPE,STATE) VALUES('SET-IO','SET-IO',0,0)");
                Assert.Equal("有期初入库单未确认，请检查。", StartError(apGuid));
                Execute("DELETE FROM WM_IOBILL WHERE GUID='SET-IO'");
                Execute("INSERT INTO WM_ACCOUNTPERIOD(GUID,APNAME,APYEAR,BDATE,EDATE,STATE,ISCURRENT) VALUES('SET-AP','1990',1990,'1990-01-01','1990-12-31',0,0)");
                Assert.Equal("会计期间日期设置不连续，请检查。", StartError(apGuid));
                Execute("DELETE FROM WM_ACCOUNTPERIOD WHERE GUID='SET-AP'");

                OperateResult start = Sys.Initialize(Xml("<Data><APGUID>" + apGuid + "</APGUID></Data>"));
                Ok(start);
                Assert.Equal("管理员", start.CUSTOMERINFO);
                Assert.Equal(1, Sys.CurrentState);
                Assert.Equal(apGuid, Current());
                Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_ACCOUNTPERIOD WHERE BDATE<(SELECT BDATE FROM WM_ACCOUNTPERIOD WHERE GUID='" + apGuid + "') AND (STATE<>1 OR ISCURRENT<>0 OR CLOSEOFFUSER<>'管理员')")));
            }
            finally
            {
                if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_SYSSTARTINFO WHERE STATE=1")) == 0)
                    Execute("INSERT INTO WM_SYSSTARTINFO(STATE,STARTUSER,STARTDATE) VALUES(1,'管理员',NOW())");
                HttpContext.Current.Application["WM.SysCurrentState"] = 1;
            }
        }
    }
}
