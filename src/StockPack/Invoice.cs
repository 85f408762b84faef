/*
 * Handles supplier invoices for purchase stock-in lines: it queries invoices and candidate
 * stock-in materials, matches ("blends") an invoice against stock-in detail lines, and undoes such
 * a match. Each query method reads optional filter nodes from an XmlDocument. It appends a SQL
 * clause only for nodes that are present and non-empty, binds the matching parameters, and returns
 * the rows as XML in an OperateResult, catching any exception into ERROR. Blend and UndoBlend each
 * open one connection and transaction and pass the Database and transaction to every helper, so
 * all their writes commit or roll back together. Blend inserts the WM_INVOICE header, routes each
 * line to one of Blend1 to Blend4, then merges the bills it generated per warehouse. Stock money
 * and price are refreshed after each matched or restored line through Stock.UpdateMoneyAndPrice.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Common;
using Solvarix.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// Holds no fields. Every public entry point either creates its own Database from
    /// DatabaseFactory or receives the db and transaction from its caller, so one instance can
    /// serve any sequence of calls. Only Blend and UndoBlend start transactions. The private
    /// helpers assume they run inside one of those transactions and never commit or roll back
    /// themselves.
    /// </summary>
    public class Invoice
    {
        /// <summary>
        /// 插入记录
        /// </summary>
        /// <returns></returns>
        public String InsertRecord()
        {
            // Starts as an empty string. On success it is replaced by a fixed prefix followed by
            // the new key. If an exception is thrown, it holds that exception's message instead,
            // so the caller receives text in both cases.
            String result = "";

            // SolvarixDB.Business selects the connection configuration. The same selector is
            // passed to SqlHelper.Parameter, so placeholder syntax matches that database.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                // ToString("N") gives 32 hex digits with no hyphens, and ToUpper makes them
                // uppercase. That is the same key format every GUID generated in this class uses.
                string guid = Guid.NewGuid().ToString("N").ToUpper();

                // The key is written into the SQL text as a quoted literal. createtime instead
                // goes through the placeholder produced by SqlHelper.Parameter, whose name must
                // equal the one given to AddInParameter below.
                string sql = "insert into dev_test(guid,createtime)" + "values('" + guid + "'," + SqlHelper.Parameter("createtime", SolvarixDB.Business) + ")";

                DbCommand cmd = db.GetSqlStringCommand(sql);
                // The timestamp is the application server's local clock at the moment of the call,
                // not the database server's time.
                db.AddInParameter(cmd, "createtime", DbType.DateTime, DateTime.Now);

                // No transaction is passed, so the insert commits on its own as soon as it runs.
                db.ExecuteNonQuery(cmd);

                result = "插入记录：" + guid;
            }
            catch (Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 查询发票
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Returns WM_INVOICE rows with the supplier name from WM_SUPPLIER. They are filtered
            // by whichever of the eight criteria nodes are present with non-empty text, and a
            // request with no criteria returns every invoice.
            OperateResult result = new OperateResult();

            // The Database object is created outside the try block. A configuration failure here
            // therefore propagates to the caller instead of being reported through result.ERROR.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                // The "//" prefix searches the whole document, so each criterion may sit at any
                // depth. The first match in document order is used, and a missing element gives
                // null, which the tests below treat the same as empty text.
                XmlNode node_Apyear = xmlDoc.SelectSingleNode("//APYEAR");
                XmlNode node_Apmonth = xmlDoc.SelectSingleNode("//APMONTH");
                XmlNode node_bDate = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode node_eDate = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode node_invoiceId = xmlDoc.SelectSingleNode("//INVOICEID");
                XmlNode node_sGuid = xmlDoc.SelectSingleNode("//SGUID");
                XmlNode node_bMoney = xmlDoc.SelectSingleNode("//BMONEY");
                XmlNode node_eMoney = xmlDoc.SelectSingleNode("//EMONEY");

                // "WHERE 1=1" lets every optional filter below be appended as " AND …" without
                // tracking whether it is the first condition. The LEFT JOIN keeps invoices whose
                // supplier row is missing, with SNAME null.
                string sql = @"SELECT A.*,B.SNAME FROM WM_INVOICE A LEFT JOIN WM_SUPPLIER B ON A.SGUID=B.GUID WHERE 1=1 ";

                // Each clause is added under exactly the same null-or-empty test that later
                // decides whether its parameter is bound. The two tests must stay in step, or the
                // command ends up with a placeholder and no value, or a value and no placeholder.
                sql += (node_Apyear == null || string.IsNullOrEmpty(node_Apyear.InnerText)) ? "" : " AND A.ACCOUNTYEAR =" + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business);
                sql += (node_Apmonth == null || string.IsNullOrEmpty(node_Apmonth.InnerText)) ? "" : " AND A.ACCOUNTMONTH =" + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business);
                // dbo.kyupper wraps the column, and the value bound below is upper-cased in code,
                // so the bill-id match ignores case. The % wrapping added at binding time makes it
                // a substring search.
                sql += (node_invoiceId == null || string.IsNullOrEmpty(node_invoiceId.InnerText)) ? "" : " AND dbo.kyupper(A.BILLID) LIKE " + SqlHelper.Parameter("INVOICEID", SolvarixDB.Business);
                // The node is named SGUID but is matched as free text against either the
                // supplier's mnemonic code or its name, not compared to a key. Both placeholders
                // receive the same %text% value.
                sql += (node_sGuid == null || string.IsNullOrEmpty(node_sGuid.InnerText)) ? "" : " AND (B.MNEMONICCODE LIKE " + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business) + " OR B.SNAME LIKE " + SqlHelper.Parameter("SNAME", SolvarixDB.Business) + ")";
                // The start date is inclusive and compared directly. A start value carrying a time
                // of day excludes earlier invoices on that same day.
                sql += (node_bDate == null || string.IsNullOrEmpty(node_bDate.InnerText)) ? "" : " AND A.INVOICEDATE   >=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business);
                // The end bound uses strict less-than because the parameter bound later is the
                // given date plus one day.
                sql += (node_eDate == null || string.IsNullOrEmpty(node_eDate.InnerText)) ? "" : " AND A.INVOICEDATE   <" + SqlHelper.Parameter("EDATE", SolvarixDB.Business);
                // Both money bounds are inclusive, so BMONEY 100 and EMONEY 200 keep invoices
                // whose TMONEY is exactly 100 or exactly 200.
                sql += (node_bMoney == null || string.IsNullOrEmpty(node_bMoney.InnerText)) ? "" : " AND A.TMONEY >=" + SqlHelper.Parameter("BMONEY", SolvarixDB.Business);
                sql += (node_eMoney == null || string.IsNullOrEmpty(node_eMoney.InnerText)) ? "" : " AND A.TMONEY <=" + SqlHelper.Parameter("EMONEY", SolvarixDB.Business);

                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (node_Apyear != null && !string.IsNullOrEmpty(node_Apyear.InnerText))
                {
                    // Account year and month are bound as trimmed strings. The database converts
                    // them when comparing them to the column.
                    db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.String, node_Apyear.InnerText.Trim());
                }
                if (node_Apmonth != null && !string.IsNullOrEmpty(node_Apmonth.InnerText))
                {
                    db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.String, node_Apmonth.InnerText.Trim());
                }
                if (node_bMoney != null && !string.IsNullOrEmpty(node_bMoney.InnerText))
                {
                    db.AddInParameter(cmd, "BMONEY", DbType.Double, Convert.ToDouble(node_bMoney.InnerText.Trim()));
                }
                if (node_eMoney != null && !string.IsNullOrEmpty(node_eMoney.InnerText))
                {
                    db.AddInParameter(cmd, "EMONEY", DbType.Double, Convert.ToDouble(node_eMoney.InnerText.Trim()));
                }
                if (node_invoiceId != null && !string.IsNullOrEmpty(node_invoiceId.InnerText))
                {
                    // The value is trimmed, upper-cased to match the kyupper-wrapped column, and
                    // wrapped in %. For example, input " ab12 " becomes "%AB12%".
                    db.AddInParameter(cmd, "INVOICEID", DbType.String, "%" + node_invoiceId.InnerText.Trim().ToUpper() + "%");
                }
                if (node_sGuid != null && !string.IsNullOrEmpty(node_sGuid.InnerText))
                {
                    // The same trimmed text, wrapped in %, feeds both the mnemonic-code and the
                    // name placeholder, so a hit on either column keeps the row.
                    db.AddInParameter(cmd, "MNEMONICCODE", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                    db.AddInParameter(cmd, "SNAME", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                }
                if (node_bDate != null && !string.IsNullOrEmpty(node_bDate.InnerText))
                {
                    // Convert.ToDateTime also uses the current culture. Unparseable text throws
                    // and ends up in result.ERROR.
                    db.AddInParameter(cmd, "BDATE", DbType.DateTime, Convert.ToDateTime(node_bDate.InnerText.Trim()));
                }
                if (node_eDate != null && !string.IsNullOrEmpty(node_eDate.InnerText))
                {
                    // Adding one day makes the end date inclusive of the whole day. An EDATE of
                    // day D binds midnight of D+1, so an invoice stamped late on day D still
                    // passes the strict "<" comparison.
                    db.AddInParameter(cmd, "EDATE", DbType.DateTime, Convert.ToDateTime(node_eDate.InnerText.Trim()).AddDays(1));
                }
                // ExecuteDataSet runs the command and DataSetCast.DataSetToXml serialises the
                // result using "R" as the row name. XML is assigned only when the whole query
                // succeeds.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception err)
            {
                // Any failure, such as bad number or date text or a SQL error, leaves XML unset
                // and puts only the message into ERROR. No exception reaches the caller from
                // inside this try.
                result.ERROR = err.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取未勾兑物料
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult QueryMats(XmlDocument xmlDoc)
        {
            // Aggregates stock-in lines of purchase bills whose invoice kind is ArrivalCurrent or
            // ArrivalAfter. Rows are grouped per material, invoice number and supplier, with signs
            // chosen so that Rubric-flag lines subtract from Normal-flag lines.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                XmlNode node_Apyear = xmlDoc.SelectSingleNode("//APYEAR");
                XmlNode node_Apmonth = xmlDoc.SelectSingleNode("//APMONTH");
                XmlNode node_invoiceId = xmlDoc.SelectSingleNode("//INVOICEID");
                XmlNode node_sGuid = xmlDoc.SelectSingleNode("//SGUID");
                XmlNode node_msId = xmlDoc.SelectSingleNode("//MSID");

                // msIds starts empty so the category filter is skipped when MSID is absent. The
                // text is split on commas, so "01,,03" yields three entries, and the empty middle
                // entry is skipped both when clauses are built and when parameters are bound.
                string[] msIds = new string[] { };
                if (node_msId != null && !string.IsNullOrEmpty(node_msId.InnerText))
                {
                    msIds = node_msId.InnerText.Trim().Split(',');
                }

                #region 计算入库物料明细

                // Inner query per group: N adds N1 for Normal rows and subtracts it for Rubric
                // rows. FM takes FM minus FEE from Normal rows and negative FM from Rubric rows,
                // while FEE and TM come only from Normal rows. NFM is FM+TM, and GUID is a
                // composite key built by concatenating the three grouping columns. Example: Normal
                // N1=10, FM=105, FEE=5 plus Rubric N1=2, FM=20 gives N=8, FM=100-20=80, FEE=5.
                // Rows with any other BILLFLAG give NULL, which SUM ignores.
                string sql = @"SELECT AA.MGUID,AA.INVOICENO,AA.SGUID,AA.N,AA.FP,AA.FEE,AA.TM,AA.FM, AA.FM+AA.TM AS NFM,D.ADDEDTAX,C.SNAME,D.MCODE,D.MNAME,D.SPECS,D.MAINUNIT,D.MP,D.AP,D.PP,E.MSNAME,dbo.KYCONCAT(dbo.KYCONCAT(AA.MGUID,AA.INVOICENO),AA.SGUID) AS GUID  
                                FROM(
                                     SELECT A.MGUID,A.INVOICENO,A.SGUID,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Rubric + @" THEN N1*(-1) WHEN " + (int)BillFlag.Normal + @" THEN N1 END) AS N,
                                            ROUND(AVG(FP1),10) AS FP,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Rubric + @" THEN (FM)*(-1) WHEN " + (int)BillFlag.Normal + @" THEN (FM-FEE) END) AS FM,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Rubric + @" THEN 0 WHEN " + (int)BillFlag.Normal + @" THEN FEE END) AS FEE,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Rubric + @" THEN 0 WHEN " + (int)BillFlag.Normal + @" THEN TM END) AS TM 
                                     FROM WM_IOBILLDETAIL A 
                                     LEFT JOIN WM_IOBILL B ON A.BILLGUID=B.GUID 
                                     WHERE (A.INVOICETYPE=" + (int)InvoiceKind.ArrivalCurrent + " OR A.INVOICETYPE=" + (int)InvoiceKind.ArrivalAfter + ") ";

                // The account year and month filters apply to the bill header B inside the derived
                // table, so they restrict rows before grouping. The supplier filter is applied
                // only after grouping, against the outer join.
                sql += (node_Apyear == null || string.IsNullOrEmpty(node_Apyear.InnerText)) ? "" : " AND B.ACCOUNTYEAR =" + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business);
                sql += (node_Apmonth == null || string.IsNullOrEmpty(node_Apmonth.InnerText)) ? "" : " AND B.ACCOUNTMONTH =" + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business);
                // Here the invoice-id filter is a case-insensitive substring match on the line's
                // INVOICENO, not on a header bill id as in Find.
                sql += (node_invoiceId == null || string.IsNullOrEmpty(node_invoiceId.InnerText)) ? "" : " AND dbo.kyupper(A.INVOICENO) LIKE " + SqlHelper.Parameter("INVOICEID", SolvarixDB.Business);

                // Enum values are written into the text as integer literals, not parameters. Only
                // purchase-type bills take part in the aggregation.
                sql += " AND B.BILLTYPE=" + (int)BillType.Purchase;
                // The GROUP BY columns must stay identical to the three non-aggregated columns in
                // the inner SELECT, and to the ones concatenated into GUID, for the composite key
                // to remain unique per row.
                sql += @" GROUP BY A.MGUID,A.INVOICENO,A.SGUID ";

                // Closes the derived table AA and joins supplier, material code and material
                // category with LEFT JOINs. A group whose material or supplier row is missing is
                // still returned, with null names.
                sql += @"                )AA 
                                LEFT JOIN WM_SUPPLIER C ON AA.SGUID=C.GUID
                                LEFT JOIN WM_MATCODE D ON AA.MGUID=D.GUID 
                                LEFT JOIN WM_MATSORT E ON D.MSID=E.MSID WHERE 1=1 ";

                // This filter sees the joined supplier C, so it removes whole aggregated groups
                // rather than individual lines.
                sql += (node_sGuid == null || string.IsNullOrEmpty(node_sGuid.InnerText)) ? "" : " AND (C.MNEMONICCODE LIKE " + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business) + " OR C.SNAME LIKE " + SqlHelper.Parameter("SNAME", SolvarixDB.Business) + ")";

                if (msIds.Length > 0)
                {
                    // "1<>1" is always false, so the parenthesised group reduces to the OR of the
                    // category clauses added below. If every entry is empty (MSID text ","), the
                    // group stays just "(1<>1 )" and the query returns no rows.
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msIds.Length; i++)
                    {
                        // Placeholder names carry the array index (MSID0, MSID1, …). This keeps
                        // them unique and lets the binding loop below reproduce the same names by
                        // index, skipping the same empty entries.
                        sql += msIds[i] == "" ? "" : " OR D.MSID LIKE " + SqlHelper.Parameter("MSID" + i, SolvarixDB.Business);
                    }
                    sql += " ) ";
                }

                // Results are sorted by material code. Groups whose material is missing have a
                // null MCODE and sort together.
                sql += @" ORDER BY D.MCODE";

                #endregion

                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (node_invoiceId != null && !string.IsNullOrEmpty(node_invoiceId.InnerText))
                {
                    // Only INVOICEID is upper-cased. The supplier and category texts are bound as
                    // given apart from trimming and the % wrapping.
                    db.AddInParameter(cmd, "INVOICEID", DbType.String, "%" + node_invoiceId.InnerText.Trim().ToUpper() + "%");
                }
                if (node_sGuid != null && !string.IsNullOrEmpty(node_sGuid.InnerText))
                {
                    db.AddInParameter(cmd, "MNEMONICCODE", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                    db.AddInParameter(cmd, "SNAME", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                }
                for (int i = 0; i < msIds.Length; i++)
                {
                    if (msIds[i] != "")
                    {
                        // Only a trailing % is added, so each category id acts as a prefix: "01"
                        // matches "01", "0102", "0199" and so on.
                        db.AddInParameter(cmd, "MSID" + i, DbType.String, msIds[i] + "%");
                    }
                }
                if (node_Apyear != null && !string.IsNullOrEmpty(node_Apyear.InnerText))
                {
                    db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.String, node_Apyear.InnerText.Trim());
                }
                if (node_Apmonth != null && !string.IsNullOrEmpty(node_Apmonth.InnerText))
                {
                    db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.String, node_Apmonth.InnerText.Trim());
                }
                // The column list includes D.MP, D.AP and D.PP from the material code table, so
                // price columns reflect the material master, not the stock-in line.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception err)
            {
                result.ERROR = err.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取评估物料
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult EvaluateMats(XmlDocument xmlDoc)
        {
            // Aggregates evaluation-priced stock-in lines per material, warehouse and supplier.
            // STATTYPE chooses between two modes: "0" takes the current month's EvaluationCurrent
            // lines, and any other value takes all uninvoiced evaluation lines up to the end of a
            // chosen accounting period.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                XmlNode node_Apyear = xmlDoc.SelectSingleNode("//APYEAR");
                XmlNode node_Apmonth = xmlDoc.SelectSingleNode("//APMONTH");
                XmlNode node_whId = xmlDoc.SelectSingleNode("//WHID");
                XmlNode node_sGuid = xmlDoc.SelectSingleNode("//SGUID");
                XmlNode node_msId = xmlDoc.SelectSingleNode("//MSID");
                // STATTYPE is mandatory. If the node is missing, InnerText is read from null and
                // the resulting NullReferenceException surfaces through result.ERROR.
                String statType = xmlDoc.SelectSingleNode("//STATTYPE").InnerText.Trim();

                string[] msIds = new string[] { };
                if (node_msId != null && !string.IsNullOrEmpty(node_msId.InnerText))
                {
                    msIds = node_msId.InnerText.Trim().Split(',');
                }

                // The warehouse list is parsed exactly like the category list: split on commas,
                // with empty entries kept in the array but skipped when building clauses and
                // binding.
                string[] whIds = new string[] { };
                if (node_whId != null && !string.IsNullOrEmpty(node_whId.InnerText))
                {
                    whIds = node_whId.InnerText.Trim().Split(',');
                }

                #region 计算入库物料明细

                // Unlike QueryMats, the inner sums count Normal rows positive and every other flag
                // negative. Example: Normal N1=10, FM=50 plus Rubric N1=4, FM=20 gives N=6, FM=30.
                // WHERE 1=1 lets either mode's conditions be appended uniformly.
                string sql = @"SELECT AA.MGUID,AA.WHID,AA.SGUID,F.WHNAME,AA.N,AA.FM,E.ADDEDTAX,D.SNAME,E.MCODE,E.MNAME,E.SPECS,E.MAINUNIT,E.MP,E.PP,C.MSNAME,dbo.KYCONCAT(dbo.KYCONCAT(AA.MGUID,AA.WHID),AA.SGUID) AS GUID  
                                FROM(
                                     SELECT A.MGUID,A.WHID,A.SGUID,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Normal + @" THEN N1 ELSE (-1)*N1 END) AS N,
                                            ROUND(AVG(FP1),11) AS FP,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Normal + @" THEN FM ELSE (-1)*FM END) AS FM  
                                     FROM WM_IOBILLDETAIL A 
                                     LEFT JOIN WM_IOBILL B ON A.BILLGUID=B.GUID 
                                     WHERE 1=1 ";

                if (statType == "0")//未过会计月测算入库物料明细
                {
                    // Mode "0" keeps only EvaluationCurrent purchase lines. The year and month
                    // filters that follow are each optional in this mode.
                    sql += " AND A.INVOICETYPE=" + (int)InvoiceKind.EvaluationCurrent;
                    sql += " AND B.BILLTYPE=" + (int)BillType.Purchase;
                    sql += (node_Apyear == null || string.IsNullOrEmpty(node_Apyear.InnerText)) ? "" : " AND B.ACCOUNTYEAR =" + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business);
                    sql += (node_Apmonth == null || string.IsNullOrEmpty(node_Apmonth.InnerText)) ? "" : " AND B.ACCOUNTMONTH =" + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business);
                }
                else
                {
                    // In the cutoff mode APYEAR and APMONTH are both mandatory. A missing node
                    // throws here, before any query has run.
                    string apyear = node_Apyear.InnerText.Trim();

                    string apmonth = node_Apmonth.InnerText.Trim();

                    // The period is found by year and period number (PNO). APMONTH is the value
                    // matched against PNO.
                    string cmdSql = @"SELECT EDATE FROM WM_ACCOUNTPERIOD WHERE APYEAR=" + SqlHelper.Parameter("APYEAR", SolvarixDB.Business) + " AND PNO=" + SqlHelper.Parameter("PNO", SolvarixDB.Business);
                    // This cmd is local to the else block, which is why the main command further
                    // down is named cmd1.
                    DbCommand cmd = db.GetSqlStringCommand(cmdSql);
                    // The trimmed strings are bound with DbType.Int32, so conversion happens when
                    // the command executes, and non-numeric text fails at that point.
                    db.AddInParameter(cmd, "APYEAR", DbType.Int32, apyear);
                    db.AddInParameter(cmd, "PNO", DbType.Int32, apmonth);

                    // ExecuteScalar returns the first column of the first row, or null when no
                    // period row matches. A NULL EDATE comes back as DBNull, whose ToString is
                    // empty, so both cases raise the "period not found" exception.
                    object edate = db.ExecuteScalar(cmd);

                    if (edate != null && edate.ToString() != "")
                    {
                        // The cutoff date is written into the SQL as a literal produced by
                        // SqlHelper.SqlDate, not as a parameter. Period end plus one day with a
                        // strict "<" includes the whole last day of the period.
                        sql += @" AND B.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(edate.ToString().Trim()).AddDays(1), SolvarixDB.Business);
                        // HASINVOICE=0 keeps only lines not yet matched to an invoice. Both
                        // EvaluationCurrent and EvaluationBefore are included because the cutoff
                        // mode spans earlier months too.
                        sql += @" AND (A.INVOICETYPE=" + (int)InvoiceKind.EvaluationCurrent + " OR A.INVOICETYPE=" + (int)InvoiceKind.EvaluationBefore + @") AND A.HASINVOICE=0 AND B.BILLTYPE=" + (int)BillType.Purchase + " ";
                    }
                    else
                    {
                        throw new Exception("没找到对应会计期间。");
                    }
                }

                // The warehouse filter sits inside the derived table, before GROUP BY, so it
                // removes individual lines. Each entry is bound as a prefix pattern.
                if (whIds.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int j = 0; j < whIds.Length; j++)
                    {
                        // Placeholders are named WHID0, WHID1, … and are rebound by the same index
                        // later. The warehouse and category loops use separate name prefixes, so
                        // their indexes never collide.
                        sql += whIds[j] == "" ? "" : " OR A.WHID LIKE " + SqlHelper.Parameter("WHID" + j, SolvarixDB.Business);
                    }
                    sql += " ) ";
                }

                sql += @" GROUP BY A.MGUID,A.WHID,A.SGUID ";

                // INNER JOIN to WM_MATCODE drops groups whose material no longer exists. Category,
                // supplier and warehouse are LEFT JOINs, so a missing row there only leaves the
                // corresponding name null.
                sql += @"                )AA 
                                INNER JOIN WM_MATCODE E ON AA.MGUID=E.GUID
                                LEFT JOIN WM_MATSORT C ON C.MSID=E.MSID 
                                LEFT JOIN WM_SUPPLIER D ON AA.SGUID=D.GUID
                                LEFT JOIN WM_WAREHOUSE F ON AA.WHID=F.WHID WHERE 1=1 ";

                // As in QueryMats, SGUID is matched as text against mnemonic code or name after
                // grouping, and the same %text% value fills both placeholders.
                sql += (node_sGuid == null || string.IsNullOrEmpty(node_sGuid.InnerText)) ? "" : " AND (D.MNEMONICCODE LIKE " + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business) + " OR D.SNAME LIKE " + SqlHelper.Parameter("SNAME", SolvarixDB.Business) + ")";

                if (msIds.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msIds.Length; i++)
                    {
                        sql += msIds[i] == "" ? "" : " OR E.MSID LIKE " + SqlHelper.Parameter("MSID" + i, SolvarixDB.Business);
                    }
                    sql += " ) ";
                }

                sql += @" ORDER BY E.MCODE";

                #endregion

                DbCommand cmd1 = db.GetSqlStringCommand(sql);
                if (node_sGuid != null && !string.IsNullOrEmpty(node_sGuid.InnerText))
                {
                    db.AddInParameter(cmd1, "MNEMONICCODE", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                    db.AddInParameter(cmd1, "SNAME", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                }
                for (int i = 0; i < whIds.Length; i++)
                {
                    if (whIds[i] != "")
                    {
                        db.AddInParameter(cmd1, "WHID" + i, DbType.String, whIds[i] + "%");
                    }
                }
                for (int i = 0; i < msIds.Length; i++)
                {
                    if (msIds[i] != "")
                    {
                        db.AddInParameter(cmd1, "MSID" + i, DbType.String, msIds[i] + "%");
                    }
                }
                // Year and month parameters are bound only in mode "0", the only branch that
                // emitted their placeholders. The other mode used the literal cutoff date and
                // bound its own parameters on the separate command.
                if (statType == "0")
                {
                    if (node_Apyear != null && !string.IsNullOrEmpty(node_Apyear.InnerText))
                    {
                        db.AddInParameter(cmd1, "ACCOUNTYEAR", DbType.String, node_Apyear.InnerText.Trim());
                    }
                    if (node_Apmonth != null && !string.IsNullOrEmpty(node_Apmonth.InnerText))
                    {
                        db.AddInParameter(cmd1, "ACCOUNTMONTH", DbType.String, node_Apmonth.InnerText.Trim());
                    }
                }
                // Only cmd1 produces the returned rows. The period lookup in the cutoff mode is a
                // separate round trip that runs first.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd1), "R");
            }
            catch (Exception err)
            {
                result.ERROR = err.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取红冲物料
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult RubricMats(XmlDocument xmlDoc)
        {
            // Aggregates purchase stock-in lines whose invoice kind is ArrivalCurrent,
            // FullArrivalAfter or EvaluationBefore. Rows are grouped per material, warehouse and
            // supplier, with optional year, month, warehouse, supplier and category filters.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                XmlNode node_Apyear = xmlDoc.SelectSingleNode("//APYEAR");
                XmlNode node_Apmonth = xmlDoc.SelectSingleNode("//APMONTH");
                XmlNode node_whId = xmlDoc.SelectSingleNode("//WHID");
                XmlNode node_sGuid = xmlDoc.SelectSingleNode("//SGUID");
                XmlNode node_msId = xmlDoc.SelectSingleNode("//MSID");

                string[] msIds = new string[] { };
                if (node_msId != null && !string.IsNullOrEmpty(node_msId.InnerText))
                {
                    msIds = node_msId.InnerText.Trim().Split(',');
                }

                string[] whIds = new string[] { };
                if (node_whId != null && !string.IsNullOrEmpty(node_whId.InnerText))
                {
                    whIds = node_whId.InnerText.Trim().Split(',');
                }

                #region 计算入库物料明细

                // The signs are the reverse of EvaluateMats: Rubric rows count positive and every
                // other flag negative. Example: Rubric N1=5, FM=40 plus Normal N1=2, FM=16 gives
                // N=3, FM=24.
                string sql = @"SELECT AA.MGUID,AA.WHID,AA.SGUID,F.WHNAME,AA.N,AA.FM,E.ADDEDTAX,D.SNAME,E.MCODE,E.MNAME,E.SPECS,E.MAINUNIT,E.MP,E.PP,C.MSNAME,dbo.KYCONCAT(dbo.KYCONCAT(AA.MGUID,AA.WHID),AA.SGUID) AS GUID  
                                FROM(
                                     SELECT A.MGUID,A.WHID,A.SGUID,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Rubric + @" THEN N1 ELSE (-1)*N1 END) AS N,
                                            ROUND(AVG(FP1),11) AS FP,
                                            SUM(CASE A.BILLFLAG WHEN " + (int)BillFlag.Rubric + @" THEN FM ELSE (-1)*FM END) AS FM  
                                     FROM WM_IOBILLDETAIL A 
                                     LEFT JOIN WM_IOBILL B ON A.BILLGUID=B.GUID 
                                     WHERE 1=1 ";

                // The kind and bill-type conditions are always applied. Only the filters that
                // follow depend on which nodes are present.
                sql += " AND (A.INVOICETYPE=" + (int)InvoiceKind.ArrivalCurrent + " OR A.INVOICETYPE=" + (int)InvoiceKind.FullArrivalAfter + " OR A.INVOICETYPE=" + (int)InvoiceKind.EvaluationBefore + ") AND B.BILLTYPE=" + (int)BillType.Purchase;

                // Year and month here filter the header B before grouping, as in QueryMats, and
                // their parameters are bound unconditionally on the same null-or-empty test below.
                sql += (node_Apyear == null || string.IsNullOrEmpty(node_Apyear.InnerText)) ? "" : " AND B.ACCOUNTYEAR =" + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business);
                sql += (node_Apmonth == null || string.IsNullOrEmpty(node_Apmonth.InnerText)) ? "" : " AND B.ACCOUNTMONTH =" + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business);

                if (whIds.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < whIds.Length; i++)
                    {
                        sql += whIds[i] == "" ? "" : " OR A.WHID LIKE " + SqlHelper.Parameter("WHID" + i, SolvarixDB.Business);
                    }
                    sql += " ) ";
                }

                sql += @" GROUP BY A.MGUID,A.WHID,A.SGUID ";

                // Same outer joins as EvaluateMats: an INNER JOIN on material code and LEFT JOINs
                // for category, supplier and warehouse, followed by the optional post-group
                // supplier and category filters.
                sql += @"                )AA 
                                INNER JOIN WM_MATCODE E ON AA.MGUID=E.GUID
                                LEFT JOIN WM_MATSORT C ON C.MSID=E.MSID 
                                LEFT JOIN WM_SUPPLIER D ON AA.SGUID=D.GUID
                                LEFT JOIN WM_WAREHOUSE F ON AA.WHID=F.WHID WHERE 1=1 ";

                sql += (node_sGuid == null || string.IsNullOrEmpty(node_sGuid.InnerText)) ? "" : " AND (D.MNEMONICCODE LIKE " + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business) + " OR D.SNAME LIKE " + SqlHelper.Parameter("SNAME", SolvarixDB.Business) + ")";

                if (msIds.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msIds.Length; i++)
                    {
                        sql += msIds[i] == "" ? "" : " OR E.MSID LIKE " + SqlHelper.Parameter("MSID" + i, SolvarixDB.Business);
                    }
                    sql += " ) ";
                }

                sql += @" ORDER BY E.MCODE";

                #endregion

                DbCommand cmd1 = db.GetSqlStringCommand(sql);
                if (node_sGuid != null && !string.IsNullOrEmpty(node_sGuid.InnerText))
                {
                    db.AddInParameter(cmd1, "MNEMONICCODE", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                    db.AddInParameter(cmd1, "SNAME", DbType.String, "%" + node_sGuid.InnerText.Trim() + "%");
                }
                for (int i = 0; i < whIds.Length; i++)
                {
                    if (whIds[i] != "")
                    {
                        db.AddInParameter(cmd1, "WHID" + i, DbType.String, whIds[i] + "%");
                    }
                }
                for (int i = 0; i < msIds.Length; i++)
                {
                    if (msIds[i] != "")
                    {
                        db.AddInParameter(cmd1, "MSID" + i, DbType.String, msIds[i] + "%");
                    }
                }
                if (node_Apyear != null && !string.IsNullOrEmpty(node_Apyear.InnerText))
                {
                    db.AddInParameter(cmd1, "ACCOUNTYEAR", DbType.String, node_Apyear.InnerText.Trim());
                }
                if (node_Apmonth != null && !string.IsNullOrEmpty(node_Apmonth.InnerText))
                {
                    db.AddInParameter(cmd1, "ACCOUNTMONTH", DbType.String, node_Apmonth.InnerText.Trim());
                }
                // The category and warehouse patterns are prefix matches ("x%"), while the
                // supplier pattern is a substring match ("%x%").
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd1), "R");
            }
            catch (Exception err)
            {
                result.ERROR = err.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取发票可勾兑物料
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetBlendingBillMaterials(XmlDocument xmlDoc)
        {
            // Returns individual stock-in detail lines, not aggregates, that are still open for
            // matching. A line qualifies when its bill is in state Used, its kind is
            // EvaluationCurrent or EvaluationBefore, HASINVOICE is 0 and N1-RUBRICN1 is non-zero.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                XmlNode node_sGuid = xmlDoc.SelectSingleNode("//SGUID");

                string sql;

                #region 计算入库物料明细

                // The BLENDING columns are the amounts not yet reversed: N1=10 with RUBRICN1=3
                // gives BLENDINGN1=7, and FM=100 with RUBRICMONEY=30 gives BLENDINGMONEY=70.
                // Material prices and the tax rate come from WM_MATCODE.
                sql = @"SELECT A.GUID, A.BILLID,A.BILLGUID, A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MUNIT,A.UNITFLAG,A.MAINUNIT,A.ASSUNIT,A.N1-A.RUBRICN1 AS BLENDINGN1, A.N0-A.RUBRICN0 AS BLENDINGN0,A.FM- A.RUBRICMONEY AS BLENDINGMONEY,
                                C.MP,C.AP,C.PP,C.ADDEDTAX 
                                FROM WM_IOBILLDETAIL A 
                                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID
                                LEFT JOIN WM_MATCODE C ON C.GUID=A.MGUID 
                                WHERE A.N1-A.RUBRICN1<>0 AND B.STATE=" + (int)BillState.Used + @" AND A.INVOICETYPE IN (" + (int)InvoiceKind.EvaluationCurrent + "," + (int)InvoiceKind.EvaluationBefore + ") AND HASINVOICE=0";

                // The bill-type and Normal-flag conditions belong to the same optional clause as
                // the supplier equality, so they apply only when SGUID is given. Unlike the other
                // queries, SGUID here is compared for equality with the line's supplier key.
                sql += (node_sGuid == null || string.IsNullOrEmpty(node_sGuid.InnerText)) ? "" : " AND A.SGUID =" + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + "  AND B.BILLTYPE=" + (int)BillType.Purchase + " AND A.BILLFLAG=" + (int)BillFlag.Normal + " ";

                // Lines are ordered by bill number, then material code, so lines of one stock-in
                // bill appear together.
                sql += @" ORDER BY A.BILLID,A.MCODE";

                #endregion

                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (node_sGuid != null && !string.IsNullOrEmpty(node_sGuid.InnerText))
                {
                    // Only the trimmed text is bound, with no % wrapping and no case change,
                    // because this is an equality comparison.
                    db.AddInParameter(cmd, "SGUID", DbType.String, node_sGuid.InnerText.Trim());
                }
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception err)
            {
                result.ERROR = err.Message;
            }

            return result;
        }

        /// <summary>
        /// 读取发票明细
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public virtual OperateResult GetAll(XmlDocument xmlDoc)
        {
            // Combines one invoice's header and its matched material lines into a single document:
            // a Data root holding a MASTER element followed by a MATS element whose children are R
            // rows.
            OperateResult result = new OperateResult();

            try
            {
                // INVOICENO is mandatory. A missing node throws NullReferenceException, which is
                // reported through result.ERROR.
                string invoiceNo = xmlDoc.SelectSingleNode("//INVOICENO").InnerText.Trim();

                // GetBillInfo and GetBillMaterials each create their own Database and run outside
                // any transaction, so the two reads are not guaranteed to see the same moment of
                // the data.
                DataSet dsInfo = GetBillInfo(invoiceNo);

                DataSet dsMats = GetBillMaterials(invoiceNo);

                XmlDocument masterDoc = new XmlDocument();

                XmlDocument materialDoc = new XmlDocument();

                // The header is serialised with row name MASTER under a Root element, and the
                // lines with row name R under a MATS element. The XPath expressions below depend
                // on exactly these names.
                masterDoc.LoadXml(DataSetCast.DataSetToXml(dsInfo, "MASTER", "Root"));
                materialDoc.LoadXml(DataSetCast.DataSetToXml(dsMats, "R", "MATS"));

                XmlDocument doc = new XmlDocument();

                XmlElement root = doc.CreateElement("Data");

                doc.AppendChild(root);

                // Only the first MASTER row is taken if more than one invoice has the same
                // upper-cased number. The MATS node always exists because DataSetToXml is given
                // MATS as the root name.
                XmlNode masterNode = masterDoc.SelectSingleNode("/Root/MASTER");
                XmlNode materialDocNode = materialDoc.SelectSingleNode("/MATS");

                if (masterNode == null)
                {
                    // When the invoice is not found, an empty MASTER element keeps the same
                    // two-child shape, so readers can always address Data/MASTER and Data/MATS.
                    root.InnerXml = "<MASTER/>" + materialDocNode.OuterXml;
                }
                else
                {
                    // InnerXml reparses the combined text under the new root. OuterXml of each
                    // part carries its full markup, so the elements are copied, not moved between
                    // documents.
                    root.InnerXml = masterNode.OuterXml + materialDocNode.OuterXml;
                }

                result.XML = doc.OuterXml;
            }
            catch (Exception err)
            {
                result.ERROR = err.Message;
            }

            return result;
        }

        /// <summary>
        /// 获取入库发票主信息
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <returns></returns>
        public DataSet GetBillInfo(string invoiceNo)
        {
            // Looks up the invoice header by case-insensitive equality on BILLID. The parameter is
            // named GUID but carries the invoice number.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string sql = @"SELECT A.*,
                                B.SNAME 
                                FROM WM_INVOICE A 
                                LEFT JOIN WM_SUPPLIER  B ON B.GUID=A.SGUID
                                WHERE  dbo.kyupper(A.BILLID) = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sql);
            // A null invoiceNo throws at ToUpper. GetAll catches this, but direct callers of this
            // public method do not get that protection.
            db.AddInParameter(cmd, "GUID", DbType.String, invoiceNo.ToUpper());
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 获取入库发票物料信息
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <returns></returns>
        public DataSet GetBillMaterials(string invoiceNo)
        {
            // Returns lines with HASINVOICE=1 on Normal-flag bills whose INVOICENO equals the
            // invoice number, ignoring case. These are the rows Blend writes with the invoice
            // number, and quantities and money are reported net of reversed amounts (N1-RUBRICN1
            // and so on).
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // RUBRICN0 is referenced without the table alias. That works as long as only
            // WM_IOBILLDETAIL among the joined tables has a column of that name.
            string sql = @"SELECT A.GUID,A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.UNITFLAG,A.MAINUNIT,A.ASSUNIT,A.N1-A.RUBRICN1 AS N1,A.N0-RUBRICN0 AS N0,A.FM-A.RUBRICMONEY AS FM,A.TM,A.ADDEDTAX,A.FEE,
                                B.MP,B.AP,B.PP   
                                FROM WM_IOBILLDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID LEFT JOIN WM_IOBILL C ON A.BILLGUID=C.GUID
                                WHERE A.HASINVOICE=1 AND C.BILLFLAG=" + (int)BillFlag.Normal + @"  AND dbo.kyupper(A.INVOICENO) = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, invoiceNo.ToUpper());
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// 勾兑
        /// </summary>
        /// <returns></returns>
        public OperateResult Blend(XmlDocument xmlDoc)
        {
            // Matches one invoice against stock-in lines in a single transaction. The order is:
            // reject a duplicate invoice number, insert the header, rewrite or replace each
            // referenced line, then renumber and merge the bills generated along the way.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // A dedicated connection is opened so one transaction can be passed to every helper.
            // The using block disposes the connection after commit or rollback.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                DbTransaction dbTran = conn.BeginTransaction();
                try
                {
                    // //MASTER/BILLID is the invoice number. A missing node throws inside the try,
                    // which rolls back and reports the message.
                    string invoiceNo = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();

                    string sql = "SELECT GUID FROM WM_INVOICE WHERE  dbo.kyupper(BILLID) = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, invoiceNo.ToUpper());
                    // The duplicate check runs inside the transaction and compares upper-cased
                    // values, so "ab1" and "AB1" count as the same invoice.
                    object obj = db.ExecuteScalar(cmd, dbTran);

                    // A missing row gives null, and a NULL GUID gives DBNull with empty text.
                    // Either means the invoice number is unused and matching can proceed.
                    if (obj == null || obj.ToString() == "")
                    {
                        #region 发票判断

                        AddBill(xmlDoc, db, dbTran);

                        #region 检查入库明细

                        // //R selects every R element anywhere in the document, so each line to
                        // match must be an R element. Its GUID child names the WM_IOBILLDETAIL
                        // row, and its BLEND* children give the matched amounts.
                        XmlNodeList xmlMaterialList = xmlDoc.SelectNodes("//R");

                        AddBillMaterials(invoiceNo, xmlMaterialList, db, dbTran);

                        #endregion

                        // UniteBill must run after all lines are processed, because it gathers
                        // every WM_IOBILL row whose INVOICENO1 equals this invoice number. Those
                        // rows are created by AddIOBillMaster during the line loop.
                        UniteBill(invoiceNo, db, dbTran);

                        #endregion
                    }
                    else
                    {
                        // Reaching this branch means a header with this number already exists.
                        // Throwing sends control to the catch, which rolls back the still-empty
                        // transaction.
                        throw new Exception("发票编号已存在。");
                    }

                    // Commit happens only after every line and the merge succeed. An exception
                    // from any helper rolls back everything, including the header inserted by
                    // AddBill.
                    dbTran.Commit();
                }
                catch (Exception err)
                {
                    // The exception message is returned in ERROR rather than rethrown, and the
                    // rollback is issued after the message is recorded.
                    result.ERROR = err.Message;
                    dbTran.Rollback();
                }
            }
            return result;
        }

        #region 发票新增

        /// <summary>
        /// 新增发票
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void AddBill(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            // Requires a row flagged ISCURRENT=1 in WM_ACCOUNTPERIOD. Only the first row is used,
            // and no row at all throws, which aborts the whole Blend.
            string sql = "SELECT BDATE,EDATE,APYEAR,PNO FROM WM_ACCOUNTPERIOD  WHERE ISCURRENT=1";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            DataTable dt = ds.Tables[0];
            if (dt.Rows.Count > 0)
            {

                // The header gets a fresh 32-character uppercase key. The invoice number is stored
                // separately in BILLID, and that number is what every other method matches on.
                string guid = Guid.NewGuid().ToString("N").ToUpper();//发票guid

                // Every MASTER child read here is mandatory as an element. Its text may be empty,
                // and the branches below turn empty amounts into NULL.
                string invoiceNo = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();//发票编号
                string invoiceDate = xmlDoc.SelectSingleNode("//MASTER/INVOICEDATE").InnerText.Trim();//发票日期
                string sGuid = xmlDoc.SelectSingleNode("//MASTER/SGUID").InnerText.Trim();//供应商
                string addedTax = xmlDoc.SelectSingleNode("//MASTER/ADDEDTAX").InnerText.Trim();//增值税率
                string TMoney = xmlDoc.SelectSingleNode("//MASTER/TMONEY").InnerText.Trim();//含税金额
                string tm = xmlDoc.SelectSingleNode("//MASTER/TM").InnerText.Trim();//税额
                string sumMoney = xmlDoc.SelectSingleNode("//MASTER/MONEY").InnerText.Trim();//金额
                string fee = xmlDoc.SelectSingleNode("//MASTER/FEE").InnerText.Trim();//运输费用
                string feeWay = xmlDoc.SelectSingleNode("//MASTER/FEEWAY").InnerText.Trim();//运输费用比例
                // EDATE is the current period's last day and caps the account date on the next
                // line.
                string date = dt.Rows[0]["EDATE"].ToString();

                // The account date is the earlier of now and the period end, so an invoice entered
                // after the period has ended is still booked inside it. When now is earlier, the
                // current date and time are passed as text converted with the current culture.
                string acountDate = DateTime.Now > Convert.ToDateTime(date) ? date : Convert.ToString(DateTime.Now);//记账日期
                string acountYear = dt.Rows[0]["APYEAR"].ToString();
                string acountMonth = dt.Rows[0]["PNO"].ToString();

                if (!string.IsNullOrEmpty(TMoney))
                {
                    double d = BillFrameWork.Round(Convert.ToDouble(TMoney), 2);
                }

                // TM falls back to 0 when empty, whereas TMONEY, MONEY and FEE become NULL. A
                // non-empty value is rounded to 2 places through BillFrameWork.Round.
                double tMoney = string.IsNullOrEmpty(tm) ? 0 : BillFrameWork.Round(Convert.ToDouble(tm), 2);

                // Placeholders appear in the same order as the column list. Each name must match
                // an AddInParameter call below.
                sql = "INSERT INTO WM_INVOICE(GUID,BILLID,INVOICEDATE,SGUID,ADDEDTAX,TMONEY,MONEY,TM,FEE,FEEWAY,ACCOUNTDATE,ACCOUNTYEAR,ACCOUNTMONTH)"
                     + "VALUES(" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "," + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("INVOICEDATE", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("TMONEY", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MONEY", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("TM", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("FEE", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("FEEWAY", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) + ")";

                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                db.AddInParameter(cmd, "BILLID", DbType.String, invoiceNo);
                // The date and tax-rate strings are bound with DbType.DateTime and DbType.Double
                // and are converted by the provider when the command runs. Malformed text fails
                // there and rolls back the Blend.
                db.AddInParameter(cmd, "INVOICEDATE", DbType.DateTime, invoiceDate);
                db.AddInParameter(cmd, "SGUID", DbType.String, sGuid);
                db.AddInParameter(cmd, "ADDEDTAX", DbType.Double, addedTax);

                // An empty amount is stored as NULL rather than zero, so later sums over these
                // columns skip it instead of adding 0.
                if (string.IsNullOrEmpty(TMoney))
                {
                    db.AddInParameter(cmd, "TMONEY", DbType.Double, System.DBNull.Value);
                }
                else
                {
                    db.AddInParameter(cmd, "TMONEY", DbType.Double, BillFrameWork.Round(Convert.ToDouble(TMoney), 2));
                }

                if (string.IsNullOrEmpty(sumMoney))
                {
                    db.AddInParameter(cmd, "MONEY", DbType.Double, System.DBNull.Value);
                }
                else
                {
                    db.AddInParameter(cmd, "MONEY", DbType.Double, BillFrameWork.Round(Convert.ToDouble(sumMoney), 2));
                }

                db.AddInParameter(cmd, "TM", DbType.Double, tMoney);

                if (string.IsNullOrEmpty(fee))
                {
                    db.AddInParameter(cmd, "FEE", DbType.Double, System.DBNull.Value);
                }
                else
                {
                    db.AddInParameter(cmd, "FEE", DbType.Double, BillFrameWork.Round(Convert.ToDouble(fee), 2));
                }

                if (string.IsNullOrEmpty(feeWay))
                {
                    db.AddInParameter(cmd, "FEEWAY", DbType.Double, System.DBNull.Value);
                }
                else
                {
                    // FEEWAY is stored as parsed without rounding, unlike the money columns, which
                    // are all rounded to 2 places.
                    db.AddInParameter(cmd, "FEEWAY", DbType.Double, Convert.ToDouble(feeWay));
                }
                db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, acountDate);
                // Year and period number come from the current period row, not from the invoice
                // date, so the invoice always belongs to the current period.
                db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int32, Convert.ToInt32(acountYear));
                db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int32, Convert.ToInt32(acountMonth));
                db.ExecuteNonQuery(cmd, dbTrans);
            }
            else
            {
                throw new Exception("没找到当前会计期间");
            }
        }

        /// <summary>
        /// 新增发票明细
        /// </summary>
        /// <param name="invoiceNo"></param>
        /// <param name="xmlNodeList"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public void AddBillMaterials(string invoiceNo, XmlNodeList xmlNodeList, Database db, DbTransaction dbTrans)
        {
            // For each R node, this loads the referenced stock-in line, checks that it can still
            // be matched, and dispatches to one of Blend1 to Blend4. All calls share the caller's
            // transaction, so a failure on any line undoes the lines already processed.
            string sql;
            sql = "SELECT BDATE,EDATE,APYEAR,PNO FROM WM_ACCOUNTPERIOD  WHERE ISCURRENT=1";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            DataTable dt = ds.Tables[0];
            if (dt.Rows.Count > 0)
            {
                // BDATE is the current period's first day. A line whose account date is earlier
                // belongs to a closed period and is handled by Blend3 or Blend4.
                string currentDate = dt.Rows[0]["BDATE"].ToString();

                foreach (XmlNode xmlNode in xmlNodeList)
                {

                    // GUID, BLENDN, BLENDM and BLENDTAX are required children of each R node. A
                    // missing one throws NullReferenceException and aborts the whole match.
                    string guid = xmlNode.SelectSingleNode("GUID").InnerText;
                    // BLENDN is in the unit the line was entered in (main or assistant, per
                    // UNITFLAG). It is not rounded before the comparison below.
                    double blendn = Convert.ToDouble(xmlNode.SelectSingleNode("BLENDN").InnerText);//勾兑数量
                    double blendm = BillFrameWork.Round(Convert.ToDouble(xmlNode.SelectSingleNode("BLENDM").InnerText), 2);//勾兑金额
                    double blendtax = BillFrameWork.Round(Convert.ToDouble(xmlNode.SelectSingleNode("BLENDTAX").InnerText), 2);//勾兑税额
                    double fee = 0;//运输费用

                    // BLENDFEE is optional. When it is missing or empty the freight stays 0;
                    // otherwise it is rounded to 2 places.
                    if (xmlNode.SelectSingleNode("BLENDFEE") != null && !string.IsNullOrEmpty(xmlNode.SelectSingleNode("BLENDFEE").InnerText))
                    {
                        fee = BillFrameWork.Round(Convert.ToDouble(xmlNode.SelectSingleNode("BLENDFEE").InnerText), 2);
                    }

                    // Both flags are reset for each node, so the choice of handler depends only on
                    // the current line.
                    bool normalFlag = true;
                    bool allFlag = true;

                    // Besides the line's own columns, this yields the remaining quantities
                    // BLENDINGN1/BLENDINGN0 and header fields (account date, affirmant, acceptor,
                    // and the header remark aliased MREMARK). AddIOBillMaster copies those header
                    // fields into any bills it generates.
                    sql = "SELECT A.*, A.N1-A.RUBRICN1 AS BLENDINGN1, A.N0-A.RUBRICN0 AS BLENDINGN0,\r\n                            B.ACCOUNTDATE, B.ACCOUNTYEAR, B.ACCOUNTMONTH, B.SGUID,C.SNAME,B.AFFIRMANTGUID,B.AFFIRMANTID,B.AFFIRMANTNAME,B.ACCEPTOR,B.REMARK AS MREMARK\r\n                            FROM WM_IOBILLDETAIL A\r\n                            INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID \r\n                            LEFT JOIN WM_SUPPLIER C ON A.SGUID=C.GUID WHERE A.GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    // dt is reused for the line lookup. The period row was already copied into
                    // currentDate, so later iterations do not need it.
                    dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.Rows[0];
                        // A line that already carries an invoice number cannot be matched again.
                        // The message names the stock-in bill and the material code.
                        if (dr["INVOICENO"] != null && dr["INVOICENO"] != System.DBNull.Value && !string.IsNullOrEmpty(dr["INVOICENO"].ToString()))
                        {
                            throw new Exception("采购入库单" + dr["BILLID"].ToString() + "中的物料" + dr["mcode"].ToString() + "已勾兑。");
                        }

                        int unitFlag = Convert.ToInt32(dr["UNITFLAG"]);
                        // UNITFLAG picks which remaining quantity is compared, BLENDINGN1 for the
                        // main unit or BLENDINGN0 otherwise. It is rounded to 6 places, so a
                        // stored 9.9999999 becomes 10 and a BLENDN of 10 is accepted as a full
                        // match.
                        double currentBlendN = unitFlag == ((int)BillUnitFlag.MainUnit) ? Convert.ToDouble(dr["BLENDINGN1"]) : Convert.ToDouble(dr["BLENDINGN0"]);
                        currentBlendN = BillFrameWork.Round(currentBlendN, 6);
                        // Matching more than the remaining quantity is rejected. Matching less is
                        // allowed and takes one of the partial paths.
                        if (blendn > currentBlendN)
                        {
                            throw new Exception("采购入库单" + dr["BILLID"].ToString() + "中的物料" + dr["mcode"].ToString() + "勾兑数量不能超出可勾兑数量。");
                        }
                        // Both values are converted from text with the current culture. A line
                        // booked on or after the period's first day counts as current.
                        if (Convert.ToDateTime(dr["ACCOUNTDATE"].ToString()) < Convert.ToDateTime(currentDate))
                        {
                            normalFlag = false;
                        }
                        // Only exact equality with the rounded remaining quantity counts as a full
                        // match. BLENDN 6 against a remaining 6.000001 is partial.
                        if (blendn != currentBlendN)
                        {
                            allFlag = false;
                        }

                        // The four conditions are mutually exclusive, so exactly one handler runs
                        // per line: current and full gives Blend1, current and partial gives
                        // Blend2, earlier and full gives Blend3, earlier and partial gives Blend4.
                        if (normalFlag)
                        {
                            if (allFlag)
                            {
                                Blend1(invoiceNo, guid, dr, blendn, blendm, blendtax, fee, db, dbTrans);
                            }
                        }
                        if (normalFlag && !allFlag)
                        {
                            Blend2(invoiceNo, guid, dr, blendn, blendm, blendtax, fee, db, dbTrans);
                        }
                        if (!normalFlag)
                        {
                            if (allFlag)
                            {
                                Blend3(invoiceNo, guid, dr, blendn, blendm, blendtax, fee, db, dbTrans);
                            }
                        }
                        if (!normalFlag && !allFlag)
                        {
                            Blend4(invoiceNo, guid, dr, blendn, blendm, blendtax, fee, db, dbTrans);
                        }
                    }
                    else
                    {
                        // The GUID names no stock-in line, for example because it was deleted
                        // after the client loaded it. The exception rolls back the whole match.
                        throw new Exception("勾兑的入库明细已不存在。");
                    }
                }
            }
            else
            {
                // Reached when no current period exists. AddBill, which runs first in Blend, would
                // already have thrown in that case.
                throw new Exception("没找到当前会计期间");
            }
        }

        /// <summary>
        /// 正常勾兑
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="guid">入库明细guid</param>
        /// <param name="dr">入库明细数据行</param>
        /// <param name="number">勾兑数量（当前计量单位）</param>
        /// <param name="money">勾兑金额</param>
        /// <param name="blendingTax">勾兑税额</param>
        /// <param name="fee">运输费用</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void Blend1(string invoiceNo, string guid, DataRow dr, double number, double money, double blendingTax, double fee, Database db, DbTransaction dbTrans)
        {
            // Current-period full match. The line is rewritten in place with the invoice's money,
            // price, tax and invoice number, and no new bills are created. BILLGUID identifies the
            // header whose total must be refreshed.
            string billGuid = dr["BILLGUID"].ToString();
            string mGuid = dr["MGUID"].ToString();
            int unitFlag = Convert.ToInt32(dr["UNITFLAG"]);

            // RUBRICMONEY, rounded, tells whether any part of the line was reversed earlier. Zero
            // takes the first branch, and anything else reprices the line together with its linked
            // reversal lines.
            double rubricMoney = BillFrameWork.Round(Convert.ToDouble(dr["RUBRICMONEY"]), 2);

            string fm, feeMoney, dm, tm, fp1, fp0, rubricN1, rubricN0, rubricMoney1;
            int hasInvoice;
            InvoiceKind invoiceType;

            if (rubricMoney == 0)
            {
                //没有红冲明细，全部红冲
                double fm1 = BillFrameWork.Round(money + fee, 2);
                // FM becomes invoice money plus freight, rounded. The other column values are
                // built as SQL expressions that UpdateBillMaterialMoneyAndPrice evaluates against
                // the row itself. Example: money 100, fee 5, N1 10, N0 20 gives FM 105, FP1 105/10
                // = 10.5, FP0 105/20 = 5.25, and DM 105 minus the row's PM.
                fm = fm1.ToString();
                feeMoney = fee.ToString();
                double tm1 = BillFrameWork.Round(blendingTax, 2);
                tm = tm1.ToString();
                dm = "(" + fm + ")-PM";
                fp1 = "(" + fm + ")/N1";
                fp0 = "(" + fm + ")/N0";
                // Passing the column names themselves leaves RUBRICN1 and RUBRICN0 unchanged,
                // while RUBRICMONEY is set to 0.
                rubricN1 = "RUBRICN1";
                rubricN0 = "RUBRICN0";
                rubricMoney1 = "0";
                hasInvoice = 1;
                // Evaluation kinds become arrival kinds: EvaluationCurrent becomes ArrivalCurrent
                // and EvaluationBefore becomes ArrivalAfter. Any other kind is kept.
                invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"]);
                if (invoiceType == InvoiceKind.EvaluationCurrent)
                {
                    invoiceType = InvoiceKind.ArrivalCurrent;
                }
                if (invoiceType == InvoiceKind.EvaluationBefore)
                {
                    invoiceType = InvoiceKind.ArrivalAfter;
                }
                UpdateBillMaterialMoneyAndPrice(guid, invoiceNo, fm, feeMoney, tm, dm, fp1, fp0, rubricN1, rubricN0, rubricMoney1, hasInvoice, invoiceType, db, dbTrans);
                // The header's SUMMONEY is recomputed from all its lines after this line's FM
                // changed.
                UpdateBillSumMoney(billGuid, db, dbTrans);
            }
            else
            {
                //有红冲明细，部分红冲
                if (unitFlag == 1)
                {
                    double price = (money + fee) / number;
                    // The price is written into the SQL text in its default string form. FP0 is
                    // then derived inside SQL by dividing by the row's CONV.
                    fp1 = price.ToString();
                    fp0 = fp1 + "/CONV";
                    fm = fp1 + "*N1";
                    rubricMoney1 = "RUBRICN1*" + fp1;
                }
                else if (unitFlag == 0)
                {
                    // For assistant-unit lines the roles swap: the invoice price is per assistant
                    // unit, FP1 is that price multiplied by CONV, and money is computed from N0.
                    double price = (money + fee) / number;
                    fp0 = price.ToString();
                    fp1 = fp0 + "*CONV";
                    fm = fp0 + "*N0";
                    rubricMoney1 = "RUBRICN0*" + fp0;
                }
                else
                {
                    // Only 1 and 0 are accepted as unit flags here. Any other value aborts the
                    // whole match.
                    throw new Exception("unitFlag 无效");
                }

                feeMoney = fee.ToString();
                double tm1 = BillFrameWork.Round(blendingTax, 2);
                tm = tm1.ToString();
                // dm has no outer parentheses here. UpdateBillMaterialMoneyAndPrice wraps it as
                // ROUND(( expr ),2), so the subtraction is still evaluated as a whole.
                dm = fm + "-PM";
                rubricN1 = " RUBRICN1";
                rubricN0 = " RUBRICN0";
                hasInvoice = 1;
                // The same evaluation-to-arrival mapping as in the first branch is applied to the
                // line's own kind.
                invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"]);
                if (invoiceType == InvoiceKind.EvaluationCurrent)
                {
                    invoiceType = InvoiceKind.ArrivalCurrent;
                }
                if (invoiceType == InvoiceKind.EvaluationBefore)
                {
                    invoiceType = InvoiceKind.ArrivalAfter;
                }

                // The line gets the invoice number, HASINVOICE 1 and the new expressions. FEE
                // becomes the freight rounded to 2 places.
                UpdateBillMaterialMoneyAndPrice(guid, invoiceNo, fm, feeMoney, tm, dm, fp1, fp0, rubricN1, rubricN0, rubricMoney1, hasInvoice, invoiceType, db, dbTrans);//更新入库明细金额和单价
                UpdateBillSumMoney(billGuid, db, dbTrans);//更新汇总金额

                #region 更新关联入库明细的消息

                // Finds the reversal lines that point back at this line through RUBRICOBDID and
                // belong to bills in state Used. They are repriced below at the same unit price so
                // their money stays consistent with the parent's RUBRICMONEY.
                string sql = "SELECT A.GUID,A.BILLGUID,A.INVOICETYPE FROM WM_IOBILLDETAIL A LEFT JOIN WM_IOBILL B ON B.GUID=A.BILLGUID WHERE A.RUBRICOBDID =" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " AND B.STATE=" + (int)BillState.Used;

                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                // Rows are read inside the transaction, so they include changes made earlier in
                // this match.
                DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
                foreach (DataRow dr1 in dt.Rows)
                {
                    string currentGuid = dr1["GUID"].ToString();
                    string currentBillGuid = dr1["BILLGUID"].ToString();

                    // The same unit price is recomputed for each reversal line. Its own N1 or N0
                    // drives FM, and its RUBRICMONEY is set to 0.
                    if (unitFlag == 1)
                    {
                        fm = ((money + fee) / number).ToString() + "*N1";
                        fp1 = ((money + fee) / number).ToString();
                        fp0 = fp1 + "/CONV";
                        rubricMoney1 = "0";
                    }
                    else if (unitFlag == 0)
                    {
                        fm = ((money + fee) / number).ToString() + "*N0";
                        fp0 = ((money + fee) / number).ToString();
                        fp1 = fp0 + "*CONV";
                        rubricMoney1 = "0";
                    }
                    // "FEE" keeps the reversal line's existing freight. Tax is its new FM times
                    // its own ADDEDTAX rate, evaluated in SQL.
                    feeMoney = "FEE";
                    tm = fm + "* ADDEDTAX";
                    dm = fm + "-PM";
                    rubricN1 = " RUBRICN1";
                    rubricN0 = " RUBRICN0";
                    hasInvoice = 1;
                    // The kind comes from the reversal line, not the parent. EvaluationBefore maps
                    // to FullArrivalAfter here, while the parent line mapped it to ArrivalAfter.
                    invoiceType = (InvoiceKind)Convert.ToInt32(dr1["INVOICETYPE"]);
                    if (invoiceType == InvoiceKind.EvaluationCurrent)
                    {
                        invoiceType = InvoiceKind.ArrivalCurrent;
                    }
                    if (invoiceType == InvoiceKind.EvaluationBefore)
                    {
                        invoiceType = InvoiceKind.FullArrivalAfter;
                    }
                    UpdateBillMaterialMoneyAndPrice(currentGuid, invoiceNo, fm, feeMoney, tm, dm, fp1, fp0, rubricN1, rubricN0, rubricMoney1, hasInvoice, invoiceType, db, dbTrans);//更新入库明细金额和单价
                    // Each reversal line may sit on a different header, so each one's bill total
                    // is refreshed separately.
                    UpdateBillSumMoney(currentBillGuid, db, dbTrans);//更新汇总金额
                }

                #endregion
            }

            // Both branches finish with the two-argument material-level recalculation of stock
            // money and price. The other handlers pass a warehouse and an amount instead.
            Stock stock = new Stock();
            stock.UpdateMoneyAndPrice(mGuid, db, dbTrans);
        }

        /// <summary>
        /// 部分勾兑
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="guid">入库明细guid</param>
        /// <param name="dr">入库明细数据行</param>
        /// <param name="number">勾兑数量（当前计量单位）</param>
        /// <param name="money">勾兑金额</param>
        /// <param name="blendingTax">勾兑税额</param>
        /// <param name="fee">运输费用</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void Blend2(string invoiceNo, string guid, DataRow dr, double number, double money, double blendingTax, double fee, Database db, DbTransaction dbTrans)
        {
            // Current-period partial match. The original line is closed out as fully reversed, and
            // three bills are generated: a Rubric bill for the unreversed remainder, a Normal bill
            // for the matched part at invoice price, and a Normal bill for the unmatched leftover
            // at the original price.
            string mGuid = dr["MGUID"].ToString();
            string whId = dr["WHID"].ToString();

            #region 更新原入库明细

            // The name says TM, but the value read is RUBRICMONEY. Non-zero means the line had
            // been partly reversed before this match.
            double currentTm = Convert.ToDouble(dr["RUBRICMONEY"]);

            InvoiceKind invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"]);
            // The original line's kind becomes PartArrivalCurrent if it had reversals or was
            // EvaluationCurrent. Otherwise its kind is kept.
            if (currentTm != 0)
            {
                invoiceType = InvoiceKind.PartArrivalCurrent;
            }
            else if (Convert.ToInt32(dr["INVOICETYPE"]) == ((int)InvoiceKind.EvaluationCurrent))
            {
                invoiceType = InvoiceKind.PartArrivalCurrent;
            }
            string rubricN1 = "N1";
            string rubricN0 = "N0";
            string rubricMoney = "FM";
            // The column names passed for FM, TM, DM, FP1 and FP0 leave them unchanged.
            // RUBRICN1=N1, RUBRICN0=N0 and RUBRICMONEY=FM mark the whole line as reversed, and the
            // empty invoice number and fee set INVOICENO and FEE to NULL.
            UpdateBillMaterialMoneyAndPrice(guid, "", "FM", "", "TM", "DM", "FP1", "FP0", rubricN1, rubricN0, rubricMoney, 1, invoiceType, db, dbTrans);//更新入库明细金额和单价

            if (currentTm != 0)//原明细红冲量不为0，则需要将发票明细量+原明细红冲量
            {
                // Existing reversal lines of this line on active bills are marked invoiced and
                // given the same kind, so they leave the open-line lists along with their parent.
                string sql = "UPDATE WM_IOBILLDETAIL SET HASINVOICE=1,INVOICETYPE=" + ((int)invoiceType) + "  WHERE RUBRICOBDID =" + SqlHelper.Parameter("RUBRICOBDID", SolvarixDB.Business) + " AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + ") ";
                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "RUBRICOBDID", DbType.String, guid);
                db.ExecuteNonQuery(cmd, dbTrans);
            }
            #endregion

            #region 新增红冲明细

            string billGuid, billID;
            // The Rubric header's total is FM minus RUBRICMONEY as read before the update above.
            // dr still holds the pre-update values, so this is the unreversed remainder. The
            // header's invoice number stays empty, while INVOICENO1 is set so UniteBill can find
            // the header.
            AddIOBillMaster(BillFlag.Rubric, "", invoiceNo, (Convert.ToDouble(dr["FM"].ToString()) - Convert.ToDouble(dr["RUBRICMONEY"].ToString())), "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);

            double? n0 = null; //红冲数量n0
            double? fp0Hc = null;//红冲数量FP0

            double currentFp1Hc;
            // The reversal quantity and money are the line's remainders. Example: N1=10,
            // RUBRICN1=2, FM=100, RUBRICMONEY=20 gives N1 8, FM 80 and FP1 80/8 = 10.
            double currentN1Hc = Convert.ToDouble(dr["N1"].ToString()) - Convert.ToDouble(dr["RUBRICN1"].ToString());
            double currentFmHc = Convert.ToDouble(dr["FM"].ToString()) - Convert.ToDouble(dr["RUBRICMONEY"].ToString());


            // DataRow name lookup falls back to a case-insensitive match, so "n0" finds N0. The
            // assistant quantity and price are set only when the line has one.
            if (dr["n0"].ToString() != "")
            {
                n0 = Convert.ToDouble(dr["N0"].ToString()) - Convert.ToDouble(dr["RUBRICN0"].ToString());

                double temp1;

                double temp2 = (double)n0;
                // FP0 for the reversal equals the remaining money divided by the remaining
                // assistant quantity, for example 80 / 16 = 5.
                fp0Hc = (temp1 = currentFmHc) / temp2;
            }

            // The reversal line's kind is PartArrivalCurrentMonth for EvaluationCurrent lines,
            // PartArrivalAfter for EvaluationBefore lines, and otherwise the original kind.
            invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"]);
            if (invoiceType == InvoiceKind.EvaluationCurrent)        //入库发票类型为当月
            {
                invoiceType = InvoiceKind.PartArrivalCurrentMonth;
            }
            else if (invoiceType == InvoiceKind.EvaluationBefore)   //评估发票类型为之前月
            {
                invoiceType = InvoiceKind.PartArrivalAfter;
            }

            // The reversal detail is written with HASINVOICE 1 and no invoice number. Its tax
            // comes from the ADDEDTAX rate, because the invoice tax is used only for Normal lines
            // that carry an invoice number.
            AddIOBillMaterial(billGuid, billID, BillFlag.Rubric, currentN1Hc, n0, currentFmHc / currentN1Hc, fp0Hc, currentFmHc, null, "", invoiceType, 1, "红冲：采购入库单[" + dr["BILLID"].ToString() + "]", blendingTax, dr, db, dbTrans);

            #endregion

            #region 新增新蓝字明细

            // This Normal header carries the invoice number in both INVOICENO and INVOICENO1, and
            // its total is the matched money plus freight.
            AddIOBillMaster(BillFlag.Normal, invoiceNo, invoiceNo, money + fee, "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);
            // The matched quantity is converted to main units. For UNITFLAG 0, number 24 with CONV
            // 12 gives 2 main units, and N0 is later rebuilt as 2 × 12 = 24.
            if (dr["UNITFLAG"].ToString() == "1")
            {
                currentFp1Hc = number;
            }
            else
            {
                currentFp1Hc = number / Convert.ToDouble(dr["CONV"].ToString());
            }
            n0 = null;
            fp0Hc = null;
            if (dr["n0"].ToString() != "")
            {
                n0 = currentFp1Hc * Convert.ToDouble(dr["CONV"].ToString());
                double temp1 = money + fee;

                double? temp2 = n0;
                // The null check cannot fail here, because n0 was just assigned. FP0 is the
                // matched money plus freight divided by the assistant quantity.
                fp0Hc = temp2 != null ? (temp1 = temp1 / (double)temp2) : (double?)null;
            }
            invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"]);

            // The new Normal line gets an arrival kind: ArrivalCurrent for EvaluationCurrent and
            // ArrivalAfter for EvaluationBefore.
            if (invoiceType == InvoiceKind.EvaluationCurrent)        //入库发票类型为当月
            {
                invoiceType = InvoiceKind.ArrivalCurrent;
            }
            else if (invoiceType == InvoiceKind.EvaluationBefore)   //评估发票类型为之前月
            {
                invoiceType = InvoiceKind.ArrivalAfter;
            }

            // The cost difference passed to the stock update is the invoice total minus the old
            // value of the matched quantity. Example: money 60, fee 3, FP1 10, 6 units gives 63 −
            // 60 = 3.
            double currentFeeHc = money + fee - BillFrameWork.Round(Convert.ToDouble(dr["FP1"].ToString()) * currentFp1Hc, 2);

            // The invoiced line's FP1 is its total per main unit (63 / 6 = 10.5). It carries the
            // invoice number, HASINVOICE 1 and the invoice tax, and it links back to the original
            // line through BLENDDID.
            AddIOBillMaterial(billGuid, billID, BillFlag.Normal, currentFp1Hc, n0, (money + fee) / currentFp1Hc, fp0Hc, money + fee, fee, invoiceNo, invoiceType, 1, "采购入库单[" + dr["BILLID"].ToString() + "]部分到票", blendingTax, dr, db, dbTrans);

            #endregion

            #region 新增剩余蓝字明细

            // The leftover is the remaining main quantity minus the matched part. Example:
            // BLENDINGN1 8 minus 6 matched gives 2, valued at the original FP1 10, so FM 20.
            if (dr["UNITFLAG"].ToString() == "1")
            {
                currentFp1Hc = Convert.ToDouble(dr["BLENDINGN1"].ToString()) - number;
            }
            else
            {
                currentFp1Hc = Convert.ToDouble(dr["BLENDINGN1"].ToString()) - number / Convert.ToDouble(dr["CONV"].ToString());
            }

            double currentFmHc1 = currentFp1Hc * Convert.ToDouble(dr["FP1"].ToString());

            currentFmHc1 = BillFrameWork.Round(currentFmHc1, 2);

            n0 = null;
            fp0Hc = null;
            if (dr["n0"].ToString() != "")
            {
                n0 = currentFp1Hc * Convert.ToDouble(dr["CONV"].ToString());
                // The leftover keeps the original assistant price FP0. Its assistant quantity is
                // rebuilt from the main quantity through CONV.
                fp0Hc = Convert.ToDouble(dr["FP0"].ToString());
            }

            // The leftover keeps the original kind, HASINVOICE 0 and no invoice number. When that
            // kind is an evaluation kind, the line appears again among lines open for matching.
            invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"]);
            AddIOBillMaster(BillFlag.Normal, "", invoiceNo, currentFmHc1, "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);
            // The leftover is written as a Normal line whose tax is computed from its FM and rate,
            // because it has no invoice number.
            AddIOBillMaterial(billGuid, billID, BillFlag.Normal, currentFp1Hc, n0, Convert.ToDouble(dr["FP1"].ToString()), fp0Hc, currentFmHc1, null, "", invoiceType, 0, "", blendingTax, dr, db, dbTrans);

            #endregion

            Stock stock = new Stock();
            // The stock is adjusted per material and warehouse by the cost difference computed
            // above, not by a full recalculation.
            stock.UpdateMoneyAndPrice(mGuid, whId, currentFeeHc, db, dbTrans);
        }

        /// <summary>
        /// 隔月全部
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="guid">入库明细guid</param>
        /// <param name="dr">入库明细数据行</param>
        /// <param name="number">勾兑数量（当前计量单位）</param>
        /// <param name="money">勾兑金额</param>
        /// <param name="blendingTax">勾兑税额</param>
        /// <param name="fee">运输费用</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void Blend3(string invoiceNo, string guid, DataRow dr, double number, double money, double blendingTax, double fee, Database db, DbTransaction dbTrans)
        {
            // Earlier-period full match. The original line is not repriced, because its period is
            // closed. It is marked invoiced and fully reversed, and a Rubric bill cancelling its
            // remainder plus a Normal bill at invoice price are generated in the current period.
            string mGuid = dr["MGUID"].ToString();
            string whId = dr["WHID"].ToString();

            #region 更新原入库明细

            // Existing reversal lines of this line on active bills are marked invoiced only. Their
            // kind is left as it was.
            string sql = "UPDATE WM_IOBILLDETAIL SET HASINVOICE=1  WHERE (RUBRICOBDID  =" + SqlHelper.Parameter("RUBRICOBDID", SolvarixDB.Business) + " AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + ")) ";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "RUBRICOBDID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);

            // The line is marked fully reversed and invoiced. dr was loaded before this update, so
            // the remainders computed below still use the old RUBRICN1 and RUBRICMONEY.
            sql = "UPDATE WM_IOBILLDETAIL SET HASINVOICE=1 ,RUBRICN1=N1,RUBRICN0=N0,RUBRICMONEY=FM WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);

            #endregion

            #region 新增红冲明细

            string billGuid, billID;
            AddIOBillMaster(BillFlag.Rubric, "", invoiceNo, (Convert.ToDouble(dr["FM"].ToString()) - Convert.ToDouble(dr["RUBRICMONEY"].ToString())), "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);

            double? n0 = null; //红冲数量n0
            double? fp0Hc = null;//红冲数量FP0

            // Example: N1=10, RUBRICN1=0, FM=100 gives a reversal of 10 units and 100 money, at
            // 100/10 = 10 per unit.
            double currentN1Hc = Convert.ToDouble(dr["N1"].ToString()) - Convert.ToDouble(dr["RUBRICN1"].ToString());
            double currentFmHc = Convert.ToDouble(dr["FM"].ToString()) - Convert.ToDouble(dr["RUBRICMONEY"].ToString());
            currentFmHc = BillFrameWork.Round(currentFmHc, 2);
            if (dr["n0"].ToString() != "")
            {
                n0 = Convert.ToDouble(dr["N0"].ToString()) - Convert.ToDouble(dr["RUBRICN0"].ToString());

                // Dividing a double by double? gives a nullable result. FP0 is set only inside
                // this block, where n0 has a value.
                fp0Hc = currentFmHc / n0;
            }

            // Every reversal generated on this path has kind FullArrivalAfter.
            InvoiceKind invoiceType = InvoiceKind.FullArrivalAfter;

            AddIOBillMaterial(billGuid, billID, BillFlag.Rubric, currentN1Hc, n0, currentFmHc / currentN1Hc, fp0Hc, currentFmHc, null, "", invoiceType, 1, "红冲：采购入库单[" + dr["BILLID"].ToString() + "]", blendingTax, dr, db, dbTrans);

            #endregion

            #region 新增新蓝字明细

            AddIOBillMaster(BillFlag.Normal, invoiceNo, invoiceNo, money + fee, "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);
            if (dr["UNITFLAG"].ToString() == "1")
            {
                currentN1Hc = number;
            }
            else
            {
                // Assistant-unit quantities are converted to main units by dividing by CONV, as in
                // Blend2.
                currentN1Hc = number / Convert.ToDouble(dr["CONV"].ToString());
            }
            n0 = null;
            fp0Hc = null;
            if (dr["n0"].ToString() != "")
            {
                n0 = currentN1Hc * Convert.ToDouble(dr["CONV"].ToString());
                fp0Hc = (money + fee) / n0;
            }
            // The new Normal line on this path always gets ArrivalAfter, whatever the original
            // kind was.
            invoiceType = InvoiceKind.ArrivalAfter;
            // Example: invoice 105 with freight included, FP1 10, 10 units gives a difference of
            // 105 − 100 = 5 for the stock update.
            double currentFeeHc = money + fee - BillFrameWork.Round(Convert.ToDouble(dr["FP1"].ToString()) * currentN1Hc, 2);

            // The line is stamped with the invoice number and freight, carries the invoice tax,
            // and links back to the original line through BLENDDID.
            AddIOBillMaterial(billGuid, billID, BillFlag.Normal, currentN1Hc, n0, (money + fee) / currentN1Hc, fp0Hc, money + fee, fee, invoiceNo, invoiceType, 1, "采购入库单[" + dr["BILLID"].ToString() + "]隔月全部到票", blendingTax, dr, db, dbTrans);

            #endregion

            Stock stock = new Stock();
            stock.UpdateMoneyAndPrice(mGuid, whId, currentFeeHc, db, dbTrans);
        }

        /// <summary>
        /// 隔月部分
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="guid">入库明细guid</param>
        /// <param name="dr">入库明细数据行</param>
        /// <param name="number">勾兑数量（当前计量单位）</param>
        /// <param name="money">勾兑金额</param>
        /// <param name="blendingTax">勾兑税额</param>
        /// <param name="fee">运输费用</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void Blend4(string invoiceNo, string guid, DataRow dr, double number, double money, double blendingTax, double fee, Database db, DbTransaction dbTrans)
        {
            // Earlier-period partial match. It works like Blend3, and additionally writes an
            // uninvoiced leftover line at the original price with kind EvaluationBefore, so the
            // rest of the quantity can be matched later.
            string mGuid = dr["MGUID"].ToString();
            string whId = dr["WHID"].ToString();

            #region 更新原入库明细

            // Same first step as Blend3: existing reversal lines are marked invoiced, then the
            // line itself is marked fully reversed.
            string sql = "UPDATE WM_IOBILLDETAIL SET HASINVOICE=1  WHERE (RUBRICOBDID  =" + SqlHelper.Parameter("RUBRICOBDID", SolvarixDB.Business) + " AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + ")) ";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "RUBRICOBDID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);

            sql = "UPDATE WM_IOBILLDETAIL SET HASINVOICE=1 ,RUBRICN1=N1,RUBRICN0=N0,RUBRICMONEY=FM WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);

            #endregion

            #region 新增红冲明细

            string billGuid, billID;
            // The Rubric header total is the pre-update remainder FM minus RUBRICMONEY, taken from
            // the unchanged dr.
            AddIOBillMaster(BillFlag.Rubric, "", invoiceNo, (Convert.ToDouble(dr["FM"].ToString()) - Convert.ToDouble(dr["RUBRICMONEY"].ToString())), "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);

            double? n0 = null; //红冲数量n0
            double? fp0Hc = null;//红冲数量FP0

            double currentN1Hc = Convert.ToDouble(dr["N1"].ToString()) - Convert.ToDouble(dr["RUBRICN1"].ToString());
            double currentFmHc = Convert.ToDouble(dr["FM"].ToString()) - Convert.ToDouble(dr["RUBRICMONEY"].ToString());
            currentFmHc = BillFrameWork.Round(currentFmHc, 2);
            if (dr["n0"].ToString() != "")
            {
                n0 = Convert.ToDouble(dr["N0"].ToString()) - Convert.ToDouble(dr["RUBRICN0"].ToString());
                double temp = currentFmHc;

                double temp1 = (double)n0;
                fp0Hc = currentFmHc / temp1;
            }

            // Reversals generated on this path get kind PartArrivalAfter, which separates them
            // from Blend3's FullArrivalAfter.
            InvoiceKind invoiceType = InvoiceKind.PartArrivalAfter;
            AddIOBillMaterial(billGuid, billID, BillFlag.Rubric, currentN1Hc, n0, currentFmHc / currentN1Hc, fp0Hc, currentFmHc, null, "", invoiceType, 1, "红冲：采购入库单[" + dr["BILLID"].ToString() + "]", blendingTax, dr, db, dbTrans);


            #endregion

            #region 新增新蓝字明细

            AddIOBillMaster(BillFlag.Normal, invoiceNo, invoiceNo, money + fee, "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);
            if (dr["UNITFLAG"].ToString() == "1")
            {
                currentN1Hc = number;
            }
            else
            {
                currentN1Hc = number / Convert.ToDouble(dr["CONV"].ToString());
            }
            n0 = null;
            fp0Hc = null;
            if (dr["n0"].ToString() != "")
            {
                // Inside this block n0 has just been assigned, so the FP0 expression always takes
                // the division branch.
                n0 = currentN1Hc * Convert.ToDouble(dr["CONV"].ToString());
                double temp = money + fee;

                double? temp1 = n0;
                fp0Hc = temp1 != null ? (temp = temp / (double)temp1) : (double?)null;
            }
            invoiceType = InvoiceKind.ArrivalAfter;

            // Example: invoice 63, FP1 10, 6 units matched gives 63 − 60 = 3 for the stock update.
            // The leftover below does not change this amount.
            double currentFeeHc = money + fee - BillFrameWork.Round(Convert.ToDouble(dr["FP1"].ToString()) * currentN1Hc, 2);

            AddIOBillMaterial(billGuid, billID, BillFlag.Normal, currentN1Hc, n0, (money + fee) / currentN1Hc, fp0Hc, money + fee, fee, invoiceNo, invoiceType, 1, "采购入库单[" + dr["BILLID"].ToString() + "]隔月部分到票", blendingTax, dr, db, dbTrans);

            #endregion

            #region 新增月评估明细

            // The leftover is the remaining main quantity minus the matched part. For assistant
            // units, the matched part is first divided by CONV.
            if (dr["UNITFLAG"].ToString() == "1")
            {
                currentN1Hc = Convert.ToDouble(dr["BLENDINGN1"].ToString()) - number;
            }
            else
            {
                currentN1Hc = Convert.ToDouble(dr["BLENDINGN1"].ToString()) - number / Convert.ToDouble(dr["CONV"].ToString());
            }

            // This value is not rounded here. AddIOBillMaster and AddIOBillMaterial round the
            // money they store to 2 places.
            double currentFmhHc = currentN1Hc * Convert.ToDouble(dr["FP1"].ToString());

            n0 = null;
            fp0Hc = null;
            if (dr["n0"].ToString() != "")
            {
                n0 = currentN1Hc * Convert.ToDouble(dr["CONV"].ToString());
                fp0Hc = Convert.ToDouble(dr["FP0"].ToString());
            }

            // The leftover is always EvaluationBefore, so it stays in the evaluation pool for
            // later matching.
            invoiceType = InvoiceKind.EvaluationBefore;

            // The leftover gets its own header with empty INVOICENO and INVOICENO1 set to the
            // invoice. UniteBill therefore merges it with the other bills from the same warehouse
            // and flag.
            AddIOBillMaster(BillFlag.Normal, "", invoiceNo, currentFmhHc, "勾兑发票" + invoiceNo + "（" + dr["SNAME"].ToString() + "）自动生成单据", dr, db, dbTrans, out billGuid, out billID);
            AddIOBillMaterial(billGuid, billID, BillFlag.Normal, currentN1Hc, n0, Convert.ToDouble(dr["FP1"].ToString()), fp0Hc, currentFmhHc, null, "", invoiceType, 0, "", blendingTax, dr, db, dbTrans);

            #endregion

            Stock stock = new Stock();
            stock.UpdateMoneyAndPrice(mGuid, whId, currentFeeHc, db, dbTrans);
        }


        #region 封装过程

        /// <summary>
        /// 合并发票生成的入库单据
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void UniteBill(string invoiceNo, Database db, DbTransaction dbTrans)
        {
            // Collects every bill generated for this invoice. When there is more than one, each
            // first gets a unique temporary BILLID. Those temporary ids no longer match the
            // invoice-number prefix, so if GetBillIDByInvoice is used during the merge, numbering
            // starts again at _001.
            string sql = "SELECT * FROM WM_IOBILL WHERE INVOICENO1=" + SqlHelper.Parameter("INVOICENO1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "INVOICENO1", DbType.String, invoiceNo);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count > 1)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string tempBillID = Guid.NewGuid().ToString("N").ToUpper();
                    sql = "UPDATE WM_IOBILL SET BILLID=" + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLID", DbType.String, tempBillID);
                    db.AddInParameter(cmd, "GUID", DbType.String, dr["GUID"].ToString());
                    db.ExecuteNonQuery(cmd, dbTrans);
                }
            }
            // Called once for flag text "0" and once for "1". Each call groups the bills with that
            // BILLFLAG value by warehouse, so a merged bill never mixes flags or warehouses.
            UniteBillFlag(invoiceNo, "0", db, dbTrans);
            UniteBillFlag(invoiceNo, "1", db, dbTrans);
        }

        /// <summary>
        /// 按仓库合并指定蓝红标志的入库单据
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="billFlag">蓝红冲标志</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void UniteBillFlag(string invoiceNo, string billFlag, Database db, DbTransaction dbTrans)
        {
            // ORDER BY WHID puts bills of the same warehouse next to each other, so the single
            // pass below can group them by watching for a change of WHID. The flag is written into
            // the SQL as text.
            string sql = "SELECT * FROM WM_IOBILL WHERE INVOICENO1=" + SqlHelper.Parameter("INVOICENO1", SolvarixDB.Business) + " AND BILLFLAG=" + billFlag + " ORDER BY WHID";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "INVOICENO1", DbType.String, invoiceNo);
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];

            string currentWhId = "";
            string masterGuid = "";
            string billID = "";
            foreach (DataRow dr in dt.Rows)
            {
                string whId = dr["WHID"].ToString();
                // The first bill of each warehouse becomes the master and gets a new number, and
                // later bills of that warehouse are folded into it. Example: A(W1), B(W1), C(W2)
                // ends with A holding the lines of A and B, and C kept on its own.
                if (currentWhId != whId)
                {
                    // When the warehouse changes, the previous master's total is recomputed now
                    // that all its merged lines have arrived.
                    if (masterGuid != "")
                    {
                        UpdateBillSumMoney(masterGuid, db, dbTrans);
                    }
                    currentWhId = whId;
                    masterGuid = dr["GUID"].ToString();
                    BillFactory factory = BillFrameWork.CreateBillFactory(BillType.Purchase);
                    Bill bill = factory.Create(db, dbTrans);
                    // The bill factory's AutoCode result decides the numbering: 1 takes the
                    // generated BillCode, and any other result falls back to invoice-based
                    // numbering.
                    if (bill.AutoCode() == 1)
                    {
                        billID = bill.BillCode;
                    }
                    else
                    {
                        billID = GetBillIDByInvoice(invoiceNo, db, dbTrans);
                    }

                    sql = "UPDATE WM_IOBILL SET BILLID=" + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLID", DbType.String, billID);
                    db.AddInParameter(cmd, "GUID", DbType.String, masterGuid);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    // The master's own lines get the new number too, so BILLID on the lines
                    // matches BILLID on the header.
                    sql = "UPDATE WM_IOBILLDETAIL SET BILLID=" + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + " WHERE BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLID", DbType.String, billID);
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, masterGuid);
                    db.ExecuteNonQuery(cmd, dbTrans);
                }
                else
                {
                    string guid = dr["GUID"].ToString();
                    // The lines of a folded bill are moved to the master by changing their
                    // BILLGUID and BILLID. The emptied header is then deleted.
                    sql = "UPDATE WM_IOBILLDETAIL SET BILLID=" + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ",BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + " WHERE BILLGUID=" + SqlHelper.Parameter("OLDBILLGUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLID", DbType.String, billID);
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, masterGuid);
                    db.AddInParameter(cmd, "OLDBILLGUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    sql = "DELETE WM_IOBILL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTrans);
                }
            }
            // The last group's master is totalled after the loop. When no rows matched, masterGuid
            // is still empty and nothing is updated.
            if (masterGuid != "")
            {
                UpdateBillSumMoney(masterGuid, db, dbTrans);
            }
        }

        /// <summary>
        /// 更新入库明细金额和单价
        /// </summary>
        /// <param name="guid">入库明细guid</param>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="fm">金额</param>
        /// <param name="fee">运输费用</param>
        /// <param name="tm">税额</param>
        /// <param name="dm">不含税金额</param>
        /// <param name="fp1">辅助本位币单价</param>
        /// <param name="fp0">非辅助本位币单价</param>
        /// <param name="rubricN1">红冲辅助数量</param>
        /// <param name="rubricN0">非红冲数量</param>
        /// <param name="rubricMoney">红冲金额</param>
        /// <param name="hasInvoice">是否到票</param>
        /// <param name="invoiceType">发票类型</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void UpdateBillMaterialMoneyAndPrice(string guid, string invoiceNo, string fm, string fee, string tm, string dm, string fp1, string fp0
             , string rubricN1, string rubricN0, string rubricMoney, int hasInvoice, InvoiceKind invoiceType, Database db, DbTransaction dbTrans)
        {
            // Every money and price argument is a SQL expression, not a value. It is written into
            // the SET clause and evaluated against the row's own columns, so "FM" keeps FM and
            // "(105)/N1" divides by that row's N1. FM, TM, DM, RUBRICMONEY and FEE are rounded to
            // 2 places in SQL, while FP1, FP0, RUBRICN1 and RUBRICN0 are stored as evaluated.
            string sql = "";
            // Within a single UPDATE every right-hand side reads the row's values from before the
            // statement. So RUBRICN1=N1 and "(105)-PM" use values not yet changed by this same
            // SET.
            sql = "UPDATE WM_IOBILLDETAIL SET FM= ROUND((" + fm + "),2),TM=ROUND((" + tm + "),2),DM=ROUND(( " + dm + "),2),FP1=" + fp1 + ",FP0=" + fp0 + ",RUBRICN1=" + rubricN1 + ",RUBRICN0=" + rubricN0 + ",RUBRICMONEY=ROUND(( " + rubricMoney + "),2),HASINVOICE=" + hasInvoice + ",INVOICETYPE=" + (int)invoiceType;
            // An empty invoice number clears INVOICENO to NULL. A non-empty one is bound as a
            // parameter, unlike the expressions.
            if (!string.IsNullOrEmpty(invoiceNo))
            {
                sql += ",INVOICENO=" + SqlHelper.Parameter("INVOICENO", SolvarixDB.Business);
            }
            else
            {
                sql += ",INVOICENO=null";
            }

            // A non-empty fee is also an expression. The text "null" passed by UndoBlend becomes
            // ROUND((null),2), which is NULL, and "0" sets FEE to zero.
            if (!string.IsNullOrEmpty(fee))
            {
                sql += ",FEE=ROUND(( " + fee + "),2) ";
            }
            else
            {
                sql += ",FEE=null";
            }

            sql += " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sql);
            if (!string.IsNullOrEmpty(invoiceNo))
            {
                db.AddInParameter(cmd, "INVOICENO", DbType.String, invoiceNo);
            }
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// 更新单据汇总金额
        /// </summary>
        /// <param name="billGuid">单据guid</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void UpdateBillSumMoney(string billGuid, Database db, DbTransaction dbTrans)
        {
            // The single GUID parameter fills both placeholders, selecting the header and its
            // lines. A header with no lines gets a NULL total, because SUM over no rows is NULL.
            string sql = "UPDATE WM_IOBILL SET SUMMONEY=ROUND((SELECT SUM(FM) FROM WM_IOBILLDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "),2) WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// 生成新的入库单据
        /// </summary>
        /// <param name="billFlag">单据蓝红冲标志</param>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="invoiceNo1">发票编号1</param>
        /// <param name="sumMoney">单据总金额</param>
        /// <param name="remark">备注</param>
        /// <param name="dr">入库明细数据行</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <param name="billGuid">新生成业务单据guid</param>
        /// <param name="billID">新生成业务单号</param>
        private void AddIOBillMaster(BillFlag billFlag, string invoiceNo, string invoiceNo1, double sumMoney, string remark, DataRow dr, Database db, DbTransaction dbTrans, out string billGuid, out string billID)
        {
            // Creates a purchase stock-in header. Warehouse, supplier, affirmant and acceptor are
            // copied from the source line's row, and the accounting period is the current one. The
            // new key and number are returned through the out parameters.
            string guid = Guid.NewGuid().ToString("N").ToUpper();
            billGuid = guid;
            BillFactory factory = BillFrameWork.CreateBillFactory(BillType.Purchase);
            Bill bill = factory.Create(db, dbTrans);
            // AutoCode returning 1 takes the generated BillCode. Any other result numbers the bill
            // from invoiceNo1 via GetBillIDByInvoice.
            if (bill.AutoCode() == 1)
            {
                billID = bill.BillCode;
            }
            else
            {
                billID = GetBillIDByInvoice(invoiceNo1, db, dbTrans);
            }

            // There is no row-count check here. Blend reaches this method only after AddBill has
            // found a current-period row in the same transaction.
            string sql = "SELECT BDATE,EDATE,APYEAR,PNO FROM WM_ACCOUNTPERIOD  WHERE ISCURRENT=1";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            DataTable dt = ds.Tables[0];

            DateTime now = DateTime.Now;
            // The account date is today at midnight, capped at the current period's end date, so
            // generated bills never fall after the period.
            DateTime day = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
            day = day > Convert.ToDateTime(dt.Rows[0]["EDATE"].ToString()) ? Convert.ToDateTime(dt.Rows[0]["EDATE"].ToString()) : day;

            string mRemark = remark;
            // The source header's remark, when present, is placed before the generated remark,
            // joined by a full-width semicolon.
            if (dr["MREMARK"] != System.DBNull.Value)
            {
                mRemark = dr["MREMARK"].ToString() + "；" + mRemark;
            }

            sql = "INSERT INTO WM_IOBILL(GUID,BILLID,BILLTYPE,ACCOUNTDATE,ACCOUNTYEAR,ACCOUNTMONTH,BILLFLAG,IOFLAG,WHID,INVOICENO,SGUID,SUMMONEY,STATE,CREATORGUID,CREATORID,CREATORNAME,AFFIRMANTGUID,AFFIRMANTID,AFFIRMANTNAME,CREATEDATE,REMARK,UPDATESTAMP,INVOICENO1,ACCEPTOR) VALUES("
              + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("BILLTYPE", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("IOFLAG", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("WHID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("INVOICENO", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("SUMMONEY", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("STATE", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("AFFIRMANTGUID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("AFFIRMANTID", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("AFFIRMANTNAME", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("INVOICE1", SolvarixDB.Business) + ","
              + SqlHelper.Parameter("ACCEPTOR", SolvarixDB.Business)
              + ")";

            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "BILLTYPE", DbType.Int32, (int)BillType.Purchase);
            db.AddInParameter(cmd, "ACCOUNTDATE", DbType.Date, day);
            db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.String, dt.Rows[0]["APYEAR"].ToString());
            db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.String, dt.Rows[0]["PNO"].ToString());
            db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, (int)billFlag);
            db.AddInParameter(cmd, "IOFLAG", DbType.Int32, (int)BillIOFlag.InStock);
            db.AddInParameter(cmd, "WHID", DbType.String, dr["WHID"].ToString());
            db.AddInParameter(cmd, "INVOICENO", DbType.String, invoiceNo);
            db.AddInParameter(cmd, "SGUID", DbType.String, dr["SGUID"].ToString());
            db.AddInParameter(cmd, "SUMMONEY", DbType.Double, BillFrameWork.Round(sumMoney, 2));
            db.AddInParameter(cmd, "STATE", DbType.Int32, (int)BillState.Used);
            // Creator fields come from the static Login state of the calling session, not from the
            // source row.
            db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
            db.AddInParameter(cmd, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
            db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
            db.AddInParameter(cmd, "AFFIRMANTGUID", DbType.String, dr["AFFIRMANTGUID"].ToString());
            db.AddInParameter(cmd, "AFFIRMANTID", DbType.String, dr["AFFIRMANTID"].ToString());
            db.AddInParameter(cmd, "AFFIRMANTNAME", DbType.String, dr["AFFIRMANTNAME"].ToString());
            db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, now);
            db.AddInParameter(cmd, "REMARK", DbType.String, mRemark);
            // UPDATESTAMP stores the creation time as an OLE Automation date (days as a double),
            // the same instant as CREATEDATE.
            db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, now.ToOADate());
            // The placeholder named INVOICE1 fills the INVOICENO1 column. That column is what
            // UniteBill and UniteBillFlag query to find every bill generated for an invoice.
            db.AddInParameter(cmd, "INVOICE1", DbType.String, invoiceNo1);
            db.AddInParameter(cmd, "ACCEPTOR", DbType.String, dr["ACCEPTOR"].ToString());
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// 生成入库明细
        /// </summary>
        /// <param name="billGuid">业务单据guid</param>
        /// <param name="billID">业务单号</param>
        /// <param name="billFlag">明细正红冲标志</param>
        /// <param name="n1">绑定数量</param>
        /// <param name="n0">辅助数量</param>
        /// <param name="fp1">绑定单价</param>
        /// <param name="fp0">辅助单价</param>
        /// <param name="fm">绑定金额</param>
        /// <param name="fee">运输费用</param>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="invioceType">发票类型</param>
        /// <param name="hasInvoice">是否到票</param>
        /// <param name="remark">备注</param>
        /// <param name="tax">税额</param>
        /// <param name="dr">入库明细数据行</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private void AddIOBillMaterial(string billGuid, string billID, BillFlag billFlag, double n1, double? n0, double fp1, double? fp0, double fm, double? fee, string invoiceNo, InvoiceKind invioceType, int hasInvoice, string remark, double tax, DataRow dr, Database db, DbTransaction dbTrans)
        {
            // Inserts one detail line that copies the material, warehouse, batch, department and
            // specification columns from the source row dr, while quantities, prices, money, flags
            // and links come from the arguments.
            string guid = Guid.NewGuid().ToString("N").ToUpper();

            string sql = "INSERT INTO WM_IOBILLDETAIL(GUID,BILLGUID,BILLID,BILLFLAG,SHOWORDER,MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,MUNIT,UNITFLAG,N1,N0,FP1,FP0,PP1,PP0,FM,PM,DM,TM,FEE,WHID,WHPOSID,MATBATCH,INVOICENO,SGUID,DEPTGUID,DEPTNAME,CSID,PID,OBID,OBDID,INVOICETYPE,HASINVOICE,RUBRICN1,RUBRICN0,RUBRICMONEY,BLENDDID,REMARK,RUBRICOBDID,OM,SPECID,SPECNAME) VALUES("
                + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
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
                + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("N1", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("N0", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("FP1", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("FP0", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("PP1", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("PP0", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("FM", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("PM", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("DM", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("TM", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("FEE", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("WHID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("INVOICENO", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("PID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("OBID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("OBDID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("INVOICETYPE", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("HASINVOICE", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("RUBRICN1", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("RUBRICN0", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("RUBRICMONEY", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("RUBRICOBDID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("OM", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ","
                + SqlHelper.Parameter("SPECNAME", SolvarixDB.Business)
                + ")";

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, (int)billFlag);
            db.AddInParameter(cmd, "SHOWORDER", DbType.Int32, 1);
            db.AddInParameter(cmd, "MGUID", DbType.String, dr["MGUID"].ToString());
            db.AddInParameter(cmd, "MCODE", DbType.String, dr["MCODE"].ToString());
            db.AddInParameter(cmd, "MNAME", DbType.String, dr["MNAME"].ToString());
            db.AddInParameter(cmd, "SPECS", DbType.String, dr["SPECS"].ToString());
            db.AddInParameter(cmd, "MATERIAL", DbType.String, dr["MATERIAL"].ToString());
            db.AddInParameter(cmd, "IMAGECODE", DbType.String, dr["IMAGECODE"].ToString());
            db.AddInParameter(cmd, "EQUIPGUID", DbType.String, dr["EQUIPGUID"].ToString());
            db.AddInParameter(cmd, "EQUIPCODE", DbType.String, dr["EQUIPCODE"].ToString());
            db.AddInParameter(cmd, "EQUIPNAME", DbType.String, dr["EQUIPNAME"].ToString());
            db.AddInParameter(cmd, "EQUIPMODEL", DbType.String, dr["EQUIPMODEL"].ToString());
            db.AddInParameter(cmd, "MSID", DbType.String, dr["MSID"].ToString());
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, dr["MAINUNIT"].ToString());
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, dr["ASSUNIT"].ToString());
            // An empty CONV becomes NULL. A present one is parsed as a double and copied
            // unchanged.
            if (string.IsNullOrEmpty(dr["CONV"].ToString()))
            {
                db.AddInParameter(cmd, "CONV", DbType.Double, System.DBNull.Value);
            }
            else
            {
                db.AddInParameter(cmd, "CONV", DbType.Double, Convert.ToDouble(dr["CONV"].ToString()));
            }
            db.AddInParameter(cmd, "ADDEDTAX", DbType.String, dr["ADDEDTAX"].ToString());
            db.AddInParameter(cmd, "MUNIT", DbType.String, dr["MUNIT"].ToString());
            db.AddInParameter(cmd, "UNITFLAG", DbType.String, dr["UNITFLAG"].ToString());
            db.AddInParameter(cmd, "N1", DbType.Double, n1);
            // A null n0 or fp0 is passed through as null to AddInParameter.
            db.AddInParameter(cmd, "N0", DbType.Double, n0);
            db.AddInParameter(cmd, "FP1", DbType.Double, fp1);
            db.AddInParameter(cmd, "FP0", DbType.Double, fp0);
            // The purchase prices PP1 and PP0 are copied from the source line, with empty values
            // stored as NULL.
            if (string.IsNullOrEmpty(dr["PP1"].ToString()))
            {
                db.AddInParameter(cmd, "PP1", DbType.Double, System.DBNull.Value);
            }
            else
            {
                db.AddInParameter(cmd, "PP1", DbType.Double, Convert.ToDouble(dr["PP1"].ToString()));
            }
            if (string.IsNullOrEmpty(dr["PP0"].ToString()))
            {
                db.AddInParameter(cmd, "PP0", DbType.Double, System.DBNull.Value);
            }
            else
            {
                db.AddInParameter(cmd, "PP0", DbType.Double, Convert.ToDouble(dr["PP0"].ToString()));
            }

            // FM is rounded to 2 places, and the same rounded value is stored in OM below as the
            // line's original money.
            db.AddInParameter(cmd, "FM", DbType.Double, BillFrameWork.Round(fm, 2));
            double pm;
            // PM and DM are computed only when the source line has PM. PM is n1 × PP1 and DM is FM
            // − PM, both rounded. Example: n1 6, PP1 9, fm 63 gives PM 54 and DM 9.
            if (dr["PM"].ToString() == "")
            {
                db.AddInParameter(cmd, "PM", DbType.Double, null);
                db.AddInParameter(cmd, "DM", DbType.Double, null);
            }
            else
            {
                pm = n1 * Convert.ToDouble(dr["PP1"].ToString());
                db.AddInParameter(cmd, "PM", DbType.Double, BillFrameWork.Round(pm, 2));
                db.AddInParameter(cmd, "DM", DbType.Double, BillFrameWork.Round(BillFrameWork.Round(fm, 2) - BillFrameWork.Round(pm, 2), 2));
            }

            // A Normal line carrying an invoice number and HASINVOICE 1 takes the invoice tax.
            // Otherwise tax is computed from the rate: FM × rate, or (FM − fee) × rate when a fee
            // is given. Example: FM 80 at rate 0.13 gives 10.4.
            if (billFlag == BillFlag.Normal && !string.IsNullOrEmpty(invoiceNo) && hasInvoice == 1)
            {
                db.AddInParameter(cmd, "TM", DbType.Double, BillFrameWork.Round(tax, 2));
            }
            else
            {
                db.AddInParameter(cmd, "TM", DbType.Double, (!fee.HasValue ? BillFrameWork.Round(BillFrameWork.Round(fm, 2) * Convert.ToDouble(dr["ADDEDTAX"].ToString()), 2)
                : BillFrameWork.Round((BillFrameWork.Round(fm, 2) - BillFrameWork.Round(fee.Value, 2)) * Convert.ToDouble(dr["ADDEDTAX"].ToString()), 2)));
            }
            db.AddInParameter(cmd, "FEE", DbType.Double, (!fee.HasValue ? fee : BillFrameWork.Round(fee.Value, 2)));
            db.AddInParameter(cmd, "WHID", DbType.String, dr["WHID"].ToString());
            db.AddInParameter(cmd, "WHPOSID", DbType.String, dr["WHPOSID"].ToString());
            db.AddInParameter(cmd, "MATBATCH", DbType.String, dr["MATBATCH"].ToString());
            db.AddInParameter(cmd, "INVOICENO", DbType.String, invoiceNo);
            db.AddInParameter(cmd, "SGUID", DbType.String, dr["SGUID"].ToString());
            db.AddInParameter(cmd, "DEPTGUID", DbType.String, dr["DEPTGUID"].ToString());
            db.AddInParameter(cmd, "DEPTNAME", DbType.String, dr["DEPTNAME"].ToString());
            db.AddInParameter(cmd, "CSID", DbType.String, dr["CSID"].ToString());
            db.AddInParameter(cmd, "PID", DbType.String, dr["PID"].ToString());
            // Reversal lines do not copy the OBID or OBDID values. Normal lines copy them from the
            // source row.
            db.AddInParameter(cmd, "OBID", DbType.String, billFlag == BillFlag.Rubric ? null : dr["OBID"].ToString());
            db.AddInParameter(cmd, "OBDID", DbType.String, billFlag == BillFlag.Rubric ? null : dr["OBDID"].ToString());
            db.AddInParameter(cmd, "INVOICETYPE", DbType.Int32, (int)invioceType);
            db.AddInParameter(cmd, "HASINVOICE", DbType.Int32, hasInvoice);
            // Normal lines start with nothing reversed. RUBRICN0 is 0 only when the source tracks
            // it and stays null otherwise. Rubric lines leave all three reversal columns NULL.
            if (billFlag == BillFlag.Normal)
            {
                db.AddInParameter(cmd, "RUBRICN1", DbType.Double, 0);
                db.AddInParameter(cmd, "RUBRICN0", DbType.String, (dr["RUBRICN0"].ToString() != "" ? "0" : null));
                db.AddInParameter(cmd, "RUBRICMONEY", DbType.Double, 0);
            }
            else
            {
                db.AddInParameter(cmd, "RUBRICN1", DbType.Double, System.DBNull.Value);
                db.AddInParameter(cmd, "RUBRICN0", DbType.String, System.DBNull.Value);
                db.AddInParameter(cmd, "RUBRICMONEY", DbType.Double, System.DBNull.Value);
            }
            // BLENDDID always holds the source line's GUID. UndoBlend finds every generated line
            // through this column, and deletes them by it as well.
            db.AddInParameter(cmd, "BLENDDID", DbType.String, dr["GUID"].ToString());
            db.AddInParameter(cmd, "REMARK", DbType.String, remark);
            // Only reversal lines point back at the source through RUBRICOBDID. Blend1 and
            // UndoBlend use this link to find and reprice them.
            db.AddInParameter(cmd, "RUBRICOBDID", DbType.String, (billFlag == BillFlag.Rubric ? dr["GUID"].ToString() : null));
            //原始单据金额
            db.AddInParameter(cmd, "OM", DbType.Double, BillFrameWork.Round(fm, 2));

            db.AddInParameter(cmd, "SPECID", DbType.String, dr["SPECID"].ToString());
            db.AddInParameter(cmd, "SPECNAME", DbType.String, dr["SPECNAME"].ToString());
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// 获取入库单据编号
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        private string GetBillIDByInvoice(string invoiceNo, Database db, DbTransaction dbTrans)
        {
            // Finds the highest existing BILLID that starts with the invoice number, comparing as
            // text in descending order, and increments its suffix. Example: highest "X_004" gives
            // "X_005", and no match gives "X_001".
            string sql = "SELECT BILLID FROM WM_IOBILL WHERE BILLID LIKE " + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + " ORDER BY BILLID DESC";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLID", DbType.String, invoiceNo + "%");
            object obj = db.ExecuteScalar(cmd, dbTrans);
            if (obj == null || obj.ToString() == "")
            {
                return invoiceNo + "_001";
            }
            // The suffix starts one character after the invoice number, skipping the underscore.
            // If the highest match is exactly the invoice number with nothing after it, Substring
            // throws.
            string suffix = obj.ToString().Substring(invoiceNo.Length + 1);
            int num;
            if (!int.TryParse(suffix, out num))
            {
                // A suffix that is not an integer, for example from an id like "X_A1", produces
                // the fixed fallback "_971" instead of an increment.
                return invoiceNo + "_971";
            }
            else
            {
                suffix = Convert.ToString(++num);
                // The number is padded to at least three digits, so 9 becomes "009". Beyond 999 it
                // grows to four digits, which would no longer sort after three-digit suffixes as
                // text.
                suffix = suffix.PadLeft(3, '0');
                return invoiceNo + "_" + suffix;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// 取消勾兑
        /// </summary>
        /// <returns></returns>
        public OperateResult UndoBlend(XmlDocument xmlDoc)
        {
            // Reverses one Blend in a single transaction. It checks that the invoice exists and
            // was booked in the current period, deletes the invoice header, then for each invoiced
            // Normal line restores the source line, removes the generated lines, and adjusts
            // stock.
            OperateResult result = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                DbTransaction dbTran = conn.BeginTransaction();
                try
                {
                    string invoiceNo = xmlDoc.SelectSingleNode("//INVOICENO").InnerText.Trim();

                    string sql = "SELECT ACCOUNTDATE FROM WM_INVOICE WHERE  dbo.kyupper(BILLID) = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, invoiceNo.ToUpper());
                    // The invoice's account date is looked up by case-insensitive number. A
                    // missing row or NULL date rejects the request as "invoice no longer exists".
                    object obj = db.ExecuteScalar(cmd, dbTran);
                    if (obj == null || obj.ToString() == "")
                    {
                        throw new Exception("发票编号已不存在。");
                    }
                    else
                    {
                        DateTime invoiceDate = Convert.ToDateTime(obj.ToString());
                        sql = "SELECT BDATE,EDATE,APYEAR,PNO FROM WM_ACCOUNTPERIOD  WHERE ISCURRENT=1";
                        cmd = db.GetSqlStringCommand(sql);
                        // ExecuteScalar returns the first selected column, BDATE, of the current
                        // period. An invoice booked before that date belongs to a closed period
                        // and cannot be undone.
                        obj = db.ExecuteScalar(cmd, dbTran);
                        if (invoiceDate < (Convert.ToDateTime(obj.ToString())))
                        {
                            throw new Exception("发票上帐日期不属于当前期间范围，不允许取消勾兑。");
                        }
                    }

                    // The header is deleted before the line checks. If a later check throws, the
                    // rollback restores it.
                    Delete(invoiceNo, db, dbTran);

                    // Selects the invoiced Normal-flag lines stamped with this invoice number.
                    // Each one was written by one of the four Blend handlers and is processed
                    // independently.
                    sql = "SELECT A.*,B.STATE,B.WHNAME FROM WM_IOBILLDETAIL A LEFT JOIN WM_WAREHOUSE B ON A.WHID=B.WHID  LEFT JOIN WM_IOBILL C ON A.BILLGUID=C.GUID  WHERE A.HASINVOICE=1 AND C.BILLFLAG=" + (int)BillFlag.Normal + " AND dbo.kyupper(A.INVOICENO) = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, invoiceNo.ToUpper());
                    DataTable dt = db.ExecuteDataSet(cmd, dbTran).Tables[0];
                    foreach (DataRow dr in dt.Rows)
                    {
                        string mGuid = dr["MGUID"].ToString();
                        string whId = dr["WHID"].ToString();

                        // fm collects the stock money delta for this line. result1 chooses the
                        // restore path: 0 for a line changed in place, 1 or 2 for lines generated
                        // from a source line.
                        double fm = 0;
                        int result1 = 0;

                        if (dr["BLENDDID"] != System.DBNull.Value || dr["BLENDDID"].ToString() != "")//检验入库明细是否被作为rubricobdid被引用
                        {
                            // A Normal line with this BLENDDID that is invoiced but has no invoice
                            // number shows the generated lines have been used by another match.
                            // Undo is refused.
                            sql = "SELECT COUNT(1) FROM WM_IOBILLDETAIL A  WHERE A.BILLFLAG=" + (int)BillFlag.Normal + " AND HASINVOICE=1 AND (A.INVOICENO IS NULL  OR A.INVOICENO='') AND A.BLENDDID=" + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "BLENDDID", DbType.String, dr["BLENDDID"].ToString());
                            if (Convert.ToInt32(db.ExecuteScalar(cmd, dbTran)) > 0)
                            {
                                throw new Exception("发票生成的相关明细已被其他发票引用，不能取消勾兑。");
                            }

                            // An uninvoiced Normal line with this BLENDDID and RUBRICN1 greater
                            // than 0 means a generated leftover has since been reversed. Undo is
                            // refused.
                            sql = "SELECT COUNT(1) FROM WM_IOBILLDETAIL A  WHERE A.BILLFLAG=" + (int)BillFlag.Normal + " AND HASINVOICE=0 AND RUBRICN1>0 AND A.BLENDDID=" + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "BLENDDID", DbType.String, dr["BLENDDID"].ToString());
                            if (Convert.ToInt32(db.ExecuteScalar(cmd, dbTran)) > 0)
                            {
                                throw new Exception("发票生成的相关明细已被红冲，不能取消勾兑。");
                            }

                            // Exactly one Normal line with this BLENDDID (the invoiced line, as
                            // from Blend3) gives path 1. Otherwise path 1 applies when an
                            // uninvoiced leftover exists (as from Blend2 or Blend4), and path 2
                            // when none does.
                            sql = "SELECT COUNT(1) FROM WM_IOBILLDETAIL A  WHERE A.BILLFLAG=" + (int)BillFlag.Normal + " AND  A.BLENDDID=" + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "BLENDDID", DbType.String, dr["BLENDDID"].ToString());
                            if (Convert.ToInt32(db.ExecuteScalar(cmd, dbTran)) == 1)//发票生成的入库信息不存在被部分红冲，未被部分勾兑
                            {
                                result1 = 1;
                            }
                            else
                            {
                                sql = "SELECT COUNT(1) FROM WM_IOBILLDETAIL A  WHERE A.BILLFLAG=" + (int)BillFlag.Normal + " AND HASINVOICE=0 AND  A.BLENDDID=" + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business);
                                cmd = db.GetSqlStringCommand(sql);
                                db.AddInParameter(cmd, "BLENDDID", DbType.String, dr["BLENDDID"].ToString());
                                if (Convert.ToInt32(db.ExecuteScalar(cmd, dbTran)) > 0)//发票生成的入库信息存在被部分红冲，未被部分勾兑
                                {
                                    result1 = 1;
                                }
                                else
                                {
                                    result1 = 2;
                                }
                            }
                        }

                        // Path 1 reverts the source line to its state before the match by
                        // subtracting the generated reversal from its RUBRIC columns. It then
                        // resets its reversal lines and deletes every generated line and any
                        // header left empty.
                        if (result1 == 1)//明细未被部分勾兑
                        {
                            sql = "SELECT GUID,FP1,RUBRICN1,RUBRICN0, RUBRICMONEY,INVOICETYPE FROM WM_IOBILLDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dr["BLENDDID"].ToString());
                            // Rows[0] requires the source line, named by BLENDDID, to still exist.
                            // An empty table throws and rolls back the undo.
                            DataRow drDetail = db.ExecuteDataSet(cmd, dbTran).Tables[0].Rows[0];

                            double fp1 = Convert.ToDouble(drDetail["FP1"].ToString());    //明细原单价
                            // The stock delta is the source price value minus the invoiced value
                            // for this line's quantity. Example: source FP1 10, N1 6, invoiced FP1
                            // 10.5 gives 60 − 63 = −3, which reverses Blend's +3.
                            fm = BillFrameWork.Round(fp1 * Convert.ToDouble(dr["N1"].ToString()), 2) - BillFrameWork.Round(Convert.ToDouble(dr["FP1"].ToString()) * Convert.ToDouble(dr["N1"].ToString()), 2);

                            sql = "SELECT N1,N0,FM FROM WM_IOBILLDETAIL WHERE BLENDDID= " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " AND BILLFLAG=" + (int)BillFlag.Rubric;
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dr["BLENDDID"].ToString());

                            // The generated Rubric line for this source line must exist. Its N1,
                            // N0 and FM are what Blend added to the source's reversal columns.
                            DataRow drDetailRuirc = db.ExecuteDataSet(cmd, dbTran).Tables[0].Rows[0];//红冲入库明细


                            InvoiceKind invoiceType = (InvoiceKind)Convert.ToInt32(drDetail["INVOICETYPE"].ToString());//明细原发票类型

                            // Arrival kinds map back to evaluation kinds: ArrivalCurrent and
                            // PartArrivalCurrent become EvaluationCurrent, and ArrivalAfter
                            // becomes EvaluationBefore. Other kinds are kept.
                            if (invoiceType == InvoiceKind.ArrivalCurrent)        //入库发票类型为当月
                            {
                                invoiceType = InvoiceKind.EvaluationCurrent;
                            }
                            else if (invoiceType == InvoiceKind.ArrivalAfter)   //评估发票类型为之前月
                            {
                                invoiceType = InvoiceKind.EvaluationBefore;
                            }
                            else if (invoiceType == InvoiceKind.PartArrivalCurrent)
                            {
                                invoiceType = InvoiceKind.EvaluationCurrent;
                            }

                            if (drDetailRuirc["N0"].ToString() != "")
                            {
                                // Subtracting the generated reversal restores the old totals.
                                // Example: N1 10 with an original RUBRICN1 of 2 was set to 10 by
                                // Blend with a reversal of 8, and 10 − 8 = 2 again.
                                sql = @"UPDATE WM_IOBILLDETAIL SET INVOICETYPE=" + SqlHelper.Parameter("INVOICETYPE", SolvarixDB.Business) + ",HASINVOICE=0,RUBRICN1=RUBRICN1-" + SqlHelper.Parameter("RUBRICN1", SolvarixDB.Business) + ",RUBRICN0=RUBRICN0-" + SqlHelper.Parameter("RUBRICN0", SolvarixDB.Business) + ",RUBRICMONEY=RUBRICMONEY- " + SqlHelper.Parameter("RUBRICMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                                cmd = db.GetSqlStringCommand(sql);
                                db.AddInParameter(cmd, "GUID", DbType.String, dr["BLENDDID"].ToString());
                                db.AddInParameter(cmd, "INVOICETYPE", DbType.Int32, (int)invoiceType);
                                db.AddInParameter(cmd, "RUBRICN1", DbType.Double, Convert.ToDouble(drDetailRuirc["N1"].ToString()));
                                db.AddInParameter(cmd, "RUBRICN0", DbType.Double, Convert.ToDouble(drDetailRuirc["N0"].ToString()));
                                db.AddInParameter(cmd, "RUBRICMONEY", DbType.Double, BillFrameWork.Round(Convert.ToDouble(drDetailRuirc["FM"].ToString()), 2));
                                db.ExecuteNonQuery(cmd, dbTran);
                            }
                            else
                            {
                                // Without an assistant quantity on the reversal, RUBRICN0 is left
                                // untouched and only RUBRICN1 and RUBRICMONEY are reduced.
                                sql = @"UPDATE WM_IOBILLDETAIL SET INVOICETYPE=" + SqlHelper.Parameter("INVOICETYPE", SolvarixDB.Business) + ",HASINVOICE=0,RUBRICN1=RUBRICN1-" + SqlHelper.Parameter("RUBRICN1", SolvarixDB.Business) + ",RUBRICMONEY=RUBRICMONEY- " + SqlHelper.Parameter("RUBRICMONEY", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                                cmd = db.GetSqlStringCommand(sql);
                                db.AddInParameter(cmd, "GUID", DbType.String, dr["BLENDDID"].ToString());
                                db.AddInParameter(cmd, "INVOICETYPE", DbType.Int32, (int)invoiceType);
                                db.AddInParameter(cmd, "RUBRICN1", DbType.Double, Convert.ToDouble(drDetailRuirc["N1"].ToString()));
                                db.AddInParameter(cmd, "RUBRICMONEY", DbType.Double, BillFrameWork.Round(Convert.ToDouble(drDetailRuirc["FM"].ToString()), 2));
                                db.ExecuteNonQuery(cmd, dbTran);
                            }

                            // Reversal lines of the source on active bills, which Blend2, Blend3
                            // and Blend4 marked invoiced, are set back to uninvoiced with their
                            // kind reverted the same way.
                            sql = "SELECT GUID,INVOICETYPE FROM WM_IOBILLDETAIL WHERE RUBRICOBDID  =" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + ")";
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dr["BLENDDID"].ToString());
                            DataTable dtSon = db.ExecuteDataSet(cmd, dbTran).Tables[0];
                            foreach (DataRow drSon in dtSon.Rows)
                            {
                                //原明细发票类型
                                invoiceType = (InvoiceKind)Convert.ToInt32(drSon["INVOICETYPE"].ToString());
                                if (invoiceType == InvoiceKind.ArrivalCurrent)        //入库发票类型为当月
                                {
                                    invoiceType = InvoiceKind.EvaluationCurrent;
                                }
                                else if (invoiceType == InvoiceKind.ArrivalAfter)   //评估发票类型为之前月
                                {
                                    invoiceType = InvoiceKind.EvaluationBefore;
                                }
                                else if (invoiceType == InvoiceKind.PartArrivalCurrent)
                                {
                                    invoiceType = InvoiceKind.EvaluationCurrent;
                                }
                                sql = @"UPDATE WM_IOBILLDETAIL SET HASINVOICE=0,INVOICETYPE=" + SqlHelper.Parameter("INVOICETYPE", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                                cmd = db.GetSqlStringCommand(sql);
                                db.AddInParameter(cmd, "GUID", DbType.String, drSon["GUID"].ToString());
                                db.AddInParameter(cmd, "INVOICETYPE", DbType.Int32, (int)invoiceType);
                                db.ExecuteNonQuery(cmd, dbTran);
                            }

                            // The header keys are collected before the delete, because afterwards
                            // the lines that identify them are gone.
                            sql = "SELECT BILLGUID FROM WM_IOBILLDETAIL WHERE BLENDDID=" + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "BLENDDID", DbType.String, dr["BLENDDID"].ToString());
                            DataTable dtbillid = db.ExecuteDataSet(cmd, dbTran).Tables[0];

                            // Deletes every line generated from this source in one statement,
                            // including Rubric and Normal, invoiced and leftover.
                            sql = "DELETE WM_IOBILLDETAIL WHERE BLENDDID=" + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "BLENDDID", DbType.String, dr["BLENDDID"].ToString());
                            db.ExecuteNonQuery(cmd, dbTran);

                            foreach (DataRow dr1 in dtbillid.Rows)
                            {
                                string str = dr1[0].ToString();
                                sql = "SELECT COUNT(1) FROM WM_IOBILLDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
                                cmd = db.GetSqlStringCommand(sql);
                                db.AddInParameter(cmd, "BILLGUID", DbType.String, str);
                                // A header that still has lines gets its total recomputed. An
                                // empty one is deleted, and its key is written into the SQL text
                                // as a quoted literal.
                                if (Convert.ToInt32(db.ExecuteScalar(cmd, dbTran)) > 0)
                                {
                                    UpdateBillSumMoney(str, db, dbTran);
                                }
                                else
                                {
                                    sql = "DELETE WM_IOBILL WHERE GUID='" + str + "'";
                                    cmd = db.GetSqlStringCommand(sql);
                                    db.ExecuteNonQuery(cmd, dbTran);
                                }
                            }
                        }
                        else if (result1 == 0)//明细未被部分红冲isrubric=0
                        {
                            // Path 0 handles a line Blend1 changed in place. yu is its unreversed
                            // quantity, and fm is the OM-based value minus the invoiced value.
                            // Example: OM 100, N1 10, RUBRICN1 0, FP1 10.5 gives 100 − 105 = −5.
                            double yu = Convert.ToDouble(dr["N1"]) - Convert.ToDouble(dr["RUBRICN1"]);
                            fm = BillFrameWork.Round(Convert.ToDouble(dr["OM"]) / Convert.ToDouble(dr["N1"]) * yu, 2) - BillFrameWork.Round(Convert.ToDouble(dr["FP1"]) * yu, 2);

                            InvoiceKind invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"].ToString());//明细原发票类型

                            if (invoiceType == InvoiceKind.ArrivalCurrent)        //入库发票类型为当月
                            {
                                invoiceType = InvoiceKind.EvaluationCurrent;
                            }
                            else if (invoiceType == InvoiceKind.ArrivalAfter)   //评估发票类型为之前月
                            {
                                invoiceType = InvoiceKind.EvaluationBefore;
                            }

                            // Restores FM to OM, FEE to 0, TM to OM × rate, DM to OM − PM and FP1
                            // to OM/N1. FP0 becomes OM/N0, or is left unchanged when there is no
                            // N0. The kind is reverted, HASINVOICE set to 0 and the invoice number
                            // cleared, while the reversal quantities stay as they are.
                            UpdateBillMaterialMoneyAndPrice(dr["GUID"].ToString(), "", dr["OM"].ToString(), "0", Convert.ToString(Convert.ToDouble(dr["OM"]) * Convert.ToDouble(dr["ADDEDTAX"])), dr["OM"].ToString() + "-PM", Convert.ToString(Convert.ToDouble(dr["OM"]) / Convert.ToDouble(dr["N1"])), dr["N0"].ToString() == "" ? @"FP0" : Convert.ToString(Convert.ToDouble(dr["OM"]) / Convert.ToDouble(dr["N0"])), @"RUBRICN1", @"RUBRICN0", @"RUBRICMONEY", 0, invoiceType, db, dbTran);

                            UpdateBillSumMoney(dr["BILLGUID"].ToString(), db, dbTran);

                            sql = "SELECT GUID,BILLGUID,ADDEDTAX,INVOICETYPE FROM WM_IOBILLDETAIL WHERE RUBRICOBDID  =" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + ")";
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dr["GUID"].ToString());
                            DataTable dtSon = db.ExecuteDataSet(cmd, dbTran).Tables[0];
                            // Each reversal line is repriced at OM/N1 per main unit: FM becomes
                            // price × N1, tax is FM times the parent's rate, FEE is cleared, and
                            // it gets the parent's reverted kind and HASINVOICE 0.
                            foreach (DataRow drSon in dtSon.Rows)
                            {
                                string nnn = Convert.ToString(Convert.ToDouble(dr["OM"]) / Convert.ToDouble(dr["N1"]));

                                UpdateBillMaterialMoneyAndPrice(drSon["GUID"].ToString(), "", nnn + "*N1", "null", nnn + "*N1*" + dr["ADDEDTAX"].ToString(), nnn + "*N1-PM", nnn, dr["N0"].ToString() == "" ? @"FP0" : Convert.ToString(Convert.ToDouble(dr["OM"]) / Convert.ToDouble(dr["N0"])), @"RUBRICN1", @"RUBRICN0", @"RUBRICMONEY", 0, invoiceType, db, dbTran);

                                UpdateBillSumMoney(drSon["BILLGUID"].ToString(), db, dbTran);
                            }
                            // The parent's RUBRICMONEY is recomputed as the sum of its active
                            // reversal lines' FM. The GUID is written into the SQL as a quoted
                            // literal.
                            sql = @"UPDATE WM_IOBILLDETAIL SET
                                RUBRICMONEY=(SELECT SUM(FM) FROM WM_IOBILLDETAIL WHERE 
                                RUBRICOBDID='" + dr["GUID"].ToString() + "' AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + "))" + " WHERE GUID='" + dr["GUID"].ToString() + "'";

                            cmd = db.GetSqlStringCommand(sql);
                            db.ExecuteNonQuery(cmd, dbTran);

                            // SUM over no reversal lines gives NULL, so this second statement
                            // turns a NULL RUBRICMONEY back into 0.
                            sql = @"UPDATE WM_IOBILLDETAIL SET
                                RUBRICMONEY=0 WHERE RUBRICMONEY IS NULL
                                AND GUID='" + dr["GUID"].ToString() + "'";
                            cmd = db.GetSqlStringCommand(sql);
                            db.ExecuteNonQuery(cmd, dbTran);
                        }
                        else if (result1 == 2)//明细未被部分红冲isrubric=2
                        {
                            // Path 2 reprices this line itself at the source line's price dd. yy
                            // is dd times the unreversed quantity, and fm is yy minus the invoiced
                            // value. Example: dd 10, N1 6, RUBRICN1 0, FP1 10.5 gives yy 60 and fm
                            // 60 − 63 = −3.
                            sql = "SELECT FP1 FROM WM_IOBILLDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dr["BLENDDID"].ToString());
                            double dd = Convert.ToDouble(db.ExecuteScalar(cmd, dbTran));

                            double ww = Convert.ToDouble(dr["N1"]) - Convert.ToDouble(dr["RUBRICN1"]);
                            double yy = BillFrameWork.Round(dd * ww, 2);
                            fm = yy - BillFrameWork.Round(Convert.ToDouble(dr["FP1"]) * ww, 2);

                            InvoiceKind invoiceType = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"].ToString());//明细原发票类型

                            if (invoiceType == InvoiceKind.ArrivalCurrent)        //入库发票类型为当月
                            {
                                invoiceType = InvoiceKind.EvaluationCurrent;
                            }
                            else if (invoiceType == InvoiceKind.ArrivalAfter)   //评估发票类型为之前月
                            {
                                invoiceType = InvoiceKind.EvaluationBefore;
                            }

                            // FM becomes yy, tax yy × rate, FP1 dd, and FP0 dd/CONV when the line
                            // has N0. The kind is reverted, HASINVOICE set to 0 and the invoice
                            // number cleared.
                            UpdateBillMaterialMoneyAndPrice(dr["GUID"].ToString(), "", yy.ToString(), "0", Convert.ToString(yy * Convert.ToDouble(dr["ADDEDTAX"])), yy.ToString() + "-PM", dd.ToString(), dr["N0"].ToString() == "" ? "FP0" : Convert.ToString(dd / Convert.ToDouble(dr["CONV"])), @"RUBRICN1", @"RUBRICN0", @"RUBRICMONEY", 0, invoiceType, db, dbTran);

                            UpdateBillSumMoney(dr["BILLGUID"].ToString(), db, dbTran);

                            sql = "SELECT GUID,BILLGUID,ADDEDTAX,INVOICETYPE FROM WM_IOBILLDETAIL WHERE RUBRICOBDID  =" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + ")";
                            cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dr["GUID"].ToString());
                            DataTable dtSon = db.ExecuteDataSet(cmd, dbTran).Tables[0];
                            // Reversal lines are repriced here using OM/N1 of the current line, as
                            // in path 0, and they get the reverted kind.
                            foreach (DataRow drSon in dtSon.Rows)
                            {
                                string nnn = Convert.ToString(Convert.ToDouble(dr["OM"]) / Convert.ToDouble(dr["N1"]));

                                UpdateBillMaterialMoneyAndPrice(drSon["GUID"].ToString(), "", nnn + "*N1", "null", nnn + "*N1*" + dr["ADDEDTAX"].ToString(), nnn + "*N1-PM", nnn, dr["N0"].ToString() == "" ? @"FP0" : Convert.ToString(Convert.ToDouble(dr["OM"]) / Convert.ToDouble(dr["N0"])), @"RUBRICN1", @"RUBRICN0", @"RUBRICMONEY", 0, invoiceType, db, dbTran);

                                UpdateBillSumMoney(drSon["BILLGUID"].ToString(), db, dbTran);
                            }
                            sql = @"UPDATE WM_IOBILLDETAIL SET
                                RUBRICMONEY=(SELECT SUM(FM) FROM WM_IOBILLDETAIL WHERE 
                                RUBRICOBDID='" + dr["GUID"].ToString() + "' AND BILLGUID IN( SELECT GUID FROM WM_IOBILL WHERE STATE=" + ((int)BillState.Used) + "))" + " WHERE GUID='" + dr["GUID"].ToString() + "'";

                            cmd = db.GetSqlStringCommand(sql);
                            db.ExecuteNonQuery(cmd, dbTran);

                            sql = @"UPDATE WM_IOBILLDETAIL SET
                                RUBRICMONEY=0 WHERE RUBRICMONEY IS NULL
                                AND GUID='" + dr["GUID"].ToString() + "'";
                            cmd = db.GetSqlStringCommand(sql);
                            db.ExecuteNonQuery(cmd, dbTran);
                        }

                        // Stock is adjusted per material and warehouse by fm. On a path that skips
                        // every branch, fm stays 0.
                        Stock stock = new Stock();
                        stock.UpdateMoneyAndPrice(mGuid, whId, fm, db, dbTran);
                    }

                    dbTran.Commit();

                    // The log entry is written only after the commit succeeds. A failure during
                    // logging does not undo the already committed changes.
                    Log.Write("[WM_INVOICE]", "物资发票勾兑", Log.LogType.Net, "取消发票勾兑 [" + invoiceNo + "]");
                }
                catch (Exception err)
                {
                    result.ERROR = err.Message;
                    // Any failure rolls back every restore in the transaction, including the
                    // deleted header, and the message is returned in ERROR.
                    dbTran.Rollback();
                }
            }
            return result;
        }

        /// <summary>
        /// 删除发票
        /// </summary>
        /// <param name="invoiceNo">发票编号</param>
        /// <param name="db"></param>
        /// <param name="dbTransaction"></param>
        private void Delete(string invoiceNo, Database db, DbTransaction dbTransaction)
        {
            // Deletes the invoice header, comparing upper-cased numbers. It runs in the caller's
            // transaction, so UndoBlend's rollback can restore the row.
            string sql = "DELETE WM_INVOICE WHERE dbo.kyupper(BILLID)=" + SqlHelper.Parameter("BILLID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLID", DbType.String, invoiceNo.ToUpper());
            db.ExecuteNonQuery(cmd, dbTransaction);
        }
    }
}
