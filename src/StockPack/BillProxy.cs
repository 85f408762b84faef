/*
 * Serves outside callers working with stock in/out bills. Each public method takes an XmlDocument
 * request and reads its fields with XPath. It returns an OperateResult whose XML or ERROR carries
 * the outcome, instead of throwing. Requests that act on one bill get a BillFactory from the
 * BILLTYPE element and pass a BillArg or the document to BillFrameWork. List queries for reversal,
 * undo and stock summaries build SQL text from optional filter elements and run it through the
 * Enterprise Library Database. The monthly average costing runs one transaction through a chain of
 * private helpers: they read period balances, rewrite detail prices, absorb rounding residue and
 * refresh bill and stock totals.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Data.Common;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Microsoft.Practices.EnterpriseLibrary.Data;
namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// 代理对象，供外部系统调用
    /// </summary>
    public class BillProxy
    {
        #region 出入库单据

        #region 是否自动编码
        /// <summary>
        /// 是否自动编码
        /// </summary>
        public OperateResult IsAutoCode(XmlDocument xmlDoc)
        {
            // Nothing escapes this method. A missing BILLTYPE node (null dereference), non-numeric
            // text or an unknown type all end in the catch below, and their message goes into
            // ERROR on whatever instance result holds at that moment.
            OperateResult result = new OperateResult();
            try
            {
                // The "//BILLTYPE" path matches the first BILLTYPE element at any depth, so the
                // request may nest it anywhere. If there is none, billTypeNode is null and the
                // next line throws.
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("//BILLTYPE");
                // The cast accepts any integer. Whether it maps to a bill kind is decided only by
                // CreateBillFactory, and a null answer leads to the exception in the else branch.
                BillFactory billFactory = BillFrameWork.CreateBillFactory((BillType)Convert.ToInt32(billTypeNode.InnerText));
                if (billFactory != null)
                {
                    // The whole request document is passed on, so BillFrameWork.IsAutoCode reads
                    // any further fields it needs. Its OperateResult replaces the local one.
                    result = BillFrameWork.IsAutoCode(billFactory, xmlDoc);
                }
                else
                {
                    // Throwing here instead of setting ERROR directly sends an unknown bill type
                    // through the same catch as parse failures, so the caller always finds the
                    // message in one field.
                    throw new Exception("传递参数billType错误。");
                }
            }
            catch (Exception ex)
            {
                // If the failure came before BillFrameWork returned, result is still the empty
                // instance created at the top. Only ERROR is filled on it.
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 查找

        /// <summary>
        /// 查找
        /// </summary>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Same pattern as IsAutoCode: the bill type selects a factory, and every failure
            // becomes an ERROR message on the returned result.
            OperateResult result = new OperateResult();
            try
            {
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("//BILLTYPE");
                BillFactory billFactory = BillFrameWork.CreateBillFactory((BillType)Convert.ToInt32(billTypeNode.InnerText));
                if (billFactory != null)
                {
                    // The search criteria stay in the document and are read by BillFrameWork.Find,
                    // not here. So this method only enforces that BILLTYPE exists and is numeric.
                    result = BillFrameWork.Find(billFactory, xmlDoc);
                }
                else
                {
                    throw new Exception("传递参数billType错误。");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 查询
        /// <summary>
        /// 查询
        /// </summary>
        public OperateResult Query(XmlDocument xmlDoc)
        {
            // Unlike the factory-based methods, no BILLTYPE is needed. Bill.Query receives the
            // whole request.
            OperateResult result = new OperateResult();
            try
            {
                DataSet ds = new DataSet();
                // The DataSet from Bill.Query is what gets serialised. DataSetCast.DataSetToXml
                // turns it into the XML string returned to the caller.
                ds = Bill.Query(xmlDoc);
                result.XML = DataSetCast.DataSetToXml(ds);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion 

        #region 查询出入库单明细
        /// <summary>
        /// 查询
        /// </summary>
        public OperateResult QueryDetail(XmlDocument xmlDoc)
        {
            // Detail counterpart of Query with the same error handling: any exception from
            // Bill.QueryDetail or from serialisation becomes ERROR.
            OperateResult result = new OperateResult();
            try
            {
                DataSet ds = new DataSet();
                // Bill.QueryDetail reads its own filters from the request. Only its DataSet result
                // is converted to XML here.
                ds = Bill.QueryDetail(xmlDoc);
                result.XML = DataSetCast.DataSetToXml(ds);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion 

        #region 获取所有出入库单数据，用于编辑
        /// <summary>
        /// 获取所有出入库单数据，用于编辑
        /// </summary>
        /// <returns>返回符合过滤条件的出入库单数据，如果不存在则返回null</returns>
        public OperateResult GetAll(XmlDocument xmlDoc)
        {
            // Loads one whole bill for editing. Both BILLTYPE and GUID are required, since neither
            // node is null-checked before InnerText is read.
            OperateResult result = new OperateResult();
            try
            {
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("//BILLTYPE");
                BillFactory billFactory = BillFrameWork.CreateBillFactory((BillType)Convert.ToInt32(billTypeNode.InnerText));
                if (billFactory != null)
                {
                    // The GUID text is trimmed, so a key padded with whitespace by the client
                    // still matches. A missing GUID node throws and is reported in ERROR.
                    result = BillFrameWork.GetAll(billFactory, xmlDoc.SelectSingleNode("//GUID").InnerText.Trim());
                }
                else
                {
                    throw new Exception("传递参数billType错误。");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 获取采购入库单用于红冲
        /// </summary>
        public OperateResult GetPurchaseBillForRedWash(XmlDocument xmlDoc)
        {
            // Builds a header list of bills of type 11 that still have detail lines open for
            // reversal. Filters are added only for the criteria the request fills in.
            OperateResult result = new OperateResult();
            // The connection is opened explicitly so the query can run inside its own transaction.
            // The using block disposes the connection on every path.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection cn = db.CreateConnection())
            {
                cn.Open();
                // The transaction is committed after a successful read and rolled back in the
                // catch. ERROR is set first, so the caller sees the original failure message.
                DbTransaction dbTran = cn.BeginTransaction();
                try
                {
                    XmlNode bdateNode = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode edateNode = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode sguidNode = xmlDoc.SelectSingleNode("//SGUID");
                    XmlNode whidNode = xmlDoc.SelectSingleNode("//WHID");
                    XmlNode billidNode = xmlDoc.SelectSingleNode("//BILLID");
                    XmlNode mCodeNode = xmlDoc.SelectSingleNode("//MCODE");
                    XmlNode mNameNode = xmlDoc.SelectSingleNode("//MNAME");
                    XmlNode specsNode = xmlDoc.SelectSingleNode("//SPECS");
                    XmlNode msidNode = xmlDoc.SelectSingleNode("//MSID");
                    // An empty array means no material-sort clause is appended later. It stays
                    // empty when MSID is absent or has empty text.
                    string[] filterMsids = new string[0];
                    if (msidNode != null && !string.IsNullOrEmpty(msidNode.InnerText))
                    {
                        // The trimmed MSID text is split on commas. "01,02" gives two entries,
                        // while "01,,02" or "01," also produce empty entries, which the OR loop
                        // further down skips.
                        filterMsids = msidNode.InnerText.Trim().Split(new char[] { ',' });
                    }
                    // Each flag decides two things: whether a clause with a named placeholder is
                    // appended, and whether the matching parameter value is added to the command.
                    // Both uses must stay in step, or the SQL names a placeholder that has no
                    // value.
                    bool hasSguid = sguidNode != null && !string.IsNullOrEmpty(sguidNode.InnerText);
                    bool hasWhid = whidNode != null && !string.IsNullOrEmpty(whidNode.InnerText);
                    // Only headers with STATE 1, BILLFLAG 1 and BILLTYPE 11 are candidates. The
                    // supplier and warehouse names come from left joins, so a bill without a
                    // matching supplier or warehouse row still appears, with null names.
                    string sql = @"SELECT A.GUID, A.BILLID, A.ACCOUNTDATE, A.CREATORNAME,A.CREATEDATE,A.REMARK, 
                                    B.SNAME,
                                    D.WHNAME 
                                    FROM WM_IOBILL A 
                                    LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID
                                    LEFT JOIN WM_WAREHOUSE D ON A.WHID=D.WHID
                                    WHERE A.STATE=1 AND BILLFLAG=1 AND BILLTYPE=11 ";
                    // The begin date bound is inclusive and is formatted into the SQL text by
                    // SqlHelper.SqlDate for the business database's provider.
                    sql += bdateNode == null || string.IsNullOrEmpty(bdateNode.InnerText) ? "" : " AND A.ACCOUNTDATE  >=" + SqlHelper.SqlDate(bdateNode.InnerText.Trim(), SolvarixDB.Business);
                    // The end date is made exclusive of the following day. An EDATE of day D
                    // becomes ACCOUNTDATE < D+1, so bills stamped at any time on D are still
                    // included.
                    sql += edateNode == null || string.IsNullOrEmpty(edateNode.InnerText) ? "" : " AND A.ACCOUNTDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(edateNode.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    // The bill number is matched with SqlHelper.SqlLike on the trimmed text. Its
                    // exact matching rules live in SqlHelper.
                    sql += billidNode == null || string.IsNullOrEmpty(billidNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", billidNode.InnerText.Trim());
                    // The supplier key goes in as a named parameter. SqlHelper.Parameter supplies
                    // the provider-specific placeholder, and the value is bound after the command
                    // is created.
                    sql += hasSguid ? " AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + " " : "";
                    sql += hasWhid ? " AND A.WHID =" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " " : "";
                    // The subquery keeps bills with at least one detail line where RUBRICN1 is
                    // still below N1 and the invoice kind is one of the two evaluation kinds. Its
                    // parenthesis is left open so the material filters below land inside it.
                    sql += " AND A.GUID IN (SELECT BILLGUID FROM WM_IOBILLDETAIL C WHERE C.RUBRICN1<C.N1 AND C.INVOICETYPE IN ("
                        + (int)InvoiceKind.EvaluationCurrent + "," + (int)InvoiceKind.EvaluationBefore + ")";
                    // Code, name and spec filters apply to the detail table C inside the subquery.
                    // A bill qualifies if one of its open lines matches, not all of them.
                    sql += mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", mCodeNode.InnerText.Trim());
                    sql += mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", mNameNode.InnerText.Trim());
                    sql += specsNode == null || string.IsNullOrEmpty(specsNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", specsNode.InnerText.Trim());
                    // The clause starts with 1<>1, which is never true, so the group passes only
                    // when some OR term matches. MSID "01,,02" yields (1<>1 OR like 01 OR like
                    // 02). An MSID of "," or only spaces leaves just (1<>1), and then no bill is
                    // returned.
                    if (filterMsids.Length > 0)
                    {
                        sql += " AND (1<>1 ";
                        for (int i = 0; i < filterMsids.Length; i++)
                        {
                            // SqlLike gets two extra boolean arguments for the MSID column. Their
                            // meaning is defined in SqlHelper, and other calls in this class pass
                            // different combinations.
                            sql += filterMsids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", filterMsids[i],false,true);
                        }
                        sql += " ) ";
                    }
                    // This closes the IN subquery that the detail-line condition opened. Bills are
                    // listed with the highest bill number first.
                    sql += @") ORDER BY A.BILLID DESC";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    // Values are bound only when the matching flag added a placeholder, keeping
                    // the parameter collection identical to the names in the SQL.
                    if (hasSguid)
                    {
                        db.AddInParameter(cmd, "SGUID", DbType.String, sguidNode.InnerText.Trim());
                    }
                    if (hasWhid)
                    {
                        db.AddInParameter(cmd, "WHID", DbType.String, whidNode.InnerText.Trim());
                    }
                    // The row element name "R" is the same one the costing code later queries with
                    // //R on documents built the same way.
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTran),"R");
                    // Committing ends the read-only transaction before the using block closes the
                    // connection.
                    dbTran.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    // The rollback follows the message capture, so ERROR always reflects the
                    // exception raised while building or running the query.
                    dbTran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取采购入库单用于红冲
        /// </summary>
        public OperateResult GetPurchaseBillMatsForRedWash(XmlDocument xmlDoc)
        {
            // Returns the detail lines of one bill that can still be reversed. The bill key comes
            // from BILLGUID, which is required.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection cn = db.CreateConnection())
            {
                cn.Open();
                DbTransaction dbTran = cn.BeginTransaction();
                try
                {
                    // A missing BILLGUID node throws here, inside the try, so it is reported
                    // through ERROR and the transaction is rolled back.
                    string billGuid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();
                    // RN1 = N1 - RUBRICN1 and RN0 = N0 - RUBRICN0 give the quantities still open.
                    // For example, N1 10 with RUBRICN1 4 yields RN1 6. The line's own GUID is
                    // exposed as RUBRICOBDID, the element name Add, Update and Confirm read back
                    // from each MATS/R row.
                    string sql = @"SELECT A.GUID AS RUBRICOBDID, A.N1-A.RUBRICN1 AS RN1, A.RUBRICN1,A.RUBRICN0,A.N0-A.RUBRICN0 AS RN0,A.N1,A.N0,A.FP1,A.FP0,A.FM,A.WHID,A.WHPOSID,A.MATBATCH,A.DEPTGUID,A.DEPTNAME,A.CSID,A.PID,A.SHOWORDER,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,A.MUNIT,A.UNITFLAG,A.SPECID,
                                    B.MP,B.AP,B.PP,B.BATCHFLAG,
                                    C.WHNAME AS WHPOSNAME
                                    FROM WM_IOBILLDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                    LEFT JOIN WM_WAREHOUSE C ON A.WHPOSID=C.WHID";
                    // These are the same two conditions as the header query's subquery, so any
                    // bill that query lists has at least one line here.
                    sql += @" WHERE A.RUBRICN1<A.N1 AND A.INVOICETYPE IN ("
                        + (int)InvoiceKind.EvaluationCurrent + "," + (int)InvoiceKind.EvaluationBefore + @")                           AND A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                    // SHOWORDER is the 1-based sequence Add, Update and Confirm assign to lines in
                    // document order, so lines come back in their entry order.
                    sql += @" ORDER BY A.SHOWORDER";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    // The bill key is bound as a string parameter instead of being placed in the
                    // SQL text.
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTran), "R");
                    dbTran.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取材料领料单用于红冲
        /// </summary>
        public OperateResult GetFetchBillForRedWash(XmlDocument xmlDoc)
        {
            // Header list for reversal of bill type 20, built like the purchase variant but with
            // no supplier join and no SGUID filter.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection cn = db.CreateConnection())
            {
                cn.Open();
                DbTransaction dbTran = cn.BeginTransaction();
                try
                {
                    XmlNode bdateNode = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode edateNode = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode whidNode = xmlDoc.SelectSingleNode("//WHID");
                    XmlNode billidNode = xmlDoc.SelectSingleNode("//BILLID");
                    XmlNode mCodeNode = xmlDoc.SelectSingleNode("//MCODE");
                    XmlNode mNameNode = xmlDoc.SelectSingleNode("//MNAME");
                    XmlNode specsNode = xmlDoc.SelectSingleNode("//SPECS");
                    XmlNode msidNode = xmlDoc.SelectSingleNode("//MSID");
                    // The MSID list handling is the same as in the purchase list: blank entries
                    // are skipped, and a list of only blanks removes every bill.
                    string[] filterMsids = new string[0];
                    if (msidNode != null && !string.IsNullOrEmpty(msidNode.InnerText))
                    {
                        filterMsids = msidNode.InnerText.Trim().Split(new char[] { ',' });
                    }
                    bool hasWhid = whidNode != null && !string.IsNullOrEmpty(whidNode.InnerText);

                    // Candidates are STATE 1, BILLFLAG 1 and BILLTYPE 20. Only the warehouse name
                    // is joined in.
                    string sql = @"SELECT A.GUID, A.BILLID, A.ACCOUNTDATE, A.CREATORNAME,A.CREATEDATE,A.REMARK, 
                                    D.WHNAME 
                                    FROM WM_IOBILL A 
                                    LEFT JOIN WM_WAREHOUSE D ON A.WHID=D.WHID
                                    WHERE A.STATE=1 AND BILLFLAG=1 AND BILLTYPE=20 ";
                    sql += bdateNode == null || string.IsNullOrEmpty(bdateNode.InnerText) ? "" : " AND A.ACCOUNTDATE  >=" + SqlHelper.SqlDate( bdateNode.InnerText.Trim(), SolvarixDB.Business);
                    // The end bound again becomes the day after EDATE, exclusive, so the whole
                    // EDATE day is covered.
                    sql += edateNode == null || string.IsNullOrEmpty(edateNode.InnerText) ? "" : " AND A.ACCOUNTDATE  <" + SqlHelper.SqlDate( Convert.ToDateTime(edateNode.InnerText.Trim()).AddDays(1),SolvarixDB.Business);
                    sql += billidNode == null || string.IsNullOrEmpty(billidNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", billidNode.InnerText.Trim());
                    // The warehouse key is the only bound parameter in this query. It is added to
                    // the command under the same flag.
                    sql += hasWhid ? " AND A.WHID =" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " " : "";

                    // This subquery has no invoice-kind restriction, unlike the purchase variant.
                    // Any line with RUBRICN1 below N1 keeps the bill in the list.
                    sql += @" AND A.GUID IN (SELECT BILLGUID FROM WM_IOBILLDETAIL C WHERE C. RUBRICN1<C.N1 ";
                    sql += mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", mCodeNode.InnerText.Trim());
                    sql += mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", mNameNode.InnerText.Trim());
                    sql += specsNode == null || string.IsNullOrEmpty(specsNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", specsNode.InnerText.Trim());
                    if (filterMsids.Length > 0)
                    {
                        sql += " AND (1<>1 ";
                        for (int i = 0; i < filterMsids.Length; i++)
                        {
                            sql += filterMsids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", filterMsids[i],false,true);
                        }
                        sql += " ) ";
                    }

                    // This closes the subquery and sorts by bill number, highest first, as in the
                    // purchase list.
                    sql += @") ORDER BY A.BILLID DESC";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    if (hasWhid)
                    {
                        db.AddInParameter(cmd, "WHID", DbType.String, whidNode.InnerText.Trim());
                    }
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTran), "R");
                    dbTran.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取材料领料单用于红冲
        /// </summary>
        public OperateResult GetFetchBillMatsForRedWash(XmlDocument xmlDoc)
        {
            // Returns the reversible lines of one bill of the fetch kind, with display names for
            // related master data.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection cn = db.CreateConnection())
            {
                cn.Open();
                DbTransaction dbTran = cn.BeginTransaction();
                try
                {
                    string billGuid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();
                    // Besides the remaining quantities RN1 and RN0, this joins material sort,
                    // project and charge-sort names. It also joins the owning bill's REQUSITENAME,
                    // returned under the alias REQUISITENAME.
                    string sql = @"SELECT A.GUID AS RUBRICOBDID, A.N1-A.RUBRICN1 AS RN1, A.N0-A.RUBRICN0 AS RN0,A.N1,A.N0,A.FP1,A.FP0,A.FM,A.WHID,A.WHPOSID,A.MATBATCH,A.DEPTGUID,A.DEPTNAME,A.CSID,A.PID,A.SHOWORDER,A.SPECID,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,A.MUNIT,A.UNITFLAG,
                                    B.MP,B.AP,B.PP,B.BATCHFLAG,
                                    C.WHNAME AS WHPOSNAME,
                                    D.MSNAME,E.PNAME,F.REQUSITENAME  AS REQUISITENAME,G.CSNAME
                                    FROM WM_IOBILLDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                    LEFT JOIN WM_WAREHOUSE C ON A.WHPOSID=C.WHID
                                    LEFT JOIN WM_MATSORT D ON A.MSID=D.MSID
                                    LEFT JOIN WM_PROJECT E ON A.PID=E.PID
                                    LEFT JOIN WM_IOBILL F ON A.BILLGUID=F.GUID
                                    LEFT JOIN WM_CHARGESORT G ON A.CSID=G.CSID";
                    // Only the open-quantity test and the bill key filter apply. There is no
                    // invoice-kind filter, matching the fetch header query.
                    sql += @" WHERE RUBRICN1<N1 AND A.BILLGUID="+SqlHelper.Parameter("BILLGUID",SolvarixDB.Business);
                    sql += @" ORDER BY A.SHOWORDER";
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    // BILLGUID is bound by name to the placeholder appended in the WHERE clause.
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                    result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTran), "R");
                    dbTran.Commit();
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取要撤销确认的出入库单
        /// </summary>
        public OperateResult GetBillForUndoConfirm(XmlDocument xmlDoc)
        {
            // Unlike the reversal lists, this query runs without an explicit transaction, through
            // ExecuteDataSet on the database object.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode bdateNode = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode edateNode = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode billidNode = xmlDoc.SelectSingleNode("//BILLID");
                XmlNode whidNode = xmlDoc.SelectSingleNode("//WHID");
                XmlNode specsNode = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode mCodeNode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode mNameNode = xmlDoc.SelectSingleNode("//MNAME");
                
                // The MSID list follows the same split-and-skip-blanks rule as the other list
                // queries.
                XmlNode msidNode = xmlDoc.SelectSingleNode("//MSID");
                string[] filterMsids = new string[0];
                if (msidNode != null && !string.IsNullOrEmpty(msidNode.InnerText))
                {
                    filterMsids = msidNode.InnerText.Trim().Split(new char[] { ',' });
                }
                bool hasWhid = whidNode != null && !string.IsNullOrEmpty(whidNode.InnerText);

                // Bills of types 11, 20, 31 and 30 with STATE 1 are candidates, whatever their
                // BILLFLAG. UPDATESTAMP is returned so the caller can send it back to UndoConfirm,
                // which requires it.
                string sql = @"SELECT A.GUID,A.BILLID, A.ACCOUNTDATE,A.BILLTYPE,A.BILLFLAG, A.CREATORNAME, A.CREATEDATE, A.REMARK, A.UPDATESTAMP,B.WHNAME 
                                    FROM WM_IOBILL A 
                                    LEFT JOIN WM_WAREHOUSE B  ON A.WHID = B.WHID 
                                    WHERE A.STATE=1 AND BILLTYPE IN(11,20,31,30) ";
                // The date bounds are inclusive of BDATE and run up to the start of the day after
                // EDATE.
                sql += bdateNode == null || string.IsNullOrEmpty(bdateNode.InnerText) ? "" : " AND A.ACCOUNTDATE >=" + SqlHelper.SqlDate(bdateNode.InnerText.Trim(), SolvarixDB.Business);
                sql += edateNode == null || string.IsNullOrEmpty(edateNode.InnerText) ? "" : " AND A.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(edateNode.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                sql += hasWhid ? " AND A.WHID =" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " " : "";
                sql += billidNode == null || string.IsNullOrEmpty(billidNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", billidNode.InnerText.Trim());

                // A bill qualifies if at least one detail line has HASINVOICE 0 or null, a null or
                // empty BLENDDID, the current-evaluation invoice kind, and RUBRICN1 0 or null.
                // Lines saved by Add, Update and Confirm start with HasInvoice false and that same
                // invoice kind.
                sql += @" AND A.GUID IN(
                                    SELECT C.BILLGUID FROM WM_IOBILLDETAIL C WHERE
                                    (C.HASINVOICE=0 OR C.HASINVOICE IS NULL)
                                    AND (C.BLENDDID IS NULL OR C.BLENDDID='')
                                    AND (C.INVOICETYPE="+(int)InvoiceKind.EvaluationCurrent+@")
                                    AND (C.RUBRICN1=0 OR C.RUBRICN1 IS NULL) ";
                if (filterMsids.Length > 0)
                {
                    // The unqualified MSID inside the subquery binds to the subquery's table C,
                    // because SQL resolves names in the innermost scope first.
                    sql += " AND(1<>1 ";
                    for (int i = 0; i < filterMsids.Length; i++)
                    {
                        sql += filterMsids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("MSID", filterMsids[i],false,true);
                    }
                    sql += " ) ";
                }

                sql += mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", mCodeNode.InnerText.Trim());
                sql += mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", mNameNode.InnerText.Trim());
                sql += specsNode == null || string.IsNullOrEmpty(specsNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", specsNode.InnerText.Trim());
                // This closes the subquery. Results are ordered by bill number ascending, unlike
                // the descending reversal lists.
                sql += " ) ORDER BY A.BILLID";
                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (hasWhid)
                {
                    db.AddInParameter(cmd, "WHID", DbType.String, whidNode.InnerText.Trim());
                }
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 获取材料月平均计算所需的单据数据
        /// </summary>
        /// <param name="msid">物资分类，逗号分隔</param>
        /// <param name="whid">仓库，逗号分隔</param>
        private DataSet GetBillForCostCalculate(string msid,string whid,Database db,DbTransaction dbTran)
        {
            // Only the first row is used if more than one period is marked ISCURRENT=1. Its BDATE
            // and EDATE become the costing window.
            string sql = "SELECT BDATE,EDATE FROM WM_ACCOUNTPERIOD WHERE ISCURRENT=1";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            DataSet ds = db.ExecuteDataSet(cmd, dbTran);
            DataTable dt = ds.Tables[0];
            // With no current period the method throws. In CostCalculate that exception reaches
            // the inner catch, which rolls back and rethrows it.
            if (dt.Rows.Count > 0)
            {
                string bDate = dt.Rows[0]["BDATE"].ToString();
                string eDate = dt.Rows[0]["EDATE"].ToString();
                // Selects detail lines of STATE 1 bills of types 20, 30 and 60. D is left joined,
                // but the WHERE on D's columns drops lines without a bill. E.PRICEPLAN routes each
                // row to a costing method, and E.CONV later derives FP0.
                sql = @"SELECT D.ACCOUNTDATE,D.BILLID,D.BILLTYPE,
                        B.WHNAME, 
                        C.MSNAME,
                        A.GUID,A.MGUID,A.MCODE,A.MNAME,A.MAINUNIT,A.ASSUNIT,A.SPECS,A.MUNIT,A.UNITFLAG,A.N1,A.N0,A.FP1,A.FP0,A.FM,A.WHID,
                        E.MP,E.AP,E.PP,E.PRICEPLAN,E.CONV 
                        FROM WM_IOBILLDETAIL A
                        LEFT JOIN WM_WAREHOUSE B  ON A.WHID = B.WHID
                        LEFT JOIN WM_MATSORT C  ON A.MSID = C.MSID
                        LEFT JOIN WM_IOBILL D  ON A.BILLGUID = D.GUID
                        LEFT JOIN WM_MATCODE E  ON A.MGUID = E.GUID
                        WHERE D.BILLTYPE IN(20,30,60) AND D.STATE=1 
                        ";
                // The period's BDATE and EDATE strings are trimmed and formatted as literals. The
                // end becomes exclusive on the following day, matching every other range in this
                // class.
                sql += " AND D.ACCOUNTDATE >=" + SqlHelper.SqlDate( bDate.Trim(),SolvarixDB.Business);
                sql += " AND D.ACCOUNTDATE <" + SqlHelper.SqlDate( Convert.ToDateTime(eDate.Trim()).AddDays(1),SolvarixDB.Business);
                string[] filterMsids = new string[0];
                if (!string.IsNullOrEmpty(msid))
                {
                    
                    // Material sorts are matched against E.MSID from the material master, not the
                    // MSID stored on the detail line.
                    filterMsids = msid.Trim().Split(new char[] { ',' });
                    if (filterMsids.Length > 0)
                    {
                        sql += " AND(1<>1 ";
                        for (int i = 0; i < filterMsids.Length; i++)
                        {
                            sql += filterMsids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("E.MSID", filterMsids[i],false,true);
                        }
                        sql += " ) ";
                    }
                }
                if (!string.IsNullOrEmpty(whid))
                {

                    // The filterMsids variable is reused for warehouse keys. These are matched
                    // against A.WHID with SqlLike's flags both false.
                    filterMsids = whid.Trim().Split(new char[] { ',' });
                    if (filterMsids.Length > 0)
                    {
                        sql += " AND(1<>1 ";
                        for (int i = 0; i < filterMsids.Length; i++)
                        {
                            sql += filterMsids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.WHID", filterMsids[i], false, false);
                        }
                        sql += " ) ";
                    }
                }
                // This ordering groups the rows of one material and warehouse together.
                // CostCalculate re-sorts its subsets with DataTable.Select anyway.
                sql += " ORDER BY A.MCODE,A.WHID,D.ACCOUNTDATE";
 
            
                cmd = db.GetSqlStringCommand(sql);
                return db.ExecuteDataSet(cmd, dbTran);
            }
            else
            {
                throw new Exception("没发现会计期间记录。");
            }
        }

        /// <summary>
        /// 获取出入库单存货汇总。
        /// </summary>
        public OperateResult StockQuery(XmlDocument xmlDoc)
        {
            // Summarises stock either from the WM_MATSTOCK totals or from WM_MATSTOCKDETAIL
            // regrouped by position and/or batch. Two flag elements choose the shape.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode mCodeNode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode mNameNode = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode specsNode = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode mnemoniccodeNode = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode matBatchNode = xmlDoc.SelectSingleNode("//MATBATCH");
                XmlNode whposidNode = xmlDoc.SelectSingleNode("//WHPOSID");
                // MATBATCHCHECK, WHPOSIDCHECK and GROUP are read later without null checks. A
                // request missing any of them fails into ERROR.
                XmlNode matbatchcheckNode = xmlDoc.SelectSingleNode("//MATBATCHCHECK");
                XmlNode whposidcheckNode = xmlDoc.SelectSingleNode("//WHPOSIDCHECK");
                XmlNode msidNode = xmlDoc.SelectSingleNode("//MSID");
                XmlNode whidNode = xmlDoc.SelectSingleNode("//WHID");
                XmlNode groupNode = xmlDoc.SelectSingleNode("//GROUP");

                // The MSID and WHID lists are both comma-split. Blank entries are skipped when the
                // OR groups are built.
                string[] filterMsids = new string[0];
                if (msidNode != null && !string.IsNullOrEmpty(msidNode.InnerText))
                {
                    filterMsids = msidNode.InnerText.Trim().Split(new char[] { ',' });
                }

                //仓库过滤
                string[] filterWhids = new string[0];
                if (whidNode != null && !string.IsNullOrEmpty(whidNode.InnerText))
                {
                    filterWhids = whidNode.InnerText.Trim().Split(new char[] { ',' });
                }                

                // This select list serves only as the prefix for the three grouped shapes. The 0/0
                // shape replaces it entirely with its own list and FROM clause.
                string sql = @"SELECT A.MGUID,A.WHID,A.N1,A.N0,
                                B.MCODE,B.MAINUNIT,B.ASSUNIT,B.CONV,
                                C.MNAME,C.MP,C.AP,C.PP,C.ADDEDTAX,C.PRICEPLAN,C.MNEMONICCODE,C.SPECS,C.MSID,
                                D.MSNAME,E.WHNAME";
                // With both flags "0", stock comes straight from WM_MATSTOCK. This includes price
                // and money columns such as FP1, FM and PM, which the grouped shapes do not
                // return.
                if (whposidcheckNode.InnerText.Trim() == "0" && matbatchcheckNode.InnerText.Trim() == "0")
                {
                    sql = @"SELECT A.MGUID,A.WHID,A.N1,A.N0,A.MCODE,A.MAINUNIT,A.ASSUNIT,A.CONV,A.FP1,A.FP0,A.PP1,A.PP0,A.FM,A.PM,C.MNAME,C.MP,C.AP,C.PP,C.ADDEDTAX,C.PRICEPLAN,C.MNEMONICCODE,C.SPECS,C.MSID,D.MSNAME,E.WHNAME";
                    // SqlConcat builds a provider-specific concatenation of MGUID and WHID, so
                    // each row gets a composite GUID key that is unique per material and
                    // warehouse.
                    sql = sql + "," + SqlHelper.SqlConcat(SolvarixDB.Business, "A.MGUID", "A.WHID") + " AS GUID FROM WM_MATSTOCK  A";
                }
                if (whposidcheckNode.InnerText.Trim() == "1" && matbatchcheckNode.InnerText.Trim() == "0")
                {
                    // Detail stock is summed per material, warehouse and position. HAVING
                    // ROUND(SUM(N1),6)<>0 drops groups that net to zero at six decimals: +5 and
                    // -5, or a residue of 0.0000001, are hidden. The inner join to WM_MATSTOCK
                    // supplies code, units and CONV through B.
                    sql = sql + "," + SqlHelper.SqlConcat(SolvarixDB.Business, "A.MGUID", "A.WHID", "A.WHPOSID") + 
                        " AS GUID,A.WHPOSID,F.WHNAME AS WHPOSNAME FROM (SELECT MGUID,WHID,WHPOSID,SUM(N1) AS N1,SUM(N0) AS N0 " + 
                        "FROM WM_MATSTOCKDETAIL GROUP BY MGUID,WHID,WHPOSID HAVING ROUND(SUM(N1),6)<>0) A INNER JOIN WM_MATSTOCK B ON A.MGUID=B.MGUID AND A.WHID=B.WHID";
                }
                if (whposidcheckNode.InnerText.Trim() == "0" && matbatchcheckNode.InnerText.Trim() == "1")
                {
                    // Same regrouping as the position shape, keyed by batch instead. The composite
                    // GUID includes MATBATCH.
                    sql = sql + "," + SqlHelper.SqlConcat(SolvarixDB.Business, "A.MGUID", "A.WHID", "A.MATBATCH") +
                        " AS GUID,A.MATBATCH FROM (SELECT MGUID,WHID,MATBATCH,SUM(N1) AS N1,SUM(N0) AS N0 " +
                        "FROM WM_MATSTOCKDETAIL GROUP BY MGUID,WHID,MATBATCH HAVING ROUND(SUM(N1),6)<>0) A INNER JOIN WM_MATSTOCK B ON A.MGUID=B.MGUID AND A.WHID=B.WHID";

                }
                if (whposidcheckNode.InnerText.Trim() == "1" && matbatchcheckNode.InnerText.Trim() == "1")
                {
                    // With both flags set, detail stock is grouped by position and batch together.
                    // The GUID concatenates all four keys.
                    sql = sql + "," + SqlHelper.SqlConcat(SolvarixDB.Business, "A.MGUID", "A.WHID", "A.WHPOSID", "A.MATBATCH") +
                        " AS GUID,A.WHPOSID,A.MATBATCH,F.WHNAME AS WHPOSNAME FROM (SELECT MGUID,WHID,WHPOSID,MATBATCH,SUM(N1) AS N1,SUM(N0) AS N0 " +
                        "FROM WM_MATSTOCKDETAIL GROUP BY MGUID,WHID,WHPOSID,MATBATCH HAVING ROUND(SUM(N1),6)<>0) A INNER JOIN WM_MATSTOCK B ON A.MGUID=B.MGUID AND A.WHID=B.WHID";

                }

                // The warehouse join E is limited to FLAG 0 rows. The position join F, added next,
                // uses the same table with FLAG 1, so warehouses and positions are told apart by
                // FLAG.
                sql += @" LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID
                            LEFT JOIN WM_MATSORT D ON C.MSID=D.MSID
                            LEFT JOIN WM_WAREHOUSE E ON A.WHID=E.WHID AND E.FLAG=0";

                if (whposidcheckNode.InnerText.Trim() == "1")
                {
                    // F is joined only when positions are requested. The position filter and the
                    // WHPOSNAME column both rely on it.
                    sql += @" LEFT JOIN WM_WAREHOUSE F ON A.WHPOSID=F.WHID AND F.FLAG=1";
                }
                
                // In the totals shape a row is hidden only when money and quantity both round to
                // zero. N1 0 with FM 12.5 is still listed. The grouped shapes rely on their HAVING
                // clause instead and start from 1=1.
                if (whposidcheckNode.InnerText.Trim() == "0" && matbatchcheckNode.InnerText.Trim() == "0")
                {
                    sql += " WHERE not(ROUND(A.FM,6)=0 and ROUND(A.N1,6)=0) ";
                }
                else
                {
                    sql += " WHERE 1=1";
                }

                if (matbatchcheckNode.InnerText.Trim() == "1")
                {
                    // The batch filter is applied only when batches are part of the grouping,
                    // since A.MATBATCH exists only then.
                    sql += matBatchNode == null || string.IsNullOrEmpty(matBatchNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.MATBATCH", matBatchNode.InnerText.Trim());
                }
                if (whposidcheckNode.InnerText.Trim() == "1")
                {
                    // The WHPOSID text is matched against the position's name F.WHNAME, not
                    // against its key.
                    sql += whposidNode == null || string.IsNullOrEmpty(whposidNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("F.WHNAME", whposidNode.InnerText.Trim());
                }
                // These filters use the material master columns from C, so they work the same in
                // every shape.
                sql += mCodeNode == null || string.IsNullOrEmpty(mCodeNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", mCodeNode.InnerText.Trim());
                sql += mNameNode == null || string.IsNullOrEmpty(mNameNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", mNameNode.InnerText.Trim());
                sql += specsNode == null || string.IsNullOrEmpty(specsNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", specsNode.InnerText.Trim());
                sql += mnemoniccodeNode == null || string.IsNullOrEmpty(mnemoniccodeNode.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNEMONICCODE", mnemoniccodeNode.InnerText.Trim());

                if (filterMsids.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < filterMsids.Length; i++)
                    {
                        sql += filterMsids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", filterMsids[i],false,true);
                    }
                    sql += " ) ";
                }

                // The warehouse list matches A.WHID. A list of only commas or spaces leaves (1<>1)
                // and returns nothing.
                if (filterWhids.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < filterWhids.Length; i++)
                    {
                        sql += filterWhids[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.WHID", filterWhids[i], false, true);
                    }
                    sql += " ) ";
                }

                // GROUP "0" sorts by material code, "1" by material-sort display order, "2" by
                // warehouse display order. Any other value appends no ORDER BY.
                if (groupNode.InnerText.Trim()=="0")
                {
                    sql += " ORDER BY C.MCODE";
                }
                if (groupNode.InnerText.Trim() == "1")
                {
                    sql += " ORDER BY D.SHOWORDER,C.MCODE";
                }
                if (groupNode.InnerText.Trim() == "2")
                {
                    sql += " ORDER BY E.SHOWORDER,C.MCODE";
                }
                DbCommand cmd = db.GetSqlStringCommand(sql);
                // The summary runs without an explicit transaction. Its rows are serialised under
                // element "R".
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 删除
        /// <summary>
        /// 删除
        /// </summary>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            // Deletes one bill through its factory. BILLTYPE and GUID are both required.
            OperateResult result = new OperateResult();
            try
            {
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("//BILLTYPE");
                XmlNode guidNode = xmlDoc.SelectSingleNode("//GUID");
                BillFactory billFactory = BillFrameWork.CreateBillFactory((BillType)Convert.ToInt32(billTypeNode.InnerText));
                if (billFactory != null)
                {
                    // Only the key is set on the BillArg. Everything else about the delete is left
                    // to the factory chosen by bill type.
                    BillArg arg = new BillArg();
                    arg.Guid = guidNode.InnerText.Trim();
                    result = BillFrameWork.Delete(billFactory, arg);
                    // The log entry is written once Delete returns without throwing. It uses the
                    // untrimmed GUID text.
                    Log.Write("WM_IOBILL", "物资出入库单", Log.LogType.delete, "删除出入库单[" + guidNode.InnerText + "]");
                }
                else
                {
                    throw new Exception("传递参数billType错误！");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 新增
        /// <summary>
        /// 新增
        /// </summary>
        public OperateResult Add(XmlDocument xmlDoc)
        {
            // Builds a new bill from the request: header fields from /Data, and one BillMaterial
            // per MATS/R row, in document order.
            OperateResult result = new OperateResult();
            try
            {
                // Header fields use absolute /Data paths, unlike the // searches in the query
                // methods, so the root element must be named Data.
                XmlNode billCodeNode = xmlDoc.SelectSingleNode("/Data/BILLID");
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("/Data/BILLTYPE");
                XmlNode childTypeNode = xmlDoc.SelectSingleNode("/Data/CHILDTYPE");
                XmlNode accountDateNode = xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE");
                XmlNode billFlagNode = xmlDoc.SelectSingleNode("/Data/BILLFLAG");
                XmlNode whidNode = xmlDoc.SelectSingleNode("/Data/WHID");
                XmlNode sguidNode = xmlDoc.SelectSingleNode("/Data/SGUID");
                XmlNode remarkNode = xmlDoc.SelectSingleNode("/Data/REMARK");
                XmlNode requsiteNameNode = xmlDoc.SelectSingleNode("/Data/REQUSITENAME");
                XmlNode acceptorNode = xmlDoc.SelectSingleNode("/Data/ACCEPTOR");

                // BILLTYPE is required and numeric. It is parsed before the factory check, so bad
                // text fails here and is reported through ERROR.
                BillType billType = (BillType)Convert.ToInt32(billTypeNode.InnerText);
                BillFactory billFactory = BillFrameWork.CreateBillFactory(billType);
                // //MATS/R finds R rows under any MATS element. Update and Confirm use
                // /Data/MATS//R instead.
                XmlNodeList matNodes = xmlDoc.SelectNodes("//MATS/R");
                if (billFactory != null)
                {
                    BillArg arg = new BillArg();
                    // BillCode is null only when the element is absent. An empty BILLID element
                    // gives an empty string, unlike the other optional fields, which map empty to
                    // null.
                    arg.BillCode = billCodeNode != null ? billCodeNode.InnerText : null;
                    arg.ChildType = childTypeNode==null||string.IsNullOrEmpty(childTypeNode.InnerText) ? null : childTypeNode.InnerText;
                    // ACCOUNTDATE is required. Convert.ToDateTime parses it with the current
                    // culture.
                    arg.AccountDate = Convert.ToDateTime(accountDateNode.InnerText);
                    // BillFlag is set on the header only if the node exists. The line loop reads
                    // billFlagNode without a check, so BILLFLAG is needed whenever MATS has rows.
                    if (billFlagNode != null)
                    {
                        arg.BillFlag = (BillFlag)Convert.ToInt32(billFlagNode.InnerText);
                    }
                    arg.WHID = whidNode==null||string.IsNullOrEmpty(whidNode.InnerText)? null : whidNode.InnerText;
                    arg.SGuid = sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText;
                    arg.Remark = remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText) ? null : remarkNode.InnerText;
                    arg.RequsiteName = requsiteNameNode == null || string.IsNullOrEmpty(requsiteNameNode.InnerText) ? null : requsiteNameNode.InnerText;
                    arg.Acceptor = acceptorNode == null || string.IsNullOrEmpty(acceptorNode.InnerText) ? null : acceptorNode.InnerText;
                    // New bills are saved with State 0. The list queries in this class return only
                    // STATE 1 headers.
                    arg.State = 0;
                    int showOrder = 0;
                    foreach (XmlNode matNode in matNodes)
                    {
                        XmlNode mGuidNode = matNode.SelectSingleNode("MGUID");
                        XmlNode convNode = matNode.SelectSingleNode("CONV");
                        XmlNode unitFlagNode = matNode.SelectSingleNode("UNITFLAG");
                        XmlNode NNode = matNode.SelectSingleNode("N");
                        XmlNode PNode = matNode.SelectSingleNode("P");
                        XmlNode MNode = matNode.SelectSingleNode("M");
                        XmlNode whidMatNode = matNode.SelectSingleNode("WHID");
                        XmlNode whposidNode = matNode.SelectSingleNode("WHPOSID");
                        XmlNode matbatchNode = matNode.SelectSingleNode("MATBATCH");
                        XmlNode remarkMatNode = matNode.SelectSingleNode("REMARK");
                        XmlNode deptguidNode = matNode.SelectSingleNode("DEPTGUID");
                        XmlNode deptnameNode = matNode.SelectSingleNode("DEPTNAME");
                        XmlNode csidNode = matNode.SelectSingleNode("CSID");
                        XmlNode pidNode = matNode.SelectSingleNode("PID");
                        XmlNode obidNode = matNode.SelectSingleNode("OBID");
                        XmlNode obdidNode = matNode.SelectSingleNode("OBDID");
                        XmlNode rubricobdidNode = matNode.SelectSingleNode("RUBRICOBDID");
                        XmlNode invoiceNo = matNode.SelectSingleNode("INVOICENO");
                        XmlNode specidNode = matNode.SelectSingleNode("SPECID");
                        XmlNode specnameNode = matNode.SelectSingleNode("SPECNAME");
                        BillMaterial mat = new BillMaterial();
                        mat.ShowOrder = ++showOrder;
                        mat.MGuid = mGuidNode==null?null:mGuidNode.InnerText;
                        // UNITFLAG, N, P and M are parsed only when their trimmed text is
                        // non-empty. Otherwise BillMaterial keeps its own defaults.
                        if (unitFlagNode != null && !string.IsNullOrEmpty(unitFlagNode.InnerText.Trim()))
                        {
                            mat.UnitFlag = Convert.ToInt32(unitFlagNode.InnerText);
                        }
                        if (NNode != null && !string.IsNullOrEmpty(NNode.InnerText.Trim()))
                        {
                            mat.N = Convert.ToDouble(NNode.InnerText);
                        }
                        if (PNode != null && !string.IsNullOrEmpty(PNode.InnerText.Trim()))
                        {
                            mat.P = Convert.ToDouble(PNode.InnerText);
                        }
                        if (MNode != null && !string.IsNullOrEmpty(MNode.InnerText.Trim()))
                        {
                            // The money figure is rounded to two decimals through
                            // BillFrameWork.Round, so 12.3456 is stored as 12.35.
                            mat.FM = BillFrameWork.Round(Convert.ToDouble(MNode.InnerText), 2);
                        }
                        mat.WHID = whidMatNode == null || string.IsNullOrEmpty(whidMatNode.InnerText)?null:whidMatNode.InnerText;
                        mat.WHPosID = whposidNode == null || string.IsNullOrEmpty(whposidNode.InnerText)?null:whposidNode.InnerText;
                        // MatBatch falls back to an empty string rather than null, unlike the
                        // other optional line fields.
                        mat.MatBatch = matbatchNode == null || string.IsNullOrEmpty(matbatchNode.InnerText)?string.Empty:matbatchNode.InnerText;
                        mat.Remark = remarkMatNode == null || string.IsNullOrEmpty(remarkMatNode.InnerText) ? null : remarkMatNode.InnerText;
                        mat.InvoiceNO = invoiceNo == null || string.IsNullOrEmpty(invoiceNo.InnerText) ? null : invoiceNo.InnerText;
                        // Every line takes the supplier from the header SGUID. A per-line SGUID
                        // element is never read.
                        mat.SGuid = sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText;
                        mat.DeptGuid = deptguidNode == null || string.IsNullOrEmpty(deptguidNode.InnerText) ? null : deptguidNode.InnerText;
                        mat.DeptName = deptnameNode == null || string.IsNullOrEmpty(deptnameNode.InnerText) ? null : deptnameNode.InnerText;
                        mat.Csid = csidNode == null || string.IsNullOrEmpty(csidNode.InnerText) ? null : csidNode.InnerText;
                        mat.ProjectID = pidNode == null || string.IsNullOrEmpty(pidNode.InnerText) ? null : pidNode.InnerText;
                        mat.OBID = obidNode == null || string.IsNullOrEmpty(obidNode.InnerText) ? null : obidNode.InnerText;
                        mat.OBDID = obdidNode == null || string.IsNullOrEmpty(obdidNode.InnerText) ? null : obdidNode.InnerText;
                        mat.RubricOBDID = rubricobdidNode == null || string.IsNullOrEmpty(rubricobdidNode.InnerText) ? null : rubricobdidNode.InnerText;
                        // For BILLFLAG 1 the reversal counters start at zero. RubricN0 is zeroed
                        // only when the row carries a CONV element, whatever its content;
                        // otherwise BillMaterial's default stays.
                        if (Convert.ToInt32(billFlagNode.InnerText) == 1)
                        {
                            mat.RubricN1 = 0;
                            if (convNode != null)
                            {
                                mat.RubricN0 = 0;
                            }
                            mat.RubricMoney = 0;
                        }

                        // OM copies FM after rounding, so both hold the same two-decimal value.
                        mat.OM = mat.FM;
                        // Every line gets the current-evaluation invoice kind and HasInvoice
                        // false. These are the values the undo-confirm query looks for.
                        mat.InvoiceKind = InvoiceKind.EvaluationCurrent;
                        mat.HasInvoice = false; ;
                        mat.SpecID = specidNode == null || string.IsNullOrEmpty(specidNode.InnerText) ? null : specidNode.InnerText;
                        mat.SpecName = specnameNode == null || string.IsNullOrEmpty(specnameNode.InnerText) ? null : specnameNode.InnerText;
                        arg.BillMaterials.Add(mat);
                    }
                    // BillFrameWork.Insert runs through the factory for this bill type. Its
                    // CUSTOMERINFO is used as the bill identifier in the log text.
                    result = BillFrameWork.Insert(billFactory, arg);
                    Log.Write("WM_IOBILL", "出入库单", Log.LogType.insert, "新增出入库单[" + result.CUSTOMERINFO + "]");               
                }
                else
                {
                    throw new Exception("传递参数billType错误。");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 更新
        /// <summary>
        /// 更新
        /// </summary>
        public OperateResult Update(XmlDocument xmlDoc)
        {
            // Rewrites an existing bill. Header parsing and the per-line loop mirror Add, so a
            // change to line fields must be made in Add, Update and Confirm alike.
            OperateResult result = new OperateResult();
            try
            {

                // GUID and UPDATESTAMP are required here. Both are dereferenced without checks,
                // and UPDATESTAMP must parse as a double.
                XmlNode billKeyNode = xmlDoc.SelectSingleNode("/Data/GUID");
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("/Data/BILLTYPE");
                XmlNode childTypeNode = xmlDoc.SelectSingleNode("/Data/CHILDTYPE");
                XmlNode accountDateNode = xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE");
                XmlNode billFlagNode = xmlDoc.SelectSingleNode("/Data/BILLFLAG");
                XmlNode whidNode = xmlDoc.SelectSingleNode("/Data/WHID");
                XmlNode sguidNode = xmlDoc.SelectSingleNode("/Data/SGUID");
                XmlNode remarkNode = xmlDoc.SelectSingleNode("/Data/REMARK");
                XmlNode updateStampNode = xmlDoc.SelectSingleNode("/Data/UPDATESTAMP");
                XmlNode requsiteNameNode = xmlDoc.SelectSingleNode("/Data/REQUSITENAME");
                XmlNode acceptorNode = xmlDoc.SelectSingleNode("/Data/ACCEPTOR");
                // /Data/MATS//R accepts R rows at any depth below MATS, but only under the Data
                // root.
                XmlNodeList matNodes = xmlDoc.SelectNodes("/Data/MATS//R");

                BillType billType = (BillType)Convert.ToInt32(billTypeNode.InnerText);
                BillFactory billFactory = BillFrameWork.CreateBillFactory(billType);
                if (billFactory != null)
                {
                    BillArg arg = new BillArg();
                    // The key is trimmed before use. No BillCode is read for an update.
                    arg.Guid = billKeyNode.InnerText.Trim();
                    arg.ChildType = childTypeNode == null || string.IsNullOrEmpty(childTypeNode.InnerText) ? null : childTypeNode.InnerText;
                    arg.AccountDate = Convert.ToDateTime(accountDateNode.InnerText);
                    if (billFlagNode != null)
                    {
                        arg.BillFlag = (BillFlag)Convert.ToInt32(billFlagNode.InnerText);
                    }
                    arg.WHID = whidNode == null || string.IsNullOrEmpty(whidNode.InnerText) ? null : whidNode.InnerText;
                    arg.SGuid = sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText;
                    arg.Remark = remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText) ? null : remarkNode.InnerText;
                    arg.RequsiteName = requsiteNameNode == null || string.IsNullOrEmpty(requsiteNameNode.InnerText) ? null : requsiteNameNode.InnerText;
                    arg.Acceptor = acceptorNode == null || string.IsNullOrEmpty(acceptorNode.InnerText) ? null : acceptorNode.InnerText;
                    // The stamp is passed on with the BillArg for BillFrameWork.Update to use. A
                    // missing or non-numeric stamp fails before any update is attempted.
                    arg.UpdateStamp = Convert.ToDouble(updateStampNode.InnerText);
                    arg.State = 0;
                    int showOrder = 0;
                    foreach (XmlNode matNode in matNodes)
                    {
                        XmlNode mGuidNode = matNode.SelectSingleNode("MGUID");
                        XmlNode convNode = matNode.SelectSingleNode("CONV");
                        XmlNode unitFlagNode = matNode.SelectSingleNode("UNITFLAG");
                        XmlNode NNode = matNode.SelectSingleNode("N");
                        XmlNode PNode = matNode.SelectSingleNode("P");
                        XmlNode MNode = matNode.SelectSingleNode("M");
                        XmlNode whidMatNode = matNode.SelectSingleNode("WHID");
                        XmlNode whposidNode = matNode.SelectSingleNode("WHPOSID");
                        XmlNode matbatchNode = matNode.SelectSingleNode("MATBATCH");
                        XmlNode remarkMatNode = matNode.SelectSingleNode("REMARK");
                        XmlNode deptguidNode = matNode.SelectSingleNode("DEPTGUID");
                        XmlNode deptnameNode = matNode.SelectSingleNode("DEPTNAME");
                        XmlNode csidNode = matNode.SelectSingleNode("CSID");
                        XmlNode pidNode = matNode.SelectSingleNode("PID");
                        XmlNode obidNode = matNode.SelectSingleNode("OBID");
                        XmlNode obdidNode = matNode.SelectSingleNode("OBDID");
                        XmlNode rubricobdidNode = matNode.SelectSingleNode("RUBRICOBDID");
                        XmlNode invoiceNo = matNode.SelectSingleNode("INVOICENO");
                        XmlNode specidNode = matNode.SelectSingleNode("SPECID");
                        XmlNode specnameNode = matNode.SelectSingleNode("SPECNAME");
                        BillMaterial mat = new BillMaterial();
                        // SHOWORDER is renumbered from 1 on every update, following the order of R
                        // rows in this request.
                        mat.ShowOrder = ++showOrder;
                       
                        mat.MGuid = mGuidNode == null?null : mGuidNode.InnerText;
                        if (unitFlagNode != null && !string.IsNullOrEmpty(unitFlagNode.InnerText.Trim()))
                        {
                            mat.UnitFlag = Convert.ToInt32(unitFlagNode.InnerText);
                        }
                        if (NNode != null && !string.IsNullOrEmpty(NNode.InnerText.Trim()))
                        {
                            mat.N = Convert.ToDouble(NNode.InnerText);
                        }
                        if (PNode != null && !string.IsNullOrEmpty(PNode.InnerText.Trim()))
                        {
                            mat.P = Convert.ToDouble(PNode.InnerText);
                        }
                        if (MNode != null && !string.IsNullOrEmpty(MNode.InnerText.Trim()))
                        {
                            // Money is rounded to two decimals exactly as in Add, and OM then
                            // copies it.
                            mat.FM = BillFrameWork.Round(Convert.ToDouble(MNode.InnerText), 2);
                        }
                        mat.WHID = whidMatNode == null || string.IsNullOrEmpty(whidMatNode.InnerText) ? null : whidMatNode.InnerText;
                        mat.WHPosID = whposidNode == null || string.IsNullOrEmpty(whposidNode.InnerText) ? null : whposidNode.InnerText;
                        mat.MatBatch = matbatchNode == null || string.IsNullOrEmpty(matbatchNode.InnerText) ? string.Empty : matbatchNode.InnerText;
                        mat.Remark = remarkMatNode == null || string.IsNullOrEmpty(remarkMatNode.InnerText) ? null : remarkMatNode.InnerText;
                        mat.InvoiceNO = invoiceNo == null || string.IsNullOrEmpty(invoiceNo.InnerText) ? null : invoiceNo.InnerText;
                        mat.SGuid = sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText;
                        mat.DeptGuid = deptguidNode == null || string.IsNullOrEmpty(deptguidNode.InnerText) ? null : deptguidNode.InnerText;
                        mat.DeptName = deptnameNode == null || string.IsNullOrEmpty(deptnameNode.InnerText) ? null : deptnameNode.InnerText;
                        mat.ProjectID = pidNode == null || string.IsNullOrEmpty(pidNode.InnerText) ? null : pidNode.InnerText;
                        mat.Csid = csidNode == null || string.IsNullOrEmpty(csidNode.InnerText) ? null : csidNode.InnerText;
                        mat.OBID = obidNode == null || string.IsNullOrEmpty(obidNode.InnerText) ? null : obidNode.InnerText;
                        mat.OBDID = obdidNode == null || string.IsNullOrEmpty(obdidNode.InnerText) ? null : obdidNode.InnerText;
                        mat.RubricOBDID = rubricobdidNode == null || string.IsNullOrEmpty(rubricobdidNode.InnerText) ? null : rubricobdidNode.InnerText;
                        // BILLFLAG must exist whenever lines are present, as in Add, because this
                        // test reads it unguarded.
                        if (Convert.ToInt32(billFlagNode.InnerText) == 1)
                        {
                            mat.RubricN1 = 0;
                            if (convNode != null)
                            {
                                mat.RubricN0 = 0;
                            }
                            mat.RubricMoney = 0;
                        }
                        mat.OM = mat.FM;
                        mat.InvoiceKind = InvoiceKind.EvaluationCurrent;
                        mat.HasInvoice = false; ;
                        mat.SpecID = specidNode == null || string.IsNullOrEmpty(specidNode.InnerText) ? null : specidNode.InnerText;
                        mat.SpecName = specnameNode == null || string.IsNullOrEmpty(specnameNode.InnerText) ? null : specnameNode.InnerText;
                        arg.BillMaterials.Add(mat);
                    }
                    // BillFrameWork.Update receives the full line list built above. Its
                    // CUSTOMERINFO names the bill in the log entry.
                    result = BillFrameWork.Update(billFactory, arg);
                    Log.Write("WM_IOBILL", "出入库单", Log.LogType.update, "更新出入库单[" + result.CUSTOMERINFO + "]");                
                }
                else
                {
                    throw new Exception("传递参数billType错误。");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #region 确认
        /// <summary>
        /// 确认
        /// </summary>
        public OperateResult Confirm(XmlDocument xmlDoc)
        {
            // Confirms a bill from the same request shape as Update. GUID and UPDATESTAMP are
            // optional, and BILLID is read as in Add.
            OperateResult result = new OperateResult();
            try
            {
                XmlNode billKeyNode = xmlDoc.SelectSingleNode("/Data/GUID");
                XmlNode billCodeNode = xmlDoc.SelectSingleNode("/Data/BILLID");
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("/Data/BILLTYPE");
                XmlNode childTypeNode = xmlDoc.SelectSingleNode("/Data/CHILDTYPE");
                XmlNode accountDateNode = xmlDoc.SelectSingleNode("/Data/ACCOUNTDATE");
                XmlNode billFlagNode = xmlDoc.SelectSingleNode("/Data/BILLFLAG");
                XmlNode whidNode = xmlDoc.SelectSingleNode("/Data/WHID");
                XmlNode sguidNode = xmlDoc.SelectSingleNode("/Data/SGUID");
                XmlNode remarkNode = xmlDoc.SelectSingleNode("/Data/REMARK");
                XmlNode updateStampNode = xmlDoc.SelectSingleNode("/Data/UPDATESTAMP");
                XmlNode requsiteNameNode = xmlDoc.SelectSingleNode("/Data/REQUSITENAME");
                XmlNode acceptorNode = xmlDoc.SelectSingleNode("/Data/ACCEPTOR");
                XmlNodeList matNodes = xmlDoc.SelectNodes("/Data/MATS//R");

                BillType billType = (BillType)Convert.ToInt32(billTypeNode.InnerText);
                BillFactory billFactory = BillFrameWork.CreateBillFactory(billType);
                if (billFactory != null)
                {
                    BillArg arg = new BillArg();
                    // Guid is assigned only when the element has text. An empty or absent GUID
                    // leaves the BillArg's default key for BillFrameWork.Confirm to deal with.
                    if (billKeyNode != null && !string.IsNullOrEmpty(billKeyNode.InnerText))
                    {
                        arg.Guid = billKeyNode.InnerText.Trim();
                    }
                    arg.BillCode = billCodeNode != null ? billCodeNode.InnerText : null;
                    arg.ChildType = childTypeNode == null || string.IsNullOrEmpty(childTypeNode.InnerText) ? null : childTypeNode.InnerText;
                    arg.AccountDate = Convert.ToDateTime(accountDateNode.InnerText);
                    if (billFlagNode != null)
                    {
                        arg.BillFlag = (BillFlag)Convert.ToInt32(billFlagNode.InnerText);
                    }
                    arg.WHID = whidNode == null || string.IsNullOrEmpty(whidNode.InnerText) ? null : whidNode.InnerText;
                    arg.SGuid = sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText;
                    arg.Remark = remarkNode == null || string.IsNullOrEmpty(remarkNode.InnerText) ? null : remarkNode.InnerText;
                    arg.RequsiteName = requsiteNameNode == null || string.IsNullOrEmpty(requsiteNameNode.InnerText) ? null : requsiteNameNode.InnerText;
                    arg.Acceptor = acceptorNode == null || string.IsNullOrEmpty(acceptorNode.InnerText) ? null : acceptorNode.InnerText;
                    // The stamp is parsed only when present. Update requires it, but here an
                    // absent stamp keeps the BillArg default.
                    if (updateStampNode != null && !string.IsNullOrEmpty(updateStampNode.InnerText))
                    {
                        arg.UpdateStamp = Convert.ToDouble(updateStampNode.InnerText);
                    }
                    arg.State = 0;
                    int showOrder = 0;
                    foreach (XmlNode matNode in matNodes)
                    {
                        XmlNode mGuidNode = matNode.SelectSingleNode("MGUID");
                        XmlNode convNode = matNode.SelectSingleNode("CONV");
                        XmlNode unitFlagNode = matNode.SelectSingleNode("UNITFLAG");
                        XmlNode NNode = matNode.SelectSingleNode("N");
                        XmlNode PNode = matNode.SelectSingleNode("P");
                        XmlNode MNode = matNode.SelectSingleNode("M");
                        XmlNode whidMatNode = matNode.SelectSingleNode("WHID");
                        XmlNode whposidNode = matNode.SelectSingleNode("WHPOSID");
                        XmlNode matbatchNode = matNode.SelectSingleNode("MATBATCH");
                        XmlNode remarkMatNode = matNode.SelectSingleNode("REMARK");
                        XmlNode deptguidNode = matNode.SelectSingleNode("DEPTGUID");
                        XmlNode deptnameNode = matNode.SelectSingleNode("DEPTNAME");
                        XmlNode csidNode = matNode.SelectSingleNode("CSID");
                        XmlNode pidNode = matNode.SelectSingleNode("PID");
                        XmlNode obidNode = matNode.SelectSingleNode("OBID");
                        XmlNode obdidNode = matNode.SelectSingleNode("OBDID");
                        XmlNode rubricobdidNode = matNode.SelectSingleNode("RUBRICOBDID");
                        XmlNode invoiceNoNode = matNode.SelectSingleNode("INVOICENO");
                        XmlNode specidNode = matNode.SelectSingleNode("SPECID");
                        XmlNode specnameNode = matNode.SelectSingleNode("SPECNAME");
                        BillMaterial mat = new BillMaterial();
                        // Line numbering and field parsing follow Add, so confirmed lines keep the
                        // same 1-based entry order.
                        mat.ShowOrder = ++showOrder;
                        mat.MGuid = mGuidNode == null?null : mGuidNode.InnerText;
                        if (unitFlagNode != null && !string.IsNullOrEmpty(unitFlagNode.InnerText.Trim()))
                        {
                            mat.UnitFlag = Convert.ToInt32(unitFlagNode.InnerText);
                        }
                        if (NNode != null && !string.IsNullOrEmpty(NNode.InnerText.Trim()))
                        {
                            mat.N = Convert.ToDouble(NNode.InnerText);
                        }
                        if (PNode != null && !string.IsNullOrEmpty(PNode.InnerText.Trim()))
                        {
                            mat.P = Convert.ToDouble(PNode.InnerText);
                        }
                        if (MNode != null && !string.IsNullOrEmpty(MNode.InnerText.Trim()))
                        {
                            mat.FM = BillFrameWork.Round(Convert.ToDouble(MNode.InnerText), 2);
                        }
                        mat.WHID = whidMatNode == null || string.IsNullOrEmpty(whidMatNode.InnerText) ? null : whidMatNode.InnerText;
                        mat.WHPosID = whposidNode == null || string.IsNullOrEmpty(whposidNode.InnerText) ? null : whposidNode.InnerText;
                        mat.MatBatch = matbatchNode == null || string.IsNullOrEmpty(matbatchNode.InnerText) ? string.Empty : matbatchNode.InnerText;
                        mat.Remark = remarkMatNode == null || string.IsNullOrEmpty(remarkMatNode.InnerText) ? null : remarkMatNode.InnerText;
                        mat.InvoiceNO = invoiceNoNode == null || string.IsNullOrEmpty(invoiceNoNode.InnerText) ? null : invoiceNoNode.InnerText;
                        mat.SGuid = sguidNode == null || string.IsNullOrEmpty(sguidNode.InnerText) ? null : sguidNode.InnerText;
                        mat.DeptGuid = deptguidNode == null || string.IsNullOrEmpty(deptguidNode.InnerText) ? null : deptguidNode.InnerText;
                        mat.DeptName = deptnameNode == null || string.IsNullOrEmpty(deptnameNode.InnerText) ? null : deptnameNode.InnerText;
                        mat.Csid = csidNode == null || string.IsNullOrEmpty(csidNode.InnerText) ? null : csidNode.InnerText;
                        mat.ProjectID = pidNode == null || string.IsNullOrEmpty(pidNode.InnerText) ? null : pidNode.InnerText;
                        mat.OBID = obidNode == null || string.IsNullOrEmpty(obidNode.InnerText) ? null : obidNode.InnerText;
                        mat.OBDID = obdidNode == null || string.IsNullOrEmpty(obdidNode.InnerText) ? null : obdidNode.InnerText;
                        mat.RubricOBDID = rubricobdidNode == null || string.IsNullOrEmpty(rubricobdidNode.InnerText) ? null : rubricobdidNode.InnerText;
                        // As in Add, reversal counters are zeroed for BILLFLAG 1, and RubricN0
                        // only for rows carrying a CONV element.
                        if (Convert.ToInt32(billFlagNode.InnerText) == 1)
                        {
                            mat.RubricN1 = 0;
                            if (convNode != null)
                            {
                                mat.RubricN0 = 0;
                            }
                            mat.RubricMoney = 0;
                        }
                        mat.OM = mat.FM;
                        mat.InvoiceKind = InvoiceKind.EvaluationCurrent;
                        mat.HasInvoice = false;
                        mat.SpecID = specidNode == null || string.IsNullOrEmpty(specidNode.InnerText) ? null : specidNode.InnerText;
                        mat.SpecName = specnameNode == null || string.IsNullOrEmpty(specnameNode.InnerText) ? null : specnameNode.InnerText;
                        arg.BillMaterials.Add(mat);
                    }
                    // BillFrameWork.Confirm receives the header and the rebuilt lines. It is
                    // logged with the update log type.
                    result = BillFrameWork.Confirm(billFactory, arg);
                    Log.Write("WM_IOBILL", "出入库单", Log.LogType.update, "确认出入库单[" + result.CUSTOMERINFO + "]");                    
                }
                else
                {
                    throw new Exception("传递参数billType错误。");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion        

        #region 撤销确认
        /// <summary>
        /// 撤销确认
        /// </summary>
        public OperateResult UndoConfirm(XmlDocument xmlDoc)
        {
            // Reverses a confirmation using only the bill key, the bill type and UPDATESTAMP. All
            // three are required.
            OperateResult result = new OperateResult();
            try
            {
                XmlNode billKeyNode = xmlDoc.SelectSingleNode("/Data/GUID");
                XmlNode billTypeNode = xmlDoc.SelectSingleNode("/Data/BILLTYPE");
                XmlNode updateStampNode = xmlDoc.SelectSingleNode("/Data/UPDATESTAMP");

                BillType billType = (BillType)Convert.ToInt32(billTypeNode.InnerText);
                BillFactory billFactory = BillFrameWork.CreateBillFactory(billType);
                if (billFactory != null)
                {
                    BillArg arg = new BillArg();
                    arg.Guid = billKeyNode.InnerText.Trim();
                    // The stamp must parse as a double. It is usually the UPDATESTAMP value that
                    // GetBillForUndoConfirm returned.
                    arg.UpdateStamp = Convert.ToDouble(updateStampNode.InnerText);
                    result = BillFrameWork.UndoConfirm(billFactory, arg);
                    // The log text uses the result's CUSTOMERINFO, as in Add, Update and Confirm.
                    Log.Write("WM_IOBILL", "出入库单", Log.LogType.update, "取消确认出入库单[" + result.CUSTOMERINFO + "]");
                }
                else
                {
                    throw new Exception("传递参数billType错误。");
                }
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion        

        #region 材料月平均计算
        /// <summary>
        /// 材料月平均计算
        /// </summary>
        public OperateResult CostCalculate(XmlDocument xmlDoc)
        {
            // Runs the monthly average costing for the current accounting period. It rewrites
            // prices and money on out-bill lines, then refreshes bill totals and stock.
            OperateResult result = new OperateResult();
            try
            {
                // MSID and WHID must exist but may be empty. Empty text means no sort or warehouse
                // filter in GetBillForCostCalculate.
                string msid=xmlDoc.SelectSingleNode("//MSID").InnerText;
                string whid=xmlDoc.SelectSingleNode("//WHID").InnerText;
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection cn = db.CreateConnection())
                {
                    cn.Open();
                    // Every step shares this transaction. The inner catch rolls back and rethrows
                    // to the outer catch, so no partial price update is committed.
                    DbTransaction dbTran = cn.BeginTransaction();
                    try
                    {
                        // Each MGUID is kept once, in first-seen order. This list forms the IN
                        // lists of the period balance queries.
                        DataTable dtAllBills = GetBillForCostCalculate(msid,whid,db, dbTran).Tables[0];
                        List<string> matGuidList = new List<string>();
                        foreach (DataRow dr in dtAllBills.Rows)
                        {
                            string matGuid = dr["MGUID"].ToString();
                            if (!matGuidList.Contains(matGuid))
                            {
                                matGuidList.Add(matGuid);
                            }
                        }

                        DateTime bDate, eDate;
                        // The period bounds are read again through AccountPeriod.GetCurrent,
                        // inside the same transaction as the bill query.
                        AccountPeriod.GetCurrent(db, dbTran, out bDate, out eDate);
                        //得到期初
                        XmlDocument preBalanceDoc = GetBalanceBroughtForward(bDate, matGuidList, db, dbTran);
                        //先计算计划价类型
                        DataRow[] rows = dtAllBills.Select("PRICEPLAN=1", "MCODE ASC,WHID ASC,ACCOUNTDATE ASC");
                        // Plan 1 materials get one average price for the whole period. Plans 2 and
                        // 3 are then repriced day by day in CostCalculate_2. Rows with any other
                        // PRICEPLAN are not repriced.
                        CostCalculate_1(bDate, eDate, rows, matGuidList, preBalanceDoc, db, dbTran);
                        rows = dtAllBills.Select("PRICEPLAN=2 OR PRICEPLAN=3", "MCODE ASC,WHID ASC,ACCOUNTDATE ASC");
                        CostCalculate_2(bDate, eDate, rows, matGuidList, preBalanceDoc, db, dbTran);

                        // Bill totals, the stock refresh and the stock count update run only after
                        // all line prices are rewritten, so they read the new FM values.
                        UpdateOutBillSumMoney(bDate, eDate, db, dbTran);
                        Stock.Refresh(db, dbTran);

                        BaseData.Material.UpdateStockNumber(db, dbTran);

                        // The commit happens only after every step succeeds.
                        dbTran.Commit();
                    }
                    catch
                    {
                        dbTran.Rollback();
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
        /// For each material and warehouse: price = (opening money + period in money) / (opening
        /// qty + period in qty). Opening 10 units at 100 and 30 in at 500 give 600/40 = 15. Each
        /// type 20/30/60 line then gets FP1 15 and FM round(N1*15,2).
        /// </summary>
        private void CostCalculate_1(DateTime bDate, DateTime eDate, DataRow[] rows, List<string> matGuidList,XmlDocument preBalanceDoc, Database db, DbTransaction dbTran)
        {
            // Incoming totals are fetched once for every material in the list. Lookups below pick
            // one MGUID and WHID pair.
            XmlDocument curInDoc = GetBalanceIn(bDate, eDate, matGuidList, db, dbTran);
            XmlDocument curOutDoc;
            
            // Rows arrive one per detail line. doneList makes sure each material and warehouse
            // pair is priced once.
            List<string> doneList = new List<string>();
            double preMoney = 0;
            double preNumber = 0;
            double? conv = null;
            double curInMoney = 0;
            double curInNumber = 0;
            double curOutMoney = 0;
            double curOutNumber = 0;
            double curEndMoney;
            double curEndNumber;
            int pricePlan;
            string mGuid, whid, key;
            foreach (DataRow dr in rows)
            {
                mGuid = dr["MGUID"].ToString();
                whid = dr["WHID"].ToString();
                key = mGuid + "_" + whid;
                if (!doneList.Contains(key))
                {
                    pricePlan = Convert.ToInt32(dr["PRICEPLAN"]);
                    preMoney = 0;
                    preNumber = 0;
                    conv = null;
                    // A pair with no opening row keeps preMoney and preNumber at 0.
                    XmlNode preMoneyNode = preBalanceDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/FM");
                    XmlNode preNumberNode = preBalanceDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/N1");
                    if (preMoneyNode != null && !string.IsNullOrEmpty(preMoneyNode.InnerText))
                    {
                        preMoney = Convert.ToDouble(preMoneyNode.InnerText);
                    }
                    if (preNumberNode != null && !string.IsNullOrEmpty(preNumberNode.InnerText))
                    {
                        preNumber = Convert.ToDouble(preNumberNode.InnerText);
                    }
                    // With no CONV the null conv tells UpdateBillMaterialPrice to leave FP0 alone.
                    if (dr["CONV"] != DBNull.Value && !string.IsNullOrEmpty(Convert.ToString(dr["CONV"])))
                    {
                        conv = Convert.ToDouble(dr["CONV"]);
                    }
                    curInMoney = 0;
                    curInNumber = 0;
                    XmlNode curInMoneyNode = curInDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/FM");
                    XmlNode curInNumberNode = curInDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/N1");
                    if (curInMoneyNode != null && !string.IsNullOrEmpty(curInMoneyNode.InnerText))
                    {
                        curInMoney = Convert.ToDouble(curInMoneyNode.InnerText);
                    }
                    if (curInNumberNode != null && !string.IsNullOrEmpty(curInNumberNode.InnerText))
                    {
                        curInNumber = Convert.ToDouble(curInNumberNode.InnerText);
                    }
                    // This guards the division. With no opening and no receipts, the lines keep
                    // their existing prices.
                    if (preNumber + curInNumber != 0)
                    {
                        double newPrice = (preMoney + curInMoney) / (preNumber + curInNumber);
                        UpdateBillMaterialPrice(bDate, eDate, mGuid, whid, pricePlan, conv, newPrice, db, dbTran);
                    }

                    curOutMoney = 0;
                    curOutNumber = 0;
                    List<string> matGuidList2 = new List<string>();
                    matGuidList2.Add(mGuid);
                    // Outgoing totals are re-read after the update, so curOutMoney reflects the
                    // newly rounded FM values.
                    curOutDoc = GetBalanceOut(bDate, eDate, matGuidList2, db, dbTran);
                    XmlNode curOutMoneyNode = curOutDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/FM");
                    XmlNode curOutNumberNode = curOutDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/N1");
                    if (curOutMoneyNode != null && !string.IsNullOrEmpty(curOutMoneyNode.InnerText))
                    {
                        curOutMoney = Convert.ToDouble(curOutMoneyNode.InnerText);
                    }
                    if (curOutNumberNode != null && !string.IsNullOrEmpty(curOutNumberNode.InnerText))
                    {
                        curOutNumber = Convert.ToDouble(curOutNumberNode.InnerText);
                    }
                    // Rounding can leave money with no stock. Receiving 3 units for 10 gives
                    // 3.3333, three 1-unit issues at 3.33 total 9.99, and the leftover 0.01 is
                    // added to the latest issue line.
                    curEndNumber = preNumber + curInNumber - curOutNumber;
                    curEndMoney = preMoney + curInMoney - curOutMoney;                    
                    if (curEndNumber == 0 && curEndMoney != 0)
                    {
                        AdjustLastOutBillMoney(bDate, eDate, mGuid, whid, curEndMoney, db, dbTran);
                    }

                    doneList.Add(key);
                }
            }
        }
        /// <summary>
        /// Moving average per day for plan 2 and 3 materials. Rows sorted by material, warehouse
        /// and date are walked once. Each new day is priced from the opening balance, receipts up
        /// to that day and issues before it.
        /// </summary>
        private void CostCalculate_2(DateTime bDate, DateTime eDate, DataRow[] rows, List<string> matGuidList, XmlDocument preBalanceDoc, Database db, DbTransaction dbTran)
        {
            // Daily in/out totals for every listed material are loaded once. ACCOUNTDOUBLE lets
            // XPath compare dates as numbers.
            XmlDocument dayBalanceDoc = GetDayBalance(bDate, eDate, matGuidList, db, dbTran);

            // XPath sum() over an empty node set gives 0. A day or pair with no matching rows
            // therefore yields 0 instead of failing, and the double cast is valid.
            XPathNavigator curInOutDoc = dayBalanceDoc.CreateNavigator();

            // doneListIn marks each material, warehouse and date triple already priced.
            // doneListGroup marks each material and warehouse pair already started.
            List<string> doneListIn = new List<string>();
            List<string> doneListGroup = new List<string>();
            string mGuid = string.Empty;
            string whid = string.Empty;
            string accountDate;
            double? conv;
            double preMoney = 0;
            double preNumber = 0;
            double curInMoney = 0;
            double curInNumber = 0;
            double curOutMoney = 0;
            double curOutNumber = 0;
            int pricePlan;
            string preMGuid = string.Empty;
            string preWhid = string.Empty;
            double newPrice, endDateMoney, endDateNumber;
            double lastInMoney = 0, lastInNumber = 0;
            double curEndMoney, curEndNumber;
            double curAccountDouble;
            string keyIn;
            string keyGroup;
            foreach (DataRow dr in rows)
            {
                mGuid = dr["MGUID"].ToString();
                whid = dr["WHID"].ToString();
                accountDate = dr["ACCOUNTDATE"].ToString();
                DateTime dt=Convert.ToDateTime(accountDate);
                // OLE Automation dates are day counts stored as doubles. XPath 1.0 has no date
                // type, so comparisons against ACCOUNTDOUBLE use this form.
                curAccountDouble = dt.ToOADate();
                keyIn = mGuid + "_" + whid + "_" + accountDate;
                keyGroup = mGuid + "_" + whid;
                // The first row of a new pair closes the previous pair's residue check before the
                // new pair's state is set.
                if (!doneListGroup.Contains(keyGroup))//新分组
                {
                    if (!string.IsNullOrEmpty(preMGuid))//如果上组有数据，则做月大出库单调整
                    {
                        // The previous pair's receipts for the whole period are summed from the
                        // daily document.
                        lastInMoney = (double)curInOutDoc.Evaluate("sum(//R[MGUID='" + preMGuid + "' and WHID='" + preWhid + "' and IOFLAG=1]/FM)");
                        lastInNumber = (double)curInOutDoc.Evaluate("sum(//R[MGUID='" + preMGuid + "' and WHID='" + preWhid + "' and IOFLAG=1]/N1)");
                        endDateMoney = 0;
                        endDateNumber = 0;
                        List<string> matGuidList2 = new List<string>();
                        matGuidList2.Add(preMGuid);
                        XmlDocument outDoc = GetBalanceOut(bDate, eDate, matGuidList2, db, dbTran);
                        XmlNode endDateMoneyNode = outDoc.SelectSingleNode("//R[MGUID='" + preMGuid + "' and WHID='" + preWhid + "']/FM");
                        XmlNode endDateNumberNode = outDoc.SelectSingleNode("//R[MGUID='" + preMGuid + "' and WHID='" + preWhid + "']/N1");
                        if (endDateMoneyNode != null && !string.IsNullOrEmpty(endDateMoneyNode.InnerText))
                        {
                            endDateMoney = Convert.ToDouble(endDateMoneyNode.InnerText);
                        }
                        if (endDateNumberNode != null && !string.IsNullOrEmpty(endDateNumberNode.InnerText))
                        {
                            endDateNumber = Convert.ToDouble(endDateNumberNode.InnerText);
                        }
                        // preNumber and preMoney still hold the previous pair's opening balance.
                        // They are reset only in the day block further down, so this residue check
                        // must run first.
                        curEndNumber = preNumber + lastInNumber - endDateNumber;
                        curEndMoney = preMoney + lastInMoney - endDateMoney;
                        if (curEndNumber == 0 && curEndMoney != 0)
                        {
                            AdjustLastOutBillMoney(bDate, eDate, preMGuid, preWhid, curEndMoney, db, dbTran);
                        }
                    }
                    // The previous-pair markers move to the new pair. The next pair change or the
                    // final block then settles this one.
                    preMGuid = mGuid;
                    preWhid = whid;
                    doneListGroup.Add(keyGroup);
                }


                // Only the first row of each day is priced. Later rows of the same day are
                // skipped.
                if (!doneListIn.Contains(keyIn))//发现入库日期
                {
                    pricePlan = Convert.ToInt32(dr["PRICEPLAN"]);
                    preMoney = 0;
                    preNumber = 0;
                    XmlNode preMoneyNode = preBalanceDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/FM");
                    XmlNode preNumberNode = preBalanceDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/N1");
                    if (preMoneyNode != null && !string.IsNullOrEmpty(preMoneyNode.InnerText))
                    {
                        preMoney = Convert.ToDouble(preMoneyNode.InnerText);
                    }
                    if (preNumberNode != null && !string.IsNullOrEmpty(preNumberNode.InnerText))
                    {
                        preNumber = Convert.ToDouble(preNumberNode.InnerText);
                    }
                    conv = null;
                    if (dr["CONV"] != DBNull.Value && !string.IsNullOrEmpty(Convert.ToString(dr["CONV"])))
                    {
                        conv = Convert.ToDouble(dr["CONV"]);
                    }

                    //当前期初 = 上月期末加本期截至当日的入库单 
                    curInMoney = 0;
                    curInNumber = 0;
                    // Receipts include the current day (<=) while issues take only earlier days
                    // (<). Same-day receipts therefore count toward the price of same-day issues.
                    curInMoney = (double)curInOutDoc.Evaluate("sum(//R[MGUID='" + mGuid + "' and WHID='" + whid + "' and IOFLAG=1 and ACCOUNTDOUBLE<=" + curAccountDouble + "]/FM)");
                    curInNumber = (double)curInOutDoc.Evaluate("sum(//R[MGUID='" + mGuid + "' and WHID='" + whid + "' and IOFLAG=1 and ACCOUNTDOUBLE<=" + curAccountDouble + "]/N1)");

                    //所有上次出入库数
                    XPathNavigator curOutDoc = dayBalanceDoc.CreateNavigator();
                    curOutMoney = 0;
                    curOutNumber = 0;
                    curOutMoney = (double)curOutDoc.Evaluate("sum(//R[MGUID='" + mGuid + "' and WHID='" + whid + "' and IOFLAG=0 and ACCOUNTDOUBLE<" + curAccountDouble + "]/FM)");
                    curOutNumber = (double)curOutDoc.Evaluate("sum(//R[MGUID='" + mGuid + "' and WHID='" + whid + "' and IOFLAG=0 and ACCOUNTDOUBLE<" + curAccountDouble + "]/N1)");

                    //如果出入库合计数不为零，则计算新单价，并更新
                    if (preNumber + curInNumber - curOutNumber != 0)
                    {                        
                        newPrice = (preMoney + curInMoney - curOutMoney) / (preNumber + curInNumber - curOutNumber);
                        // The date range is just this day. UpdateBillMaterialPrice extends the end
                        // by one day itself.
                        UpdateBillMaterialPrice(Convert.ToDateTime(accountDate), Convert.ToDateTime(accountDate), mGuid, whid, pricePlan, conv, newPrice, db, dbTran);
                        // This expression selects the issue rows of this pair dated on the current
                        // day, from its start up to the start of the next day.
                        string expression = "//R[MGUID='" + mGuid + "' and WHID='" + whid + "' and IOFLAG=0 and ACCOUNTDOUBLE>=" + curAccountDouble + " and ACCOUNTDOUBLE<" + Convert.ToDateTime(accountDate).AddDays(1).ToOADate() + "]";
                        foreach (XmlNode nodeOut in dayBalanceDoc.SelectNodes(expression))
                        {
                            // The in-memory issue money for the day is replaced with the freshly
                            // repriced total from the database, so later days subtract issues at
                            // their new prices.
                            nodeOut.SelectSingleNode("FM").InnerText = GetDayOutMoney(mGuid, whid, Convert.ToDateTime(accountDate), db, dbTran).ToString();
                        }
                    }
                    preMGuid = mGuid;
                    preWhid = whid;

                    doneListIn.Add(keyIn);
                }                
            }
            // The last pair never meets a new-pair row. Its residue is settled here using the last
            // row's MGUID and WHID.
            if (rows.Length > 0)//计算最后一组的月大出库单
            {
                lastInMoney = (double)curInOutDoc.Evaluate("sum(//R[MGUID='" + mGuid + "' and WHID='" + whid + "' and IOFLAG=1]/FM)");
                lastInNumber = (double)curInOutDoc.Evaluate("sum(//R[MGUID='" + mGuid + "' and WHID='" + whid + "' and IOFLAG=1]/N1)");
                endDateMoney = 0;
                endDateNumber = 0;
                List<string> matGuidList2 = new List<string>();
                matGuidList2.Add(mGuid);
                XmlDocument outDoc = GetBalanceOut(bDate, eDate, matGuidList2, db, dbTran);
                XmlNode endDateMoneyNode = outDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/FM");
                XmlNode endDateNumberNode = outDoc.SelectSingleNode("//R[MGUID='" + mGuid + "' and WHID='" + whid + "']/N1");
                if (endDateMoneyNode != null && !string.IsNullOrEmpty(endDateMoneyNode.InnerText))
                {
                    endDateMoney = Convert.ToDouble(endDateMoneyNode.InnerText);
                }
                if (endDateNumberNode != null && !string.IsNullOrEmpty(endDateNumberNode.InnerText))
                {
                    endDateNumber = Convert.ToDouble(endDateNumberNode.InnerText);
                }
                curEndNumber = preNumber + lastInNumber - endDateNumber;
                curEndMoney = preMoney + lastInMoney - endDateMoney;
                if (curEndNumber == 0 && curEndMoney != 0)
                {
                    AdjustLastOutBillMoney(bDate, eDate, mGuid, whid, curEndMoney, db, dbTran);
                }
            }
        }
        
        /// <summary>
        /// Net issue money for one material, warehouse and day. BILLFLAG 1 adds, BILLFLAG 0
        /// subtracts, and other flag values give null, which SUM ignores.
        /// </summary>
        private double GetDayOutMoney(string mGuid,string whid,DateTime date,Database db,DbTransaction dbTran)
        {
            double money=0;
            string sql = @"SELECT               
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID
                WHERE B.STATE=1 AND B.IOFLAG=0 AND B.ACCOUNTMONTH<>0  " + "AND (B.ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + ") AND (B.ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + ") AND (A.MGUID=" + SqlHelper.Parameter("MGUID",SolvarixDB.Business) + ") AND (A.WHID=" + SqlHelper.Parameter("WHID",SolvarixDB.Business) + ")";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BDATE", DbType.DateTime, date);
            db.AddInParameter(cmd, "EDATE", DbType.DateTime, date.AddDays(1));
            db.AddInParameter(cmd, "MGUID", DbType.String, mGuid);
            db.AddInParameter(cmd, "WHID", DbType.String, whid);
            object val = db.ExecuteScalar(cmd, dbTran);
            // ExecuteScalar returns the first column of the first row. With no reply object at
            // all, money stays 0.
            if (val != null)
            {
                money = Convert.ToDouble(val.ToString());
            }
            return money;
        }
        /// <summary>
        /// 得到入库期初
        /// </summary>
        /// <param name="date">期间开始日期</param>
        public XmlDocument  GetBalanceBroughtForward(DateTime  date, List<string> matGuidList, Database db, DbTransaction dbTran)
        {
            // With no materials an empty PRE root is returned. Lookups then find nothing and
            // opening balances count as 0.
            XmlDocument doc = new XmlDocument();
            if (matGuidList.Count == 0)
            {
                doc.LoadXml("<PRE />");
                return doc;
            }
            // Sign rules: receipts add when BILLFLAG is 1 and subtract when 0, issues the reverse.
            // In 10, issue 4 and a reversing receipt 2 net to 4. The query covers every material,
            // since matGuidList is only checked for emptiness.
            string sql = @"SELECT 
                SUM(CASE B.IOFLAG 
                      WHEN 1 THEN 
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.N1      
                          WHEN 0 THEN A.N1*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.N1*(-1) 
                          WHEN 0 THEN A.N1      
                        END 
                      ELSE 0
                    END
                    ) AS N1,
                SUM(CASE B.IOFLAG 
                      WHEN 1 THEN 
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.FM     
                          WHEN 0 THEN A.FM*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.FM*(-1)
                          WHEN 0 THEN A.FM      
                        END 
                      ELSE 0
                    END
                    ) AS FM,
                A.MGUID,A.WHID 

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID

                WHERE B.STATE=1 AND ((B.ACCOUNTDATE<" + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ") OR (B.ACCOUNTMONTH=0)) GROUP BY A.MGUID,A.WHID";
            // The period start is bound as a DateTime. Bills dated before it, plus any with
            // ACCOUNTMONTH 0, form the opening balance.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, date);
            doc.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTran), "R", "PRE"));
            return doc;

        }
        /// <summary>
        /// Period receipts per material and warehouse, signed by BILLFLAG. ACCOUNTMONTH&lt;&gt;0
        /// keeps out rows already counted in the opening balance.
        /// </summary>
        public XmlDocument  GetBalanceIn(DateTime  bDate, DateTime  eDate, List<string> matGuidList, Database db, DbTransaction dbTran)
        {
            XmlDocument doc = new XmlDocument();
            // The IN list is built by joining the material GUIDs inside quotes, so each element of
            // matGuidList becomes one quoted literal.
            string sql = @"SELECT 
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N1      
                      WHEN 0 THEN A.N1*(-1) 
                    END 
                    ) AS N1,
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM,
                A.MGUID,A.WHID 

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID

                WHERE B.STATE=1 AND B.IOFLAG=1 AND B.ACCOUNTMONTH<>0  " + "AND (B.ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + ") AND (B.ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + ") AND (A.MGUID IN ('" + String.Join("','", matGuidList.ToArray()) + "')) GROUP BY A.MGUID,A.WHID";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BDATE", DbType.DateTime, bDate);
            // The end bound moves to the day after eDate, exclusive, like every other range here.
            db.AddInParameter(cmd, "EDATE", DbType.DateTime, eDate.AddDays(1));
            doc.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTran), "R", "CURIN"));
            return doc;
        }
        /// <summary>
        /// Period issues per material and warehouse, signed by BILLFLAG only, so normal issues come
        /// out positive.
        /// </summary>
        public XmlDocument  GetBalanceOut(DateTime  bDate, DateTime  eDate, List<string> matGuidList, Database db, DbTransaction dbTran)
        {
            XmlDocument doc = new XmlDocument();
            string sql = @"SELECT 
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N1      
                      WHEN 0 THEN A.N1*(-1) 
                    END 
                    ) AS N1,
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM,
                A.MGUID,A.WHID 

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID

                WHERE B.STATE=1 AND B.IOFLAG=0 AND B.ACCOUNTMONTH<>0  " + "AND (B.ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + ") AND (B.ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + ") AND (A.MGUID IN ('" + String.Join("','", matGuidList.ToArray()) + "')) GROUP BY A.MGUID,A.WHID";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BDATE", DbType.DateTime, bDate);
            db.AddInParameter(cmd, "EDATE", DbType.DateTime, eDate.AddDays(1));
            doc.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTran), "R", "CUROUT"));
            return doc;
        }
        /// <summary>
        /// Per-day totals split by direction, with IOFLAG 1 as receipts and 0 as issues, ordered by
        /// pair, direction and date.
        /// </summary>
        public XmlDocument  GetDayBalance(DateTime  bDate, DateTime  eDate, List<string> matGuidList, Database db, DbTransaction dbTran)
        {
            XmlDocument doc = new XmlDocument();
            string sql = @"SELECT  
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N1      
                      WHEN 0 THEN A.N1*(-1) 
                    END 
                    ) AS N1,
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM,
                A.MGUID,A.WHID,B.IOFLAG,B.ACCOUNTDATE

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID

                WHERE B.STATE=1 AND B.ACCOUNTMONTH<>0  " + "AND (B.ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + ") AND (B.ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + ") AND (A.MGUID IN ('" + String.Join("','", matGuidList.ToArray()) + "')) GROUP BY A.MGUID,A.WHID,B.IOFLAG,B.ACCOUNTDATE " + " ORDER BY A.MGUID,A.WHID,B.IOFLAG,B.ACCOUNTDATE";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BDATE", DbType.DateTime, bDate);
            db.AddInParameter(cmd, "EDATE", DbType.DateTime, eDate.AddDays(1));
            doc.LoadXml(DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd,dbTran),"R","DAYBALANCE"));
            DateTime AccountDate;
            XmlElement element;
            // ACCOUNTDOUBLE is appended to every R row. Its value is the row's date as an OLE
            // Automation number.
            foreach (XmlNode node in doc.SelectNodes("//R"))
            {
                AccountDate = Convert.ToDateTime(node.SelectSingleNode("ACCOUNTDATE").InnerText);
                element = doc.CreateElement("ACCOUNTDOUBLE");
                element.InnerText = AccountDate.ToOADate().ToString();
                node.AppendChild(element);
            }
            return doc;
        }
        /// <summary>
        /// Writes a new unit price onto the lines of one material and warehouse: FP1, FM =
        /// round(N1*price, 2), FP0 = price/conv when conv is given, and DM for plan 3. Price 15
        /// with conv 10 sets FP0 to 1.5.
        /// </summary>
        private void UpdateBillMaterialPrice(DateTime bDate,DateTime eDate,string mGuid,string whid,int pricePlan,double? conv, double newPrice, Database db, DbTransaction dbTran)
        {
            // The price is written into the SQL as a literal from double-to-string conversion, not
            // bound as a parameter.
            string sql = "UPDATE  WM_IOBILLDETAIL SET FP1=" + newPrice;
            sql += ",FM=ROUND(N1*" + newPrice + ",2)";
            if (conv != null)
            {
                sql += ",FP0=" + (newPrice / (double)conv);
            }
            if (pricePlan == 3)
            {
                // For plan 3 DM becomes the new money minus PM.
                sql += ",DM=ROUND(N1*" + newPrice + ",2)-PM";
            }
            // Only lines of STATE 1 bills of types 20, 30 and 60 dated in range are touched. Lines
            // of type-30 bills whose N1 or FM is zero keep their values.
            sql += " WHERE 1=1 AND NOT ((N1=0 OR FM=0) AND (SELECT B.BILLTYPE FROM WM_IOBILL B WHERE B.GUID=BILLGUID)=30) AND BILLGUID IN (SELECT GUID FROM WM_IOBILL WHERE BILLTYPE IN(20,30,60) AND STATE=1 " + " AND ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + " AND ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + ") AND MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND WHID="+SqlHelper.Parameter("WHID",SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BDATE", DbType.DateTime, bDate);
            db.AddInParameter(cmd, "EDATE", DbType.DateTime, eDate.AddDays(1));
            db.AddInParameter(cmd, "MGUID", DbType.String, mGuid);
            db.AddInParameter(cmd, "WHID", DbType.String, whid);
            db.ExecuteNonQuery(cmd, dbTran);
        }
        /// <summary>
        /// Adds a money residue to the most recent issue line of a pair. Lines are ordered by bill
        /// date, then SHOWORDER, both descending, and ExecuteScalar takes the first.
        /// </summary>
        private void AdjustLastOutBillMoney(DateTime bDate, DateTime eDate, string mGuid, string whid, double curEndMoney, Database db, DbTransaction dbTran)
        {
            string sql = "SELECT A.GUID FROM WM_IOBILLDETAIL A "+
                " LEFT JOIN WM_IOBILL B ON A.BILLGUID=B.GUID"+
                " WHERE  B.BILLTYPE IN(20,30,60) AND B.STATE=1 " + " AND B.ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + " AND B.ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + " AND A.MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND A.WHID="+SqlHelper.Parameter("WHID",SolvarixDB.Business) + " ORDER BY B.ACCOUNTDATE DESC,A.SHOWORDER DESC";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BDATE", DbType.DateTime, bDate);
            db.AddInParameter(cmd, "EDATE", DbType.DateTime, eDate.AddDays(1));
            db.AddInParameter(cmd, "MGUID", DbType.String, mGuid);
            db.AddInParameter(cmd, "WHID", DbType.String, whid);
            object val = db.ExecuteScalar(cmd, dbTran);
            // With no matching line the residue is left where it is.
            if (!string.IsNullOrEmpty(Convert.ToString(val)))
            {
                string guid = val.ToString();
                // The residue is added to FM and DM alike and is not rounded here.
                sql = "UPDATE WM_IOBILLDETAIL SET FM=FM+(" + curEndMoney + ") ,DM=DM+(" + curEndMoney + ") WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(cmd, dbTran);

                // Unit prices are rederived from the adjusted money: 3.33 + 0.01 on N1 1 gives FP1
                // 3.34. FP0 is kept when N0 is 0, and lines with N1 0 are skipped.
                sql = "UPDATE WM_IOBILLDETAIL SET FP1=FM/N1,FP0=CASE WHEN N0=0 THEN FP0 ELSE FM/N0 END " + " WHERE N1<>0 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.ExecuteNonQuery(cmd, dbTran);
            }
        }
        /// <summary>
        /// 更新本期间出入库单的金额
        /// </summary>
        private void UpdateOutBillSumMoney(DateTime bDate, DateTime eDate,Database db, DbTransaction dbTran)
        {
            // SUMMONEY becomes the sum of detail FM for every STATE 1 type 20/30/60 bill in the
            // period. A bill with no lines gets NULL.
            string sql = "UPDATE WM_IOBILL SET SUMMONEY=(SELECT SUM(B.FM) FROM WM_IOBILLDETAIL B WHERE B.BILLGUID=WM_IOBILL.GUID)"+
                " WHERE  BILLTYPE IN(20,30,60) AND STATE=1 " + " AND ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + " AND ACCOUNTDATE<" + SqlHelper.Parameter("EDATE",SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BDATE", DbType.DateTime, bDate);
            db.AddInParameter(cmd, "EDATE", DbType.DateTime, eDate.AddDays(1));
            db.ExecuteNonQuery(cmd, dbTran);
        }
        #endregion

        #region 获取材料月平均计算所需的单据数据
        /// <summary>
        /// 获取材料月平均计算所需的单据数据
        /// </summary>
        public OperateResult GetBillForCostCalculate(XmlDocument xmlDoc)
        {
            // Exposes the private costing query to callers. It uses the same period lookup and
            // filters, inside a transaction that is rolled back on error.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection cn = db.CreateConnection())
            {
                cn.Open();
                DbTransaction dbTran = cn.BeginTransaction();
                try
                {
                    // Unlike CostCalculate, these elements are read by absolute /Data paths and
                    // trimmed before filtering.
                    XmlNode msidNode = xmlDoc.SelectSingleNode("/Data/MSID");
                    XmlNode whidNode = xmlDoc.SelectSingleNode("/Data/WHID");
                    DataSet ds = GetBillForCostCalculate(msidNode.InnerText.Trim(),whidNode.InnerText.Trim(), db, dbTran);
                    result.XML = DataSetCast.DataSetToXml(ds, "R");
                }
                catch (Exception ex)
                {
                    result.ERROR = ex.Message;
                    dbTran.Rollback();
                }
            }
            return result;
        }
        #endregion

        #region 首次入库引用，增加发票号
        /// <summary>
        /// 首次入库引用，增加发票号
        /// </summary>
        public OperateResult AddInvoiceNo(XmlDocument xmlDoc)
        {
            // Attaches an invoice number to a bill through BillFrameWork.AddInvoiceNo. Both GUID
            // and INVOICENO are required and passed untrimmed.
            OperateResult result = new OperateResult();
            try
            {
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText;
                string invoiceNo = xmlDoc.SelectSingleNode("//INVOICENO").InnerText;
                // On success result is returned with neither XML nor ERROR set.
                BillFrameWork.AddInvoiceNo(guid, invoiceNo);
            }
            catch (Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }
        #endregion

        #endregion
    }
}
