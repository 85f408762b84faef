/*
 * Reads and writes purchase plans, which are made of a header row, its lines in
 * WM_PURCHASEPLANDETAIL and links from each line to requirement lines in WM_REQUIREMENTPLANNED.
 * SaveBill picks Add, Update or Audit from the CMDTYPE node. All three read a MASTER node, MATS/R
 * line rows and MATPLAN/R link rows, matching links to a line by PMGUID, and they store each
 * line's RN totals as the sum of its links. Forwards receives workflow steps, moves STATE to 1, 2,
 * 3 or 4, and on approval checks link quantities and writes them back to the requirements. A
 * header's CLOSESTATE follows whether any of its lines is still open, and order and quotation code
 * push ordered quantities and prices back through OrderCallBack and PriceCallBack.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.WorkFlow.Activities;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;


namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    /// <summary>
    /// Methods that are not handed a Database create their own from DatabaseFactory. The entry
    /// points that take only an XmlDocument catch exceptions and report the message in
    /// OperateResult.ERROR. The helpers that receive a Database and a DbTransaction never commit or
    /// roll back; that is left to their caller.
    /// </summary>
    public class PurchasePlan : BillType, IBizForm, IRouteHandle
    {
        #region "固定实现主业务表单接口"
        /// <summary>
        /// Parses the string and passes the document to SaveBill. Malformed XML makes LoadXml throw
        /// here, before SaveBill's own catch runs, so that error reaches the caller as an exception
        /// instead of in ERROR.
        /// </summary>
        OperateResult IBizForm.Save(string xmlBizData)
        {
            XmlDocument xmlData = new XmlDocument();
            xmlData.LoadXml(xmlBizData);
            return this.SaveBill(xmlData);
        }
        OperateResult IBizForm.Save(XmlDocument bizData)
        {
            return null;
        }
        #endregion

        //流程对应单据类型代码信息,子类可以重写该属性进入业务处理
        protected override string BillID { get { return "CGJHD"; } }
        //单据类型表名
        protected override string TypeTable { get { return " WM_PURCHASEPLAN"; } }
        //编码在字典表中的字段名
        protected override string TableField { get { return "BillID"; } }
        /// <summary>
        /// Lists plan headers with their purchase group name, filtering on whichever of YEAR,
        /// MONTH, CREATORGUID, STATE and CLOSESTATE are present and non-empty. An absent node adds
        /// no condition. Rows are sorted by BILLID, and a failure inside the try is returned in
        /// ERROR.
        /// </summary>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            // The Database is created before the try, so a failure at this point propagates as an
            // exception instead of being turned into ERROR; the later query methods follow the
            // same order.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode Year = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode Month = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode CreatorGuid = xmlDoc.SelectSingleNode("//CREATORGUID");

                XmlNode State = xmlDoc.SelectSingleNode("//STATE");
                XmlNode CloseState = xmlDoc.SelectSingleNode("//CLOSESTATE");

                // Each flag is computed once and used twice: once to add the placeholder to the
                // SQL and once to add the matching parameter. This keeps every placeholder bound
                // and adds no parameter that the text does not use.
                bool hasYear = Year != null && !string.IsNullOrEmpty(Year.InnerText);
                bool hasMonth = Month != null && !string.IsNullOrEmpty(Month.InnerText);
                bool hasCreator = CreatorGuid != null && !string.IsNullOrEmpty(CreatorGuid.InnerText);
                bool hasState = State != null && !string.IsNullOrEmpty(State.InnerText);
                bool hasCloseState = CloseState != null && !string.IsNullOrEmpty(CloseState.InnerText);

                // WHERE 1=1 lets every optional filter begin with AND, whichever of the others are
                // present.
                string cmdText = @"SELECT A.GUID, A.BILLID, A.PLANYEAR, A.PLANMONTH, A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK, A.STATE,A.CLOSESTATE,B.PGNAME FROM WM_PURCHASEPLAN A LEFT JOIN WM_PURCHASEGROUP B ON A.PGGUID=B.GUID
                                WHERE 1=1 ";
                cmdText += !hasYear ? "" : " AND A.PLANYEAR =" + SqlHelper.Parameter("PLANYEAR", SolvarixDB.Business);
                cmdText += !hasMonth ? "" : " AND A.PLANMONTH =" + SqlHelper.Parameter("PLANMONTH", SolvarixDB.Business);
                cmdText += !hasCreator ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";

                // Without a STATE filter, headers that BlankOut marked with STATE 4 are hidden.
                // With a STATE filter the exact state is matched, so asking for 4 does return
                // them.
                cmdText += !hasState ? " AND A.STATE<>4" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                // A CLOSESTATE filter also adds STATE=2. An explicit STATE other than 2 combined
                // with CLOSESTATE therefore returns no rows.
                cmdText += !hasCloseState ? "" : " AND A.CLOSESTATE =" + SqlHelper.Parameter("CLOSESTATE", SolvarixDB.Business) + "  AND A.STATE=2";

                cmdText += " ORDER BY A.BILLID";

                DbCommand dbc = db.GetSqlStringCommand(cmdText);
                // Year, month and state are bound as Int16 from the trimmed node text, while the
                // creator GUID is bound as a string.
                if (hasYear) db.AddInParameter(dbc, "PLANYEAR", DbType.Int16, Year.InnerText.Trim());
                if (hasMonth) db.AddInParameter(dbc, "PLANMONTH", DbType.Int16, Month.InnerText.Trim());
                if (hasCreator) db.AddInParameter(dbc, "CREATORGUID", DbType.String, CreatorGuid.InnerText.Trim());
                if (hasState) db.AddInParameter(dbc, "STATE", DbType.Int16, State.InnerText.Trim());
                if (hasCloseState) db.AddInParameter(dbc, "CLOSESTATE", DbType.Int16, CloseState.InnerText.Trim());
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbc), "R");
            }
            catch (Exception Exp)
            {
                result.ERROR = Exp.Message;
            }
            return result;
        }

        //提供给物资准备查询的接口
        public string GetQuerySql(XmlNode xmlNode)
        {
            // Returns SQL text without executing it, so each filter value is written into the text
            // as a literal rather than bound as a parameter. The string ends inside the WHERE
            // clause with no ORDER BY, so a caller can append more conditions or sorting. An
            // absent or empty node adds no condition.
            XmlNode BDate = xmlNode.SelectSingleNode("//BDATE");
            XmlNode EDate = xmlNode.SelectSingleNode("//EDATE");
            XmlNode Year = xmlNode.SelectSingleNode("//YEAR");
            XmlNode Month = xmlNode.SelectSingleNode("//MONTH");
            XmlNode DeptGuid = xmlNode.SelectSingleNode("//DEPTGUID");
            XmlNode CreatorGuid = xmlNode.SelectSingleNode("//CREATORGUID");
            XmlNode CSID = xmlNode.SelectSingleNode("//CSID");
            XmlNode ApplyType = xmlNode.SelectSingleNode("//APPLYTYPE");
            XmlNode SpecGuid = xmlNode.SelectSingleNode("//SPECID");
            XmlNode State = xmlNode.SelectSingleNode("//STATE");

            string sql = @"SELECT A.GUID,A.BILLID,A.PLANYEAR,A.PLANMONTH,A.DEPTNAME,A.APPLYTYPE,B.CSNAME,C.PNAME,D.SPECNAME,A.REQUIREMONEY,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,A.CLOSESTATE 
                            FROM WM_PURCHASEPLAN A 
                            LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                            LEFT JOIN WM_PROJECT C ON A.PID=C.PID 
                            LEFT JOIN EM_SPECDATA D ON A.SPECID=D.SPECID 
                            WHERE 1=1 ";
            // The begin day is formatted by SqlHelper.SqlDate and compared with >=, so rows
            // created on that day are included.
            sql += BDate == null || string.IsNullOrEmpty(BDate.InnerText) ? "" : " AND A.CREATEDATE >=" + SqlHelper.SqlDate(BDate.InnerText.Trim(), SolvarixDB.Business);
            // The end day is moved forward by one day and compared with <. Rows created at any
            // time on the end day itself are included, and nothing from the following day is.
            sql += EDate == null || string.IsNullOrEmpty(EDate.InnerText) ? "" : " AND A.CREATEDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(EDate.InnerText.Trim()).AddDays(1), SolvarixDB.Business);

            // YEAR, MONTH and STATE go through Convert.ToInt32, which throws on non-numeric text.
            // Because this method has no catch, that exception reaches the caller.
            sql += Year == null || string.IsNullOrEmpty(Year.InnerText) ? "" : " AND A.PLANYEAR =" + Convert.ToInt32(Year.InnerText.Trim());
            sql += Month == null || string.IsNullOrEmpty(Month.InnerText) ? "" : " AND A.PLANMONTH =" + Convert.ToInt32(Month.InnerText.Trim());

            // Doubling single quotes keeps a value from ending the SQL literal early: the text
            // ab'c is written as 'ab''c'. The department, creator, charge sort, apply type and
            // spec filters all use this quoting.
            sql += DeptGuid == null || string.IsNullOrEmpty(DeptGuid.InnerText) ? "" : " AND A.DEPTGUID ='" + DeptGuid.InnerText.Trim().Replace("'", "''") + "' ";
            sql += CreatorGuid == null || string.IsNullOrEmpty(CreatorGuid.InnerText) ? "" : " AND A.CREATORGUID ='" + CreatorGuid.InnerText.Trim().Replace("'", "''") + "' ";

            sql += CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? "" : " AND A.CSID ='" + CSID.InnerText.Trim().Replace("'", "''") + "' ";
            sql += ApplyType == null || string.IsNullOrEmpty(ApplyType.InnerText) ? "" : " AND A.APPLYTYPE ='" + ApplyType.InnerText.Trim().Replace("'", "''") + "' ";
            sql += SpecGuid == null || string.IsNullOrEmpty(SpecGuid.InnerText) ? "" : " AND A.SPECID ='" + SpecGuid.InnerText.Trim().Replace("'", "''") + "' ";
            sql += State == null || string.IsNullOrEmpty(State.InnerText) ? "" : " AND A.STATE =" + Convert.ToInt32(State.InnerText.Trim());
            return sql;
        }

        /// <summary>
        /// Builds the complete bill for editing: the header, its lines and its requirement links,
        /// each read by its own query on the plan GUID. The result is wrapped as Data containing
        /// MASTER, then MATS with R rows, then MATPLAN with R rows. This is the same shape that
        /// Add, Update and Audit read back through //MASTER, //MATS//R and //MATPLAN//R.
        /// </summary>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                // A request without a GUID node throws here, and the message is returned in ERROR.
                string planGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DataSet ds = GetBillInfo(planGuid);
                DataSet dsMats = GetBillMaterials(planGuid);
                DataSet dsMatPlan = GetBillMaterialPlan(planGuid);
                XmlDocument xmlDocMaster = new XmlDocument();
                XmlDocument xmlDocMats = new XmlDocument();
                XmlDocument xmlDocMatPlan = new XmlDocument();

                xmlDocMaster.LoadXml(DataSetCast.DataSetToXml(ds, "MASTER", "Root"));
                xmlDocMats.LoadXml(DataSetCast.DataSetToXml(dsMats, "R", "MATS"));
                xmlDocMatPlan.LoadXml(DataSetCast.DataSetToXml(dsMatPlan, "R", "MATPLAN"));

                XmlDocument xmlDoc1 = new XmlDocument();
                XmlElement root1 = xmlDoc1.CreateElement("Data");
                xmlDoc1.AppendChild(root1);
                // SelectSingleNode keeps only the first MASTER element. A GUID identifies one
                // header, so one element is expected.
                XmlNode xmlMaster = xmlDocMaster.SelectSingleNode("/Root/MASTER");
                XmlNode xmlMats = xmlDocMats.SelectSingleNode("/MATS");
                XmlNode xmlMatPlan = xmlDocMatPlan.SelectSingleNode("/MATPLAN");
                // Assigning InnerXml re-parses the concatenated OuterXml strings inside xmlDoc1.
                // Nodes taken from the three source documents could not be appended to xmlDoc1
                // directly without first importing them into it.
                root1.InnerXml = xmlMaster.OuterXml + xmlMats.OuterXml + xmlMatPlan.OuterXml;
                result.XML = xmlDoc1.OuterXml;
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Reads every column of one header on its own connection, outside any transaction.
        /// Forwards uses it to get AGREE and BILLID.
        /// </summary>
        public DataSet GetBillInfo(string planGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = "SELECT * FROM WM_PURCHASEPLAN WHERE  GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbc, "GUID", DbType.String, planGuid);
            return db.ExecuteDataSet(dbc);
        }
        /// <summary>
        /// Returns the lines of one plan with MP, AP, PP and CSTORAGE taken from the material code
        /// table. Rows are ordered by SHOWORDER, which AddBillMaterial sets to the 1-based position
        /// of the line in the saved MATS list.
        /// </summary>
        public DataSet GetBillMaterials(string planGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = @"SELECT A.*,B.MP,B.AP,B.PP,B.CSTORAGE 
                                FROM WM_PURCHASEPLANDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
            DbCommand dbc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbc, "GUID", DbType.String, planGuid);
            return db.ExecuteDataSet(dbc);
        }
        /// <summary>
        /// Returns the requirement links of one plan. Each link is joined to its requirement line,
        /// the requirement header (for DEPTNAME), the material code, spec, charge sort and project.
        /// Because these are LEFT JOINs, a link whose requirement line no longer exists still
        /// appears, with nulls in the joined columns. Requirement bill IDs are sorted in descending
        /// order.
        /// </summary>
        public DataSet GetBillMaterialPlan(string planGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = @"SELECT C.DEPTNAME,A.GUID,A.PLANGUID,A.PMGUID,A.RMGUID,A.RN1,A.RN0,A.PN1,A.PN0,A.CN0,A.CN1,A.PLANREMARK,
                                B.BILLID,B.MGUID,B.MCODE,B.MNAME,B.SPECS,B.CONV,B.MUNIT,B.MAINUNIT,B.ASSUNIT,B.UNITFLAG,B.REQUIREDATE,B.REFSUPPLIER,B.PURPOSE,B.REMARK,
                                E.SPECNAME,F.CSNAME,G.PNAME,D.MP,D.AP,D.PP 
                                FROM WM_REQUIREMENTPLANNED A 
                                LEFT JOIN WM_REQUIREMENTDETAIL B ON A.RMGUID =B.GUID 
                                LEFT JOIN WM_REQUIREMENT C ON C.GUID =B.BILLGUID
                                LEFT JOIN WM_MATCODE D ON D.GUID =B.MGUID
                                LEFT JOIN EM_SPECDATA E ON E.SPECID=B.SPECID
                                LEFT JOIN WM_CHARGESORT F ON F.CSID=B.CSID
                                LEFT JOIN WM_PROJECT G ON G.PID=B.PID
                                WHERE  A.PLANGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY B.BILLID DESC";
            DbCommand dbc = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbc, "GUID", DbType.String, planGuid);
            return db.ExecuteDataSet(dbc);
        }

        //关联报价
        public OperateResult GetMaterialsForQuote(XmlDocument xmlDoc)
        {
            // Offers the current user's plan lines for quotation. Only lines whose buyer is
            // Login.UserGuid qualify, on plans with STATE 2 and CLOSESTATE 0, and the lines must
            // be open and not fully ordered (RN1>ON1). RN1 and RN0 are returned as the amount
            // still left, RN minus ON: RN1 10 with ON1 4 comes back as 6.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode MCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode MName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode Specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode MnemonicCode = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode MsID = xmlDoc.SelectSingleNode("//MSID");
                string[] Msids =new string[0];
                // MSID may hold several values separated by commas. An absent or empty node leaves
                // Msids empty, and then no MSID condition is added.
                if (MsID != null && !string.IsNullOrEmpty(MsID.InnerText))
                {
                    Msids = MsID.InnerText.Trim().Split(',');
                }

                string queryStr = @"SELECT A.GUID,A.BILLID,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MUNIT,A.UNITFLAG,A.MAINUNIT,A.ASSUNIT,A.CONV,A.RN1-A.ON1 AS RN1,A.RN0-A.ON0 AS RN0, A.PLANDATE, A.REFSUPPLIER,A.SGUID,
                                C.MP, C.AP,C.PP,C.ADDEDTAX 
                                FROM WM_PURCHASEPLANDETAIL A
                                LEFT JOIN WM_PURCHASEPLAN B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON C.GUID =A.MGUID
                                WHERE A.BUYERGUID=" + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business)
                                + " AND B.STATE=2 AND B.CLOSESTATE=0 AND A.CLOSESTATE=0 AND A.RN1>A.ON1 ";

                // MCODE, MNAME and SPECS are matched through SqlHelper.SqlLike against the copies
                // of the material fields stored on the plan line, not against WM_MATCODE.
                queryStr += MCode == null || string.IsNullOrEmpty(MCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", MCode.InnerText.Trim(), true, true);
                queryStr += MName == null || string.IsNullOrEmpty(MName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", MName.InnerText.Trim(), true, true);
                queryStr += Specs == null || string.IsNullOrEmpty(Specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", Specs.InnerText.Trim(), true, true);
                queryStr += MnemonicCode == null || string.IsNullOrEmpty(MnemonicCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("MNEMONICCODE", MnemonicCode.InnerText.Trim(), true, true);
                // The OR group starts with the always-false term 1<>1, so each non-empty MSID can
                // be appended with a leading OR. Empty entries, such as the one a trailing comma
                // produces, are skipped. If every entry is empty, the group stays just 1<>1 and no
                // row matches.
                if (Msids.Length > 0)
                {
                    queryStr += " AND(1<>1 ";
                    for (int i = 0; i < Msids.Length; i++)
                        queryStr += Msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", Msids[i], false, true);
                    queryStr += " ) ";
                }
                queryStr += " ORDER BY A.BILLID DESC";

                DbCommand dbc = db.GetSqlStringCommand(queryStr);
                // The buyer is never taken from the request; it is always the logged-in user.
                db.AddInParameter(dbc, "BUYERGUID", DbType.String, Login.UserGuid);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbc), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Lists plan lines that can be placed on a purchase order for one buyer, supplier, plan
        /// year, plan month and purchase group. PGGUID, BUYERGUID, SGUID, PLANYEAR and PLANMONTH
        /// are required, and a missing node throws on InnerText, which ends in ERROR. The remaining
        /// quantities come back as PN1 and PN0, and the stored prices RP1 and RP0 come back as P1
        /// and P0.
        /// </summary>
        public OperateResult GetMaterialsForOrder(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string pggGuid = xmlDoc.SelectSingleNode("//PGGUID").InnerText.Trim();
                string buyerGuid = xmlDoc.SelectSingleNode("//BUYERGUID").InnerText.Trim();
                string sguid = xmlDoc.SelectSingleNode("//SGUID").InnerText.Trim();
                string planYear = xmlDoc.SelectSingleNode("//PLANYEAR").InnerText.Trim();
                string planMonth = xmlDoc.SelectSingleNode("//PLANMONTH").InnerText.Trim();

                XmlNode MCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode MName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode Specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode MnemonicCode = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode MsID = xmlDoc.SelectSingleNode("//MSID");
                string[] Msids = new string[0];
                if (MsID != null && !string.IsNullOrEmpty(MsID.InnerText))
                {
                    Msids = MsID.InnerText.Trim().Split(',');
                }

                // Lines with the requested supplier and lines with no supplier yet (SGUID null or
                // empty) both qualify. The approval, closed-state and RN1>ON1 rules are the same
                // as in GetMaterialsForQuote.
                string queryStr = @"SELECT A.GUID AS PMGUID,A.BILLID,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.MUNIT,A.UNITFLAG,A.RN1-A.ON1 AS PN1,A.RN0-A.ON0 AS PN0,RP1 AS P1,RP0 AS P0, A.PLANDATE, A.REFSUPPLIER,A.REMARK,A.PURPOSE,
                                B.PLANYEAR,B.PLANMONTH,
                                C.SNAME,D.MP, D.AP,D.PP,D.ADDEDTAX
                                FROM WM_PURCHASEPLANDETAIL A
                                LEFT JOIN WM_PURCHASEPLAN B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_SUPPLIER C ON A.SGUID=C.GUID
                                LEFT JOIN WM_MATCODE D ON D.GUID =A.MGUID
                                WHERE A.BUYERGUID=" + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business)
                                + " AND B.STATE=2 AND B.CLOSESTATE=0 AND A.CLOSESTATE=0 AND A.RN1>A.ON1 AND (SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " or SGUID IS NULL or SGUID='') "
                                + " AND B.PLANYEAR=" + SqlHelper.Parameter("PLANYEAR", SolvarixDB.Business)
                                + " AND B.PLANMONTH=" + SqlHelper.Parameter("PLANMONTH", SolvarixDB.Business);

                queryStr += MCode == null || string.IsNullOrEmpty(MCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", MCode.InnerText.Trim(), true, true);
                queryStr += MName == null || string.IsNullOrEmpty(MName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", MName.InnerText.Trim(), true, true);
                queryStr += Specs == null || string.IsNullOrEmpty(Specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", Specs.InnerText.Trim(), true, true);
                // Unlike the quote query, the mnemonic code is qualified with D, so it is matched
                // on WM_MATCODE rather than on the plan line.
                queryStr += MnemonicCode == null || string.IsNullOrEmpty(MnemonicCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("D.MNEMONICCODE", MnemonicCode.InnerText.Trim(), true, true);
                if (Msids.Length > 0)
                {
                    queryStr += " AND(1<>1 ";
                    for (int i = 0; i < Msids.Length; i++)
                        queryStr += Msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", Msids[i], false, true);
                    queryStr += " ) ";
                }
                // A plan without a purchase group matches any requested PGGUID.
                queryStr += " AND (B.PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " OR B.PGGUID IS NULL)";
                queryStr += " ORDER BY A.BILLID DESC";

                DbCommand dbc = db.GetSqlStringCommand(queryStr);
                db.AddInParameter(dbc, "PGGUID", DbType.String, pggGuid);
                db.AddInParameter(dbc, "BUYERGUID", DbType.String, buyerGuid);
                db.AddInParameter(dbc, "SGUID", DbType.String, sguid);
                // Year and month are bound as DbType.String here, while Find binds them as Int16.
                db.AddInParameter(dbc, "PLANYEAR", DbType.String, planYear);
                db.AddInParameter(dbc, "PLANMONTH", DbType.String, planMonth);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbc), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        //采购计划查询
        public OperateResult Query(XmlDocument xmlDoc)
        {
            // Searches plan headers, leaving out STATE 4, by year, month, state and creator, and
            // by material filters applied to their lines. The material filters sit inside an IN
            // subquery on WM_PURCHASEPLANDETAIL, so a header matches when at least one of its
            // lines matches. With no material filters the subquery is just WHERE 1=1, and headers
            // that have no line at all are still left out.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode Year = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode Month = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode State = xmlDoc.SelectSingleNode("//STATE");
                XmlNode Creator = xmlDoc.SelectSingleNode("//CREATOR");

                XmlNode MCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode MName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode Specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode MsID = xmlDoc.SelectSingleNode("//MSID");
                string[] Msids = new string[0];
                if (MsID != null && !string.IsNullOrEmpty(MsID.InnerText))
                {
                    Msids = MsID.InnerText.Trim().Split(',');
                }

                bool hasYear = Year != null && !string.IsNullOrEmpty(Year.InnerText);
                bool hasMonth = Month != null && !string.IsNullOrEmpty(Month.InnerText);
                bool hasState = State != null && !string.IsNullOrEmpty(State.InnerText);

                string cmdText = @"SELECT A.GUID,A.BILLID,A.PLANYEAR,A.PLANMONTH,A.STATE,A.CREATORNAME,A.CREATEDATE,A.REMARK
                                FROM WM_PURCHASEPLAN A 
                                WHERE A.STATE<>4 ";
                cmdText += !hasYear ? "" : " AND A.PLANYEAR =" + SqlHelper.Parameter("PLANYEAR", SolvarixDB.Business) + " ";
                cmdText += !hasMonth ? "" : " AND A.PLANMONTH =" + SqlHelper.Parameter("PLANMONTH", SolvarixDB.Business) + " ";
                cmdText += !hasState ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business) + " ";
                // The creator text is matched against both CREATORID and CREATORNAME, so either
                // the user ID or the name finds the plan.
                cmdText += Creator == null || string.IsNullOrEmpty(Creator.InnerText) ? "" : " AND (" + SqlHelper.SqlLike("A.CREATORID", Creator.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("A.CREATORNAME", Creator.InnerText.Trim(), true, true) + ")";

                cmdText += " AND A.GUID IN (SELECT BILLGUID FROM WM_PURCHASEPLANDETAIL C WHERE 1=1 ";
                cmdText += MCode == null || string.IsNullOrEmpty(MCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", MCode.InnerText.Trim(), true, true);
                cmdText += MName == null || string.IsNullOrEmpty(MName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", MName.InnerText.Trim(), true, true);
                cmdText += Specs == null || string.IsNullOrEmpty(Specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", Specs.InnerText.Trim(), true, true);
                if (Msids.Length > 0)
                {
                    cmdText += " AND (1<>1 ";
                    for (int i = 0; i < Msids.Length; i++)
                        cmdText += Msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", Msids[i], false, true);
                    cmdText += " ) ";
                }
                // This closes the IN subquery opened above. Every condition appended between the
                // two belongs to the line subquery, not to the header.
                cmdText += ") ORDER BY A.BILLID";

                DbCommand dbc = db.GetSqlStringCommand(cmdText);
                if (hasYear) db.AddInParameter(dbc, "PLANYEAR", DbType.String, Year.InnerText.Trim());
                if (hasMonth) db.AddInParameter(dbc, "PLANMONTH", DbType.String, Month.InnerText.Trim());
                if (hasState) db.AddInParameter(dbc, "STATE", DbType.String, State.InnerText.Trim());
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbc), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        //采购执行查询
        public OperateResult QueryExecute(XmlDocument xmlDoc)
        {
            // Lists lines of approved plans (STATE 2) with buyer, supplier and price data,
            // filtered by an execution stage. Year and month are bound as parameters, while the
            // bill number, buyer and material filters go through SqlHelper.SqlLike. PGGUID limits
            // the result to one purchase group only when it is given.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode Year = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode Month = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode BillID = xmlDoc.SelectSingleNode("//BILLID");
                XmlNode ExecuteState = xmlDoc.SelectSingleNode("//EXECUTESTATE");

                XmlNode Buyer = xmlDoc.SelectSingleNode("//BUYER");
                XmlNode MCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode MName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode Specs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode MsID = xmlDoc.SelectSingleNode("//MSID");
                // A missing PGGUID node counts as an empty string, and an empty value adds no
                // purchase group condition.
                string PGGUID = xmlDoc.SelectSingleNode("//PGGUID") == null ? "" : xmlDoc.SelectSingleNode("//PGGUID").InnerText;

                string[] Msids = new string[0];
                if (MsID != null && !string.IsNullOrEmpty(MsID.InnerText))
                {
                    Msids = MsID.InnerText.Trim().Split(',');
                }

                bool hasYear = Year != null && !string.IsNullOrEmpty(Year.InnerText);
                bool hasMonth = Month != null && !string.IsNullOrEmpty(Month.InnerText);

                string cmdText = @"SELECT A.GUID,A.BILLGUID,A.BUYERNAME,A.MCODE,A.MNAME,A.SPECS,A.MAINUNIT,A.ASSUNIT,A.CONV,A.MUNIT,A.UNITFLAG,A.RN1,A.RN0,A.ON1,A.ON0,A.REFSUPPLIER,A.PLANDATE,A.RP1,A.RP0,A.SGUID,A.REMARK,A.PURPOSE,
                                B.BILLID,B.PLANYEAR,B.PLANMONTH,B.STATE,
                                C.MP,C.AP,C.PP,C.ADDEDTAX,D.SNAME
                                FROM WM_PURCHASEPLANDETAIL A 
                                LEFT JOIN WM_PURCHASEPLAN B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                                LEFT JOIN WM_SUPPLIER D ON A.SGUID=D.GUID
                                WHERE B.STATE=2 ";
                cmdText += !hasYear ? "" : " AND B.PLANYEAR =" + SqlHelper.Parameter("PLANYEAR", SolvarixDB.Business) + " ";
                cmdText += !hasMonth ? "" : " AND B.PLANMONTH =" + SqlHelper.Parameter("PLANMONTH", SolvarixDB.Business) + " ";
                cmdText += BillID == null || string.IsNullOrEmpty(BillID.InnerText) ? "" : " AND " + SqlHelper.SqlLike("B.BIllID", BillID.InnerText.Trim(), true, true);

                // EXECUTESTATE is read without a null check, so a request without it ends in
                // ERROR. Each value from 1 to 4 adds one stage condition. 1: nothing ordered and
                // no WM_PURCHASEPLANQUOTATION link. 2: nothing ordered, linked there, and no
                // supplier set. 3: nothing ordered, plus the supplier condition written below. 4:
                // some quantity ordered. Any other value, including empty, adds no stage
                // condition.
                if (ExecuteState.InnerText.Trim() == "1")
                    cmdText += " AND A.ON1=0 AND A.GUID NOT IN (SELECT PMGUID FROM WM_PURCHASEPLANQUOTATION)";
                if (ExecuteState.InnerText.Trim() == "2")
                    cmdText += " AND A.ON1=0 AND (A.SGUID='' OR A.SGUID IS NULL) AND A.GUID IN (SELECT PMGUID FROM WM_PURCHASEPLANQUOTATION)";
                if (ExecuteState.InnerText.Trim() == "3")
                    cmdText += " AND A.ON1=0 AND (A.SGUID<>'' OR A.SGUID IS NOT NULL) ";
                if (ExecuteState.InnerText.Trim() == "4")
                    cmdText += " AND A.ON1>0 ";

                cmdText += Buyer == null || string.IsNullOrEmpty(Buyer.InnerText) ? "" : " AND (" + SqlHelper.SqlLike("A.BUYERID", Buyer.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("A.BUYERNAME", Buyer.InnerText.Trim(), true, true) + ")";
                cmdText += MCode == null || string.IsNullOrEmpty(MCode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", MCode.InnerText.Trim(), true, true);
                cmdText += MName == null || string.IsNullOrEmpty(MName.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", MName.InnerText.Trim(), true, true);
                cmdText += Specs == null || string.IsNullOrEmpty(Specs.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", Specs.InnerText.Trim(), true, true);
                if (!String.IsNullOrEmpty(PGGUID))
                {
                    cmdText += " AND B.PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business);
                }
                if (Msids.Length > 0)
                {
                    cmdText += " AND (1<>1 ";
                    for (int i = 0; i < Msids.Length; i++)
                        cmdText += Msids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", Msids[i], false, true);
                    cmdText += " ) ";
                }
                cmdText += " ORDER BY A.BILLID";

                DbCommand dbc = db.GetSqlStringCommand(cmdText);
                if (hasYear) db.AddInParameter(dbc, "PLANYEAR", DbType.String, Year.InnerText.Trim());
                if (hasMonth) db.AddInParameter(dbc, "PLANMONTH", DbType.String, Month.InnerText.Trim());
                if (!String.IsNullOrEmpty(PGGUID)) db.AddInParameter(dbc, "PGGUID", DbType.String, PGGUID);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbc), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        public OperateResult QueryRequirementPlanned(XmlDocument xmlDoc)
        {
            // Returns the requirement lines behind one plan line: the links matching PLANGUID and
            // PMGUID, joined to their requirement lines, limited to requirement bills with STATE
            // 2. WM_REQUIREMENTPLANNED is on the LEFT JOIN side, but the WHERE conditions on
            // A.PLANGUID and A.PMGUID drop requirement lines without a link, so the result behaves
            // like an inner join.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string PlanGuid = xmlDoc.SelectSingleNode("//PLANGUID").InnerText.Trim();
                string PMGuid = xmlDoc.SelectSingleNode("//PMGUID").InnerText.Trim();
                string cmdText = @"SELECT A.GUID,A.PLANGUID,A.PMGUID,A.RMGUID,A.RN1,A.RN0,A.PN1,A.PN0,A.CN1,A.CN0,A.PLANREMARK,
                                B.BILLID,B.MGUID,B.MCODE,B.MNAME,B.SPECS,B.MAINUNIT,B.ASSUNIT,B.CONV,B.MUNIT,B.UNITFLAG,B.REQUIREDATE,B.REFSUPPLIER,B.PURPOSE,B.REMARK,
                                C.DEPTNAME,D.MP,D.AP,D.PP,E.SPECNAME,F.CSNAME,G.PNAME
                                FROM WM_REQUIREMENTDETAIL B
                                LEFT JOIN WM_REQUIREMENTPLANNED A  ON A.RMGUID =B.GUID 
                                LEFT JOIN WM_REQUIREMENT C ON C.GUID =B.BILLGUID
                                LEFT JOIN WM_MATCODE D ON D.GUID =B.MGUID
                                LEFT JOIN EM_SPECDATA E ON E.SPECID=B.SPECID
                                LEFT JOIN WM_CHARGESORT F ON F.CSID=B.CSID
                                LEFT JOIN WM_PROJECT G ON G.PID=B.PID
                                WHERE C.STATE=2 ";
                cmdText += " AND A.PLANGUID = " + SqlHelper.Parameter("PLANGUID", SolvarixDB.Business);
                cmdText += " AND A.PMGUID = " + SqlHelper.Parameter("PMGUID", SolvarixDB.Business);
                cmdText += " ORDER BY B.BILLID";

                DbCommand dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "PLANGUID", System.Data.DbType.String, PlanGuid);
                db.AddInParameter(dbc, "PMGUID", System.Data.DbType.String, PMGuid);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbc), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        public OperateResult QueryPlanOrdered(XmlDocument xmlDoc)
        {
            // Returns the purchase order lines that took quantity from one plan line, through
            // WM_PURCHASEPLANORDERED links, only for orders with STATE 2. M is TMONEY minus MONEY
            // of each order line. As in QueryRequirementPlanned, the WHERE on A.PMGUID keeps only
            // order lines that have a link.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string PMGuid = xmlDoc.SelectSingleNode("//PMGUID").InnerText.Trim();
                string cmdText = @"SELECT A.GUID,A.POGUID,A.POMGUID,A.PMGUID,A.PN1,A.PN0,A.ON1,A.ON0,A.CN1,A.CN0,A.ORDERREMARK,
                                B.BILLID,B.MGUID,B.MCODE,B.MNAME,B.SPECS,B.MAINUNIT,B.ASSUNIT,B.CONV,B.MUNIT,B.UNITFLAG,B.ARRIVEDATE,B.TP1,B.TP0,B.P1,B.P0,B.TMONEY,B.MONEY,B.TMONEY-B.MONEY AS M,B.REMARK,B.PURPOSE,
                                D.MP,D.AP,D.PP,E.SNAME
                                FROM WM_PURCHASEORDERDETAIL B
                                LEFT JOIN WM_PURCHASEPLANORDERED A  ON A.POMGUID=B.GUID 
                                LEFT JOIN WM_PURCHASEORDER C ON B.BILLGUID=C.GUID
                                LEFT JOIN WM_MATCODE D ON B.MGUID=D.GUID
                                LEFT JOIN WM_SUPPLIER E ON C.SGUID=E.GUID
                                WHERE C.STATE=2 ";
                cmdText += " AND A.PMGUID = " + SqlHelper.Parameter("PMGUID", SolvarixDB.Business);
                cmdText += " ORDER BY B.BILLID";

                DbCommand dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "PMGUID", System.Data.DbType.String, PMGuid);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbc), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        //删除
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            // Deletes a plan only while its STATE is 0, the value Add writes. The state check, the
            // header delete and the removal of lines and links all run in one transaction, and the
            // log entry is written only after the commit. Any failure, including the two refusals
            // below, rolls back and is returned in ERROR.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    string cmdText = "SELECT STATE FROM WM_PURCHASEPLAN WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand dbc = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                    object obj = db.ExecuteScalar(dbc, dbTrans);
                    // ExecuteScalar yields null when no header has this GUID, and a null or empty
                    // STATE is treated as a missing record. Any STATE other than 0 is refused.
                    if (obj == null || obj.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    else if (obj.ToString() != "0")
                        throw new Exception("单据已提交，不能删除。");

                    cmdText = "DELETE WM_PURCHASEPLAN WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbc = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                    db.ExecuteNonQuery(dbc, dbTrans);

                    // Lines and links are removed in the same transaction as the header, so a
                    // failure at this point restores the header as well.
                    DeleteBillMatereils(guid, db, dbTrans);

                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.删除, "删除物资采购计划单[" + guid + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// Removes every line and every requirement link of a plan inside the caller's transaction
        /// and neither commits nor rolls back. Update calls it before re-inserting all lines, which
        /// is why line GUIDs change after each update.
        /// </summary>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            string cmdText = "DELETE WM_PURCHASEPLANDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, billGuid);
            db.ExecuteNonQuery(dbc, dbTrans);

            cmdText = "DELETE WM_REQUIREMENTPLANNED WHERE PLANGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, billGuid);
            db.ExecuteNonQuery(dbc, dbTrans);
        }

        /// <summary>
        /// Single save entry point. CMDTYPE, compared case-insensitively, selects Add for insert,
        /// Update for update and Audit for audit, all on one connection and transaction. After the
        /// commit, a log entry names the bill number taken from CUSTOMERINFO.
        /// </summary>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();
                    XmlNode cmdType = xmlDoc.SelectSingleNode("//CMDTYPE");
                    // A missing or empty CMDTYPE throws here, outside the inner try, and reaches
                    // the caller as ERROR through the outer catch.
                    if (cmdType == null || string.IsNullOrEmpty(cmdType.InnerText)) throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    try
                    {
                        // A CMDTYPE other than the three known values leaves result as a fresh
                        // OperateResult with no ERROR. The transaction then commits with no
                        // statements run, and the modify log entry is still written.
                        if ("insert" == cmdType.InnerText.ToLower())
                        {
                            result = Add(xmlDoc, db, dbTrans);
                        }
                        else if ("update" == cmdType.InnerText.ToLower())
                        {
                            result = Update(xmlDoc, db, dbTrans);
                        }
                        else if ("audit" == cmdType.InnerText.ToLower())
                        {
                            result = Audit(xmlDoc, db, dbTrans);
                        }
                        // Update and Audit catch their own exceptions and return the message in
                        // ERROR. This line turns such a result back into an exception so that the
                        // catch below rolls back every statement of the save. Add throws directly
                        // and reaches the same rollback.
                        if (!string.IsNullOrEmpty(result.ERROR)) throw new Exception(result.ERROR);
                        dbTrans.Commit();

                        if ("insert" == cmdType.InnerText.ToLower())
                        {
                            Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.添加, "添加物资采购计划单[" + result.CUSTOMERINFO + "]");
                        }
                        else
                        {
                            Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.修改, "保存物资采购计划单[" + result.CUSTOMERINFO + "]");
                        }
                    }
                    catch
                    {
                        // After the rollback the exception is rethrown, so the outer catch can
                        // copy its message into ERROR.
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Inserts a new plan header with STATE 0 and CLOSESTATE 0, then each MATS line with its
        /// MATPLAN links, all inside the caller's transaction. The result carries the header GUID
        /// from the request, the bill number and the new UPDATESTAMP written as an OLE Automation
        /// date string. Update and Audit later pass that stamp to CheckTimeStamp.
        /// </summary>
        public OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();
            string billID = "";
            // When AutoCode returns 0 the bill number comes from the request's BILLID node;
            // otherwise GenerateCode produces one on the same transaction.
            if (AutoCode() == 0)
            {
                billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            }
            else
            {
                billID = GenerateCode(db, dbTrans);
            }
            // The number must not exist yet; the placeholder is named GUID but carries the bill
            // number. A duplicate reaches the throw at the end of this method, and SaveBill turns
            // that into a rollback.
            string cmdText = "SELECT BILLID FROM WM_PURCHASEPLAN WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);//为单据号添加参数
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, billID);
            object obj = db.ExecuteScalar(dbc, dbTrans);
            if (obj == null || obj.ToString() == "")
            {
                // The header GUID comes from the request and is not generated here, unlike line
                // and link GUIDs, which are generated on insert.
                string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();

                XmlNode planYear = xmlDoc.SelectSingleNode("//MASTER/PLANYEAR");
                XmlNode planMonth = xmlDoc.SelectSingleNode("//MASTER/PLANMONTH");
                XmlNode remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID");

                DateTime dtNow = DateTime.Now;

                result.GUID = billGuid;
                // CREATEDATE, the stored UPDATESTAMP and the returned stamp are all taken from the
                // same dtNow.
                result.UPDATESTAMP = dtNow.ToOADate().ToString();
                result.CUSTOMERINFO = billID;//单据编号

                cmdText = "INSERT INTO WM_PURCHASEPLAN(GUID,BILLID,STATE,CLOSESTATE,PLANYEAR,PLANMONTH,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,REMARK,UPDATESTAMP,PGGUID) VALUES("
                          + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ",0,0,"
                          + SqlHelper.Parameter("PLANYEAR", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("PLANMONTH", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
                          + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + ")";
                dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "BILLGUID", System.Data.DbType.String, billGuid);
                db.AddInParameter(dbc, "BILLID", System.Data.DbType.String, billID);
                // Year and month are passed as trimmed text bound as Int16, or as NULL when the
                // node is absent or empty.
                db.AddInParameter(dbc, "PLANYEAR", System.Data.DbType.Int16, planYear == null || string.IsNullOrEmpty(planYear.InnerText) ? null : planYear.InnerText.Trim());
                db.AddInParameter(dbc, "PLANMONTH", System.Data.DbType.Int16, planMonth == null || string.IsNullOrEmpty(planMonth.InnerText) ? null : planMonth.InnerText.Trim());
                db.AddInParameter(dbc, "REMARK", System.Data.DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
                // The creator GUID, ID and name always come from the logged-in user, never from
                // the request.
                db.AddInParameter(dbc, "CREATORGUID", System.Data.DbType.String, Login.UserGuid);
                db.AddInParameter(dbc, "CREATORID", System.Data.DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(dbc, "CREATORNAME", System.Data.DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(dbc, "CREATEDATE", DbType.DateTime, dtNow);
                db.AddInParameter(dbc, "UPDATESTAMP", System.Data.DbType.Double, dtNow.ToOADate());
                db.AddInParameter(dbc, "PGGUID", System.Data.DbType.String, pgGuid == null || string.IsNullOrEmpty(pgGuid.InnerText) ? null : pgGuid.InnerText.Trim());
                db.ExecuteNonQuery(dbc, dbTrans);

                // Each MATS row gets a new line GUID from AddBillMaterial. Its links are found by
                // the row's client GUID, because MATPLAN rows name their line through PMGUID using
                // that client value. AddBillMaterialPlan then stores the links under the new GUID.
                XmlNodeList matNodes = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < matNodes.Count; i++)
                {
                    // showOrder is i + 1, so the first line gets SHOWORDER 1.
                    string guid = AddBillMaterial(billGuid, billID, i + 1, matNodes.Item(i), db, dbTrans);

                    string guid2 = matNodes[i].SelectSingleNode("GUID").InnerText.Trim();
                    // XPathLiteral quotes the GUID so that an apostrophe or double quote in it
                    // cannot break the predicate.
                    XmlNodeList planNodes = xmlDoc.SelectNodes("//MATPLAN//R[PMGUID=" + XPathLiteral(guid2) + "]");
                    double pn1 = 0;
                    double? pn0 = null;
                    // pn1 starts at 0 and pn0 at null. A line with no links keeps those values, so
                    // its RN1 becomes 0 and its RN0 NULL.
                    AddBillMaterialPlan(billGuid, guid, planNodes, db, dbTrans, out pn1, out pn0);
                    // The RN figures are overwritten with the link totals, on the inserted line's
                    // new GUID.
                    cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET RN1=" + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ",RN0=" + SqlHelper.Parameter("RN0", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbc = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                    db.AddInParameter(dbc, "RN1", System.Data.DbType.Double, pn1);
                    // RN0 is passed as the string form of the link sum, or as null when no link
                    // had a conversion factor.
                    db.AddInParameter(dbc, "RN0", System.Data.DbType.Double, pn0.HasValue ? pn0.Value.ToString() : null);
                    db.ExecuteNonQuery(dbc, dbTrans);
                }
            }
            else
            {
                throw new Exception("单据编号已存在。");
            }

            return result;
        }

        /// <summary>
        /// Rewrites a saved plan. The stamp check comes first; then the header fields are updated,
        /// and all lines and links are deleted and inserted again from the request. Errors inside
        /// the try are returned in ERROR, which SaveBill turns into a rollback. The GUID, BILLID
        /// and UPDATESTAMP reads sit before the try, so a missing node there throws straight to
        /// SaveBill.
        /// </summary>
        public OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double updateStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                // CheckTimeStamp, defined outside this class, receives the client's stamp and runs
                // before any write, on the same transaction.
                CheckTimeStamp(billGuid, updateStamp, db, dbTrans);

                XmlNode planYear = xmlDoc.SelectSingleNode("//MASTER/PLANYEAR");
                XmlNode planMonth = xmlDoc.SelectSingleNode("//MASTER/PLANMONTH");
                XmlNode remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID");

                DateTime dtNow = DateTime.Now;

                result.GUID = billGuid;
                result.UPDATESTAMP = dtNow.ToOADate().ToString();
                result.CUSTOMERINFO = billID;//单据编号

                // Every listed column is overwritten: a missing or empty node sets it to NULL
                // instead of keeping the stored value. CLOSESTATE, STATE and the creator fields
                // are not touched.
                string cmdText = "UPDATE WM_PURCHASEPLAN SET "
                          + "PLANYEAR=" + SqlHelper.Parameter("PLANYEAR", SolvarixDB.Business) + ","
                          + "PLANMONTH=" + SqlHelper.Parameter("PLANMONTH", SolvarixDB.Business) + ","
                          + "REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
                          + "UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
                          + "PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand dbc = db.GetSqlStringCommand(cmdText);

                db.AddInParameter(dbc, "BILLGUID", System.Data.DbType.String, billGuid);
                db.AddInParameter(dbc, "PLANYEAR", System.Data.DbType.Int16, planYear == null || string.IsNullOrEmpty(planYear.InnerText) ? null : planYear.InnerText.Trim());
                db.AddInParameter(dbc, "PLANMONTH", System.Data.DbType.Int16, planMonth == null || string.IsNullOrEmpty(planMonth.InnerText) ? null : planMonth.InnerText.Trim());
                db.AddInParameter(dbc, "REMARK", System.Data.DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
                db.AddInParameter(dbc, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                db.AddInParameter(dbc, "PGGUID", DbType.String, pgGuid == null || string.IsNullOrEmpty(pgGuid.InnerText) ? null : pgGuid.InnerText.Trim());
                db.ExecuteNonQuery(dbc, dbTrans);


                // Deleting before the loop means lines left out of the request disappear. Every
                // kept line gets a fresh GUID and a SHOWORDER from its new position.
                DeleteBillMatereils(billGuid, db, dbTrans);

                XmlNodeList matNodes = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < matNodes.Count; i++)
                {
                    string matGuid = matNodes[i].SelectSingleNode("GUID").InnerText.Trim();
                    string guid = AddBillMaterial(billGuid, billID, i + 1, matNodes.Item(i), db, dbTrans);
                    XmlNodeList planNodes = xmlDoc.SelectNodes("//MATPLAN//R[PMGUID=" + XPathLiteral(matGuid) + "]");

                    double pn1 = 0;
                    double? pn0 = null;
                    AddBillMaterialPlan(billGuid, guid, planNodes, db, dbTrans, out pn1, out pn0);
                    // As in Add, the totals are written on the newly generated line GUID.
                    cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET RN1=" + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ",RN0=" + SqlHelper.Parameter("RN0", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbc = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                    db.AddInParameter(dbc, "RN1", System.Data.DbType.Double, pn1);
                    db.AddInParameter(dbc, "RN0", System.Data.DbType.Double, pn0.HasValue ? pn0.Value.ToString() : null);
                    db.ExecuteNonQuery(dbc, dbTrans);
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }
        /// <summary>
        /// Saves edits made during approval without replacing any rows. The header fields plus
        /// AGREE are updated, each line keeps its GUID and only its editable fields change, and
        /// each link's CN quantity is stored. Each line's RN1 and RN0 are then set to the sum of
        /// its links' CN values, whereas Add and Update sum PN.
        /// </summary>
        public OperateResult Audit(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult result = new OperateResult();
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double updateStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                CheckTimeStamp(billGuid, updateStamp, db, dbTrans);

                XmlNode agree = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                XmlNode planYear = xmlDoc.SelectSingleNode("//MASTER/PLANYEAR");
                XmlNode planMonth = xmlDoc.SelectSingleNode("//MASTER/PLANMONTH");
                XmlNode remark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode pgGuid = xmlDoc.SelectSingleNode("//MASTER/PGGUID");

                DateTime dtNow = DateTime.Now;

                result.GUID = billGuid;
                result.UPDATESTAMP = dtNow.ToOADate().ToString();
                result.CUSTOMERINFO = billID;//单据编号

                string cmdText = "UPDATE WM_PURCHASEPLAN SET "
                          + "AGREE=" + SqlHelper.Parameter("AGREE", SolvarixDB.Business) + ","
                          + "PLANYEAR=" + SqlHelper.Parameter("PLANYEAR", SolvarixDB.Business) + ","
                          + "PLANMONTH=" + SqlHelper.Parameter("PLANMONTH", SolvarixDB.Business) + ","
                          + "REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
                          + "UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
                          + "PGGUID=" + SqlHelper.Parameter("PGGUID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand dbc = db.GetSqlStringCommand(cmdText);

                db.AddInParameter(dbc, "BILLGUID", System.Data.DbType.String, billGuid);
                // AGREE is stored as sent. At the workflow's End node, Forwards compares it with
                // "1" to choose between STATE 2 and STATE 3.
                db.AddInParameter(dbc, "AGREE", System.Data.DbType.String, agree == null || string.IsNullOrEmpty(agree.InnerText) ? null : agree.InnerText.Trim());
                db.AddInParameter(dbc, "PLANYEAR", System.Data.DbType.Int16, planYear == null || string.IsNullOrEmpty(planYear.InnerText) ? null : planYear.InnerText.Trim());
                db.AddInParameter(dbc, "PLANMONTH", System.Data.DbType.Int16, planMonth == null || string.IsNullOrEmpty(planMonth.InnerText) ? null : planMonth.InnerText.Trim());
                db.AddInParameter(dbc, "REMARK", System.Data.DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
                db.AddInParameter(dbc, "PGGUID", System.Data.DbType.String, pgGuid == null || string.IsNullOrEmpty(pgGuid.InnerText) ? null : pgGuid.InnerText.Trim());
                db.AddInParameter(dbc, "UPDATESTAMP", DbType.Double, dtNow.ToOADate());
                db.ExecuteNonQuery(dbc, dbTrans);

                XmlNodeList matNodes = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < matNodes.Count; i++)
                {
                    // The line is matched by the GUID in the request, so Audit works on rows that
                    // were already saved. A row with an unknown GUID updates nothing.
                    UpdateBillMaterial(matNodes.Item(i), db, dbTrans);

                    string matGuid = matNodes[i].SelectSingleNode("GUID").InnerText.Trim();
                    XmlNodeList planNodes = xmlDoc.SelectNodes("//MATPLAN//R[PMGUID=" + XPathLiteral(matGuid) + "]");
                    double pn1 = 0;
                    double? pn0 = null;
                    UpdateBillMaterialPlan(planNodes, db, dbTrans, out pn1, out pn0);
                    cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET RN1=" + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ",RN0=" + SqlHelper.Parameter("RN0", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbc = db.GetSqlStringCommand(cmdText);
                    // The existing line GUID is used here, since Audit inserts no new lines.
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, matGuid);
                    db.AddInParameter(dbc, "RN1", System.Data.DbType.Double, pn1);
                    db.AddInParameter(dbc, "RN0", System.Data.DbType.Double, pn0.HasValue ? pn0.Value.ToString() : null);
                    db.ExecuteNonQuery(dbc, dbTrans);
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Builds an XPath string literal for any value. A value without an apostrophe is wrapped
        /// in single quotes. A value with an apostrophe but no double quote is wrapped in double
        /// quotes. A value with both becomes a concat call: a'b"c turns into concat('a',"'",'b"c'),
        /// where each apostrophe becomes its own double-quoted piece.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Inserts one plan line with a new 32-character uppercase GUID (format N, no hyphens) and
        /// returns it for the link inserts and RN update that follow. Material, equipment, buyer
        /// and unit fields are copied from the MATS row, with missing or empty nodes stored as
        /// NULL. The line starts open with ON1 at 0.
        /// </summary>
        public string AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            string guid = Guid.NewGuid().ToString("N").ToUpper();

            XmlNode unitFlag = matNode.SelectSingleNode("UNITFLAG");

            XmlNode conv = matNode.SelectSingleNode("CONV");
            XmlNode rn = matNode.SelectSingleNode("RN");
            XmlNode munit = matNode.SelectSingleNode("MUNIT");
            XmlNode planDate = matNode.SelectSingleNode("PLANDATE");
            XmlNode buyerGuid = matNode.SelectSingleNode("BUYERGUID");
            XmlNode buyerID = matNode.SelectSingleNode("BUYERID");
            XmlNode buyerName = matNode.SelectSingleNode("BUYERNAME");
            XmlNode refSupplier = matNode.SelectSingleNode("REFSUPPLIER");
            XmlNode remark = matNode.SelectSingleNode("REMARK");
            XmlNode purpose = matNode.SelectSingleNode("PURPOSE");

            XmlNode mGuid = matNode.SelectSingleNode("MGUID");
            XmlNode mCode = matNode.SelectSingleNode("MCODE");
            XmlNode mName = matNode.SelectSingleNode("MNAME");
            XmlNode specs = matNode.SelectSingleNode("SPECS");
            XmlNode material = matNode.SelectSingleNode("MATERIAL");
            XmlNode imageCode = matNode.SelectSingleNode("IMAGECODE");

            XmlNode equipGuid = matNode.SelectSingleNode("EQUIPGUID");
            XmlNode equipName = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode equipModel = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode equipCode = matNode.SelectSingleNode("EQUIPCODE");

            XmlNode msID = matNode.SelectSingleNode("MSID");

            XmlNode isCurrentMat = matNode.SelectSingleNode("ISCURRENTMAT");
            XmlNode mainUnit = matNode.SelectSingleNode("MAINUNIT");
            XmlNode assUnit = matNode.SelectSingleNode("ASSUNIT");

            double rn1 = 0;
            double? rn0 = null;
            bool hasConv = conv != null && !string.IsNullOrEmpty(conv.InnerText.Trim());
            // UNITFLAG is required. "1" means RN is in RN1's unit, and RN0 is RN1 times CONV; any
            // other flag means RN is in RN0's unit, and RN1 is RN0 divided by CONV. With CONV 12,
            // RN 5 under flag 1 gives RN1 5 and RN0 60, and RN 60 under flag 0 gives RN0 60 and
            // RN1 5. Without CONV the derived side keeps its start value: null for RN0, 0 for RN1.
            if ("1" == unitFlag.InnerText)
            {
                rn1 = Convert.ToDouble(rn.InnerText);
                if (hasConv)
                    rn0 = rn1 * Convert.ToDouble(conv.InnerText);
            }
            else
            {
                rn0 = Convert.ToDouble(rn.InnerText);
                if (hasConv)
                    rn1 = rn0.Value / Convert.ToDouble(conv.InnerText);
            }

            string cmdText = @"INSERT INTO WM_PURCHASEPLANDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,RN1,RN0,MUNIT,PLANDATE,BUYERGUID,BUYERID,BUYERNAME,REFSUPPLIER,REMARK,PURPOSE,
                        MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,UNITFLAG,CONV,CLOSESTATE,ON1,ON0)VALUES("
                + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("RN0", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("PLANDATE", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BUYERID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BUYERNAME", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("REFSUPPLIER", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business) + ","

                + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + ","

                + SqlHelper.Parameter("EQUIPGUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("EQUIPCODE", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("EQUIPNAME", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("EQUIPMODEL", SolvarixDB.Business) + ","

                + SqlHelper.Parameter("MSID", SolvarixDB.Business) + ","

                + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ",0,0,"
                + SqlHelper.Parameter("ON0", SolvarixDB.Business) + ")";

            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", DbType.String, guid);
            db.AddInParameter(dbc, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(dbc, "BILLID", DbType.String, billID);
            db.AddInParameter(dbc, "SHOWORDER", DbType.String, showOrder);
            db.AddInParameter(dbc, "RN1", DbType.Double, rn1);
            db.AddInParameter(dbc, "RN0", DbType.Double, rn0);
            db.AddInParameter(dbc, "MUNIT", DbType.String, munit == null || string.IsNullOrEmpty(munit.InnerText) ? null : munit.InnerText.Trim());
            db.AddInParameter(dbc, "PLANDATE", DbType.Date, planDate == null || string.IsNullOrEmpty(planDate.InnerText) ? null : planDate.InnerText.Trim());
            db.AddInParameter(dbc, "BUYERNAME", DbType.String, buyerName == null || string.IsNullOrEmpty(buyerName.InnerText) ? null : buyerName.InnerText.Trim());
            db.AddInParameter(dbc, "BUYERGUID", DbType.String, buyerGuid == null || string.IsNullOrEmpty(buyerGuid.InnerText) ? null : buyerGuid.InnerText.Trim());
            db.AddInParameter(dbc, "BUYERID", DbType.String, buyerID == null || string.IsNullOrEmpty(buyerID.InnerText) ? null : buyerID.InnerText.Trim());
            db.AddInParameter(dbc, "REFSUPPLIER", DbType.String, refSupplier == null || string.IsNullOrEmpty(refSupplier.InnerText) ? null : refSupplier.InnerText.Trim());
            db.AddInParameter(dbc, "REMARK", DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
            db.AddInParameter(dbc, "PURPOSE", DbType.String, purpose == null || string.IsNullOrEmpty(purpose.InnerText) ? null : purpose.InnerText.Trim());
            db.AddInParameter(dbc, "MGUID", DbType.String, mGuid == null || string.IsNullOrEmpty(mGuid.InnerText) ? null : mGuid.InnerText.Trim());
            db.AddInParameter(dbc, "MCODE", DbType.String, mCode == null || string.IsNullOrEmpty(mCode.InnerText) ? null : mCode.InnerText.Trim());
            db.AddInParameter(dbc, "MNAME", DbType.String, mName == null || string.IsNullOrEmpty(mName.InnerText) ? null : mName.InnerText.Trim());
            db.AddInParameter(dbc, "SPECS", DbType.String, specs == null || string.IsNullOrEmpty(specs.InnerText) ? null : specs.InnerText.Trim());
            db.AddInParameter(dbc, "MATERIAL", DbType.String, material == null || string.IsNullOrEmpty(material.InnerText) ? null : material.InnerText.Trim());
            db.AddInParameter(dbc, "IMAGECODE", DbType.String, imageCode == null || string.IsNullOrEmpty(imageCode.InnerText) ? null : imageCode.InnerText.Trim());

            db.AddInParameter(dbc, "EQUIPGUID", DbType.String, equipGuid == null || string.IsNullOrEmpty(equipGuid.InnerText) ? null : equipGuid.InnerText.Trim());
            db.AddInParameter(dbc, "EQUIPCODE", DbType.String, equipCode == null || string.IsNullOrEmpty(equipCode.InnerText) ? null : equipCode.InnerText.Trim());
            db.AddInParameter(dbc, "EQUIPNAME", DbType.String, equipName == null || string.IsNullOrEmpty(equipName.InnerText) ? null : equipName.InnerText.Trim());
            db.AddInParameter(dbc, "EQUIPMODEL", DbType.String, equipModel == null || string.IsNullOrEmpty(equipModel.InnerText) ? null : equipModel.InnerText.Trim());


            db.AddInParameter(dbc, "MSID", DbType.String, msID == null || string.IsNullOrEmpty(msID.InnerText) ? null : msID.InnerText.Trim());

            db.AddInParameter(dbc, "ISCURRENTMAT", DbType.String, isCurrentMat == null || string.IsNullOrEmpty(isCurrentMat.InnerText) ? null : isCurrentMat.InnerText.Trim());
            db.AddInParameter(dbc, "MAINUNIT", DbType.String, mainUnit == null || string.IsNullOrEmpty(mainUnit.InnerText) ? null : mainUnit.InnerText.Trim());
            db.AddInParameter(dbc, "ASSUNIT", DbType.String, assUnit == null || string.IsNullOrEmpty(assUnit.InnerText) ? null : assUnit.InnerText.Trim());
            db.AddInParameter(dbc, "UNITFLAG", DbType.String, unitFlag == null || string.IsNullOrEmpty(unitFlag.InnerText) ? null : unitFlag.InnerText.Trim());
            db.AddInParameter(dbc, "CONV", DbType.String, conv == null || string.IsNullOrEmpty(conv.InnerText) ? null : conv.InnerText.Trim());
            // ON0 starts at 0 only when the line has a conversion factor; otherwise it is NULL.
            db.AddInParameter(dbc, "ON0", DbType.Int16, hasConv ? "0" : null);
            db.ExecuteNonQuery(dbc, dbTrans);

            return guid;
        }
        /// <summary>
        /// Inserts one WM_REQUIREMENTPLANNED link for each MATPLAN row, tying plan line pmGuid to
        /// requirement line RMGUID. The planned quantity PN is split into PN1 and PN0 by the same
        /// UNITFLAG and CONV rule as in AddBillMaterial, and each link gets a new GUID. The out
        /// values return the sums of PN1 and PN0 over all rows; with no rows they are 0 and null.
        /// </summary>
        public void AddBillMaterialPlan(string billGuid, string pmGuid, XmlNodeList planNodes, Database db, DbTransaction dbTrans, out double sumPlanN1, out double? sumPlanN0)
        {
            double n1 = 0;
            double? n0 = null;

            for (int j = 0; j < planNodes.Count; j++)
            {
                string guid = Guid.NewGuid().ToString("N").ToUpper();
                XmlNode unitFlag = planNodes[j].SelectSingleNode("UNITFLAG");
                XmlNode conv = planNodes[j].SelectSingleNode("CONV");
                XmlNode pn = planNodes[j].SelectSingleNode("PN");

                //采购计划关联到需求计划的行ID
                XmlNode rmGuid = planNodes[j].SelectSingleNode("RMGUID");
                XmlNode rn1 = planNodes[j].SelectSingleNode("RN1");
                XmlNode rn0 = planNodes[j].SelectSingleNode("RN0");

                XmlNode planRemark = planNodes[j].SelectSingleNode("PLANREMARK");

                double pn1 = 0;
                double? pn0 = null;
                bool hasConv = conv != null && !string.IsNullOrEmpty(conv.InnerText.Trim());
                if ("1" == unitFlag.InnerText)
                {
                    pn1 = Convert.ToDouble(pn.InnerText);
                    if (hasConv)
                        pn0 = pn1 * Convert.ToDouble(conv.InnerText);
                }
                else
                {
                    pn0 = Convert.ToDouble(pn.InnerText);
                    if (hasConv)
                        pn1 = pn0.Value / Convert.ToDouble(conv.InnerText);
                }
                // Every row adds to the PN1 sum, but only rows with CONV add to the PN0 sum, which
                // stays null until the first such row. Two rows with PN 3 and 2 under flag 1 and
                // CONV 10 give 5 and 50. If the second row had no CONV, the sums would be 5 and
                // 30.
                n1 += pn1;
                if (hasConv)
                {
                    if (!n0.HasValue)
                        n0 = 0;
                    n0 += pn0;
                }

                string cmdText = @"INSERT INTO WM_REQUIREMENTPLANNED(GUID,PLANGUID,PMGUID,RMGUID,PN1,PN0,RN1,RN0,PLANREMARK) VALUES("
                               + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("PLANGUID", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("PMGUID", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("RMGUID", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("PN1", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("PN0", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("RN0", SolvarixDB.Business) + ","
                               + SqlHelper.Parameter("PLANREMARK", SolvarixDB.Business) + ")";
                DbCommand dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "GUID", DbType.String, guid);
                db.AddInParameter(dbc, "PLANGUID", DbType.String, billGuid);
                db.AddInParameter(dbc, "PMGUID", DbType.String, pmGuid);
                db.AddInParameter(dbc, "RMGUID", DbType.String, rmGuid == null || string.IsNullOrEmpty(rmGuid.InnerText) ? null : rmGuid.InnerText.Trim());
                db.AddInParameter(dbc, "PN1", DbType.Double, pn1);
                db.AddInParameter(dbc, "PN0", DbType.Double, pn0);
                // The link's RN1 and RN0 are stored exactly as sent, not derived through UNITFLAG
                // and CONV. CheckNumber later compares the planned quantity with them.
                db.AddInParameter(dbc, "RN1", DbType.Double, rn1 == null || string.IsNullOrEmpty(rn1.InnerText) ? null : rn1.InnerText.Trim());
                db.AddInParameter(dbc, "RN0", DbType.Double, rn0 == null || string.IsNullOrEmpty(rn0.InnerText) ? null : rn0.InnerText.Trim());
                db.AddInParameter(dbc, "PLANREMARK", DbType.String, planRemark == null || string.IsNullOrEmpty(planRemark.InnerText) ? null : planRemark.InnerText.Trim());
                db.ExecuteNonQuery(dbc, dbTrans);
            }
            sumPlanN1 = n1;
            sumPlanN0 = n0;
        }

        /// <summary>
        /// Updates only the unit, plan date, buyer, supplier hint, purpose and remark of an
        /// existing line, found by its GUID. Material fields and quantities are left unchanged;
        /// Audit sets RN separately.
        /// </summary>
        public void UpdateBillMaterial(XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            string guid = matNode.SelectSingleNode("GUID").InnerText.Trim();
            XmlNode munit = matNode.SelectSingleNode("MUNIT");
            XmlNode unitFlag = matNode.SelectSingleNode("UNITFLAG");
            XmlNode planDate = matNode.SelectSingleNode("PLANDATE");
            XmlNode buyerGuid = matNode.SelectSingleNode("BUYERGUID");
            XmlNode buyerID = matNode.SelectSingleNode("BUYERID");
            XmlNode buyerName = matNode.SelectSingleNode("BUYERNAME");
            XmlNode refSupplier = matNode.SelectSingleNode("REFSUPPLIER");
            XmlNode remark = matNode.SelectSingleNode("REMARK");
            XmlNode purpose = matNode.SelectSingleNode("PURPOSE");

            string cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET MUNIT=" + SqlHelper.Parameter("MUNIT", SolvarixDB.Business)
                           + ",UNITFLAG=" + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business)
                           + ",PLANDATE=" + SqlHelper.Parameter("PLANDATE", SolvarixDB.Business)
                           + ",BUYERGUID=" + SqlHelper.Parameter("BUYERGUID", SolvarixDB.Business)
                           + ",BUYERID=" + SqlHelper.Parameter("BUYERID", SolvarixDB.Business)
                           + ",BUYERNAME=" + SqlHelper.Parameter("BUYERNAME", SolvarixDB.Business)
                           + ",REFSUPPLIER=" + SqlHelper.Parameter("REFSUPPLIER", SolvarixDB.Business)
                           + ",PURPOSE=" + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business)
                           + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                           + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            db.AddInParameter(dbc, "PLANDATE", DbType.Date, planDate == null || string.IsNullOrEmpty(planDate.InnerText) ? null : planDate.InnerText.Trim());
            db.AddInParameter(dbc, "BUYERGUID", DbType.String, buyerGuid == null || string.IsNullOrEmpty(buyerGuid.InnerText) ? null : buyerGuid.InnerText.Trim());
            db.AddInParameter(dbc, "BUYERID", DbType.String, buyerID == null || string.IsNullOrEmpty(buyerID.InnerText) ? null : buyerID.InnerText.Trim());
            db.AddInParameter(dbc, "BUYERNAME", DbType.String, buyerName == null || string.IsNullOrEmpty(buyerName.InnerText) ? null : buyerName.InnerText.Trim());
            db.AddInParameter(dbc, "MUNIT", DbType.String, munit == null || string.IsNullOrEmpty(munit.InnerText) ? null : munit.InnerText.Trim());
            db.AddInParameter(dbc, "UNITFLAG", DbType.String, unitFlag == null || string.IsNullOrEmpty(unitFlag.InnerText) ? null : unitFlag.InnerText.Trim());
            db.AddInParameter(dbc, "REFSUPPLIER", DbType.String, refSupplier == null || string.IsNullOrEmpty(refSupplier.InnerText) ? null : refSupplier.InnerText.Trim());
            db.AddInParameter(dbc, "PURPOSE", DbType.String, purpose == null || string.IsNullOrEmpty(purpose.InnerText) ? null : purpose.InnerText.Trim());
            db.AddInParameter(dbc, "REMARK", DbType.String, remark == null || string.IsNullOrEmpty(remark.InnerText) ? null : remark.InnerText.Trim());
            db.ExecuteNonQuery(dbc, dbTrans);
        }
        /// <summary>
        /// Audit's counterpart to AddBillMaterialPlan. Each MATPLAN row must carry the GUID of a
        /// saved link, and that link's CN1, CN0 and PLANREMARK are updated. CN is split by the same
        /// UNITFLAG and CONV rule and summed the same way, so the CN0 sum stays null unless some
        /// row has CONV.
        /// </summary>
        public void UpdateBillMaterialPlan(XmlNodeList planNodes, Database db, DbTransaction dbTrans, out double sumPlanN1, out double? sumPlanN0)
        {
            double n1 = 0;
            double? n0 = null;

            for (int j = 0; j < planNodes.Count; j++)
            {
                string guid = planNodes[j].SelectSingleNode("GUID").InnerText.Trim();
                XmlNode unitFlag = planNodes[j].SelectSingleNode("UNITFLAG");
                XmlNode conv = planNodes[j].SelectSingleNode("CONV");
                XmlNode cn = planNodes[j].SelectSingleNode("CN");
                XmlNode planRemark = planNodes[j].SelectSingleNode("PLANREMARK");

                double cn1 = 0;
                double? cn0 = null;
                bool hasConv = conv != null && !string.IsNullOrEmpty(conv.InnerText.Trim());
                if ("1" == unitFlag.InnerText)
                {
                    cn1 = Convert.ToDouble(cn.InnerText);
                    if (hasConv)
                        cn0 = cn1 * Convert.ToDouble(conv.InnerText);
                }
                else
                {
                    cn0 = Convert.ToDouble(cn.InnerText);
                    if (hasConv)
                        cn1 = cn0.Value / Convert.ToDouble(conv.InnerText);
                }
                n1 += cn1;
                if (hasConv)
                {
                    if (!n0.HasValue)
                        n0 = 0;
                    n0 += cn0;
                }

                // The link row is found by its saved GUID. Its PN, RMGUID and RN columns stay as
                // they are.
                string cmdText = @"UPDATE WM_REQUIREMENTPLANNED SET CN1=" + SqlHelper.Parameter("CN1", SolvarixDB.Business) + ",CN0=" + SqlHelper.Parameter("CN0", SolvarixDB.Business)
                    + ",PLANREMARK=" + SqlHelper.Parameter("PLANREMARK", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "GUID", DbType.String, guid);
                db.AddInParameter(dbc, "CN1", DbType.Double, cn1);
                db.AddInParameter(dbc, "CN0", DbType.Double, cn0);
                db.AddInParameter(dbc, "PLANREMARK", DbType.String, planRemark == null || string.IsNullOrEmpty(planRemark.InnerText) ? null : planRemark.InnerText.Trim());
                db.ExecuteNonQuery(dbc, dbTrans);
            }

            sumPlanN1 = n1;
            sumPlanN0 = n0;
        }

        /// <summary>
        /// For every requirement link of a plan, checks that the quantity planned against a
        /// requirement line is allowed; with callBack it also writes that quantity back through
        /// Requirement. The quantity used is CN when set and PN otherwise, in the unit chosen by
        /// the requirement line's UNITFLAG. The query runs on its own connection, outside any
        /// transaction.
        /// </summary>
        public void CheckNumber(string billGuid, bool callBack)
        {
            if (callBack)
            {
                // Checks every line before any quantity is written back.
                CheckNumber(billGuid, false);
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string cmdText = @"SELECT A.RN1,A.PN1,A.CN1,A.RN0,A.PN0,A.CN0,B.GUID,B.BILLGUID,B.BILLID,B.MCODE,B.CN1-B.PLANN1 AS LEFTN1,B.CN0-B.PLANN0 AS LEFTN0,B.UNITFLAG,B.CONV,B.CLOSESTATE
                           FROM WM_REQUIREMENTPLANNED A
                           LEFT JOIN WM_REQUIREMENTDETAIL B ON A. RMGUID =B.GUID
                           WHERE A.PLANGUID=" + SqlHelper.Parameter("PLANGUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "PLANGUID", DbType.String, billGuid);
            DataSet planMaterials = db.ExecuteDataSet(dbc);
            DataTable dt = planMaterials.Tables[0];

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // UNITFLAG comes from the requirement line (B), not from the plan. It decides
                // whether the unit-1 or unit-0 columns are compared.
                int unitFlag = Convert.ToInt32(dt.Rows[i]["UNITFLAG"]);
                // CN takes priority over PN. Under flag 1, a link with PN1 8 and CN1 6 is checked
                // and written back as 6, while a link whose CN1 is still null uses 8.
                double planN = unitFlag == 1 ? (dt.Rows[i]["CN1"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["PN1"]) : Convert.ToDouble(dt.Rows[i]["CN1"])) : (dt.Rows[i]["CN0"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["PN0"]) : Convert.ToDouble(dt.Rows[i]["CN0"]));

                // A closed requirement line may only carry a zero quantity. Any positive amount
                // stops the whole check with an exception naming the requirement bill and the
                // material code.
                if (dt.Rows[i]["CLOSESTATE"].ToString() == "1" && planN > 0)
                    throw new Exception("采购需求单[" + dt.Rows[i]["BILLID"].ToString() + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]已关闭，不能下计划。");

                double rn = unitFlag == 1 ? Convert.ToDouble(dt.Rows[i]["RN1"]) : Convert.ToDouble(dt.Rows[i]["RN0"]);
                double leftN = unitFlag == 1 ? Convert.ToDouble(dt.Rows[i]["LEFTN1"]) : Convert.ToDouble(dt.Rows[i]["LEFTN0"]);
                // The quantity must fit both the link's own RN and LEFTN, which is the requirement
                // line's CN minus its PLANN. With RN1 10 and LEFTN1 6, a quantity of 7 throws and
                // 6 passes.
                if (planN > rn || planN > leftN)
                    throw new Exception("采购需求单[" + dt.Rows[i]["BILLID"].ToString() + "]中的物料[" + dt.Rows[i]["MCODE"].ToString() + "]下计划数量已超出可下计划数量。");

                if (callBack)//回写需求数量
                {
                    double? conv = null;
                    if (dt.Rows[i]["CONV"] != DBNull.Value)
                    {
                        conv = Convert.ToDouble(dt.Rows[i]["CONV"]);
                    }
                    double n1 = 0;
                    double? n0 = null;
                    // The write-back mirrors the unit. Under flag 1, n0 is filled only when CONV
                    // exists; under any other flag, n1 is planN divided by CONV.
                    if (unitFlag == 1)
                    {
                        n1 = planN;
                        if (conv.HasValue)
                        {
                            n0 = n1 * conv.Value;
                        }
                    }
                    else
                    {
                        n0 = planN;
                        n1 = n0.Value / conv.Value;
                    }
                    // For each link, PlanCallBack receives the requirement line GUID and both
                    // quantities, and then UpdateCloseState runs for that requirement bill.
                    Requirement requirement = new Requirement();
                    requirement.PlanCallBack(dt.Rows[i]["GUID"].ToString(), n1, n0);
                    requirement.UpdateCloseState(dt.Rows[i]["BILLGUID"].ToString());
                }
            }
        }

        /// <summary>
        /// Closes a plan and all of its lines in one transaction, without checking state or ordered
        /// quantities. The log entry follows the commit.
        /// </summary>
        public OperateResult Close(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    string cmdText = "UPDATE WM_PURCHASEPLAN SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand dbc = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                    db.ExecuteNonQuery(dbc, dbTrans);

                    cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET CLOSESTATE=1 WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbc = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                    db.ExecuteNonQuery(dbc, dbTrans);

                    result.GUID = guid;
                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.修改, "关闭物资采购计划单[" + guid + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// Reopens a plan only when at least one of its lines qualifies. The header and exactly the
        /// lines with ON1&lt;RN1 are reopened; fully ordered lines stay closed.
        /// </summary>
        public OperateResult Disclose(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    //判断条件：存在已关闭且未全部下单(ON1<RN1)的明细行
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                    string cmdText = "SELECT * FROM WM_PURCHASEPLANDETAIL WHERE CLOSESTATE=1 AND ON1<RN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand dbc = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                    // ExecuteScalar returns the first column of the first matching row, so null
                    // means no qualifying line. In that case ERROR is set without throwing and no
                    // update statement runs.
                    object obj = db.ExecuteScalar(dbc, dbTrans);
                    if (obj == null)
                    {
                        result.ERROR = "该单据不能被反关闭。";
                    }
                    else
                    {
                        cmdText = "UPDATE WM_PURCHASEPLAN SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        dbc = db.GetSqlStringCommand(cmdText);
                        db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                        db.ExecuteNonQuery(dbc, dbTrans);

                        // The ON1<RN1 condition keeps fully ordered lines closed, so the header
                        // can be open while some of its lines remain closed.
                        cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET CLOSESTATE=0 WHERE ON1<RN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        dbc = db.GetSqlStringCommand(cmdText);
                        db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
                        db.ExecuteNonQuery(dbc, dbTrans);

                        result.GUID = guid;
                        dbTrans.Commit();
                        Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.修改, "反关闭物资采购计划单[" + guid + "]");
                    }
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// Closes the comma-separated lines in GUIDLIST in one transaction, then recomputes the
        /// header's CLOSESTATE. Only the plan of the last listed line is recomputed; lines from
        /// other plans in the list do not get their header recomputed.
        /// </summary>
        public OperateResult CloseMaterials(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guids = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                    string[] guidArray = guids.Split(',');
                    string billGuid = "";
                    for (int i = 0; i < guidArray.Length; i++)
                    {
                        // An unknown or empty line GUID makes the BILLGUID lookup return null, and
                        // calling ToString on it throws. Everything is then rolled back and the
                        // message is returned in ERROR.
                        billGuid = CloseMaterial(guidArray[i], db, dbTrans);
                    }
                    UpdateCloseState(billGuid, db, dbTrans);
                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.修改, "关闭物资采购计划单明细[" + guids + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// Marks one line closed inside the caller's transaction. It then reads the line's plan
        /// GUID on the same transaction and returns it for UpdateCloseState.
        /// </summary>
        public string CloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            string cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            db.ExecuteNonQuery(dbc, dbTrans);

            cmdText = "SELECT BILLGUID FROM WM_PURCHASEPLANDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            return db.ExecuteScalar(dbc, dbTrans).ToString();
        }
        /// <summary>
        /// Does the same as the transactional overload, but each statement runs on its own
        /// connection outside a transaction, and the header's CLOSESTATE is not recomputed.
        /// OrderCallBack uses this overload.
        /// </summary>
        public string CloseMaterial(string guid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            db.ExecuteNonQuery(dbc);

            cmdText = "SELECT BILLGUID FROM WM_PURCHASEPLANDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            return db.ExecuteScalar(dbc).ToString();
        }

        /// <summary>
        /// Reopens the lines in GUIDLIST in one transaction, then recomputes the header's
        /// CLOSESTATE from the plan of the last listed line, as CloseMaterials does. The first line
        /// that cannot be reopened aborts the list and rolls back the lines already reopened.
        /// </summary>
        public OperateResult DiscloseMaterials(XmlDocument xmlDoc)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guids = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                    string[] guidArray = guids.Split(',');
                    string billGuid = "";
                    for (int i = 0; i < guidArray.Length; i++)
                    {
                        billGuid = DiscloseMaterial(guidArray[i], db, dbTrans);
                    }
                    UpdateCloseState(billGuid, db, dbTrans);
                    dbTrans.Commit();
                    Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.修改, "反关闭物资采购计划单明细[" + guids + "]");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTrans.Rollback();
                }
            }
            return result;
        }
        /// <summary>
        /// Reopens one line inside the caller's transaction, refusing a line that is still open or
        /// already fully ordered, and returns the line's plan GUID.
        /// </summary>
        public string DiscloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            //判断条件：1.明细行是否已关闭(CLOSESTATE=1)  2.明细行是否全部完成(ON1>=RN1)
            string cmdText = "SELECT * FROM WM_PURCHASEPLANDETAIL WHERE (CLOSESTATE=0 OR ON1>= RN1) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            DataSet ds = db.ExecuteDataSet(dbc, dbTrans);
            // The exception names the line by its SHOWORDER number, its 1-based position in the
            // saved plan.
            if (ds.Tables[0].Rows.Count > 0)
            {
                string order = ds.Tables[0].Rows[0]["SHOWORDER"].ToString();
                throw new Exception("第" + order + "行物料不能反关闭\r\n只有状态为关闭，并且已下订单数量小于审核数量的时候才能反关闭。");
            }

            cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET CLOSESTATE=0 WHERE ON1< RN1 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            db.ExecuteNonQuery(dbc, dbTrans);

            cmdText = "SELECT BILLGUID FROM WM_PURCHASEPLANDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            return db.ExecuteScalar(dbc, dbTrans).ToString();
        }

        /// <summary>
        /// Derives the header's CLOSESTATE from its lines: 1 when no line has CLOSESTATE 0, and 0
        /// as soon as one does. A plan with no lines therefore becomes closed. Returns the affected
        /// row count as a string, which is 1 for an existing header.
        /// </summary>
        public string UpdateCloseState(string guid, Database db, DbTransaction dbTrans)
        {
            //若存在未关闭的物料行，则单据不用关闭
            string cmdText = "SELECT GUID FROM WM_PURCHASEPLANDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            object obj = db.ExecuteScalar(dbc, dbTrans);
            if (obj == null || obj.ToString() == "")
                cmdText = "UPDATE WM_PURCHASEPLAN SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            else cmdText = "UPDATE WM_PURCHASEPLAN SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            return db.ExecuteNonQuery(dbc, dbTrans).ToString();
        }

        /// <summary>
        /// Transaction-less copy of the overload above, with the same rule and the same return
        /// value.
        /// </summary>
        public string UpdateCloseState(string guid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            //若存在未关闭的物料行，则单据不用关闭
            string cmdText = "SELECT GUID FROM WM_PURCHASEPLANDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            object obj = db.ExecuteScalar(dbc);
            if (obj == null || obj.ToString() == "")
                cmdText = "UPDATE WM_PURCHASEPLAN SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            else cmdText = "UPDATE WM_PURCHASEPLAN SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, guid);
            return db.ExecuteNonQuery(dbc).ToString();
        }

        /// <summary>
        /// Writes a supplier and the prices RP1 and RP0 onto every plan line linked to quotation
        /// line qmGuid through WM_PURCHASEPLANQUOTATION. It is one statement, run outside any
        /// transaction. GetMaterialsForOrder and QueryExecute read these SGUID and RP values back.
        /// </summary>
        public void PriceCallBack(string qmGuid, string sGuid, double rp1, double rp0)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string cmdText = "";
            cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business)
                + ",RP1=" + SqlHelper.Parameter("RP1", SolvarixDB.Business) + ",RP0=" + SqlHelper.Parameter("RP0", SolvarixDB.Business)
                + " WHERE GUID IN (SELECT PMGUID FROM WM_PURCHASEPLANQUOTATION WHERE QMGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ")";
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", DbType.String, qmGuid);
            db.AddInParameter(dbc, "SGUID", DbType.String, sGuid);
            db.AddInParameter(dbc, "RP1", DbType.Double, rp1);
            db.AddInParameter(dbc, "RP0", DbType.Double, rp0);
            db.ExecuteNonQuery(dbc);
        }
        /// <summary>
        /// Adds an ordered quantity to a plan line: ON1 grows by orderNumber1, and ON0 grows by
        /// orderNumber0 only when that has a value. The line is then closed at once when
        /// Parameters.RequirementTimesOrderAllowed is 0; otherwise it is closed only once ON1
        /// reaches RN1 or ON0 reaches RN0.
        /// </summary>
        public void OrderCallBack(string guid, double orderNumber1, double? orderNumber0)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string cmdText = "";
            DbCommand dbc;
            if (orderNumber0.HasValue)
            {
                cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET ON1=ON1+" + SqlHelper.Parameter("ON1", SolvarixDB.Business) + ",ON0=ON0+" + SqlHelper.Parameter("ON0", SolvarixDB.Business)
                    + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "GUID", DbType.String, guid);
                db.AddInParameter(dbc, "ON1", DbType.Double, orderNumber1);
                db.AddInParameter(dbc, "ON0", DbType.Double, orderNumber0);
            }
            else
            {
                cmdText = "UPDATE WM_PURCHASEPLANDETAIL SET ON1=ON1+" + SqlHelper.Parameter("ON1", SolvarixDB.Business)
                    + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "GUID", DbType.String, guid);
                db.AddInParameter(dbc, "ON1", DbType.Double, orderNumber1);
            }
            db.ExecuteNonQuery(dbc);

            // With the setting at 0, a single order closes the line even if it covered only part
            // of the plan: with RN1 10, an order of 4 still closes it.
            if (Parameters.RequirementTimesOrderAllowed == 0)
                CloseMaterial(guid);
            else
            {
                //采购计划是否不能多次下订单，若可以，订单中若存在数量大于等于计划数量，将计划自动关闭
                cmdText = "SELECT GUID FROM WM_PURCHASEPLANDETAIL WHERE (ON1>=RN1 OR ON0>=RN0) AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbc = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbc, "GUID", DbType.String, guid);
                // With RN1 10, raising ON1 from 6 to 10 makes the row match, and the line closes;
                // at ON1 9 it stays open. The standalone CloseMaterial used here does not
                // recompute the header's CLOSESTATE.
                object obj = db.ExecuteScalar(dbc);
                if (obj != null && obj.ToString() != "")
                {
                    CloseMaterial(guid);
                }
            }
        }

        /// <summary>
        /// Sets STATE 4 on the plan named by the workflow arguments, outside any transaction. Find
        /// without a STATE filter and Query then leave the plan out, and Delete refuses it because
        /// its STATE is no longer 0.
        /// </summary>
        public void BlankOut(RouteArgs args)
        {
            string dataGuid = args.DataGuid.ToString();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string cmdText = "UPDATE WM_PURCHASEPLAN SET STATE=4 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbc = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, dataGuid);
            db.ExecuteNonQuery(dbc);
        }
        #region "工作流对应方法"
        /// <summary>
        /// Backwards runs exactly the Forwards logic, so any state change depends only on the node
        /// ID passed in, not on the direction.
        /// </summary>
        bool IRouteHandle.Backwards(Solvarix.SyncPlant.WorkFlow.Activities.RouteArgs args)
        {
            return Forwards(args);
        }

        bool IRouteHandle.Forwards(Solvarix.SyncPlant.WorkFlow.Activities.RouteArgs args)
        {
            return Forwards(args);
        }

        /// <summary>
        /// Moves the plan's STATE according to the workflow node reached, then stores the node ID
        /// and name on the header and writes a log entry. Each statement runs on its own, outside a
        /// transaction. An exception from CheckNumber stops the method before the STATE and node
        /// updates; otherwise it returns true.
        /// </summary>
        public bool Forwards(Solvarix.SyncPlant.WorkFlow.Activities.RouteArgs args)
        {
            string billGuid = args.DataGuid.ToString();
            string wfnodeid = args.CustomString; //工作流状态代码
            string wfnodename = args.CustomStringName; //工作流状态名称
            string opinion = args.Opinion; //提交意见
            string curUserGuid = args.UserGuid;

            string cmdText = "";
            try
            {
                Database db = DatabaseFactory.CreateDatabase(Solvarix.SyncPlant.Common.SolvarixDB.Business);

                #region 单据状态处理
                DataSet ds = GetBillInfo(billGuid);
                DataTable dt = ds.Tables[0];
                // A GUID with no header row throws below instead of returning false.
                if (dt.Rows.Count > 0)
                {
                    string[] sysStates = System.Enum.GetNames(typeof(BillSysState));
                    // Only node IDs that are exact, case-sensitive names of BillSysState members
                    // are parsed. Any other ID is treated as an ordinary step and handled by the
                    // final else.
                    if (sysStates.Contains<string>(wfnodeid))
                    {
                        BillSysState syssteat = (BillSysState)System.Enum.Parse(typeof(BillSysState), wfnodeid);
                        if (syssteat == BillSysState.End)
                        {
                            // At the End node, AGREE "1" approves the plan: quantities are checked
                            // and written back to the requirements, and STATE becomes 2. Any other
                            // AGREE value, including empty, sets STATE 3 without touching the
                            // requirements.
                            if (dt.Rows[0]["AGREE"].ToString() == "1")
                            {
                                CheckNumber(billGuid, true);
                                cmdText = "UPDATE WM_PURCHASEPLAN SET STATE=2 WHERE GUID=" + SqlHelper.Parameter("GUID", Solvarix.SyncPlant.Common.SolvarixDB.Business);
                            }
                            else
                            {
                                cmdText = "UPDATE WM_PURCHASEPLAN SET STATE=3 WHERE GUID=" + SqlHelper.Parameter("GUID", Solvarix.SyncPlant.Common.SolvarixDB.Business);
                            }
                            DbCommand dbc = db.GetSqlStringCommand(cmdText);
                            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, billGuid);
                            db.ExecuteNonQuery(dbc);
                        }
                        else if (syssteat == BillSysState.Invalid)
                        {
                            // Invalid voids the plan through BlankOut, with no quantity check.
                            BlankOut(args);
                        }
                        else if (syssteat != BillSysState.Reject)
                        {
                            // For a BillSysState other than End, Invalid and Reject, quantities
                            // are checked without write-back and STATE becomes 1. Reject changes
                            // no STATE but still has its node recorded below.
                            CheckNumber(billGuid, false);
                            cmdText = "UPDATE WM_PURCHASEPLAN SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", Solvarix.SyncPlant.Common.SolvarixDB.Business);
                            DbCommand dbc = db.GetSqlStringCommand(cmdText);
                            db.AddInParameter(dbc, "GUID", System.Data.DbType.String, billGuid);
                            db.ExecuteNonQuery(dbc);
                        }
                    }
                    else
                    {
                        // Node IDs outside BillSysState get the same treatment: a check only, then
                        // STATE 1.
                        CheckNumber(billGuid, false);
                        cmdText = "UPDATE WM_PURCHASEPLAN SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", Solvarix.SyncPlant.Common.SolvarixDB.Business);
                        DbCommand dbc = db.GetSqlStringCommand(cmdText);
                        db.AddInParameter(dbc, "GUID", System.Data.DbType.String, billGuid);
                        db.ExecuteNonQuery(dbc);
                    }

                    // The node ID and name are stored for every outcome that gets this far,
                    // including Reject and Invalid.
                    cmdText = "UPDATE WM_PURCHASEPLAN SET WFSTATEID=" + SqlHelper.Parameter("WFSTATEID", Solvarix.SyncPlant.Common.SolvarixDB.Business) + ","
                            + "WFSTATENAME=" + SqlHelper.Parameter("WFSTATENAME", Solvarix.SyncPlant.Common.SolvarixDB.Business)
                            + " WHERE GUID=" + SqlHelper.Parameter("GUID", Solvarix.SyncPlant.Common.SolvarixDB.Business);
                    DbCommand dbC = db.GetSqlStringCommand(cmdText);
                    db.AddInParameter(dbC, "GUID", System.Data.DbType.String, billGuid);
                    db.AddInParameter(dbC, "WFSTATEID", System.Data.DbType.String, wfnodeid);
                    db.AddInParameter(dbC, "WFSTATENAME", System.Data.DbType.String, wfnodename);
                    db.ExecuteNonQuery(dbC);
                    Log.Write("[WM_PURCHASEPLAN]", "物资采购计划", Log.LogType.修改, "提交物资采购计划单[" + dt.Rows[0]["BILLID"].ToString() + "]");
                }
                else throw new Exception("提交的单据已不存在。");
                #endregion
                return true;
            }
            catch
            {
                // The catch only rethrows, so failures reach the workflow caller unchanged.
                throw;
            }
        }
        #endregion "工作流对应方法"
    }
}
