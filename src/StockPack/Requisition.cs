/*
 * Manages material requisition and return bills, stored as a master row in WM_REQUISITION plus
 * line rows in WM_REQUISITIONDETAIL. SaveBill parses the client XML and, inside one transaction,
 * hands it to Add, Update or Audit, which write the master row and then the lines. Forwards moves
 * a bill through the workflow by setting STATE, approver columns and the workflow state fields.
 * The stock-out callbacks and the Increase/Decrease helpers change each line's FN1/FN0 and
 * CLOSESTATE, then call UpdateCloseState to bring the master's close flag into line with its
 * details. The query methods add optional filters to a base SELECT and return the rows as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.WorkFlow.Activities;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// One instance carries no per-bill state: every method finds its rows by GUID and either opens
    /// its own connection or runs on the Database and DbTransaction handed in by its caller. The
    /// class acts as the bill type, as the IBizForm save target and as the IRouteHandle workflow
    /// callback.
    /// </summary>
    public class Requisition : SysConfig.BillType,IBizForm,IRouteHandle
    {
        /// <summary>
        /// Bill-type key handed to the BillType base, returned as the literal "LLD".
        /// </summary>
        protected override string BillID
        {
            get { return "LLD"; }
        }

        /// <summary>
        /// Master table name given to the base class; it is the same table all master-row SQL in
        /// this class reads and writes.
        /// </summary>
        protected override string TypeTable
        {
            get { return "WM_REQUISITION"; }
        }

        /// <summary>
        /// Name of the bill-number column, reported to the base class. Add enforces that this
        /// column is unique before it inserts.
        /// </summary>
        protected override string TableField
        {
            get { return "BillID"; }
        }

        /// <summary>
        /// 关闭物资退（领）料单
        /// </summary>
        /// <param name="xmlDoc"></param>
        public virtual OperateResult Close(XmlDocument xmlDoc)
        {
            // Failures come back in oper.ERROR rather than as exceptions, so callers must check
            // ERROR; on success GUID holds the bill's GUID.
            OperateResult oper = new OperateResult();

            // Public entry points like this one open their own connection and transaction, while
            // the helpers that take db and dbTrans run inside the caller's transaction.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    // If the GUID node is missing, SelectSingleNode returns null and the InnerText
                    // access throws inside the try. The catch then rolls back and puts the message
                    // in ERROR.
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    // The master is closed without looking at quantities. The next statement
                    // closes every line of the bill the same way, whatever its FN1 and CN1.
                    string sql = "UPDATE WM_REQUISITION SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    // This is a new command, so the parameter name GUID is added again. The value
                    // is the master GUID, matched against the lines' BILLGUID.
                    sql = "UPDATE WM_REQUISITIONDETAIL SET CLOSESTATE=1 WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    oper.GUID = guid;

                    // The log is written only after the commit, so a rolled-back close leaves no
                    // log entry.
                    dbTrans.Commit();

                    // BILLFLAG comes from the request document, not from the row. "0" picks the
                    // return-bill wording (物资退料单) and any other value picks the requisition
                    // wording (物资领料单). The other logging blocks in this class follow the same
                    // split.
                    string billFlag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (billFlag == "0")
                    {
                        Log.Write("[WM_REQUISITION]", "物资退料单", Log.LogType.UPDATE, "关闭物资退料单[" + guid + "]");
                    }
                    else
                    {
                        Log.Write("[WM_REQUISITION]", "物资领料单", Log.LogType.UPDATE, "关闭物资领料单[" + guid + "]");
                    }
                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }


            return oper;
        }

        /// <summary>
        /// 反关闭物资退（领）料单
        /// </summary>
        /// <param name="xmlDoc"></param>
        public virtual OperateResult Disclose(XmlDocument xmlDoc)
        {
            // Reopening is the reverse of Close, but it first checks that at least one line can
            // actually be issued again.
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    // ExecuteScalar returns the first column of the first row, or null when no row
                    // matches. So null means the bill has no line that is closed and still has FN1
                    // below CN1.
                    string sql = "SELECT * FROM WM_REQUISITIONDETAIL WHERE CLOSESTATE=1 AND FN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);

                    if(db.ExecuteScalar(cmd,dbTrans)==null)
                    {
                        oper.ERROR = "该单据不能被反关闭。";
                        // The early return leaves the using block, which disposes the connection;
                        // the transaction is never committed, and nothing has been written yet.
                        // The message says the bill cannot be reopened.
                        return oper;
                    }

                    // The master is reopened unconditionally once the check has passed.
                    sql = "UPDATE WM_REQUISITION SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    // Only lines with FN1 below CN1 reopen. Example: with CN1=10, a line at FN1=10
                    // stays closed and a line at FN1=4 reopens.
                    sql = "UPDATE WM_REQUISITIONDETAIL SET CLOSESTATE=0 WHERE FN1<CN1 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    db.ExecuteNonQuery(cmd, dbTrans);

                    oper.GUID = guid;

                    dbTrans.Commit();

                    string billFlag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (billFlag == "0")
                    {
                        Log.Write("[WM_REQUISITION]", "物资退料单", Log.LogType.UPDATE, "反关闭物资退料单[" + guid + "]");
                    }
                    else
                    {
                        Log.Write("[WM_REQUISITION]", "物资领料单", Log.LogType.UPDATE, "反关闭物资领料单[" + guid + "]");
                    }
                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;
        }
        /// <summary>
        /// 关闭物资退（领）料单明细
        /// </summary>
        /// <param name="xmlDoc"></param>
        public virtual OperateResult CloseMaterials(XmlDocument xmlDoc)
        {
            // Closes chosen detail lines, then recomputes the master's close flag from whatever
            // lines are still open.
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    // GUIDLIST is a comma-separated list of detail GUIDs, for example "A,B". Each
                    // piece is used as-is, with no trimming of individual entries.
                    string guids = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                    string[] guidlist = guids.Split(',');
                    string guid = "";
                    // CloseMaterial returns the BILLGUID of the line it closed. After the loop,
                    // guid holds the bill of the last entry, and only that bill is rolled up next.
                    for (int i = 0; i < guidlist.Length; i++)
                    {
                        guid = CloseMaterial(guidlist[i],db,dbTrans);
                    }

                    // With every line of the bill now closed, UpdateCloseState sets the master to
                    // 1. If any line is still open, the master is set to 0.
                    UpdateCloseState(guid,db,dbTrans);

                    // Commit happens only after every line and the roll-up have succeeded. Any
                    // exception on the way rolls back all lines in the list.
                    dbTrans.Commit();

                    string billFlag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (billFlag == "0")
                    {
                        // The log message carries the bill GUID from the roll-up, not the list of
                        // line GUIDs.
                        Log.Write("[WM_REQUISITIONDETAIL]", "物资退料单", Log.LogType.UPDATE, "关闭物资退料单明细[" + guid + "]");
                    }
                    else
                    {
                        Log.Write("[WM_REQUISITIONDETAIL]", "物资领料单", Log.LogType.UPDATE, "关闭物资领料单明细[" + guid + "]");
                    }
                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;
        }
        /// <summary>
        /// 关闭物资退（领）料单明细
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual string CloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            // The close is unconditional; quantities are not checked.
            string sql = "UPDATE WM_REQUISITIONDETAIL SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);

            // The bill GUID is read back within the same transaction. For an unknown line GUID,
            // ExecuteScalar returns null and ToString throws, which the calling method turns into
            // ERROR and a rollback.
            sql = "SELECT BILLGUID FROM WM_REQUISITIONDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);

            return db.ExecuteScalar(cmd, dbTrans).ToString();


        }

        /// <summary>
        /// 反关闭物资退（领）料单明细
        /// </summary>
        /// <param name="xmlDoc"></param>
        public virtual OperateResult DiscloseMaterials(XmlDocument xmlDoc)
        {
            // Reopens the chosen detail lines. DiscloseMaterial throws on the first line that is
            // not eligible, so the whole list either reopens together or not at all.
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    // Same comma-separated GUIDLIST format as CloseMaterials.
                    string guids = xmlDoc.SelectSingleNode("//GUIDLIST").InnerText.Trim();
                    string[] guidlist = guids.Split(',');
                    string guid = "";
                    for (int i = 0; i < guidlist.Length; i++)
                    {
                        guid = DiscloseMaterial(guidlist[i], db, dbTrans);
                    }

                    // The roll-up uses the bill of the last list entry. Since a line has just
                    // reopened, the master normally ends at CLOSESTATE 0.
                    UpdateCloseState(guid, db, dbTrans);

                    dbTrans.Commit();

                    string billFlag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                    if (billFlag == "0")
                    {
                        // Unlike CloseMaterials, this log message carries the whole GUIDLIST
                        // string rather than a single bill GUID.
                        Log.Write("WM_REQUISITIONDETAIL]", "物资退料单", Log.LogType.UPDATE, "反关闭物资退料单明细[" + guids + "]");
                    }
                    else
                    {
                        Log.Write("WM_REQUISITIONDETAIL]", "物资领料单", Log.LogType.UPDATE, "反关闭物资领料单明细[" + guids + "]");
                    }
                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;
        }
        /// <summary>
        /// 反关闭物资退（领）料单明细
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual string DiscloseMaterial(string guid, Database db, DbTransaction dbTrans)
        {
            // Looks for a reason to refuse: the line is already open, or FN1 has reached CN1. If
            // such a row exists, its SHOWORDER goes into the message, which says only closed lines
            // with issued quantity below the audited quantity can be reopened.
            string sql = "SELECT * FROM WM_REQUISITIONDETAIL WHERE (CLOSESTATE=0 OR FN1>= CN1)  AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            DataSet ds=db.ExecuteDataSet(cmd,dbTrans);
            if(ds.Tables[0].Rows.Count>0)
            {
                string showOrder = ds.Tables[0].Rows[0]["SHOWORDER"].ToString();

                // The exception is caught by DiscloseMaterials, which rolls back every line
                // reopened earlier in the same list.
                throw new Exception("第" + showOrder + "行物料不能反关闭\r\n只有状态为关闭，并且已出库数量小于审核数量的时候才能反关闭。");
            }

            // The FN1< CN1 condition repeats the check above. For an existing line that passed the
            // check, this update therefore always applies.
            sql = "UPDATE WM_REQUISITIONDETAIL SET CLOSESTATE=0 WHERE FN1< CN1 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd, dbTrans);


            // As in CloseMaterial, the BILLGUID is returned so the caller can roll up the master.
            // An unknown line GUID passes the check (no row found) but then throws here on the
            // null scalar.
            sql = "SELECT BILLGUID FROM WM_REQUISITIONDETAIL WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);

            return db.ExecuteScalar(cmd, dbTrans).ToString();


        }

        /// <summary>
        /// 更新物资退（领）料单状态
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public virtual string UpdateCloseState(string guid, Database db, DbTransaction dbTrans)
        {
            // ExecuteScalar returns the GUID of some open line, or null when every line of the
            // bill is closed or the bill has no lines.
            string sql = "SELECT GUID FROM WM_REQUISITIONDETAIL WHERE CLOSESTATE=0 AND BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);

            object value = db.ExecuteScalar(cmd, dbTrans);
            // No open line, including a bill with no lines at all, closes the master; any open
            // line reopens it. Example: lines at 1,1 give master 1, and lines at 1,0 give master
            // 0.
            if (value == null || value.ToString() == "")
            {
                sql = "UPDATE WM_REQUISITION SET CLOSESTATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }
            else
            {
                sql = "UPDATE WM_REQUISITION SET CLOSESTATE=0 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            }

            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);

            // Returns the affected-row count as text, "1" for an existing master and "0" when the
            // GUID matches nothing. Callers in this class ignore it.
            return db.ExecuteNonQuery(cmd, dbTrans).ToString();
        }

        /// <summary>
        /// 物资出库审核回调函数
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="db"></param>
        /// <param name="dbTran"></param>
        public virtual void StockOutConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            // mat.OBDID is used as the detail-line GUID and mat.OBID as the bill GUID. These names
            // match the aliases GetBillMaterialsForStockOut returns for A.GUID and A.BILLGUID.
            string sql = "SELECT CN1,CN0,FN1,FN0,CLOSESTATE FROM WM_REQUISITIONDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.OBDID);
            DataTable dT_Req = db.ExecuteDataSet(cmd, dbTran).Tables[0];

            double percent = Parameters.EDNumberPercent / 100d;

            if (dT_Req.Rows.Count > 0)
            {
                // Quantities are rounded to 6 decimals, so sums of doubles compare against CN1
                // without tiny drift deciding the outcome.
                double rn1 = BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["CN1"]), 6);
                double? rn0 = null;
                // CN0 and FN0 can be NULL on lines without a conversion factor, so both are kept
                // as nullable. A comparison against a null rn0 is always false in C#.
                if(dT_Req.Rows[0]["CN0"] != DBNull.Value)
                {
                    rn0 = Convert.ToDouble(dT_Req.Rows[0]["CN0"]);
                }
                double fn1 = BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["FN1"]), 6);
                double? fn0 = null;
                if (dT_Req.Rows[0]["FN0"] != DBNull.Value)
                {
                    fn0 = BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["FN0"]), 6);
                }

                // A closed line refuses further stock-out; the message says the source bill of
                // that line is closed.
                if(1==Convert.ToInt32(dT_Req.Rows[0]["CLOSESTATE"]))
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料对应的源单据已关闭。");
                }

                // Overrun check on the running total. Example: CN1=10 and FN1=7; mat.N1=4 gives 11
                // and throws, while mat.N1=3 gives exactly 10 and passes.
                if (mat.N1.Value + fn1 > rn1)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料累计出库数量不能超出领料单审核数量。");
                }

                int state = 0;
                // The line closes when the CloseRequisitionAlways setting is 1, when the new total
                // reaches CN1, or when a stored FN0 exists and the second-unit total reaches CN0.
                // Continuing the example, 7+3=10 reaches CN1=10, so state becomes 1.
                if (1 == Parameters.CloseRequisitionAlways || (mat.N1.Value + fn1 >= rn1) || (null != fn0 && (mat.N0.Value + fn0) >= rn0))
                    state = 1;

                // The UPDATE is built in pieces, so the p2 clause and the p2 parameter must be
                // added under the same mat.N0 condition; otherwise the placeholder has no value.
                sql = "UPDATE WM_REQUISITIONDETAIL SET FN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                // FN0 is written only when the stock-out line carries a second-unit quantity; a
                // stored FN0 that is still null counts as 0.
                if (mat.N0 != null)
                {
                    sql += ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business);
                }
                sql += ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                // FN1 is written as stored value plus this stock-out, not as an increment in SQL,
                // so the earlier read and this write must stay in the same transaction.
                db.AddInParameter(cmd, "p1", DbType.Double, mat.N1.Value + fn1);
                if (mat.N0 != null)
                {
                    db.AddInParameter(cmd, "p2", DbType.Double, mat.N0.Value + (fn0 ?? 0));
                }
                db.AddInParameter(cmd, "p3", DbType.Double, state);
                db.AddInParameter(cmd, "p4", DbType.String, mat.OBDID);
                db.ExecuteNonQuery(cmd, dbTran);

                // After the line's own CLOSESTATE changes, the master flag is recomputed from all
                // of the bill's lines.
                UpdateCloseState(mat.OBID, db, dbTran);
                return;

            }
            else
                throw new Exception("第" + mat.ShowOrder + "行物料对应的领料明细已不存在。");
        }

        /// <summary>
        /// Undoing a stock-out confirmation unpacks the bill, line, quantities and row number from
        /// mat and delegates to DecreaseOutStockNumber. mat.N1.Value throws
        /// InvalidOperationException when N1 has no value.
        /// </summary>
        public virtual void StockOutUndoConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            string obGuid = mat.OBID;
            string billDetailGuid = mat.OBDID;
            double n1 = mat.N1.Value;
            double? n0 = mat.N0;
            int lineNo = mat.ShowOrder;

            DecreaseOutStockNumber(obGuid, billDetailGuid, n1,n0,lineNo, db, dbTran);
        }
        /// <summary>
        /// 冲减领料单已出库数量
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="billDetailGuid"></param>
        /// <param name="n1"></param>
        /// <param name="db"></param>
        /// <param name="dbTran"></param>
        public void DecreaseOutStockNumber(string billGuid,string billDetailGuid,double n1,double? n0,int lineNo, Database db, DbTransaction dbTran)
        {
            // CN0 is not read, because reversing a stock-out only compares against CN1.
            string sql = "SELECT CN1,FN1,FN0,CLOSESTATE FROM WM_REQUISITIONDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, billDetailGuid);
            DataTable dT_Req = db.ExecuteDataSet(cmd, dbTran).Tables[0];
            if (dT_Req.Rows.Count > 0)
            {
                double rn1 = BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["CN1"]), 6);
                double fn1 = BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["FN1"]), 6);
                double? fn0 = null;

                // A reversal cannot take more than has been issued; the message names the original
                // ("blue") requisition line. Example: FN1=5 and n1=6 throws.
                if(n1>fn1)
                {
                    throw new Exception("第" + lineNo + "行物料数量不能超出对应蓝字领料单的已出库数量。");
                }

                // The line keeps its current CLOSESTATE unless the new total falls below CN1, in
                // which case it reopens. Example: CN1=10, FN1=10 and closed; n1=3 leaves 7, so
                // state becomes 0. With n1=0 the total stays 10 and the state is kept.
                int state = Convert.ToInt32(dT_Req.Rows[0]["CLOSESTATE"]);
                if (fn1 - n1 < rn1)
                    state = 0;

                sql = "UPDATE WM_REQUISITIONDETAIL SET FN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                // FN0 is read and written only when a second-unit amount is being reversed. In
                // that case the p2 placeholder and its parameter are added together.
                if (n0 != null)
                {
                    fn0 = Convert.ToDouble(dT_Req.Rows[0]["FN0"]);
                    sql += ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business);
                }
                sql += ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "p1", DbType.Double, fn1 - n1 );
                if (n0 != null)
                {
                    db.AddInParameter(cmd, "p2", DbType.Double, fn0.Value - n0.Value);
                }
                db.AddInParameter(cmd, "p3", DbType.Double, state);
                db.AddInParameter(cmd, "p4", DbType.String, billDetailGuid);
                db.ExecuteNonQuery(cmd, dbTran);

                // Reopening a line here can reopen the master through the roll-up.
                UpdateCloseState(billGuid, db, dbTran);
                return;

            }
            else
                throw new Exception("第" + lineNo + "行物料对应的蓝字领料明细已不存在。");
        }
        /// <summary>
        /// 增加领料单已出库数量
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="billDetailGuid"></param>
        /// <param name="n1"></param>
        /// <param name="db"></param>
        /// <param name="dbTran"></param>
        public void IncreaseOutStockNumber(string billGuid, string billDetailGuid, double n1, double? n0,int lineNo, Database db, DbTransaction dbTran)
        {
            // Same job as StockOutConfirmCallBack but driven by plain arguments. It does not
            // refuse closed lines and does not consult CloseRequisitionAlways, so the line's new
            // state depends only on the FN1 total.
            string sql = "SELECT CN1,FN1,FN0,CLOSESTATE FROM WM_REQUISITIONDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, billDetailGuid);
            DataTable dT_Req = db.ExecuteDataSet(cmd, dbTran).Tables[0];

            double percent = Parameters.EDNumberPercent / 100d;

            if (dT_Req.Rows.Count > 0)
            {
                double rn1 = BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["CN1"]), 6);
                double fn1 = BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["FN1"]), 6);
                double? fn0 = null;
                // Example: CN1=10 and FN1=6; n1=5 gives 11 and throws, while n1=4 gives 10 and is
                // accepted.
                if (n1+fn1 > rn1)
                {
                    throw new Exception("第" + lineNo + "行物料出库数量不能超出领料单审核数量。");
                }

                // Unlike DecreaseOutStockNumber, the stored state is not carried over. Any total
                // below CN1 writes 0, so a line closed earlier is reopened.
                int state = 0;
                if(n1+fn1>=rn1)
                    state = 1;

                sql = "UPDATE WM_REQUISITIONDETAIL SET FN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                if (n0 != null)
                {
                    // FN0 is rounded here and must already hold a value; fn0.Value is used when
                    // the parameter is built.
                    fn0 =  BillFrameWork.Round(Convert.ToDouble(dT_Req.Rows[0]["FN0"]), 6);
                    sql += ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business);
                }
                sql += ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "p1", DbType.Double, n1 + fn1);
                if (n0 != null)
                {
                    db.AddInParameter(cmd, "p2", DbType.Double, n0.Value + fn0.Value);
                }
                db.AddInParameter(cmd, "p3", DbType.Double, state);
                db.AddInParameter(cmd, "p4", DbType.String, billDetailGuid);
                db.ExecuteNonQuery(cmd, dbTran);

                // Master close flag recomputed after the line update, as in the other quantity
                // methods.
                UpdateCloseState(billGuid, db, dbTran);
                return;

            }
            else
                throw new Exception("第" + lineNo + "行物料对应的领料明细已不存在。");
        }

        /// <summary>
        /// Sets STATE to 4 outside any transaction, so the write is committed on its own. Find
        /// hides STATE 4 unless a STATE filter is given, and Query always hides it. Forwards calls
        /// this for the Invalid workflow state.
        /// </summary>
        public void BlankOut(RouteArgs args)
        {
            string guid = args.DataGuid.ToString();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string sql = "UPDATE WM_REQUISITION SET STATE=4 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, guid);
            db.ExecuteNonQuery(cmd);
        }



        #region "IBizForm 成员"

        /// <summary>
        /// The string form is parsed and passed to SaveBill. A malformed string makes LoadXml throw
        /// XmlException before SaveBill's catch is reached, so that error escapes as an exception
        /// rather than as ERROR.
        /// </summary>
        OperateResult IBizForm.Save(string xmlBizData)
        {
            XmlDocument xDom = new XmlDocument();
            xDom.LoadXml(xmlBizData);
            return SaveBill(xDom);
        }

        OperateResult IBizForm.Save(XmlDocument bizData)
        {
            return null;
        }

        #endregion

        #region "IRouteHandle 成员"

        /// <summary>
        /// A backward workflow step changes nothing in the database and is always accepted.
        /// </summary>
        bool IRouteHandle.Backwards(RouteArgs args)
        {
            return true;
        }

        bool IRouteHandle.Forwards(RouteArgs args)
        {
            // DataGuid is the bill GUID and CustomString is the target workflow state id. The
            // user's PERSONNAME is what gets stored in the approver columns.
            string dataGuid = args.DataGuid.ToString();
            string customString = args.CustomString;
            string customStringName = args.CustomStringName;
            string opinion = args.Opinion;
            string userGuid = args.UserGuid;
            string userName = UserInfo.GetUserInfo(userGuid)["PERSONNAME"];

            string sql = "";
            try
            {
                // No transaction spans this method: GetBillInfo, CheckNumber and each
                // ExecuteNonQuery below use their own connections. A failure part-way leaves
                // earlier updates in place.
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DataSet ds = GetBillInfo(dataGuid);
                DataTable ds1 = ds.Tables[0];

                // If CustomString equals a BillSysState name, it is treated as a system state. Any
                // other id is handled as an ordinary forward step in the final else branch.
                string[] states = Enum.GetNames(typeof(BillSysState));
                if (ds1.Rows.Count > 0)
                {
                    // The stock check runs against the bill's current STATE before any change. A
                    // thrown exception stops the transition before anything is written.
                    CheckByState(dataGuid, customString, Convert.ToInt32(ds1.Rows[0]["STATE"]));
                    if (states.Contains(customString))
                    {
                        BillSysState state = (BillSysState)Enum.Parse(typeof(BillSysState), customString);

                        // At End, AGREE "1" runs CheckNumber with callBack true, which validates
                        // and then draws down requirement quantities, and sets STATE 2. Any other
                        // AGREE value sets STATE 3 with no draw-down. LASTAPPROVER is recorded
                        // either way.
                        if (state == BillSysState.End)
                        {
                            if (ds1.Rows[0]["AGREE"].ToString() == "1")
                            {
                                CheckNumber(dataGuid, true);
                                sql = "UPDATE WM_REQUISITION SET STATE=2,LASTAPPROVER=" + SqlHelper.Parameter("LASTAPPROVER", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                            }
                            else
                                sql = "UPDATE WM_REQUISITION SET STATE=3,LASTAPPROVER=" + SqlHelper.Parameter("LASTAPPROVER", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                            DbCommand cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dataGuid);
                            db.AddInParameter(cmd, "LASTAPPROVER", DbType.String, userName);
                            db.ExecuteNonQuery(cmd);
                        }
                        else if (state == BillSysState.Invalid)
                        {
                            // Invalid sets STATE 4 through BlankOut. The workflow fields below are
                            // still written.
                            this.BlankOut(args);
        	            }
                        else if (state != BillSysState.Reject)		
                        {
                            // Approve1 to Approve5 map to columns APPROVER1 to APPROVER5. Any
                            // other enum name leaves approverCol empty, so the UPDATE sets only
                            // STATE=1.
                            string approverCol = string.Empty;
                            if (state == BillSysState.Approve1)
                            {
                                approverCol = "APPROVER1";
                            }
                            else if (state == BillSysState.Approve2)
                            {
                                approverCol = "APPROVER2";
                            }
                            else if (state == BillSysState.Approve3)
                            {
                                approverCol = "APPROVER3";
                            }
                            else if (state == BillSysState.Approve4)
                            {
                                approverCol = "APPROVER4";
                            }
                            else if (state == BillSysState.Approve5)
                            {
                                approverCol = "APPROVER5";
                            }
                            // CheckNumber with false only validates against the remaining
                            // requirement quantity; nothing is drawn down before End.
                            CheckNumber(dataGuid, false);
                            sql = "UPDATE WM_REQUISITION SET STATE=1";
                            if (!string.IsNullOrEmpty(approverCol))
                            {
                                // The column name comes from the fixed list above, never from
                                // input, and only the approver's name is passed as a parameter.
                                sql += "," + approverCol + "=" + SqlHelper.Parameter("APPROVER", SolvarixDB.Business);
                            }
                            sql += " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                            DbCommand cmd = db.GetSqlStringCommand(sql);
                            db.AddInParameter(cmd, "GUID", DbType.String, dataGuid);
                            if (!string.IsNullOrEmpty(approverCol))
                            {
                                db.AddInParameter(cmd, "APPROVER", DbType.String, userName);
                            }
                            db.ExecuteNonQuery(cmd);
                        }

                    }
                    else
                    {
                        // A workflow id that is not a BillSysState name behaves like an
                        // intermediate step with no approver column: validate, then STATE 1.
                        CheckNumber(dataGuid, false);
                        sql = "UPDATE WM_REQUISITION SET STATE=1 WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                        DbCommand cmd = db.GetSqlStringCommand(sql);
                        db.AddInParameter(cmd, "GUID", DbType.String, dataGuid);
                        db.ExecuteNonQuery(cmd);
                    }

                    // Every branch, including Reject and Invalid, records the target state id and
                    // its display name on the master.
                    sql = "UPDATE WM_REQUISITION SET WFSTATEID=" + SqlHelper.Parameter("WFSTATEID", SolvarixDB.Business) + ",WFSTATENAME=" + SqlHelper.Parameter("WFSTATENAME", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);

                    DbCommand cmd1 = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd1, "GUID", DbType.String, dataGuid);
                    db.AddInParameter(cmd1, "WFSTATEID", DbType.String, customString);
                    db.AddInParameter(cmd1, "WFSTATENAME", DbType.String, customStringName);
                    db.ExecuteNonQuery(cmd1);

                    // BILLFLAG and BILLID come from the row read at the start, before this
                    // method's updates.
                    string billFlag = ds1.Rows[0]["BILLFLAG"].ToString().Trim();
                    if (billFlag == "0")
                    {
                        Log.Write("[WM_REQUISITION]", "物资退料单", Log.LogType.UPDATE, "提交物资退料单[" + ds1.Rows[0]["BILLID"].ToString() + "]");
                    }
                    else
                    {
                        Log.Write("[WM_REQUISITION]", "物资领料单", Log.LogType.UPDATE, "提交物资领料单[" + ds1.Rows[0]["BILLID"].ToString() + "]");
                    }
                }
                else
                {
                    // If the bill is gone, the exception propagates to the workflow caller; the
                    // message says the submitted bill no longer exists.
                    throw new Exception("提交的单据已不存在。");
                }

                return true;
            }
            catch
            {
                // The bare rethrow keeps the original stack trace. Forwards reports failure only
                // by exception, never by returning false.
                throw;
            }
        }

        #endregion

        /// <summary>
        /// 查询领料单
        /// </summary>
        /// <param name="xmlDoc"></param>
        public OperateResult Find(XmlDocument xmlDoc)
        {
            // Every filter is optional: a missing node or empty text adds no clause. Dates are
            // written into the SQL text by SqlHelper.SqlDate, and the other values are bound as
            // parameters.
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode BDATE = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode EDATE = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode DEPTGUID = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                XmlNode PID = xmlDoc.SelectSingleNode("//PID");
                XmlNode CREATORGUID = xmlDoc.SelectSingleNode("//CREATORGUID");
                XmlNode STATE = xmlDoc.SelectSingleNode("//STATE");
                XmlNode BILLFLAG = xmlDoc.SelectSingleNode("//BILLFLAG");
                XmlNode CLOSESTATE = xmlDoc.SelectSingleNode("//CLOSESTATE");

                string sql = @"SELECT A.GUID, A.BILLID, A.REQUISITELDATE, A.DEPTNAME , A.REQUISITENAME,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,A.CLOSESTATE,A.BILLFLAG,
                                B.CSNAME,
                                C.PNAME
                                FROM WM_REQUISITION A 
                                LEFT JOIN WM_CHARGESORT  B ON B.CSID=A.CSID
                                LEFT JOIN WM_PROJECT  C ON C.PID =A.PID
                                WHERE 1=1 ";

                sql += BDATE == null || string.IsNullOrEmpty(BDATE.InnerText) ? "" : " AND A.REQUISITELDATE   >=" + SqlHelper.SqlDate(BDATE.InnerText.Trim(), SolvarixDB.Business);
                // The end date gets one day added and is compared with "<", so rows at any time on
                // the chosen end day still match.
                sql += EDATE == null || string.IsNullOrEmpty(EDATE.InnerText) ? "" : " AND A.REQUISITELDATE   <" + SqlHelper.SqlDate(Convert.ToDateTime(EDATE.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                sql += DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? "" : " AND A.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
                sql += CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? "" : " AND A.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                sql += PID == null || string.IsNullOrEmpty(PID.InnerText) ? "" : " AND A.PID =" + SqlHelper.Parameter("PID", SolvarixDB.Business) + " ";
                sql += CREATORGUID == null || string.IsNullOrEmpty(CREATORGUID.InnerText) ? "" : " AND A.CREATORGUID =" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + " ";
                // With no STATE filter, rows at STATE 4 (set by BlankOut) are hidden; an explicit
                // STATE filter, even 4, replaces that exclusion.
                sql += STATE == null || string.IsNullOrEmpty(STATE.InnerText) ? " AND A.STATE<>4 " : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                sql += BILLFLAG == null || string.IsNullOrEmpty(BILLFLAG.InnerText) ? "" : " AND A.BILLFLAG =" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business);
                // Filtering by CLOSESTATE also limits results to STATE 2, through the unqualified
                // STATE column.
                sql += CLOSESTATE == null || string.IsNullOrEmpty(CLOSESTATE.InnerText) ? "" : " AND A.CLOSESTATE =" + SqlHelper.Parameter("CLOSESTATE", SolvarixDB.Business) + "  AND STATE=2";

                sql += " ORDER BY A.BILLID";

                // Each parameter is added under exactly the same condition as its clause. Changing
                // one condition without the other leaves a placeholder without a value, or a value
                // without a placeholder.
                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (DEPTGUID != null && !string.IsNullOrEmpty(DEPTGUID.InnerText))
                    db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID.InnerText.Trim());
                if (CSID != null && !string.IsNullOrEmpty(CSID.InnerText))
                    db.AddInParameter(cmd, "CSID", DbType.String, CSID.InnerText.Trim());
                if (PID != null && !string.IsNullOrEmpty(PID.InnerText))
                    db.AddInParameter(cmd, "PID", DbType.String, PID.InnerText.Trim());
                if (CREATORGUID != null && !string.IsNullOrEmpty(CREATORGUID.InnerText))
                    db.AddInParameter(cmd, "CREATORGUID", DbType.String, CREATORGUID.InnerText.Trim());
                if (STATE != null && !string.IsNullOrEmpty(STATE.InnerText))
                    db.AddInParameter(cmd, "STATE", DbType.Int32, STATE.InnerText.Trim());
                if (BILLFLAG != null && !string.IsNullOrEmpty(BILLFLAG.InnerText))
                    db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, BILLFLAG.InnerText.Trim());
                if (CLOSESTATE != null && !string.IsNullOrEmpty(CLOSESTATE.InnerText))
                    db.AddInParameter(cmd, "CLOSESTATE", DbType.Int32, CLOSESTATE.InnerText.Trim());
                // Rows are serialized with element name R, the same row name the other query
                // methods use.
                oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception exp)
            {
                oper.ERROR = exp.Message;
            }
            return oper;
        }

        /// <summary>
        /// 查询领料单
        /// </summary>
        /// <param name="xmlDoc"></param>
        public OperateResult Query(XmlDocument xmlDoc)
        {
            // Unlike Find, this can filter on line and material fields and always hides STATE 4
            // bills.
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode BDATE = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode EDATE = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode DEPTGUID = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                XmlNode MSORT = xmlDoc.SelectSingleNode("//MSORT");
                XmlNode MCODE = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode MNAME = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode SPECS = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode STATE = xmlDoc.SelectSingleNode("//STATE");
                XmlNode BILLID = xmlDoc.SelectSingleNode("//BILLID");

                // DISTINCT is needed because the joins to lines and material codes repeat a master
                // row once per matching line.
                string sql = @"SELECT DISTINCT A.GUID, A.BILLID, A.REQUISITELDATE,A.DEPTNAME , A.REQUISITENAME,A.CREATORGUID,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.STATE,A.CLOSESTATE,A.BILLFLAG,
                                B.CSNAME,E.PNAME
                                FROM WM_REQUISITION A 
                                LEFT JOIN WM_CHARGESORT  B ON B.CSID=A.CSID
                                LEFT JOIN WM_REQUISITIONDETAIL  C ON C.BILLGUID=A.GUID
                                LEFT JOIN WM_PROJECT  E ON E.PID=A.PID
                                LEFT JOIN WM_MATCODE D ON D.GUID=C.MGUID
                                WHERE 1=1 AND A.STATE<>4 ";
                // MSORT is a comma-separated list of material-sort ids, each matched against
                // D.MSID.
                string[] msrt = new string[] { };
                if (MSORT != null && !string.IsNullOrEmpty(MSORT.InnerText))
                {
                    msrt = MSORT.InnerText.Trim().Split(',');
                }
                sql += BDATE == null || string.IsNullOrEmpty(BDATE.InnerText) ? "" : " AND A.REQUISITELDATE   >=" + SqlHelper.SqlDate(BDATE.InnerText.Trim(), SolvarixDB.Business);
                sql += EDATE == null || string.IsNullOrEmpty(EDATE.InnerText) ? "" : " AND A.REQUISITELDATE   <" + SqlHelper.SqlDate(Convert.ToDateTime(EDATE.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                sql += DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? "" : " AND A.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
                sql += CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? "" : " AND A.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                sql += STATE == null || string.IsNullOrEmpty(STATE.InnerText) ? "" : " AND A.STATE =" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
                // BILLID, MNAME, SPECS and MCODE go through SqlHelper.SqlLike, which builds the
                // text clause itself, so no parameters are added for them below.
                sql += BILLID == null || string.IsNullOrEmpty(BILLID.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", BILLID.InnerText.Trim(),true,true);
                sql += MNAME == null || string.IsNullOrEmpty(MNAME.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", MNAME.InnerText.Trim(), true, true);
                sql += SPECS == null || string.IsNullOrEmpty(SPECS.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", SPECS.InnerText.Trim(), true, true);
                sql += MCODE == null || string.IsNullOrEmpty(MCODE.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", MCODE.InnerText.Trim(), true, true);
                // The list becomes "AND (1<>1 OR ... OR ...)". Example: "A,B" gives two OR terms.
                // Empty pieces are skipped, so MSORT="," yields "AND (1<>1 )" and matches nothing.
                if (msrt.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msrt.Length; i++)
                    {
                        sql += msrt[i] == "" ? "" : " OR " + SqlHelper.SqlLike("D.MSID", msrt[i], false, true);
                    }
                    sql += " ) ";
                }

                sql += "  ORDER BY A.BILLID";

                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (DEPTGUID != null && !string.IsNullOrEmpty(DEPTGUID.InnerText))
                    db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID.InnerText.Trim());
                if (CSID != null && !string.IsNullOrEmpty(CSID.InnerText))
                    db.AddInParameter(cmd, "CSID", DbType.String, CSID.InnerText.Trim());
                if (STATE != null && !string.IsNullOrEmpty(STATE.InnerText))
                    db.AddInParameter(cmd, "STATE", DbType.Int32, STATE.InnerText.Trim());
                oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception exp)
            {
                oper.ERROR = exp.Message;
            }
            return oper;
        }

        /// <summary>
        /// Returns one document shaped as Data containing a MASTER element followed by a MATS
        /// element with one R per line.
        /// </summary>
        public virtual OperateResult GetAll(XmlDocument xmlDoc)
        {
            OperateResult oper = new OperateResult();

            try
            {
                string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                // Master and lines are read by separate queries without a shared transaction.
                DataSet ds = GetBillInfo(guid);
                DataSet ds1 = GetBillMaterials(guid);

                XmlDocument xmlDocmaster = new XmlDocument();
                XmlDocument xmlDocDetail = new XmlDocument();
                xmlDocmaster.LoadXml(DataSetCast.DataSetToXml(ds, "MASTER", "Root"));
                xmlDocDetail.LoadXml(DataSetCast.DataSetToXml(ds1, "R", "MATS"));

                XmlDocument outXml = new XmlDocument();
                XmlElement rootNode = outXml.CreateElement("Data");
                outXml.AppendChild(rootNode);

                // If the bill does not exist, /Root/MASTER selects nothing and the OuterXml access
                // throws. The catch then reports it in ERROR.
                XmlNode master = xmlDocmaster.SelectSingleNode("/Root/MASTER");
                XmlNode mats = xmlDocDetail.SelectSingleNode("/MATS");

                // The two fragments are joined as text and parsed again through InnerXml under the
                // Data root.
                rootNode.InnerXml = master.OuterXml + mats.OuterXml;

                oper.XML = outXml.OuterXml;

            }
            catch (Exception exp)
            {
                oper.ERROR = exp.Message;
            }

            return oper;

        }

        /// <summary>
        /// Master row plus charge-sort name, ISPROJECT and project name. It runs on its own
        /// connection and is used by Forwards and GetAll.
        /// </summary>
        public virtual DataSet GetBillInfo(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = @"SELECT A.*,
                                B.CSNAME,B.ISPROJECT,
                                C.PNAME 
                                FROM WM_REQUISITION A 
                                LEFT JOIN WM_CHARGESORT  B ON B.CSID=A.CSID
                                LEFT JOIN WM_PROJECT  C ON C.PID =A.PID
                                WHERE  A.GUID = " + SqlHelper.Parameter("GUID",SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// All lines of the bill in SHOWORDER order, with material prices, charge sort, project and
        /// spec names joined in.
        /// </summary>
        public virtual DataSet GetBillMaterials(string billGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            string sql = @"SELECT A.*,B.MP,B.AP,B.PP,C.CSNAME,D.PNAME,E.SPECNAME  
                                FROM WM_REQUISITIONDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                                LEFT JOIN WM_CHARGESORT C ON C.CSID=A.CSID
                                LEFT JOIN WM_PROJECT D ON D.PID =A.PID
                                LEFT JOIN EM_SPECDATA E ON E.SPECID =A.SPECID
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID", SolvarixDB.Business) + " ORDER BY A.SHOWORDER";

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            return db.ExecuteDataSet(cmd);

        }

        /// <summary>
        /// Lists approved (STATE 2) bills with BILLFLAG 1 that have at least one line with FN1
        /// above 0, that is, something already issued that can be returned.
        /// </summary>
        public OperateResult GetBillForReturn(XmlDocument xmlDoc)
        {
            OperateResult oper = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The transaction only wraps reads; it is never committed and ends when the
                // connection is disposed.
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    XmlNode BDATE = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode EDATE = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode BILLID = xmlDoc.SelectSingleNode("//BILLID");
                    XmlNode DEPTGUID = xmlDoc.SelectSingleNode("//DEPTGUID");
                    XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                    XmlNode PID = xmlDoc.SelectSingleNode("//PID");
                    XmlNode MCODE = xmlDoc.SelectSingleNode("//MCODE");
                    XmlNode MNAME = xmlDoc.SelectSingleNode("//MNAME");
                    XmlNode SPECS = xmlDoc.SelectSingleNode("//SPECS");
                    XmlNode MSID = xmlDoc.SelectSingleNode("//MSID");
                    string[] msrt = new string[] { };
                    if (MSID != null && !string.IsNullOrEmpty(MSID.InnerText))
                    {
                        msrt = MSID.InnerText.Trim().Split(',');
                    }
                    string sql = @"SELECT A.GUID, A.BILLID, A.REQUISITELDATE, A.DEPTNAME, A.REQUISITENAME,A.CREATORNAME,A.CREATEDATE,A.REMARK,
                                    B.CSNAME,C.PNAME 
                                    FROM WM_REQUISITION A 
                                    LEFT JOIN WM_CHARGESORT  B ON B.CSID=A.CSID
                                    LEFT JOIN WM_PROJECT  C ON C.PID =A.PID
                                    WHERE A.STATE=2  AND A.BILLFLAG=1 ";
                    sql += BDATE == null || string.IsNullOrEmpty(BDATE.InnerText) ? "" : " AND A.REQUISITELDATE  >=" + SqlHelper.SqlDate(BDATE.InnerText.Trim(), SolvarixDB.Business);
                    sql += EDATE == null || string.IsNullOrEmpty(EDATE.InnerText) ? "" : " AND A.REQUISITELDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(EDATE.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    sql += BILLID == null || string.IsNullOrEmpty(BILLID.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", BILLID.InnerText.Trim(), true, true);
                    sql += DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? "" : " AND A.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
                    sql += CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? "" : " AND A.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                    sql += PID == null || string.IsNullOrEmpty(PID.InnerText) ? "" : " AND A.PID =" + SqlHelper.Parameter("PID", SolvarixDB.Business) + " ";

                    // Inside this subquery the alias C is the detail table. It hides the outer C,
                    // which is the project join, so the material filters below apply to lines.
                    sql += " AND A.GUID IN (SELECT BILLGUID FROM WM_REQUISITIONDETAIL C WHERE C.FN1>0 ";
                    sql += MCODE == null || string.IsNullOrEmpty(MCODE.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", MCODE.InnerText.Trim(), true, true);
                    sql += MNAME == null || string.IsNullOrEmpty(MNAME.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", MNAME.InnerText.Trim(), true, true);
                    sql += SPECS == null || string.IsNullOrEmpty(SPECS.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", SPECS.InnerText.Trim(), true, true);

                    if (msrt.Length > 0)
                    {
                        sql += " AND (1<>1 ";
                        for (int i = 0; i < msrt.Length; i++)
                        {
                            sql += msrt[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msrt[i], false, true);
                        }
                        sql += " ) ";
                    }
                    // The closing parenthesis ends the IN subquery, so it must come after all the
                    // line filters and before the ORDER BY.
                    sql += ") ORDER BY A.BILLID DESC";

                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    if (DEPTGUID != null && !string.IsNullOrEmpty(DEPTGUID.InnerText))
                        db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID.InnerText.Trim());
                    if (CSID != null && !string.IsNullOrEmpty(CSID.InnerText))
                        db.AddInParameter(cmd, "CSID", DbType.String, CSID.InnerText.Trim());
                    if (PID != null && !string.IsNullOrEmpty(PID.InnerText))
                        db.AddInParameter(cmd, "PID", DbType.String, PID.InnerText.Trim());
                    oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTrans), "R");
                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;
        }
        /// <summary>
        /// Lines of one bill that have been issued (FN1&gt;0), optionally narrowed by CSID and PID.
        /// </summary>
        public OperateResult GetBillMaterialsForReturn(XmlDocument xmlDoc)
        {
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();
                    XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                    XmlNode PID = xmlDoc.SelectSingleNode("//PID");

                    // The line GUID comes back as OBMGUID and its bill as OBGUID, the same node
                    // names AddBillMaterial reads to link a new line to its source. FN1 and FN0
                    // are also returned under the names RN1 and RN0.
                    string sql = @"SELECT A.GUID AS OBMGUID,A.BILLGUID AS OBGUID,A.UNITFLAG,A.MUNIT,A.FN1 AS RN1,A.FN0 AS RN0,A.CN1,A.CN0,A.REMARK,
                                    A.PURPOSE,A.SHOWORDER,A.FN1,A.FN0,A.SPECID,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,
                                    A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,A.MUNIT,A.UNITFLAG, 
                                    B.MP, B.AP,B.PP 
                                    FROM WM_REQUISITIONDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON B.GUID =A.MGUID";
                    sql += " WHERE A.FN1>0 AND A.BILLGUID=" + SqlHelper.Parameter("BILLGUID",SolvarixDB.Business);
                    sql += CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? "" : " AND A.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                    sql += PID == null || string.IsNullOrEmpty(PID.InnerText) ? "" : " AND A.PID =" + SqlHelper.Parameter("PID", SolvarixDB.Business) + " ";
                    sql += " ORDER BY A.SHOWORDER";

                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, guid);
                    if (CSID != null && !string.IsNullOrEmpty(CSID.InnerText))
                        db.AddInParameter(cmd, "CSID", DbType.String, CSID.InnerText.Trim());
                    if (PID != null && !string.IsNullOrEmpty(PID.InnerText))
                        db.AddInParameter(cmd, "PID", DbType.String, PID.InnerText.Trim());
                    oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTrans), "R");

                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;

        }

        /// <summary>
        /// Lists approved, open bills that still have at least one open line with FN1 below CN1,
        /// optionally filtered by line and material fields.
        /// </summary>
        public  OperateResult GetBillForStockOut(XmlDocument xmlDoc)
        {
            OperateResult oper = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    XmlNode BDATE = xmlDoc.SelectSingleNode("//BDATE");
                    XmlNode EDATE = xmlDoc.SelectSingleNode("//EDATE");
                    XmlNode DEPTGUID = xmlDoc.SelectSingleNode("//DEPTGUID");
                    XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                    XmlNode BILLID = xmlDoc.SelectSingleNode("//BILLID");
                    XmlNode BILLFLAG = xmlDoc.SelectSingleNode("//BILLFLAG");
                    XmlNode MCODE = xmlDoc.SelectSingleNode("//MCODE");
                    XmlNode MNAME = xmlDoc.SelectSingleNode("//MNAME");
                    XmlNode SPECS = xmlDoc.SelectSingleNode("//SPECS");
                    XmlNode MSID = xmlDoc.SelectSingleNode("//MSID");
                    string[] msrt = new string[] { };
                    if (MSID != null && !string.IsNullOrEmpty(MSID.InnerText))
                    {
                        msrt = MSID.InnerText.Trim().Split(',');
                    }

                    string sql = @"SELECT A.GUID, A.BILLID,A.BILLFLAG, A.REQUISITELDATE, A.DEPTNAME,A.DEPTGUID,A.REQUISITEGUID,A.REQUISITEID,A.REQUISITENAME,A.CREATORNAME,A.CREATEDATE,A.REMARK,A.CSID,A.PID,A.SPECID,
                                    B.CSNAME,C.PNAME
                                    FROM WM_REQUISITION A 
                                    LEFT JOIN WM_CHARGESORT B ON A.CSID=B.CSID 
                                    LEFT JOIN WM_PROJECT C ON A.PID=C.PID 
                                    WHERE A.STATE=2  AND A.CLOSESTATE=0 ";

                    sql += BDATE == null || string.IsNullOrEmpty(BDATE.InnerText) ? "" : " AND A.REQUISITELDATE  >=" + SqlHelper.SqlDate(BDATE.InnerText.Trim(), SolvarixDB.Business);
                    sql += EDATE == null || string.IsNullOrEmpty(EDATE.InnerText) ? "" : " AND A.REQUISITELDATE  <" + SqlHelper.SqlDate(Convert.ToDateTime(EDATE.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                    sql += DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? "" : " AND A.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
                    sql += CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? "" : " AND A.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                    sql += BILLFLAG == null || string.IsNullOrEmpty(BILLFLAG.InnerText) ? "" : " AND A.BILLFLAG =" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + " ";
                    sql += BILLID == null || string.IsNullOrEmpty(BILLID.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.BILLID", BILLID.InnerText.Trim(), true, true);

                    // Same subquery pattern as GetBillForReturn, but it requires open lines with
                    // something left to issue instead of lines already issued.
                    sql += " AND A.GUID IN (SELECT  C.BILLGUID FROM WM_REQUISITIONDETAIL C WHERE C.FN1<C.CN1 AND C. CLOSESTATE=0 ";
                    sql += MCODE == null || string.IsNullOrEmpty(MCODE.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", MCODE.InnerText.Trim(), true, true);
                    sql += MNAME == null || string.IsNullOrEmpty(MNAME.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", MNAME.InnerText.Trim(), true, true);
                    sql += SPECS == null || string.IsNullOrEmpty(SPECS.InnerText) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", SPECS.InnerText.Trim(), true, true);
                    if (msrt.Length > 0)
                    {
                        sql += " AND (1<>1 ";
                        for (int i = 0; i < msrt.Length; i++)
                        {
                            sql += msrt[i] == "" ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msrt[i], false, true);
                        }
                        sql += " ) ";
                    }
                    sql += ") ORDER BY A.BILLID DESC";

                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    if (DEPTGUID != null && !string.IsNullOrEmpty(DEPTGUID.InnerText))
                        db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID.InnerText.Trim());
                    if (CSID != null && !string.IsNullOrEmpty(CSID.InnerText))
                        db.AddInParameter(cmd, "CSID", DbType.String, CSID.InnerText.Trim());
                    if (BILLFLAG != null && !string.IsNullOrEmpty(BILLFLAG.InnerText))
                        db.AddInParameter(cmd, "BILLFLAG", DbType.String, BILLFLAG.InnerText.Trim());
                    oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTrans), "R");
                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;
        }
        public OperateResult GetBillMaterialsForStockOut(XmlDocument xmlDoc)
        {
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//BILLGUID").InnerText.Trim();
                    // N1 and N0 come back as CN minus FN. Example: CN1=10 and FN1=4 give N1=6. If
                    // CN0 or FN0 is NULL, N0 is NULL by SQL arithmetic. OBDID and OBID match the
                    // names StockOutConfirmCallBack reads from BillMaterial.
                    string sql = @"SELECT A.GUID AS OBDID, A.GUID AS RUBRICOBDID,A.BILLGUID AS OBID, A.UNITFLAG,A.MUNIT,A.CN1,A.CN0,A.FN1,A.FN0,A.CN1-A.FN1 AS N1,A.CN0-A.FN0 AS N0, A.PURPOSE,A.REMARK,A.SHOWORDER,A.RETURNOLD,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,A.MUNIT,A.UNITFLAG,  
                                    B.MP,B.AP,B.PP,B.BATCHFLAG
                                    FROM WM_REQUISITIONDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON B.GUID =A.MGUID";
                    // Only open lines with something left are returned, so a fully issued or
                    // closed line never reaches the stock-out callback from here.
                    sql += " WHERE  FN1< CN1 AND CLOSESTATE=0 AND A.BILLGUID=" + SqlHelper.Parameter("BILLGUID",SolvarixDB.Business);
                    sql += " ORDER BY A.SHOWORDER";

                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "BILLGUID", DbType.String, guid);
                    oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTrans), "R");

                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;

        }


        /// <summary>
        /// Finds open, not fully issued lines on approved, open bills for materials that carry any
        /// of the scanned barcodes. Master fields are included so each row can stand alone.
        /// </summary>
        public OperateResult GetMatsByBarCodeForStockOut(XmlDocument xmlDoc)
        {
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string barCode = xmlDoc.SelectSingleNode("//BARCODE").InnerText.Trim();

                    XmlNode BILLFLAG = xmlDoc.SelectSingleNode("//BILLFLAG");


                    string sql = @"SELECT A.GUID AS OBDID, A.GUID AS RUBRICOBDID,A.BILLGUID AS OBID, A.UNITFLAG,A.MUNIT,A.CN1,A.CN0,A.FN1,A.FN0,A.CN1-A.FN1 AS N1,A.CN0-A.FN0 AS N0, A.PURPOSE,A.REMARK,A.SHOWORDER,
                                    A.MGUID,A.MCODE,A.MNAME,A.SPECS,A.MATERIAL,A.IMAGECODE,A.EQUIPGUID,A.EQUIPCODE,A.EQUIPNAME,A.EQUIPMODEL,A.MSID,A.ISCURRENTMAT,A.MAINUNIT,A.ASSUNIT,A.CONV,A.ADDEDTAX,A.MUNIT,A.UNITFLAG,  
                                    B.MP,B.AP,B.PP,B.BATCHFLAG,
                                    C.REQUISITELDATE,C.BILLID,C.CREATEDATE,C.CREATORNAME,
                                    C.REQUISITENAME,C.REQUISITEID,C.REQUISITEGUID,
                                    C.DEPTNAME,C.DEPTGUID,F.CSNAME,G.PNAME,C.CSID,C.PID
                                    
                                    FROM WM_REQUISITIONDETAIL A 
                                    LEFT JOIN WM_MATCODE B ON B.GUID =A.MGUID
                                    INNER JOIN WM_REQUISITION C ON C.GUID=A.BILLGUID
                                    LEFT JOIN WM_CHARGESORT F ON C.CSID=F.CSID 
                                    LEFT JOIN WM_PROJECT G ON C.PID=G.PID ";
                    sql += " WHERE  A.FN1< A.CN1 AND A.CLOSESTATE=0 AND C.STATE=2  AND C.CLOSESTATE=0 ";

                    // BARCODE may hold several codes separated by commas, each bound as its own
                    // parameter. Example: "X,Y" gives parameters BARCODE0 and BARCODE1 in the IN
                    // list.
                    string[] barCodes = barCode.Split(',');
                    string barCodeList = "";
                    for (int i = 0; i < barCodes.Length; i++)
                    {
                        barCodeList += (i == 0 ? "" : ",") + SqlHelper.Parameter("BARCODE" + i, SolvarixDB.Business);
                    }
                    sql += " AND A.MGUID IN (SELECT D.MGUID FROM WM_MATBARCODE D WHERE D.BARCODE IN(" + barCodeList + "))";

                    sql += BILLFLAG == null || string.IsNullOrEmpty(BILLFLAG.InnerText) ? "" : " AND C.BILLFLAG =" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + " ";

                    sql += " ORDER BY C.BILLID DESC,A.SHOWORDER ASC";

                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    // This loop must use the same indices as the one that built the placeholder
                    // list; each name BARCODE+i has to match its placeholder.
                    for (int i = 0; i < barCodes.Length; i++)
                    {
                        db.AddInParameter(cmd, "BARCODE" + i, DbType.String, barCodes[i]);
                    }
                    if (BILLFLAG != null && !string.IsNullOrEmpty(BILLFLAG.InnerText))
                        db.AddInParameter(cmd, "BILLFLAG", DbType.String, BILLFLAG.InnerText.Trim());
                    oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd, dbTrans), "R");

                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }

            return oper;

        }

        /// <summary>
        /// 查询领料单
        /// </summary>
        /// <param name="xmlDoc"></param>
        public OperateResult QueryBillDetail(XmlDocument xmlDoc)
        {
            // Reads posted stock documents (WM_IOBILL with STATE 1 and BILLTYPE 20), not the
            // requisition tables, joining back to requisition lines through OBDID for the spec.
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            try
            {
                XmlNode BDATE = xmlDoc.SelectSingleNode("//BDATE");
                XmlNode EDATE = xmlDoc.SelectSingleNode("//EDATE");
                XmlNode DEPT = xmlDoc.SelectSingleNode("//DEPT");
                XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                XmlNode MCODE = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode MNAME = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode SPECS = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode MSID = xmlDoc.SelectSingleNode("//MSID");
                XmlNode WHID = xmlDoc.SelectSingleNode("//WHID");
                XmlNode SPECID = xmlDoc.SelectSingleNode("//SPECID");
                XmlNode REQUSITENAME = xmlDoc.SelectSingleNode("//REQUSITENAME");

                string[] msrt = new string[] { };
                if (MSID != null && !string.IsNullOrEmpty(MSID.InnerText))
                {
                    msrt = MSID.InnerText.Trim().Split(',');
                }

                string[] whlist = new string[] { };
                if (WHID != null && !string.IsNullOrEmpty(WHID.InnerText))
                {
                    whlist = WHID.InnerText.Trim().Split(',');
                }

                // For BILLFLAG 0, N1, N0, FM and PM are negated so totals net returns against
                // issues. Example: N1=5 on a BILLFLAG 0 row comes back as -5. Any other BILLFLAG
                // value yields NULL, since the CASE has no ELSE.
                string sql = @"SELECT A.BILLID,A.BILLFLAG,A.REQUSITENAME,
                                B.GUID,B.MCODE,B.MNAME,B.SPECS,B.MAINUNIT,B.ASSUNIT,B.FP1,B.FP0, B.PP1,B.PP0,B.DM,B.TM,B.DEPTNAME,F.WHNAME,
                                (CASE A.BILLFLAG 
                                  WHEN 1 THEN B.N1     
                                  WHEN 0 THEN B.N1*(-1) 
                                END) AS N1,
                                (CASE A.BILLFLAG 
                                  WHEN 1 THEN B.N0     
                                  WHEN 0 THEN B.N0*(-1) 
                                END) AS N0, 
                                (CASE A.BILLFLAG 
                                  WHEN 1 THEN B.FM     
                                  WHEN 0 THEN B.FM*(-1) 
                                END) AS FM, 
                                (CASE A.BILLFLAG 
                                  WHEN 1 THEN B.PM     
                                  WHEN 0 THEN B.PM*(-1) 
                                END) AS PM,   
                                C.MSNAME,D.CSNAME,
                                E.MP,E.AP,E.PP,E.ADDEDTAX,E.PRICEPLAN,F.WHNAME,G.PNAME,I.SPECID,I.SPECNAME
                                FROM WM_IOBILLDETAIL B 
                                LEFT JOIN WM_IOBILL A ON A.GUID=B.BILLGUID
                                LEFT JOIN WM_MATSORT C ON B.MSID=C.MSID
                                LEFT JOIN WM_CHARGESORT D ON B.CSID=D.CSID
                                LEFT JOIN WM_MATCODE E ON B.MGUID=E.GUID
                                LEFT JOIN WM_WAREHOUSE F ON B.WHID=F.WHID
                                LEFT JOIN WM_PROJECT G ON B.PID=G.PID
                                LEFT JOIN WM_REQUISITIONDETAIL H ON B.OBDID=H.GUID
                                LEFT JOIN EM_SPECDATA I ON H.SPECID=I.SPECID
                                WHERE A.STATE=1 AND A.BILLTYPE=20 ";

                // Dates filter on ACCOUNTDATE of the stock document, with the end day included
                // through the +1 day and "<" comparison.
                sql += BDATE == null || string.IsNullOrEmpty(BDATE.InnerText) ? "" : " AND A.ACCOUNTDATE >=" + SqlHelper.SqlDate(BDATE.InnerText.Trim(), SolvarixDB.Business);
                sql += EDATE == null || string.IsNullOrEmpty(EDATE.InnerText) ? "" : " AND A.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(EDATE.InnerText.Trim()).AddDays(1), SolvarixDB.Business);
                sql += DEPT == null || string.IsNullOrEmpty(DEPT.InnerText) ? "" : " AND B.DEPTGUID =" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + " ";
                sql += CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? "" : " AND B.CSID =" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + " ";
                sql += MCODE == null || string.IsNullOrEmpty(MCODE.InnerText) ? "" : " AND " + SqlHelper.SqlLike("B.MCODE",MCODE.InnerText.Trim(),true,true);
                sql += MNAME == null || string.IsNullOrEmpty(MNAME.InnerText) ? "" : " AND " + SqlHelper.SqlLike("B.MNAME", MNAME.InnerText.Trim(), true, true);
                sql += SPECS == null || string.IsNullOrEmpty(SPECS.InnerText) ? "" : " AND " + SqlHelper.SqlLike("B.SPECS", SPECS.InnerText.Trim(), true, true);
                sql += SPECID == null || string.IsNullOrEmpty(SPECID.InnerText) ? "" : " AND H.SPECID =" + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + " ";
                sql += REQUSITENAME == null || string.IsNullOrEmpty(REQUSITENAME.InnerText) ? "" : " AND " + SqlHelper.SqlLike("A.REQUSITENAME", REQUSITENAME.InnerText.Trim(), true, true);

                if (msrt.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msrt.Length; i++)
                    {
                        sql += msrt[i] == "" ? "" : " OR " + SqlHelper.SqlLike("B.MSID", msrt[i], false, true);
                    }
                    sql += " ) ";
                }

                // WHID takes a comma-separated warehouse list and uses the same
                // always-false-then-OR pattern as the material sorts.
                if (whlist.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < whlist.Length; i++)
                    {
                        sql += whlist[i] == "" ? "" : " OR " + SqlHelper.SqlLike("B.WHID", whlist[i], false, true);
                    }
                    sql += " ) ";
                }

                sql += " ORDER BY A.BILLID DESC";

                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (DEPT != null && !string.IsNullOrEmpty(DEPT.InnerText))
                    db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPT.InnerText.Trim());
                if (CSID != null && !string.IsNullOrEmpty(CSID.InnerText))
                    db.AddInParameter(cmd, "CSID", DbType.String, CSID.InnerText.Trim());
                if (SPECID != null && !string.IsNullOrEmpty(SPECID.InnerText))
                    db.AddInParameter(cmd, "SPECID", DbType.String, SPECID.InnerText.Trim());
                oper.XML = DataSetCast.DataSetToXml(db.ExecuteDataSet(cmd), "R");
            }
            catch (Exception exp)
            {
                oper.ERROR = exp.Message;
            }
            return oper;
        }

        /// <summary>
        /// 删除领料单
        /// </summary>
        /// <param name="xmlDoc"></param>
        public OperateResult Delete(XmlDocument xmlDoc)
        {
            // Only a bill still at STATE 0 can be deleted; the master and all its lines are
            // removed in one transaction.
            OperateResult oper = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    string guid = xmlDoc.SelectSingleNode("//GUID").InnerText.Trim();

                    string sql = "SELECT STATE FROM WM_REQUISITION WHERE GUID=" + SqlHelper.Parameter("GUID",SolvarixDB.Business);
                    DbCommand cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID", DbType.String, guid);
                    object obj = db.ExecuteScalar(cmd, dbTrans);
                    // Null or empty means the bill is gone ("the record you are deleting no longer
                    // exists"). Any STATE other than 0 means it has been submitted and cannot be
                    // deleted.
                    if (obj == null || obj.ToString() == "")
                    {
                        throw new Exception("您删除的记录已不存在。");
                    }
                    else if (obj.ToString() != "0")
                    {
                        throw new Exception("单据已提交，不能删除。");
                    }
                    else
                    {
                        sql = "DELETE WM_REQUISITION WHERE GUID=" + SqlHelper.Parameter("GUID",SolvarixDB.Business);
                        cmd = db.GetSqlStringCommand(sql);
                        db.AddInParameter(cmd, "GUID", DbType.String, guid);
                        db.ExecuteNonQuery(cmd, dbTrans);

                        // Lines are removed after the master but in the same transaction, so a
                        // failure on either side rolls both back.
                        DeleteBillMatereils(guid, db, dbTrans);

                        dbTrans.Commit();

                        // BILLFLAG for the log comes from the request document, since the row has
                        // already been deleted.
                        string billFlag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                        if (billFlag == "0")
                        {
                            Log.Write("[WM_REQUISITION]", "物资退料单", Log.LogType.DELETE, "删除物资退料单[" + guid + "]");
                        }
                        else
                        {
                            Log.Write("[WM_REQUISITION]", "物资领料单", Log.LogType.DELETE, "删除物资领料单[" + guid + "]");
                        }
                    }



                }
                catch (Exception exp)
                {
                    oper.ERROR = exp.Message;
                    dbTrans.Rollback();
                }
            }


            return oper;
        }

        /// <summary>
        /// Removes every line of the bill within the caller's transaction. Delete uses it, and so
        /// does Update before re-inserting the lines.
        /// </summary>
        public void DeleteBillMatereils(string billGuid, Database db, DbTransaction dbTrans)
        {
            string sql = "DELETE WM_REQUISITIONDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID",SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// Runs insert, update or audit in one transaction and commits only when the chosen method
        /// leaves ERROR empty. Every failure ends up in the returned ERROR.
        /// </summary>
        public OperateResult SaveBill(XmlDocument xmlDoc)
        {
            OperateResult oper = new OperateResult();

            try
            {
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DbTransaction dbTrans = conn.BeginTransaction();


                    XmlNode CMDTYPE = xmlDoc.SelectSingleNode("//CMDTYPE");

                    // A missing CMDTYPE throws before the inner try; the outer catch turns it into
                    // ERROR ("no save type parameter CMDTYPE was given").
                    if (CMDTYPE == null || string.IsNullOrEmpty(CMDTYPE.InnerText))
                    {
                        throw new Exception("参数中未给定保存类型参数(CMDTYPE)。");
                    }

                    try
                    {
                        // CMDTYPE is compared in lower case, so "Insert" and "INSERT" both match.
                        // A value that matches none of the three leaves oper as the fresh result
                        // with empty ERROR, so the empty transaction is committed and logged as a
                        // save.
                        if ("insert" == CMDTYPE.InnerText.ToLower())
                        {
                            oper = Add(xmlDoc, db, dbTrans);
                        }
                        else if ("update" == CMDTYPE.InnerText.ToLower())
                        {
                            oper = Update(xmlDoc, db, dbTrans);
                        }
                        else if ("audit" == CMDTYPE.InnerText.ToLower())
                        {
                            oper = Audit(xmlDoc, db, dbTrans);
                        }
                        // Update and Audit catch their own errors and report them in ERROR, while
                        // Add throws. Rethrowing here sends both kinds to the same rollback.
                        if (!string.IsNullOrEmpty(oper.ERROR))
                        {
                            throw new Exception(oper.ERROR);
                        }
                        dbTrans.Commit();

                        // CUSTOMERINFO holds the bill number, set by Add, Update and Audit, so the
                        // log names the bill by number rather than GUID.
                        if ("insert" == CMDTYPE.InnerText.ToLower())
                        {
                            string billFlag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                            if (billFlag == "0")
                            {
                                Log.Write("[WM_REQUISITION]", "物资退料单", Log.LogType.ADD, "添加物资退料单[" + oper.CUSTOMERINFO + "]");
                            }
                            else
                            {
                                Log.Write("[WM_REQUISITION]", "物资领料单", Log.LogType.ADD, "添加物资领料单[" + oper.CUSTOMERINFO + "]");
                            }
                        }
                        else
                        {
                            string billFlag = xmlDoc.SelectSingleNode("//BILLFLAG").InnerText.Trim();
                            if (billFlag == "0")
                            {
                                Log.Write("[WM_REQUISITION]", "物资退料单", Log.LogType.UPDATE, "保存物资退料单[" + oper.CUSTOMERINFO + "]");
                            }
                            else
                            {
                                Log.Write("[WM_REQUISITION]", "物资领料单", Log.LogType.UPDATE, "保存物资领料单[" + oper.CUSTOMERINFO + "]");
                            }
                        }

                    }
                    catch
                    {
                        // The rollback happens before the rethrow, so the outer catch only records
                        // the message.
                        dbTrans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception exp)
            {
                oper.ERROR = exp.Message;
            }
            return oper;

        }

        /// <summary>
        /// Inserts the master and then one line per MATS/R node. It throws on a duplicate bill
        /// number instead of returning ERROR.
        /// </summary>
        public virtual OperateResult Add(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult oper = new OperateResult();
            string billID = "";
            // When AutoCode() returns 0, the bill number is taken from the request's BILLID node;
            // otherwise GenerateCode produces it within the same transaction.
            if (AutoCode() == 0)
            {
                billID = xmlDoc.SelectSingleNode("//BILLID").InnerText.Trim();
            }
            else
            {
                billID = GenerateCode(db, dbTrans);
            }

            // Uniqueness check on BILLID; the parameter is named GUID but carries the bill number.
            string sql = "SELECT BILLID FROM WM_REQUISITION WHERE BILLID=" + SqlHelper.Parameter("GUID",SolvarixDB.Business);

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billID);
            object value = db.ExecuteScalar(cmd, dbTrans);

            if (value == null || value.ToString() == "")
            {


                // The bill GUID comes from the client and is required; a missing node throws.
                string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
                XmlNode AGREE = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                // DEPTGUID, DEPTNAME, CSID and PID use //X without MASTER, which selects the first
                // matching node in document order. If the master lacks one, a line's value is
                // picked up instead.
                XmlNode DEPTGUID = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode DEPTNAME = xmlDoc.SelectSingleNode("//DEPTNAME");
                XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                XmlNode PID = xmlDoc.SelectSingleNode("//PID");
                XmlNode BILLFLAG = xmlDoc.SelectSingleNode("//MASTER/BILLFLAG");
                XmlNode REQUISITELDATE = xmlDoc.SelectSingleNode("//MASTER/REQUISITELDATE");
                XmlNode REMARK = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode SPECID = xmlDoc.SelectSingleNode("//MASTER/SPECID");
                XmlNode REQUISITEGUID = xmlDoc.SelectSingleNode("//MASTER/REQUISITEGUID");
                XmlNode REQUISITEID = xmlDoc.SelectSingleNode("//MASTER/REQUISITEID");
                XmlNode REQUISITENAME = xmlDoc.SelectSingleNode("//MASTER/REQUISITENAME");

                // The same timestamp goes into CREATEDATE and, as an OLE Automation double, into
                // UPDATESTAMP. The double is returned to the client, which sends it back for
                // Update and Audit to check.
                DateTime createDate = DateTime.Now;

                oper.GUID = billGuid;
                oper.UPDATESTAMP = createDate.ToOADate().ToString();
                oper.CUSTOMERINFO = billID;

                // STATE and CLOSESTATE are literal 0, so every new bill starts as an open draft
                // that Delete will accept.
                sql = @"INSERT INTO WM_REQUISITION(GUID,AGREE,BILLID,STATE,CLOSESTATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,UPDATESTAMP,REQUISITEGUID,REQUISITEID,REQUISITENAME,CSID,PID,DEPTGUID,DEPTNAME,REQUISITELDATE,BILLFLAG,REMARK,SPECID) VALUES("
                                        + SqlHelper.Parameter("BILLGUID",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("AGREE", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("BILLID",SolvarixDB.Business) + ",0,0,"
                                        + SqlHelper.Parameter("CREATORGUID",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("CREATORID",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("CREATORNAME",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("CREATEDATE",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("UPDATESTAMP",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("REQUISITEGUID",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("REQUISITEID",SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("REQUISITENAME", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("PID", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("REQUISITELDATE", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
                                        + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ")";

                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "AGREE", DbType.String, AGREE == null || string.IsNullOrEmpty(AGREE.InnerText) ? null : AGREE.InnerText.Trim());
                db.AddInParameter(cmd, "BILLID", DbType.String, billID);
                // Creator fields come from the logged-in user, not from the request.
                db.AddInParameter(cmd, "CREATORGUID", DbType.String, Login.UserGuid);
                db.AddInParameter(cmd, "CREATORID", DbType.String, Login.UserInfo["USERID"]);
                db.AddInParameter(cmd, "CREATORNAME", DbType.String, Login.UserInfo["PERSONNAME"]);
                db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, createDate);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, createDate.ToOADate());
                db.AddInParameter(cmd, "REQUISITEGUID", DbType.String, REQUISITEGUID == null || string.IsNullOrEmpty(REQUISITEGUID.InnerText) ? null : REQUISITEGUID.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITEID", DbType.String, REQUISITEID == null || string.IsNullOrEmpty(REQUISITEID.InnerText) ? null : REQUISITEID.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITENAME", DbType.String, REQUISITENAME == null || string.IsNullOrEmpty(REQUISITENAME.InnerText) ? null : REQUISITENAME.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITELDATE", DbType.Date, REQUISITELDATE == null || string.IsNullOrEmpty(REQUISITELDATE.InnerText) ? null : REQUISITELDATE.InnerText.Trim());
                db.AddInParameter(cmd, "BILLFLAG", DbType.Int16, BILLFLAG == null || string.IsNullOrEmpty(BILLFLAG.InnerText) ? null : BILLFLAG.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String, REMARK == null || string.IsNullOrEmpty(REMARK.InnerText) ? null : REMARK.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? null : DEPTGUID.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTNAME", DbType.String, DEPTNAME == null || string.IsNullOrEmpty(DEPTNAME.InnerText) ? null : DEPTNAME.InnerText.Trim());
                db.AddInParameter(cmd, "CSID", DbType.String, CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? null : CSID.InnerText.Trim());
                db.AddInParameter(cmd, "PID", DbType.String, PID == null || string.IsNullOrEmpty(PID.InnerText) ? null : PID.InnerText.Trim());
                db.AddInParameter(cmd, "SPECID", DbType.String, SPECID == null || string.IsNullOrEmpty(SPECID.InnerText) ? null : SPECID.InnerText.Trim());

                db.ExecuteNonQuery(cmd, dbTrans);

                // Lines are numbered 1 to n in document order, and that number becomes SHOWORDER.
                XmlNodeList nodeList = xmlDoc.SelectNodes("//MATS//R");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    AddBillMaterial(billGuid, billID, i + 1, nodeList.Item(i), db, dbTrans);
                }
            }
            else
            {
                // The message says the bill number already exists. The exception leaves Add and is
                // rolled back by SaveBill.
                throw new Exception("单据编号已存在。");
            }

            return oper;

        }

        /// <summary>
        /// Rewrites the master's editable fields and replaces all lines. BILLID, AGREE, STATE and
        /// CLOSESTATE are not changed.
        /// </summary>
        public virtual OperateResult Update(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult oper = new OperateResult();

            // These three reads sit outside the try, so a missing GUID, BILLID or UPDATESTAMP
            // throws to SaveBill. Later failures come back in ERROR.
            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double uptateStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                // The timestamp check runs before any write.
                CheckTimeStamp(billGuid, uptateStamp, db, dbTrans);

                XmlNode DEPTGUID = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode DEPTNAME = xmlDoc.SelectSingleNode("//DEPTNAME");
                XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                XmlNode PID = xmlDoc.SelectSingleNode("//PID");
                XmlNode BILLFLAG = xmlDoc.SelectSingleNode("//MASTER/BILLFLAG");
                XmlNode REQUISITELDATE = xmlDoc.SelectSingleNode("//MASTER/REQUISITELDATE");
                XmlNode REMARK = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode SPECID = xmlDoc.SelectSingleNode("//MASTER/SPECID");
                XmlNode REQUISITEGUID = xmlDoc.SelectSingleNode("//MASTER/REQUISITEGUID");
                XmlNode REQUISITEID = xmlDoc.SelectSingleNode("//MASTER/REQUISITEID");
                XmlNode REQUISITENAME = xmlDoc.SelectSingleNode("//MASTER/REQUISITENAME");

                DateTime createDate = DateTime.Now;
                oper.GUID = billGuid;
                // The new stamp returned to the client matches the UPDATESTAMP written below, so
                // the next save must send this value.
                oper.UPDATESTAMP = createDate.ToOADate().ToString();
                oper.CUSTOMERINFO = billID;

                string sql = @"UPDATE WM_REQUISITION SET DEPTGUID="
                                        + SqlHelper.Parameter("DEPTGUID",SolvarixDB.Business) + ",DEPTNAME="
                                        + SqlHelper.Parameter("DEPTNAME",SolvarixDB.Business) + ",CSID="
                                        + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ",PID="
                                        + SqlHelper.Parameter("PID", SolvarixDB.Business) + ",REQUISITELDATE="
                                        + SqlHelper.Parameter("REQUISITELDATE", SolvarixDB.Business) + ",REQUISITEGUID="
                                        + SqlHelper.Parameter("REQUISITEGUID", SolvarixDB.Business) + ",REQUISITEID="
                                        + SqlHelper.Parameter("REQUISITEID", SolvarixDB.Business) + ",REQUISITENAME="
                                        + SqlHelper.Parameter("REQUISITENAME", SolvarixDB.Business) + ",BILLFLAG="
                                        + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + ",REMARK="
                                        + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",SPECID="
                                        + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ",UPDATESTAMP="
                                        + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID="
                                        + SqlHelper.Parameter("BILLGUID",SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, createDate.ToOADate());
                db.AddInParameter(cmd, "BILLFLAG", DbType.Int16, BILLFLAG == null || string.IsNullOrEmpty(BILLFLAG.InnerText) ? null : BILLFLAG.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String, REMARK == null || string.IsNullOrEmpty(REMARK.InnerText) ? null : REMARK.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITEGUID", DbType.String, REQUISITEGUID == null || string.IsNullOrEmpty(REQUISITEGUID.InnerText) ? null : REQUISITEGUID.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITEID", DbType.String, REQUISITEID == null || string.IsNullOrEmpty(REQUISITEID.InnerText) ? null : REQUISITEID.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITENAME", DbType.String, REQUISITENAME == null || string.IsNullOrEmpty(REQUISITENAME.InnerText) ? null : REQUISITENAME.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITELDATE", DbType.Date, REQUISITELDATE == null || string.IsNullOrEmpty(REQUISITELDATE.InnerText) ? null : REQUISITELDATE.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? null : DEPTGUID.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTNAME", DbType.String, DEPTNAME == null || string.IsNullOrEmpty(DEPTNAME.InnerText) ? null : DEPTNAME.InnerText.Trim());
                db.AddInParameter(cmd, "CSID", DbType.String, CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? null : CSID.InnerText.Trim());
                db.AddInParameter(cmd, "PID", DbType.String, PID == null || string.IsNullOrEmpty(PID.InnerText) ? null : PID.InnerText.Trim());
                db.AddInParameter(cmd, "SPECID", DbType.String, SPECID == null || string.IsNullOrEmpty(SPECID.InnerText) ? null : SPECID.InnerText.Trim());

                db.ExecuteNonQuery(cmd, dbTrans);

                // Lines are deleted and inserted again through AddBillMaterial. Each gets a new
                // GUID, FN1 starts at 0 and CLOSESTATE at 0, and RN and CN are both set from the
                // submitted RN.
                DeleteBillMatereils(billGuid, db, dbTrans);

                XmlNodeList nodeList = xmlDoc.SelectNodes("//MATS//R");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    AddBillMaterial(billGuid, billID, i + 1, nodeList.Item(i), db, dbTrans);
                }

            }
            catch (Exception exp)
            {
                oper.ERROR = exp.Message;
            }
            return oper;
        }

        /// <summary>
        /// Like Update, but it also writes AGREE and changes lines in place through
        /// UpdateBillMaterial. Line GUIDs, RN and FN values survive, and only CN and link fields
        /// change.
        /// </summary>
        public virtual OperateResult Audit(XmlDocument xmlDoc, Database db, DbTransaction dbTrans)
        {
            OperateResult oper = new OperateResult();

            string billGuid = xmlDoc.SelectSingleNode("//MASTER/GUID").InnerText.Trim();
            string billID = xmlDoc.SelectSingleNode("//MASTER/BILLID").InnerText.Trim();
            double uptateStamp = Convert.ToDouble(xmlDoc.SelectSingleNode("//MASTER/UPDATESTAMP").InnerText.Trim());
            try
            {
                CheckTimeStamp(billGuid, uptateStamp, db, dbTrans);

                XmlNode AGREE = xmlDoc.SelectSingleNode("//MASTER/AGREE");
                XmlNode DEPTGUID = xmlDoc.SelectSingleNode("//DEPTGUID");
                XmlNode DEPTNAME = xmlDoc.SelectSingleNode("//DEPTNAME");
                XmlNode CSID = xmlDoc.SelectSingleNode("//CSID");
                XmlNode PID = xmlDoc.SelectSingleNode("//PID");
                XmlNode BILLFLAG = xmlDoc.SelectSingleNode("//MASTER/BILLFLAG");
                XmlNode REQUISITELDATE = xmlDoc.SelectSingleNode("//MASTER/REQUISITELDATE");
                XmlNode REMARK = xmlDoc.SelectSingleNode("//MASTER/REMARK");
                XmlNode SPECID = xmlDoc.SelectSingleNode("//MASTER/SPECID");
                XmlNode REQUISITEGUID = xmlDoc.SelectSingleNode("//MASTER/REQUISITEGUID");
                XmlNode REQUISITEID = xmlDoc.SelectSingleNode("//MASTER/REQUISITEID");
                XmlNode REQUISITENAME = xmlDoc.SelectSingleNode("//MASTER/REQUISITENAME");

                DateTime createDate = DateTime.Now;
                oper.GUID = billGuid;
                oper.UPDATESTAMP = createDate.ToOADate().ToString();
                oper.CUSTOMERINFO = billID;

                string sql = @"UPDATE WM_REQUISITION SET AGREE="
                                        + SqlHelper.Parameter("AGREE", SolvarixDB.Business) + ",DEPTGUID="
                                        + SqlHelper.Parameter("DEPTGUID",SolvarixDB.Business) + ",DEPTNAME="
                                        + SqlHelper.Parameter("DEPTNAME",SolvarixDB.Business) + ",CSID="
                                        + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ",PID="
                                        + SqlHelper.Parameter("PID", SolvarixDB.Business) + ",REQUISITELDATE="
                                        + SqlHelper.Parameter("REQUISITELDATE", SolvarixDB.Business) + ",REQUISITEGUID="
                                        + SqlHelper.Parameter("REQUISITEGUID", SolvarixDB.Business) + ",REQUISITEID="
                                        + SqlHelper.Parameter("REQUISITEID", SolvarixDB.Business) + ",REQUISITENAME="
                                        + SqlHelper.Parameter("REQUISITENAME", SolvarixDB.Business) + ",BILLFLAG="
                                        + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + ",REMARK="
                                        + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ",SPECID="
                                        + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ",UPDATESTAMP="
                                        + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + " WHERE GUID="
                                        + SqlHelper.Parameter("BILLGUID",SolvarixDB.Business);
                DbCommand cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "AGREE", DbType.String, AGREE == null || string.IsNullOrEmpty(AGREE.InnerText) ? null : AGREE.InnerText.Trim());
                db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
                db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, createDate.ToOADate());
                db.AddInParameter(cmd, "BILLFLAG", DbType.Int16, BILLFLAG == null || string.IsNullOrEmpty(BILLFLAG.InnerText) ? null : BILLFLAG.InnerText.Trim());
                db.AddInParameter(cmd, "REMARK", DbType.String, REMARK == null || string.IsNullOrEmpty(REMARK.InnerText) ? null : REMARK.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITEGUID", DbType.String, REQUISITEGUID == null || string.IsNullOrEmpty(REQUISITEGUID.InnerText) ? null : REQUISITEGUID.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITEID", DbType.String, REQUISITEID == null || string.IsNullOrEmpty(REQUISITEID.InnerText) ? null : REQUISITEID.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITENAME", DbType.String, REQUISITENAME == null || string.IsNullOrEmpty(REQUISITENAME.InnerText) ? null : REQUISITENAME.InnerText.Trim());
                db.AddInParameter(cmd, "REQUISITELDATE", DbType.Date, REQUISITELDATE == null || string.IsNullOrEmpty(REQUISITELDATE.InnerText) ? null : REQUISITELDATE.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? null : DEPTGUID.InnerText.Trim());
                db.AddInParameter(cmd, "DEPTNAME", DbType.String, DEPTNAME == null || string.IsNullOrEmpty(DEPTNAME.InnerText) ? null : DEPTNAME.InnerText.Trim());
                db.AddInParameter(cmd, "CSID", DbType.String, CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? null : CSID.InnerText.Trim());
                db.AddInParameter(cmd, "PID", DbType.String, PID == null || string.IsNullOrEmpty(PID.InnerText) ? null : PID.InnerText.Trim());
                db.AddInParameter(cmd, "SPECID", DbType.String, SPECID == null || string.IsNullOrEmpty(SPECID.InnerText) ? null : SPECID.InnerText.Trim());

                db.ExecuteNonQuery(cmd, dbTrans);

                XmlNodeList nodeList = xmlDoc.SelectNodes("//MATS//R");

                for (int i = 0; i < nodeList.Count; i++)
                {
                    // Each R node must carry the GUID of an existing line; nodes without one throw
                    // in UpdateBillMaterial.
                    UpdateBillMaterial( nodeList.Item(i), db, dbTrans);
                }

            }
            catch (Exception exp)
            {
                oper.ERROR = exp.Message;
            }
            return oper;
        }


        /// <summary>
        /// Inserts one line with a fresh GUID, both RN and CN set from the submitted RN, FN1 at 0
        /// and CLOSESTATE at 0.
        /// </summary>
        public virtual void AddBillMaterial(string billGuid, string billID, int showOrder, XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            // Format "N" gives 32 hex digits with no hyphens, here in upper case.
            string billDetailGuid = Guid.NewGuid().ToString("N").ToUpper();

            XmlNode OBGUID = matNode.SelectSingleNode("OBGUID");
            XmlNode OBMGUID = matNode.SelectSingleNode("OBMGUID");
            XmlNode REMARK = matNode.SelectSingleNode("REMARK");
            XmlNode MUNIT = matNode.SelectSingleNode("MUNIT");
            XmlNode DEPTGUID = matNode.SelectSingleNode("DEPTGUID");
            XmlNode DEPTNAME = matNode.SelectSingleNode("DEPTNAME");
            XmlNode CSID = matNode.SelectSingleNode("CSID");
            XmlNode PID = matNode.SelectSingleNode("PID");
            XmlNode PURPOSE = matNode.SelectSingleNode("PURPOSE");
            XmlNode MGUID = matNode.SelectSingleNode("MGUID");
            XmlNode MCODE = matNode.SelectSingleNode("MCODE");
            XmlNode MNAME = matNode.SelectSingleNode("MNAME");
            XmlNode SPECS = matNode.SelectSingleNode("SPECS");
            XmlNode MATERIAL = matNode.SelectSingleNode("MATERIAL");
            XmlNode IMAGECODE = matNode.SelectSingleNode("IMAGECODE");
            XmlNode EQUIPGUID = matNode.SelectSingleNode("EQUIPGUID");
            XmlNode EQUIPNAME = matNode.SelectSingleNode("EQUIPNAME");
            XmlNode EQUIPMODEL = matNode.SelectSingleNode("EQUIPMODEL");
            XmlNode EQUIPCODE = matNode.SelectSingleNode("EQUIPCODE");
            XmlNode MSID = matNode.SelectSingleNode("MSID");
            XmlNode SPECID = matNode.SelectSingleNode("SPECID");
            XmlNode ISCURRENTMAT = matNode.SelectSingleNode("ISCURRENTMAT");
            XmlNode MAINUNIT = matNode.SelectSingleNode("MAINUNIT");
            XmlNode ASSUNIT = matNode.SelectSingleNode("ASSUNIT");
            XmlNode ADDEDTAX = matNode.SelectSingleNode("ADDEDTAX");
            XmlNode UNITFLAG = matNode.SelectSingleNode("UNITFLAG");
            XmlNode CONV = matNode.SelectSingleNode("CONV");
            XmlNode RETURNOLD = matNode.SelectSingleNode("RETURNOLD");
            XmlNode RN = matNode.SelectSingleNode("RN");

            double rn1 = 0;
            double? rn0 = null;
            // With UNITFLAG "1", RN becomes rn1 and rn0 = rn1*CONV; otherwise RN becomes rn0 and
            // rn1 = rn0/CONV. Example with CONV=12: UNITFLAG 1 and RN=2 give rn1=2, rn0=24;
            // UNITFLAG 0 and RN=24 give rn0=24, rn1=2. Without CONV, the other value stays 0 or
            // null.
            if ("1" == UNITFLAG.InnerText)
            {
                rn1 = Convert.ToDouble(RN.InnerText);
                if (CONV != null && !string.IsNullOrEmpty(CONV.InnerText.Trim()))
                {
                    rn0 = rn1 * Convert.ToDouble(CONV.InnerText);
                }
            }
            else
            {
                rn0 = Convert.ToDouble(RN.InnerText);
                if (CONV != null && !string.IsNullOrEmpty(CONV.InnerText.Trim()))
                {
                    rn1 = rn0.Value / Convert.ToDouble(CONV.InnerText);
                }
            }
            double? fn0 = null;

            // FN0 starts at 0 only when a conversion factor exists; otherwise it is NULL, which
            // StockOutConfirmCallBack counts as 0 when adding.
            if (CONV != null && !string.IsNullOrEmpty(CONV.InnerText.Trim()))
            {
                fn0 = 0;
            }


            // CN1 and CN0 start equal to RN1 and RN0, and CLOSESTATE is the literal 0. Column
            // order here must match the placeholder order that follows.
            string sql = @"INSERT INTO WM_REQUISITIONDETAIL(GUID,BILLGUID,BILLID,SHOWORDER,OBGUID,OBMGUID,RN1,RN0,CN1,CN0,FN1,FN0,
                        MUNIT,UNITFLAG,MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID,ISCURRENTMAT,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,DEPTGUID,DEPTNAME,CSID,PID,SPECID,PURPOSE,REMARK,CLOSESTATE,RETURNOLD)VALUES("
                                + SqlHelper.Parameter("GUID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("BILLGUID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("BILLID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("SHOWORDER",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("OBGUID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("OBMGUID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("RN1",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("RN0",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("CN1",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("CN0",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("FN1",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("FN0",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("MUNIT",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("UNITFLAG",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("MGUID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("MCODE",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("MNAME",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("SPECS",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("MATERIAL",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("IMAGECODE",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("EUQIPGUID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("EUQIPCODE",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("EUQIPNAME",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("EUQIPMODEL",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("MSID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("ISCURRENTMAT",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("MAINUNIT",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("ASSUNIT",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("CONV",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("ADDEDTAX",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("DEPTGUID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("DEPTNAME",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("CSID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("PID",SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business) + ","
                                + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
                                + ",0,"+ SqlHelper.Parameter("RETURNOLD", SolvarixDB.Business) + ")";

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billDetailGuid);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            db.AddInParameter(cmd, "BILLID", DbType.String, billID);
            db.AddInParameter(cmd, "SHOWORDER", DbType.Int32, showOrder);
            db.AddInParameter(cmd, "OBGUID", DbType.String, OBGUID==null||string.IsNullOrEmpty(OBGUID.InnerText)?null: OBGUID.InnerText.Trim());
            db.AddInParameter(cmd, "OBMGUID", DbType.String, OBMGUID==null||string.IsNullOrEmpty(OBMGUID.InnerText)?null: OBMGUID.InnerText.Trim());
            db.AddInParameter(cmd, "RN1", DbType.Double, rn1 );
            db.AddInParameter(cmd, "RN0", DbType.Double, rn0 );
            db.AddInParameter(cmd, "CN1", DbType.Double, rn1 );
            db.AddInParameter(cmd, "CN0", DbType.Double, rn0 );
            db.AddInParameter(cmd, "FN1", DbType.Double, 0 );
            db.AddInParameter(cmd, "FN0", DbType.Double, fn0 );
            db.AddInParameter(cmd, "MUNIT", DbType.String, MUNIT==null||string.IsNullOrEmpty(MUNIT.InnerText)?null: MUNIT.InnerText.Trim());
            db.AddInParameter(cmd, "UNITFLAG", DbType.Int32, UNITFLAG == null || string.IsNullOrEmpty(UNITFLAG.InnerText) ? null : UNITFLAG.InnerText.Trim());
            db.AddInParameter(cmd, "MGUID", DbType.String, MGUID == null || string.IsNullOrEmpty(MGUID.InnerText) ? null : MGUID.InnerText.Trim());
            db.AddInParameter(cmd, "MCODE", DbType.String, MCODE == null || string.IsNullOrEmpty(MCODE.InnerText) ? null : MCODE.InnerText.Trim());
            db.AddInParameter(cmd, "MNAME", DbType.String, MNAME == null || string.IsNullOrEmpty(MNAME.InnerText) ? null : MNAME.InnerText.Trim());
            db.AddInParameter(cmd, "SPECS", DbType.String, SPECS == null || string.IsNullOrEmpty(SPECS.InnerText) ? null : SPECS.InnerText.Trim());
            db.AddInParameter(cmd, "MATERIAL", DbType.String, MATERIAL == null || string.IsNullOrEmpty(MATERIAL.InnerText) ? null : MATERIAL.InnerText.Trim());
            db.AddInParameter(cmd, "IMAGECODE", DbType.String, IMAGECODE == null || string.IsNullOrEmpty(IMAGECODE.InnerText) ? null : IMAGECODE.InnerText.Trim());
            // The parameter names use the spelling EUQIP*, which matches the placeholders in the
            // SQL. The two must stay spelled the same.
            db.AddInParameter(cmd, "EUQIPGUID", DbType.String, EQUIPGUID == null || string.IsNullOrEmpty(EQUIPGUID.InnerText) ? null : EQUIPGUID.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPCODE", DbType.String, EQUIPCODE == null || string.IsNullOrEmpty(EQUIPCODE.InnerText) ? null : EQUIPCODE.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPNAME", DbType.String, EQUIPNAME == null || string.IsNullOrEmpty(EQUIPNAME.InnerText) ? null : EQUIPNAME.InnerText.Trim());
            db.AddInParameter(cmd, "EUQIPMODEL", DbType.String, EQUIPMODEL == null || string.IsNullOrEmpty(EQUIPMODEL.InnerText) ? null : EQUIPMODEL.InnerText.Trim());
            db.AddInParameter(cmd, "MSID", DbType.String, MSID == null || string.IsNullOrEmpty(MSID.InnerText) ? null : MSID.InnerText.Trim());
            db.AddInParameter(cmd, "ISCURRENTMAT", DbType.Int32, ISCURRENTMAT == null || string.IsNullOrEmpty(ISCURRENTMAT.InnerText) ? null : ISCURRENTMAT.InnerText.Trim());
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, MAINUNIT == null || string.IsNullOrEmpty(MAINUNIT.InnerText) ? null : MAINUNIT.InnerText.Trim());
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, ASSUNIT == null || string.IsNullOrEmpty(ASSUNIT.InnerText) ? null : ASSUNIT.InnerText.Trim());
            db.AddInParameter(cmd, "CONV", DbType.Double, CONV == null || string.IsNullOrEmpty(CONV.InnerText) ? null : CONV.InnerText.Trim());
            db.AddInParameter(cmd, "ADDEDTAX", DbType.Double, ADDEDTAX == null || string.IsNullOrEmpty(ADDEDTAX.InnerText) ? null : ADDEDTAX.InnerText.Trim());
            db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? null : DEPTGUID.InnerText.Trim());
            db.AddInParameter(cmd, "DEPTNAME", DbType.String, DEPTNAME == null || string.IsNullOrEmpty(DEPTNAME.InnerText) ? null : DEPTNAME.InnerText.Trim());
            db.AddInParameter(cmd, "CSID", DbType.String, CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? null : CSID.InnerText.Trim());
            db.AddInParameter(cmd, "SPECID", DbType.String, SPECID == null || string.IsNullOrEmpty(SPECID.InnerText) ? null : SPECID.InnerText.Trim());
            db.AddInParameter(cmd, "PID", DbType.String, PID == null || string.IsNullOrEmpty(PID.InnerText) ? null : PID.InnerText.Trim());
            db.AddInParameter(cmd, "PURPOSE", DbType.String, PURPOSE == null || string.IsNullOrEmpty(PURPOSE.InnerText) ? null : PURPOSE.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String, REMARK == null || string.IsNullOrEmpty(REMARK.InnerText) ? null : REMARK.InnerText.Trim());
            db.AddInParameter(cmd, "RETURNOLD", DbType.Int32, RETURNOLD == null || string.IsNullOrEmpty(RETURNOLD.InnerText) ? null : RETURNOLD.InnerText.Trim());

            db.ExecuteNonQuery(cmd, dbTrans);


        }

        /// <summary>
        /// Updates the CN quantities and link and descriptive fields of an existing line by its
        /// GUID. RN, FN, CLOSESTATE and the material identity are left as they are.
        /// </summary>
        public virtual void UpdateBillMaterial(XmlNode matNode, Database db, DbTransaction dbTrans)
        {
            string billDetailGuid = matNode.SelectSingleNode("GUID").InnerText.Trim();

            XmlNode OBGUID = matNode.SelectSingleNode("OBGUID");
            XmlNode OBMGUID = matNode.SelectSingleNode("OBMGUID");
            XmlNode REMARK = matNode.SelectSingleNode("REMARK");
            XmlNode SPECID = matNode.SelectSingleNode("SPECID");
            XmlNode MUNIT = matNode.SelectSingleNode("MUNIT");
            XmlNode DEPTGUID = matNode.SelectSingleNode("DEPTGUID");
            XmlNode DEPTNAME = matNode.SelectSingleNode("DEPTNAME");
            XmlNode CSID = matNode.SelectSingleNode("CSID");
            XmlNode PID = matNode.SelectSingleNode("PID");
            XmlNode PURPOSE = matNode.SelectSingleNode("PURPOSE");
            XmlNode UNITFLAG = matNode.SelectSingleNode("UNITFLAG");
            XmlNode CONV = matNode.SelectSingleNode("CONV");
            XmlNode ADDEDTAX = matNode.SelectSingleNode("ADDEDTAX");
            XmlNode RETURNOLD = matNode.SelectSingleNode("RETURNOLD");
            XmlNode CN = matNode.SelectSingleNode("CN");

            double cn1 = 0;
            double? cn0 = null;
            // CN is converted the same way as RN in AddBillMaterial. Example with CONV=12:
            // UNITFLAG 1 and CN=3 give cn1=3, cn0=36.
            bool hasConv = CONV != null && !string.IsNullOrEmpty(CONV.InnerText.Trim());
            if ("1" == UNITFLAG.InnerText)
            {
                cn1 = Convert.ToDouble(CN.InnerText);
                if (hasConv)
                {
                    cn0 = cn1 * Convert.ToDouble(CONV.InnerText);
                }
            }
            else
            {
                cn0 = Convert.ToDouble(CN.InnerText);
                if (hasConv)
                {
                    cn1 = cn0.Value / Convert.ToDouble(CONV.InnerText);
                }
            }
            string sql = "";
            sql = @"UPDATE WM_REQUISITIONDETAIL SET CN1="
                                + SqlHelper.Parameter("CN1",SolvarixDB.Business) + ",CN0="
                                + SqlHelper.Parameter("CN0",SolvarixDB.Business) + ",OBGUID="
                                + SqlHelper.Parameter("OBGUID",SolvarixDB.Business) + ",OBMGUID="
                                + SqlHelper.Parameter("OBMGUID",SolvarixDB.Business) + ",DEPTGUID="
                                + SqlHelper.Parameter("DEPTGUID",SolvarixDB.Business) + ",DEPTNAME="
                                + SqlHelper.Parameter("DEPTNAME",SolvarixDB.Business) + ",CSID="
                                + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ",PID="
                                + SqlHelper.Parameter("PID", SolvarixDB.Business) + ",PURPOSE="
                                + SqlHelper.Parameter("PURPOSE", SolvarixDB.Business) + ",SPECID="
                                + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ",RETURNOLD="
                                + SqlHelper.Parameter("RETURNOLD", SolvarixDB.Business) + ",REMARK="
                                + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + " WHERE GUID="
                                + SqlHelper.Parameter("GUID",SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billDetailGuid);
            db.AddInParameter(cmd, "CN1", DbType.Double, cn1);
            db.AddInParameter(cmd, "CN0", DbType.Double, cn0);
            db.AddInParameter(cmd, "OBGUID", DbType.String, OBGUID == null || string.IsNullOrEmpty(OBGUID.InnerText) ? null : OBGUID.InnerText.Trim());
            db.AddInParameter(cmd, "OBMGUID", DbType.String, OBMGUID == null || string.IsNullOrEmpty(OBMGUID.InnerText) ? null : OBMGUID.InnerText.Trim());
            db.AddInParameter(cmd, "REMARK", DbType.String, REMARK == null || string.IsNullOrEmpty(REMARK.InnerText) ? null : REMARK.InnerText.Trim());
            db.AddInParameter(cmd, "DEPTGUID", DbType.String, DEPTGUID == null || string.IsNullOrEmpty(DEPTGUID.InnerText) ? null : DEPTGUID.InnerText.Trim());
            db.AddInParameter(cmd, "DEPTNAME", DbType.String, DEPTNAME == null || string.IsNullOrEmpty(DEPTNAME.InnerText) ? null : DEPTNAME.InnerText.Trim());
            db.AddInParameter(cmd, "CSID", DbType.String, CSID == null || string.IsNullOrEmpty(CSID.InnerText) ? null : CSID.InnerText.Trim());
            db.AddInParameter(cmd, "PID", DbType.String, PID == null || string.IsNullOrEmpty(PID.InnerText) ? null : PID.InnerText.Trim());
            db.AddInParameter(cmd, "PURPOSE", DbType.String, PURPOSE == null || string.IsNullOrEmpty(PURPOSE.InnerText) ? null : PURPOSE.InnerText.Trim());
            db.AddInParameter(cmd, "SPECID", DbType.String, SPECID == null || string.IsNullOrEmpty(SPECID.InnerText) ? null : SPECID.InnerText.Trim());
            db.AddInParameter(cmd, "RETURNOLD", DbType.Int32, RETURNOLD == null || string.IsNullOrEmpty(RETURNOLD.InnerText) ? null : RETURNOLD.InnerText.Trim());


            db.ExecuteNonQuery(cmd, dbTrans);


        }
        /// <summary>
        /// 按提交前的状态检查领料数量
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="stateID"></param>
        /// <param name="state"></param>
        public virtual void CheckByState(string billGuid, string stateID, int state)
        {
            // Decides, from the target workflow state and the bill's current STATE, whether
            // CheckMatsStockNumber runs. Each case is switched on by its own setting.
            string[] states = Enum.GetNames(typeof(BillSysState));

            if (states.Contains(stateID))
            {
                BillSysState stateItem = (BillSysState)Enum.Parse(typeof(BillSysState), stateID);

                // Approving to End checks stock only when RequisitionCheckWhenApprove is 1, using
                // the current state to choose between RN and CN.
                if (stateItem == BillSysState.End)
                {
                    if (Parameters.RequisitionCheckWhenApprove == 1)
                        CheckMatsStockNumber(billGuid, state);
                }
                else if (stateItem == BillSysState.Invalid)
                {
                    // Invalid and Reject never check stock.
                    return;
        		}
                else if (stateItem == BillSysState.Reject)		
                {
                    return;
        		}
                else
                {
                    // For other steps, a draft (state 0) is checked under
                    // RequisitionCheckWhenApply and any later state under
                    // RequisitionCheckWhenAudit. Example: state 0 with RequisitionCheckWhenApply=1
                    // compares RN with stock.
                    if (state == 0)
                    {
                        if (Parameters.RequisitionCheckWhenApply == 1)
                            CheckMatsStockNumber(billGuid, state);
                    }
                    else
                    {
                        if (Parameters.RequisitionCheckWhenAudit == 1)
                            CheckMatsStockNumber(billGuid, state);
                    }
                }

            }
            else
            {
                // Ids that are not enum names follow the same draft-or-later rule as the
                // intermediate enum states.
                if (state == 0)
                {
                    if (Parameters.RequisitionCheckWhenApply == 1)
                        CheckMatsStockNumber(billGuid, state);
                }
                else
                {
                    if (Parameters.RequisitionCheckWhenAudit == 1)
                        CheckMatsStockNumber(billGuid, state);
                }
            }


        }
        /// <summary>
        /// 检查可领料数量
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="state"></param>
        public  void CheckMatsStockNumber(string billGuid, int  state)
        {
            // Compares each line with the material's CSTORAGE, using RN for a draft (state 0) and
            // CN otherwise, all rounded to 6 places in SQL.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = @"SELECT ROUND(A.RN1,6) AS RN,ROUND(A.CN1,6) AS CN,ROUND(B.CSTORAGE,6) AS CST,A.SHOWORDER 
                                FROM WM_REQUISITIONDETAIL A 
                                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                                WHERE  A.BILLGUID = " + SqlHelper.Parameter("GUID",SolvarixDB.Business) + " ORDER BY A.SHOWORDER";

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                if (state == 0)
                {
                    // Stops at the first line over stock. Example: RN=5 and CST=3 throws, naming
                    // the row and the stock figure 3.
                    if(Convert.ToDouble(dr["RN"]) > Convert.ToDouble(dr["CST"]))
                    {
                        throw new Exception("第" + dr["SHOWORDER"].ToString() + "行物料数量不能超出库存数量["+Convert.ToDouble(dr["CST"]) + "]。");
                    }
                }
                else
                {
                    if(Convert.ToDouble(dr["CN"]) > Convert.ToDouble(dr["CST"]))
                    {
                        throw new Exception("第" + dr["SHOWORDER"].ToString() + "行物料数量不能超出库存数量[" + Convert.ToDouble(dr["CST"]) + "]。");

                    }
                }
            }
        }
        /// <summary>
        /// 数量占需求中的量，审核后数量占用，驳回或作废数量回退
        /// </summary>
        /// <param name="billGuid"></param>
        /// <param name="callBack"></param>
        public virtual void CheckNumber(string billGuid, bool callBack)
        {
            // With callBack true, requirement quantities are drawn down through
            // Requirement.RequsiteCallBack; with false, the method only validates.
            if (callBack)
            {
                // Checks every line before any quantity is drawn down.
                CheckNumber(billGuid, false);
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The INNER JOIN keeps only lines linked to a requirement line through OBMGUID; lines
            // without a link are not checked. LEFTN1 is that requirement line's CN1 minus its
            // REQUISITEN1.
            string sql = @"SELECT A.OBGUID,A.OBMGUID,A.MCODE,A.UNITFLAG,A.CONV,A.RN1,A.CN1,A.RN0,A.CN0,
                            B.CN1-B.REQUISITEN1 AS LEFTN1,B.CN0- B.REQUISITEN0 AS LEFTN0,B.GUID 
                            FROM WM_REQUISITIONDETAIL A
                            INNER JOIN WM_REQUIREMENTDETAIL B ON A.OBMGUID =B.GUID 
                            WHERE A.BILLGUID=" + SqlHelper.Parameter("BILLGUID",SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);
            DataSet ds = db.ExecuteDataSet(cmd);

            // Sums are kept per requirement line, so several lines drawing on the same requirement
            // line are checked together. Example: LEFTN1=6 with lines of 3 and 4 passes at 3 and
            // throws at 7.
            Dictionary<string, double> dict = new Dictionary<string, double>();

            DataTable dt = ds.Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // A line with no CN1 yet falls back to RN1.
                double csnum1 = dt.Rows[i]["CN1"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["RN1"]) : Convert.ToDouble(dt.Rows[i]["CN1"]);
                csnum1 = BillFrameWork.Round(csnum1, 6);
                double left = BillFrameWork.Round(Convert.ToDouble(dt.Rows[i]["LEFTN1"]), 6);
                string obm = dt.Rows[i]["OBMGUID"].ToString();
                if (!dict.ContainsKey(obm))
                {
                    dict.Add(obm, csnum1);
                }
                else
                {
                    dict[obm] = dict[obm] + csnum1;
                }
                if (dict[obm] > left)
                {
                    // The message names the requirement bill, through GetOrderID, and the material
                    // code, and says the amount taken cannot exceed the requirement.
                    throw new Exception("采购需求["+ GetOrderID(dt.Rows[i]["OBGUID"].ToString()) + "]中的物料["+dt.Rows[i]["MCODE"].ToString()+"]"+"]领用数量不能超出需求范围。");
                }

                if (callBack)
                {
                    // The second-unit amount sent is derived as csnum1*CONV, not read from the
                    // line's CN0. Without a CONV it is sent as null.
                    double? conv = null;
                    if (dt.Rows[i]["CONV"] != DBNull.Value)
                    {
                        conv = Convert.ToDouble(dt.Rows[i]["CONV"]);
                    }
                    double? csnum0 = null;
                    double csnum = csnum1;
                    if (conv != null)
                    {
                        csnum0 = csnum * conv.Value;
                    }

                    // A new Requirement is created for each line, and it receives the requirement
                    // line GUID from B.GUID.
                    Requirement req = new Requirement();
                    req.RequsiteCallBack(dt.Rows[i]["GUID"].ToString(), csnum, csnum0);
                }
            }
        }
        /// <summary>
        /// 根据主表GUID获取单据编号
        /// </summary>
        /// <param name="aGuid"></param>
        /// <returns></returns>
        private string GetOrderID(string aGuid)
        {
            // Looks up the requirement bill number for an error message. When nothing is found, it
            // returns the text "没找到。" ("not found.") instead of throwing, so the message can still
            // be built.
            Database DB = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = @"SELECT BILLID FROM WM_REQUIREMENT
                            WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand cmd = DB.GetSqlStringCommand(sql);
            DB.AddInParameter(cmd, "BILLGUID", System.Data.DbType.String, aGuid);
            object obj = DB.ExecuteScalar(cmd);
            if (obj == null || obj.ToString() == "")
            {
                return "没找到。";
            }
            return obj.ToString();
        }
    }
}
