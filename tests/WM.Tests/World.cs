using System;
using System.Xml;
using Solvarix.SyncPlant.MIS.Bll.WM;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;

namespace WM.Tests
{
    /// <summary>
    /// Base data that many jobs need, made the way a user makes it through the host's pages: this
    /// year's monthly periods, the system started on this month, warehouses kept by the signed-in
    /// user, material sorts and materials.
    /// </summary>
    public abstract class WorldTest : DbTest
    {
        public const string User = "USER0000000000000000000000000001";
        protected static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>Creates this year's months and starts the system on the current month, once.</summary>
        protected static void Started()
        {
            if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM WM_SYSSTARTINFO WHERE STATE=1")) > 0) return;
            int year = DateTime.Today.Year;
            Ok(AccountPeriod.Create(Xml("<Data><YEAR>" + year + "</YEAR><UNIT>1</UNIT><STARTDAY>1</STARTDAY></Data>")));
            string apGuid = Convert.ToString(Scalar("SELECT GUID FROM WM_ACCOUNTPERIOD WHERE APYEAR=" + year + " AND BDATE<=NOW() AND EDATE>=CURDATE() ORDER BY BDATE LIMIT 1"));
            Ok(Sys.Initialize(Xml("<Data><APGUID>" + apGuid + "</APGUID></Data>")));
        }

        /// <summary>A warehouse kept by the signed-in user; returns its WHID.</summary>
        protected static string Warehouse(string whid)
        {
            if (Scalar("SELECT GUID FROM WM_WAREHOUSE WHERE WHID='" + whid + "'") == null)
                Ok(new Warehouse().Add(Xml("<Data><ID>" + whid + "</ID><NAME>" + whid + " store</NAME><CUSTODIAN>" + User + "</CUSTODIAN><CUSTODIANNAME>管理员</CUSTODIANNAME><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            return whid;
        }

        /// <summary>A top-level material sort; returns its MSID.</summary>
        protected static string Sort(string msid)
        {
            if (Scalar("SELECT MSID FROM WM_MATSORT WHERE MSID='" + msid + "'") == null)
                Ok(new MaterialSort().Add(Xml("<Data><ID>" + msid + "</ID><NAME>" + msid + " sort</NAME><PID>-1</PID><REMARK/></Data>")));
            return msid;
        }

        /// <summary>A material in the given sort, moving-average priced unless planPrice is given; returns its GUID.</summary>
        protected static string Material(string mcode, string msid, double? planPrice = null)
        {
            object guid = Scalar("SELECT GUID FROM WM_MATCODE WHERE MCODE='" + mcode + "'");
            if (guid != null) return guid.ToString();
            Ok(new Material().Add(Xml("<Data><MCODE>" + mcode + "</MCODE><MNAME>" + mcode + " name</MNAME><MNEMONICCODE/><MSID>" + Sort(msid) + "</MSID>"
                + "<SPECS>S-" + mcode + "</SPECS><MATERIAL/><BARCODE/><IMAGECODE/><EQUIPNAME/><EQUIPMODEL/><MAINUNIT>个</MAINUNIT><ASSUNIT/><AP/><CONV/>"
                + "<WHGUID/><MABC/><PRICEPLAN>" + (planPrice.HasValue ? 3 : 1) + "</PRICEPLAN><PLANP>" + planPrice + "</PLANP><MP>0</MP><PP>0</PP><SOTCKPERIOD/><ADDEDTAX>0.17</ADDEDTAX>"
                + "<REMARK/><UBOUND/><LBOUND/><SBOUND/><CTRLFLAG>0</CTRLFLAG><MASSFLAG>0</MASSFLAG><BATCHFLAG>0</BATCHFLAG><MASSDAYS/><AGEFLAG>0</AGEFLAG>"
                + "<ISCURRENTMAT>0</ISCURRENTMAT><STOPFLAG>0</STOPFLAG><CF/></Data>")));
            return Scalar("SELECT GUID FROM WM_MATCODE WHERE MCODE='" + mcode + "'").ToString();
        }
    

        /// <summary>An other-bill category (0 in, 1 out) without its own numbering; returns its GUID.</summary>
        protected static string OtherType(int ioflag)
        {
            string name = "ST other " + ioflag;
            object guid = Scalar("SELECT GUID FROM WM_OTHERBILLTYPE WHERE TYPENAME='" + name + "'");
            if (guid != null) return guid.ToString();
            return Passed(new Solvarix.SyncPlant.MIS.Bll.WM.SysConfig.OtherBillType().Add(Xml("<Data><Name>" + name + "</Name><Remark/><IOFLAG>" + ioflag + "</IOFLAG><AUTOCODE>0</AUTOCODE><PREFIX/><DATEFORMAT/><CONCAT/><RUNNINGNOLEN/></Data>"))).GUID;
        }

        /// <summary>A supplier in a top-level supplier kind; returns its GUID.</summary>
        protected static string Supplier(string sid)
        {
            if (Scalar("SELECT SKID FROM WM_SUPPLIERKIND WHERE SKID='SK'") == null)
                Ok(new SupplierKind().Add(Xml("<Data><ID>SK</ID><NAME>Suppliers</NAME><PID>-1</PID><REMARK/></Data>")));
            object guid = Scalar("SELECT GUID FROM WM_SUPPLIER WHERE SID='" + sid + "'");
            if (guid != null) return guid.ToString();
            Ok(new Supplier().Add(Xml("<Data><SID>" + sid + "</SID><SNAME>" + sid + " Ltd</SNAME><SHORTNAME/><SKID>SK</SKID><MNEMONICCODE/><SCHARACTER/><CORPORATION/><PHONE/><FAX/>"
                + "<ADDRESS/><POSTALCODE/><EMAIL/><BUSINESSLICENS/><OPENBANK/><BANKACCOUNTS/><TAXNO/><LINKMAN/><MOBILE/><REMARK/><STOPFLAG>0</STOPFLAG></Data>")));
            return Scalar("SELECT GUID FROM WM_SUPPLIER WHERE SID='" + sid + "'").ToString();
        }
    }
}
