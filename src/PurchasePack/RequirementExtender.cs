/*
 * Reads, creates and summarises requirement bills held in WM_REQUIREMENT and its detail table
 * WM_REQUIREMENTDETAIL, with all input taken from XmlDocument nodes. Find and Query build SQL text
 * from optional filter nodes, adding a clause only when its node exists and has text, and then
 * bind values through AddFilterParameter or AddLikeParameter, which apply the same test so each
 * placeholder gets a value. Add works inside the caller's Database and transaction: it checks that
 * the bill number is free, inserts the master row, inserts one detail row per material through
 * AddBillMaterial, and then writes the summed money back to the master. QueryMaterials runs three
 * queries over bills in workflow state 'End', all filtered the same way, and joins their XML under
 * one root. The read methods create their own Database and return failures in OperateResult.ERROR,
 * while Add lets exceptions reach its caller.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.Common;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    /// <summary>
    /// 需用计划业务逻辑实现
    /// </summary>
    public class RequirementExtender : Requirement
    {
        /// <summary>
        /// Returns the bills that match the optional filters as XML rows named "R", without detail
        /// lines. Any failure, including unparsable dates, is caught and returned in Rst.ERROR with
        /// an empty XML.
        /// </summary>
        public override OperateResult Find(XmlDocument xmlDoc)
        {
            OperateResult Rst = new OperateResult();
            // Each call resolves its own Database from the Business configuration, so this query
            // runs outside any caller's transaction.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                // The "//" paths match the first element of that name at any depth, so the filter
                // nodes can sit anywhere in the request document.
                XmlNode nBegin = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode nEnd = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode nYear = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode nMonth = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode nDeptGuid = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode nUser = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode nCS = xmlDoc.SelectSingleNode("//CSID");
                XmlNode nApplyType = xmlDoc.SelectSingleNode("//APPLYTYPE");
                XmlNode nSpec = xmlDoc.SelectSingleNode("//SPECID");
                XmlNode nState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode nCloseState = xmlDoc.SelectSingleNode("//CLOSESTATE");
                // The "WHERE 1=1" lets every optional filter below start with " AND " whether or
                // not an earlier filter was added.
                string sQry = @"SELECT A.GUID,A.BILLID,A.REQUIREYEAR,A.REQUIREMONTH,A.DEPTNAME,A.APPLYTYPE,B.CSNAME,C.PNAME,D.ITEMNAME AS SPECNAME,A.REQUIREMONEY,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,A.CLOSESTATE,A.WFSTATENAME
                                FROM WM_REQUIREMENT A 
                                LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                                LEFT JOIN WM_PROJECT C ON A.PID=C.PID 
                                LEFT JOIN PUB_CATALOGITEMS D ON A.SPECID=D.ITEMGUID 
                                WHERE 1=1 ";
                // Only the placeholder is written here. The BDATE value is bound further down
                // under the same null-or-empty test, because it must be converted to DateTime
                // first.
                sQry += (nBegin == null || string.IsNullOrEmpty(nBegin.InnerText)) ? "" : " AND A.CREATEDATE >=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business);
                // The end date is written into the SQL as a literal one day later and compared
                // with "<", so the whole end day matches. For an end date of day D, a bill created
                // late on D still matches, but one created at midnight of D+1 does not.
                // Convert.ToDateTime throws on text it cannot parse, and the catch below reports
                // that.
                sQry += (nEnd == null || string.IsNullOrEmpty(nEnd.InnerText)) ? "" : " AND A.CREATEDATE <" + SqlHelper.SqlDate(System.Convert.ToDateTime(nEnd.InnerText.Trim()).AddDays(1), SolvarixDB.Business) + "";
                sQry += (nYear == null || string.IsNullOrEmpty(nYear.InnerText)) ? "" : " AND A.REQUIREYEAR =" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business);
                sQry += (nMonth == null || string.IsNullOrEmpty(nMonth.InnerText)) ? "" : " AND A.REQUIREMONTH =" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business);
                sQry += (nDeptGuid == null || string.IsNullOrEmpty(nDeptGuid.InnerText)) ? "" : " AND A.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
                sQry += (nUser == null || string.IsNullOrEmpty(nUser.InnerText)) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                sQry += (nCS == null || string.IsNullOrEmpty(nCS.InnerText)) ? "" : " AND A.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                sQry += (nApplyType == null || string.IsNullOrEmpty(nApplyType.InnerText)) ? "" : " AND A.APPLYTYPE =" + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + " ";
                sQry += (nSpec == null || string.IsNullOrEmpty(nSpec.InnerText)) ? "" : " AND A.SPECID =" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + " ";
                // The STATE node filters the workflow column WFSTATEID, not the STATE column.
                sQry += (nState == null || string.IsNullOrEmpty(nState.InnerText)) ? "" : " AND A.WFSTATEID =" + SqlHelper.Parameter("WFSTATEID", SolvarixDB.Business);
                // A close-state filter also limits results to rows with STATE=2. That condition is
                // added only when CLOSESTATE is given.
                sQry += (nCloseState == null || string.IsNullOrEmpty(nCloseState.InnerText)) ? "" : " AND A.CLOSESTATE =" + SqlHelper.Parameter("CLOSESTATE", SolvarixDB.Business) + "  AND STATE=2";
                sQry += " ORDER BY BILLID";
                DbCommand cmd = db.GetSqlStringCommand(sQry);
                // Each call binds a value only when its node passed the same test that added the
                // clause above, so the placeholders and bound parameters stay in step. Year, month
                // and close state are typed Int32 here, while Query binds year and month as
                // String.
                AddFilterParameter(db, cmd, "REQUIREYEAR", DbType.Int32, nYear);
                AddFilterParameter(db, cmd, "REQUIREMONTH", DbType.Int32, nMonth);
                AddFilterParameter(db, cmd, "DEPTGUID", DbType.String, nDeptGuid);
                AddFilterParameter(db, cmd, "CREATORGUID", DbType.String, nUser);
                AddFilterParameter(db, cmd, "CSID", DbType.String, nCS);
                AddFilterParameter(db, cmd, "APPLYTYPE", DbType.String, nApplyType);
                AddFilterParameter(db, cmd, "SPECID", DbType.String, nSpec);
                AddFilterParameter(db, cmd, "WFSTATEID", DbType.String, nState);
                AddFilterParameter(db, cmd, "CLOSESTATE", DbType.Int32, nCloseState);
                if (nBegin != null && !string.IsNullOrEmpty(nBegin.InnerText))
                {
                    db.AddInParameter(cmd, "BDATE", DbType.DateTime, System.Convert.ToDateTime(nBegin.InnerText.Trim()));
                }
                // The DataSet is turned into XML with one "R" element per row. Callers read the
                // result from Rst.XML.
                Rst.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                Rst.ERROR = ex.Message;
            }
            return Rst;
        }

        /// <summary>
        /// Creates one bill on the caller's db and dbTrans. There is no try/catch, so any failure,
        /// including a duplicate bill number, reaches the caller, which owns the transaction. When
        /// AutoCode() returns 0, the bill number comes from the request's BILLID node. Otherwise
        /// GenerateCode builds it inside the same transaction.
        /// </summary>
        public override OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult Rst = new OperateResult();
            string sBillID = "";
            if (AutoCode() == 0)
            {
                // In this branch the BILLID node is required: if it is missing, SelectSingleNode
                // returns null and reading InnerText throws.
                sBillID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            }
            else
            {
                sBillID = GenerateCode(db, dbTrans);
            }

            // This is a duplicate check on BILLID. The parameter is named GUID but carries the
            // bill number.
            string sQry = "SELECT BILLID FROM WM_REQUIREMENT WHERE BILLID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
            DbCommand cmd = db.GetSqlStringCommand(sQry);
            db.AddInParameter(cmd, "GUID", DbType.String, sBillID);
            // The check runs inside dbTrans, so it also sees rows written earlier in the same
            // transaction. ExecuteScalar yields null when no row matches.
            object o = db.ExecuteScalar(cmd, dbTrans);
            if (o == null || o.ToString() == "")
            {
                #region
                // MASTER/GUID is required and becomes the new row's key. Every other MASTER field
                // is optional and stored as NULL when missing or empty.
                string sGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                XmlNode nCS = xmlDoc.SelectSingleNode("//MASTER/CSID");
                XmlNode nProject = xmlDoc.SelectSingleNode("//MASTER/PID");
                XmlNode nSpec = xmlDoc.SelectSingleNode("//MASTER/SPECID");
                XmlNode nYear = xmlDoc.SelectSingleNode("//MASTER/REQUIREYEAR");
                XmlNode nMonth = xmlDoc.SelectSingleNode("//MASTER/REQUIREMONTH");
                XmlNode nApplyType = xmlDoc.SelectSingleNode("//MASTER/APPLYTYPE");
                XmlNode nDeptGuid = xmlDoc.SelectSingleNode("//MASTER/DEPTGUID");
                XmlNode nDeptName = xmlDoc.SelectSingleNode("//MASTER/DEPTNAME");
                XmlNode nReqDate = xmlDoc.SelectSingleNode("//MASTER/REQUIREDATE");
                XmlNode nRemark = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                // One timestamp is used for both CREATEDATE and UPDATESTAMP. UPDATESTAMP is stored
                // as its OLE Automation double and also returned to the caller as a string in
                // Rst.UPDATESTAMP.
                DateTime dt = DateTime.Now;

                Rst.GUID = sGuid;
                Rst.UPDATESTAMP = dt.ToOADate().ToString();
                // The final bill number, which may have been generated, goes back to the caller
                // through CUSTOMERINFO.
                Rst.CUSTOMERINFO = sBillID;
                // STATE and CLOSESTATE are written as the literals 0 and 0. REQUIREMONEY is left
                // out here and filled in by the update after the detail rows are added.
                sQry = @"INSERT INTO WM_REQUIREMENT(GUID,BILLID,STATE,CLOSESTATE,REQUIREYEAR,REQUIREMONTH,REQUIREDATE,APPLYTYPE,DEPTGUID,DEPTNAME,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP,CSID,PID,SPECID,WFSTATEID,WFSTATENAME,REMARK) VALUES(" +
                            SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ",0,0," +
                            SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("REQUIREDATE", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("CSID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("PID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("SPECID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("WFSTATEID", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("WFSTATENAME", SolvarixDB.Business) + "," +
                            SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ")";
                cmd = db.GetSqlStringCommand(sQry);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, sGuid);
                db.AddInParameter(cmd, "BILLID", DbType.String, sBillID);
                // Missing or empty nodes are bound as null. Otherwise the trimmed text is passed,
                // even for Int16 and Date parameters, so turning it into a number or date is left
                // to the data provider.
                db.AddInParameter(cmd, "REQUIREYEAR", DbType.Int16, (nYear == null || string.IsNullOrEmpty(nYear.InnerText)) ? null : nYear.InnerText.Trim());
                db.AddInParameter(cmd, "REQUIREMONTH", DbType.Int16, (nMonth == null || string.IsNullOrEmpty(nMonth.InnerText)) ? null : nMonth.InnerText.Trim());
                db.AddInParameter(cmd, "REQUIREDATE", DbType.Date, (nReqDate == null || string.IsNullOrEmpty(nReqDate.InnerText)) ? null : nReqDate.InnerText.Trim());
                db.AddInParameter(cmd, "APPLYTYPE", DbType.String, (nApplyType == null || string.IsNullOrEmpty(nApplyType.InnerText)) ? null : nApplyType.InnerText.Trim());
                db.AddInParameter(cmd, "CSID", DbType.String, (nCS == null || string.IsNullOrEmpty(nCS.InnerText)) ? null : nCS.InnerText.Trim());
                db.AddInParameter(cmd, "PID", DbType.String, (nProject == null || string.IsNullOrEmpty(nProject.InnerText)) ? null : nProject.InnerText.Trim());
                db.AddInParameter(cmd, "SPECID", DbType.String, (nSpec == null || string.IsNullOrEmpty(nSpec.InnerText)) ? null : nSpec.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTGUID", DbType.String, (nDeptGuid == null || string.IsNullOrEmpty(nDeptGuid.InnerText)) ? null : nDeptGuid.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTNAME", DbType.String, (nDeptName == null || string.IsNullOrEmpty(nDeptName.InnerText)) ? null : nDeptName.InnerText.Trim());
                // Creator fields come from the logged-in user in Login, not from the request.
                db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(cmd, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, dt);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, dt.ToOADate());
                db.AddInParameter(cmd, "REMARK", DbType.String, (nRemark == null || string.IsNullOrEmpty(nRemark.InnerText)) ? null : nRemark.InnerText.Trim());
                // Every new bill starts in workflow state "Approve1" with the fixed state name
                // "编辑".
                db.AddInParameter(cmd, "WFSTATEID", DbType.String, "Approve1");
                db.AddInParameter(cmd, "WFSTATENAME", DbType.String, "编辑");
                db.ExecuteNonQuery(cmd, dbTrans);

                // Selects every R element at any depth under any MATS element. With no rows, the
                // loop is skipped and the bill total stays 0.
                XmlNodeList mp = (xmlDoc.SelectNodes("//MATS//R"));
                double d_fee = 0;
                for (int i = 0; i < mp.Count; i++)
                {
                    double cur_fee = 0;
                    // Each detail row gets a 1-based sequence number (i + 1) and reports its fee
                    // through cur_fee, which is added to the running total. For example, fees of
                    // 10.5 and 4.5 give a REQUIREMONEY of 15.
                    AddBillMaterial(sGuid, sBillID, i + 1, mp.Item(i), db, dbTrans,out cur_fee);
                    d_fee += cur_fee;
                }

                // This update must come after the loop, because the total is known only once every
                // detail row has been inserted. It runs in the same transaction as the insert.
                sQry = "UPDATE WM_REQUIREMENT SET " +
                       " REQUIREMONEY=" + SqlHelper.Parameter("REQUIREMONEY", SolvarixDB.Business) +
                       " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + "";
                cmd = db.GetSqlStringCommand(sQry);
                db.AddInParameter(cmd, "GUID", DbType.String, sGuid);
                db.AddInParameter(cmd, "REQUIREMONEY", DbType.Double, d_fee);
                db.ExecuteNonQuery(cmd, dbTrans);
                #endregion
            }
            else
            {
                // The exception message says the bill number already exists. Nothing has been
                // written by this method at this point.
                throw (new Exception("单据编号已存在。"));
            }
            return Rst;
        }

        /// <summary>
        /// Like Find, but matches the creator by partial name and filters on detail lines (material
        /// code, name, specs and MSID) through a subquery. Results are ordered by bill number,
        /// descending. There is no close-state filter, and errors go to Rst.ERROR.
        /// </summary>
        public override OperateResult Query(XmlDocument xmlDoc)
        {
            OperateResult Rst = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode nBegin = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode nEnd = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode nYear = xmlDoc.SelectSingleNode("//YEAR");
                XmlNode nMonth = xmlDoc.SelectSingleNode("//MONTH");
                XmlNode nDeptGuid = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode nCreator = xmlDoc.SelectSingleNode("//CREATOR");
                XmlNode nApplyType = xmlDoc.SelectSingleNode("//APPLYTYPE");
                XmlNode nCS = xmlDoc.SelectSingleNode("//CSID");
                XmlNode nSpec = xmlDoc.SelectSingleNode("//SPECID");
                XmlNode nState = xmlDoc.SelectSingleNode("//STATE");
                XmlNode nMsid = xmlDoc.SelectSingleNode("//MSID");
                XmlNode nMCode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode nMName = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode nSpecs = xmlDoc.SelectSingleNode("//SPECS");

                // MSID holds a comma-separated list of material prefixes. With no MSID node, the
                // array stays empty and no MSID group is added.
                string[] mats = new string[0];
                if (nMsid != null && !string.IsNullOrEmpty(nMsid.InnerText))
                {
                    // Split keeps empty entries and does not trim them. For example, "01,,02 "
                    // gives "01", "" and "02 ".
                    mats = nMsid.InnerText.Trim().Split(',');
                }

                string sQry = @"SELECT A.GUID,A.BILLID,A.REQUIREYEAR,A.REQUIREMONTH,A.DEPTNAME,A.APPLYTYPE,A.REQUIREMONEY,A.STATE,A.CREATORNAME,A.CREATEDATE,A.REMARK, B.CSNAME,D.PNAME,E.ITEMNAME AS SPECNAME,A.WFSTATENAME
                                FROM WM_REQUIREMENT A 
                                LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                                LEFT JOIN WM_PROJECT D ON A.PID=D.PID 
                                LEFT JOIN PUB_CATALOGITEMS E ON A.SPECID=E.ITEMGUID 
                                WHERE 1=1 ";
                sQry += (nBegin == null || string.IsNullOrEmpty(nBegin.InnerText)) ? "" : " AND A.CREATEDATE >=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business);
                sQry += (nEnd == null || string.IsNullOrEmpty(nEnd.InnerText)) ? "" : " AND A.CREATEDATE <" + SqlHelper.SqlDate(System.Convert.ToDateTime(nEnd.InnerText.Trim()).AddDays(1), SolvarixDB.Business) + "";
                sQry += (nYear == null || string.IsNullOrEmpty(nYear.InnerText)) ? "" : " AND A.REQUIREYEAR =" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + " ";
                sQry += (nMonth == null || string.IsNullOrEmpty(nMonth.InnerText)) ? "" : " AND A.REQUIREMONTH =" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + " ";
                sQry += (nDeptGuid == null || string.IsNullOrEmpty(nDeptGuid.InnerText)) ? "" : " AND A.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
                sQry += (nCreator == null || string.IsNullOrEmpty(nCreator.InnerText)) ? "" : " AND A.CREATORNAME LIKE " + SqlHelper.Parameter("CREATOR", SolvarixDB.Business) + " ";
                sQry += (nApplyType == null || string.IsNullOrEmpty(nApplyType.InnerText)) ? "" : " AND A.APPLYTYPE =" + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + " ";
                sQry += (nCS == null || string.IsNullOrEmpty(nCS.InnerText)) ? "" : " AND A.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                sQry += (nSpec == null || string.IsNullOrEmpty(nSpec.InnerText)) ? "" : " AND A.SPECID =" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + " ";
                sQry += (nState == null || string.IsNullOrEmpty(nState.InnerText)) ? "" : " AND A.WFSTATEID =" + SqlHelper.Parameter("WFSTATEID", SolvarixDB.Business) + " ";
                // This subquery is always added, so even with no material filters a bill must have
                // at least one row in WM_REQUIREMENTDETAIL to be returned.
                sQry += " AND A.GUID IN (SELECT BILLGUID FROM WM_REQUIREMENTDETAIL C WHERE 1=1 ";
                sQry += (nMCode == null || string.IsNullOrEmpty(nMCode.InnerText)) ? "" : " AND C.MCODE LIKE " + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + " ";
                sQry += (nMName == null || string.IsNullOrEmpty(nMName.InnerText)) ? "" : " AND C.MNAME LIKE " + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + " ";
                sQry += (nSpecs == null || string.IsNullOrEmpty(nSpecs.InnerText)) ? "" : " AND C.SPECS LIKE " + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + " ";
                if (mats.Length > 0)
                {
                    // The group starts with the always-false "1<>1" so each entry can be added as
                    // " OR ...". If every entry is empty, no OR is added, the group stays false,
                    // and no bill matches.
                    sQry += " AND (1<>1 ";
                    for (int i = 0; i < mats.Length; i++)
                    {
                        // Placeholder names use the array index (MSID0, MSID1, ...). Empty entries
                        // leave gaps, and the binding loop below uses the same index and the same
                        // empty test.
                        sQry += (mats[i] == "" ? "" : " OR C.MSID LIKE " + SqlHelper.Parameter("MSID" + i, SolvarixDB.Business) + " ");
                    }
                    sQry += " ) ";
                }

                // The closing parenthesis ends the IN (...) subquery opened above.
                sQry += ") ORDER BY A.BILLID DESC";
                DbCommand cmd = db.GetSqlStringCommand(sQry);
                AddFilterParameter(db, cmd, "REQUIREYEAR", DbType.String, nYear);
                AddFilterParameter(db, cmd, "REQUIREMONTH", DbType.String, nMonth);
                AddFilterParameter(db, cmd, "DEPTGUID", DbType.String, nDeptGuid);
                AddFilterParameter(db, cmd, "APPLYTYPE", DbType.String, nApplyType);
                AddFilterParameter(db, cmd, "CSID", DbType.String, nCS);
                AddFilterParameter(db, cmd, "SPECID", DbType.String, nSpec);
                AddFilterParameter(db, cmd, "WFSTATEID", DbType.String, nState);
                if (nBegin != null && !string.IsNullOrEmpty(nBegin.InnerText))
                {
                    db.AddInParameter(cmd, "BDATE", DbType.DateTime, System.Convert.ToDateTime(nBegin.InnerText.Trim()));
                }
                // Creator, material code, material name and specs are wrapped as "%value%", so
                // they match anywhere in the column.
                if (nCreator != null && !string.IsNullOrEmpty(nCreator.InnerText))
                {
                    AddLikeParameter(db, cmd, "CREATOR", nCreator.InnerText.Trim(), true, true);
                }
                if (nMCode != null && !string.IsNullOrEmpty(nMCode.InnerText))
                {
                    AddLikeParameter(db, cmd, "MCODE", nMCode.InnerText.Trim(), true, true);
                }
                if (nMName != null && !string.IsNullOrEmpty(nMName.InnerText))
                {
                    AddLikeParameter(db, cmd, "MNAME", nMName.InnerText.Trim(), true, true);
                }
                if (nSpecs != null && !string.IsNullOrEmpty(nSpecs.InnerText))
                {
                    AddLikeParameter(db, cmd, "SPECS", nSpecs.InnerText.Trim(), true, true);
                }
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != "")
                    {
                        // MSID entries get only a trailing "%", so they match by prefix. For
                        // example, "01" matches "0102" but not "1001".
                        AddLikeParameter(db, cmd, "MSID" + i, mats[i], false, true);
                    }
                }

                Rst.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception ex)
            {
                Rst.ERROR = ex.Message;
            }
            return Rst;
        }

        /// <summary>
        /// Builds a summary document &lt;Data&gt; containing Root (the summed material rows named
        /// MATS), RMK (per-detail remarks as R) and DEPT (per-department sums as R), in that order.
        /// Each helper opens its own Database and runs as a separate query. Any failure returns
        /// only Rst.ERROR.
        /// </summary>
        public OperateResult QueryMaterials(XmlDocument xmlDoc)
        {
            OperateResult Rst = new OperateResult();
            try
            {
                DataSet ds = SumMaterials(xmlDoc);
                DataSet ds2 = GetRemark(xmlDoc);
                DataSet ds3 = GetDept(xmlDoc);

                XmlDocument doc = new XmlDocument();
                XmlDocument doc2 = new XmlDocument();
                XmlDocument doc3 = new XmlDocument();

                doc.LoadXml(DataSetCast.DataSetToXml(ds, "MATS", "Root"));
                doc2.LoadXml(DataSetCast.DataSetToXml(ds2, "R", "RMK"));
                doc3.LoadXml(DataSetCast.DataSetToXml(ds3, "R", "DEPT"));

                XmlDocument docNew = new XmlDocument();
                XmlElement eRoot = docNew.CreateElement("Data");
                docNew.AppendChild(eRoot);

                XmlNode n1 = doc.SelectSingleNode("/Root");
                XmlNode n2 = doc2.SelectSingleNode("/RMK");
                XmlNode n3 = doc3.SelectSingleNode("/DEPT");

                // The three fragments are joined as raw OuterXml into the new root element.
                eRoot.InnerXml = n1.OuterXml + n2.OuterXml + n3.OuterXml;

                Rst.XML = docNew.OuterXml;
            }
            catch (Exception ex)
            {
                Rst.ERROR = ex.Message;
            }
            return Rst;
        }

        /// <summary>
        /// Sums CN1 as CN for each material of bills whose workflow state is 'End', grouped by
        /// material fields and the MP value from WM_MATCODE, and ordered by material code. Every
        /// filter applies to the master bill (B).
        /// </summary>
        private DataSet SumMaterials(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            XmlNode nYear = xmlDoc.SelectSingleNode("//YEAR");
            XmlNode nMonth = xmlDoc.SelectSingleNode("//MONTH");
            XmlNode nApplyType = xmlDoc.SelectSingleNode("//APPLYTYPE");
            XmlNode nCS = xmlDoc.SelectSingleNode("//CSID");
            XmlNode nDept = xmlDoc.SelectSingleNode("//DEPTGUID");
            XmlNode nSpec = xmlDoc.SelectSingleNode("//SPECID");
            XmlNode nPid = xmlDoc.SelectSingleNode("//PID");

            string sQry = @"SELECT A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MAINUNIT,SUM(A.CN1) AS CN,
                            C.MP                               
                            FROM WM_REQUIREMENTDETAIL A 
                            LEFT JOIN WM_REQUIREMENT B ON A.BILLGUID=B.GUID
                            LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID ";
            // The 'End' state is always required. The optional filters then narrow the result by
            // bill year, month, type, charge sort, department, spec and project.
            sQry += " WHERE WFSTATEID='End' ";
            sQry += (nYear == null || string.IsNullOrEmpty(nYear.InnerText)) ? "" : " AND B.REQUIREYEAR =" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + " ";
            sQry += (nMonth == null || string.IsNullOrEmpty(nMonth.InnerText)) ? "" : " AND B.REQUIREMONTH =" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + " ";
            sQry += (nApplyType == null || string.IsNullOrEmpty(nApplyType.InnerText)) ? "" : " AND B.APPLYTYPE =" + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + " ";
            sQry += (nCS == null || string.IsNullOrEmpty(nCS.InnerText)) ? "" : " AND B.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
            sQry += (nDept == null || string.IsNullOrEmpty(nDept.InnerText)) ? "" : " AND B.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
            sQry += (nSpec == null || string.IsNullOrEmpty(nSpec.InnerText)) ? "" : " AND B.SPECID =" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + " ";
            sQry += (nPid == null || string.IsNullOrEmpty(nPid.InnerText)) ? "" : " AND B.PID =" + SqlHelper.Parameter("PID", SolvarixDB.Business) + " ";
            sQry += " GROUP BY A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MAINUNIT,C.MP ORDER BY A.MCODE";
            DbCommand cmd = db.GetSqlStringCommand(sQry);
            // Binds the same seven optional filters as the clauses above, using the same
            // null-or-empty test for each.
            AddSummaryParameters(db, cmd, nYear, nMonth, nApplyType, nCS, nDept, nSpec, nPid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// Returns one MGUID and REMARK row per detail line of finished bills. There is no
        /// grouping, so a material appears once per detail line, ordered by material code.
        /// </summary>
        private DataSet GetRemark(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            XmlNode nYear = xmlDoc.SelectSingleNode("//YEAR");
            XmlNode nMonth = xmlDoc.SelectSingleNode("//MONTH");
            XmlNode nApplyType = xmlDoc.SelectSingleNode("//APPLYTYPE");
            XmlNode nCS = xmlDoc.SelectSingleNode("//CSID");
            XmlNode nDept = xmlDoc.SelectSingleNode("//DEPTGUID");
            XmlNode nSpec = xmlDoc.SelectSingleNode("//SPECID");
            XmlNode nPid = xmlDoc.SelectSingleNode("//PID");

            string sQry = @"SELECT A.MGUID,A.REMARK                             
                            FROM WM_REQUIREMENTDETAIL A 
                            LEFT JOIN WM_REQUIREMENT B ON A.BILLGUID=B.GUID
                            LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID ";
            sQry += " WHERE WFSTATEID='End' ";
            sQry += (nYear == null || string.IsNullOrEmpty(nYear.InnerText)) ? "" : " AND B.REQUIREYEAR =" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + " ";
            sQry += (nMonth == null || string.IsNullOrEmpty(nMonth.InnerText)) ? "" : " AND B.REQUIREMONTH =" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + " ";
            sQry += (nApplyType == null || string.IsNullOrEmpty(nApplyType.InnerText)) ? "" : " AND B.APPLYTYPE =" + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + " ";
            sQry += (nCS == null || string.IsNullOrEmpty(nCS.InnerText)) ? "" : " AND B.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
            sQry += (nDept == null || string.IsNullOrEmpty(nDept.InnerText)) ? "" : " AND B.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
            sQry += (nSpec == null || string.IsNullOrEmpty(nSpec.InnerText)) ? "" : " AND B.SPECID =" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + " ";
            sQry += (nPid == null || string.IsNullOrEmpty(nPid.InnerText)) ? "" : " AND B.PID =" + SqlHelper.Parameter("PID", SolvarixDB.Business) + " ";
            sQry += " ORDER BY A.MCODE";
            DbCommand cmd = db.GetSqlStringCommand(sQry);
            AddSummaryParameters(db, cmd, nYear, nMonth, nApplyType, nCS, nDept, nSpec, nPid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// Sums CN1 per material and per department name for finished bills, so one material can
        /// appear in several rows. The query has no ORDER BY, so row order is not fixed.
        /// </summary>
        private DataSet GetDept(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            XmlNode nYear = xmlDoc.SelectSingleNode("//YEAR");
            XmlNode nMonth = xmlDoc.SelectSingleNode("//MONTH");
            XmlNode nApplyType = xmlDoc.SelectSingleNode("//APPLYTYPE");
            XmlNode nCS = xmlDoc.SelectSingleNode("//CSID");
            XmlNode nDept = xmlDoc.SelectSingleNode("//DEPTGUID");
            XmlNode nSpec = xmlDoc.SelectSingleNode("//SPECID");
            XmlNode nPid = xmlDoc.SelectSingleNode("//PID");

            string sQry = @"SELECT A.MGUID,sum(A.CN1) AS CN,B.DEPTNAME
                            FROM WM_REQUIREMENTDETAIL A 
                            LEFT JOIN WM_REQUIREMENT B ON A.BILLGUID=B.GUID
                            LEFT JOIN WM_MATCODE C ON A.MGUID=C.GUID ";
            sQry += " WHERE WFSTATEID='End' ";
            sQry += (nYear == null || string.IsNullOrEmpty(nYear.InnerText)) ? "" : " AND B.REQUIREYEAR =" + SqlHelper.Parameter("REQUIREYEAR", SolvarixDB.Business) + " ";
            sQry += (nMonth == null || string.IsNullOrEmpty(nMonth.InnerText)) ? "" : " AND B.REQUIREMONTH =" + SqlHelper.Parameter("REQUIREMONTH", SolvarixDB.Business) + " ";
            sQry += (nApplyType == null || string.IsNullOrEmpty(nApplyType.InnerText)) ? "" : " AND B.APPLYTYPE =" + SqlHelper.Parameter("APPLYTYPE", SolvarixDB.Business) + " ";
            sQry += (nCS == null || string.IsNullOrEmpty(nCS.InnerText)) ? "" : " AND B.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
            sQry += (nDept == null || string.IsNullOrEmpty(nDept.InnerText)) ? "" : " AND B.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
            sQry += (nSpec == null || string.IsNullOrEmpty(nSpec.InnerText)) ? "" : " AND B.SPECID =" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + " ";
            sQry += (nPid == null || string.IsNullOrEmpty(nPid.InnerText)) ? "" : " AND B.PID =" + SqlHelper.Parameter("PID", SolvarixDB.Business) + " ";
            sQry += " GROUP BY A.MGUID,B.DEPTNAME ";
            DbCommand cmd = db.GetSqlStringCommand(sQry);
            AddSummaryParameters(db, cmd, nYear, nMonth, nApplyType, nCS, nDept, nSpec, nPid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// Shared by the three summary queries, whose clauses use these exact parameter names. All
        /// values are bound as String.
        /// </summary>
        private static void AddSummaryParameters(Database db, DbCommand cmd, XmlNode nYear, XmlNode nMonth, XmlNode nApplyType, XmlNode nCS, XmlNode nDept, XmlNode nSpec, XmlNode nPid)
        {
            AddFilterParameter(db, cmd, "REQUIREYEAR", DbType.String, nYear);
            AddFilterParameter(db, cmd, "REQUIREMONTH", DbType.String, nMonth);
            AddFilterParameter(db, cmd, "APPLYTYPE", DbType.String, nApplyType);
            AddFilterParameter(db, cmd, "CSID", DbType.String, nCS);
            AddFilterParameter(db, cmd, "DEPTGUID", DbType.String, nDept);
            AddFilterParameter(db, cmd, "SPECID", DbType.String, nSpec);
            AddFilterParameter(db, cmd, "PID", DbType.String, nPid);
        }

        /// <summary>
        /// Binds the trimmed node text only when the node exists and has text, the same test the
        /// query builders use for adding clauses. Whitespace-only text passes the test and is bound
        /// as an empty string.
        /// </summary>
        private static void AddFilterParameter(Database db, DbCommand cmd, string name, DbType type, XmlNode node)
        {
            if (node != null && !string.IsNullOrEmpty(node.InnerText))
            {
                db.AddInParameter(cmd, name, type, node.InnerText.Trim());
            }
        }

        /// <summary>
        /// Adds "%" before and/or after the value. Any "%" or "_" already in the value is not
        /// escaped, so it also acts as a wildcard in LIKE.
        /// </summary>
        private static void AddLikeParameter(Database db, DbCommand cmd, string name, string value, bool leading, bool trailing)
        {
            db.AddInParameter(cmd, name, DbType.String, (leading ? "%" : "") + value + (trailing ? "%" : ""));
        }
    }
}
