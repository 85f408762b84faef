/*
 * Checks system start, bill numbering, company information, other in/out bill types, system
 * parameters, purchase groups and materials-role members against the shared test database. Each
 * test sets up rows with raw SQL, calls a business class with an XML request, and reads the result
 * back through XPath or Scalar. Tests that change shared settings (the TJD numbering rule, the
 * started state, parameters) write fixed values back in finally blocks so that later tests find
 * them unchanged, and the rows they add carry SET prefixes.
 */
using System;
using System.Linq;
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
            // ORDER BY BDATE DESC LIMIT 1 picks the latest period when more than one is flagged
            // current; empty when none is.
            return Convert.ToString(Scalar("SELECT GUID FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1 ORDER BY BDATE DESC LIMIT 1"));
        }

        private static string StartError(string apGuid)
        {
            // Returns only the error text, which is null or empty after a successful start.
            return Sys.Initialize(Xml("<Data><APGUID>" + apGuid + "</APGUID></Data>")).ERROR;
        }

        /// <summary>Sets aside (or brings back) other tests' unconfirmed opening receipts and unpriced materials, which would stop a start.</summary>
        private static void SetAside(bool aside)
        {
            // STATE −9 hides unconfirmed opening receipts (BILLTYPE 0) from the start checks, and
            // the other branch restores exactly those rows; PRICEPLAN −3 hides plan-priced
            // materials with no plan price in the same way.
            Execute(aside ? "UPDATE WM_IOBILL SET STATE=-9 WHERE BILLTYPE=0 AND STATE=0" : "UPDATE WM_IOBILL SET STATE=0 WHERE BILLTYPE=0 AND STATE=-9");
            Execute(aside ? "UPDATE WM_MATCODE SET PRICEPLAN=-3 WHERE PRICEPLAN=3 AND (PLANP=0 OR PLANP IS NULL)" : "UPDATE WM_MATCODE SET PRICEPLAN=3 WHERE PRICEPLAN=-3");
        }

        [Fact]
        public void SystemStartIsRecordedAndNotRepeated()
        {
            Started();
            // After Started(), CurrentState is 1, the same value the next test writes back after a
            // start.
            Assert.Equal(1, Sys.CurrentState);
            // A second start is refused.
            Assert.Equal("系统已经启动。", StartError(Current()));
            XmlDocument info = Ok(Sys.GetStartInfo());
            // The start record carries the display name that DbTest's sign-in uses.
            Assert.NotNull(info.SelectSingleNode("//R[STATE='1' and STARTUSER='管理员' and STARTDATE!='']"));
        }

        [Fact]
        public void SystemStartChecksPlanPricesOpeningReceiptsAndPeriodsThenClosesEarlierOnes()
        {
            Started();
            string apGuid = Current();
            try
            {
                SetAside(true);
                // The state is also cached under WM.SysCurrentState in the application state, so
                // both the start record and the cache must go before CurrentState reads 0.
                Execute("DELETE FROM WM_SYSSTARTINFO");
                HttpContext.Current.Application.Remove("WM.SysCurrentState");
                Assert.Equal(0, Sys.CurrentState);
                // Each bad row is added, its refusal checked and the row removed before the next,
                // so each check is seen alone; here it is a plan-priced material with PLANP 0.
                Execute("INSERT INTO WM_MATCODE(GUID,MCODE,PRICEPLAN,PLANP) VALUES('SET-MP','SET-MP',3,0)");
                Assert.Equal("某些采用计划价的物料未设置计划单价，请检查。", StartError(apGuid));
                Execute("DELETE FROM WM_MATCODE WHERE GUID='SET-MP'");
                // An opening receipt the user left without an acceptor.
                Execute("INSERT INTO WM_IOBILL(GUID,BILLID,BILLTYPE,STATE) VALUES('SET-IO','SET-IO',0,0)");
                Assert.Equal("有期初入库单未确认，请检查。", StartError(apGuid));
                Execute("DELETE FROM WM_IOBILL WHERE GUID='SET-IO'");
                // A 1990 period far before all the others breaks the continuity of period dates.
                Execute("INSERT INTO WM_ACCOUNTPERIOD(GUID,APNAME,APYEAR,BDATE,EDATE,STATE,ISCURRENT) VALUES('SET-AP','1990',1990,'1990-01-01','1990-12-31',0,0)");
                Assert.Equal("会计期间日期设置不连续，请检查。", StartError(apGuid));
                Execute("DELETE FROM WM_ACCOUNTPERIOD WHERE GUID='SET-AP'");

                // With clean data the start succeeds and returns the starting user's name in
                // CUSTOMERINFO.
                OperateResult start = Sys.Initialize(Xml("<Data><APGUID>" + apGuid + "</APGUID></Data>"));
                Ok(start);
                Assert.Equal("管理员", start.CUSTOMERINFO);
                Assert.Equal(1, Sys.CurrentState);
                Assert.Equal(apGuid, Current());
                // Every period before the chosen one is expected to be settled by the start: STATE
                // 1, not current, closed by the same user, so the count of periods that break this
                // is 0.
                Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_ACCOUNTPERIOD WHERE BDATE<(SELECT BDATE FROM WM_ACCOUNTPERIOD WHERE GUID='" + apGuid + "') AND (STATE<>1 OR ISCURRENT<>0 OR CLOSEOFFUSER<>'管理员')")));
            }
            finally
            {
                // Brings back the hidden rows, adds a start record if the start did not happen,
                // and sets the cached state to 1, so later tests see a started system whatever
                // failed above.
                SetAside(false);
                if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_SYSSTARTINFO WHERE STATE=1")) == 0)
                    Execute("INSERT INTO WM_SYSSTARTINFO(STATE,STARTUSER,STARTDATE) VALUES(1,'管理员',NOW())");
                HttpContext.Current.Application["WM.SysCurrentState"] = 1;
            }
        }

        private static void Numbering(string prefix, string dateFormat, string concat, string length)
        {
            // Rewrites the numbering rule of bill type TJD, which numbers the adjustment bills
            // saved below: prefix, date format, separator and running-number length.
            Ok(BillType.Update(Xml("<Data><BILLID>TJD</BILLID><BILLNAME>计划价调整单</BILLNAME><AUTOCODE>1</AUTOCODE><PREFIX>" + prefix + "</PREFIX><DATEFORMAT>"
                + dateFormat + "</DATEFORMAT><CONCAT>" + concat + "</CONCAT><RUNNINGNOLEN>" + length + "</RUNNINGNOLEN></Data>")));
        }

        private static OperateResult SaveAdjustment(string master)
        {
            // A master with a GUID is saved as an update, otherwise as an insert; MATS is empty,
            // so only numbering and update stamps are exercised.
            return new PriceAdjustment().SaveBill(Xml("<Data><CMDTYPE>" + (master.Contains("<GUID>") ? "update" : "insert") + "</CMDTYPE><MASTER>" + master
                + "<ACCOUNTDATE>" + DateTime.Today.ToString("yyyy-MM-dd") + "</ACCOUNTDATE></MASTER><MATS/></Data>"));
        }

        [Fact]
        public void BillNumberingRulesNumberTheNextBillAndStaleSavesAreRefused()
        {
            Started();
            try
            {
                // Prefix SET, date yyMM, separator "/", length 3, so the first bill gets SET +
                // yyMM + "/" + 001 and the next one 002.
                Numbering("SET", "yyMM", "/", "3");
                Assert.NotNull(Ok(BillType.Get()).SelectSingleNode("//R[BILLID='TJD' and PREFIX='SET' and DATEFORMAT='yyMM' and CONCAT='/' and RUNNINGNOLEN='3']"));
                string code = "SET" + DateTime.Today.ToString("yyMM") + "/";
                OperateResult first = SaveAdjustment("<BILLID/>");
                Ok(first);
                Assert.Equal(code + "001", first.CUSTOMERINFO);
                Assert.Equal(code + "002", SaveAdjustment("<BILLID/>").CUSTOMERINFO);
                // The first save's stamp is used twice: the first update succeeds and the second
                // is stale; an unknown GUID gets the missing-bill refusal.
                string master = "<GUID>" + first.GUID + "</GUID><BILLID>" + first.CUSTOMERINFO + "</BILLID><UPDATESTAMP>" + first.UPDATESTAMP + "</UPDATESTAMP>";
                Ok(SaveAdjustment(master));
                Assert.Equal("您保存的单据已被修改，请重新打开。", SaveAdjustment(master).ERROR);
                Assert.Equal("您保存的单据已不存在。", SaveAdjustment(master.Replace(first.GUID, "SET-NONE")).ERROR);
            }
            finally
            {
                // Puts back prefix TJD, yyyyMMdd, "-" and length 4 whatever happened above.
                Numbering("TJD", "yyyyMMdd", "-", "4");
            }
        }

        [Fact]
        public void GeneratedNumbersSkipForeignTailsAndMustFitTheirLength()
        {
            Started();
            try
            {
                // Prefix SETX with no date, no separator and length 1.
                Numbering("SETX", "", "", "1");
                // With SETX7, SETXZ and SETX70 present, the expected next number SETX8 shows that
                // the non-numeric tail Z and the two-digit tail 70 are ignored and only one-digit
                // tails count.
                Execute("INSERT INTO WM_PRICEADJUSTMENT(GUID,BILLID) VALUES('SET-PA1','SETX7'),('SET-PA2','SETXZ'),('SET-PA3','SETX70')");
                Assert.Equal("SETX8", SaveAdjustment("<BILLID/>").CUSTOMERINFO);
                // After SETX9 no one-digit number is left, so automatic numbering fails.
                Execute("INSERT INTO WM_PRICEADJUSTMENT(GUID,BILLID) VALUES('SET-PA4','SETX9')");
                Assert.Equal("设置的流水号长度不足，自动编码失败。", SaveAdjustment("<BILLID/>").ERROR);
            }
            finally
            {
                Numbering("TJD", "yyyyMMdd", "-", "4");
            }
        }

        [Fact]
        public void CompanyInformationIsUpdatedAndReadForTheUsersOrganisation()
        {
            // One valid organisation and one with ISVALID 0.
            Execute("INSERT INTO PUB_GROUPCONFIG(GUID,CNAME,DELFLAG,ISVALID,SHOWORDER) VALUES('SET-ORG','SET Co',0,1,90),('SET-ORG-OFF','SET Old',0,0,91)");
            string[] fields = { "CFULLNAME", "CADDR", "PRINCIPAL", "POSTALCODE", "MAILBOX", "WEBSITE", "LINKPHONE", "FAX", "OPENBANK", "BANKACCOUNTS", "BANKADDR", "TAXNO", "APTITUDE", "CDESC" };
            string request = "<Data><GUID>SET-ORG</GUID>";
            // Each value is its field's lowercase name wrapped in spaces; the reads below expect
            // it without the spaces.
            foreach (string field in fields) request += "<" + field + "> " + field.ToLower() + " </" + field + ">";
            Ok(new CompanyInfo().Update(Xml(request + "</Data>")));
            XmlDocument all = Ok(CompanyInfo.Get(Xml("<Data/>")));
            Assert.NotNull(all.SelectSingleNode("//R[GUID='SET-ORG' and CFULLNAME='cfullname' and TAXNO='taxno' and CDESC='cdesc']"));
            // The invalid organisation is left out of Get.
            Assert.Null(all.SelectSingleNode("//R[GUID='SET-ORG-OFF']"));
            // Signs in as a user of SET-ORG so that GetDefault returns that organisation; the next
            // test's constructor signs in admin again.
            Login.SignIn("SET-USER", "setuser", "Set User", "setuser", "SET-ORG");
            Assert.NotNull(Ok(CompanyInfo.GetDefault(Xml("<Data/>"))).SelectSingleNode("/Root/R[GUID='SET-ORG' and BANKADDR='bankaddr']"));
            Assert.NotNull(Ok(CompanyInfo.GetCompanyInfoNeed(Xml("<Data><GUID>SET-ORG</GUID></Data>"))).SelectSingleNode("//R[CNAME='SET Co' and SHOWORDER='90' and APTITUDE='aptitude']"));
            // GetCompanyInfoNeed returns no row for the invalid organisation.
            Assert.Null(Ok(CompanyInfo.GetCompanyInfoNeed(Xml("<Data><GUID>SET-ORG-OFF</GUID></Data>"))).SelectSingleNode("//R"));
        }

        private static string OtherType(string guid, string ioFlag, string name, string length)
        {
            // With guid null the request has no Guid element, as Add takes it.
            return (guid == null ? "<Data>" : "<Data><Guid>" + guid + "</Guid>") + "<IOFLAG>" + ioFlag + "</IOFLAG><Name>" + name + "</Name><Remark>r</Remark><AUTOCODE>1</AUTOCODE>"
                + "<PREFIX>SO</PREFIX><DATEFORMAT>yyyy</DATEFORMAT><CONCAT>-</CONCAT><RUNNINGNOLEN>" + length + "</RUNNINGNOLEN></Data>";
        }

        [Fact]
        public void OtherBillTypesAreAddedUpdatedAndDeleted()
        {
            OperateResult added = new OtherBillType().Add(Xml(OtherType(null, "0", "SET gift in", "3")));
            Ok(added);
            string guid = added.GUID;
            Assert.NotNull(Ok(OtherBillType.Get()).SelectSingleNode("//R[GUID='" + guid + "' and IOFLAG='0' and PREFIX='SO' and RUNNINGNOLEN='3']"));
            Ok(new OtherBillType().Update(Xml(OtherType(guid, "1", "SET gift out", "4"))));
            Assert.NotNull(Ok(OtherBillType.Get()).SelectSingleNode("//R[GUID='" + guid + "' and IOFLAG='1' and TYPENAME='SET gift out' and RUNNINGNOLEN='4']"));
            // GuidList takes GUIDs separated by commas.
            Ok(OtherBillType.Delete(Xml("<Data><GuidList>" + guid + "</GuidList></Data>")));
            Assert.Null(Ok(OtherBillType.Get()).SelectSingleNode("//R[GUID='" + guid + "']"));
            // The delete is expected to log a row whose message ends with the deleted GUID.
            Assert.NotNull(Scalar("SELECT LOGTYPE FROM SYS_LOG WHERE TABLENAME='WM_OTHERBILLTYPE' AND MESSAGE='删除其它出入库类型" + guid + "'"));
        }

        [Fact]
        public void OtherBillTypeNamesAreUniquePerDirectionAndUsedTypesAreKept()
        {
            Ok(new OtherBillType().Add(Xml(OtherType(null, "0", "SET repair", "3"))));
            // Names are unique per IOFLAG: the same name in direction 0 again is refused, while in
            // direction 1 it is accepted.
            Assert.Equal("该类型已存在。", new OtherBillType().Add(Xml(OtherType(null, "0", "SET repair", "3"))).ERROR);
            string outGuid = new OtherBillType().Add(Xml(OtherType(null, "1", "SET repair", "3"))).GUID;
            string inGuid = Convert.ToString(Scalar("SELECT GUID FROM WM_OTHERBILLTYPE WHERE TYPENAME='SET repair' AND IOFLAG=0"));
            // Moving the out-type to direction 0 clashes with the in-type of the same name.
            Assert.Equal("该类型已存在。", new OtherBillType().Update(Xml(OtherType(outGuid, "0", "SET repair", "3"))).ERROR);
            // An in/out bill (BILLTYPE 31) whose CHILDTYPE points at the in-type marks that type
            // as used.
            Execute("INSERT INTO WM_IOBILL(GUID,BILLID,BILLTYPE,STATE,CHILDTYPE) VALUES('SET-IOC','SET-IOC',31,1,'" + inGuid + "')");
            Assert.Equal("类型：SET repair 已被引用，不能删除。", OtherBillType.Delete(Xml("<Data><GuidList>" + inGuid + "," + outGuid + "</GuidList></Data>")).ERROR);
            // One row remains after the refused call: the used in-type is kept and the unused
            // out-type is deleted.
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_OTHERBILLTYPE WHERE TYPENAME='SET repair'")));
        }

        [Fact]
        public void SystemParametersAreStoredAndReadByTheStaticSettings()
        {
            try
            {
                // An empty value is expected to read back as 0.
                Ok(Parameters.Update(Xml("<Data><REQUISITIONCHECKWHENAPPLY></REQUISITIONCHECKWHENAPPLY></Data>")));
                Assert.Equal(0, Parameters.RequisitionCheckWhenApply);
                // ACTION is not a parameter and must not be stored as a WM_SYSPARAMETER row.
                Ok(Parameters.Update(Xml("<Data><ACTION>save</ACTION><REQUISITIONCHECKWHENAPPLY>1</REQUISITIONCHECKWHENAPPLY></Data>")));
                Assert.Equal(1, Parameters.RequisitionCheckWhenApply);
                Assert.Equal("1", Parameters.Get("RequisitionCheckWhenApply"));
                XmlDocument all = Ok(Parameters.Get());
                Assert.Equal("1", all.SelectSingleNode("/Data/REQUISITIONCHECKWHENAPPLY").InnerText);
                // Get adds SysState, the current start state, beside the stored parameters.
                Assert.Equal(Sys.CurrentState.ToString(), all.SelectSingleNode("/Data/SysState").InnerText);
                Assert.Null(Scalar("SELECT SPID FROM WM_SYSPARAMETER WHERE SPID='ACTION'"));
                Assert.NotNull(Scalar("SELECT LOGTYPE FROM SYS_LOG WHERE TABLENAME='WM_SYSPARAMETER'"));
            }
            finally
            {
                // Writes 0 straight into the table rather than through Update.
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='0' WHERE SPID='REQUISITIONCHECKWHENAPPLY'");
            }
        }

        [Fact]
        public void OverdrawingCannotBeForbiddenWhileStockMoneyIsNegative()
        {
            Started();
            string old = Convert.ToString(Scalar("SELECT SPVALUE FROM WM_SYSPARAMETER WHERE SPID='DELIVERYEXCEEDALLOWED'"));
            try
            {
                Ok(Parameters.Update(Xml("<Data><DELIVERYEXCEEDALLOWED>1</DELIVERYEXCEEDALLOWED></Data>")));
                // A stock row with negative money (FM −5) makes switching overdrawing off refused.
                Execute("INSERT INTO WM_MATSTOCK(MGUID,WHID,N0,FM) VALUES('SET-NEG','SET-WH',-1,-5)");
                Assert.Equal("实时库存存在金额为负的物料，【库存参数-允许超库存出库】选项不能更改。", Parameters.Update(Xml("<Data><DELIVERYEXCEEDALLOWED>0</DELIVERYEXCEEDALLOWED></Data>")).ERROR);
                // The refused update leaves the setting at 1.
                Assert.Equal(1, Parameters.DeliveryExceedAllowed);
            }
            finally
            {
                Execute("DELETE FROM WM_MATSTOCK WHERE MGUID='SET-NEG'");
                // Writes the saved value back straight into the table.
                Execute("UPDATE WM_SYSPARAMETER SET SPVALUE='" + old + "' WHERE SPID='DELIVERYEXCEEDALLOWED'");
            }
        }

        private static string Group(string guid, string pgid, string name)
        {
            // An empty GUID is passed for Add.
            return "<Data><GUID>" + guid + "</GUID><PGID>" + pgid + "</PGID><PGNAME>" + name + "</PGNAME><ORGGUID>SET-ORG</ORGGUID><ORGNAME>SET Co</ORGNAME><PHONE>1</PHONE><FAX>2</FAX><REMARK/></Data>";
        }

        private static string GroupGuid(string pgid)
        {
            return Convert.ToString(Scalar("SELECT GUID FROM WM_PURCHASEGROUP WHERE PGID='" + pgid + "'"));
        }

        private static string Members(params string[] users)
        {
            string xml = "";
            // One R row per user; duplicate users are passed through as given.
            foreach (string user in users) xml += "<R><USERGUID>" + user + "</USERGUID><USERID>" + user.ToLower() + "</USERID><USERNAME>" + user + " name</USERNAME><ORGPATH>/SET</ORGPATH></R>";
            return xml;
        }

        [Fact]
        public void PurchaseGroupsAndTheirMembersAreKept()
        {
            PurchaseGroup groups = new PurchaseGroup();
            Ok(groups.Add(Xml(Group("", "SET-PG1", "Group 1"))));
            Ok(groups.Add(Xml(Group("", "SET-PG2", "Group 2"))));
            string g1 = GroupGuid("SET-PG1"), g2 = GroupGuid("SET-PG2");
            Ok(groups.Update(Xml(Group(g1, "SET-PG1", "Group one"))));
            // Moves g1 after g2, as the following-sibling check shows.
            Ok(groups.Move(Xml("<Data><CURID>" + g1 + "</CURID><REFID>" + g2 + "</REFID></Data>")));
            XmlDocument all = Ok(groups.Get());
            Assert.NotNull(all.SelectSingleNode("//R[GUID='" + g2 + "']/following-sibling::R[GUID='" + g1 + "' and PGNAME='Group one']"));
            // SET-U2 is listed twice, yet two members are expected, so the duplicate is added
            // once.
            Ok(groups.AddMembers(Xml("<Data><GROUPGUID>" + g1 + "</GROUPGUID>" + Members(User, "SET-U2", "SET-U2") + "</Data>")));
            XmlDocument members = Ok(groups.GetMembers(Xml("<Data><GUID>" + g1 + "</GUID></Data>")));
            Assert.Equal(2, members.SelectNodes("//R").Count);
            // GetUserGroup finds g1 for the signed-in user, since User was added to it.
            Assert.NotNull(Ok(groups.GetUserGroup(Xml("<Data/>"))).SelectSingleNode("//R[GUID='" + g1 + "']"));
            // Members are removed first because a group with members cannot be deleted.
            foreach (XmlNode member in members.SelectNodes("//R/GUID"))
                Ok(groups.DeleteMember(Xml("<Data><GUID>" + member.InnerText + "</GUID></Data>")));
            Ok(groups.Delete(Xml("<Data><GUID>" + g1 + "</GUID></Data>")));
            // GroupGuid gives an empty string for a missing row.
            Assert.Equal("", GroupGuid("SET-PG1"));
        }

        [Fact]
        public void PurchaseGroupCodesAreUniqueAndGroupsInUseOrWithMembersAreKept()
        {
            PurchaseGroup groups = new PurchaseGroup();
            Ok(groups.Add(Xml(Group("", "SET-PG3", "Group 3"))));
            Ok(groups.Add(Xml(Group("", "SET-PG4", "Group 4"))));
            string g3 = GroupGuid("SET-PG3"), g4 = GroupGuid("SET-PG4");
            // A duplicate code throws an exception rather than returning an ERROR, on both Add and
            // Update.
            Assert.Equal("采购组编码不能重复。", Assert.Throws<Exception>(() => groups.Add(Xml(Group("", "SET-PG3", "Again")))).Message);
            Assert.Equal("采购组编码不能重复。", Assert.Throws<Exception>(() => groups.Update(Xml(Group(g4, "SET-PG3", "Again")))).Message);
            Ok(groups.AddMembers(Xml("<Data><GROUPGUID>" + g3 + "</GROUPGUID>" + Members("SET-U3") + "</Data>")));
            Assert.Equal("该采购组下已有成员，不能删除。", groups.Delete(Xml("<Data><GUID>" + g3 + "</GUID></Data>")).ERROR);
            // A requirement pointing at g4 marks the group as used.
            Execute("INSERT INTO WM_REQUIREMENT(GUID,PGGUID) VALUES('SET-RQ','" + g4 + "')");
            Assert.Equal("此数据已被使用，不能删除。", groups.Delete(Xml("<Data><GUID>" + g4 + "</GUID></Data>")).ERROR);
            Assert.Equal("移动的采购组已不存在。", groups.Move(Xml("<Data><CURID>SET-NONE</CURID><REFID>" + g3 + "</REFID></Data>")).ERROR);
            // Both groups survive the refused deletes.
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM WM_PURCHASEGROUP WHERE PGID IN ('SET-PG3','SET-PG4')")));
        }

        [Fact]
        public void MaterialsRoleMembersAreAddedRenamedAndDeleted()
        {
            Ok(new Role().AddMembers(Xml("<Data>" + Members("SET-R1", "SET-R2") + "</Data>")));
            // Adding SET-R1 again with a new name updates its existing row rather than adding a
            // second one.
            Ok(new Role().AddMembers(Xml("<Data>" + Members("SET-R1").Replace("SET-R1 name", "Renamed") + "</Data>")));
            XmlDocument all = Ok(Role.GetMembers());
            Assert.Single(all.SelectNodes("//R[USERGUID='SET-R1']").Cast<XmlNode>());
            // RTYPE 1 is expected on the added member.
            XmlNode first = all.SelectSingleNode("//R[USERGUID='SET-R1' and USERNAME='Renamed' and RTYPE='1']");
            Assert.NotNull(first);
            // Deleting by the row GUID removes only SET-R1.
            Ok(new Role().DeleteMember(Xml("<Data><GUID>" + first.SelectSingleNode("GUID").InnerText + "</GUID></Data>")));
            all = Ok(Role.GetMembers());
            Assert.Null(all.SelectSingleNode("//R[USERGUID='SET-R1']"));
            Assert.NotNull(all.SelectSingleNode("//R[USERGUID='SET-R2' and USERNAME='SET-R2 name']"));
        }
    }
}
