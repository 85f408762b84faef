/*
 * Defines an outgoing bill that checks its header and lines, then, on confirm or undo-confirm,
 * writes each line's effect back to its source bill. Normal bills hand each line to Requisition's
 * callbacks. Rubric lines that carry an OBDID go to ReturnRequisition. Other rubric lines adjust
 * the rubric totals of the WM_IOBILLDETAIL row named by RubricOBDID, then adjust the out-stock
 * quantity on that row's own source. Every query runs on _db inside _dbTransaction, so all writes
 * share the caller's transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.WorkFlow;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    class Fetch : OutBill
    {
        public Fetch(Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTransaction) : base(db, dbTransaction) { }

        protected override BillType BillType
        {
            get
            {
                return BillType.Fetch;
            }
        }

        /// <summary>
        /// A fixed identifier, returned for every Fetch bill.
        /// </summary>
        protected override string BillID
        {
            get
            {
                return "LLCKD";
            }
        }

        /// <summary>
        /// Runs the header checks in this order: bill code, then account date, then warehouse state
        /// and rights.
        /// </summary>
        protected override void ValidateMasterInfo()
        {
            ValidateBillCode();

            ValidateAccountDate();

            ValidateWarehouseStateAndRight(true); ;
        }

        public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
            // Only a zero quantity is rejected here, so negative values pass this check.
            if (mat.N1.Value == 0)
            {
                throw new Exception("第" + mat.ShowOrder + "行物料数量不能为0。");
            }

            // A line fails only when OBID, OBDID and RubricOBDID are all null or empty; any one of
            // them is enough to pass.
            if (string.IsNullOrEmpty(mat.OBID) && string.IsNullOrEmpty(mat.OBDID) && string.IsNullOrEmpty(mat.RubricOBDID))
            {
                throw new Exception("第" + mat.ShowOrder + "行物料源单号或源单明细号未设置。");
            }
        }

        /// <summary>
        /// Routes the line by BillFlag. Normal lines go to Requisition, and Rubric lines with an
        /// OBDID go to ReturnRequisition. Rubric lines without an OBDID are reconciled against the
        /// RubricOBDID row. Any other flag does nothing.
        /// </summary>
        protected override void UpdateOriginalBill(BillMaterial mat)
        {
            if (BillFlag == BillFlag.Normal)
            {
                Requisition req = new Requisition();

                req.StockOutConfirmCallBack(mat, _db, _dbTransaction);
            }
            else if (BillFlag == BillFlag.Rubric)
            {
                if (!string.IsNullOrEmpty(mat.OBDID))
                {
                    ReturnRequisition req = new ReturnRequisition();

                    req.StockOutConfirmCallBack(mat, _db, _dbTransaction);
                }
                else
                {
                    // LEFTN and LEFTM are the quantity and money still open for reversal on the
                    // referenced row; for example, N1 10 with RUBRICN1 4 gives LEFTN 6.
                    string sql = "SELECT OBID,OBDID,N1-RUBRICN1 AS LEFTN,FM-RUBRICMONEY AS LEFTM,RUBRICN1,RUBRICN0,RUBRICMONEY FROM WM_IOBILLDETAIL WHERE GUID="
                        + SqlHelper.Parameter("p1", SolvarixDB.Business);
                    DbCommand dc = _db.GetSqlStringCommand(sql);
                    _db.AddInParameter(dc, "p1", DbType.String, mat.RubricOBDID);

                    DataTable _dt = _db.ExecuteDataSet(dc, _dbTransaction).Tables[0];

                    // An empty result means the referenced detail row no longer exists, and the
                    // else branch throws.
                    if (_dt.Rows.Count > 0)
                    {
                        // Rounding to 6 places for quantity and 2 for money lets a line that
                        // exactly uses up the remainder pass even if the stored value reads
                        // 5.9999999 instead of 6.
                        double leftN = BillFrameWork.Round(Convert.ToDouble(_dt.Rows[0]["LEFTN"]), 6);
                        double leftM = BillFrameWork.Round(Convert.ToDouble(_dt.Rows[0]["LEFTM"]), 2);

                        // A line equal to the remainder is allowed and only a larger one throws:
                        // with LEFTN 6, N1 6 passes and N1 6.5 fails.
                        if (mat.N1.Value > leftN)
                        {
                            throw new Exception("第" + mat.ShowOrder + "行物料红冲数量不能超过对应蓝单的可红冲数量。");
                        }
                        if (mat.FM.Value > leftM)
                        {
                            throw new Exception("第" + mat.ShowOrder + "行物料红冲金额不能超过对应蓝单的可红冲金额。");

                        }

                        // RUBRICN0 is added to the SET list only when the line has an N0 value, so
                        // p2 must be added under the same condition below.
                        sql = "UPDATE WM_IOBILLDETAIL SET RUBRICN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                        if (mat.N0.HasValue)
                        {
                            sql += ",RUBRICN0=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
                        }
                        sql += ",RUBRICMONEY= " + SqlHelper.Parameter("p3", SolvarixDB.Business)
                            + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                        dc = _db.GetSqlStringCommand(sql);
                        // Each new total is the stored total plus this line's amount; for example,
                        // RUBRICN1 4 plus N1 6 stores 10.
                        _db.AddInParameter(dc, "p1", DbType.String, Convert.ToDouble(_dt.Rows[0]["RUBRICN1"]) + mat.N1.Value);
                        if (mat.N0.HasValue)
                        {
                            _db.AddInParameter(dc, "p2", DbType.String, Convert.ToDouble(_dt.Rows[0]["RUBRICN0"]) + mat.N0.Value);
                        }
                        _db.AddInParameter(dc, "p3", DbType.Double, Convert.ToDouble(_dt.Rows[0]["RUBRICMONEY"]) + mat.FM.Value);
                        _db.AddInParameter(dc, "p4", DbType.String, mat.RubricOBDID);
                        _db.ExecuteNonQuery(dc, _dbTransaction);

                        // Once the rubric totals move, the out-stock quantity on the referenced
                        // row's own source (its OBID and OBDID) is decreased by this line's N1 and
                        // N0.
                        Requisition ob = new Requisition();
                        ob.DecreaseOutStockNumber(_dt.Rows[0]["OBID"].ToString(), _dt.Rows[0]["OBDID"].ToString(), mat.N1.Value, mat.N0, mat.ShowOrder, _db, _dbTransaction);
                    }
                    else
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料红冲的蓝字入库单明细已不存在。");
                    }
                }
            }
        }

        /// <summary>
        /// Undoes a confirm with the same routing as UpdateOriginalBill. The direct branch
        /// subtracts this line from the stored rubric totals and gives the quantity back to the
        /// source.
        /// </summary>
        protected override void UpdateOriginalBill_UndoConfirm(BillMaterial mat)
        {
            if (BillFlag == BillFlag.Normal)
            {
                Requisition req = new Requisition();

                req.StockOutUndoConfirmCallBack(mat, _db, _dbTransaction);
            }
            else if (BillFlag == BillFlag.Rubric)
            {
                if (!string.IsNullOrEmpty(mat.OBDID))
                {
                    ReturnRequisition req = new ReturnRequisition();

                    req.StockOutUndoConfirmCallBack(mat, _db, _dbTransaction);
                }
                else
                {
                    string sql = "SELECT OBID,OBDID,RUBRICN1,RUBRICN0,RUBRICMONEY FROM WM_IOBILLDETAIL WHERE GUID="
                        + SqlHelper.Parameter("p1", SolvarixDB.Business);
                    DbCommand dc = _db.GetSqlStringCommand(sql);
                    _db.AddInParameter(dc, "p1", DbType.String, mat.RubricOBDID);

                    DataTable _dt = _db.ExecuteDataSet(dc, _dbTransaction).Tables[0];

                    if (_dt.Rows.Count > 0)
                    {
                        // An undo cannot remove more than was reversed: N1 must not exceed the
                        // rounded RUBRICN1.
                        if (mat.N1.Value > BillFrameWork.Round(Convert.ToDouble(_dt.Rows[0]["RUBRICN1"]), 6))
                        {
                            throw new Exception("第" + mat.ShowOrder + "行物料数量不能超过对应蓝单的红冲数量。");
                        }

                        sql = "UPDATE WM_IOBILLDETAIL SET RUBRICN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                        if (mat.N0.HasValue)
                        {
                            sql += ",RUBRICN0=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
                        }
                        sql += ",RUBRICMONEY= " + SqlHelper.Parameter("p3", SolvarixDB.Business)
                            + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                        dc = _db.GetSqlStringCommand(sql);
                        // Stores the rounded RUBRICN1 minus N1; for example, 10 minus 6 leaves 4.
                        _db.AddInParameter(dc, "p1", DbType.String, BillFrameWork.Round(Convert.ToDouble(_dt.Rows[0]["RUBRICN1"]), 6) - mat.N1.Value);
                        if (mat.N0.HasValue)
                        {
                            // This check runs after the command text is built but before the
                            // command executes, so a throw here writes nothing.
                            if (mat.N0.Value > BillFrameWork.Round(Convert.ToDouble(_dt.Rows[0]["RUBRICN0"]), 6))
                            {
                                throw new Exception("第" + mat.ShowOrder + "行物料数量不能超过对应蓝单的红冲数量。");
                            }
                            _db.AddInParameter(dc, "p2", DbType.String, BillFrameWork.Round(Convert.ToDouble(_dt.Rows[0]["RUBRICN0"]), 6) - mat.N0.Value);
                        }
                        // Money is reduced by FM from the unrounded stored RUBRICMONEY.
                        _db.AddInParameter(dc, "p3", DbType.String, Convert.ToDouble(_dt.Rows[0]["RUBRICMONEY"]) - mat.FM);
                        _db.AddInParameter(dc, "p4", DbType.String, mat.RubricOBDID);
                        _db.ExecuteNonQuery(dc, _dbTransaction);

                        Requisition ob = new Requisition();
                        // Adds the quantity back to the source via IncreaseOutStockNumber, the
                        // reverse of the DecreaseOutStockNumber call made on confirm.
                        ob.IncreaseOutStockNumber(_dt.Rows[0]["OBID"].ToString(), _dt.Rows[0]["OBDID"].ToString(), mat.N1.Value, mat.N0, mat.ShowOrder, _db, _dbTransaction);
                    }
                    else
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料红冲的蓝字出库单明细已不存在。");
                    }
                }
            }
        }
    }
}
