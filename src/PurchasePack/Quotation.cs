using System;
using System.Data;
using System.Data.Common;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    /// <summary>
    /// 物资采购询价单。
    /// </summary>
    public class Quotation : SysConfig.BillType
    {
        /// <summary>
        /// These three overrides give SysConfig.BillType the fixed code CGXJD, the table name
        /// WM_QUOTATION (returned with a leading space) and the column name BillID; AutoCode,
        /// GenerateCode and CheckTimeStamp, called further down, are inherited members.
        /// </summary>
        protected override string BillID
        {
            get { return "CGXJD"; }
        }

        protected override string TypeTable
        {
            get { return " WM_QUOTATION"; }
        }

        protected override string TableField
        {
            get { return "BillID"; }
        }

        #region 物资计划采购报价
        /// <summary>
        /// 获取计划物资供应商报价(根木XML参数中的计划物资和采购计划）。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>&lt;MGUID>计划物资GUID&lt;/MGUID>&lt;PMGUID>采购计划GUID&lt;/PMGUID>&lt;/Data></param>
        /// <returns>返回结果的xml字符串，格式为&lt;Data>&lt;GUID>询价单物资GUID&lt;/GUID>
        /// &lt;BILLGUID>询价单GUID&lt;/BILLGUID>&lt;MGUID>物资GUID&lt;/MGUID>
        /// &lt;UNITFLAG>是否采用辅助计量单位标志，0主计量单位，1辅助计量单位单位&lt;/UNITFLAG>
        /// &lt;CONV>计量单位换算率&lt;/CONV>&lt;REMARK>备注&lt;/REMARK>&lt;INCLUDED>是否包含在物资清单条件下书写的报价&lt;/INCLUDED>
        /// &lt;P1>主计量单位采购未税单价&lt;/P1>&lt;RP1>录入主辅单位中的采购未税单价&lt;/RP1>&lt;P0>辅助计量未税单价&lt;/P0>
        /// &lt;RP0>录入主辅单位中的辅助计量单位采购未税单价&lt;/RP0>
        /// &lt;RN1>主计量与库存主计量单位换算率（RN1＝当前单位1＊RN1/工作辅助计量单位1=当前单位1＊RN0/工作辅助计量单位0）&lt;/RN1>
        /// &lt;RN0>辅助计量与库存主计量单位换算率（RN0＝当前单位0*RN0/工作辅助计量单位0=当前单位0*RN1/工作辅助计量单位1）&lt;/RN0>
        /// &lt;ADDEDTAX>物资的增值税率&lt;/ADDEDTAX>&lt;TP1>主计量单位采购含税单价&lt;/TP1>&lt;TP0>辅助采购含税单价&lt;/TP0>
        /// &lt;TMONEY>含税金额&lt;/TMONEY>&lt;MONEY>不含税金额&lt;/MONEY>&lt;QMGUID>询价单物资GUID&lt;/QMGUID>
        /// &lt;SENDDATE>单据时间&lt;/SENDDATE>&lt;RECEIVER>接收单位&lt;/RECEIVER>
        /// &lt;RLINKPHONE>联系电话&lt;/RLINKPHONE>&lt;MP>采购计划号&lt;/MP>&lt;AP>采购申请号&lt;/AP>&lt;PP>编制采购物资计划时参考的原价&lt;/PP>
        /// &lt;SNAME>供应商名称&lt;/SNAME>&lt;/Data></returns>
        public OperateResult GetPlanMaterialQuotation(XmlDocument xmlDoc)
        {
            // The result starts with XML and ERROR both empty; success fills XML, and any
            // exception in the try fills ERROR with its message instead.
            OperateResult op = new OperateResult();
            // Each call creates its own Database object for the Business connection, so the read
            // methods share no connection or state with one another.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // MGUID, PMGUID and ISHISTORY must all be present: a missing node makes
                // SelectSingleNode return null, the InnerText access throws, and the catch reports
                // it through op.ERROR before any query runs.
                string mGuid = xmlDoc.SelectSingleNode("//MGUID").InnerText.Trim();
                string pmGuid = xmlDoc.SelectSingleNode("//PMGUID").InnerText.Trim();
                string isHistory = xmlDoc.SelectSingleNode("//ISHISTORY").InnerText.Trim();
                // The base query lists every quotation line for one material, with send date,
                // receiver and phone from its header, plan reference fields from WM_MATCODE and
                // the supplier name; the LEFT JOINs keep a line even when its header, material
                // code or supplier row is absent, leaving those columns null.
                string strSql = "SELECT A.GUID,A.BILLID,A.MUNIT,A.UNITFLAG,A.MAINUNIT,A.ASSUNIT,A.ADDEDTAX,A.RN1,A.RN0,A.TP1,A.P1,A.TP0,A.P0,A.TMONEY,A.MONEY,\r\n                                B.SENDDATE, B.RECEIVER, B.RLINKPHONE,C.MP,C.AP,C.PP,D.SNAME\r\n                                FROM WM_QUOTATIONDETAIL A\r\n                                LEFT JOIN WM_QUOTATION B ON A.BILLGUID=B.GUID\r\n                                LEFT JOIN WM_MATCODE C ON C.GUID=A.MGUID\r\n                                LEFT JOIN WM_SUPPLIER D ON B.SGUID=D.GUID\r\n                                WHERE A.MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                // ISHISTORY picks the plan filter: "0" keeps lines linked to this plan, "1" keeps
                // lines linked to some other plan, and any other value adds no plan filter, so
                // every quoted line for the material comes back. A line linked both to this plan
                // and to another one passes either subquery.
                if (isHistory == "0")
                {
                    strSql += " AND A.GUID IN(SELECT QMGUID FROM WM_PURCHASEPLANQUOTATION WHERE PMGUID=" + SqlHelper.Parameter("PMGUID", SolvarixDB.Business) + ")";
                }
                else if (isHistory == "1")
                {
                    strSql += " AND A.GUID IN(SELECT QMGUID FROM WM_PURCHASEPLANQUOTATION WHERE PMGUID<>" + SqlHelper.Parameter("PMGUID", SolvarixDB.Business) + ")";
                }
                // Newest send date first; lines with the same date are ordered by supplier name,
                // also descending.
                strSql += " ORDER BY B.SENDDATE DESC, D.SNAME DESC";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                // The names given to AddInParameter match the ones passed to SqlHelper.Parameter
                // when the SQL was built; renaming one side alone leaves a placeholder without its
                // value.
                db.AddInParameter(dbCmd, "MGUID", DbType.String, mGuid);
                db.AddInParameter(dbCmd, "PMGUID", DbType.String, pmGuid);
                // Rows of the result table are written under element R, the row name the other
                // XML-returning queries here also use.
                op.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception ex)
            {
                // Only the message text is kept; the caller sees a non-empty ERROR and an empty
                // XML.
                op.ERROR = ex.Message;
            }
            return op;
        }

        /// <summary>
        /// 获取计划物资供应商的询价单（报价）。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>&lt;MGUID>计划物资GUID&lt;/MGUID>&lt;PMGUID>采购计划GUID&lt;/PMGUID>&lt;/Data></param>
        /// <returns>返回询价单xml字符串，格式为&lt;Data>&lt;GUID>询价单GUID&lt;/GUID>
        /// &lt;BILLID>询价单编号&lt;/BILLID>&lt;SGUID>供应商GUID&lt;/SGUID>&lt;SENDDATE>单据时间&lt;/SENDDATE>
        /// &lt;RLINKPHONE>联系电话&lt;/RLINKPHONE>&lt;SNAME>供应商名称&lt;/SNAME>&lt;/Data></returns>
        public OperateResult GetPlanMaterialQuoteBill(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Both MGUID and PMGUID are required; there is no ISHISTORY switch here, so only
                // bills tied to this plan are found.
                string mGuid = xmlDoc.SelectSingleNode("//MGUID").InnerText.Trim();
                string pmGuid = xmlDoc.SelectSingleNode("//PMGUID").InnerText.Trim();
                // Returns whole header rows plus supplier name for each bill that has at least one
                // line for this material linked to this plan; because the bills are picked with
                // IN, a bill with several matching lines still appears once.
                string strSql = "SELECT C.*,D.SNAME\r\n                                FROM WM_QUOTATION C\r\n                                LEFT JOIN WM_SUPPLIER D ON C.SGUID=D.GUID\r\n                                WHERE C.GUID IN(\r\n                                    SELECT A.BILLGUID \r\n                                    FROM WM_QUOTATIONDETAIL A\r\n                                    LEFT JOIN WM_QUOTATION B ON A.BILLGUID=B.GUID\r\n                                    WHERE A.MGUID="
                    + SqlHelper.Parameter("MGUID", SolvarixDB.Business)
                    + " AND A.GUID IN(SELECT QMGUID FROM WM_PURCHASEPLANQUOTATION WHERE PMGUID="
                    + SqlHelper.Parameter("PMGUID", SolvarixDB.Business) + ") )";

                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "MGUID", DbType.String, mGuid);
                db.AddInParameter(dbCmd, "PMGUID", DbType.String, pmGuid);
                op.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }
        #endregion

        #region 获取物资采购报价单信息

        /// <summary>
        /// 获取单据需要的所有信息(根据XML参数中的单据GUID)。
        /// </summary>
        /// <param name="xmlDoc">GUID物资采购询价单GUID</param>
        /// <returns>返回结果的xml字符串格式为&lt;Data>[物资采购询价单信息]&lt;/Data></returns>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            try
            {
                // GUID is the bill's own GUID; the three queries below key on it against the
                // header, its lines and its plan link rows.
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DataSet dataSetBill = GetBillInfo(billGuid);
                DataSet dataSetBillMaterials = GetBillMaterials(billGuid);
                DataSet dataSetQuotePlan = GetQuotePlan(billGuid);
                XmlDocument billInfo = new XmlDocument();
                XmlDocument billMats = new XmlDocument();
                XmlDocument quotePlan = new XmlDocument();
                // The second argument names each row element and the third the root, which is why
                // the header is then found at /Root/MASTER and the lines and links under /MATS and
                // /QUOTEPLAN.
                billInfo.LoadXml(DataSetCast.DataSetToXml(dataSetBill, "MASTER", "Root"));
                billMats.LoadXml(DataSetCast.DataSetToXml(dataSetBillMaterials, "R", "MATS"));
                quotePlan.LoadXml(DataSetCast.DataSetToXml(dataSetQuotePlan, "R", "QUOTEPLAN"));

                XmlDocument doc = new XmlDocument();
                XmlElement elmRoot = doc.CreateElement("Data");
                doc.AppendChild(elmRoot);
                // If any of these selections finds nothing, the OuterXml access below throws and
                // the message lands in op.ERROR.
                XmlNode nodeBill = billInfo.SelectSingleNode("/Root/MASTER");
                XmlNode nodeMats = billMats.SelectSingleNode("/MATS");
                XmlNode nodeQuotePlan = quotePlan.SelectSingleNode("/QUOTEPLAN");

                // The reply is a Data element holding MASTER, then MATS, then QUOTEPLAN. Add,
                // Update and Audit read the same paths (//MASTER/..., //MATS//R and
                // //QUOTEPLAN//R), so a document fetched here can be edited and sent back through
                // SaveBill. Only the first MASTER row is used.
                elmRoot.InnerXml = nodeBill.OuterXml + nodeMats.OuterXml + nodeQuotePlan.OuterXml;
                op.XML = doc.OuterXml;
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }

        /// <summary>
        /// 获取物资采购询价单主表。
        /// </summary>
        /// <param name="billGuid">物资采购询价单GUID。</param>
        /// <returns>返回表示物资采购询价单主表的数据集。</returns>
        public DataSet GetBillInfo(string billGuid)
        {
            // The three helpers below have no try/catch, so database errors reach their caller;
            // GetAll and Confirm call them inside a try whose catch turns the error into op.ERROR.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Header columns plus supplier name; a header with no matching supplier still comes
            // back, with SNAME null.
            string strSql = "SELECT A.*,B.SNAME FROM WM_QUOTATION A ";
            strSql += " LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID";
            strSql += " WHERE A.GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 获取物资采购询价单明细。
        /// </summary>
        /// <param name="billGuid">物资采购询价单GUID。</param>
        /// <returns>返回表示物资采购询价单明细的数据集。</returns>
        public DataSet GetBillMaterials(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // Lines come back in SHOWORDER order, the 1-based position AddBillMaterial stores from
            // each row's place in the saved MATS list, so lines are read back in the order they
            // were saved. Confirm reads this same set to check prices before confirming.
            string strSql = "SELECT A.*,B.MP,B.AP,B.PP,C.SENDDATE \r\n                                FROM WM_QUOTATIONDETAIL A \r\n                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID \r\n                                LEFT JOIN WM_QUOTATION C ON A.BILLGUID=C.GUID\r\n                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY SHOWORDER";
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 获取物资采购询价单明细对应的采购计划物资。
        /// </summary>
        /// <param name="billGuid">物资采购询价单GUID。</param>
        /// <returns>返回表示物资采计划与采购询价单关系的数据集。</returns>
        public DataSet GetQuotePlan(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // QGUID on each link row holds the bill GUID; AddQuotePlan writes it together with the
            // line GUID (QMGUID) and the plan material GUID (PMGUID).
            string strSql = "SELECT * FROM WM_PURCHASEPLANQUOTATION WHERE  QGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(dbCmd);
        }

        #endregion

        #region 查询询价单

        /// <summary>
        /// 获取需要设置最优报价的询价单(根据XML参数中的条件)。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>[单据列表查询参数]&lt;/Data></param>
        /// <returns>返回结果的xml字符串，格式为&lt;Data>[单据列表查询返回数据集]&lt;/Data></returns>
        public DataSet GetBillForPrice(XmlDocument xmlDoc)
        {
            // Both date bounds are optional: a missing or empty node adds no condition, so with
            // neither given every bill passing the state test is listed.
            XmlNode bDateNode = xmlDoc.SelectSingleNode("//BDATE");
            XmlNode eDateNode = xmlDoc.SelectSingleNode("//EDATE");
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // STATE=1 with no PRICESHEETGUID selects bills confirmed or audited and not yet tied
            // to a price sheet. PriceCallBack moves a bill to STATE 2 with a sheet GUID, taking it
            // off this list, and ClearCallBack returns it to STATE 1 with NULL, putting it back.
            // Both NULL and empty text count as unset.
            string strSql = @"SELECT A.*,B.SNAME
                                FROM WM_QUOTATION A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID
                                WHERE  STATE=1 AND (PRICESHEETGUID IS NULL OR PRICESHEETGUID='') ";
            // BDATE is inclusive from the start of its value.
            strSql += (bDateNode == null || string.IsNullOrEmpty(bDateNode.InnerText)) ? "" : " AND A.SENDDATE>=" + SqlHelper.SqlDate(bDateNode.InnerText.Trim(), SolvarixDB.Business);
            // The end bound is moved to the next day and made exclusive: an end date D becomes
            // SENDDATE before D plus one day, so a bill sent at 17:30 on day D is still included.
            // Convert.ToDateTime throws on text it cannot parse, and with no catch in this method
            // the exception reaches the caller.
            strSql += (eDateNode == null || string.IsNullOrEmpty(eDateNode.InnerText)) ? "" : " AND A.SENDDATE<" + SqlHelper.SqlDate(Convert.ToDateTime(eDateNode.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
            strSql += " ORDER BY A.BILLID DESC";
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            // No parameters are bound here; the date bounds are placed in the SQL as literals
            // built by SqlHelper.SqlDate.
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 获取确认或审核过的询价单明细物资列表(根据XML参数中的条件MAGUIDLIST)。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>[物资GUID]&lt;/Data></param>
        /// <returns>返回结果的xml字符串，格式为&lt;Data>[物资采购审核单物资列表数据集]&lt;/Data></returns>
        public OperateResult GetQuotationMaterials(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // GUIDLIST is a comma-separated list of bill GUIDs, and each entry gets its own
                // placeholder GUID0, GUID1 and so on; "A,B" gives two placeholders inside IN(...).
                // Entries are not trimmed one by one, so a space after a comma stays part of the
                // GUID. An empty list still yields one empty entry, which matches no bill.
                string guidList = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                string[] guids = guidList.Split(',');
                string inList = "";
                for (int k = 0; k < guids.Length; k++)
                {
                    inList += (k == 0 ? "" : ",") + SqlHelper.Parameter("GUID" + k, SolvarixDB.Business);
                }
                // RP1 and RP0 always carry the stored untaxed P1 and P0, whatever the tax setting
                // below picks for the columns named P1 and P0.
                string strSql = @"SELECT A.GUID,A.BILLGUID,A.MGUID, A.UNITFLAG,A.CONV,A.REMARK,A.SELECTED,A.P1 AS RP1,A.P0 AS RP0,A.RN1,A.RN0,
                                A.MUNIT,A.UNITFLAG,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,";
                // With RequestPriceTaxIncluded equal to 1, the result columns P1 and P0 hold the
                // tax-included TP1 and TP0; otherwise they repeat the untaxed prices, so a
                // consumer reading P1 gets whichever basis the setting selects.
                if (SysConfig.Parameters.RequestPriceTaxIncluded == 1)
                    strSql += "A.TP1 AS P1, A.TP0 AS P0";
                else
                    strSql += "A.P1 AS P1, A.P0 AS P0";

                strSql += @", B.SGUID,C.MP, C.AP,C.PP
                                FROM WM_QUOTATIONDETAIL A
                                LEFT JOIN WM_QUOTATION B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                                WHERE A.BILLGUID in (" + inList + ")";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                // This loop walks guids in the same order as the one that built inList, so
                // placeholder GUIDk is bound to the k-th entry.
                for (int k = 0; k < guids.Length; k++)
                {
                    db.AddInParameter(dbCmd, "GUID" + k, DbType.String, guids[k]);
                }
                // All matching lines of all listed bills come back together in one R list;
                // BILLGUID on each row tells which bill it belongs to.
                op.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }
        /// <summary>
        /// 获取询价单列表(根据XML参数中的条件)。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>[采购询价单查询参数]&lt;/Data></param>
        /// <returns>返回结果的xml字符串，结构为&lt;Data>[采购询价单查询返回数据集]&lt;/Data></returns>
        public OperateResult Query(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Every filter is optional; WHERE 1=1 lets each present one be appended with a
                // leading AND without checking whether it is the first.
                XmlNode bDateNode = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode eDateNode = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode bIDNode = xmlDoc.SelectSingleNode("//BILLID");
                XmlNode senderNode = xmlDoc.SelectSingleNode("//SENDER");
                XmlNode supNode = xmlDoc.SelectSingleNode("//SUPPLIER");
                XmlNode stateNode = xmlDoc.SelectSingleNode("//STATE");
                string strSql = @"SELECT A.GUID,A.BILLID,A.SUBJECT,A.SENDDATE,A.RECEIVER,A.RLINKPHONE,A.RFAX,A.SENDERNAME,A.STATE,
                                B.SID,B.SNAME
                                FROM WM_QUOTATION A 
                                LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID 
                                WHERE 1=1 ";
                strSql += (bDateNode == null || string.IsNullOrEmpty(bDateNode.InnerText)) ? "" : " AND A.SENDDATE >=" + SqlHelper.SqlDate(bDateNode.InnerText.Trim(), SolvarixDB.Business);
                strSql += (eDateNode == null || string.IsNullOrEmpty(eDateNode.InnerText)) ? "" : " AND A.SENDDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(eDateNode.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                // BILLID, SENDER and SUPPLIER are matched through SqlHelper.SqlLike; a sender
                // matches on either its id or its name, and a supplier on either its mnemonic code
                // or its name.
                strSql += (bIDNode == null || string.IsNullOrEmpty(bIDNode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike(" A.BILLID", bIDNode.InnerText.Trim(), true, true);
                strSql += (senderNode == null || string.IsNullOrEmpty(senderNode.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("A.SENDERID", senderNode.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("A.SENDERNAME", senderNode.InnerText.Trim(), true, true) + ")";
                strSql += (supNode == null || string.IsNullOrEmpty(supNode.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("B.MNEMONICCODE", supNode.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("B.SNAME", supNode.InnerText.Trim(), true, true) + ")";
                // STATE is the only filter bound as a parameter; the check before AddInParameter
                // below repeats this exact condition, so the placeholder and its value are added
                // together or not at all.
                strSql += (stateNode == null || string.IsNullOrEmpty(stateNode.InnerText)) ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business) + " ";
                // Bills are listed by bill number, ascending.
                strSql += " ORDER BY A.BILLID";

                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                if (stateNode != null && !string.IsNullOrEmpty(stateNode.InnerText))
                {
                    db.AddInParameter(dbCmd, "STATE", DbType.String, stateNode.InnerText.Trim());
                }
                // On success XML holds one R row per bill, each with supplier SID and SNAME from
                // the join.
                op.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }

        /// <summary>
        /// 获询价物资列表（根据XML参数中的物资快速定位条件）。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>[询价单物资快速定位条件]&lt;/Data></param>
        /// <returns>返回结果的xml字符串，格式为&lt;Data>[询价单物资列表数据集]&lt;/Data></returns>
        public OperateResult QueryMaterials(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode mCodeNode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode mNameNode = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode specsNode = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode mCodeMnNode = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode supNode = xmlDoc.SelectSingleNode("//SUPPLIER");
                XmlNode msIDNode = xmlDoc.SelectSingleNode("//MSID");
                // MSID may list several comma-separated codes; a missing or empty node leaves the
                // array empty and skips the code filter entirely.
                string[] msIDArray = new string[0];
                if (msIDNode != null && !string.IsNullOrEmpty(msIDNode.InnerText))
                {
                    msIDArray = msIDNode.InnerText.Trim().Split(',');
                }
                // The inner query TMP yields one row per material, supplier and send date, keyed
                // by a GUID built by joining MGUID and SGUID, with the latest UPDATESTAMP in that
                // group. The two outer subqueries then take the largest TP1 and P1 among lines
                // with that same material, supplier, send date and stamp, so each row shows the
                // prices of the most recently saved bill of that day.
                string strSql = @"SELECT TMP.*,
                                (SELECT MAX(A2.TP1) FROM WM_QUOTATIONDETAIL A2 LEFT JOIN WM_QUOTATION  B2 ON A2.BILLGUID=B2.GUID 
                                WHERE A2.MGUID=TMP.MGUID AND B2.SGUID=TMP.SGUID AND B2.SENDDATE=TMP.SENDDATE AND B2.UPDATESTAMP=TMP.UPDATESTAMP) AS TP1,
                                (SELECT MAX(A3.P1) FROM WM_QUOTATIONDETAIL A3 LEFT JOIN WM_QUOTATION  B3 ON A3.BILLGUID=B3.GUID 
                                WHERE A3.MGUID=TMP.MGUID AND B3.SGUID=TMP.SGUID AND B3.SENDDATE=TMP.SENDDATE AND B3.UPDATESTAMP=TMP.UPDATESTAMP) AS P1
                                FROM";

                strSql += " (SELECT DISTINCT " + SqlHelper.SqlConcat(SolvarixDB.Business, "A.MGUID", "B.SGUID") + " AS GUID, A.MGUID,B.SGUID,C.MCODE,C.MNAME,C.SPECS,C.MATERIAL,C.MAINUNIT,C.PP,D.SNAME,B.SENDDATE,MAX(B.UPDATESTAMP) AS UPDATESTAMP";
                strSql += " FROM WM_QUOTATIONDETAIL A";
                strSql += " LEFT JOIN WM_QUOTATION  B ON A.BILLGUID=B.GUID";
                strSql += " INNER JOIN WM_MATCODE C ON A.MGUID=C.GUID";
                strSql += " LEFT JOIN WM_SUPPLIER D ON D.GUID =B.SGUID";
                // Only lines at STATE 1 or 2 count, the states Audit, Confirm and PriceCallBack
                // set; lines still at 0 are left out.
                strSql += " WHERE A.STATE IN (1,2) ";
                // MNEMONICCODE filters on the material master's code, while MCODE, MNAME and SPECS
                // below filter on the copies stored on each quotation line.
                strSql += (mCodeMnNode == null || string.IsNullOrEmpty(mCodeMnNode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNEMONICCODE", mCodeMnNode.InnerText.Trim(), true, true);
                strSql += (supNode == null || string.IsNullOrEmpty(supNode.InnerText)) ? "" : " AND (" + SqlHelper.SqlLike("D.MNEMONICCODE", supNode.InnerText.Trim(), true, true) + " OR " + SqlHelper.SqlLike("D.SNAME", supNode.InnerText.Trim(), true, true) + ")";
                strSql += (mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", mCodeNode.InnerText.Trim(), true, true);
                strSql += (mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", mNameNode.InnerText.Trim(), true, true);
                strSql += (specsNode == null || string.IsNullOrEmpty(specsNode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", specsNode.InnerText.Trim(), true, true);
                if (msIDArray.Length > 0)
                {
                    // The group opens with the always-false 1<>1 so each code can be appended as "
                    // OR ..."; for "A,B" it becomes (1<>1 OR match A OR match B). Empty entries
                    // are skipped, so when every entry is empty, as with ",", the group stays
                    // false and no row is returned.
                    strSql += " AND (1<>1 ";
                    for (int i = 0; i < msIDArray.Length; i++)
                    {
                        strSql += (msIDArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.MSID", msIDArray[i], false, true);
                    }
                    strSql += " ) ";
                }
                // This keeps only the latest send date of each material from each supplier. No
                // derived table here: MariaDB does not see the outer A and B inside one.
                strSql += " AND B.SENDDATE = (SELECT MAX(B1.SENDDATE)";
                strSql += " FROM WM_QUOTATIONDETAIL A1 LEFT JOIN WM_QUOTATION  B1 ON A1.BILLGUID=B1.GUID";
                strSql += " WHERE A1.MGUID=A.MGUID AND B1.SGUID=B.SGUID)";
                // The GROUP BY list names every non-aggregated column of the inner SELECT; a
                // column added there has to be added here as well.
                strSql += " GROUP BY A.MGUID,B.SGUID,C.MCODE,C.MNAME,C.SPECS,C.MATERIAL,C.MAINUNIT,C.PP,D.SNAME,B.SENDDATE) TMP";
                // Sorting by MGUID keeps the rows of all suppliers for one material together.
                strSql += " ORDER BY MGUID";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                op.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }

        /// <summary>
        /// 获取已确认或审核的物资历史报价记录比较视图。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>&lt;MGUID>物资GUID&lt;/MGUID>&lt;/Data></param>
        /// <returns>返回结果的xml字符串，格式为&lt;Data>[物资历史报价单数据集]&lt;/Data></returns>
        public OperateResult QueryHistoryMaterials(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // MGUID is required; the rows are every line for that material whose header STATE
                // is 1 or 2, each with bill number and send date, the material's plan and tax
                // fields and the supplier name, ordered by bill number.
                string mGuid = xmlDoc.SelectSingleNode("//MGUID").InnerText.Trim();
                string strSql = @"SELECT A.GUID,A.BILLID,A.SENDDATE,B.*,
                                C.MP,C.AP,C.PP,C.ADDEDTAX,C.MNEMONICCODE,
                                D.SNAME
                                FROM WM_QUOTATIONDETAIL B
                                LEFT JOIN WM_QUOTATION A  ON A.GUID=B.BILLGUID
                                LEFT JOIN WM_MATCODE C ON B.MGUID=C.GUID
                                LEFT JOIN WM_SUPPLIER D ON A.SGUID=D.GUID 
                                WHERE A.STATE IN (1,2) ";
                strSql += " AND B.MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                strSql += " ORDER BY A.BILLID";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "MGUID", DbType.String, mGuid);
                op.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }
        #endregion

        #region 保存与删除单据等方法
        /// <summary>
        /// 删除供应商报价单的所有物资信息。
        /// </summary>
        /// <param name="billGuid">物资采购询价单GUID。</param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every line of the bill, then every link row whose QGUID is the bill, both on
            // the caller's transaction; the header row stays. Update and Audit call this before
            // re-inserting lines, so the lines and links sent in the XML replace the stored ones
            // instead of adding to them.
            string strSql = "DELETE WM_QUOTATIONDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(dbCmd, dbTrans);

            strSql = "DELETE WM_PURCHASEPLANQUOTATION WHERE QGUID =" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(dbCmd, dbTrans);
        }

        /// <summary>
        /// 保存物资采购询价单信息。
        /// </summary>
        /// <param name="xmlString">xml数据。参数示例：&lt;Data>[物资采购询价单数据]&lt;/Data></param>
        /// <returns>若操作成功，error属性值为空，customerinfo属性值报价单单据编号；若操作失败，error属性值为返回的错误信息，customerinfo属性值为空。
        /// xml数据.返回示例&lt;Data>&lt;CUSTOMERINFO>list&lt;/CUSTOMERINFO>&lt;GUID>guid&lt;/GUID>&lt;UPDATESTAMP>UPDATESTAMP&lt;/UPDATESTAMP>&lt;/Data>。</returns>
        public OperateResult Save(string xmlString)
        {
            // Parsing happens outside any try, so malformed XML throws XmlException to the caller
            // instead of coming back in ERROR.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlString);
            // Both entry points end in SaveBill; Save only adds the parsing step.
            return SaveBill(doc);
        }

        /// <summary>
        /// 保存物资采购询价单信息。
        /// </summary>
        /// <param name="xmlDoc">xml参数。例：&lt;Data>&lt;MASTER>物资采购询价单主表数据&lt;/MASTER>&lt;MATLIST>物资采购询价单物资明细列表&lt;/MATLIST>&lt;/Data></param>
        /// <returns>若操作成功，error属性值为空，updatestamp属性值为单据更新时间字符串（用于判断表中记录使用的时间戳）；
        /// 若操作失败，error属性值为返回的错误信息，updatestamp属性值为空。</returns>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            // This op is replaced by the result of Add, Update or Audit, so the GUID, UPDATESTAMP
            // and CUSTOMERINFO they set reach the caller unchanged on success.
            OperateResult op = new OperateResult();
            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // One transaction covers the header write, the line deletes and re-inserts and
                    // the plan links, so a failure anywhere leaves the bill as it was.
                    DbTransaction tran = conn.BeginTransaction();
                    // A missing or empty CMDTYPE throws before any write.
                    XmlNode cmdtypeNode = xmlDoc.SelectSingleNode("//CMDTYPE");
                    if (cmdtypeNode == null || string.IsNullOrEmpty(cmdtypeNode.InnerText))
                    {
                        throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    }
                    try
                    {
                        // CMDTYPE is compared after ToLower, so "INSERT" and "insert" are the
                        // same. A value other than the three runs none of them: ERROR stays empty,
                        // the unchanged transaction commits and a type B log entry is written with
                        // an empty bill number.
                        if ("insert" == cmdtypeNode.InnerText.ToLower())
                        {
                            op = Add(xmlDoc, db, tran);
                        }
                        else if ("update" == cmdtypeNode.InnerText.ToLower())
                        {
                            op = Update(xmlDoc, db, tran);
                        }
                        else if ("audit" == cmdtypeNode.InnerText.ToLower())
                        {
                            op = Audit(xmlDoc, db, tran); ;
                        }
                        // Update and Audit catch their own exceptions into op.ERROR instead of
                        // throwing; turning a non-empty ERROR back into an exception here is what
                        // sends those failures to the Rollback below. Add throws directly and
                        // reaches the same catch.
                        if (!string.IsNullOrEmpty(op.ERROR))
                        {
                            throw new Exception(op.ERROR); 
                        }
                        tran.Commit();
                        // The log entry is written only after Commit, so a rolled-back save leaves
                        // none; an insert is logged as type A and every other command as type B,
                        // both with the bill number from CUSTOMERINFO.
                        if ("insert" == cmdtypeNode.InnerText.ToLower())
                        {
                            Log.Write("WM_QUOTATIOND]", "物资采购询价", Log.LogType.A, "添加物资采购询价单[" + op.CUSTOMERINFO + "]");
                        }
                        else
                        {
                            Log.Write("WM_QUOTATIOND]", "物资采购询价", Log.LogType.B, "保存物资采购询价单[" + op.CUSTOMERINFO + "]");
                        }
                    }
                    catch
                    {
                        // Rollback, then rethrow so the outer catch records the message in
                        // op.ERROR.
                        tran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an Update or Audit failure op still carries the GUID, UPDATESTAMP and
                // CUSTOMERINFO set before the error, so ERROR, not those fields, tells whether the
                // save took effect.
                op.ERROR = ex.Message;
            }
            return op;
        }

        /// <summary>
        /// 添加物资采购询价单信息。
        /// </summary>
        /// <param name="xmlDoc">xml参数，例：&lt;Data>&lt;MASTER>物资采购询价单主表数据&lt;/MASTER>&lt;MATLIST>物资采购询价单物资明细列表&lt;/MATLIST>&lt;/Data></param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        /// <returns>若操作成功，error属性值为空，updatestamp属性值为单据更新时间字符串（用于判断表中记录使用的时间戳）；
        /// 若操作失败，error属性值为返回的错误信息，updatestamp属性值为空。</returns>
        public OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult op = new OperateResult();
            string billID = "";
            // AutoCode() returning 0 means the bill number comes from the client's BILLID node;
            // any other value has GenerateCode produce one on the same connection and transaction.
            if (AutoCode() == 0)
            {
                billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            }
            else
            {
                billID = GenerateCode(db, dbTrans);
            }

            // Looks up the chosen bill number; a null or empty result means no header has it yet
            // and the insert goes ahead, otherwise the method throws 单据编号已存在 and SaveBill rolls
            // back.
            string strSql = "SELECT BILLID FROM WM_QUOTATION WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billID);
            object tmp = db.ExecuteScalar(dbCmd, dbTrans);
            if (tmp == null || tmp.ToString() == "")
            {
                // The new header GUID is 32 upper-case hex digits without hyphens (format "N");
                // AddBillMaterial makes line GUIDs the same way.
                string billGuid = Guid.NewGuid().ToString("N").ToUpper();
                XmlNode sguidNode = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode faxPageNode = xmlDoc.SelectSingleNode("//MASTER/FAXPAGE");
                XmlNode subjectNode = xmlDoc.SelectSingleNode("//MASTER/SUBJECT");
                XmlNode receiverNode = xmlDoc.SelectSingleNode("//MASTER/RECEIVER");
                XmlNode rfaxNode = xmlDoc.SelectSingleNode("//MASTER/RFAX");
                XmlNode rLinkPhoneNode = xmlDoc.SelectSingleNode("//MASTER/RLINKPHONE");
                XmlNode sendCompanyNode = xmlDoc.SelectSingleNode("//MASTER/SENDCOMPANY");
                XmlNode sCompanyAddrNode = xmlDoc.SelectSingleNode("//MASTER/SCOMPANYADDR");
                XmlNode sendDateNode = xmlDoc.SelectSingleNode("//MASTER/SENDDATE");
                XmlNode sFaxNode = xmlDoc.SelectSingleNode("//MASTER/SFAX");
                XmlNode sEmailNode = xmlDoc.SelectSingleNode("//MASTER/SEMAIL");
                XmlNode sLinkPhoneNode = xmlDoc.SelectSingleNode("//MASTER/SLINKPHONE");
                XmlNode remarkNode = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                // QUOTESOURCE is stored as an empty string when its node is missing, while the
                // other optional header fields below become NULL when missing or empty.
                string quoteSource = xmlDoc.SelectSingleNode("//MASTER/QUOTESOURCE") == null ? "" : xmlDoc.SelectSingleNode("//MASTER/QUOTESOURCE").InnerText;
                // One DateTime serves as CREATEDATE and, converted to an OLE Automation date (a
                // day count with the time of day in the fraction, so noon adds 0.5), as
                // UPDATESTAMP.
                DateTime now = DateTime.Now;

                op.GUID = billGuid;
                // The stamp goes back as text so the client can send it with its next Update or
                // Audit, where CheckTimeStamp compares it.
                op.UPDATESTAMP = now.ToOADate().ToString();
                op.CUSTOMERINFO = billID;

                // The header starts at STATE 0 (the literal after BILLID) and takes the sender
                // GUID, id and name from the logged-in user, not from the XML.
                strSql = @"INSERT INTO WM_QUOTATION(GUID,BILLID,STATE,SENDERGUID,SENDERID,SENDERNAME,CREATEDATE,UPDATESTAMP,
                        SGUID,FAXPAGE,SUBJECT,RECEIVER,RFAX,RLINKPHONE,SENDCOMPANY,SCOMPANYADDR,SENDDATE,SFAX,SEMAIL,SLINKPHONE,REMARK,QUOTESOURCE) VALUES("
                    + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + @",0,"
                    + SqlHelper.Parameter("SENDERGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SENDERID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SENDERNAME", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("FAXPAGE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SUBJECT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("RECEIVER", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("RFAX", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("RLINKPHONE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SENDCOMPANY", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SCOMPANYADDR", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SENDDATE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SFAX", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SEMAIL", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SLINKPHONE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("QUOTESOURCE", SolvarixDB.Business) + ")";

                dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCmd, "BILLID", DbType.String, billID);
                db.AddInParameter(dbCmd, "SENDERGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(dbCmd, "SENDERID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(dbCmd, "SENDERNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(dbCmd, "CREATEDATE", DbType.DateTime, now);
                db.AddInParameter(dbCmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
                db.AddInParameter(dbCmd, "SGUID", DbType.String, ((sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText)) ? null : sguidNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "FAXPAGE", DbType.Int32, ((faxPageNode == null || string.IsNullOrEmpty(faxPageNode.InnerText)) ? null : faxPageNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SUBJECT", DbType.String, ((subjectNode == null || string.IsNullOrEmpty(subjectNode.InnerText)) ? null : subjectNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RECEIVER", DbType.String, ((receiverNode == null || string.IsNullOrEmpty(receiverNode.InnerText)) ? null : receiverNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RFAX", DbType.String, ((rfaxNode == null || string.IsNullOrEmpty(rfaxNode.InnerText)) ? null : rfaxNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RLINKPHONE", DbType.String, ((rLinkPhoneNode == null || string.IsNullOrEmpty(rLinkPhoneNode.InnerText)) ? null : rLinkPhoneNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SENDCOMPANY", DbType.String, ((sendCompanyNode == null || string.IsNullOrEmpty(sendCompanyNode.InnerText)) ? null : sendCompanyNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SCOMPANYADDR", DbType.String, ((sCompanyAddrNode == null || string.IsNullOrEmpty(sCompanyAddrNode.InnerText)) ? null : sCompanyAddrNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SENDDATE", DbType.DateTime, ((sendDateNode == null || string.IsNullOrEmpty(sendDateNode.InnerText)) ? null : sendDateNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SFAX", DbType.String, ((sFaxNode == null || string.IsNullOrEmpty(sFaxNode.InnerText)) ? null : sFaxNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SEMAIL", DbType.String, ((sEmailNode == null || string.IsNullOrEmpty(sEmailNode.InnerText)) ? null : sEmailNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SLINKPHONE", DbType.String, ((sLinkPhoneNode == null || string.IsNullOrEmpty(sLinkPhoneNode.InnerText)) ? null : sLinkPhoneNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "REMARK", DbType.String, ((remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText)) ? null : remarkNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "QUOTESOURCE", DbType.String, quoteSource);
                db.ExecuteNonQuery(dbCmd, dbTrans);

                // Each R under MATS becomes one line with SHOWORDER i+1. The row's own GUID is the
                // key the client used to tie it to QUOTEPLAN rows through QMGUID; those rows are
                // linked to the new line GUID that AddBillMaterial returns, not to the client key.
                XmlNodeList matNodes = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < matNodes.Count; i++)
                {
                    string matGuid = AddBillMaterial(billGuid, billID, i + 1, matNodes.Item(i), db, dbTrans);
                    // GUID must be present on every MATS row; when it is missing the exception
                    // comes after the line was inserted, and SaveBill's rollback removes that line
                    // again.
                    string qMGuid = matNodes[i].SelectSingleNode("GUID").InnerText.Trim();
                    // A line with no matching QUOTEPLAN rows gets no plan links, since
                    // AddQuotePlan then loops zero times.
                    XmlNodeList subNodes = xmlDoc.SelectNodes("//QUOTEPLAN//R[QMGUID='" + qMGuid + "']");
                    AddQuotePlan(billGuid, matGuid, subNodes, db, dbTrans);
                }
            }
            else
            {
                // Throwing, rather than filling op.ERROR, sends control straight to SaveBill's
                // rollback.
                throw new Exception("单据编号已存在。");
            }
            return op;
        }

        /// <summary>
        /// 修改物资采购询价单信息。
        /// </summary>
        /// <param name="xmlDoc">xml参数。格式：&lt;Data>&lt;MASTER>物资采购询价单主表数据&lt;/MASTER>&lt;MATLIST>物资采购询价单物资明细列表&lt;/MATLIST>&lt;/Data></param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        /// <returns>若操作成功，error属性值为空，updatestamp属性值为单据更新时间字符串（用于判断表中记录使用的时间戳）；
        /// 若操作失败，error属性值为返回的错误信息，updatestamp属性值为空。</returns>
        public OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult op = new OperateResult();
            // GUID, BILLID and UPDATESTAMP are read before the try, so a missing one throws
            // straight to SaveBill, which rolls back just as it does for an error returned in
            // op.ERROR.
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double timeStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                // CheckTimeStamp runs with the stamp the client last received, before anything is
                // written; an exception from it lands in op.ERROR and SaveBill rolls back.
                CheckTimeStamp(billGuid, timeStamp, db, dbTrans);
                XmlNode sguidNode = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode faxPageNode = xmlDoc.SelectSingleNode("//MASTER/FAXPAGE");
                XmlNode subjectNode = xmlDoc.SelectSingleNode("//MASTER/SUBJECT");
                XmlNode receiverNode = xmlDoc.SelectSingleNode("//MASTER/RECEIVER");
                XmlNode rfaxNode = xmlDoc.SelectSingleNode("//MASTER/RFAX");
                XmlNode rLinkPhoneNode = xmlDoc.SelectSingleNode("//MASTER/RLINKPHONE");
                XmlNode sendCompanyNode = xmlDoc.SelectSingleNode("//MASTER/SENDCOMPANY");
                XmlNode sCompanyAddrNode = xmlDoc.SelectSingleNode("//MASTER/SCOMPANYADDR");
                XmlNode sendDateNode = xmlDoc.SelectSingleNode("//MASTER/SENDDATE");
                XmlNode sFaxNode = xmlDoc.SelectSingleNode("//MASTER/SFAX");
                XmlNode sEmailNode = xmlDoc.SelectSingleNode("//MASTER/SEMAIL");
                XmlNode sLinkPhoneNode = xmlDoc.SelectSingleNode("//MASTER/SLINKPHONE");
                XmlNode remarkNode = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                DateTime now = DateTime.Now;

                op.GUID = billGuid;
                op.UPDATESTAMP = now.ToOADate().ToString();
                op.CUSTOMERINFO = billID;

                // The update rewrites the editable header fields and a new UPDATESTAMP; STATE,
                // BILLID, the sender fields, CREATEDATE and QUOTESOURCE keep their stored values.
                string strSql = "UPDATE WM_QUOTATION SET SGUID="
                    + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ",FAXPAGE="
                    + SqlHelper.Parameter("FAXPAGE", SolvarixDB.Business) + ",SUBJECT="
                    + SqlHelper.Parameter("SUBJECT", SolvarixDB.Business) + ",RECEIVER="
                    + SqlHelper.Parameter("RECEIVER", SolvarixDB.Business) + ",RFAX="
                    + SqlHelper.Parameter("RFAX", SolvarixDB.Business) + ",RLINKPHONE="
                    + SqlHelper.Parameter("RLINKPHONE", SolvarixDB.Business) + ",SENDCOMPANY="
                    + SqlHelper.Parameter("SENDCOMPANY", SolvarixDB.Business) + ",SCOMPANYADDR="
                    + SqlHelper.Parameter("SCOMPANYADDR", SolvarixDB.Business) + ",SENDDATE="
                    + SqlHelper.Parameter("SENDDATE", SolvarixDB.Business) + ",SFAX="
                    + SqlHelper.Parameter("SFAX", SolvarixDB.Business) + ",SEMAIL="
                    + SqlHelper.Parameter("SEMAIL", SolvarixDB.Business) + ",SLINKPHONE="
                    + SqlHelper.Parameter("SLINKPHONE", SolvarixDB.Business) + ",REMARK="
                    + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",UPDATESTAMP="
                    + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID="
                    + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCmd, "SGUID", DbType.String, ((sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText)) ? null : sguidNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "FAXPAGE", DbType.Int32, ((faxPageNode == null || string.IsNullOrEmpty(faxPageNode.InnerText)) ? null : faxPageNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SUBJECT", DbType.String, ((subjectNode == null || string.IsNullOrEmpty(subjectNode.InnerText)) ? null : subjectNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RECEIVER", DbType.String, ((receiverNode == null || string.IsNullOrEmpty(receiverNode.InnerText)) ? null : receiverNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RFAX", DbType.String, ((rfaxNode == null || string.IsNullOrEmpty(rfaxNode.InnerText)) ? null : rfaxNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RLINKPHONE", DbType.String, ((rLinkPhoneNode == null || string.IsNullOrEmpty(rLinkPhoneNode.InnerText)) ? null : rLinkPhoneNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SENDCOMPANY", DbType.String, ((sendCompanyNode == null || string.IsNullOrEmpty(sendCompanyNode.InnerText)) ? null : sendCompanyNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SCOMPANYADDR", DbType.String, ((sCompanyAddrNode == null || string.IsNullOrEmpty(sCompanyAddrNode.InnerText)) ? null : sCompanyAddrNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SENDDATE", DbType.DateTime, ((sendDateNode == null || string.IsNullOrEmpty(sendDateNode.InnerText)) ? null : sendDateNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SFAX", DbType.String, ((sFaxNode == null || string.IsNullOrEmpty(sFaxNode.InnerText)) ? null : sFaxNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SEMAIL", DbType.String, ((sEmailNode == null || string.IsNullOrEmpty(sEmailNode.InnerText)) ? null : sEmailNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SLINKPHONE", DbType.String, ((sLinkPhoneNode == null || string.IsNullOrEmpty(sLinkPhoneNode.InnerText)) ? null : sLinkPhoneNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "REMARK", DbType.String, ((remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText)) ? null : remarkNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
                db.ExecuteNonQuery(dbCmd, dbTrans);

                // Stored lines and links are dropped and rebuilt from the XML, so every line gets
                // a new GUID on each save. The GUID read below from each MATS row is the old line
                // GUID, as GetAll returned it, and it is still what the QUOTEPLAN rows carry in
                // QMGUID, so the links are found through it and pointed at the new GUID.
                DeleteBillMatereils(billGuid, db, dbTrans);
                XmlNodeList matNodes = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < matNodes.Count; i++)
                {
                    string qMGuid = matNodes[i].SelectSingleNode("GUID").InnerText.Trim();
                    string mGuid = AddBillMaterial(billGuid, billID, i + 1, matNodes.Item(i), db, dbTrans);

                    XmlNodeList subNodes = xmlDoc.SelectNodes("//QUOTEPLAN//R[QMGUID='" + qMGuid + "']");
                    AddQuotePlan(billGuid, mGuid, subNodes, db, dbTrans);
                }
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }

        /// <summary>
        /// 审核物资采购询价单。
        /// </summary>
        /// <param name="xmlDoc">xml参数。格式：&lt;Data>&lt;MASTER>物资采购询价单主表数据&lt;/MASTER>&lt;MATLIST>物资采购询价单物资明细列表&lt;/MATLIST>&lt;/Data></param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        /// <returns>若操作成功，error属性值为空，updatestamp属性值为单据更新时间字符串（用于判断表中记录使用的时间戳）；
        /// 若操作失败，error属性值为返回的错误信息，updatestamp属性值为空。</returns>
        public OperateResult Audit(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult op = new OperateResult();
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double timeStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                CheckTimeStamp(billGuid, timeStamp, db, dbTrans);
                XmlNode sguidNode = xmlDoc.SelectSingleNode("//MASTER/SGUID");
                XmlNode faxPageNode = xmlDoc.SelectSingleNode("//MASTER/FAXPAGE");
                XmlNode subjectNode = xmlDoc.SelectSingleNode("//MASTER/SUBJECT");
                XmlNode receiverNode = xmlDoc.SelectSingleNode("//MASTER/RECEIVER");
                XmlNode rfaxNode = xmlDoc.SelectSingleNode("//MASTER/RFAX");
                XmlNode rLinkPhoneNode = xmlDoc.SelectSingleNode("//MASTER/RLINKPHONE");
                XmlNode sendCompanyNode = xmlDoc.SelectSingleNode("//MASTER/SENDCOMPANY");
                XmlNode sCompanyAddrNode = xmlDoc.SelectSingleNode("//MASTER/SCOMPANYADDR");
                XmlNode sendDateNode = xmlDoc.SelectSingleNode("//MASTER/SENDDATE");
                XmlNode sFaxNode = xmlDoc.SelectSingleNode("//MASTER/SFAX");
                XmlNode sEmailNode = xmlDoc.SelectSingleNode("//MASTER/SEMAIL");
                XmlNode sLinkPhoneNode = xmlDoc.SelectSingleNode("//MASTER/SLINKPHONE");
                XmlNode remarkNode = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                DateTime now = DateTime.Now;

                op.GUID = billGuid;
                op.UPDATESTAMP = now.ToOADate().ToString();
                op.CUSTOMERINFO = billID;

                // Same header rewrite as Update, with STATE set to 1 as well.
                string strSql = "UPDATE WM_QUOTATION SET STATE=1,SGUID="
                    + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ",FAXPAGE="
                    + SqlHelper.Parameter("FAXPAGE", SolvarixDB.Business) + ",SUBJECT="
                    + SqlHelper.Parameter("SUBJECT", SolvarixDB.Business) + ",RECEIVER="
                    + SqlHelper.Parameter("RECEIVER", SolvarixDB.Business) + ",RFAX="
                    + SqlHelper.Parameter("RFAX", SolvarixDB.Business) + ",RLINKPHONE="
                    + SqlHelper.Parameter("RLINKPHONE", SolvarixDB.Business) + ",SENDCOMPANY="
                    + SqlHelper.Parameter("SENDCOMPANY", SolvarixDB.Business) + ",SCOMPANYADDR="
                    + SqlHelper.Parameter("SCOMPANYADDR", SolvarixDB.Business) + ",SENDDATE="
                    + SqlHelper.Parameter("SENDDATE", SolvarixDB.Business) + ",SFAX="
                    + SqlHelper.Parameter("SFAX", SolvarixDB.Business) + ",SEMAIL="
                    + SqlHelper.Parameter("SEMAIL", SolvarixDB.Business) + ",SLINKPHONE="
                    + SqlHelper.Parameter("SLINKPHONE", SolvarixDB.Business) + ",REMARK="
                    + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",UPDATESTAMP="
                    + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID="
                    + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCmd, "SGUID", DbType.String, ((sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText)) ? null : sguidNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "FAXPAGE", DbType.Int32, ((faxPageNode == null || string.IsNullOrEmpty(faxPageNode.InnerText)) ? null : faxPageNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SUBJECT", DbType.String, ((subjectNode == null || string.IsNullOrEmpty(subjectNode.InnerText)) ? null : subjectNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RECEIVER", DbType.String, ((receiverNode == null || string.IsNullOrEmpty(receiverNode.InnerText)) ? null : receiverNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RFAX", DbType.String, ((rfaxNode == null || string.IsNullOrEmpty(rfaxNode.InnerText)) ? null : rfaxNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "RLINKPHONE", DbType.String, ((rLinkPhoneNode == null || string.IsNullOrEmpty(rLinkPhoneNode.InnerText)) ? null : rLinkPhoneNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SENDCOMPANY", DbType.String, ((sendCompanyNode == null || string.IsNullOrEmpty(sendCompanyNode.InnerText)) ? null : sendCompanyNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SCOMPANYADDR", DbType.String, ((sCompanyAddrNode == null || string.IsNullOrEmpty(sCompanyAddrNode.InnerText)) ? null : sCompanyAddrNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SENDDATE", DbType.DateTime, ((sendDateNode == null || string.IsNullOrEmpty(sendDateNode.InnerText)) ? null : sendDateNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SFAX", DbType.String, ((sFaxNode == null || string.IsNullOrEmpty(sFaxNode.InnerText)) ? null : sFaxNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SEMAIL", DbType.String, ((sEmailNode == null || string.IsNullOrEmpty(sEmailNode.InnerText)) ? null : sEmailNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SLINKPHONE", DbType.String, ((sLinkPhoneNode == null || string.IsNullOrEmpty(sLinkPhoneNode.InnerText)) ? null : sLinkPhoneNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "REMARK", DbType.String, ((remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText)) ? null : remarkNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
                db.ExecuteNonQuery(dbCmd, dbTrans);

                // Lines are rebuilt exactly as in Update, and AddBillMaterial inserts each one at
                // STATE 0.
                DeleteBillMatereils(billGuid, db, dbTrans);
                XmlNodeList matNodes = xmlDoc.SelectNodes("//MATS//R");
                for (int i = 0; i < matNodes.Count; i++)
                {
                    string qMGuid = matNodes[i].SelectSingleNode("GUID").InnerText.Trim();
                    string mGuid = AddBillMaterial(billGuid, billID, i + 1, matNodes.Item(i), db, dbTrans);

                    XmlNodeList subNodes = xmlDoc.SelectNodes("//QUOTEPLAN//R[QMGUID='" + qMGuid + "']");
                    AddQuotePlan(billGuid, mGuid, subNodes, db, dbTrans);
                }

                // Lines are raised to STATE 1 only after the loop; run before the re-insert, this
                // update would touch only rows DeleteBillMatereils then removes, and the new lines
                // would stay at 0.
                strSql = "UPDATE WM_QUOTATIONDETAIL SET STATE=1  WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                db.ExecuteNonQuery(dbCmd, dbTrans);
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }
        /// <summary>
        /// 报价确认。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>&lt;CMDTYPE>内容固定为"CONFIRM"&lt;/CMDTYPE>&lt;GUID>单据GUID&lt;/GUID>&lt;/Data></param>
        /// <returns>若操作成功，error属性值为空；若操作失败，error属性值为返回的错误信息。</returns>
        public OperateResult Confirm(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // Confirm is called directly, not through SaveBill: it opens no transaction and
                // checks no UPDATESTAMP, though it writes a new one.
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                DateTime now = DateTime.Now;
                string strSql = "SELECT STATE FROM WM_QUOTATION WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                // Only a bill at STATE 0 can be confirmed; any other state throws 此单据已确认.
                if (db.ExecuteScalar(dbCmd).ToString() == "0")
                {
                    DataSet ds = GetBillMaterials(billGuid);
                    DataTable dataTable = ds.Tables[0];
                    // Every line needs TP1, P1, TMONEY and MONEY that are neither empty nor the
                    // text "0"; one failing line throws before any update, so nothing changes.
                    // These are the columns AddBillMaterial fills only when a price P was sent. A
                    // bill with no lines passes the loop and is confirmed.
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        if (dataTable.Rows[i]["TP1"].ToString() == "" || dataTable.Rows[i]["TP1"].ToString() == "0" || dataTable.Rows[i]["P1"].ToString() == "" || dataTable.Rows[i]["P1"].ToString() == "0" ||
                            dataTable.Rows[i]["TMONEY"].ToString() == "" || dataTable.Rows[i]["TMONEY"].ToString() == "0" || dataTable.Rows[i]["MONEY"].ToString() == "" || dataTable.Rows[i]["MONEY"].ToString() == "0")
                            throw new Exception("询价物料的单价或金额栏位未填写完整，不能确认。");
                    }
                    // The header gets STATE 1 and a fresh stamp, then all its lines get STATE 1,
                    // the same states Audit leaves behind.
                    strSql = "UPDATE WM_QUOTATION SET STATE=1,UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                    db.AddInParameter(dbCmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
                    db.ExecuteNonQuery(dbCmd);

                    strSql = "UPDATE WM_QUOTATIONDETAIL SET STATE=1 WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                    db.ExecuteNonQuery(dbCmd);
                }
                else
                {
                    throw new Exception("此单据已确认。");
                }
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }


        /// <summary>
        /// 删除报价单。
        /// </summary>
        /// <param name="xmlDoc">xml参数，格式为&lt;Data>&lt;GUID>物资采购询价单GUID&lt;/GUID>&lt;/Data>。</param>
        /// <returns>若操作成功，error属性值为空；若操作失败，error属性值为返回的错误信息。</returns>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            OperateResult op = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string billGuid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();
                string strSql = "SELECT STATE FROM WM_QUOTATION WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                // Deletion is refused unless the header is still at STATE 0.
                if (db.ExecuteScalar(dbCmd).ToString() == "0")
                {
                    // The header, its lines and its plan link rows in WM_PURCHASEPLANQUOTATION
                    // are removed as separate statements outside any transaction.
                    strSql = "DELETE FROM WM_QUOTATION  WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                    db.ExecuteNonQuery(dbCmd);

                    strSql = "DELETE FROM WM_QUOTATIONDETAIL  WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                    db.ExecuteNonQuery(dbCmd);

                    strSql = "DELETE FROM WM_PURCHASEPLANQUOTATION  WHERE QGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    dbCmd = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
                    db.ExecuteNonQuery(dbCmd);
                }
                else
                {
                    throw new Exception("此单据已确认，不能删除。");
                }
            }
            catch (Exception ex)
            {
                op.ERROR = ex.Message;
            }
            return op;
        }
        #endregion

        #region 协调类方法
        /// <summary>
        /// 添加物资采购询价单物资明细。
        /// </summary>
        /// <param name="billGuid">物资采购询价单GUID。</param>
        /// <param name="billID">物资采购询价单编号。</param>
        /// <param name="showOrder">物资采购询价单物资序号。</param>
        /// <param name="matNode">XmlNode，物资采购询价单物资数据。</param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        /// <returns>物资采购询价单物资GUID。</returns>
        public string AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            // Each call makes a new line GUID and returns it, so the caller can link plan rows to
            // this exact line.
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            //增值税率处理
            XmlNode atNode = matNode.SelectSingleNode("ADDEDTAX");
            // ADDEDTAX is applied as a fraction through (1 + rate); a missing or empty node counts
            // as 0, so each tax-included price then equals its untaxed one.
            double addedTax = (atNode == null || string.IsNullOrEmpty(atNode.InnerText)) ? 0 : Convert.ToDouble(atNode.InnerText.Trim());

            XmlNode unitTypeNode = matNode.SelectSingleNode("UNITFLAG");
            XmlNode convNode = matNode.SelectSingleNode("CONV");

            XmlNode pNode = matNode.SelectSingleNode("P");
            XmlNode rN1Node = matNode.SelectSingleNode("RN1");
            XmlNode rN0Node = matNode.SelectSingleNode("RN0");

            XmlNode mUnitNode = matNode.SelectSingleNode("MUNIT");
            XmlNode remarkNode = matNode.SelectSingleNode("REMARK");
            XmlNode mGuidNode = matNode.SelectSingleNode("MGUID");
            XmlNode mCodeNode = matNode.SelectSingleNode("MCODE");
            XmlNode mNameNode = matNode.SelectSingleNode("MNAME");
            XmlNode specsNode = matNode.SelectSingleNode("SPECS");
            XmlNode materialNode = matNode.SelectSingleNode("MATERIAL");
            XmlNode imageCodeNode = matNode.SelectSingleNode("IMAGECODE");
            XmlNode euipGuidNode = matNode.SelectSingleNode("EQUIPGUID");  //设备物资
            XmlNode euipNameNode = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode euipModelNode = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode euipCodeNode = matNode.SelectSingleNode("EQUIPCODE");
            XmlNode msIDNode = matNode.SelectSingleNode("MSID"); //物资分类

            XmlNode isCurrentMat = matNode.SelectSingleNode("ISCURRENTMAT");


            XmlNode mainUnitNode = matNode.SelectSingleNode("MAINUNIT");
            XmlNode assUnitNode = matNode.SelectSingleNode("ASSUNIT");

            string strSql;
            DbCommand dbCmd;
            // Without a price P the line is inserted without TP1, P1, TP0, P0, TMONEY and MONEY,
            // the columns Confirm later requires to be filled.
            if (pNode == null || string.IsNullOrEmpty(pNode.InnerText))
            {
                strSql = @"INSERT INTO WM_QUOTATIONDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,STATE,RN1,RN0,MUNIT,
                        MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,UNITFLAG,CONV,ADDEDTAX)VALUES("
                    + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ",0,"
                    + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("RN0", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPCODE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPNAME", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPMODEL", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MSID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + ")";

                dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "ADDEDTAX", DbType.Double, addedTax);
                db.AddInParameter(dbCmd, "GUID", DbType.String, guid);
                db.AddInParameter(dbCmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCmd, "BILLID", DbType.String, billID);
                db.AddInParameter(dbCmd, "SHOWORDER", DbType.String, showOrder);
                // RN1 is read without a null check in both branches, so every MATS row must carry
                // it.
                db.AddInParameter(dbCmd, "RN1", DbType.Double, rN1Node.InnerText.Trim());
                db.AddInParameter(dbCmd, "RN0", DbType.Double, ((rN0Node == null || string.IsNullOrEmpty(rN0Node.InnerText)) ? null : rN0Node.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MUNIT", DbType.String, ((mUnitNode == null || string.IsNullOrEmpty(mUnitNode.InnerText)) ? null : mUnitNode.InnerText.Trim()));

                db.AddInParameter(dbCmd, "MGUID", DbType.String, ((mGuidNode == null || string.IsNullOrEmpty(mGuidNode.InnerText)) ? null : mGuidNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MCODE", DbType.String, ((mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText)) ? null : mCodeNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MNAME", DbType.String, ((mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText)) ? null : mNameNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SPECS", DbType.String, ((specsNode == null || string.IsNullOrEmpty(specsNode.InnerText)) ? null : specsNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MATERIAL", DbType.String, ((materialNode == null || string.IsNullOrEmpty(materialNode.InnerText)) ? null : materialNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "IMAGECODE", DbType.String, ((imageCodeNode == null || string.IsNullOrEmpty(imageCodeNode.InnerText)) ? null : imageCodeNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "EUQIPGUID", DbType.String, ((euipGuidNode == null || string.IsNullOrEmpty(euipGuidNode.InnerText)) ? null : euipGuidNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "EUQIPCODE", DbType.String, ((euipCodeNode == null || string.IsNullOrEmpty(euipCodeNode.InnerText)) ? null : euipCodeNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "EUQIPNAME", DbType.String, ((euipNameNode == null || string.IsNullOrEmpty(euipNameNode.InnerText)) ? null : euipNameNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "EUQIPMODEL", DbType.String, ((euipModelNode == null || string.IsNullOrEmpty(euipModelNode.InnerText)) ? null : euipModelNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MSID", DbType.String, ((msIDNode == null || string.IsNullOrEmpty(msIDNode.InnerText)) ? null : msIDNode.InnerText.Trim()));
                // ISCURRENTMAT defaults to "0" when missing or empty, unlike the other optional
                // fields here, which become NULL.
                db.AddInParameter(dbCmd, "ISCURRENTMAT", DbType.String, ((isCurrentMat == null || string.IsNullOrEmpty(isCurrentMat.InnerText)) ? "0" : isCurrentMat.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MAINUNIT", DbType.String, ((mainUnitNode == null || string.IsNullOrEmpty(mainUnitNode.InnerText)) ? null : mainUnitNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "ASSUNIT", DbType.String, ((assUnitNode == null || string.IsNullOrEmpty(assUnitNode.InnerText)) ? null : assUnitNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "UNITFLAG", DbType.String, ((unitTypeNode == null || string.IsNullOrEmpty(unitTypeNode.InnerText)) ? null : unitTypeNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "CONV", DbType.String, ((convNode == null || string.IsNullOrEmpty(convNode.InnerText)) ? null : convNode.InnerText.Trim()));
            }
            else
            {
                double p1 = 0, tp1 = 0, rMoney = 0, tRMoney = 0;
                // P0 and TP0 are nullable, so with UNITFLAG "1" and no CONV they are stored as
                // NULL; P1 and TP1 are plain doubles and stay 0 in the opposite case.
                double? p0 = null, tp0 = null;
                // flag is true when CONV has non-blank text; only then is the price for the other
                // unit derived.
                bool flag = (convNode != null && !string.IsNullOrEmpty(convNode.InnerText.Trim()));
                // UNITFLAG "1" makes P the P1 price and any other value makes it the P0 price;
                // UNITFLAG must be present whenever P is sent. With P=10, ADDEDTAX=0.13, CONV=4,
                // RN1=5 and UNITFLAG "1": P1=10, TP1=11.3, P0=10/4=2.5, TP0=2.825, MONEY=5×10=50
                // and TMONEY=5×11.3=56.5.
                if ("1" == unitTypeNode.InnerText)
                {
                    p1 = Convert.ToDouble(pNode.InnerText);
                    tp1 = p1 * (1 + addedTax);
                    if (flag)
                    {
                        p0 = p1 / Convert.ToDouble(convNode.InnerText);
                        tp0 = p0 * (1 + addedTax);
                    }
                    // A zero price skips the multiplication and leaves the amount at 0, and RN1 is
                    // parsed here only when the price is non-zero.
                    if (p1 != 0)
                        rMoney = Convert.ToDouble(rN1Node.InnerText.Trim()) * p1;
                    if (tp1 != 0)
                        tRMoney = Convert.ToDouble(rN1Node.InnerText.Trim()) * tp1;
                }
                else
                {
                    p0 = Convert.ToDouble(pNode.InnerText);
                    tp0 = p0 * (1 + addedTax);
                    if (flag)
                    {
                        // In this branch CONV multiplies instead of divides: P0=2.5 with CONV=4
                        // gives P1=10 and, at a 0.13 rate, TP1=11.3.
                        p1 = p0.Value * Convert.ToDouble(convNode.InnerText);
                        tp1 = p1 * (1 + addedTax);
                    }
                    // The amounts are RN0 times the auxiliary prices, with or without CONV. With
                    // RN0=12, P0=2.5 and a 0.13 rate, MONEY=30 and TMONEY=33.9. A zero price
                    // leaves the amount at 0.
                    if (p0 != 0)
                        rMoney = Convert.ToDouble(rN0Node.InnerText.Trim()) * p0.Value;
                    if (tp0 != 0)
                        tRMoney = Convert.ToDouble(rN0Node.InnerText.Trim()) * tp0.Value;
                }

                strSql = @"INSERT INTO WM_QUOTATIONDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,STATE,RN1,RN0,TP1,P1,TP0,P0,TMONEY,MONEY,MUNIT,
                        MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,UNITFLAG,CONV,ADDEDTAX)VALUES("
                    + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ",0,"
                    + SqlHelper.Parameter("RN1", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("RN0", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("TP1", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("P1", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("TP0", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("P0", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPCODE", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPNAME", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("EUQIPMODEL", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MSID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + ")";

                dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "ADDEDTAX", DbType.Double, addedTax);
                db.AddInParameter(dbCmd, "GUID", DbType.String, guid);
                db.AddInParameter(dbCmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(dbCmd, "BILLID", DbType.String, billID);
                db.AddInParameter(dbCmd, "SHOWORDER", DbType.String, showOrder);
                db.AddInParameter(dbCmd, "RN1", DbType.Double, rN1Node.InnerText.Trim());
                db.AddInParameter(dbCmd, "RN0", DbType.Double, ((rN0Node == null || string.IsNullOrEmpty(rN0Node.InnerText)) ? null : rN0Node.InnerText.Trim()));
                db.AddInParameter(dbCmd, "TP1", DbType.Double, tp1);
                db.AddInParameter(dbCmd, "P1", DbType.Double, p1);
                db.AddInParameter(dbCmd, "TP0", DbType.Double, tp0);
                db.AddInParameter(dbCmd, "P0", DbType.Double, p0);
                // Only the two amounts are rounded, to 2 places through BillFrameWork.Round; unit
                // prices are stored unrounded, so a price such as 10/3 keeps all its digits while
                // its amount is cut to cents.
                db.AddInParameter(dbCmd, "TMONEY", DbType.Double, Bll.WM.StockPack.BillFrameWork.Round(tRMoney, 2));
                db.AddInParameter(dbCmd, "MONEY", DbType.Double, Bll.WM.StockPack.BillFrameWork.Round(rMoney, 2));
                db.AddInParameter(dbCmd, "MUNIT", DbType.String, ((mUnitNode == null || string.IsNullOrEmpty(mUnitNode.InnerText)) ? null : mUnitNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MGUID", DbType.String, ((mGuidNode == null || string.IsNullOrEmpty(mGuidNode.InnerText)) ? null : mGuidNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MCODE", DbType.String, ((mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText)) ? null : mCodeNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MNAME", DbType.String, ((mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText)) ? null : mNameNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "SPECS", DbType.String, ((specsNode == null || string.IsNullOrEmpty(specsNode.InnerText)) ? null : specsNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MATERIAL", DbType.String, ((materialNode == null || string.IsNullOrEmpty(materialNode.InnerText)) ? null : materialNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "IMAGECODE", DbType.String, ((imageCodeNode == null || string.IsNullOrEmpty(imageCodeNode.InnerText)) ? null : imageCodeNode.InnerText.Trim()));
                // The placeholder names EUQIPGUID, EUQIPCODE, EUQIPNAME and EUQIPMODEL match those
                // in the SQL above, while the columns and XML elements are spelled EQUIP...; both
                // sides must change together.
                db.AddInParameter(dbCmd, "EUQIPGUID", DbType.String, ((euipGuidNode == null || string.IsNullOrEmpty(euipGuidNode.InnerText)) ? null : euipGuidNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "EUQIPCODE", DbType.String, ((euipCodeNode == null || string.IsNullOrEmpty(euipCodeNode.InnerText)) ? null : euipCodeNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "EUQIPNAME", DbType.String, ((euipNameNode == null || string.IsNullOrEmpty(euipNameNode.InnerText)) ? null : euipNameNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "EUQIPMODEL", DbType.String, ((euipModelNode == null || string.IsNullOrEmpty(euipModelNode.InnerText)) ? null : euipModelNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MSID", DbType.String, ((msIDNode == null || string.IsNullOrEmpty(msIDNode.InnerText)) ? null : msIDNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "ISCURRENTMAT", DbType.String, ((isCurrentMat == null || string.IsNullOrEmpty(isCurrentMat.InnerText)) ? "0" : isCurrentMat.InnerText.Trim()));
                db.AddInParameter(dbCmd, "MAINUNIT", DbType.String, ((mainUnitNode == null || string.IsNullOrEmpty(mainUnitNode.InnerText)) ? null : mainUnitNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "ASSUNIT", DbType.String, ((assUnitNode == null || string.IsNullOrEmpty(assUnitNode.InnerText)) ? null : assUnitNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "UNITFLAG", DbType.String, ((unitTypeNode == null || string.IsNullOrEmpty(unitTypeNode.InnerText)) ? null : unitTypeNode.InnerText.Trim()));
                db.AddInParameter(dbCmd, "CONV", DbType.String, ((convNode == null || string.IsNullOrEmpty(convNode.InnerText)) ? null : convNode.InnerText.Trim()));
            }
            // Both branches end here, running the chosen INSERT on the caller's transaction.
            db.ExecuteNonQuery(dbCmd, dbTrans);
            return guid;
        }
        /// <summary>
        /// 添加供应商报价单物资与采购计划的对应关系。
        /// </summary>
        /// <param name="billGuid">物资采购询价单GUID。</param>
        /// <param name="qmGuid">物资采购询价单物资GUID。</param>
        /// <param name="planQuoteNodes">xml节点列表。格式为&lt;PLANQUOTES&gt;&lt;R&gt;&lt;PMGUID&gt;采购计划单物资GUID&lt;/PMGUID&gt;&lt;/R&gt;&lt;/PLANQUOTES&gt;。</param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        public void AddQuotePlan(string billGuid, string qmGuid, XmlNodeList planQuoteNodes, Database db, DbTransaction dbTrans)
        {
            // One link row per node, tying plan material PMGUID to the bill (QGUID) and the line
            // (QMGUID); an empty list inserts nothing. Each node must carry PMGUID.
            for (int i = 0; i < planQuoteNodes.Count; i++)
            {
                string pmGuid = planQuoteNodes[i].SelectSingleNode("PMGUID").InnerText.Trim();
                string strSql = "INSERT INTO WM_PURCHASEPLANQUOTATION(PMGUID,QGUID,QMGUID) VALUES("
                    + SqlHelper.Parameter("PMGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("QGUID", SolvarixDB.Business) + ","
                    + SqlHelper.Parameter("QMGUID", SolvarixDB.Business) + ")";
                DbCommand dbCmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(dbCmd, "PMGUID", DbType.String, pmGuid);
                db.AddInParameter(dbCmd, "QGUID", DbType.String, billGuid);
                db.AddInParameter(dbCmd, "QMGUID", DbType.String, qmGuid);
                db.ExecuteNonQuery(dbCmd, dbTrans);
            }
        }

        /// <summary>
        /// 采购最优报价回填物资采购询价单。
        /// </summary>
        /// <param name="priceSheetGuid">物资采购最优报价单GUID</param>
        /// <param name="quoteNode">xml节点。格式为&lt;BILLSINFO&gt;&lt;R&gt;&lt;GUID&gt;物资采购询价单物资GUID&lt;/GUID&gt;
        /// &lt;SELECTED&gt;是否入围&lt;/SELECTED&gt;&lt;REMARK&gt;备注&lt;/REMARK&gt;&lt;SENDDATE&gt;报价时间&lt;/SENDDATE&gt;
        /// &lt;BILLGUID&gt;物资采购询价单GUID&lt;/BILLGUID&gt;&lt;SNAME&gt;供应商名称&lt;/SNAME&gt;&lt;SGUID&gt;供应商GUID&lt;/SGUID&gt;&lt;/R&gt;&lt;/BILLSINFO&gt;</param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        public void PriceCallBack(string priceSheetGuid, XmlNode quoteNode, Database db, DbTransaction dbTrans)
        {
            string strSql = "";
            // GUID, SELECTED, REMARK and BILLGUID must all be present in the node; a missing one
            // throws before anything is updated.
            string guid = quoteNode.SelectSingleNode("GUID").InnerText.Trim();
            string selected = quoteNode.SelectSingleNode("SELECTED").InnerText.Trim();
            string remark = quoteNode.SelectSingleNode("REMARK").InnerText.Trim();
            string billGuid = quoteNode.SelectSingleNode("BILLGUID").InnerText.Trim();

            // The line moves to STATE 2 and records the price sheet, its SELECTED flag and REMARK;
            // SELECTED text is bound as Int32.
            strSql = "UPDATE WM_QUOTATIONDETAIL SET STATE=2,PRICESHEETGUID="
                    + SqlHelper.Parameter("PRICESHEETGUID", SolvarixDB.Business) + ",SELECTED="
                    + SqlHelper.Parameter("SELECTED", SolvarixDB.Business) + ",REMARK="
                    + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + " WHERE GUID="
                    + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, guid);
            db.AddInParameter(dbCmd, "PRICESHEETGUID", DbType.String, priceSheetGuid);
            db.AddInParameter(dbCmd, "SELECTED", DbType.Int32, selected);
            db.AddInParameter(dbCmd, "remark", DbType.String, remark);
            db.ExecuteNonQuery(dbCmd, dbTrans);

            // The line's header also moves to STATE 2 with the same sheet GUID. When several lines
            // of one bill come through separate calls with the same sheet, the header is set the
            // same way each time.
            strSql = "UPDATE WM_QUOTATION SET STATE=2,PRICESHEETGUID=" + SqlHelper.Parameter("PRICESHEETGUID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
            dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, billGuid);
            db.AddInParameter(dbCmd, "PRICESHEETGUID", DbType.String, priceSheetGuid);
            db.ExecuteNonQuery(dbCmd, dbTrans);
        }

        /// <summary>
        /// 删除对采购最优报价单的回填。
        /// </summary>
        /// <param name="priceSheetGuid">物资采购最优报价单GUID</param>
        /// <param name="db">事务使用的数据库对象。</param>
        /// <param name="dbTrans">事务对象。</param>
        public void ClearCallBack(string priceSheetGuid, Database db, DbTransaction dbTrans)
        {
            DbCommand dbCmd;
            // Every header and line pointing at the sheet returns to STATE 1 with a NULL sheet
            // GUID, which puts those bills back into GetBillForPrice's list; the SELECTED and
            // REMARK values PriceCallBack wrote on lines are left as they are.
            string strSql = "UPDATE WM_QUOTATION SET STATE=1,PRICESHEETGUID=NULL  WHERE PRICESHEETGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, priceSheetGuid);
            db.ExecuteNonQuery(dbCmd, dbTrans);

            strSql = "UPDATE WM_QUOTATIONDETAIL SET STATE=1,PRICESHEETGUID=NULL  WHERE PRICESHEETGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            dbCmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(dbCmd, "GUID", DbType.String, priceSheetGuid);
            db.ExecuteNonQuery(dbCmd, dbTrans);
        }
        #endregion
    }
}
