/*
 * Returned purchase bills reuse the ArrivalOrder machinery and override its bill code, its
 * quantity check and its stock-in callbacks. CheckNumber runs on its own connection and, for each
 * source inbound line, limits the summed return quantity to that line's inbound quantity net of
 * RUBRICN1. The confirm and undo-confirm callbacks run inside the caller's transaction. They read
 * the arrival detail row named by mat.OBDID, move its FN1/FN0 totals up or down by the material's
 * quantities and set its CLOSESTATE. Each then calls UpdateCloseState with mat.OBID so the parent
 * bill is handled after the detail row changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Xml.Serialization;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Solvarix.SyncPlant.Common;
using Solvarix.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    /// <summary>
    /// 采购退货单
    /// 业务说明：用于退还物采购料到仓库
    /// </summary>
    public class ReturnedPurchaseInvoice : ArrivalOrder
    {
        /// <summary>
        /// Fixed bill-type code returned for this class in place of the base class value.
        /// </summary>
        protected override string BillID
        {
            get
            {
                return "CGTHD";
            }
        }

        #region "checker"

        /// <summary>
        /// The callBack flag is not read; validation depends only on the rows loaded for billGuid.
        /// </summary>
        public override void CheckNumber(string billGuid, bool callBack)
        {
            Database m_db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // N1/N0 are the remaining quantities on the linked inbound detail (B), found by
            // subtracting the RUBRICN columns. They form the upper bound for returns against that
            // line.
            string cmdText = @"SELECT A.OBGUID,A.OBMGUID,A.MCODE,A.UNITFLAG,A.CONV,A.RN1,A.CN1,A.RN0,A.CN0,
                            B.N1-B.RUBRICN1 AS N1,B.N0-B.RUBRICN0 AS N0
                            FROM WM_ARRIVALORDERDETAIL A
                            INNER JOIN WM_IOBILLDETAIL B ON A.OBMGUID=B.GUID 
                            WHERE A.BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand dbCmd = m_db.GetSqlStringCommand(cmdText);
            m_db.AddInParameter(dbCmd, "BILLGUID", DbType.String, billGuid);
            DataSet ds = m_db.ExecuteDataSet(dbCmd);


            Dictionary<string, double> d = new Dictionary<string,double>();
            DataTable dataTable = ds.Tables[0];
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                // CN1 is used when present and RN1 otherwise. Both are rounded to 6 places so
                // small floating-point noise does not trip the comparison.
                double n1 = dataTable.Rows[i]["CN1"] == DBNull.Value ? Convert.ToDouble(dataTable.Rows[i]["RN1"]) : Convert.ToDouble(dataTable.Rows[i]["CN1"]);
                n1 = BillFrameWork.Round(n1, 6);
                double en1_enable = BillFrameWork.Round(Convert.ToDouble(dataTable.Rows[i]["N1"]), 6);
                string obmguid = dataTable.Rows[i]["OBMGUID"].ToString();
                // The running total is kept per OBMGUID, so several return lines against one
                // inbound line share one limit. Example: two rows on line X with 3 and 4 and N1 =
                // 6 give 3 (ok), then 7 > 6, which throws.
                if (!d.ContainsKey(obmguid))
                {
                    d.Add(obmguid, n1);
                }
                else
                {
                    d[obmguid] = d[obmguid] + n1;
                }
                // The check runs after every addition, so the exception names the material of the
                // row that first pushes the total over.
                if (d[obmguid] > en1_enable)
                    throw new Exception("物料[" + dataTable.Rows[i]["MCODE"].ToString() + "]的退货数量不能超出已入库数量。");
            }
        }

        private string GetOrderID(string aGuid)
        {
            Database m_db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string cmdText = @"SELECT BILLID FROM WM_ARRIVALORDER
                            WHERE GUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business);
            DbCommand dbCmd = m_db.GetSqlStringCommand(cmdText);
            m_db.AddInParameter(dbCmd, "BILLGUID", DbType.String, aGuid);
            object v = m_db.ExecuteScalar(dbCmd);
            // A null or empty BILLID gives a fixed message string instead of an ID, so callers
            // always get text.
            if (v != null && v.ToString() != "")
                return v.ToString();
            return "没找到。";
        }
        #endregion

       

        #region "confirmer"
        public override void StockInConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            
            //to check the item is valid
            //check the item of parent is exists
            string cmdText = "SELECT CN1,CN0,FN1,FN0,CLOSESTATE,OBGUID,OBMGUID FROM WM_ARRIVALORDERDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbCmd, "p1", DbType.String, mat.OBDID);
            // Uses the caller's transaction, so the read sees uncommitted changes from the same
            // confirm pass.
            DataTable aTable = db.ExecuteDataSet(dbCmd, dbTran).Tables[0];
            double percent = SysConfig.Parameters.EDNumberPercent / 100d;
            if (aTable.Rows.Count > 0)
            {
                double n1 = BillFrameWork.Round(Convert.ToDouble(aTable.Rows[0]["CN1"]), 6);
                double? n0 = null;
                if (aTable.Rows[0]["CN0"] != DBNull.Value)
                    n0 = BillFrameWork.Round(Convert.ToDouble(aTable.Rows[0]["CN0"]), 6);
                double fn1 = BillFrameWork.Round(Convert.ToDouble(aTable.Rows[0]["FN1"]), 6);
                double? fn0 = null;
                if (aTable.Rows[0]["FN0"] != DBNull.Value)
                    fn0 = BillFrameWork.Round(Convert.ToDouble(aTable.Rows[0]["FN0"]), 6);
        
                // CLOSESTATE 1 marks a closed detail row, which can take no further stock-in.
                if (1 == Convert.ToInt32(aTable.Rows[0]["CLOSESTATE"]))
                    throw new Exception("第" + mat.ShowOrder + "行物料对应的源单据已关闭。");
                // Example: CN1 = 10 and FN1 = 7. A quantity of 4 gives 11 > 10 and throws, while 3
                // gives exactly 10 and passes.
                if (mat.N1.Value + fn1 > n1)
                    throw new Exception("第" + mat.ShowOrder + "行物料累计入库数量不能超出审核数量。");

                int CLOSESTATE = 0;
                // The row closes when the system setting forces it, when FN1 reaches CN1, or when
                // FN0 is non-null and reaches CN0. If CN0 is null, the lifted comparison is false.
                if (1 == SysConfig.Parameters.CloseArrivalOrderAlways
                    || mat.N1.Value + fn1 >= n1
                    || (fn0 != null) && (mat.N0.Value + fn0 >= n0))
                {
                    CLOSESTATE = 1;
                }
                cmdText = "UPDATE WM_ARRIVALORDERDETAIL SET FN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                // FN0 is written only when the material carries an N0. A null stored FN0 counts as
                // 0 in the new total.
                if (mat.N0 != null)
                    cmdText += ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business);
                cmdText += ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                dbCmd = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCmd, "p1", DbType.Double, mat.N1.Value + fn1);
                if (mat.N0 != null)
                    db.AddInParameter(dbCmd, "p2", DbType.Double, mat.N0.Value + (fn0 ?? 0));
                db.AddInParameter(dbCmd, "p3", DbType.Double, CLOSESTATE);
                db.AddInParameter(dbCmd, "p4", DbType.String, mat.OBDID);
                db.ExecuteNonQuery(dbCmd, dbTran);

                // Runs only after the detail row is updated, so the parent-level pass sees the new
                // FN and CLOSESTATE values.
                UpdateCloseState(mat.OBID, db, dbTran);
            }
            else
            {
                // A missing detail row aborts the whole confirm through the exception.
                throw new Exception("第" + mat.ShowOrder + "行物料对应的到货明细已不存在。");
            }
        }
        
        public override void StockInUndoConfirmCallBack(BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //to check the item is valid
            //check the item of parent is exists
            string cmdText = "SELECT CN1,FN1,FN0,CLOSESTATE,OBGUID,OBMGUID FROM WM_ARRIVALORDERDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(cmdText);
            db.AddInParameter(dbCmd, "p1", DbType.String, mat.OBDID);
            DataTable aTable = db.ExecuteDataSet(dbCmd, dbTran).Tables[0];
            double percent = SysConfig.Parameters.EDNumberPercent / 100d;
            if (aTable.Rows.Count > 0)
            {
                double n1 = BillFrameWork.Round(Convert.ToDouble(aTable.Rows[0]["CN1"]), 6);
                double fn1 = BillFrameWork.Round(Convert.ToDouble(aTable.Rows[0]["FN1"]), 6);
                double? fn0 = null;
               
                // An undo may not remove more than was recorded as stocked in.
                if (mat.N1.Value > fn1)
                    throw new Exception("第" + mat.ShowOrder + "行物料数量不能超出对应红字到货单的已入库数量。");
                int CLOSESTATE = Convert.ToInt32(aTable.Rows[0]["CLOSESTATE"]);
                // Example: CN1 = 10, FN1 = 10, CLOSESTATE = 1 and an undo of 2 give 8 < 10, so the
                // row reopens. If the reduced total still reaches CN1, the stored state is kept.
                if (fn1 - mat.N1.Value < n1)
                    CLOSESTATE = 0;
                cmdText = "UPDATE WM_ARRIVALORDERDETAIL SET FN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                if (mat.N0 != null)
                {
                    // FN0 is read only when there is an N0 to subtract, which mirrors the
                    // conditional column in the UPDATE.
                    fn0 = BillFrameWork.Round(Convert.ToDouble(aTable.Rows[0]["FN0"]), 6);
                    cmdText += ",FN0 = " + SqlHelper.Parameter("p2", SolvarixDB.Business);
                }
                cmdText += ",CLOSESTATE = " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
                dbCmd = db.GetSqlStringCommand(cmdText);
                db.AddInParameter(dbCmd, "p1", DbType.Double, fn1 - mat.N1.Value);
                if (mat.N0 != null)
                    db.AddInParameter(dbCmd, "p2", DbType.Double, fn0.Value - mat.N0.Value);
                db.AddInParameter(dbCmd, "p3", DbType.Double, CLOSESTATE);
                db.AddInParameter(dbCmd, "p4", DbType.String, mat.OBDID);
                db.ExecuteNonQuery(dbCmd, dbTran);

                // As in confirm, the parent pass follows the detail update in the same
                // transaction.
                UpdateCloseState(mat.OBID, db, dbTran);
            }
            else
            {
                throw new Exception("第" + mat.ShowOrder + "行物料对应的到货明细已不存在。");
            }
        }
        #endregion
    }
}
