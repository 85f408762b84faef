/*
 * Reads and updates company records in PUB_GROUPCONFIG in the system database, taking XmlDocument
 * requests and returning OperateResult replies. The read methods consider only rows with DELFLAG 0
 * and ISVALID 1, and they return the rows as XML built by DataSetCast.DataSetToXml with "R" as its
 * name argument. Update writes fourteen editable columns of a single row, found by GUID.
 * Exceptions thrown inside each try block come back as the message in ERROR rather than being
 * thrown, so callers must check ERROR as well as XML or GUID.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Common;
using System;
using System.Data;
using System.Data.Common;

using Solvarix.Common;
using System.Xml;

namespace Solvarix.SyncPlant.MIS.Bll.WM.SysConfig
{
    /// <summary>
    /// 公司信息
    /// </summary>
    public class CompanyInfo
    {
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public static OperateResult Get(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.System);
            try
            {
                // Returns every matching company row, ordered by SHOWORDER.
                string sql = "SELECT GUID,CNAME,CDESC,CFULLNAME,CADDR,PRINCIPAL,POSTALCODE,WEBSITE,MAILBOX,LINKPHONE,FAX,OPENBANK,BANKACCOUNTS,BANKADDR,TAXNO,APTITUDE FROM PUB_GROUPCONFIG WHERE DELFLAG=0 AND ISVALID=1 ORDER BY SHOWORDER";
                DbCommand cmd = db.GetSqlStringCommand(sql);
                DataSet ds = db.ExecuteDataSet(cmd);
                //返回一个dataset
                result.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public static OperateResult GetDefault(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();

            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.System);
                XmlDocument xmlDom1 = new XmlDocument();
                // Uses the first GUID element anywhere in the document that
                // Login.GetDirectSuperiorOrgInfo returns to choose the company.
                xmlDom1 = Login.GetDirectSuperiorOrgInfo();
                XmlNode guidNode = xmlDom1.SelectSingleNode("//GUID");
                // When there is no GUID node, no query runs and the result comes back with neither
                // XML nor ERROR set.
                if (guidNode != null)
                {
                    string sql = "SELECT GUID,CNAME,CDESC,CFULLNAME,CADDR,PRINCIPAL,POSTALCODE,WEBSITE,MAILBOX,LINKPHONE,FAX,OPENBANK,BANKACCOUNTS,BANKADDR,TAXNO,APTITUDE FROM PUB_GROUPCONFIG WHERE DELFLAG=0 AND ISVALID=1 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.System); ;
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guidNode.InnerText);

                    DataSet ds = db.ExecuteDataSet(cmd);
                    //返回一个dataset
                    result.XML = DataSetCast.DataSetToXml(ds, "R");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public OperateResult Update(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.System);
            try
            {
                // All fifteen elements must be present. For a missing one, SelectSingleNode
                // returns null, the InnerText access throws, and the catch reports the error in
                // ERROR before any SQL runs. Values are trimmed, so an element that holds only
                // spaces stores an empty string.
                string GUID = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
                string CFULLNAME = xmlDom.SelectSingleNode("//CFULLNAME").InnerText.Trim();
                string CADDR = xmlDom.SelectSingleNode("//CADDR").InnerText.Trim();
                string PRINCIPAL = xmlDom.SelectSingleNode("//PRINCIPAL").InnerText.Trim();
                string POSTALCODE = xmlDom.SelectSingleNode("//POSTALCODE").InnerText.Trim();
                string MAILBOX = xmlDom.SelectSingleNode("//MAILBOX").InnerText.Trim();
                string WEBSITE = xmlDom.SelectSingleNode("//WEBSITE").InnerText.Trim();
                string LINKPHONE = xmlDom.SelectSingleNode("//LINKPHONE").InnerText.Trim();
                string FAX = xmlDom.SelectSingleNode("//FAX").InnerText.Trim();
                string OPENBANK = xmlDom.SelectSingleNode("//OPENBANK").InnerText.Trim();
                string BANKACCOUNTS = xmlDom.SelectSingleNode("//BANKACCOUNTS").InnerText.Trim();
                string BANKADDR = xmlDom.SelectSingleNode("//BANKADDR").InnerText.Trim();
                string TAXNO = xmlDom.SelectSingleNode("//TAXNO").InnerText.Trim();
                string APTITUDE = xmlDom.SelectSingleNode("//APTITUDE").InnerText.Trim();
                string CDESC = xmlDom.SelectSingleNode("//CDESC").InnerText.Trim();
                string sql = "";

                // CNAME, DELFLAG and ISVALID are not changed, and the WHERE clause filters only on
                // GUID, so a deleted or invalid row is updated as well.
                sql = "UPDATE PUB_GROUPCONFIG SET CFULLNAME=" + SqlHelper.Parameter("p2", SolvarixDB.System) + ", CADDR =" + SqlHelper.Parameter("p3", SolvarixDB.System)
                   + ", PRINCIPAL =" + SqlHelper.Parameter("p4", SolvarixDB.System) + ", POSTALCODE =" + SqlHelper.Parameter("p5", SolvarixDB.System)
                   + ", MAILBOX =" + SqlHelper.Parameter("p6", SolvarixDB.System) + ", WEBSITE =" + SqlHelper.Parameter("p7", SolvarixDB.System) + ", LINKPHONE =" + SqlHelper.Parameter("p8", SolvarixDB.System)
                   + ", FAX =" + SqlHelper.Parameter("p9", SolvarixDB.System) + ", OPENBANK =" + SqlHelper.Parameter("p10", SolvarixDB.System)
                   + ", BANKACCOUNTS =" + SqlHelper.Parameter("p11", SolvarixDB.System) + ", BANKADDR =" + SqlHelper.Parameter("p12", SolvarixDB.System)
                   + ", TAXNO =" + SqlHelper.Parameter("p13", SolvarixDB.System) + ", APTITUDE =" + SqlHelper.Parameter("p14", SolvarixDB.System) + ", CDESC =" + SqlHelper.Parameter("p15", SolvarixDB.System)
                   + " WHERE GUID =" + SqlHelper.Parameter("p1", SolvarixDB.System);

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "p1", DbType.String, GUID);
                db.AddInParameter(cmd, "p2", DbType.String, CFULLNAME);
                db.AddInParameter(cmd, "p3", DbType.String, CADDR);
                db.AddInParameter(cmd, "p4", DbType.String, PRINCIPAL);
                db.AddInParameter(cmd, "p5", DbType.String, POSTALCODE);
                db.AddInParameter(cmd, "p6", DbType.String, MAILBOX);
                db.AddInParameter(cmd, "p7", DbType.String, WEBSITE);
                db.AddInParameter(cmd, "p8", DbType.String, LINKPHONE);
                db.AddInParameter(cmd, "p9", DbType.String, FAX);
                db.AddInParameter(cmd, "p10", DbType.String, OPENBANK);
                db.AddInParameter(cmd, "p11", DbType.String, BANKACCOUNTS);
                db.AddInParameter(cmd, "p12", DbType.String, BANKADDR);
                db.AddInParameter(cmd, "p13", DbType.String, TAXNO);
                db.AddInParameter(cmd, "p14", DbType.String, APTITUDE);
                db.AddInParameter(cmd, "p15", DbType.String, CDESC);

                // The affected-row count is not examined, so a GUID that matches no row still
                // returns that GUID in result.GUID with no ERROR.
                db.ExecuteNonQuery(cmd);
                result.GUID = GUID;
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="xmlDom"></param>
        /// <returns></returns>
        public static OperateResult GetCompanyInfoNeed(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();

            try
            {
                // A missing GUID element leaves guidNode null, and the later InnerText access
                // throws; the catch returns that error in ERROR.
                XmlNode guidNode = xmlDom.SelectSingleNode("//GUID");

                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.System);
                // SELECT * returns every column of the matching row, not only the fields that Get
                // and GetDefault list.
                string sql = "SELECT * FROM PUB_GROUPCONFIG WHERE DELFLAG=0 AND ISVALID=1 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.System);
                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, guidNode.InnerText);

                DataSet ds = db.ExecuteDataSet(cmd);
                //返回一个dataset
                result.XML = DataSetCast.DataSetToXml(ds, "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }
    }
}
