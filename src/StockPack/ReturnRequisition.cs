/*
 * Handles the red requisition bill, whose stock-out lines point through OBDID at rows of
 * WM_REQUISITIONDETAIL, which may in turn point through OBGUID and OBMGUID at an original
 * requisition line. On stock-out confirm, StockOutConfirmCallBack adds the line to the row's FN1
 * and FN0, decides the row's close state, refreshes the close state for OBID and calls
 * Requisition.DecreaseOutStockNumber on the linked original line. StockOutUndoConfirmCallBack
 * undoes the same steps and ends with IncreaseOutStockNumber. Both callbacks run in the caller's
 * transaction, while CheckNumber and GetOrderID query through their own connection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Data.Common;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// 红字领料单类
    /// </summary>
    public class ReturnRequisition : Requisition
    {
        protected override string BillID
        {
            get { return "TLD"; }
        }

        /// <summary>
        /// 出库确认的回调
        /// </summary>
        /// <param name="mat">当前处理的物料信息</param>
        /// <param name="db">传入的Database</param>
        /// <param name="dbTran">传入的dbtransaction</param>
        public override void StockOutConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //获取关联的原始单据的信息（CN1 数量 CN0 辅助数量 FN1 出库数量 FN0 出库辅助数量 CLOSESTATE 关闭状态 OBGUID 领料单GUID OBMGUID 领料单分录GUID）
            string sql = "SELECT CN1,CN0,FN1,FN0,CLOSESTATE,OBGUID,OBMGUID FROM WM_REQUISITIONDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.OBDID);
            // The read uses the caller's transaction, so it sees rows already written earlier in
            // that same transaction.
            DataTable dt = db.ExecuteDataSet(cmd, dbTran).Tables[0];

            //取得允许误差
            double errorPer = SysConfig.Parameters.EDNumberPercent / 100d;

            if (dt.Rows.Count > 0)
            {
                // Quantities are rounded to 6 decimals before the comparisons below, so stored
                // values with long fractions compare on the same footing as the line quantity.
                double curmatNumber = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["CN1"]), 6);                  //审核数量
                // CN0 and FN0 may be NULL; they then stay null here, and the auxiliary comparison
                // further down is skipped or comes out false.
                double? curmatWHNumber = null;
                if (dt.Rows[0]["CN0"] != DBNull.Value)
                {
                    curmatWHNumber = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["CN0"]), 6);                  //审核辅助数量
                }
                double curmatOutStockNumber = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["FN1"]), 6);          //出库数量
                double? curmatOutStockWHNumber = null;
                if (dt.Rows[0]["FN0"] != DBNull.Value)
                {
                    curmatOutStockWHNumber = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["FN0"]), 6);          //出库辅助数量
                }

                //检查数量是否超出
                if (Convert.ToInt32(dt.Rows[0]["CLOSESTATE"]) == 1)
                {
                    // A closed source row accepts no further confirmations, and this check runs
                    // before the quantity limit.
                    throw new Exception("第" + mat.ShowOrder + "行物料对应的源单据已关闭。");
                }

                // Example: with CN1 10 and FN1 7, a line N1 of 4 gives 11 > 10 and the confirm
                // fails, while an N1 of 3 reaches exactly 10 and passes.
                if (mat.N1.Value + curmatOutStockNumber > curmatNumber)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料累计出库数量不能超出审核数量。");
                }

                //可入库的允许误差，先设置为立刻关闭
                int closeState = 1;
                // When CloseRequisitionAlways is 1 the detail row is closed on every confirm,
                // whatever quantity remains.
                if (Solvarix.SyncPlant.MIS.Bll.WM.SysConfig.Parameters.CloseRequisitionAlways != 1)
                {
                    // Without the always-close setting, the row closes when the main total reaches
                    // CN1, or, if short, when N0 (null counts as 0) plus FN0 reaches CN0. Example:
                    // CN1 10, FN1 6, N1 3 gives 9 < 10, but CN0 5, FN0 3, N0 2 gives 5 >= 5, so it
                    // still closes. If CN0 is NULL, that lifted comparison is false and the row
                    // stays open.
                    bool isClose = true;
                    if (mat.N1.Value + curmatOutStockNumber < curmatNumber)
                    {
                        isClose = false;
                        if (curmatOutStockWHNumber != null)
                        {
                            double? tenEnterWHTotalNumber=(mat.N0 ?? 0) + curmatOutStockWHNumber;    //主辅数量转换的误差
                            if (tenEnterWHTotalNumber >= curmatWHNumber)
                            {
                                isClose = true;
                            }
                        }
                    }

                    if (!isClose)
                    {
                        closeState = 0;
                    }
                }
                // FN0 is written only when the line carries an auxiliary quantity, so a null N0
                // leaves the stored FN0 as it is; a NULL FN0 counts as 0 in the new total.
                sql = "UPDATE WM_REQUISITIONDETAIL SET FN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                if (mat.N0 != null)
                {
                    sql += ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business);
                }
                sql += ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business)
                    + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "p1", DbType.Double, mat.N1.Value + curmatOutStockNumber);
                if (mat.N0 != null)
                {
                    db.AddInParameter(cmd, "p2", DbType.Double, mat.N0.Value + (curmatOutStockWHNumber ?? 0));
                }
                db.AddInParameter(cmd, "p3", DbType.Double, closeState);
                db.AddInParameter(cmd, "p4", DbType.String, mat.OBDID);
                db.ExecuteNonQuery(cmd, dbTran);

                //更新关闭状态
                UpdateCloseState(mat.OBID, db, dbTran);

                //扣减领料单的出库数
                string upBIllGuid = Convert.ToString(dt.Rows[0]["OBGUID"]);
                string upBIllMGuid = Convert.ToString(dt.Rows[0]["OBMGUID"]);
                // The original requisition is adjusted only when both the header GUID and the line
                // GUID are filled; a row without that link skips this step.
                if (!String.IsNullOrEmpty(upBIllGuid) && !String.IsNullOrEmpty(upBIllMGuid))
                {
                    Requisition reqBll = new Requisition();
                    reqBll.DecreaseOutStockNumber(upBIllGuid, upBIllMGuid, mat.N1.Value, mat.N0, mat.ShowOrder, db, dbTran);
                }
            }
            else
            {
                // A missing source row aborts the callback, and the exception goes back to the
                // caller that owns the transaction.
                throw new Exception("第" + mat.ShowOrder + "行物料对应的领料明细已不存在。");
            }
        }
        /// <summary>
        /// 出库撤销确认的回调
        /// </summary>
        /// <param name="mat">当前处理的物料信息</param>
        /// <param name="db">传入的Database</param>
        /// <param name="dbTran">传入的dbtransaction</param>
        public override void StockOutUndoConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //对相关单据状态进行更新（CN1 数量 CN0 辅助数量 FN1 出库数量 FN0 出库辅助数量）
            string sql = "SELECT CN1,FN1,FN0,CLOSESTATE,OBGUID,OBMGUID FROM WM_REQUISITIONDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.OBDID);
            DataTable dt = db.ExecuteDataSet(cmd, dbTran).Tables[0];

            //取得允许误差
            double errorPer = SysConfig.Parameters.EDNumberPercent / 100d;

            if (dt.Rows.Count > 0)
            {
                double curmatNumber = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["CN1"]), 6);                  //审核数量
                double curmatOutStockNumber = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["FN1"]), 6);          //出库数量
                double? curmatOutStockWHNumber = null;

                //检查数量是否超出
                if (mat.N1.Value > curmatOutStockNumber)
                {
                    // Undo cannot take back more than has been confirmed: with FN1 at 5, an N1 of
                    // 6 is rejected.
                    throw new Exception("第" + mat.ShowOrder + "行物料数量不能超出对应红字领料单的已出库数量。");
                }

                // The stored close state is kept unless the remaining out quantity falls below
                // CN1, in which case the row reopens. Example: CN1 10, FN1 10, undoing N1 2 leaves
                // 8 < 10, so the state becomes 0.
                int closeState = Convert.ToInt32(dt.Rows[0]["CLOSESTATE"]);
                if ((curmatOutStockNumber - mat.N1.Value) < curmatNumber)
                {
                    closeState = 0;
                }

                sql = "UPDATE WM_REQUISITIONDETAIL SET FN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                if (mat.N0 != null)
                {
                    // FN0 is read only when the line has an auxiliary quantity, and the new FN0 is
                    // the stored value minus N0.
                    curmatOutStockWHNumber = Convert.ToDouble(dt.Rows[0]["FN0"]);
                    sql += ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business);
                }
                sql += ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business)
                    + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "p1", DbType.Double, curmatOutStockNumber - mat.N1.Value);
                if (mat.N0 != null)
                {
                    db.AddInParameter(cmd, "p2", DbType.Double, curmatOutStockWHNumber.Value - mat.N0.Value);
                }
                db.AddInParameter(cmd, "p3", DbType.Double, closeState);
                db.AddInParameter(cmd, "p4", DbType.String, mat.OBDID);
                db.ExecuteNonQuery(cmd, dbTran);
                //更新关闭状态
                UpdateCloseState(mat.OBID, db, dbTran);

                //累加领料单的出库数
                string upBIllGuid = dt.Rows[0]["OBGUID"].ToString();
                string upBIllMGuid = dt.Rows[0]["OBMGUID"].ToString();
                if (!String.IsNullOrEmpty(upBIllGuid) && !String.IsNullOrEmpty(upBIllMGuid))
                {
                    Requisition reqBll = new Requisition();
                    // Restores the original requisition's out count with the same N1, N0 and
                    // ShowOrder that the confirm step passed to DecreaseOutStockNumber.
                    reqBll.IncreaseOutStockNumber(upBIllGuid, upBIllMGuid, mat.N1.Value, mat.N0, mat.ShowOrder, db, dbTran);
                }
            }
            else
            {
                throw new Exception("第" + mat.ShowOrder + "行物料对应的领料明细已不存在。");
            }
        }

        /// <summary>
        /// 检查退料数量是否超出领料
        /// </summary>
        /// <param name="billGuid">单据GUID</param>
        /// <param name="callBack">是否回滚</param>
        public override void CheckNumber(string billGuid, bool callBack)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The self-join pairs each line of this bill (A) with the requisition line it points
            // at through OBMGUID (B), so B.FN1 is the quantity already issued on that line.
            string sql = @"SELECT A.OBGUID,A.OBMGUID,A.MCODE,A.UNITFLAG,A.CONV,A.RN1,A.CN1,A.RN0,A.CN0,
                            B.FN1,B.FN0
                            FROM WM_REQUISITIONDETAIL A
                            INNER JOIN WM_REQUISITIONDETAIL B ON A.OBMGUID =B.GUID 
                            WHERE A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, billGuid);

            DataSet ds = db.ExecuteDataSet(cmd);
            //退料明细是有分组的 使用字典进行统计
            Dictionary<string, double> tocheck = new Dictionary<string, double>();

            DataTable dt = ds.Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The confirmed quantity CN1 is used when it is set; otherwise the requested RN1
                // is used.
                double num = dt.Rows[i]["CN1"] == DBNull.Value ? Convert.ToDouble(dt.Rows[i]["RN1"]) : Convert.ToDouble(dt.Rows[i]["CN1"]);
                num = BillFrameWork.Round(num, 6);
                double limitnum = BillFrameWork.Round(Convert.ToDouble(dt.Rows[i]["FN1"]), 6);      //领料的出库数量
                string mGUID = dt.Rows[i]["OBMGUID"].ToString();

                // Several lines may point at the same original line, so quantities are summed per
                // OBMGUID and the limit is checked after each addition. Example: lines of 3 and 4
                // against an FN1 of 6 pass at 3 and fail at 7.
                if (!tocheck.ContainsKey(mGUID))
                    tocheck.Add(mGUID, num);
                else
                    tocheck[mGUID] = tocheck[mGUID] + num;

                if (tocheck[mGUID] > limitnum)
                {
                    throw new Exception("物料[" + dt.Rows[i]["MCODE"].ToString() + "]的退料数量不能超出原领料单[" + GetOrderID(dt.Rows[i]["OBGUID"].ToString()) + "]出库数量" + dt.Rows[i]["FN1"].ToString() + "。");
                }
            }
        }

        /// <summary>
        /// 获取单据编码
        /// </summary>
        /// <param name="aGuid"></param>
        /// <returns></returns>
        private string GetOrderID(string aGuid)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = @"SELECT BILLID FROM WM_REQUISITION
                            WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "BILLGUID", DbType.String, aGuid);
            object obj = db.ExecuteScalar(cmd);
            // ExecuteScalar gives null when no row matches, and a NULL BILLID turns into an empty
            // string, so both cases fall through to the not-found text and the message in
            // CheckNumber always shows something.
            if (obj != null && obj.ToString() != "")
            {
                return obj.ToString();
            }
            return "没找到。";
        }

        /// <summary>
        /// No state-based check is made for this bill type.
        /// </summary>
        public override void CheckByState(string billGuid, string stateID, int state)
        {
        }
    }
}
