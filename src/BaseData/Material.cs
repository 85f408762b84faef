/*
 * Maintains material records in WM_MATCODE with their barcodes in WM_MATBARCODE, and builds the
 * SQL text used to list and pick materials. Edit and filter input arrives as XML read by element
 * name anywhere in the document, while Import reads a DataTable by column position. Add, Update,
 * Import and MoveMats check the target category through MaterialSort, and IsUsed decides whether a
 * material already appears in detail tables and which fields may still change. Add, Update,
 * MergeMats and MoveMats each run in one transaction and most writers report failure through
 * OperateResult.ERROR. MergeMats folds several materials into one and then recomputes the kept
 * one's CSTORAGE through UpdateStockNumber.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;

namespace Solvarix.SyncPlant.MIS.Bll.WM.BaseData
{
    /// <summary>
    /// Holds no fields. Every instance method creates its own Database from DatabaseFactory, and
    /// the helpers that take a Database and DbTransaction work on whatever the caller passes, so an
    /// instance can be created per call without any setup.
    /// </summary>
    public class Material
    {
        /// <summary>
        ///  <param name="xmlNode">当前节点点</param>
        ///  <returns>返回sql</returns>
        /// </summary>
        public static string GetQuerySqlForMng(XmlNode xmlNode)
        {
            // Each filter element is looked up with an XPath starting with //, which searches the
            // whole owner document, not only the subtree under xmlNode. All seven of these
            // elements must be present: a missing one makes SelectSingleNode return null and the
            // InnerText access throw NullReferenceException. Code, name, spec and drawing filters
            // are upper-cased here, while MATERIAL and MNEMONICCODE keep their case.
            string msid = xmlNode.SelectSingleNode("//MSID").InnerText.Trim().ToUpper();
            string mcode = xmlNode.SelectSingleNode("//MCODE").InnerText.Trim().ToUpper();
            string mname = xmlNode.SelectSingleNode("//MNAME").InnerText.Trim().ToUpper();
            string specs = xmlNode.SelectSingleNode("//SPECS").InnerText.Trim().ToUpper();
            string imagecode = xmlNode.SelectSingleNode("//IMAGECODE").InnerText.Trim().ToUpper();
            string material = xmlNode.SelectSingleNode("//MATERIAL").InnerText.Trim();
            string mnemoniccode = xmlNode.SelectSingleNode("//MNEMONICCODE").InnerText.Trim();
            // STOPFLAG is the one optional element in this method; it is kept as a node so its
            // absence can be tested instead of throwing.
            XmlNode stopflag = xmlNode.SelectSingleNode("//STOPFLAG");

            // The constant 1=1 condition lets every filter start with AND, whichever ones are
            // present. The outer joins keep materials whose category or default warehouse row is
            // missing, with MSNAME or WHNAME then NULL.
            string strSearch = "SELECT A.*,C.WHNAME,B.MSNAME FROM WM_MATCODE A "
                + "LEFT OUTER JOIN WM_MATSORT B ON( A.MSID=B.MSID) "
                + " LEFT OUTER JOIN WM_WAREHOUSE C ON( A.WHGUID=C.GUID)"
                + " WHERE 1=1 ";
            // An MSID of -1 means no category filter; any other value, including an empty one, is
            // passed to SqlLike. The category filter passes false as the first SqlLike flag while
            // every text filter passes true, so the two kinds of condition are built differently
            // by SqlHelper. An empty text filter adds nothing, so sending every text element empty
            // lists all materials of the chosen category.
            strSearch += msid == "-1" ? "" : " AND " + SqlHelper.SqlLike("A.MSID", msid, false, true);
            strSearch += mcode == "" ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", mcode, true, true);
            strSearch += mname == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", mname, true, true);
            strSearch += specs == "" ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", specs, true, true);
            strSearch += imagecode == "" ? "" : " AND " + SqlHelper.SqlLike("A.IMAGECODE", imagecode, true, true);
            strSearch += material == "" ? "" : " AND " + SqlHelper.SqlLike("A.MATERIAL", material, true, true);
            strSearch += mnemoniccode == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNEMONICCODE", mnemoniccode, true, true);
            // The stop filter is added only when the element exists and its text parses as an int;
            // an empty or non-numeric value leaves stopped and active materials both listed. The
            // parsed int is appended rather than the raw text, so for text 1 the clause becomes
            // AND A.STOPFLAG=1 and only digits and an optional sign can reach the SQL this way.
            if (stopflag != null)
            {
                string sf = stopflag.InnerText.Trim();
                int flag;
                if (!string.IsNullOrEmpty(sf) && int.TryParse(sf, out flag))
                {
                    strSearch += " AND A.STOPFLAG=" + flag;
                }
            }

            return strSearch;
        }

        /// <summary>
        ///  <param name="xmlNode">当前节点点</param>
        ///  <returns>返回sql</returns>
        /// </summary>
        public static string GetQuerySqlForSelect(XmlNode xmlNode)
        {
            // Reads the same seven required filter elements as GetQuerySqlForMng, with the same //
            // whole-document lookup and the same upper-casing, but returns a column list for
            // selection dialogs, with GUID aliased as MGUID, and always restricts the result to
            // active materials.
            string msid = xmlNode.SelectSingleNode("//MSID").InnerText.Trim().ToUpper();
            string mcode = xmlNode.SelectSingleNode("//MCODE").InnerText.Trim().ToUpper();
            string mname = xmlNode.SelectSingleNode("//MNAME").InnerText.Trim().ToUpper();
            string specs = xmlNode.SelectSingleNode("//SPECS").InnerText.Trim().ToUpper();
            string imagecode = xmlNode.SelectSingleNode("//IMAGECODE").InnerText.Trim().ToUpper();
            string material = xmlNode.SelectSingleNode("//MATERIAL").InnerText.Trim();
            string mnemoniccode = xmlNode.SelectSingleNode("//MNEMONICCODE").InnerText.Trim();
            // WHID and CSTORAGE are optional: both are tested for null before use, so a caller may
            // leave either element out.
            XmlNode whId = xmlNode.SelectSingleNode("//WHID");
            XmlNode cStorage = xmlNode.SelectSingleNode("//CSTORAGE");
            string strSearch = "SELECT A.GUID AS MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID, A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.MAINUNIT,A.ASSUNIT,A.CONV,A.MP,A.AP,A.PP,A.PRICEPLAN, A.PLANP,A.SOTCKPERIOD,A.ADDEDTAX,A.CSTORAGE,A.UBOUND,A.LSTOCKPRI,A.BATCHFLAG,A.ISCURRENTMAT";
            // With a non-empty WHID the two price subqueries average FP1 and FP0 only over that
            // warehouse's WM_MATSTOCK rows; otherwise they average over every warehouse. Both
            // averages are rounded to 10 decimals, and a material with no matching stock row gets
            // NULL. The warehouse id is placed into the SQL text with each single quote doubled,
            // so O'X is written as 'O''X'.
            if (whId != null && !string.IsNullOrEmpty(whId.InnerText))
            {
                strSearch += ",(SELECT round(AVG(B.FP1),10) FROM WM_MATSTOCK B WHERE B.WHID='" + whId.InnerText.Replace("'", "''") + "' AND B.MGUID=A.GUID) AS FP1 ";
                strSearch += ",(SELECT round(AVG(C.FP0),10) FROM WM_MATSTOCK C WHERE C.WHID='" + whId.InnerText.Replace("'", "''") + "' AND C.MGUID=A.GUID) AS FP0 ";
            }
            else
            {
                strSearch += ",(SELECT round(AVG(B.FP1),10) FROM WM_MATSTOCK B WHERE  B.MGUID=A.GUID) AS FP1 ";
                strSearch += ",(SELECT round(AVG(C.FP0),10) FROM WM_MATSTOCK C WHERE  C.MGUID=A.GUID) AS FP0 ";
            }
            // The FROM clause comes after the two subqueries because they belong to the select
            // list; appending it earlier would put them outside the column list.
            strSearch += " FROM WM_MATCODE A WHERE 1=1 ";
            strSearch += msid == "-1" ? "" : " AND " + SqlHelper.SqlLike("A.MSID", msid, false, true);
            strSearch += mcode == "" ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", mcode, true, true);
            strSearch += mname == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", mname, true, true);
            strSearch += specs == "" ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", specs, true, true);
            strSearch += imagecode == "" ? "" : " AND " + SqlHelper.SqlLike("A.IMAGECODE", imagecode, true, true);
            strSearch += material == "" ? "" : " AND " + SqlHelper.SqlLike("A.MATERIAL", material, true, true);
            strSearch += mnemoniccode == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNEMONICCODE", mnemoniccode, true, true);
            // A CSTORAGE element with text exactly 1 limits the list to materials with stock; any
            // other text, or no element, adds no stock filter. The stock is rounded to 6 decimals
            // before the comparison, so 0.0000004 counts as zero and is excluded while 0.000001 is
            // kept.
            if (cStorage != null && cStorage.InnerText == "1")
            {
                strSearch += " AND ROUND(A.CSTORAGE,6)>0 ";
            }
            // Unlike GetQuerySqlForMng, this builder always ends with the active-only condition,
            // whatever the input holds.
            strSearch += " AND A.STOPFLAG =0";
            return strSearch;
        }

        /// <summary>
        ///  <param name="xmlNode">当前节点点</param>
        ///  <returns>返回sql</returns>
        /// </summary>
        public static string GetPlanMatQuerySqlForSelect(XmlNode xmlNode)
        {
            // Reads the same seven filter elements plus a required ZERO element; all eight must
            // exist or InnerText throws. The stock price subqueries here are never narrowed to one
            // warehouse.
            string msid = xmlNode.SelectSingleNode("//MSID").InnerText.Trim().ToUpper();
            string mcode = xmlNode.SelectSingleNode("//MCODE").InnerText.Trim().ToUpper();
            string mname = xmlNode.SelectSingleNode("//MNAME").InnerText.Trim().ToUpper();
            string specs = xmlNode.SelectSingleNode("//SPECS").InnerText.Trim().ToUpper();
            string imagecode = xmlNode.SelectSingleNode("//IMAGECODE").InnerText.Trim().ToUpper();
            string material = xmlNode.SelectSingleNode("//MATERIAL").InnerText.Trim();
            string mnemoniccode = xmlNode.SelectSingleNode("//MNEMONICCODE").InnerText.Trim();
            string zero = xmlNode.SelectSingleNode("//ZERO").InnerText.Trim();

            string strSearch = "SELECT A.GUID AS MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID, A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.MAINUNIT,A.ASSUNIT,A.CONV,A.MP,A.AP,A.PP, A.PLANP,A.SOTCKPERIOD,A.ADDEDTAX,A.CSTORAGE,A.LSTOCKPRI,A.BATCHFLAG";
            strSearch += ",(SELECT round(AVG(B.FP1),10) FROM WM_MATSTOCK B WHERE  B.MGUID=A.GUID) AS FP1 ";
            strSearch += ",(SELECT round(AVG(C.FP0),10) FROM WM_MATSTOCK C WHERE  C.MGUID=A.GUID) AS FP0 ";

            strSearch += " FROM WM_MATCODE A WHERE 1=1 ";
            strSearch += msid == "-1" ? "" : " AND " + SqlHelper.SqlLike("A.MSID", msid, false, true);
            strSearch += mcode == "" ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", mcode, true, true);
            strSearch += mname == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", mname, true, true);
            strSearch += specs == "" ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", specs, true, true);
            strSearch += imagecode == "" ? "" : " AND " + SqlHelper.SqlLike("A.IMAGECODE", imagecode, true, true);
            strSearch += material == "" ? "" : " AND " + SqlHelper.SqlLike("A.MATERIAL", material, true, true);
            strSearch += mnemoniccode == "" ? "" : " AND " + SqlHelper.SqlLike("A.MNEMONICCODE", mnemoniccode, true, true);
            // ZERO equal to 0 adds no price filter; any other text, including an empty one, keeps
            // only materials whose PLANP equals 0. A NULL PLANP does not satisfy PLANP=0, so
            // materials with no plan price at all are not returned by that filter.
            strSearch += zero == "0" ? "" : " AND PLANP=0 ";
            // Only active materials with PRICEPLAN 3 are returned; 3 is the pricing method for
            // which Import requires a plan price and which MergeMats refuses to merge.
            strSearch += " AND A.STOPFLAG =0 AND PRICEPLAN=3 ";
            return strSearch;
        }

        /// <summary>
        /// 删除物料
        /// </summary>
        /// <returns>操作结果对象</returns>
        public OperateResult Delete(XmlDocument xmlDom)
        {
            // Deletes each material named by a GUID element anywhere in the document. Materials
            // that IsUsed reports are skipped and their codes gathered into one combined message
            // in ERROR, while unused ones are deleted together with their barcodes. Any exception
            // stops the loop and a message is placed in ERROR; materials handled before that point
            // stay deleted because each one commits separately.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string prompt = "";
                // SelectNodes with //GUID collects every GUID element in the document, so one call
                // can delete several materials; an empty list does nothing and returns a result
                // without ERROR.
                XmlNodeList nodeList = xmlDom.SelectNodes("//GUID");
                string strSql;
                // The delete command is built once with a GUID parameter that has no value and is
                // reused for every node; SetParameterValue fills in the current GUID before each
                // run.
                string strIns = @"DELETE FROM WM_MATCODE WHERE GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strIns);
                db.AddInParameter(cmd, "GUID", DbType.String);
                foreach (XmlNode node in nodeList)
                {
                    string guid = node.InnerText;

                    // The code is read only to name the material in the skipped-materials message.
                    // It runs outside the per-material transaction, and a GUID with no row yields
                    // null, which Convert.ToString turns into an empty string.
                    strSql = "SELECT MCODE FROM WM_MATCODE WHERE GUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmdMcode = db.GetSqlStringCommand(strSql);
                    db.AddInParameter(cmdMcode, "GUID", DbType.String, guid);
                    string mcode = Convert.ToString(db.ExecuteScalar(cmdMcode));

                    // Each material gets its own connection and transaction, so a failure on the
                    // third GUID leaves the first two deleted and committed, and the loop never
                    // reaches later GUIDs.
                    using (DbConnection connection = db.CreateConnection())
                    {
                        connection.Open();
                        DbTransaction dbTran = connection.BeginTransaction();
                        try
                        {
                            // IsUsed is checked first so that a material referenced by any of the
                            // six detail tables keeps both its row and its barcodes.
                            if (!IsUsed(guid, db, dbTran))
                            {
                                #region 删除物料

                                // Only the parameter value changes between iterations; the command
                                // object is shared, and passing dbTran ties this run to the
                                // current material's transaction.
                                db.SetParameterValue(cmd, "GUID", guid);
                                db.ExecuteNonQuery(cmd, dbTran);


                                //删除条形码
                                DeleteMaterialBarCode(guid, db, dbTran);

                                // Commit comes after both the material delete and the barcode
                                // delete, so either both take effect or neither does; the log
                                // entry is written only after the commit succeeds.
                                dbTran.Commit();
                                Log.Write("WM_MATCODE", "物料", Log.LogType.Delete, "删除物料" + guid);


                                #endregion
                            }
                            else
                            {
                                // Each skipped code is appended with a leading comma: for codes M1
                                // then M2 prompt becomes ,M1,M2, and the Substring that builds
                                // ERROR drops the first comma to give M1,M2.
                                prompt = prompt + "," + mcode;
                                // The skipped branch still commits so the transaction opened for
                                // this material is ended before its connection is disposed;
                                // nothing was written in it.
                                dbTran.Commit();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            dbTran.Rollback();
                            // The rollback undoes this material's row and barcode deletes. The new
                            // exception carries a fixed message, so the outer catch stores that
                            // text in ERROR rather than the database's own message.
                            throw new System.Exception("删除物料时出错。");
                        }
                    }
                }

                if (prompt != "")
                {
                    // ERROR is set here only when at least one material was skipped; a run in
                    // which every GUID was deleted returns a result with no ERROR.
                    result.ERROR = "物料[" + prompt.Substring(1, prompt.Length - 1) + "]已被使用，未能删除。";
                }
            }
            catch (System.Exception ex)
            {
                // Only the first failure is reported, and GUIDs after the failing one are left
                // untouched.
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 添加物料
        /// </summary>
        /// <returns>操作结果对象</returns>
        public OperateResult Add(XmlDocument xmlDom)
        {
            // Every field element read for the new material must exist in the document, even with
            // empty text. These reads sit outside the try, so a missing element makes InnerText
            // throw NullReferenceException straight to the caller before any connection is opened.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string mcode = xmlDom.SelectSingleNode("//MCODE").InnerText.Trim();
            string mname = xmlDom.SelectSingleNode("//MNAME").InnerText.Trim();
            string mnemoniccode = xmlDom.SelectSingleNode("//MNEMONICCODE").InnerText.Trim();
            string msid = xmlDom.SelectSingleNode("//MSID").InnerText.Trim();
            string specs = xmlDom.SelectSingleNode("//SPECS").InnerText.Trim();
            string material = xmlDom.SelectSingleNode("//MATERIAL").InnerText.Trim();
            string imagecode = xmlDom.SelectSingleNode("//IMAGECODE").InnerText.Trim();
            string equipname = xmlDom.SelectSingleNode("//EQUIPNAME").InnerText.Trim();
            string equipmodel = xmlDom.SelectSingleNode("//EQUIPMODEL").InnerText.Trim();
            string mainunit = xmlDom.SelectSingleNode("//MAINUNIT").InnerText.Trim();
            string assunit = xmlDom.SelectSingleNode("//ASSUNIT").InnerText.Trim();
            string ap = xmlDom.SelectSingleNode("//AP").InnerText.Trim();
            string conv = xmlDom.SelectSingleNode("//CONV").InnerText.Trim();
            string whguid = xmlDom.SelectSingleNode("//WHGUID").InnerText.Trim();
            string mabc = xmlDom.SelectSingleNode("//MABC").InnerText.Trim();
            string priceplan = xmlDom.SelectSingleNode("//PRICEPLAN").InnerText.Trim();
            string planp = xmlDom.SelectSingleNode("//PLANP").InnerText.Trim();
            string mp = xmlDom.SelectSingleNode("//MP").InnerText.Trim();
            string pp = xmlDom.SelectSingleNode("//PP").InnerText.Trim();
            string sotckperiod = xmlDom.SelectSingleNode("//SOTCKPERIOD").InnerText.Trim();
            string addedtax = xmlDom.SelectSingleNode("//ADDEDTAX").InnerText.Trim();
            string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
            string ubound = xmlDom.SelectSingleNode("//UBOUND").InnerText.Trim();
            string lbound = xmlDom.SelectSingleNode("//LBOUND").InnerText.Trim();
            string sbound = xmlDom.SelectSingleNode("//SBOUND").InnerText.Trim();
            string ctrlflag = xmlDom.SelectSingleNode("//CTRLFLAG").InnerText.Trim();
            string massflag = xmlDom.SelectSingleNode("//MASSFLAG").InnerText.Trim();
            string batchflag = xmlDom.SelectSingleNode("//BATCHFLAG").InnerText.Trim();
            string massdays = xmlDom.SelectSingleNode("//MASSDAYS").InnerText.Trim();
            string ageflag = xmlDom.SelectSingleNode("//AGEFLAG").InnerText.Trim();
            string iscurrentmat = xmlDom.SelectSingleNode("//ISCURRENTMAT").InnerText.Trim();
            string stopflag = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();
            string cf = xmlDom.SelectSingleNode("//CF").InnerText.Trim();
            string barcode = xmlDom.SelectSingleNode("//BARCODE").InnerText.Trim();

            // The updater name comes from the logged-in user's info and the stamp from the local
            // clock as text; the stamp is sent to the insert as a DateTime parameter.
            string updater = Login.UserInfo["PERSONNAME"];
            string updateStamp = DateTime.Now.ToString();

            // All checks, code generation, the insert and the barcode inserts share this one
            // transaction, so a failure at any step rolls back everything written so far.
            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();
                DbTransaction dbTran = connection.BeginTransaction();
                try
                {
                    #region 数据检测服务
                    string strCheck;
                    // The duplicate-code check runs only when the caller supplied a code; a
                    // generated code does not go through it. The stored code goes through
                    // dbo.kyupper and is compared with the upper-cased input, so ab01 is reported
                    // as a duplicate of AB01. ExecuteScalar returns null when no row matches,
                    // which Convert.ToString turns into an empty string.
                    if (!string.IsNullOrEmpty(mcode))
                    {
                        //测试物料代码是否重复
                        strCheck = "SELECT MCODE FROM WM_MATCODE WHERE dbo.kyupper(MCODE) =" + SqlHelper.Parameter("MCODE", SolvarixDB.Business);
                        DbCommand cmdCheck1 = db.GetSqlStringCommand(strCheck);
                        db.AddInParameter(cmdCheck1, "MCODE", DbType.String, mcode.ToUpper());
                        if (Convert.ToString(db.ExecuteScalar(cmdCheck1, dbTran)) != "")
                        {
                            throw new System.Exception("物料编码已存在。");
                        }
                    }
                    //检测所属分类代码是否存在
                    MaterialSort ms = new MaterialSort();
                    if (!ms.Exists(msid, db, dbTran))
                    {
                        throw new System.Exception("所属分类已不存在。");
                    }
                    if (ms.HasChildren(msid, db, dbTran) && SysConfig.Parameters.MaterialWithEndSort == 1)
                    {
                        throw new System.Exception("添加物料时必须选择最末级分类。");
                    }
                    #endregion

                    #region 检测是否有同名物料
                    // CF equal to 0 asks for a same-name check; any other value skips it. The
                    // match uses the upper-cased name and, when a spec is given, the upper-cased
                    // spec; an empty spec matches only rows whose SPECS is NULL or empty.
                    if (cf == "0")
                    {
                        strCheck = "SELECT MCODE FROM WM_MATCODE WHERE dbo.kyupper(MNAME) =" + SqlHelper.Parameter("MNAME", SolvarixDB.Business);
                        if (string.IsNullOrEmpty(specs))
                        {
                            strCheck += " AND (SPECS IS NULL OR SPECS='')";
                        }
                        else
                        {
                            strCheck += " AND dbo.kyupper(SPECS)=" + SqlHelper.Parameter("SPECS", SolvarixDB.Business);
                        }
                        DbCommand cmdCheck2 = db.GetSqlStringCommand(strCheck);
                        db.AddInParameter(cmdCheck2, "MNAME", DbType.String, mname.ToUpper());
                        if (!string.IsNullOrEmpty(specs))
                            db.AddInParameter(cmdCheck2, "SPECS", DbType.String, specs.ToUpper());
                        // ExecuteScalar yields the code of the first matching row, so with several
                        // same-name materials only one code is passed back.
                        string codes = Convert.ToString(db.ExecuteScalar(cmdCheck2, dbTran));

                        // A same-name match returns at once with the existing code in
                        // CUSTOMERINFO1, no ERROR and no GUID, so the caller can tell this outcome
                        // from both success and failure. Nothing has been written, and the
                        // transaction ends uncommitted when the connection is disposed.
                        if (!string.IsNullOrEmpty(codes))
                        {
                            result.CUSTOMERINFO1 = codes;
                            return result;
                        }
                    }
                    #endregion

                    //生成GUID
                    Guid gd = Guid.NewGuid();
                    // The N format gives 32 hex digits without hyphens, upper-cased here; the same
                    // text is stored in GUID, used as MGUID for the barcodes and returned in
                    // result.GUID.
                    string guid = gd.ToString("N").ToUpper();

                    // 生成物料代码。
                    if (string.IsNullOrEmpty(mcode))
                        mcode = GenerateCode(msid, db, dbTran);

                    // When no code was given, GenerateCode built one from the category inside this
                    // transaction. The column list and the placeholder list must stay in the same
                    // order with the same names; CSTORAGE and LSTOCKPRI always start at 0 and
                    // EQUIPGUID and EQUIPCODE are always stored as NULL for a new material.
                    string strInsSql = "INSERT INTO WM_MATCODE ("
                        + "GUID,MCODE,MNAME,MNEMONICCODE,MSID,SPECS,MATERIAL,IMAGECODE,EQUIPGUID, "
                    + " EQUIPCODE,EQUIPNAME,EQUIPMODEL,MAINUNIT,MP,ASSUNIT,AP,CONV,WHGUID,MABC,PRICEPLAN,PLANP,PP, "
                    + " SOTCKPERIOD,ADDEDTAX,REMARK,CTRLFLAG,UBOUND,LBOUND,SBOUND,CSTORAGE,LSTOCKPRI,MASSFLAG,MASSDAYS,"
                    + " BATCHFLAG,AGEFLAG,ISCURRENTMAT,STOPFLAG,UPDATER,UPDATESTAMP) VALUES("
                        + SqlHelper.Parameter("GUID", SolvarixDB.Business)
                        + "," + SqlHelper.Parameter("MCODE", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MNAME", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MSID", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("SPECS", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("EQUIPGUID", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("EQUIPCODE", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("EQUIPNAME", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("EQUIPMODEL", SolvarixDB.Business)

                    + "," + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MP", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("AP", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("CONV", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("WHGUID", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MABC", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("PRICEPLAN", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("PLANP", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("PP", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("SOTCKPERIOD", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("CTRLFLAG", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("UBOUND", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("LBOUND", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("SBOUND", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("CSTORAGE", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("LSTOCKPRI", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MASSFLAG", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("MASSDAYS", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("BATCHFLAG", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("AGEFLAG", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                    + "," + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                    + ")";
                    DbCommand cmdIns = db.GetSqlStringCommand(strInsSql);
                    db.AddInParameter(cmdIns, "GUID", DbType.String, guid);
                    db.AddInParameter(cmdIns, "MCODE", DbType.String, mcode);
                    db.AddInParameter(cmdIns, "MNAME", DbType.String, mname);
                    db.AddInParameter(cmdIns, "MNEMONICCODE", DbType.String, mnemoniccode);
                    db.AddInParameter(cmdIns, "MSID", DbType.String, msid);
                    db.AddInParameter(cmdIns, "SPECS", DbType.String, specs);
                    db.AddInParameter(cmdIns, "MATERIAL", DbType.String, material);
                    db.AddInParameter(cmdIns, "IMAGECODE", DbType.String, imagecode);
                    db.AddInParameter(cmdIns, "EQUIPGUID", DbType.String, DBNull.Value);
                    db.AddInParameter(cmdIns, "EQUIPCODE", DbType.String, DBNull.Value);
                    db.AddInParameter(cmdIns, "EQUIPNAME", DbType.String, equipname);
                    db.AddInParameter(cmdIns, "EQUIPMODEL", DbType.String, equipmodel);
                    db.AddInParameter(cmdIns, "MAINUNIT", DbType.String, mainunit);
                    // MP, PRICEPLAN, PP, CTRLFLAG and the other flag fields are passed as the raw
                    // trimmed text with an integer DbType and have no empty-to-NULL branch, so
                    // their elements are expected to carry numbers.
                    db.AddInParameter(cmdIns, "MP", DbType.Int16, mp);
                    db.AddInParameter(cmdIns, "ASSUNIT", DbType.String, assunit);
                    // Optional numeric fields follow one rule: empty text is stored as NULL,
                    // otherwise the text goes in with the stated DbType. AP, CONV, PLANP,
                    // SOTCKPERIOD, ADDEDTAX, UBOUND, LBOUND, SBOUND and MASSDAYS are handled this
                    // way.
                    if (ap == "")
                        db.AddInParameter(cmdIns, "AP", DbType.Int16, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "AP", DbType.Int16, ap);
                    if (conv == "")
                        db.AddInParameter(cmdIns, "CONV", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "CONV", DbType.Decimal, conv);
                    db.AddInParameter(cmdIns, "WHGUID", DbType.String, whguid);
                    db.AddInParameter(cmdIns, "MABC", DbType.String, mabc);
                    db.AddInParameter(cmdIns, "PRICEPLAN", DbType.Int16, priceplan);
                    if (planp == "")
                        db.AddInParameter(cmdIns, "PLANP", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "PLANP", DbType.Decimal, planp);
                    db.AddInParameter(cmdIns, "PP", DbType.Int16, pp);
                    if (sotckperiod == "")
                        db.AddInParameter(cmdIns, "SOTCKPERIOD", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "SOTCKPERIOD", DbType.Decimal, sotckperiod);
                    if (addedtax == "")
                        db.AddInParameter(cmdIns, "ADDEDTAX", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "ADDEDTAX", DbType.Decimal, addedtax);
                    db.AddInParameter(cmdIns, "REMARK", DbType.String, remark);
                    db.AddInParameter(cmdIns, "CTRLFLAG", DbType.Int16, ctrlflag);
                    if (ubound == "")
                        db.AddInParameter(cmdIns, "UBOUND", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "UBOUND", DbType.Decimal, ubound);
                    if (lbound == "")
                        db.AddInParameter(cmdIns, "LBOUND", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "LBOUND", DbType.Decimal, lbound);
                    if (sbound == "")
                        db.AddInParameter(cmdIns, "SBOUND", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "SBOUND", DbType.Decimal, sbound);
                    // A new material starts with zero current stock and zero last price; these two
                    // columns are never taken from the input.
                    db.AddInParameter(cmdIns, "CSTORAGE", DbType.Decimal, 0);
                    db.AddInParameter(cmdIns, "LSTOCKPRI", DbType.Decimal, 0);
                    db.AddInParameter(cmdIns, "MASSFLAG", DbType.Int16, massflag);
                    if (massdays == "")
                        db.AddInParameter(cmdIns, "MASSDAYS", DbType.Int16, DBNull.Value);
                    else
                        db.AddInParameter(cmdIns, "MASSDAYS", DbType.Int64, massdays);
                    db.AddInParameter(cmdIns, "BATCHFLAG", DbType.Int16, batchflag);
                    db.AddInParameter(cmdIns, "AGEFLAG", DbType.Int16, ageflag);
                    db.AddInParameter(cmdIns, "ISCURRENTMAT", DbType.Int16, iscurrentmat);
                    db.AddInParameter(cmdIns, "STOPFLAG", DbType.Int16, stopflag);
                    db.AddInParameter(cmdIns, "UPDATER", DbType.String, updater);
                    db.AddInParameter(cmdIns, "UPDATESTAMP", DbType.DateTime, updateStamp);
                    // The material row is inserted before its barcodes, in the same transaction,
                    // so the barcode rows never exist without it once committed.
                    db.ExecuteNonQuery(cmdIns, dbTran);

                    //添加物料条形码
                    if (!string.IsNullOrEmpty(barcode))
                    {
                        // BARCODE holds a comma-separated list and empty pieces are skipped, so
                        // A,,B adds A and B. Each piece goes through AddMaterialBarCode, which
                        // throws for a barcode already in use, and that exception rolls back the
                        // whole add including the material row. Two pieces differing only in case,
                        // such as A and a, also fail because the first is already inserted in this
                        // transaction when the second is checked.
                        string[] strs = barcode.Split(',');
                        for (int i = 0; i < strs.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(strs[i]))
                            {
                                AddMaterialBarCode(guid, strs[i], db, dbTran);
                            }
                        }
                    }



                    // The new GUID and the final code, generated or supplied, are returned so the
                    // caller can show and reload the saved material.
                    result.GUID = guid;
                    result.CUSTOMERINFO = mcode;

                    dbTran.Commit();

                    Log.Write("WM_MATCODE", "物料", Log.LogType.Insert, "新建物料[" + mname + "(" + mcode + ")]");
                }
                catch (System.Exception ex)
                {
                    // Any failure after the connection opened, including the validation exceptions
                    // thrown in this method, rolls back and returns its message in ERROR instead
                    // of throwing.
                    dbTran.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }


        /// <summary>
        /// 添加物料条形码
        /// </summary>
        /// <param name="mGuid">物料GUID</param>
        /// <param name="barCode">条形码</param>
        /// <param name="db">数据库对象</param>
        /// <param name="dbTrans">事务对象</param>
        private void AddMaterialBarCode(string mGuid, string barCode, Database db, DbTransaction dbTrans)
        {
            //分撇是否有重复条形码
            string strSql = "SELECT COUNT(1) FROM WM_MATBARCODE WHERE dbo.kyupper(BARCODE)=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
            // The uniqueness check covers all materials and ignores case: the stored value goes
            // through dbo.kyupper and the candidate is upper-cased, so abc is refused when ABC is
            // stored. The check and the insert both use the caller's transaction, so rows inserted
            // earlier in that transaction are counted.
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "P1", DbType.String, barCode.ToUpper());
            object count = db.ExecuteScalar(cmd, dbTrans);
            if (count != null && Convert.ToInt32(count.ToString()) > 0)
            {
                throw new System.Exception("条形码[" + barCode + "]已有物料使用，不能保存。");
            }

            // The barcode is stored with its original case; only the check uses the upper-cased
            // form.
            strSql = "INSERT INTO WM_MATBARCODE(MGUID,BARCODE) VALUES("
            + SqlHelper.Parameter("P1", SolvarixDB.Business) + "," + SqlHelper.Parameter("P2", SolvarixDB.Business) + ")";
            cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "P1", DbType.String, mGuid);
            db.AddInParameter(cmd, "P2", DbType.String, barCode);
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        ///  获取物料条形码
        /// </summary>
        /// <param name="mGuid">物料guid</param>
        /// <returns>条形码</returns>
        private string GetBarCode(string mGuid)
        {
            // Reads outside any transaction on a Database of its own and joins the material's
            // barcodes with commas, for example A1,B2, or returns an empty string when there are
            // none. No ORDER BY is given, so the order is whatever the database returns. This
            // comma format is the one Add and Update split from BARCODE.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string strSql = "SELECT BARCODE FROM WM_MATBARCODE WHERE MGUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "P1", DbType.String, mGuid);

            List<string> strList = new List<string>();
            DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                strList.Add(dr[0].ToString());
            }
            return string.Join(",", strList.ToArray());
        }

        /// <summary>
        /// 删除物料条形码
        /// </summary>
        /// <param name="mGuid">物料GUID</param>
        /// <param name="db">数据库对象</param>
        /// <param name="dbTrans">事务对象</param>
        private void DeleteMaterialBarCode(string mGuid, Database db, DbTransaction dbTrans)
        {
            // Removes every barcode of the material in the caller's transaction; Update relies on
            // it before re-adding the submitted list, and Delete on it to leave no barcode rows
            // for a deleted material.
            string strSql = "DELETE FROM WM_MATBARCODE WHERE MGUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "P1", DbType.String, mGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// 生成物料代码
        /// </summary>
        /// <param name="msid">物料分类代码</param>
        private static string GenerateCode(string msid, Database db, DbTransaction dbtrans)
        {
            // Codes are the category id followed by a five-digit serial, so the length searched
            // for is the category length plus 5: category 0102 looks for codes of length 9 that
            // pass the SqlLike filter on 0102.
            int meterialLength = Convert.ToInt16(msid.Length) + 5;
            string strCommand = "SELECT MCODE FROM WM_MATCODE WHERE "
                + SqlHelper.SqlLike("MCODE", msid, false, true)
                + " AND dbo.kylength(MCODE) =" + meterialLength + " ORDER BY MCODE DESC";
            DbCommand cmd = db.GetSqlStringCommand(strCommand);
            DataSet ds = db.ExecuteDataSet(cmd, dbtrans);
            // No matching code means the category has no serial yet, and the first code is the
            // category plus 00001, for example 010200001.
            if (Convert.ToString(ds.Tables[0].Rows.Count) == "0")
            {
                return (msid + "00001");
            }
            int max = 0;
            // Rows come sorted by code descending. With equal-length codes sharing the category
            // prefix, text order equals serial order, so the first row whose last five characters
            // parse as an int holds the highest serial and the loop stops there. Rows whose suffix
            // does not parse are passed over by the empty catch; if none parses, max stays 0 and
            // the result is again serial 00001.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                string id = Convert.ToString(dr.ItemArray[0]);
                try
                {
                    max = Convert.ToInt32(id.Substring(id.Length - 5, 5));
                    break;
                }
                catch (Exception ex)
                {

                }
            }
            // The next serial is one above the highest found: from 010200017, max is 17, becomes
            // 18, and is padded to 00018, giving 010200018.
            max++;

            string serial = max.ToString();
            if (serial.Length < 5)
                serial = serial.PadLeft(5, '0');
            // After 99999 the next serial is 100000, six digits long, which is rejected with an
            // exception instead of producing a code of the wrong length; in Add that exception
            // rolls back the whole insert.
            if (serial.Length > 5)
            {
                throw new System.Exception("物料流水号超出限定范围（0~100000）。");
            }
            return msid + serial;
        }

        /// <summary>
        /// 更新物料
        /// </summary>
        /// <returns>操作结果对象</returns>
        public OperateResult Update(XmlDocument xmlDom)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            // Reads the same field elements as Add plus GUID, all outside the try, so a missing
            // element throws to the caller rather than landing in ERROR. CF is not read, so Update
            // performs no same-name check.
            string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
            string mcode = xmlDom.SelectSingleNode("//MCODE").InnerText.Trim();
            string mname = xmlDom.SelectSingleNode("//MNAME").InnerText.Trim();
            string mnemoniccode = xmlDom.SelectSingleNode("//MNEMONICCODE").InnerText.Trim();
            string msid = xmlDom.SelectSingleNode("//MSID").InnerText.Trim();
            string specs = xmlDom.SelectSingleNode("//SPECS").InnerText.Trim();
            string material = xmlDom.SelectSingleNode("//MATERIAL").InnerText.Trim();
            string imagecode = xmlDom.SelectSingleNode("//IMAGECODE").InnerText.Trim();
            string equipname = xmlDom.SelectSingleNode("//EQUIPNAME").InnerText.Trim();
            string equipmodel = xmlDom.SelectSingleNode("//EQUIPMODEL").InnerText.Trim();
            string mainunit = xmlDom.SelectSingleNode("//MAINUNIT").InnerText.Trim();
            string assunit = xmlDom.SelectSingleNode("//ASSUNIT").InnerText.Trim();
            string ap = xmlDom.SelectSingleNode("//AP").InnerText.Trim();
            string conv = xmlDom.SelectSingleNode("//CONV").InnerText.Trim();
            string whguid = xmlDom.SelectSingleNode("//WHGUID").InnerText.Trim();
            string mabc = xmlDom.SelectSingleNode("//MABC").InnerText.Trim();
            string priceplan = xmlDom.SelectSingleNode("//PRICEPLAN").InnerText.Trim();
            string planp = xmlDom.SelectSingleNode("//PLANP").InnerText.Trim();
            string mp = xmlDom.SelectSingleNode("//MP").InnerText.Trim();
            string pp = xmlDom.SelectSingleNode("//PP").InnerText.Trim();
            string sotckperiod = xmlDom.SelectSingleNode("//SOTCKPERIOD").InnerText.Trim();
            string addedtax = xmlDom.SelectSingleNode("//ADDEDTAX").InnerText.Trim();
            string remark = xmlDom.SelectSingleNode("//REMARK").InnerText.Trim();
            string ubound = xmlDom.SelectSingleNode("//UBOUND").InnerText.Trim();
            string lbound = xmlDom.SelectSingleNode("//LBOUND").InnerText.Trim();
            string sbound = xmlDom.SelectSingleNode("//SBOUND").InnerText.Trim();
            string ctrlflag = xmlDom.SelectSingleNode("//CTRLFLAG").InnerText.Trim();
            string massflag = xmlDom.SelectSingleNode("//MASSFLAG").InnerText.Trim();
            string batchflag = xmlDom.SelectSingleNode("//BATCHFLAG").InnerText.Trim();
            string massdays = xmlDom.SelectSingleNode("//MASSDAYS").InnerText.Trim();
            string ageflag = xmlDom.SelectSingleNode("//AGEFLAG").InnerText.Trim();
            string iscurrentmat = xmlDom.SelectSingleNode("//ISCURRENTMAT").InnerText.Trim();
            string stopflag = xmlDom.SelectSingleNode("//STOPFLAG").InnerText.Trim();

            string updater = Login.UserInfo["PERSONNAME"];
            string updateStamp = DateTime.Now.ToString();

            //条形码
            string barcode = xmlDom.SelectSingleNode("//BARCODE").InnerText.Trim();

            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();
                DbTransaction dbTran = connection.BeginTransaction();
                try
                {
                    #region 检测
                    //检测修改不允许的字段
                    string strSD1 = "SELECT MCODE,MAINUNIT,ASSUNIT,CONV,PRICEPLAN,PLANP,ADDEDTAX,BATCHFLAG,ISCURRENTMAT FROM WM_MATCODE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmdSD1 = db.GetSqlStringCommand(strSD1);
                    db.AddInParameter(cmdSD1, "GUID", DbType.String, guid);
                    DataRow dr = db.ExecuteDataSet(cmdSD1).Tables[0].Rows[0];
                    // For a used material each fixed field must come back unchanged. The
                    // comparison is on text: the stored value is converted with Convert.ToString
                    // and compared with the trimmed submitted text, so the submitted form must
                    // match that conversion exactly, and the first difference stops the update
                    // with a field-specific message.
                    if (IsUsed(guid, db, dbTran))
                    {
                        if (Convert.ToString(dr.ItemArray[0]) != mcode)
                            throw new System.Exception("物料已被使用，物料编码字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[1]) != mainunit)
                            throw new System.Exception("物料已被使用，主计量单位字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[2]) != assunit)
                            throw new System.Exception("物料已被使用，辅计量单位字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[3]) != conv)
                            throw new System.Exception("物料已被使用，换算率字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[4]) != priceplan)
                            throw new System.Exception("物料已被使用，计价方式字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[5]) != planp)
                            throw new System.Exception("物料已被使用，计划价字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[6]) != addedtax)
                            throw new System.Exception("物料已被使用，税率字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[7]) != batchflag)
                            throw new System.Exception("物料已被使用，采用批次控制字段不能更新。");
                        if (Convert.ToString(dr.ItemArray[8]) != iscurrentmat)
                            throw new System.Exception("物料已被使用，通用物料字段不能更新。");
                    }

                    //测试物料代码是否重复
                    string strCheck = "SELECT MCODE FROM WM_MATCODE WHERE dbo.kyupper(MCODE) =" + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + " AND GUID <>" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmdCheck1 = db.GetSqlStringCommand(strCheck);
                    db.AddInParameter(cmdCheck1, "MCODE", DbType.String, mcode.ToUpper());
                    db.AddInParameter(cmdCheck1, "GUID", DbType.String, guid);
                    if (Convert.ToString(db.ExecuteScalar(cmdCheck1, dbTran)) != "")
                    {
                        throw new System.Exception("物料编码已存在。");
                    }
                    //检测所属分类代码是否存在
                    MaterialSort ms = new MaterialSort();
                    // Same category rule as Add: the category must exist, and with
                    // MaterialWithEndSort set to 1 it must have no children.
                    if (!ms.Exists(msid, db, dbTran))
                    {
                        throw new System.Exception("所属分类已不存在。");
                    }
                    if (ms.HasChildren(msid, db, dbTran) && SysConfig.Parameters.MaterialWithEndSort == 1)
                    {
                        throw new System.Exception("修改物料时必须选择最末级分类。");
                    }
                    #endregion

                    // Every editable column is overwritten from the input. CSTORAGE and LSTOCKPRI
                    // are not in the list, so current stock and last price keep their stored
                    // values, and EQUIPGUID and EQUIPCODE are set to NULL just as Add stores them.
                    string strUpdSql = "UPDATE  WM_MATCODE SET "
                    + " MCODE= " + SqlHelper.Parameter("MCODE", SolvarixDB.Business)
                    + ", MNAME= " + SqlHelper.Parameter("MNAME", SolvarixDB.Business)
                    + ", MNEMONICCODE= " + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                    + ", MSID= " + SqlHelper.Parameter("MSID", SolvarixDB.Business)
                    + ", SPECS= " + SqlHelper.Parameter("SPECS", SolvarixDB.Business)
                    + ", MATERIAL= " + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business)
                    + ", IMAGECODE= " + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business)
                    + ", EQUIPGUID = " + SqlHelper.Parameter("EQUIPGUID", SolvarixDB.Business)
                    + ", EQUIPCODE= " + SqlHelper.Parameter("EQUIPCODE", SolvarixDB.Business)
                    + ", EQUIPNAME= " + SqlHelper.Parameter("EQUIPNAME", SolvarixDB.Business)
                    + ", EQUIPMODEL= " + SqlHelper.Parameter("EQUIPMODEL", SolvarixDB.Business)

                    + ", MAINUNIT= " + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business)
                    + ", MP= " + SqlHelper.Parameter("MP", SolvarixDB.Business)
                    + ", ASSUNIT= " + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business)
                    + ", AP= " + SqlHelper.Parameter("AP", SolvarixDB.Business)
                    + ", CONV= " + SqlHelper.Parameter("CONV", SolvarixDB.Business)
                    + ", WHGUID= " + SqlHelper.Parameter("WHGUID", SolvarixDB.Business)
                    + ", MABC= " + SqlHelper.Parameter("MABC", SolvarixDB.Business)
                    + ", PRICEPLAN= " + SqlHelper.Parameter("PRICEPLAN", SolvarixDB.Business)
                    + ", PLANP= " + SqlHelper.Parameter("PLANP", SolvarixDB.Business)
                    + ", PP= " + SqlHelper.Parameter("PP", SolvarixDB.Business)
                    + ", SOTCKPERIOD= " + SqlHelper.Parameter("SOTCKPERIOD", SolvarixDB.Business)
                    + ", ADDEDTAX= " + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business)
                    + ", REMARK= " + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                    + ", CTRLFLAG= " + SqlHelper.Parameter("CTRLFLAG", SolvarixDB.Business)
                    + ", UBOUND= " + SqlHelper.Parameter("UBOUND", SolvarixDB.Business)
                    + ", LBOUND= " + SqlHelper.Parameter("LBOUND", SolvarixDB.Business)
                    + ", SBOUND= " + SqlHelper.Parameter("SBOUND", SolvarixDB.Business)

                    + ", MASSFLAG= " + SqlHelper.Parameter("MASSFLAG", SolvarixDB.Business)
                    + ", MASSDAYS= " + SqlHelper.Parameter("MASSDAYS", SolvarixDB.Business)
                    + ", BATCHFLAG= " + SqlHelper.Parameter("BATCHFLAG", SolvarixDB.Business)
                    + ", AGEFLAG= " + SqlHelper.Parameter("AGEFLAG", SolvarixDB.Business)
                    + ", ISCURRENTMAT= " + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business)
                    + ", STOPFLAG= " + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business)
                    + ", UPDATER= " + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                    + ", UPDATESTAMP= " + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                    + " WHERE  GUID= " + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmdUpd = db.GetSqlStringCommand(strUpdSql);
                    db.AddInParameter(cmdUpd, "GUID", DbType.String, guid);
                    db.AddInParameter(cmdUpd, "MCODE", DbType.String, mcode);
                    db.AddInParameter(cmdUpd, "MNAME", DbType.String, mname);
                    db.AddInParameter(cmdUpd, "MNEMONICCODE", DbType.String, mnemoniccode);
                    db.AddInParameter(cmdUpd, "MSID", DbType.String, msid);
                    db.AddInParameter(cmdUpd, "SPECS", DbType.String, specs);
                    db.AddInParameter(cmdUpd, "MATERIAL", DbType.String, material);
                    db.AddInParameter(cmdUpd, "IMAGECODE", DbType.String, imagecode);
                    db.AddInParameter(cmdUpd, "EQUIPGUID", DbType.String, DBNull.Value);
                    db.AddInParameter(cmdUpd, "EQUIPCODE", DbType.String, DBNull.Value);
                    db.AddInParameter(cmdUpd, "EQUIPNAME", DbType.String, equipname);
                    db.AddInParameter(cmdUpd, "EQUIPMODEL", DbType.String, equipmodel);
                    db.AddInParameter(cmdUpd, "MAINUNIT", DbType.String, mainunit);
                    db.AddInParameter(cmdUpd, "MP", DbType.Int16, mp);
                    db.AddInParameter(cmdUpd, "ASSUNIT", DbType.String, assunit);
                    if (ap == "")
                        db.AddInParameter(cmdUpd, "AP", DbType.Int16, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "AP", DbType.Int16, ap);
                    if (conv == "")
                        db.AddInParameter(cmdUpd, "CONV", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "CONV", DbType.Decimal, conv);
                    db.AddInParameter(cmdUpd, "WHGUID", DbType.String, whguid);
                    db.AddInParameter(cmdUpd, "MABC", DbType.String, mabc);
                    db.AddInParameter(cmdUpd, "PRICEPLAN", DbType.Int16, priceplan);
                    if (planp == "")
                        db.AddInParameter(cmdUpd, "PLANP", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "PLANP", DbType.Decimal, planp);
                    db.AddInParameter(cmdUpd, "PP", DbType.Int16, pp);
                    if (sotckperiod == "")
                        db.AddInParameter(cmdUpd, "SOTCKPERIOD", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "SOTCKPERIOD", DbType.Decimal, sotckperiod);
                    if (addedtax == "")
                        db.AddInParameter(cmdUpd, "ADDEDTAX", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "ADDEDTAX", DbType.Decimal, addedtax);
                    db.AddInParameter(cmdUpd, "REMARK", DbType.String, remark);
                    db.AddInParameter(cmdUpd, "CTRLFLAG", DbType.Int16, ctrlflag);
                    if (ubound == "")
                        db.AddInParameter(cmdUpd, "UBOUND", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "UBOUND", DbType.Decimal, ubound);
                    if (lbound == "")
                        db.AddInParameter(cmdUpd, "LBOUND", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "LBOUND", DbType.Decimal, lbound);
                    if (sbound == "")
                        db.AddInParameter(cmdUpd, "SBOUND", DbType.Decimal, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "SBOUND", DbType.Decimal, sbound);
                    db.AddInParameter(cmdUpd, "MASSFLAG", DbType.Int16, massflag);
                    if (massdays == "")
                        db.AddInParameter(cmdUpd, "MASSDAYS", DbType.Int16, DBNull.Value);
                    else
                        db.AddInParameter(cmdUpd, "MASSDAYS", DbType.Int64, massdays);
                    db.AddInParameter(cmdUpd, "BATCHFLAG", DbType.Int16, batchflag);
                    db.AddInParameter(cmdUpd, "AGEFLAG", DbType.Int16, ageflag);
                    db.AddInParameter(cmdUpd, "ISCURRENTMAT", DbType.Int16, iscurrentmat);
                    db.AddInParameter(cmdUpd, "STOPFLAG", DbType.Int16, stopflag);
                    db.AddInParameter(cmdUpd, "UPDATER", DbType.String, updater);
                    db.AddInParameter(cmdUpd, "UPDATESTAMP", DbType.DateTime, updateStamp);
                    // Barcodes are replaced, not merged: all existing rows are deleted first and
                    // the submitted list re-added, so a barcode kept from before passes the in-use
                    // check in AddMaterialBarCode because its old row is already gone in this
                    // transaction. An empty BARCODE therefore clears all of the material's
                    // barcodes.
                    db.ExecuteNonQuery(cmdUpd, dbTran);

                    //更新物料条形码 先删除后添加
                    DeleteMaterialBarCode(guid, db, dbTran);
                    //添加物料条形码
                    if (!string.IsNullOrEmpty(barcode))
                    {
                        string[] strs = barcode.Split(',');
                        for (int i = 0; i < strs.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(strs[i]))
                            {
                                AddMaterialBarCode(guid, strs[i], db, dbTran);
                            }
                        }
                    }

                    result.GUID = guid;
                    result.CUSTOMERINFO = mcode;

                    // The commit covers the field update and the barcode replacement together; the
                    // log entry follows only a successful commit.
                    dbTran.Commit();
                    Log.Write("WM_MATCODE", "物料", Log.LogType.Update, "修改物料[" + mname + "(" + mcode + ")]");
                }
                catch (System.Exception ex)
                {
                    dbTran.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// 获得物料
        /// </summary>
        /// <returns>操作结果对象</returns>
        public OperateResult Get(XmlDocument xmlDom)
        {
            // Loads the material named by the GUID element through Get(string) and adds in
            // CUSTOMERINFO1 whether it is in use, 1 or 0, which a caller can use to lock the
            // fields Update refuses to change. The connection and transaction opened here are
            // handed only to IsUsed and are never committed; nothing is written.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();
                DbTransaction dbTran = connection.BeginTransaction();

                string guid = xmlDom.SelectSingleNode("//GUID").InnerText.Trim();
                // This replaces the result created at the start, so XML, the barcode list and any
                // ERROR all come from Get(string).
                result = Get(guid);

                // 判断是否已被使用
                result.CUSTOMERINFO1 = IsUsed(guid, db, dbTran) ? "1" : "0";

                return result;
            }
        }

        /// <summary>
        /// 获得物料
        /// </summary>
        /// <returns>操作结果对象</returns>
        public OperateResult Get(string guid)
        {
            // Returns the full WM_MATCODE row as XML and the material's barcodes as a
            // comma-separated list in CUSTOMERINFO. An unknown GUID is not an error: the query
            // returns no rows and the barcode list is empty. Database failures are returned in
            // ERROR.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                string strSql = "SELECT * FROM WM_MATCODE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "GUID", DbType.String, guid);
                // The DataSet is turned into XML by DataSetCast.DataSetToXml with the R argument,
                // the same call GetByBarCode and GetLowStock use for their results.
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");

                result.CUSTOMERINFO = GetBarCode(guid);
            }
            catch (System.Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }



        /// <summary>
        /// 根据物料条形码查询物料
        /// </summary>
        /// <param name="xmlDoc">参数XmlDocument</param>
        /// <returns>操作结果</returns>
        public OperateResult GetByBarCode(XmlDocument xmlDoc)
        {
            // Finds active materials by one or more barcodes and returns the same column set as
            // GetQuerySqlForSelect, including the warehouse-scoped or overall average price
            // columns.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // BARCODE is required and throws when missing, which the catch turns into ERROR;
                // WHID is optional and tested for null.
                string barCode = xmlDoc.SelectSingleNode("//BARCODE").InnerText.Trim();
                XmlNode whId = xmlDoc.SelectSingleNode("//WHID");
                string strSql = "SELECT A.GUID AS MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID, A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.MAINUNIT,A.ASSUNIT,A.CONV,A.MP,A.AP,A.PP,A.PRICEPLAN, A.PLANP,A.SOTCKPERIOD,A.ADDEDTAX,A.CSTORAGE,A.UBOUND,A.LSTOCKPRI,A.BATCHFLAG,A.ISCURRENTMAT";
                if (whId != null && !string.IsNullOrEmpty(whId.InnerText))
                {
                    strSql += ",(SELECT round(AVG(B.FP1),10) FROM WM_MATSTOCK B WHERE B.WHID='" + whId.InnerText.Replace("'", "''") + "' AND B.MGUID=A.GUID) AS FP1 ";
                    strSql += ",(SELECT round(AVG(C.FP0),10) FROM WM_MATSTOCK C WHERE C.WHID='" + whId.InnerText.Replace("'", "''") + "' AND C.MGUID=A.GUID) AS FP0 ";
                }
                else
                {
                    strSql += ",(SELECT round(AVG(B.FP1),10) FROM WM_MATSTOCK B WHERE  B.MGUID=A.GUID) AS FP1 ";
                    strSql += ",(SELECT round(AVG(C.FP0),10) FROM WM_MATSTOCK C WHERE  C.MGUID=A.GUID) AS FP0 ";
                }
                strSql += " FROM WM_MATCODE A WHERE 1=1 ";
                // BARCODE may hold a comma-separated list, turned into a quoted IN list: A1,B2
                // becomes IN('A1','B2'). Quotes are doubled before the commas are replaced, and
                // spaces next to commas are kept, so A1, B2 looks for ' B2'. The match is on the
                // stored text as is, without the dbo.kyupper step the in-use check applies.
                strSql += " AND A.GUID IN (SELECT D.MGUID FROM WM_MATBARCODE D WHERE D.BARCODE IN('" + barCode.Replace("'", "''").Replace(",", "','") + "'))";
                strSql += " AND A.STOPFLAG =0";

                DbCommand cmd = db.GetSqlStringCommand(strSql);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (System.Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }



        /// <summary>
        /// 查询物料是否被使用
        /// </summary>
        /// <param name="guid">物料guid</param>
        /// <param name="db">数据库对象</param>
        /// <param name="dbtrans">事务对象</param>
        /// <returns>是否被使用</returns>
        public bool IsUsed(string guid, Database db, DbTransaction dbtrans)
        {
            // A material counts as used when any of these six detail tables holds a row with its
            // GUID in MGUID. The loop bound of 6 matches the list length, so a table added to the
            // list needs the bound raised as well.
            List<string> strList = new List<string>();
            strList.Add("WM_PRICEADJUSTDETAIL");
            strList.Add("WM_IOBILLDETAIL");
            strList.Add("WM_REQUIREMENTDETAIL");
            strList.Add("WM_PURCHASEORDERDETAIL");
            strList.Add("WM_ARRIVALORDERDETAIL");
            strList.Add("WM_REQUISITIONDETAIL");

            string strSql = "";
            for (int i = 0; i < 6; i++)
            {
                strSql = "SELECT 1 FROM " + strList[i] + " WHERE MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                db.AddInParameter(cmd, "MGUID", DbType.String, guid);
                // ExecuteScalar returns the 1 from the first matching row or null when none, which
                // Convert.ToString turns into an empty string; the first table with a row ends the
                // search with true, and false means none of the six holds one.
                if (Convert.ToString(db.ExecuteScalar(cmd)) != "")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 检测是否设置了计划成本法物料的单价
        /// </summary>
        /// <param name="db">数据库对象</param>
        /// <param name="dbtrans">事务对象</param>
        /// <returns>是否设置了计划单价</returns>
        public static bool PlanPriceSetted(Database db, DbTransaction dbtrans)
        {
            // Returns true only when no material with PRICEPLAN 3 has a PLANP of 0 or NULL; a
            // single such material makes it false. Any database error is replaced by an exception
            // with a fixed message.
            try
            {
                string strSql = "SELECT * FROM WM_MATCODE WHERE PRICEPLAN=3 AND (PLANP=0 OR PLANP IS NULL)";
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                if (Convert.ToString(db.ExecuteScalar(cmd)) == "")
                    return true;
                return false;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("检测所有计划价的物料是否设置了计划单价时出错。");
            }
        }

        /// <summary>
        ///  获得某物料分类下的物料
        /// </summary>
        /// <param name="xmlDom">操作参数实体</param>
        /// <returns>操作结果实体</returns>
        public OperateResult GetLowStock(XmlDocument xmlDom)
        {
            // Lists active materials with stock control on, CTRLFLAG 1, whose current stock is
            // below a non-negative lower limit, with RN giving the shortfall: LBOUND 50 and
            // CSTORAGE 12 give RN 38. Every filter element is optional and skipped when missing or
            // empty.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode msid = xmlDom.SelectSingleNode("//MSID");
                XmlNode mcode = xmlDom.SelectSingleNode("//MCODE");
                XmlNode mname = xmlDom.SelectSingleNode("//MNAME");
                XmlNode specs = xmlDom.SelectSingleNode("//SPECS");
                XmlNode imagecode = xmlDom.SelectSingleNode("//IMAGECODE");
                XmlNode mnemoniccode = xmlDom.SelectSingleNode("//MNEMONICCODE");

                // MSID may hold a comma-separated list of categories. The whole text is trimmed
                // once before splitting, so spaces after the commas stay on the pieces.
                string[] msidList = new string[0];
                if (msid != null && !string.IsNullOrEmpty(msid.InnerText))
                {
                    msidList = msid.InnerText.Trim().Split(',');
                }

                string strSql = "SELECT GUID AS MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,MAINUNIT,ASSUNIT,CONV,MP,AP,PP,PLANP,SOTCKPERIOD,ADDEDTAX,CSTORAGE,LSTOCKPRI,LBOUND-CSTORAGE AS RN,LBOUND,UBOUND,ISCURRENTMAT FROM WM_MATCODE "
                + " WHERE STOPFLAG=0 AND CTRLFLAG=1 AND LBOUND>=0 AND CSTORAGE<LBOUND ";
                // These text filters are passed to SqlLike without upper-casing, unlike the query
                // builders at the top of the class.
                strSql += (mcode == null || string.IsNullOrEmpty(mcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("MCODE", mcode.InnerText.Trim(), true, true);
                strSql += (mname == null || string.IsNullOrEmpty(mname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("MNAME", mname.InnerText.Trim(), true, true);
                strSql += (specs == null || string.IsNullOrEmpty(specs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("SPECS", specs.InnerText.Trim(), true, true);
                strSql += (imagecode == null || string.IsNullOrEmpty(imagecode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("IMAGECODE", imagecode.InnerText.Trim(), true, true);
                strSql += (mnemoniccode == null || string.IsNullOrEmpty(mnemoniccode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("MNEMONICCODE", mnemoniccode.InnerText.Trim(), true, true);

                if (msidList.Length > 0)
                {
                    // The category conditions are ORed inside a group seeded with 1<>1, so each
                    // piece can be added as OR without a special first case: 01,02 gives AND(1<>1
                    // OR the 01 condition OR the 02 condition). Empty pieces add nothing, so an
                    // MSID of only commas yields AND(1<>1 ) and no rows.
                    strSql += " AND(1<>1 ";
                    for (int i = 0; i < msidList.Length; i++)
                    {
                        strSql += msidList[i] == "" ? "" : " OR " + SqlHelper.SqlLike("MSID", msidList[i], false, true);
                    }
                    strSql += " ) ";
                }

                DbCommand cmd = db.GetSqlStringCommand(strSql);
                result.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");

            }
            catch (System.Exception ex)
            {
                result.ERROR = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="msid">物料分类编码</param>
        /// <param name="repeatHandle">重复处理方式 0跳过 1覆盖</param>
        /// <param name="dt">导入数据</param>
        /// <param name="logInfo">日志</param>
        public static OperateResult Import(string msid, int repeatHandle, DataTable dt, out string logInfo)
        {
            // Imports material rows from a DataTable into category msid. Titles must match in
            // order, the category must pass the same check as Add, and each row is then validated
            // and inserted or, when its code exists, skipped for repeatHandle 0 or updated for any
            // other value. Row problems are collected in the log text and counted; only errors
            // outside the row handling go to op.ERROR. Rows are written without a transaction, so
            // each successful row stays even when a later one fails.
            OperateResult op = new OperateResult();
            StringBuilder errMsg = new StringBuilder();
            DateTime dtStartTime = DateTime.Now;
            // total, success and error count rows: each row that is handled adds one to total and
            // one to either success or error.
            int total = 0;
            int success = 0;
            int error = 0;

            try
            {
                #region 检测标题
                // The 33 titles fix the meaning of every column index used in the checks, for
                // example 0 is the code, 10 the main unit, 17 the pricing method, 23 the stock
                // control flag and 32 the stop flag.
                List<string> lstTitle = new List<string>();
                lstTitle.Add("物料编码");
                lstTitle.Add("物料名称");
                lstTitle.Add("助记码");
                lstTitle.Add("规格型号");
                lstTitle.Add("材质");
                lstTitle.Add("图号");
                lstTitle.Add("主设备GUID");
                lstTitle.Add("主设备编码");
                lstTitle.Add("主设备名称");
                lstTitle.Add("主设备型号");
                lstTitle.Add("主计量单位");
                lstTitle.Add("主计量单位显示精度");
                lstTitle.Add("辅助计量单位");
                lstTitle.Add("辅助计量单位显示精度");
                lstTitle.Add("换算率");
                lstTitle.Add("默认仓库/库位");
                lstTitle.Add("ABC分类");
                lstTitle.Add("物料计价方法");
                lstTitle.Add("当前计划价");
                lstTitle.Add("单价显示精度");
                lstTitle.Add("采购周期");
                lstTitle.Add("税率");
                lstTitle.Add("备注");
                lstTitle.Add("是否控制库存");
                lstTitle.Add("库存上限");
                lstTitle.Add("库存下限");
                lstTitle.Add("安全库存量");
                lstTitle.Add("是否采用保质期管理");
                lstTitle.Add("保质期天数");
                lstTitle.Add("是否采用批次管理");
                lstTitle.Add("是否采用库龄管理");
                lstTitle.Add("是否通用物料");
                lstTitle.Add("是否停用");

                for (int j = 0; j < lstTitle.Count; j++)
                {
                    // Only the first 33 columns are compared, by position; extra columns after
                    // them are ignored, and a table with fewer columns throws on the index, which
                    // ends the import with that message in op.ERROR.
                    if (lstTitle[j].ToString() != dt.Columns[j].ToString())
                    {
                        throw new Exception("工作表的第一行标题必须按照【" + string.Join(",", lstTitle.ToArray()) + "】的顺序输入");
                    }
                }
                #endregion

                #region 判断所属物料分类是否有效
                // The category is checked once for the whole file. This connection and transaction
                // exist only for MaterialSort's checks and are not committed; a failed check ends
                // the import before any row is read.
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conLog = db.CreateConnection())
                {
                    conLog.Open();
                    DbTransaction tranLog = conLog.BeginTransaction();

                    MaterialSort ms = new MaterialSort();
                    if (!ms.Exists(msid, db, tranLog))
                    {
                        throw new System.Exception("所属分类已不存在。");
                    }
                    if (ms.HasChildren(msid, db, tranLog) && SysConfig.Parameters.MaterialWithEndSort == 1)
                    {
                        throw new System.Exception("导入物料时必须选择最末级分类。");
                    }
                } 
                #endregion

                #region 检测每一行的内容
                //获取所有的物料编码
                string strSql = "SELECT dbo.kyupper(MCODE) AS MCODE FROM  WM_MATCODE";
                DbCommand cmd = db.GetSqlStringCommand(strSql);
                DataTable dtTemp = db.ExecuteDataSet(cmd).Tables[0];

                // Codes imported earlier in this run are added to this list, so a code that
                // appears twice in the file is treated as existing on its second occurrence:
                // skipped when repeatHandle is 0, otherwise applied as an update.
                List<string> lstTempMCode = new List<string>();//检测重复用

                foreach (DataRow dr in dt.Rows)
                {
                    // The required-field checks form one if-else chain: the first failing column
                    // produces one message and the row counts as an error, and later checks are
                    // not run for it. Row numbers in messages are total+1, counting data rows from
                    // 1 without the title row.
                    if ((dr[0] == System.DBNull.Value || string.IsNullOrEmpty(dr[0].ToString().Trim())))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[0].ToString() + "]列不能为空\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[1] == System.DBNull.Value || string.IsNullOrEmpty(dr[1].ToString().Trim())))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[1].ToString() + "]列不能为空\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[10] == System.DBNull.Value || string.IsNullOrEmpty(dr[10].ToString().Trim())))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[10].ToString() + "]列不能为空\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[11] == System.DBNull.Value || string.IsNullOrEmpty(dr[11].ToString().Trim())))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[11].ToString() + "]列不能为空\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[16] == System.DBNull.Value || string.IsNullOrEmpty(dr[16].ToString().Trim()) || (dr[16].ToString() != "A" && dr[16].ToString() != "B" && dr[16].ToString() != "C")))
                    {
                        // The ABC class must be exactly A, B or C. The emptiness test trims, but
                        // the membership test does not, so a cell holding a space before A fails.
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[16].ToString() + "]列必须输入A/B/C\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[17] == System.DBNull.Value || string.IsNullOrEmpty(dr[17].ToString().Trim()) || (dr[17].ToString() != "1" && dr[17].ToString() != "2" && dr[17].ToString() != "3")))
                    {
                        // The pricing method must be exactly 1, 2 or 3; the later cross-field
                        // check requires a plan price when it is 3.
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[17].ToString() + "]列必须输入1/2/3\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[19] == System.DBNull.Value || string.IsNullOrEmpty(dr[19].ToString().Trim())))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[19].ToString() + "]列不能为空\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[21] == System.DBNull.Value || string.IsNullOrEmpty(dr[21].ToString().Trim())))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[21].ToString() + "]列不能为空\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[23] == System.DBNull.Value || string.IsNullOrEmpty(dr[23].ToString().Trim()) || (dr[23].ToString() != "0" && dr[23].ToString() != "1")))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[23].ToString() + "]列必须输入0/1\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[27] == System.DBNull.Value || string.IsNullOrEmpty(dr[27].ToString().Trim()) || (dr[27].ToString() != "0" && dr[27].ToString() != "1")))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[27].ToString() + "]列输入0/1\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[29].ToString() != "0" && dr[29].ToString() != "1"))
                    {
                        // Columns 29 to 32 have no DBNull test; DBNull.ToString gives an empty
                        // string, which fails the 0/1 test, so an empty cell is reported the same
                        // way as a wrong value.
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[29].ToString() + "]列输入0/1\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[30].ToString() != "0" && dr[30].ToString() != "1"))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[30].ToString() + "]列输入0/1\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[31].ToString() != "0" && dr[31].ToString() != "1"))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[31].ToString() + "]列输入0/1\r\n");
                        error++;
                        total++;
                    }
                    else if ((dr[32].ToString() != "0" && dr[32].ToString() != "1"))
                    {
                        errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[32].ToString() + "]列输入0/1\r\n");
                        error++;
                        total++;
                    }
                    else
                    {
                        //辅计量单位不为空时,辅显示精度和换算率不能为空
                        if (!string.IsNullOrEmpty(dr[12].ToString()))
                        {
                            // The cross-field and numeric checks that follow each end the row with
                            // continue after counting an error, so at most one message is written
                            // per row. An auxiliary unit needs both its display precision and its
                            // conversion rate.
                            if (string.IsNullOrEmpty(dr[13].ToString()) || string.IsNullOrEmpty(dr[14].ToString()))
                            {
                                errMsg.Append("第" + (total + 1) + "行辅助计量单位不为空时,辅显示精度和换算率不能为空\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //计价方法采用计划成本法时计划价必须输入
                        if (dr[17].ToString() == "3" && string.IsNullOrEmpty(dr[18].ToString()))
                        {
                            // Pricing method 3 needs a plan price; for methods 1 and 2 the price
                            // cell may be empty.
                            errMsg.Append("第" + (total + 1) + "行计价方法采用计划成本法时计划价必须输入\r\n");
                            error++;
                            total++;
                            continue;
                        }
                        //控制物料库存选中时，上限、下限至少输入一个
                        if (dr[23].ToString() == "1" && string.IsNullOrEmpty(dr[24].ToString()) && string.IsNullOrEmpty(dr[25].ToString()))
                        {
                            // With stock control on, at least one of the upper and lower limit
                            // must be given: both empty is rejected, either one alone is accepted.
                            errMsg.Append("第" + (total + 1) + "行控制物料库存选中时，上限、下限至少输入一个\r\n");
                            error++;
                            total++;
                            continue;
                        }
                        //采用保质期管理选中时，必须输入天数
                        if (dr[27].ToString() == "1" && string.IsNullOrEmpty(dr[28].ToString()))
                        {
                            errMsg.Append("第" + (total + 1) + "行采用保质期管理选中时，必须输入天数\r\n");
                            error++;
                            total++;
                            continue;
                        }
                        //主计量单位显示精度为非负整数且不大于18
                        if (!string.IsNullOrEmpty(dr[11].ToString()))
                        {
                            int t1;
                            // Display precisions must parse as int and lie from 0 to 18: 2 passes,
                            // while 19 and 2.5 fail.
                            if (!int.TryParse(dr[11].ToString(), out t1) || t1 < 0 || t1 > 18)
                            {
                                errMsg.Append("第" + (total + 1) + "行主计量单位显示精度为非负整数且不大于18\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //辅计量单位显示精度为非负整数且不大于18
                        if (!string.IsNullOrEmpty(dr[13].ToString()))
                        {
                            int t1;
                            if (!int.TryParse(dr[13].ToString(), out t1) || t1 < 0 || t1 > 18)
                            {
                                errMsg.Append("第" + (total + 1) + "行辅计量单位显示精度为非负整数且不大于18\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //换算率必须为正浮点数
                        if (!string.IsNullOrEmpty(dr[14].ToString()))
                        {
                            double t1;
                            // The conversion rate must parse as a double above zero, so 0 and -1
                            // fail while 0.5 passes.
                            if (!double.TryParse(dr[14].ToString(), out t1) || t1 <= 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行换算率必须为正浮点数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //计划价必须为正浮点数
                        if (!string.IsNullOrEmpty(dr[18].ToString()))
                        {
                            double t1;
                            if (!double.TryParse(dr[18].ToString(), out t1) || t1 <= 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行计划价必须为正浮点数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //单价显示精度为非负整数且不大于18
                        if (!string.IsNullOrEmpty(dr[19].ToString()))
                        {
                            int t1;
                            if (!int.TryParse(dr[19].ToString(), out t1) || t1 < 0 || t1 > 18)
                            {
                                errMsg.Append("第" + (total + 1) + "行单价显示精度为非负整数且不大于18\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //采购周期必须为正浮点数
                        if (!string.IsNullOrEmpty(dr[20].ToString()))
                        {
                            double t1;
                            if (!double.TryParse(dr[20].ToString(), out t1) || t1 <= 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行采购周期必须为正浮点数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //税率必须为浮点数
                        if (!string.IsNullOrEmpty(dr[21].ToString()))
                        {
                            double t1;
                            // The tax rate may be zero but not negative.
                            if (!double.TryParse(dr[21].ToString(), out t1) || t1 < 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行税率必须为浮点数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }
                        //库存上限必须为正浮点数
                        double ubound = 0;
                        if (!string.IsNullOrEmpty(dr[24].ToString()))
                        {
                            if (!double.TryParse(dr[24].ToString(), out ubound) || ubound <= 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行库存上限必须为正浮点数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }

                        //库存下限必须为非负浮点数
                        double lbound = 0;
                        if (!string.IsNullOrEmpty(dr[25].ToString()))
                        {
                            if (!double.TryParse(dr[25].ToString(), out lbound) || lbound < 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行库存上限必须为非负浮点数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }

                        //安全库存必须为非负浮点数
                        double sbound = 0;
                        if (!string.IsNullOrEmpty(dr[26].ToString()))
                        {
                            if (!double.TryParse(dr[26].ToString(), out sbound) || sbound < 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行安全库存必须为非负浮点数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }

                        //保质期天数必须为大于0的正整数
                        if (!string.IsNullOrEmpty(dr[28].ToString()))
                        {
                            int massdays = 0;
                            if (!int.TryParse(dr[28].ToString(), out massdays) || massdays <= 0)
                            {
                                errMsg.Append("第" + (total + 1) + "行保值期天数必须为正整数\r\n");
                                error++;
                                total++;
                                continue;
                            }
                        }

                        //库存上限不能小于库存下限
                        if (!string.IsNullOrEmpty(dr[24].ToString()) && ubound < lbound)
                        {
                            // The upper limit must not be below the lower limit, but only when an
                            // upper limit was given: upper 10 with lower 20 is rejected, while an
                            // empty upper with lower 20 passes because the check is skipped.
                            errMsg.Append("第" + (total + 1) + "行库存上限不能小于库存下限\r\n");
                            error++;
                            total++;
                            continue;
                        }

                        try
                        {
                            // The code is matched in upper case against the snapshot through
                            // DataTable.Select, whose filter holds the code inside single quotes,
                            // and against the codes imported earlier in this run.
                            string strFilter1 = "MCODE='" + dr[0].ToString().ToUpper() + "'";

                            if (dtTemp.Select(strFilter1).Count() > 0 || lstTempMCode.Contains(dr[0].ToString().ToUpper()))//存在指定编码物料
                            {
                                if (repeatHandle == 0)
                                {
                                    // Skipped duplicates count as errors, not successes, and their
                                    // code is not added to the run list.
                                    errMsg.Append("第" + (total + 1) + "行[" + dt.Columns[0].ToString() + "]列的值已存在，被跳过\r\n");
                                    error++;
                                    total++;
                                    continue;
                                }
                                else//修改
                                {
                                    //修改物料
                                    #region 检测

                                    //检测修改不允许的字段
                                    using (DbConnection connection = db.CreateConnection())
                                    {
                                        // This connection and transaction exist for the IsUsed
                                        // call only; the read of the existing row and the update
                                        // that follows do not use them.
                                        connection.Open();
                                        DbTransaction dbTran = connection.BeginTransaction();
                                        string strSD1 = "SELECT GUID,MAINUNIT,ASSUNIT,CONV,PRICEPLAN,PLANP,ADDEDTAX,BATCHFLAG,ISCURRENTMAT FROM WM_MATCODE WHERE dbo.kyupper(MCODE)=" + SqlHelper.Parameter("MCODE", SolvarixDB.Business);
                                        DbCommand cmdSD1 = db.GetSqlStringCommand(strSD1);
                                        db.AddInParameter(cmdSD1, "MCODE", DbType.String, dr[0].ToString().ToUpper());
                                        // The existing row is located by upper-cased code, and its
                                        // GUID in column 0 is what IsUsed is given.
                                        DataRow drSD1 = db.ExecuteDataSet(cmdSD1).Tables[0].Rows[0];

                                        // A fresh instance is needed because Import is static
                                        // while IsUsed is an instance method.
                                        Material material = new Material();
                                        if (material.IsUsed(drSD1[0].ToString(), db, dbTran))
                                        {
                                            // For a used material the eight fixed fields are
                                            // compared as text with the cells of the row, as
                                            // Update does; a mismatch counts the row as an error
                                            // and moves on to the next row. The code itself is not
                                            // compared because it is the match key.
                                            if (Convert.ToString(drSD1.ItemArray[1]) != dr[10].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，主计量单位字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                            if (Convert.ToString(drSD1.ItemArray[2]) != dr[12].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，辅计量单位字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                            if (Convert.ToString(drSD1.ItemArray[3]) != dr[14].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，换算率字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                            if (Convert.ToString(drSD1.ItemArray[4]) != dr[17].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，计价方式字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                            if (Convert.ToString(drSD1.ItemArray[5]) != dr[18].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，计划价字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                            if (Convert.ToString(drSD1.ItemArray[6]) != dr[21].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，税率字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                            if (Convert.ToString(drSD1.ItemArray[7]) != dr[29].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，采用批次控制字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                            if (Convert.ToString(drSD1.ItemArray[8]) != dr[31].ToString())
                                            {
                                                errMsg.Append("第" + (total + 1) + "行物料已被使用，通用物料字段不能更新\r\n");
                                                error++;
                                                total++;
                                                continue;
                                            }
                                        }
                                    }

                                    #endregion

                                    // The update is keyed on the upper-cased code and never
                                    // changes MCODE. The category is always set to the import's
                                    // msid, which moves an existing material into that category.
                                    // It runs without a transaction, so it commits on its own.
                                    string strUpdSql = "UPDATE  WM_MATCODE SET "
                                    + " MNAME= " + SqlHelper.Parameter("MNAME", SolvarixDB.Business)
                                    + ", MNEMONICCODE= " + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                                    + ", MSID= " + SqlHelper.Parameter("MSID", SolvarixDB.Business)
                                    + ", SPECS= " + SqlHelper.Parameter("SPECS", SolvarixDB.Business)
                                    + ", MATERIAL= " + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business)
                                    + ", IMAGECODE= " + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business)
                                    + ", EQUIPGUID = " + SqlHelper.Parameter("EQUIPGUID", SolvarixDB.Business)
                                    + ", EQUIPCODE= " + SqlHelper.Parameter("EQUIPCODE", SolvarixDB.Business)
                                    + ", EQUIPNAME= " + SqlHelper.Parameter("EQUIPNAME", SolvarixDB.Business)
                                    + ", EQUIPMODEL= " + SqlHelper.Parameter("EQUIPMODEL", SolvarixDB.Business)

                                    + ", MAINUNIT= " + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business)
                                    + ", MP= " + SqlHelper.Parameter("MP", SolvarixDB.Business)
                                    + ", ASSUNIT= " + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business)
                                    + ", AP= " + SqlHelper.Parameter("AP", SolvarixDB.Business)
                                    + ", CONV= " + SqlHelper.Parameter("CONV", SolvarixDB.Business)
                                    + ", WHGUID= " + SqlHelper.Parameter("WHGUID", SolvarixDB.Business)
                                    + ", MABC= " + SqlHelper.Parameter("MABC", SolvarixDB.Business)
                                    + ", PRICEPLAN= " + SqlHelper.Parameter("PRICEPLAN", SolvarixDB.Business)
                                    + ", PLANP= " + SqlHelper.Parameter("PLANP", SolvarixDB.Business)
                                    + ", PP= " + SqlHelper.Parameter("PP", SolvarixDB.Business)
                                    + ", SOTCKPERIOD= " + SqlHelper.Parameter("SOTCKPERIOD", SolvarixDB.Business)
                                    + ", ADDEDTAX= " + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business)
                                    + ", REMARK= " + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                    + ", CTRLFLAG= " + SqlHelper.Parameter("CTRLFLAG", SolvarixDB.Business)
                                    + ", UBOUND= " + SqlHelper.Parameter("UBOUND", SolvarixDB.Business)
                                    + ", LBOUND= " + SqlHelper.Parameter("LBOUND", SolvarixDB.Business)
                                    + ", SBOUND= " + SqlHelper.Parameter("SBOUND", SolvarixDB.Business)
                                    + ", MASSFLAG= " + SqlHelper.Parameter("MASSFLAG", SolvarixDB.Business)
                                    + ", MASSDAYS= " + SqlHelper.Parameter("MASSDAYS", SolvarixDB.Business)
                                    + ", BATCHFLAG= " + SqlHelper.Parameter("BATCHFLAG", SolvarixDB.Business)
                                    + ", AGEFLAG= " + SqlHelper.Parameter("AGEFLAG", SolvarixDB.Business)
                                    + ", ISCURRENTMAT= " + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business)
                                    + ", STOPFLAG= " + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business)
                                    + ", UPDATER= " + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                                    + ", UPDATESTAMP= " + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                                    + " WHERE dbo.kyupper(MCODE) =" + SqlHelper.Parameter("MCODE", SolvarixDB.Business);
                                    DbCommand cmdUpd = db.GetSqlStringCommand(strUpdSql);
                                    db.AddInParameter(cmdUpd, "MCODE", DbType.String, dr[0].ToString().ToUpper());
                                    db.AddInParameter(cmdUpd, "MNAME", DbType.String, dr[1]);
                                    db.AddInParameter(cmdUpd, "MNEMONICCODE", DbType.String, dr[2]);
                                    db.AddInParameter(cmdUpd, "MSID", DbType.String, msid);
                                    db.AddInParameter(cmdUpd, "SPECS", DbType.String, dr[3]);
                                    db.AddInParameter(cmdUpd, "MATERIAL", DbType.String, dr[4]);
                                    db.AddInParameter(cmdUpd, "IMAGECODE", DbType.String, dr[5]);
                                    db.AddInParameter(cmdUpd, "EQUIPGUID", DbType.String, dr[6]);
                                    db.AddInParameter(cmdUpd, "EQUIPCODE", DbType.String, dr[7]);
                                    db.AddInParameter(cmdUpd, "EQUIPNAME", DbType.String, dr[8]);
                                    db.AddInParameter(cmdUpd, "EQUIPMODEL", DbType.String, dr[9]);
                                    db.AddInParameter(cmdUpd, "MAINUNIT", DbType.String, dr[10]);
                                    db.AddInParameter(cmdUpd, "MP", DbType.Int16, dr[11]);
                                    db.AddInParameter(cmdUpd, "ASSUNIT", DbType.String, dr[12]);
                                    db.AddInParameter(cmdUpd, "AP", DbType.Int16, dr[13]);
                                    db.AddInParameter(cmdUpd, "CONV", DbType.Decimal, dr[14]);
                                    db.AddInParameter(cmdUpd, "WHGUID", DbType.String, dr[15]);
                                    db.AddInParameter(cmdUpd, "MABC", DbType.String, dr[16]);
                                    db.AddInParameter(cmdUpd, "PRICEPLAN", DbType.Int16, dr[17]);
                                    db.AddInParameter(cmdUpd, "PLANP", DbType.Decimal, dr[18]);
                                    db.AddInParameter(cmdUpd, "PP", DbType.Int16, dr[19]);
                                    db.AddInParameter(cmdUpd, "SOTCKPERIOD", DbType.Decimal, dr[20]);
                                    db.AddInParameter(cmdUpd, "ADDEDTAX", DbType.Decimal, dr[21]);
                                    db.AddInParameter(cmdUpd, "REMARK", DbType.String, dr[22]);
                                    db.AddInParameter(cmdUpd, "CTRLFLAG", DbType.Int16, dr[23]);
                                    // With stock control 0 the three limits are stored as NULL
                                    // whatever the cells hold, and MASSDAYS is NULL when the
                                    // shelf-life flag is 0; otherwise the cell values go in as
                                    // read.
                                    db.AddInParameter(cmdUpd, "UBOUND", DbType.Decimal, dr[23].ToString() == "0" ? System.DBNull.Value : dr[24]);
                                    db.AddInParameter(cmdUpd, "LBOUND", DbType.Decimal, dr[23].ToString() == "0" ? System.DBNull.Value : dr[25]);
                                    db.AddInParameter(cmdUpd, "SBOUND", DbType.Decimal, dr[23].ToString() == "0" ? System.DBNull.Value : dr[26]);
                                    db.AddInParameter(cmdUpd, "MASSFLAG", DbType.Int16, dr[27]);
                                    db.AddInParameter(cmdUpd, "MASSDAYS", DbType.Int64, dr[27].ToString() == "0" ? System.DBNull.Value : dr[28]);
                                    db.AddInParameter(cmdUpd, "BATCHFLAG", DbType.Int16, dr[29]);
                                    db.AddInParameter(cmdUpd, "AGEFLAG", DbType.Int16, dr[30]);
                                    db.AddInParameter(cmdUpd, "ISCURRENTMAT", DbType.Int16, dr[31]);
                                    db.AddInParameter(cmdUpd, "STOPFLAG", DbType.Int16, dr[32]);
                                    db.AddInParameter(cmdUpd, "UPDATER", DbType.String, Login.PersonName);
                                    db.AddInParameter(cmdUpd, "UPDATESTAMP", DbType.DateTime, DateTime.Now);
                                    db.ExecuteNonQuery(cmdUpd);
                                }
                            }
                            else
                            {
                                //物料代码不存在时则添加
                                #region 添加新物料
                                string guid = Guid.NewGuid().ToString("N").ToUpper();

                                // New rows get a fresh 32-digit GUID, the upper-cased code and a
                                // literal 0 for CSTORAGE. Unlike the update branch, the limits and
                                // MASSDAYS go in as read even when their flags are 0, and
                                // LSTOCKPRI is not in the column list.
                                string strInsSql = "INSERT INTO WM_MATCODE ("
                                    + "GUID,MCODE,MNAME,MNEMONICCODE,MSID,SPECS,MATERIAL,IMAGECODE,EQUIPGUID, "
                               + " EQUIPCODE,EQUIPNAME,EQUIPMODEL,MAINUNIT,MP,ASSUNIT,AP,CONV,WHGUID,MABC,PRICEPLAN,PLANP,PP, "
                               + " SOTCKPERIOD,ADDEDTAX,REMARK,CTRLFLAG,UBOUND,LBOUND,SBOUND, CSTORAGE,MASSFLAG,MASSDAYS,"
                               + " BATCHFLAG,AGEFLAG,ISCURRENTMAT,STOPFLAG,UPDATER,UPDATESTAMP) VALUES("
                                  + SqlHelper.Parameter("GUID", SolvarixDB.Business)
                                  + "," + SqlHelper.Parameter("MCODE", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("MNAME", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("MNEMONICCODE", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("MSID", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("SPECS", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("EQUIPGUID", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("EQUIPCODE", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("EQUIPNAME", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("EQUIPMODEL", SolvarixDB.Business)

                               + "," + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("MP", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("AP", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("CONV", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("WHGUID", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("MABC", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("PRICEPLAN", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("PLANP", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("PP", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("SOTCKPERIOD", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("CTRLFLAG", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("UBOUND", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("LBOUND", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("SBOUND", SolvarixDB.Business)
                               + ",0,"
                               + SqlHelper.Parameter("MASSFLAG", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("MASSDAYS", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("BATCHFLAG", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("AGEFLAG", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("STOPFLAG", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("UPDATER", SolvarixDB.Business)
                               + "," + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
                               + ")";
                                DbCommand cmdIns = db.GetSqlStringCommand(strInsSql);
                                db.AddInParameter(cmdIns, "GUID", DbType.String, guid.ToString().ToUpper());
                                db.AddInParameter(cmdIns, "MCODE", DbType.String, dr[0].ToString().ToUpper());
                                db.AddInParameter(cmdIns, "MNAME", DbType.String, dr[1]);
                                db.AddInParameter(cmdIns, "MNEMONICCODE", DbType.String, dr[2]);
                                db.AddInParameter(cmdIns, "MSID", DbType.String, msid);
                                db.AddInParameter(cmdIns, "SPECS", DbType.String, dr[3]);
                                db.AddInParameter(cmdIns, "MATERIAL", DbType.String, dr[4]);
                                db.AddInParameter(cmdIns, "IMAGECODE", DbType.String, dr[5]);
                                db.AddInParameter(cmdIns, "EQUIPGUID", DbType.String, dr[6]);
                                db.AddInParameter(cmdIns, "EQUIPCODE", DbType.String, dr[7]);
                                db.AddInParameter(cmdIns, "EQUIPNAME", DbType.String, dr[8]);
                                db.AddInParameter(cmdIns, "EQUIPMODEL", DbType.String, dr[9]);
                                db.AddInParameter(cmdIns, "MAINUNIT", DbType.String, dr[10]);
                                db.AddInParameter(cmdIns, "MP", DbType.Int16, dr[11]);
                                db.AddInParameter(cmdIns, "ASSUNIT", DbType.String, dr[12]);
                                db.AddInParameter(cmdIns, "AP", DbType.Int16, dr[13]);
                                db.AddInParameter(cmdIns, "CONV", DbType.Decimal, dr[14]);
                                db.AddInParameter(cmdIns, "WHGUID", DbType.String, dr[15]);
                                db.AddInParameter(cmdIns, "MABC", DbType.String, dr[16]);
                                db.AddInParameter(cmdIns, "PRICEPLAN", DbType.Int16, dr[17]);
                                db.AddInParameter(cmdIns, "PLANP", DbType.Decimal, dr[18]);
                                db.AddInParameter(cmdIns, "PP", DbType.Int16, dr[19]);
                                db.AddInParameter(cmdIns, "SOTCKPERIOD", DbType.Decimal, dr[20]);
                                db.AddInParameter(cmdIns, "ADDEDTAX", DbType.Decimal, dr[21]);
                                db.AddInParameter(cmdIns, "REMARK", DbType.String, dr[22]);
                                db.AddInParameter(cmdIns, "CTRLFLAG", DbType.Int16, dr[23]);
                                db.AddInParameter(cmdIns, "UBOUND", DbType.Decimal, dr[24]);
                                db.AddInParameter(cmdIns, "LBOUND", DbType.Decimal, dr[25]);
                                db.AddInParameter(cmdIns, "SBOUND", DbType.Decimal, dr[26]);
                                db.AddInParameter(cmdIns, "MASSFLAG", DbType.Int16, dr[27]);
                                db.AddInParameter(cmdIns, "MASSDAYS", DbType.Int64, dr[28]);
                                db.AddInParameter(cmdIns, "BATCHFLAG", DbType.Int16, dr[29]);
                                db.AddInParameter(cmdIns, "AGEFLAG", DbType.Int16, dr[30]);
                                db.AddInParameter(cmdIns, "ISCURRENTMAT", DbType.Int16, dr[31]);
                                db.AddInParameter(cmdIns, "STOPFLAG", DbType.Int16, dr[32]);
                                db.AddInParameter(cmdIns, "UPDATER", DbType.String, Login.PersonName);
                                db.AddInParameter(cmdIns, "UPDATESTAMP", DbType.DateTime, DateTime.Now);
                                // The insert, like the update, runs without a transaction and is
                                // committed on its own.
                                db.ExecuteNonQuery(cmdIns);
                                #endregion

                            }

                            // Only rows that reached this point, inserted or updated, are recorded
                            // as imported in this run and counted as successes.
                            lstTempMCode.Add(dr[0].ToString().ToUpper());
                            success++;
                            total++;
                        }
                        catch (Exception ex)
                        {
                            // A database error on one row is logged with the exception text, and
                            // the loop continues with the next row.
                            errMsg.Append("第" + (total + 1) + "行导入失败[" + ex.Message + "]\r\n");
                            error++;
                            total++;
                        }
                    }
                }
                #endregion
            }
            catch (System.Exception ex)
            {
                // Errors outside the per-row try, such as a title mismatch or a bad category, end
                // the import here; the log text is still built afterwards.
                op.ERROR = ex.Message;
            }

            #region 输出日志
            // The log text is assigned on every path, including after op.ERROR is set, since the
            // out parameter must be set before returning. Elapsed time is shown from its hour,
            // minute and second parts: 65 seconds gives 0时1分5秒, and whole days are not shown.
            DateTime dtEndTime = DateTime.Now;
            string strLogInfo = "导入完成，耗时：";
            strLogInfo += (dtEndTime - dtStartTime).Hours + "时";
            strLogInfo += (dtEndTime - dtStartTime).Minutes + "分";
            strLogInfo += (dtEndTime - dtStartTime).Seconds + "秒\r\n";
            strLogInfo += "共" + total + "条，导入成功" + success + "条，失败" + error + "条\r\n\r\n";

            // The summary lines come first, followed by the per-row messages collected in errMsg.
            logInfo = strLogInfo + errMsg.ToString();
            #endregion
            return op;
        }

        /// <summary>
        /// 合并物料
        /// </summary>
        /// <returns>操作结果对象</returns>
        public OperateResult MergeMats(XmlDocument xmlDom)
        {
            // Folds the materials listed in MERGING into the one named by MGUID. Every listed
            // material must match the kept one in main unit, auxiliary unit, conversion rate and
            // tax, and neither side may use pricing method 3. On success, detail rows, barcodes
            // and stock rows move onto the kept material and the listed ones are deleted, all in
            // one transaction. Validation failures return ERROR; any other exception is rolled
            // back and rethrown with the caught exception's full text appended.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();
                DbTransaction dbTran = connection.BeginTransaction();

                // MGUID names the material that is kept. Both elements are required, and their
                // reads sit before the try, so a missing one throws NullReferenceException
                // straight to the caller.
                string mGuid = xmlDom.SelectSingleNode("//MGUID").InnerText.ToString().Trim();
                string mergingGuid = xmlDom.SelectSingleNode("//MERGING").InnerText.ToString().Trim();
                string mergingCode = "";
                // MERGING is a comma-separated GUID list. mergingIn joins the pieces with ','
                // after doubling quotes, so a,b becomes a','b and, wrapped in (' and '), forms the
                // IN list ('a','b') used by the barcode, delete and stock statements.
                string[] mergingArr = mergingGuid.Split(',');
                string mergingIn = String.Join("','", mergingArr.Select(s => s.Replace("'", "''")).ToArray());
                string mGuidIn = mGuid.Replace("'", "''");

                try
                {
                    #region 检测物料合并是否合法

                    //检测修改不允许的字段
                    string strSD1 = "SELECT PRICEPLAN,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,MCODE FROM WM_MATCODE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmdSD1 = db.GetSqlStringCommand(strSD1);
                    db.AddInParameter(cmdSD1, "GUID", DbType.String, mGuid);
                    // The first query reads the kept material; its columns in order are pricing
                    // method, the four fields that must match, and the code used in messages.
                    // Rows[0] throws when MGUID has no row, which reaches the outer catch.
                    DataTable dtSD1 = db.ExecuteDataSet(cmdSD1, dbTran).Tables[0];
                    // A kept material with pricing method 3 is refused; the explicit rollback
                    // before returning ends the transaction, since no commit will follow on this
                    // path.
                    if (dtSD1.Rows[0][0].ToString() == "3")
                    {
                        result.ERROR = "物料[" + dtSD1.Rows[0][5] + "]的计价方式为计划成本法，不能进行合并。";
                        dbTran.Rollback();
                        return result;
                    }

                    // Titles are indexed like the query's columns: 0 pricing method, 1 main unit,
                    // 2 auxiliary unit, 3 conversion rate, 4 tax, so lstCheckTitle[j] names the
                    // column j that differs.
                    List<string> lstCheckTitle = new List<string>();
                    lstCheckTitle.Add("计价方式");
                    lstCheckTitle.Add("主计量单位");
                    lstCheckTitle.Add("辅计量单位");
                    lstCheckTitle.Add("换算率");
                    lstCheckTitle.Add("税率");

                    DbCommand cmdSD2;
                    for (int i = 0; i < mergingArr.Length; i++)
                    {
                        // The same command is reused for each listed material by changing only its
                        // GUID value; a listed GUID with no row throws on Rows[0].
                        db.SetParameterValue(cmdSD1, "GUID", mergingArr[i]);
                        DataTable dtSD2 = db.ExecuteDataSet(cmdSD1, dbTran).Tables[0];

                        // Codes of the listed materials are collected comma-separated for the log
                        // entry, with no comma after the last one: A and B give A,B.
                        if (i == mergingArr.Length - 1)
                        {
                            mergingCode += dtSD2.Rows[0][5];
                        }
                        else
                        {
                            mergingCode += dtSD2.Rows[0][5] + ",";
                        }

                        if (dtSD2.Rows[0][0].ToString() == "3")
                        {
                            result.ERROR = "物料[" + dtSD2.Rows[0][5] + "]的计价方式为计划成本法，不能进行合并。";
                            dbTran.Rollback();
                            return result;
                        }

                        // Columns 1 to 4 must match as text; j stops before 5 so the code column
                        // is never compared.
                        for (int j = 1; j < 5; j++)
                        {
                            if (dtSD1.Rows[0][j].ToString() != dtSD2.Rows[0][j].ToString())
                            {
                                result.ERROR = "待合并物料[" + dtSD2.Rows[0][5] + "]的" + lstCheckTitle[j] + "必须和合并后的物料一致。";
                                dbTran.Rollback();
                                return result;
                            }
                        }
                    }

                    #endregion

                    #region 合并物料
                    //更新关联表零星物料
                    strSD1 = "SELECT MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,PLANP FROM WM_MATCODE WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmdSD1 = db.GetSqlStringCommand(strSD1);
                    db.AddInParameter(cmdSD1, "GUID", DbType.String, mGuid);
                    // dtSDM holds the kept material's descriptive fields, copied into detail rows
                    // and into the rebuilt stock rows; its column order decides the indexes used
                    // there: 0 code, 9 category, 10 common-material flag, 11 to 13 units and rate,
                    // 14 tax, 15 plan price.
                    DataTable dtSDM = db.ExecuteDataSet(cmdSD1, dbTran).Tables[0];

                    //更新关联表物料分类
                    List<string> lstTableName = new List<string>();
                    // These eleven tables get their MGUID repointed, and the loop bound of 11
                    // matches this count. Index 0 and index 10 get only MGUID, index 6 is not
                    // given ISCURRENTMAT, and indexes 1 and 2 are not given ADDEDTAX.
                    lstTableName.Add("WM_PRICEADJUSTDETAIL");
                    lstTableName.Add("WM_REQUIREMENTDETAIL");
                    lstTableName.Add("WM_PURCHASEPLANDETAIL");
                    lstTableName.Add("WM_QUOTATIONDETAIL");
                    lstTableName.Add("WM_PURCHASEORDERDETAIL");
                    lstTableName.Add("WM_ARRIVALORDERDETAIL");
                    lstTableName.Add("WM_IOBILLDETAIL");
                    lstTableName.Add("WM_REQUISITIONDETAIL");
                    lstTableName.Add("WM_TRANSFERDETAIL");
                    lstTableName.Add("WM_CHECKDETAIL");
                    lstTableName.Add("WM_MATPLANPRICE");



                    // Each listed material is applied to every table in turn with one UPDATE per
                    // pair, so two listed materials produce 22 statements.
                    for (int i = 0; i < mergingArr.Length; i++)
                    {
                        for (int j = 0; j < 11; j++)
                        {
                            string strSD2 = " UPDATE " + lstTableName[j] + " SET MGUID =" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                            // The SQL text and its parameters are built in two matching switches;
                            // any column added in this first switch has to be added under the same
                            // condition in the second, or the command ends up with a placeholder
                            // lacking a value or a value lacking a placeholder.
                            switch (j)
                            {
                                case 0:
                                    break;
                                case 10:
                                    break;
                                default:
                                    //判断是否替换物料全部信息
                                    if (SysConfig.Parameters.MaterialReplacedWithAll == 1)
                                    {
                                        // With MaterialReplacedWithAll at 1 the detail rows also
                                        // take the kept material's code, name, units and other
                                        // descriptive fields; any other value only repoints MGUID.
                                        strSD2 += ", MCODE =" + SqlHelper.Parameter("MCODE", SolvarixDB.Business);
                                        strSD2 += ", MNAME =" + SqlHelper.Parameter("MNAME", SolvarixDB.Business);
                                        strSD2 += ", SPECS =" + SqlHelper.Parameter("SPECS", SolvarixDB.Business);
                                        strSD2 += ", MATERIAL =" + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business);
                                        strSD2 += ", IMAGECODE =" + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business);
                                        strSD2 += ", EQUIPGUID =" + SqlHelper.Parameter("EQUIPGUID", SolvarixDB.Business);
                                        strSD2 += ", EQUIPCODE =" + SqlHelper.Parameter("EQUIPCODE", SolvarixDB.Business);
                                        strSD2 += ", EQUIPNAME =" + SqlHelper.Parameter("EQUIPNAME", SolvarixDB.Business);
                                        strSD2 += ", EQUIPMODEL =" + SqlHelper.Parameter("EQUIPMODEL", SolvarixDB.Business);
                                        strSD2 += ", MSID =" + SqlHelper.Parameter("MSID", SolvarixDB.Business);
                                        if (j != 6)
                                            strSD2 += ", ISCURRENTMAT =" + SqlHelper.Parameter("ISCURRENTMAT", SolvarixDB.Business);
                                        strSD2 += ", MAINUNIT =" + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business);
                                        strSD2 += ", ASSUNIT =" + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business);
                                        strSD2 += ", CONV =" + SqlHelper.Parameter("CONV", SolvarixDB.Business);

                                        if (j != 1 && j != 2)
                                            strSD2 += ", ADDEDTAX =" + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business);
                                    }

                                    break;
                            }

                            // The WHERE value is the listed material's GUID under the parameter
                            // name GUID, while the parameter MGUID carries the kept material's
                            // GUID for the SET.
                            strSD2 += " WHERE MGUID =" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            cmdSD2 = db.GetSqlStringCommand(strSD2);
                            db.AddInParameter(cmdSD2, "GUID", DbType.String, mergingArr[i]);
                            db.AddInParameter(cmdSD2, "MGUID", DbType.String, mGuid);
                            switch (j)
                            {
                                case 0:
                                    break;
                                case 10:
                                    break;
                                default:
                                    //判断是否替换物料全部信息
                                    if (SysConfig.Parameters.MaterialReplacedWithAll == 1)
                                    {
                                        db.AddInParameter(cmdSD2, "MCODE", DbType.String, dtSDM.Rows[0][0].ToString());
                                        db.AddInParameter(cmdSD2, "MNAME", DbType.String, dtSDM.Rows[0][1].ToString());
                                        db.AddInParameter(cmdSD2, "SPECS", DbType.String, dtSDM.Rows[0][2].ToString());
                                        db.AddInParameter(cmdSD2, "MATERIAL", DbType.String, dtSDM.Rows[0][3].ToString());
                                        db.AddInParameter(cmdSD2, "IMAGECODE", DbType.String, dtSDM.Rows[0][4].ToString());
                                        db.AddInParameter(cmdSD2, "EQUIPGUID", DbType.String, dtSDM.Rows[0][5].ToString());
                                        db.AddInParameter(cmdSD2, "EQUIPCODE", DbType.String, dtSDM.Rows[0][6].ToString());
                                        db.AddInParameter(cmdSD2, "EQUIPNAME", DbType.String, dtSDM.Rows[0][7].ToString());
                                        db.AddInParameter(cmdSD2, "EQUIPMODEL", DbType.String, dtSDM.Rows[0][8].ToString());
                                        db.AddInParameter(cmdSD2, "MSID", DbType.String, dtSDM.Rows[0][9].ToString());
                                        if (j != 6)
                                            db.AddInParameter(cmdSD2, "ISCURRENTMAT", DbType.Int16, dtSDM.Rows[0][10]);
                                        db.AddInParameter(cmdSD2, "MAINUNIT", DbType.String, dtSDM.Rows[0][11].ToString());
                                        db.AddInParameter(cmdSD2, "ASSUNIT", DbType.String, dtSDM.Rows[0][12].ToString());
                                        db.AddInParameter(cmdSD2, "CONV", DbType.String, dtSDM.Rows[0][13]);

                                        if (j != 1 && j != 2)
                                            db.AddInParameter(cmdSD2, "ADDEDTAX", DbType.Decimal, dtSDM.Rows[0][14]);
                                    }
                                    break;
                            }
                            db.ExecuteNonQuery(cmdSD2, dbTran);
                        }
                    }

                    // Barcodes of the listed GUIDs move to the kept material, then their
                    // WM_MATCODE rows are deleted; the eleven detail tables were repointed before
                    // this delete.
                    string strSD2_2 = " UPDATE  WM_MATBARCODE SET MGUID='" + mGuidIn + "' WHERE  MGUID IN ('" + mergingIn + "')";
                    cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                    db.ExecuteNonQuery(cmdSD2, dbTran);

                    strSD2_2 = " DELETE  WM_MATCODE WHERE  GUID IN ('" + mergingIn + "')";
                    cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                    db.ExecuteNonQuery(cmdSD2, dbTran);



                    #region 合并库存
                    //------------------------------合并库存表-----------------------
                    strSD2_2 = " SELECT  WHID,SUM(N1) AS N1,round(AVG(FP1),10) AS FP1,SUM(FM) AS FM FROM WM_MATSTOCK WHERE  MGUID IN ('" + mergingIn + "','" + mGuidIn + "') GROUP BY WHID";
                    // Stock of the listed and kept materials is regrouped per warehouse:
                    // quantities N1 and amounts FM are summed and FP1 averaged, and each group
                    // becomes one row for the kept material.
                    cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                    DataTable dtSMRSD2 = db.ExecuteDataSet(cmdSD2, dbTran).Tables[0];
                    foreach (DataRow dr in dtSMRSD2.Rows)
                    {
                        // All stock rows of those materials in the group's warehouse are deleted
                        // before the single merged row is inserted; the groups were read into
                        // memory first, so the deletes do not change the rows being looped over.
                        strSD2_2 = " DELETE FROM  WM_MATSTOCK WHERE MGUID IN ('" + mergingIn + "','" + mGuidIn + "') AND WHID ='" + dr["WHID"].ToString().Replace("'", "''") + "'";
                        cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                        db.ExecuteNonQuery(cmdSD2, dbTran);

                        strSD2_2 = "INSERT INTO WM_MATSTOCK(MGUID,WHID,MCODE,MAINUNIT,ASSUNIT,CONV,N1,N0,FP1,FP0,PP1,PP0,FM,PM,DM) VALUES(";
                        strSD2_2 += SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("WHID", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("CONV", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("N1", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("N0", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("FP1", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("FP0", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("PP1", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("PP0", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("FM", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("PM", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("DM", SolvarixDB.Business) + ")";

                        cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                        db.AddInParameter(cmdSD2, "MGUID", DbType.String, mGuid);
                        db.AddInParameter(cmdSD2, "WHID", DbType.String, dr["WHID"].ToString());
                        db.AddInParameter(cmdSD2, "MCODE", DbType.String, dtSDM.Rows[0][0]);
                        db.AddInParameter(cmdSD2, "MAINUNIT", DbType.String, dtSDM.Rows[0][11]);
                        db.AddInParameter(cmdSD2, "ASSUNIT", DbType.String, dtSDM.Rows[0][12]);
                        db.AddInParameter(cmdSD2, "CONV", DbType.String, dtSDM.Rows[0][13]);


                        // Quantities in the auxiliary unit are derived from the main quantity by
                        // the kept material's conversion rate: N1 10 with CONV 4 gives N0 2.5.
                        // With no rate, N0 and FP0 are stored as NULL.
                        double n1 = Convert.ToDouble(dr["N1"].ToString());
                        string conv = dtSDM.Rows[0][13].ToString();
                        db.AddInParameter(cmdSD2, "N1", DbType.Double, n1);
                        double? n0 = null;
                        if (conv != "")
                            n0 = (n1 / (Convert.ToDouble(conv)));
                        db.AddInParameter(cmdSD2, "N0", DbType.Double, n0);

                        // The merged unit price is the summed amount divided by the summed
                        // quantity. For example, N1 = 10 and FM = 25 give FP1 = 2.5. When the
                        // summed quantity is zero, the averaged FP1 of the grouped rows is
                        // used instead, so there is no division by zero.
                        double fp1 = n1 != 0 ? Convert.ToDouble(dr["FM"]) / n1 : Convert.ToDouble(dr["FP1"].ToString());
                        db.AddInParameter(cmdSD2, "FP1", DbType.Double, fp1);
                        double? fp0 = null;
                        if (conv != "")
                            fp0 = (fp1 / (Convert.ToDouble(conv)));
                        db.AddInParameter(cmdSD2, "FP0", DbType.Double, fp0);
                        double? pp1 = null;
                        // The kept material's plan price drives PP1, and PP0 follows from it by
                        // the rate; PM is the quantity at plan price and DM the gap between the
                        // actual amount and PM. For N1 10, PLANP 2.3 and FM 25, PM is 23 and DM is
                        // 2. Without a plan price PP1, PP0, PM and DM are all NULL.
                        if (dtSDM.Rows[0][15].ToString() != "")
                            pp1 = (Convert.ToDouble(dtSDM.Rows[0][15].ToString()));
                        double? pp0 = null;
                        if (pp1 != null && conv != "")
                            pp0 = (Convert.ToDouble(pp1) / Convert.ToDouble(conv));
                        db.AddInParameter(cmdSD2, "PP1", DbType.Double, pp1);
                        db.AddInParameter(cmdSD2, "PP0", DbType.Double, pp0);
                        // FM is stored after BillFrameWork.Round with 2, the same treatment the
                        // amount gets inside DM.
                        db.AddInParameter(cmdSD2, "FM", DbType.Double, BillFrameWork.Round(Convert.ToDouble(dr["FM"]), 2));
                        double? pm = null;
                        double? dm = null;
                        if (pp1 != null)
                        {
                            pm = (BillFrameWork.Round((n1 * Convert.ToDouble(pp1)), 2));
                            dm = BillFrameWork.Round(Convert.ToDouble(dr["FM"]), 2) - pm;
                        }
                        db.AddInParameter(cmdSD2, "PM", DbType.Double, pm);
                        db.AddInParameter(cmdSD2, "DM", DbType.Double, dm);
                        db.ExecuteNonQuery(cmdSD2, dbTran);
                    }
                    //检验是否能精确到批次的库位库位记录

                    strSD2_2 = " SELECT WHID, WHPOSID, MATBATCH ,SUM(N1) AS N1,SUM(N0) AS N0 FROM WM_MATSTOCKDETAIL WHERE  MGUID IN ('" + mergingIn + "','" + mGuidIn + "') GROUP BY WHID,WHPOSID,MATBATCH";
                    // Location stock is regrouped by warehouse, position and batch, summing both
                    // quantities, and each group becomes one row for the kept material.
                    cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                    dtSMRSD2 = db.ExecuteDataSet(cmdSD2, dbTran).Tables[0];
                    foreach (DataRow dr in dtSMRSD2.Rows)
                    {
                        strSD2_2 = " DELETE  FROM  WM_MATSTOCKDETAIL WHERE MGUID IN ('" + mergingIn + "','" + mGuidIn + "') AND WHID ='" + dr["WHID"].ToString().Replace("'", "''") + "'";
                        // An empty position or batch in the grouped result stands for both empty
                        // and NULL. The delete has to match both forms, or rows with a NULL
                        // position or batch would survive next to the new row.
                        if (dr["WHPOSID"].ToString() != "")
                            strSD2_2 += " AND WHPOSID= '" + dr["WHPOSID"].ToString().Replace("'", "''") + "'";
                        else
                            strSD2_2 += " AND (WHPOSID='' OR WHPOSID IS NULL )";
                        if (dr["MATBATCH"].ToString() != "")
                            strSD2_2 += " AND MATBATCH= '" + dr["MATBATCH"].ToString().Replace("'", "''") + "'";
                        else
                            strSD2_2 += " AND (MATBATCH='' OR MATBATCH IS NULL )";

                        cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                        db.ExecuteNonQuery(cmdSD2, dbTran);

                        strSD2_2 = "INSERT INTO WM_MATSTOCKDETAIL(MGUID,WHID,WHPOSID,MATBATCH,MCODE,MAINUNIT,ASSUNIT,CONV,N1,N0) VALUES(";
                        strSD2_2 += SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("WHID", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("CONV", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("N1", SolvarixDB.Business) + ",";
                        strSD2_2 += SqlHelper.Parameter("N0", SolvarixDB.Business) + ")";

                        cmdSD2 = db.GetSqlStringCommand(strSD2_2);
                        db.AddInParameter(cmdSD2, "MGUID", DbType.String, mGuid);
                        db.AddInParameter(cmdSD2, "WHID", DbType.String, dr["WHID"].ToString());
                        // Position and batch are written as text; a NULL in the grouped row
                        // becomes an empty string through ToString, so merged rows hold empty
                        // strings where the source held NULL.
                        db.AddInParameter(cmdSD2, "WHPOSID", DbType.String, dr["WHPOSID"].ToString());
                        db.AddInParameter(cmdSD2, "MATBATCH", DbType.String, dr["MATBATCH"].ToString());
                        db.AddInParameter(cmdSD2, "MCODE", DbType.String, dtSDM.Rows[0][0]);
                        db.AddInParameter(cmdSD2, "MAINUNIT", DbType.String, dtSDM.Rows[0][11]);
                        db.AddInParameter(cmdSD2, "ASSUNIT", DbType.String, dtSDM.Rows[0][12]);
                        db.AddInParameter(cmdSD2, "CONV", DbType.String, dtSDM.Rows[0][13]);
                        db.AddInParameter(cmdSD2, "N1", DbType.Double, dr["N1"]);
                        db.AddInParameter(cmdSD2, "N0", DbType.Double, dr["N0"]);
                        db.ExecuteNonQuery(cmdSD2, dbTran);

                    }
                    // After the stock rows are rebuilt, the kept material's CSTORAGE is recomputed
                    // from WM_MATSTOCK inside the same transaction.
                    UpdateStockNumber(mGuid, db, dbTran);
                    #endregion

                    // The commit covers detail updates, barcode moves, deletes and stock rebuilds
                    // together; the log entry then uses the collected codes and the kept code.
                    dbTran.Commit();

                    Log.Write("WM_MATCODE", "物料", Log.LogType.Insert, "合并物料[" + mergingCode + " - " + dtSDM.Rows[0][0] + "]");
                    #endregion
                }
                catch (System.Exception ex)
                {
                    dbTran.Rollback();
                    // Unlike the other write methods, errors raised here are not returned in
                    // ERROR: the exception is rethrown with the full text of the caught one
                    // appended, so callers must catch it.
                    throw new System.Exception("合并物料时出错。" + ex);
                }
            }
            return result;
        }

        /// <summary>
        /// 移动物料
        /// </summary>
        /// <returns>操作结果对象</returns>
        public OperateResult MoveMats(XmlDocument xmlDom)
        {
            // Moves the materials listed in MOVING to category MSID with one UPDATE. The category
            // must pass the same check as Add. Codes are not regenerated, so moved materials keep
            // their old code prefix, and IsUsed is not consulted.
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();
                DbTransaction dbTran = connection.BeginTransaction();

                try
                {
                    #region 移动物料
                    string msid = xmlDom.SelectSingleNode("//MSID").InnerText.ToString().Trim();
                    string moving = xmlDom.SelectSingleNode("//MOVING").InnerText.ToString().Trim();

                    //检测所属分类代码是否存在
                    MaterialSort ms = new MaterialSort();
                    if (!ms.Exists(msid, db, dbTran))
                    {
                        throw new System.Exception("所属分类已不存在。");
                    }
                    if (ms.HasChildren(msid, db, dbTran) && SysConfig.Parameters.MaterialWithEndSort == 1)
                    {
                        throw new System.Exception("移动物料时必须选择最末级分类。");
                    }


                    //移动物料
                    string strSD1 = "UPDATE WM_MATCODE SET MSID=" + SqlHelper.Parameter("MSID", SolvarixDB.Business) + " WHERE GUID IN ('" + moving.Replace("'", "''").Replace(",", "','") + "')";
                    // MOVING is a comma-separated GUID list turned into a quoted IN list with
                    // quotes doubled, so a,b becomes IN ('a','b'); GUIDs without a row are simply
                    // not matched.
                    DbCommand cmdSD1 = db.GetSqlStringCommand(strSD1);
                    db.AddInParameter(cmdSD1, "MSID", DbType.String, msid);
                    db.ExecuteNonQuery(cmdSD1, dbTran);
                    dbTran.Commit();

                    Log.Write("WM_MATCODE", "物料", Log.LogType.Insert, "移动物料[" + moving + "]");
                    #endregion
                }
                catch (System.Exception ex)
                {
                    dbTran.Rollback();
                    // A missing element, a failed category check and a database error all roll
                    // back and return their message in ERROR.
                    result.ERROR = ex.Message;

                }
            }
            return result;
        }


        /// <summary>
        /// 修改物料数量和单价
        /// </summary>
        /// <param name="guid">物料GUID</param>
        /// <param name="db">数据库</param>
        /// <param name="dbTran">事务</param>
        public static void UpdateStockNumberAndPrice(string guid, Database db, DbTransaction dbTran, double? price)
        {
            // Sets CSTORAGE to the material's summed WM_MATSTOCK quantity and LSTOCKPRI to price
            // in one statement inside the caller's transaction; the p1 placeholder is written
            // twice and given one value. With no stock rows the SUM is NULL and, unlike
            // UpdateStockNumber, no step resets it to 0.
            string strSql = "UPDATE WM_MATCODE SET  CSTORAGE=(SELECT SUM(N1) FROM WM_MATSTOCK WHERE MGUID=" + SqlHelper.Parameter("p1", SolvarixDB.System) + "), LSTOCKPRI=" + SqlHelper.Parameter("p2", SolvarixDB.System) + " WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.System);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "p1", DbType.String, guid);
            // price.Value throws InvalidOperationException when price is null, so callers must
            // pass a value.
            db.AddInParameter(cmd, "p2", DbType.Decimal, price.Value);
            db.ExecuteNonQuery(cmd, dbTran);
        }

        /// <summary>
        /// 更新物料的当前库数量为库存表上的数量之和
        /// </summary>
        /// <param name="guid">物料GUID</param>
        /// <param name="db">数据库</param>
        /// <param name="dbTran">事务</param>
        public static void UpdateStockNumber(string guid, Database db, DbTransaction dbTran)
        {
            // CSTORAGE becomes the sum of N1 over the material's WM_MATSTOCK rows. SUM over no
            // rows is NULL, so the second statement sets it back to 0: a material with no stock
            // rows ends with 0, while one with rows of 4 and 6 ends with 10.
            string strSql = "UPDATE WM_MATCODE SET  CSTORAGE=(SELECT SUM(N1) FROM WM_MATSTOCK WHERE MGUID=" + SqlHelper.Parameter("p1", SolvarixDB.System) + ") WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.System);
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "p1", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTran);

            strSql = "UPDATE WM_MATCODE SET  CSTORAGE=0 WHERE CSTORAGE IS NULL AND GUID=" + SqlHelper.Parameter("p1", SolvarixDB.System);
            cmd = db.GetSqlStringCommand(strSql);
            db.AddInParameter(cmd, "p1", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTran);
        }

        /// <summary>
        /// 更新所有物料的当前库存为库存表上的数量之和
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="dbTran">事务</param>
        public static void UpdateStockNumber(Database db, DbTransaction dbTran)
        {
            // Recomputes CSTORAGE for every material in one statement, then replaces each NULL
            // left by materials without stock rows with 0, both in the caller's transaction.
            string strSql = "UPDATE WM_MATCODE  SET  CSTORAGE=(SELECT SUM(B.N1) FROM WM_MATSTOCK B WHERE B.MGUID=GUID) ";
            DbCommand cmd = db.GetSqlStringCommand(strSql);
            db.ExecuteNonQuery(cmd, dbTran);

            strSql = "UPDATE WM_MATCODE SET CSTORAGE=0 WHERE CSTORAGE IS NULL";
            cmd = db.GetSqlStringCommand(strSql);
            db.ExecuteNonQuery(cmd, dbTran);
        }
    }
}
