/*
 * Keeps the warehouse totals in WM_MATSTOCK and the location/batch rows in WM_MATSTOCKDETAIL in
 * step with bill lines as they are confirmed or unconfirmed, and answers stock, price and
 * period-balance queries from those tables. Each posting method (Enter, UndoEnter, Delivery,
 * UndoDelivery) reads the warehouse row, works out new N1, N0 and FM plus the derived FP1, FP0, PM
 * and DM, checks the sign limits and writes through UpdateStock. It then calls its matching
 * location/batch method, which repeats the read, compute, check and UpdateStockDetail steps on
 * counts only. All of these share the caller's Database and DbTransaction, so a throw in the
 * second step leaves the first write uncommitted in that same transaction. Refresh deletes and
 * rebuilds both tables from confirmed bills, and the balance report builds its SQL from the same
 * XML filter nodes, either run directly or returned as text for GetBalanceRec to nest into one
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using System.Xml;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// Mixes static posting helpers, which take the caller's Database and transaction, with
    /// instance query methods that create their own Database from SolvarixDB.Business and run
    /// without a transaction. The class declares no fields, so an instance carries no state between
    /// calls.
    /// </summary>
    public class Stock
    {
        #region--------初始化物料库存-------

        /// <summary>
        /// 初始化物料库存
        /// </summary>
        /// <param name="mat"></param>
        private static void InitialMaterialStock(BillMaterial mat, Database db, DbTransaction dbTrans)
        {
            // Inserts the starting row for one warehouse/material pair so that the UpdateStock
            // call that follows has a row to change; it runs inside dbTrans before that update.
            // N1, FP1 and FM start at 0. N0, FP0, PP1, PP0, PM and DM start at 0 only when the
            // same member of mat is non-null and at NULL otherwise, so a line carrying PP1 3 is
            // inserted with PP1 0 and gets 3 only when UpdateStock copies mat.PP1.
            string sql = "INSERT INTO WM_MATSTOCK(WHID,MGUID,MCODE,MAINUNIT,ASSUNIT,CONV,N1,N0,FP1,FP0,PP1,PP0,FM,PM,DM) VALUES ("
                        + SqlHelper.Parameter("WHID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("N1", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("N0", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("FP1", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("FP0", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("PP1", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("PP0", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("FM", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("PM", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("DM", SolvarixDB.Business) + ")";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);
            db.AddInParameter(cmd, "MCODE", DbType.String, mat.MCode);
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, mat.MainUnit);
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, mat.AssUnit);
            // CONV is copied from the line here and overwritten again by every UpdateStock, so the
            // row always follows the conversion of the most recent line posted.
            db.AddInParameter(cmd, "CONV", DbType.Double, mat.Conv);
            // N1 is inserted as 0 whatever mat.N1 holds; the caller adds the line's amount
            // afterwards, so writing it here as well would count it twice.
            db.AddInParameter(cmd, "N1", DbType.Double, 0);
            if (mat.N0 == null)
            {
                db.AddInParameter(cmd, "N0", DbType.Double, null);
            }
            else
            {
                db.AddInParameter(cmd, "N0", DbType.Double, 0);
            }
            db.AddInParameter(cmd, "FP1", DbType.Double, 0);
            if (mat.FP0 == null)
            {
                db.AddInParameter(cmd, "FP0", DbType.Double, null);
            }
            else
            {
                db.AddInParameter(cmd, "FP0", DbType.Double, 0);
            }

            if (mat.PP1 == null)
            {
                db.AddInParameter(cmd, "PP1", DbType.Double, null);
            }
            else
            {
                db.AddInParameter(cmd, "PP1", DbType.Double, 0);
            }
            if (mat.PP0 == null)
            {
                db.AddInParameter(cmd, "PP0", DbType.Double, null);
            }
            else
            {
                db.AddInParameter(cmd, "PP0", DbType.Double, 0);
            }
            db.AddInParameter(cmd, "FM", DbType.Double, 0);
            if (mat.PM == null)
            {
                db.AddInParameter(cmd, "PM", DbType.Double, null);
            }
            else
            {
                db.AddInParameter(cmd, "PM", DbType.Double, 0);
            }
            if (mat.DM == null)
            {
                db.AddInParameter(cmd, "DM", DbType.Double, null);
            }
            else
            {
                db.AddInParameter(cmd, "DM", DbType.Double, 0);
            }

            // No existence check is made; Enter and Delivery call this only from the branch where
            // their SELECT found no row for WHID and MGUID.
            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// 初始化物料库位库存
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        private static void InitialMaterialStockDetail(BillMaterial mat, Database db, DbTransaction dbTrans)
        {
            // Inserts a zero location/batch row keyed by WHID, MGUID, WHPOSID and MATBATCH exactly
            // as they stand on mat, before UpdateStockDetail writes the real counts. MATBATCH is
            // stored as given, not through ToUpper, while the lookups compare
            // dbo.kyupper(MATBATCH) with mat.MatBatch.ToUpper(). N0 is NULL when mat.N0 is null
            // and 0 otherwise, matching the warehouse insert.
            string sql = "INSERT INTO WM_MATSTOCKDETAIL(WHID,MGUID,WHPOSID,MATBATCH,MCODE,MAINUNIT,ASSUNIT,CONV,N1,N0) VALUES ("
                        + SqlHelper.Parameter("WHID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("N1", SolvarixDB.Business) + ","
                        + SqlHelper.Parameter("N0", SolvarixDB.Business) + ")";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);
            db.AddInParameter(cmd, "WHPOSID", DbType.String, mat.WHPosID);
            db.AddInParameter(cmd, "MATBATCH", DbType.String, mat.MatBatch);
            db.AddInParameter(cmd, "MCODE", DbType.String, mat.MCode);
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, mat.MainUnit);
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, mat.AssUnit);
            db.AddInParameter(cmd, "CONV", DbType.Double, mat.Conv);
            db.AddInParameter(cmd, "N1", DbType.Double, 0);
            if (mat.N0 == null)
            {
                db.AddInParameter(cmd, "N0", DbType.Double, null);
            }
            else
            {
                db.AddInParameter(cmd, "N0", DbType.Double, 0);
            }

            // Runs in dbTran, so the new row is visible to the UPDATE that
            // EnterMaterialWHPosAndBatch or DeliveryMaterialWHPosAndBatch issues right after it.
            db.ExecuteNonQuery(cmd, dbTrans);
        }
        #endregion

        #region--------------------金额确认入库------------

        /// <summary>
        /// Applies one confirmed receipt line to the warehouse totals, then to the location/batch
        /// row. BillFlag.Normal adds the line and BillFlag.Rubric subtracts it. If no stock row exists
        /// yet, a zero row is created and the current values stay 0.
        /// </summary>
        public static void Enter(BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTrans)
        {
            ////获取物料当前数量和金额
            string sql = "SELECT N1,N0,FP1,FP0,PP1,PP0,FM,PM FROM WM_MATSTOCK WHERE " + " WHID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
            // The read runs inside dbTrans, so changes made by earlier lines of the same bill to
            // this warehouse/material row are already seen here and the totals accumulate line by
            // line.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "p2", DbType.String, mat.MGuid);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            double curN1 = 0;
            double curN0 = 0;
            double curFM = 0;
            double newFM;
            double newN1;

            // These stay null unless a branch below can derive them; UpdateStock then writes NULL
            // for N0, PM and DM and leaves FP1 and FP0 unchanged when newFP1 is null.
            double? newN0 = null;
            double? newFP1 = null;
            double? newFP0 = null;
            double? newPM = null;
            double? newDM = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    curN1 = Convert.ToDouble(dr["N1"]);
                    curFM = Convert.ToDouble(dr["FM"]);
                }
                else
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                    curFM = Convert.ToDouble(dr["FM"]);
                }
            }
            else
            {
                //初始化库存
                InitialMaterialStock(mat, db, dbTrans);
            }

            // UnitFlag 1 path: N1 and FM move by the line's amounts and FP1 is the new FM per N1.
            // Example: stock N1 10, FM 100 and a Normal line N1 5, FM 60 give FM 160, N1 15 and
            // FP1 about 10.67; with Conv 2, FP0 is about 5.33 and N0 is 30. mat.FM and mat.N1 must
            // be non-null or .Value throws.
            if (mat.UnitFlag == 1)
            {
                if (billFlag == BillFlag.Normal)
                {
                    newFM = curFM + mat.FM.Value;
                    newN1 = curN1 + mat.N1.Value;
                }
                else
                {
                    newFM = curFM - mat.FM.Value;
                    newN1 = curN1 - mat.N1.Value;
                }
                // FP1 and FP0 are only set when N1 is not zero. A row brought to exactly zero
                // therefore keeps its previous prices, because UpdateStock skips both columns when
                // newFP1 is null.
                if (newN1 != 0)
                {
                    newFP1 = newFM / newN1;
                    if (mat.Conv != null)
                    {
                        newFP0 = newFP1 / mat.Conv;
                    }
                }
                // N0 is N1 times Conv. With Conv null, newN0 stays null and is written as NULL.
                if (mat.Conv != null)
                {
                    newN0 = newN1 * mat.Conv;
                }
            }
            else
            {
                // Other UnitFlag values: N0 drives the change and N1 is derived as N0 divided by
                // Conv. Example: N0 40, FM 80 and a Normal line N0 20, FM 30 give N0 60, FM 110
                // and FP0 about 1.83; with Conv 4, FP1 is about 7.33 and N1 is 15. mat.N0, mat.FM
                // and mat.Conv must all be non-null on this path.
                if (billFlag == BillFlag.Normal)
                {
                    newN0 = curN0 + mat.N0.Value;
                    newFM = curFM + mat.FM.Value;
                }
                else
                {
                    newN0 = curN0 - mat.N0.Value;
                    newFM = curFM - mat.FM.Value;
                }
                // newN0 was just assigned a value, so this test only excludes zero; without it, FM
                // divided by a zero N0 would give an infinite or NaN price.
                if (newN0 != 0 || newN0 == null)
                {
                    newFP0 = newFM / newN0;
                    newFP1 = newFP0 * mat.Conv;
                }
                // Conv.Value throws when Conv is null, so this path requires a conversion on the
                // line.
                newN1 = newN0.Value / mat.Conv.Value;
            }
            // PM and DM are computed only when the line carries PP1; DM is FM minus PM. Example:
            // PP1 10, N1 15, FM 160 give PM 150 and DM 10. Without PP1 both stay null and are
            // written as NULL.
            if (mat.PP1 != null)
            {
                newPM = mat.PP1 * newN1; //plan price * new number
                newDM = newFM - newPM.Value;
            }
            // Only Rubric lines are checked, and only against the warehouse totals; a Normal
            // receipt is never refused here. The throw can come after InitialMaterialStock has
            // inserted inside dbTrans, and the message carries mat.ShowOrder to point at the bill
            // row.
            if (billFlag == BillFlag.Rubric)
            {
                if ((newN1 < 0 || newFM < 0))
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料红字入库不能引起库存为负。");
                }
            }

            //更新数量、金额
            UpdateStock(mat, newFM, newN1, newN0, newFP1, newFP0, newPM, newDM, db, dbTrans);

            //更新物料批次和库位数量
            EnterMaterialWHPosAndBatch(billFlag, mat, db, dbTrans);


        }

        /// <summary>
        /// Reverses what Enter applied for one line: Normal now subtracts the line and Rubric adds
        /// it back. Unlike Enter it never creates rows; a missing warehouse row throws before
        /// anything is written, and the location/batch step throws likewise for its own missing
        /// row. The negative check runs only for Normal, the direction that lowers stock, and its
        /// message names the material by MCode rather than by row number.
        /// </summary>
        public static void UndoEnter(BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTrans)
        {
            ////获取物料当前数量和金额
            string sql = "SELECT N1,N0,FP1,FP0,PP1,PP0,FM,PM FROM WM_MATSTOCK WHERE " + " WHID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "p2", DbType.String, mat.MGuid);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            // Left unassigned on purpose: every use sits inside the branch that found a row, which
            // assigns them first.
            double curN1, curN0, curFM;
            double newFM, newN1;

            double? newN0 = null;
            double? newFP1 = null;
            double? newFP0 = null;
            double? newPM = null;
            double? newDM = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    curN1 = Convert.ToDouble(dr["N1"]);
                    // Only the UnitFlag 1 path rounds what it reads, N1 to 6 places and FM to 2.
                    // Example: a stored N1 of 4.9999999 becomes 5, so undoing a line of 5 gives 0
                    // rather than a tiny negative that would trip the check below.
                    curN1 = BillFrameWork.Round(curN1, 6);
                    curFM = Convert.ToDouble(dr["FM"]);
                    curFM = BillFrameWork.Round(curFM, 2);
                    if (billFlag == BillFlag.Normal)
                    {
                        newFM = curFM - mat.FM.Value;
                        newN1 = curN1 - mat.N1.Value;
                    }
                    else
                    {
                        newFM = curFM + mat.FM.Value;
                        newN1 = curN1 + mat.N1.Value;
                    }
                    // Same price rule as Enter: a zero N1 leaves FP1 and FP0 null, so UpdateStock
                    // keeps the prices already on the row.
                    if (newN1 != 0)
                    {
                        newFP1 = newFM / newN1;
                        if (mat.Conv != null)
                        {
                            newFP0 = newFP1 / mat.Conv;
                        }
                    }
                    if (mat.Conv != null)
                    {
                        newN0 = newN1 * mat.Conv;
                    }
                }
                else
                {
                    // This path uses N0 and FM exactly as read, without the rounding the UnitFlag
                    // 1 path applies.
                    curN0 = Convert.ToDouble(dr["N0"]);
                    curFM = Convert.ToDouble(dr["FM"]);
                    if (billFlag == BillFlag.Normal)
                    {
                        newN0 = curN0 - mat.N0.Value;
                        newFM = curFM - mat.FM.Value;
                    }
                    else
                    {
                        newN0 = curN0 + mat.N0.Value;
                        newFM = curFM + mat.FM.Value;
                    }

                    if (newN0 != 0 || newN0 == null)
                    {
                        newFP0 = newFM / newN0;
                        newFP1 = newFP0 * mat.Conv;
                    }
                    // mat.Conv must be non-null here; N1 is recomputed from the reversed N0.
                    newN1 = newN0.Value / mat.Conv.Value;
                }
                if (mat.PP1 != null)
                {
                    newPM = mat.PP1 * newN1; //plan price * new number
                    newDM = newFM - newPM.Value;
                }
                if (billFlag == BillFlag.Normal)
                {
                    if ((newN1 < 0 || newFM < 0))
                    {
                        throw new Exception("单据中的物料[" + mat.MCode + "]取消确认不能引起库存为负。");
                    }
                }
                //更新数量、金额
                UpdateStock(mat, newFM, newN1, newN0, newFP1, newFP0, newPM, newDM, db, dbTrans);
            }
            else
            {
                // Thrown before any write and before the location/batch table is touched.
                throw new Exception("未找到物料所在仓库的库存记录。");
            }
            //更新物料批次和库位数量
            UndoEnterMaterialWHPosAndBatch(billFlag, mat, db, dbTrans);
        }
        #endregion
        #region-------更新物料批次和库位数量---
        /// <summary>
        /// Applies the line's count to the matching WM_MATSTOCKDETAIL row, creating a zero row
        /// first when none matches; this table holds only N1 and N0, no money or prices. Enter
        /// calls it after UpdateStock with the same billFlag, so Normal adds and Rubric subtracts.
        /// The Rubric check here looks at N1 alone.
        /// </summary>
        public static void EnterMaterialWHPosAndBatch(BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //获取物料批次和库位当前数量
            string sql = "SELECT N1,N0 FROM WM_MATSTOCKDETAIL WHERE " + " WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
            // A set WHPosID must match exactly. Otherwise the parameter is still bound with
            // mat.WHPosID: a null value never satisfies the SQL equality, so only NULL rows match,
            // while an empty string matches rows holding '' or NULL.
            if (!string.IsNullOrEmpty(mat.WHPosID))
            {
                sql += " AND WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") OR (WHPOSID IS NULL))";
            }
            // A set batch is compared through dbo.kyupper against the upper-cased parameter; an
            // empty batch matches rows holding '' or NULL, following the same rule as the
            // position.
            if (!string.IsNullOrEmpty(mat.MatBatch))
            {
                sql += " AND dbo.kyupper(MATBATCH)=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((MATBATCH=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ") OR (MATBATCH IS NULL))";
            }
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);
            db.AddInParameter(cmd, "WHPOSID", DbType.String, mat.WHPosID);
            // ToUpper runs whichever branch was taken above, so mat.MatBatch may be empty but must
            // not be null.
            db.AddInParameter(cmd, "MATBATCH", DbType.String, mat.MatBatch.ToUpper());
            DataSet ds = db.ExecuteDataSet(cmd, dbTran);
            double curN1 = 0;
            double curN0 = 0;
            double newN1;
            double? newN0 = null;
            // Only the first matching row is read, while UpdateStockDetail later writes every row
            // matched by the same filter.
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    curN1 = Convert.ToDouble(dr["N1"]);
                }
                else
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                }
            }
            else
            {
                //初始化库存
                InitialMaterialStockDetail(mat, db, dbTran);
            }
            // Same count rules as Enter: UnitFlag 1 moves N1 and derives N0 as N1 times Conv;
            // other values move N0 and derive N1 as N0 divided by Conv. Example: a row at N1 4
            // with Conv 12 and a Normal line of N1 2 gives N1 6 and N0 72.
            if (mat.UnitFlag == 1)
            {
                if (billFlag == BillFlag.Normal)
                {
                    newN1 = curN1 + mat.N1.Value;
                }
                else
                {
                    newN1 = curN1 - mat.N1.Value;
                }
                if (mat.Conv != null)
                {
                    newN0 = newN1 * mat.Conv;
                }
            }
            else
            {
                if (billFlag == BillFlag.Normal)
                {
                    newN0 = curN0 + mat.N0.Value;
                }
                else
                {
                    newN0 = curN0 - mat.N0.Value;
                }
                // mat.Conv must be non-null on this path or .Value throws.
                newN1 = newN0.Value / mat.Conv.Value;
            }

            // Only N1 is tested; a derived N0 is never checked on its own at this level.
            if (billFlag == BillFlag.Rubric)
            {
                if (newN1 < 0)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料红字入库不能引起库存为负。");
                }
            }
            //更新数量
            UpdateStockDetail(mat, newN1, newN0, db, dbTran);
        }

        /// <summary>
        /// Reverses EnterMaterialWHPosAndBatch using the same WHID, MGUID, WHPOSID and batch
        /// matching: Normal subtracts and Rubric adds back. No row is created; a missing row
        /// throws. The values read are not rounded here, and only the Normal direction is checked,
        /// on N1 only.
        /// </summary>
        public static void UndoEnterMaterialWHPosAndBatch(BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //获取物料批次和库位当前数量
            string sql = "SELECT N1,N0 FROM WM_MATSTOCKDETAIL WHERE " + " WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
            if (!string.IsNullOrEmpty(mat.WHPosID))
            {
                sql += " AND WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") OR (WHPOSID IS NULL))";
            }
            if (!string.IsNullOrEmpty(mat.MatBatch))
            {
                sql += " AND dbo.kyupper(MATBATCH)=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((MATBATCH=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ") OR (MATBATCH IS NULL))";
            }
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);
            db.AddInParameter(cmd, "WHPOSID", DbType.String, mat.WHPosID);
            db.AddInParameter(cmd, "MATBATCH", DbType.String, mat.MatBatch.ToUpper());
            DataSet ds = db.ExecuteDataSet(cmd, dbTran);
            // Assigned only inside the row-found branch, which is the only place they are used.
            double curN1, curN0;
            double newN1;
            double? newN0 = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    // UnitFlag 1 path: N1 moves and N0 follows as N1 times Conv when Conv is set.
                    // Example: N1 6 undoing a Normal line of 2 gives 4, and with Conv 12 N0
                    // becomes 48.
                    curN1 = Convert.ToDouble(dr["N1"]);
                    if (billFlag == BillFlag.Normal)
                    {
                        newN1 = curN1 - mat.N1.Value;
                    }
                    else
                    {
                        newN1 = curN1 + mat.N1.Value;
                    }
                    if (mat.Conv != null)
                    {
                        newN0 = newN1 * mat.Conv;
                    }
                }
                else
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                    if (billFlag == BillFlag.Normal)
                    {
                        newN0 = curN0 - mat.N0.Value;
                    }
                    else
                    {
                        newN0 = curN0 + mat.N0.Value;
                    }
                    // The other path needs mat.Conv non-null to rebuild N1 from N0.
                    newN1 = newN0.Value / mat.Conv.Value;
                }
                // Normal undo lowers the row, so only this direction can be refused.
                if (billFlag == BillFlag.Normal)
                {
                    if (newN1 < 0)
                    {
                        throw new Exception("单据中的物料[" + mat.MCode + "]取消确认不能引起库存为负。");
                    }
                }
                //更新数量
                UpdateStockDetail(mat, newN1, newN0, db, dbTran);
            }
            else
            {
                throw new Exception("未找到物料所在仓库/库位/批次的库存记录。");
            }
        }
        #endregion

        #region 物料出库
        /// <summary>
        /// 物料出库
        /// </summary>
        /// <param name="billType"></param>
        /// <param name="mat"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void Delivery(BillType billType, BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTrans)
        {
            //获取库存数量和金额
            string sql = "SELECT N1,N0,FP1,FP0,PP1,PP0,FM,PM FROM WM_MATSTOCK WHERE " + " WHID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
            // Posts one outgoing line: Normal lowers the warehouse totals and Rubric raises them,
            // the mirror of Enter. As in Enter, a missing row is first inserted at zero and the
            // location/batch row is handled afterwards by DeliveryMaterialWHPosAndBatch. Both unit
            // paths round the count read to 6 places and FM to 2 before subtracting, so the
            // exact-zero and negative tests below work on tidy values.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "p2", DbType.String, mat.MGuid);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            double curN1 = 0;
            double curN0 = 0;
            double curFM = 0;
            double newFM;
            double newN1;

            double? newN0 = null;
            double? newFP1 = null;
            double? newFP0 = null;
            double? newPM = null;
            double? newDM = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    curN1 = Convert.ToDouble(dr["N1"]);
                    // Example: a stored FM of 12.004 becomes 12.00, so delivering 12.00 leaves 0
                    // rather than 0.004 with no units left.
                    curN1 = BillFrameWork.Round(curN1, 6);
                    curFM = Convert.ToDouble(dr["FM"]);
                    curFM = BillFrameWork.Round(curFM, 2);

                }
                else
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                    curN0 = BillFrameWork.Round(curN0, 6);
                    curFM = Convert.ToDouble(dr["FM"]);
                    curFM = BillFrameWork.Round(curFM, 2);
                }
            }
            else
            {
                //初始化库存
                InitialMaterialStock(mat, db, dbTrans);
            }

            // Example for UnitFlag 1: stock N1 15, FM 160 and a Normal line of N1 5, FM 53.33 give
            // N1 10, FM 106.67 and FP1 10.667; a Rubric line of the same size would raise the
            // totals instead.
            if (mat.UnitFlag == 1)
            {
                if (billFlag == BillFlag.Normal)
                {
                    newFM = curFM - mat.FM.Value;
                    newN1 = curN1 - mat.N1.Value;
                }
                else
                {
                    newFM = curFM + mat.FM.Value;
                    newN1 = curN1 + mat.N1.Value;
                }
                // A delivery that takes N1 to exactly zero leaves FP1 and FP0 null, so the row
                // keeps its last prices for the next receipt.
                if (newN1 != 0)
                {
                    newFP1 = newFM / newN1;
                    if (mat.Conv != null)
                    {
                        newFP0 = newFP1 / mat.Conv;
                    }
                }
                if (mat.Conv != null)
                {
                    newN0 = newN1 * mat.Conv;
                }
            }
            else
            {
                if (billFlag == BillFlag.Normal)
                {
                    newN0 = curN0 - mat.N0.Value;
                    newFM = curFM - mat.FM.Value;
                }
                else
                {
                    newN0 = curN0 + mat.N0.Value;
                    newFM = curFM + mat.FM.Value;
                }

                // newN0 always has a value here, so only a zero N0 skips the price division.
                if (newN0 != 0 || newN0 == null)
                {
                    newFP0 = newFM / newN0;
                    newFP1 = newFP0 * mat.Conv;
                }
                // Requires mat.Conv on this path, as in Enter.
                newN1 = newN0.Value / mat.Conv.Value;
            }
            // PM and DM follow the new N1 and FM exactly as in Enter, and both stay null when the
            // line has no PP1.
            if (mat.PP1 != null)
            {
                newPM = mat.PP1 * newN1; //plan price * new number
                newDM = newFM - newPM.Value;
            }
            // All refusals apply to Normal only. For MoveOut and CheckLose bills the limit holds
            // regardless of DeliveryExceedAllowed: N1 may not fall below zero, and FM may not fall
            // below zero while any N1 remains. Example: N1 0 with FM -0.01 passes, while N1 2 with
            // FM -0.01 throws.
            if (billFlag == BillFlag.Normal)
            {
                if (billType == BillType.MoveOut)
                {
                    if ((newN1 < 0 || (newN1 != 0 && newFM < 0)))
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料调拨不能引起库存为负。");
                    }
                }
                if (billType == BillType.CheckLose)
                {
                    if ((newN1 < 0 || (newN1 != 0 && newFM < 0)))
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料盘点不能引起库存为负。");
                    }
                }
                // DeliveryExceedAllowed equal to 0 adds the count and money limits, with separate
                // messages, for every bill type including MoveOut and CheckLose; any other value
                // lets ordinary deliveries take N1 and FM negative.
                if (SysConfig.Parameters.DeliveryExceedAllowed == 0)
                {
                    if (newN1 < 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料出库数量不能超出库存数量。");
                    }
                    // As above, a negative FM is accepted once N1 is exactly zero, so a leftover
                    // amount on an emptied row does not block the line.
                    if (newN1 != 0 && newFM < 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料出库金额不能超出库存金额。");
                    }
                }
            }
            //更新数量、金额
            UpdateStock(mat, newFM, newN1, newN0, newFP1, newFP0, newPM, newDM, db, dbTrans);

            //更新物料批次和库位数量
            DeliveryMaterialWHPosAndBatch(billType, billFlag, mat, db, dbTrans);


        }

        /// <summary>
        /// Applies a delivery line's count to the matching location/batch row with the same
        /// matching, row creation and unit rules as EnterMaterialWHPosAndBatch, in the opposite
        /// direction. The counts read are rounded to 6 places, as in Delivery. The checks mirror
        /// Delivery's but on N1 only, since this table holds no money: MoveOut and CheckLose always
        /// refuse a negative N1, other bill types only when DeliveryExceedAllowed is 0.
        /// </summary>
        public static void DeliveryMaterialWHPosAndBatch(BillType billType, BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //获取物料批次和库位当前数量
            string sql = "SELECT N1,N0 FROM WM_MATSTOCKDETAIL WHERE " + " WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
            if (!string.IsNullOrEmpty(mat.WHPosID))
            {
                sql += " AND WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") OR (WHPOSID IS NULL))";
            }
            if (!string.IsNullOrEmpty(mat.MatBatch))
            {
                sql += " AND dbo.kyupper(MATBATCH)=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((MATBATCH=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ") OR (MATBATCH IS NULL))";
            }
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);
            db.AddInParameter(cmd, "WHPOSID", DbType.String, mat.WHPosID);
            // ToUpper is applied unconditionally, so MatBatch must not be null even when the line
            // has no batch.
            db.AddInParameter(cmd, "MATBATCH", DbType.String, mat.MatBatch.ToUpper());
            DataSet ds = db.ExecuteDataSet(cmd, dbTran);
            double curN1 = 0;
            double curN0 = 0;
            double newN1;
            double? newN0 = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    curN1 = Convert.ToDouble(dr["N1"]);
                    curN1 = BillFrameWork.Round(curN1, 6);
                }
                else
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                    curN0 = BillFrameWork.Round(curN0, 6);
                }
            }
            else
            {
                //初始化库存
                InitialMaterialStockDetail(mat, db, dbTran);
            }

            // Example: a position holding N1 3 and a Normal delivery of 5 give -2, which is
            // refused for MoveOut and CheckLose and for any bill type when DeliveryExceedAllowed
            // is 0, and stored otherwise.
            if (mat.UnitFlag == 1)
            {
                if (billFlag == BillFlag.Normal)
                {

                    newN1 = curN1 - mat.N1.Value;
                }
                else
                {
                    newN1 = curN1 + mat.N1.Value;
                }
                if (mat.Conv != null)
                {
                    newN0 = newN1 * mat.Conv;
                }
            }
            else
            {
                if (billFlag == BillFlag.Normal)
                {
                    newN0 = curN0 - mat.N0.Value;
                }
                else
                {
                    newN0 = curN0 + mat.N0.Value;
                }
                newN1 = newN0.Value / mat.Conv.Value;
            }
            // Rubric deliveries raise the count and are never checked at this level.
            if (billFlag == BillFlag.Normal)
            {
                if (billType == BillType.MoveOut)
                {
                    if (newN1 < 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料调拨不能引起库存为负。");
                    }
                }
                if (billType == BillType.CheckLose)
                {
                    if (newN1 < 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料盘点不能引起库存为负。");
                    }
                }
                if (SysConfig.Parameters.DeliveryExceedAllowed == 0)
                {
                    if (newN1 < 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料出库数量不能超出库存数量。");
                    }
                }
            }
            //更新数量
            UpdateStockDetail(mat, newN1, newN0, db, dbTran);
        }
        #endregion

        #region 物料出库取消确认
        /// <summary>
        /// 物料出库取消确认
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void UndoDelivery(BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTrans)
        {
            //获取库存数量和金额
            string sql = "SELECT N1,N0,FP1,FP0,PP1,PP0,FM,PM FROM WM_MATSTOCK WHERE " + " WHID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
            // Reverses a delivery line: Normal adds the line back and Rubric subtracts it, then
            // UndoDeliveryMaterialWHPosAndBatch does the same for the location/batch row. A
            // missing warehouse row throws instead of creating one, and values are used as read,
            // without rounding. Only the Rubric direction, which lowers stock, can be refused, and
            // only when DeliveryExceedAllowed is 0; that test covers both N1 and FM.
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "p2", DbType.String, mat.MGuid);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            double curN1, curN0, curFM;
            double newFM, newN1;

            double? newN0 = null;
            double? newFP1 = null;
            double? newFP0 = null;
            double? newPM = null;
            double? newDM = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    // Example: N1 10, FM 106.67 and a Normal undo of N1 5, FM 53.33 give back N1
                    // 15 and FM 160, with FP1 about 10.67.
                    curN1 = Convert.ToDouble(dr["N1"]);
                    curFM = Convert.ToDouble(dr["FM"]);
                    if (billFlag == BillFlag.Normal)
                    {
                        newFM = curFM + mat.FM.Value;
                        newN1 = curN1 + mat.N1.Value;
                    }
                    else
                    {
                        newFM = curFM - mat.FM.Value;
                        newN1 = curN1 - mat.N1.Value;
                    }
                    if (newN1 != 0)
                    {
                        newFP1 = newFM / newN1;
                        if (mat.Conv != null)
                        {
                            newFP0 = newFP1 / mat.Conv;
                        }
                    }
                    if (mat.Conv != null)
                    {
                        newN0 = newN1 * mat.Conv;
                    }
                }
                else
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                    curFM = Convert.ToDouble(dr["FM"]);
                    if (billFlag == BillFlag.Normal)
                    {
                        newN0 = curN0 + mat.N0.Value;
                        newFM = curFM + mat.FM.Value;
                    }
                    else
                    {
                        newN0 = curN0 - mat.N0.Value;
                        newFM = curFM - mat.FM.Value;
                    }
                    // newN0 always has a value here, so only a zero N0 skips the division.
                    if (newN0 != 0 || newN0 == null)
                    {
                        newFP0 = newFM / newN0;
                        newFP1 = newFP0 * mat.Conv;
                    }
                    // mat.Conv must be non-null on this path.
                    newN1 = newN0.Value / mat.Conv.Value;
                }
                if (mat.PP1 != null)
                {
                    newPM = mat.PP1 * newN1; //plan price * new number
                    newDM = newFM - newPM.Value;
                }
                // Unlike Delivery, a negative FM is refused here even when N1 is zero.
                if (billFlag == BillFlag.Rubric)
                {
                    if (SysConfig.Parameters.DeliveryExceedAllowed == 0)
                    {
                        if ((newN1 < 0 || newFM < 0))
                        {
                            throw new Exception("单据中的物料[" + mat.MCode + "]数量已超过当前库存数量。");
                        }
                    }
                }
                //更新数量、金额
                UpdateStock(mat, newFM, newN1, newN0, newFP1, newFP0, newPM, newDM, db, dbTrans);
            }
            else
            {
                throw new Exception("未找到物料所在仓库的库存记录。");
            }
            //更新物料批次和库位数量
            UndoDeliveryMaterialWHPosAndBatch(billFlag, mat, db, dbTrans);


        }

        /// <summary>
        /// Reverses DeliveryMaterialWHPosAndBatch; a missing row throws. Unlike the other
        /// location/batch methods, its check ignores billFlag: with DeliveryExceedAllowed at 0, a
        /// negative N1 or a negative non-null N0 throws in either direction. Example: a row at N1 3
        /// with a Normal undo of 2 gives 5 and passes, while a Rubric undo of 4 gives -1 and
        /// throws.
        /// </summary>
        public static void UndoDeliveryMaterialWHPosAndBatch(BillFlag billFlag, BillMaterial mat, Database db, DbTransaction dbTran)
        {
            //获取物料批次和库位当前数量
            string sql = "SELECT N1,N0 FROM WM_MATSTOCKDETAIL WHERE " + " WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
            if (!string.IsNullOrEmpty(mat.WHPosID))
            {
                sql += " AND WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") OR (WHPOSID IS NULL))";
            }
            if (!string.IsNullOrEmpty(mat.MatBatch))
            {
                sql += " AND dbo.kyupper(MATBATCH)=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((MATBATCH=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ") OR (MATBATCH IS NULL))";
            }
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);
            db.AddInParameter(cmd, "WHPOSID", DbType.String, mat.WHPosID);
            db.AddInParameter(cmd, "MATBATCH", DbType.String, mat.MatBatch.ToUpper());
            DataSet ds = db.ExecuteDataSet(cmd, dbTran);
            double curN1, curN0;
            double newN1;
            double? newN0 = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                if (mat.UnitFlag == 1)
                {
                    curN1 = Convert.ToDouble(dr["N1"]);
                    if (billFlag == BillFlag.Normal)
                    {
                        newN1 = curN1 + mat.N1.Value;
                    }
                    else
                    {
                        newN1 = curN1 - mat.N1.Value;
                    }

                    // With Conv null, N0 stays null and is written as NULL.
                    if (mat.Conv != null)
                    {
                        newN0 = newN1 * mat.Conv;
                    }
                }
                else
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                    if (billFlag == BillFlag.Normal)
                    {
                        newN0 = curN0 + mat.N0.Value;
                    }
                    else
                    {
                        newN0 = curN0 - mat.N0.Value;
                    }

                    newN1 = newN0.Value / mat.Conv.Value;
                }
                if (SysConfig.Parameters.DeliveryExceedAllowed == 0)
                {
                    // newN0 is null only in the UnitFlag 1 path with Conv null, which is why
                    // HasValue guards the N0 test.
                    if (newN1 < 0 || (newN0.HasValue && newN0.Value < 0))
                    {
                        throw new Exception("单据中的物料[" + mat.MCode + "]数量不能超过当前库存数量。");
                    }
                }
                //更新数量
                UpdateStockDetail(mat, newN1, newN0, db, dbTran);
            }
            else
            {
                throw new Exception("未找到物料所在仓库/库位/批次的库存记录。");
            }
        }
        #endregion

        #region--------更新库存------------

        /// <summary>
        /// Writes the computed totals to the WM_MATSTOCK row for mat.WHID and mat.MGuid and
        /// refreshes MCODE, MAINUNIT, ASSUNIT and CONV from mat. N1 and N0 are stored as passed,
        /// while FM, PM and DM are rounded to 2 places only here, so callers keep full precision in
        /// their arithmetic. If no row matches, the UPDATE changes nothing and raises no error.
        /// </summary>
        private static void UpdateStock(BillMaterial mat, double newFM, double newN1, double? newN0, double? newFP1, double? newFP0, double? newPM, double? newDM, Database db, DbTransaction dbTrans)
        {
            string sql = "UPDATE WM_MATSTOCK SET  N1=" + SqlHelper.Parameter("N1", SolvarixDB.Business) + ", N0=" + SqlHelper.Parameter("N0", SolvarixDB.Business) + ",";
            // FP1 and FP0 are written together or not at all; the parameters for them are bound
            // below under the same test, which keeps the text and the parameter list in step.
            if (newFP1 != null)
            {
                sql += " FP1=" + SqlHelper.Parameter("FP1", SolvarixDB.Business) + ", FP0=" + SqlHelper.Parameter("FP0", SolvarixDB.Business) + ",";
            }
            // PP1 and PP0 are always overwritten from mat, so a line without a PP1 clears the
            // values stored on the row.
            sql += " PP1=" + SqlHelper.Parameter("PP1", SolvarixDB.Business) + ", PP0=" + SqlHelper.Parameter("PP0", SolvarixDB.Business) + ", FM=" + SqlHelper.Parameter("FM", SolvarixDB.Business) + ", PM=" + SqlHelper.Parameter("PM", SolvarixDB.Business) + ", DM=" + SqlHelper.Parameter("DM", SolvarixDB.Business) + ", MCODE=" + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ", MAINUNIT=" + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ", ASSUNIT=" + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ", CONV=" + SqlHelper.Parameter("CONV", SolvarixDB.Business) + " WHERE " + " WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND " + " MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "N1", DbType.Double, newN1);
            // A null newN0 is passed through as the parameter value, leaving N0 empty on the row.
            db.AddInParameter(cmd, "N0", DbType.Double, newN0);
            if (newFP1 != null)
            {
                db.AddInParameter(cmd, "FP1", DbType.Double, newFP1);
                db.AddInParameter(cmd, "FP0", DbType.Double, newFP0);
            }
            db.AddInParameter(cmd, "PP1", DbType.Double, mat.PP1);
            db.AddInParameter(cmd, "PP0", DbType.Double, mat.PP0);
            // Example: FM 106.666 is stored as 106.67, while N1 goes in unrounded.
            db.AddInParameter(cmd, "FM", DbType.Double, BillFrameWork.Round(newFM, 2));
            if (newPM != null)
            {
                db.AddInParameter(cmd, "PM", DbType.Double, BillFrameWork.Round(newPM.Value, 2));
            }
            else
            {
                db.AddInParameter(cmd, "PM", DbType.Double, null);
            }
            if (newDM != null)
            {
                db.AddInParameter(cmd, "DM", DbType.Double, BillFrameWork.Round(newDM.Value, 2));
            }
            else
            {
                db.AddInParameter(cmd, "DM", DbType.Double, null);
            }
            db.AddInParameter(cmd, "MCODE", DbType.String, mat.MCode);
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, mat.MainUnit);
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, mat.AssUnit);
            db.AddInParameter(cmd, "CONV", DbType.Double, mat.Conv);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);

            db.ExecuteNonQuery(cmd, dbTrans);
        }

        /// <summary>
        /// Writes N1 and N0 to the location/batch rows chosen by the same WHPOSID and batch rules
        /// the readers use, and refreshes the material code, unit and CONV columns from mat. Every
        /// matching row is updated, not only the one that was read. Values are stored as passed,
        /// with no rounding.
        /// </summary>
        private static void UpdateStockDetail(BillMaterial mat, double newN1, double? newN0, Database db, DbTransaction dbTran)
        {
            string sql = "UPDATE WM_MATSTOCKDETAIL SET  N1=" + SqlHelper.Parameter("N1", SolvarixDB.Business) + ", N0=" + SqlHelper.Parameter("N0", SolvarixDB.Business) + ",";
            sql += " MCODE=" + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ", MAINUNIT=" + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ", ASSUNIT=" + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ", CONV=" + SqlHelper.Parameter("CONV", SolvarixDB.Business) + " WHERE " + " WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND " + " MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
            if (!string.IsNullOrEmpty(mat.WHPosID))
            {
                sql += " AND WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((WHPOSID=" + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ") OR (WHPOSID IS NULL))";
            }
            // The filter here must stay identical to the one in the reading methods; otherwise the
            // row that was read and the rows that get updated would differ.
            if (!string.IsNullOrEmpty(mat.MatBatch))
            {
                sql += " AND dbo.kyupper(MATBATCH)=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business);
            }
            else
            {
                sql += " AND ((MATBATCH=" + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ") OR (MATBATCH IS NULL))";
            }

            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "N1", DbType.Double, newN1);
            db.AddInParameter(cmd, "N0", DbType.Double, newN0);
            db.AddInParameter(cmd, "MCODE", DbType.String, mat.MCode);
            db.AddInParameter(cmd, "MAINUNIT", DbType.String, mat.MainUnit);
            db.AddInParameter(cmd, "ASSUNIT", DbType.String, mat.AssUnit);
            db.AddInParameter(cmd, "CONV", DbType.Double, mat.Conv);
            db.AddInParameter(cmd, "WHID", DbType.String, mat.WHID);
            db.AddInParameter(cmd, "MGUID", DbType.String, mat.MGuid);
            db.AddInParameter(cmd, "WHPOSID", DbType.String, mat.WHPosID);
            // ToUpper runs unconditionally, so mat.MatBatch must be non-null here as well.
            db.AddInParameter(cmd, "MATBATCH", DbType.String, mat.MatBatch.ToUpper());

            db.ExecuteNonQuery(cmd, dbTran);
        }
        #endregion

        #region-------获取当前物料库存数量-----
        /// <summary>
        /// 获取物料当前数量
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="whID"></param>
        /// <param name="whPosID"></param>
        /// <param name="matBatch"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public static double GetMaterialCurrentNumber(string guid, string whID, string whPosID, string matBatch, Database db, DbTransaction dbTrans)
        {
            // Returns N1 of a location/batch row, comparing material, warehouse, position and
            // batch through dbo.kyupper with upper-cased inputs; position and batch are trimmed as
            // well. guid and whID must be non-null. A blank position or batch matches rows holding
            // '' or NULL, written straight into the SQL instead of through a parameter.
            string sql = "SELECT N1 FROM WM_MATSTOCKDETAIL WHERE 1=1 " + " AND dbo.kyupper(MGUID) = " + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
            sql += " AND dbo.kyupper(WHID) = " + SqlHelper.Parameter("WHID", SolvarixDB.Business);
            if (!string.IsNullOrEmpty(whPosID))
            {
                sql += " AND dbo.kyupper(WHPOSID) = " + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business);
            }
            else
            {
                sql += " AND (WHPOSID='' OR WHPOSID IS NULL) ";
            }
            if (!string.IsNullOrEmpty(matBatch))
            {
                sql += " AND dbo.kyupper(MATBATCH) = " + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business);
            }
            else
            {
                sql += " AND (MATBATCH='' OR MATBATCH IS NULL) ";
            }
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "MGUID", DbType.String, guid.ToUpper());
            db.AddInParameter(cmd, "WHID", DbType.String, whID.ToUpper());
            // Parameters are bound only when their placeholders were added above, keeping text and
            // parameters in step.
            if (!string.IsNullOrEmpty(whPosID))
            {
                db.AddInParameter(cmd, "WHPOSID", DbType.String, whPosID.Trim().ToUpper());
            }
            if (!string.IsNullOrEmpty(matBatch))
            {
                db.AddInParameter(cmd, "MATBATCH", DbType.String, matBatch.Trim().ToUpper());
            }
            // ExecuteScalar yields the first row's N1 only; no matching row gives null, which is
            // returned as 0.
            object objN1 = db.ExecuteScalar(cmd, dbTrans);
            if (objN1 != null)
            {
                return Convert.ToDouble(objN1);
            }
            else
            {
                return 0;
            }
        }
        #endregion

        #region-------取得物料单价-----------
        /// <summary>
        /// 取得物料的单价（基本单位）
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public static List<double?> GetMaterialCurrentPrice(string guid, string whId, string mbGuid, Database db, DbTransaction dbTrans)
        {
            // Returns FP1 and then FP0 for the warehouse, material and MBGUID given, with ids
            // compared through dbo.kyupper against upper-cased inputs. mbGuid must be non-null
            // because it is trimmed before the test, and a blank value selects rows whose MBGUID
            // is '' or NULL.
            string sql = "SELECT FP1,FP0 FROM WM_MATSTOCK WHERE 1=1 " + " AND dbo.kyupper(WHID) = " + SqlHelper.Parameter("WHID_P", SolvarixDB.Business) + " AND dbo.kyupper(MGUID) = " + SqlHelper.Parameter("MGUID_P", SolvarixDB.Business);
            if (string.IsNullOrEmpty(mbGuid.Trim()))
            {
                sql += " AND (MBGUID='' OR MBGUID IS NULL) ";
            }
            else
            {
                sql += " AND dbo.kyupper(MBGUID) = " + SqlHelper.Parameter("MBGUID_P", SolvarixDB.Business);
            }
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "WHID_P", DbType.String, whId.ToUpper());
            db.AddInParameter(cmd, "MGUID_P", DbType.String, guid.ToUpper());
            if (!string.IsNullOrEmpty(mbGuid.Trim()))
            {
                db.AddInParameter(cmd, "MBGUID_P", DbType.String, mbGuid.ToUpper());
            }
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            List<double?> retList = new List<double?>();
            // The list always holds two entries and neither is null: a missing row gives 0 and 0.
            if (ds == null || ds.Tables.Count < 1 || ds.Tables[0].Rows.Count < 1)
            {
                retList.Add(0);
                retList.Add(0);
            }
            else
            {
                // A NULL column gives an empty string through ToString and so becomes 0 instead of
                // a conversion error.
                string aStr = ds.Tables[0].Rows[0]["FP1"].ToString().Trim();
                retList.Add(string.IsNullOrEmpty(aStr) ? 0 : Convert.ToDouble(aStr));
                aStr = ds.Tables[0].Rows[0]["FP0"].ToString().Trim();
                retList.Add(string.IsNullOrEmpty(aStr) ? 0 : Convert.ToDouble(aStr));
            }
            return retList;
        }

        /// <summary>
        /// 取得物料在所有仓库的平均单价，无库存时取物料档案中的单价
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public static List<double?> GetMaterialCurrentPrice(string guid, Database db, DbTransaction dbTrans)
        {
            // Averages over all warehouses holding the material: SUM(N1*FP1)/SUM(N1), and likewise
            // for N0 with FP0. Example: N1 10 at FP1 2 and N1 30 at FP1 4 give (20 + 120) / 40 =
            // 3.5. Because of GROUP BY, a material with no stock rows returns no row at all, which
            // leads to the WM_MATCODE fallback below.
            string sql = "SELECT SUM(N1*FP1),SUM(N1),SUM(N0*FP0),SUM(N0) FROM WM_MATSTOCK WHERE 1=1 " + " AND dbo.kyupper(MGUID) = " + SqlHelper.Parameter("MGUID_P", SolvarixDB.Business) + " GROUP BY MGUID";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "MGUID_P", DbType.String, guid.ToUpper());
            double? price1 = null;
            double? price0 = null;
            using (DataSet ds = db.ExecuteDataSet(cmd, dbTrans))
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    // A sum is NULL when every value feeding it is NULL; that price is then left
                    // null instead of being divided.
                    if (dr[1] != DBNull.Value)
                    {
                        price1 = Convert.ToDouble(dr[0]) / Convert.ToDouble(dr[1]);
                    }
                    if (dr[3] != DBNull.Value)
                    {
                        price0 = Convert.ToDouble(dr[2]) / Convert.ToDouble(dr[3]);
                    }
                }
                else
                {
                    // Fallback to the material's own entry: LSTOCKPRI becomes price1. A material
                    // missing from WM_MATCODE gives 0 and 0, while one without LSTOCKPRI leaves
                    // both prices null.
                    sql = "SELECT CONV,LSTOCKPRI FROM WM_MATCODE WHERE 1=1 " + " AND dbo.kyupper(GUID) = " + SqlHelper.Parameter("GUID_P", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "GUID_P", DbType.String, guid.ToUpper());
                    using (DataSet dsMat = db.ExecuteDataSet(cmd, dbTrans))
                    {
                        if (dsMat.Tables[0].Rows.Count > 0)
                        {
                            DataRow drMat = dsMat.Tables[0].Rows[0];
                            if (drMat[1] != DBNull.Value)
                            {
                                price1 = Convert.ToDouble(drMat[1]);
                                if (drMat[0] != DBNull.Value)
                                {
                                    // The fallback other-unit price is LSTOCKPRI divided by CONV.
                                    // Example: LSTOCKPRI 5 and CONV 10 give 0.5.
                                    price0 = Convert.ToDouble(drMat[1]) / Convert.ToDouble(drMat[0]);
                                }
                            }
                        }
                        else
                        {
                            price1 = 0;
                            price0 = 0;
                        }
                    }
                }
            }
            // Order is fixed: index 0 holds the price averaged from FP1, index 1 the one averaged
            // from FP0.
            List<double?> retList = new List<double?>();
            retList.Add(price1);
            retList.Add(price0);
            return retList;
        }

        /// <summary>
        /// 取得物料实际单价
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public static List<double?> GetMaterialRealPrice(string guid, string whid, Database db, DbTransaction dbTrans)
        {
            // Reads FP1 and FP0 for an exact MGUID and WHID match, without dbo.kyupper. No row
            // gives 0 and 0. With a row, FP1 must hold a value because it is converted directly,
            // while a NULL FP0 is returned as null, so callers of this method must accept a null
            // second entry.
            string sql = "SELECT FP1,FP0 FROM WM_MATSTOCK WHERE MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "MGUID", DbType.String, guid);
            db.AddInParameter(cmd, "WHID", DbType.String, whid);
            DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
            List<double?> retList = new List<double?>();
            if (ds.Tables[0].Rows.Count == 0)
            {
                retList.Add(0);
                retList.Add(0);
            }
            else
            {
                retList.Add(Convert.ToDouble(ds.Tables[0].Rows[0]["FP1"]));
                if (ds.Tables[0].Rows[0]["FP0"] == System.DBNull.Value)
                {
                    retList.Add(null);
                }
                else
                {
                    retList.Add(Convert.ToDouble(ds.Tables[0].Rows[0]["FP0"]));
                }
            }
            return retList;
        }
        #endregion

        /// <summary>
        /// 获取物料库存金额
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="whid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        /// <returns></returns>
        public static double GetMaterialCurrentMoney(string guid, string whid, Database db, DbTransaction dbTrans)
        {
            // Returns FM of the warehouse row, or 0 when no row exists; ids are compared exactly,
            // without case folding.
            string sql = "SELECT FM FROM WM_MATSTOCK WHERE MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "MGUID", DbType.String, guid);
            db.AddInParameter(cmd, "WHID", DbType.String, whid);
            object obj = db.ExecuteScalar(cmd, dbTrans);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToDouble(obj);
            }
        }

        #region 修正金额错误数据
        /// <summary>
        /// 订正金额错误数据，当数量为0时金额不为0的情况
        /// </summary>
        /// <param name="mGuid"></param>
        /// <param name="whid"></param>
        /// <param name="db"></param>
        /// <param name="dbTrans"></param>
        public static void CheckMoneyErrorWhenZeroNumber(string mGuid, string whid, Database db, DbTransaction dbTrans, out double diffMoney)
        {
            // Set first so the out value is 0 on every path that changes nothing: no row, N1 not
            // zero, or FM already zero.
            diffMoney = 0;
            string sql;
            DbCommand cmd;
            DataTable dt;
            sql = @"SELECT N1,N0,FM,DM FROM WM_MATSTOCK WHERE  dbo.kyupper(MGUID) = "
                    + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND dbo.kyupper(WHID) = " + SqlHelper.Parameter("WHID", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "MGUID", DbType.String, mGuid.ToUpper());
            db.AddInParameter(cmd, "WHID", DbType.String, whid.ToUpper());
            dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                double curN1 = Convert.ToDouble(dr["N1"]);
                double? curN0 = null;
                // N0 and DM may be NULL and are read into nullable locals; N1 and FM are converted
                // directly and must hold values.
                if (System.DBNull.Value != dr["N0"])
                {
                    curN0 = Convert.ToDouble(dr["N0"]);
                }
                double curFM = Convert.ToDouble(dr["FM"]);
                double? curDM = null;
                if (System.DBNull.Value != dr["DM"])
                {
                    curDM = Convert.ToDouble(dr["DM"]);
                }
                // When N1 is exactly zero but FM is not, FM is cleared, the same amount is taken
                // off DM and reported through diffMoney. Example: N1 0, FM 0.03, DM 1.03 give FM
                // 0, DM 1.00 and diffMoney 0.03. A NULL DM is left out of the SET list and stays
                // NULL.
                if (curN1 == 0 && curFM != 0)
                {
                    diffMoney = curFM;
                    sql = "UPDATE WM_MATSTOCK SET FM=0 ";
                    if (curDM != null)
                    {
                        sql += ",DM=" + SqlHelper.Parameter("DM", SolvarixDB.Business);
                    }
                    sql += " WHERE dbo.kyupper(MGUID) = "
                        + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND dbo.kyupper(WHID) = " + SqlHelper.Parameter("WHID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "MGUID", DbType.String, mGuid.ToUpper());
                    if (curDM != null)
                    {
                        db.AddInParameter(cmd, "DM", DbType.Double, curDM.Value - curFM);
                    }
                    db.AddInParameter(cmd, "WHID", DbType.String, whid.ToUpper());
                    db.ExecuteNonQuery(cmd, dbTrans);
                }
            }
        }
        #endregion

        #region 根据单据财务月刷新当前物料库存
        /// <summary>
        /// Rebuilds both stock tables from confirmed bills, warehouse totals first and
        /// location/batch counts second. Each step deletes its whole table before reinserting, and
        /// both run in dbTrans, so the deletes and inserts commit or roll back together with the
        /// caller's transaction.
        /// </summary>
        public static void Refresh(Database db, DbTransaction dbTrans)
        {
            //<仓库物料-刷新数量和金额和价格>
            RefreshWarehouseStock(db, dbTrans);
            //<仓库物料-刷新数量和金额和价格>
            //<仓库物料批次-刷新数量>
            RefreshWarehouseDetailStock(db, dbTrans);
            //<仓库物料批次-刷新数量>
        }
        #region 刷新<仓库物料-刷新数量和金额和价格>
        /// <summary>
        /// Snapshots MGUID, WHID, FP1 and FP0 of every row, empties the table, and reinserts one
        /// row per material and warehouse found on confirmed bill lines. Prices then become FM/N1
        /// where N1 is non-zero, rows with zero N1 get back the FP1 they had before the delete, and
        /// FP0 is set from FP1 last. A warehouse/material pair without confirmed lines is not
        /// recreated.
        /// </summary>
        private static void RefreshWarehouseStock(Database db, DbTransaction dbTrans)
        {
            //---保存原单价后删除当前库存表
            string sql = "SELECT MGUID,WHID,FP1,FP0 FROM WM_MATSTOCK";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            // The snapshot is held in memory because the DELETE right after removes the only
            // stored copy of the old prices.
            DataTable dt = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            sql = "DELETE FROM WM_MATSTOCK";
            cmd = db.GetSqlStringCommand(sql);
            db.ExecuteNonQuery(cmd, dbTrans);
            //---
            //---根据当前单据表重新计算数量和金额
            sql = @"INSERT INTO WM_MATSTOCK(MGUID,WHID,MCODE,MAINUNIT,ASSUNIT,CONV,N1,N0,FP1,PP1,PP0,FM,PM,DM) 
                (SELECT MGUID,WHID,MCODE,MAINUNIT,ASSUNIT,CONV,N1,N0,'0' AS FP1,PLANP AS PP1,PLANP/CONV AS PP0,FM,PLANP*N1 AS PM,FM-PLANP*N1 AS DM FROM 
                (SELECT A.MGUID,A.WHID,B.MCODE,B.MAINUNIT,B.ASSUNIT,B.CONV,B.PLANP,
                SUM(CASE C.IOFLAG 
                      WHEN 1 THEN 
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N1      
                          WHEN 0 THEN A.N1*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N1*(-1) 
                          WHEN 0 THEN A.N1      
                        END 
                      ELSE 0
                    END
                    ) AS N1,
                SUM(CASE C.IOFLAG 
                      WHEN 1 THEN 
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N0      
                          WHEN 0 THEN A.N0*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N0*(-1) 
                          WHEN 0 THEN A.N0      
                        END 
                      ELSE 0
                    END
                    ) AS N0,
                 SUM(CASE C.IOFLAG 
                      WHEN 1 THEN 
                        CASE C.BILLFLAG 
                          WHEN 1 THEN ROUND(A.FM,2)      
                          WHEN 0 THEN ROUND(A.FM*(-1),2) 
                        END 
                      WHEN 0 THEN  
                        CASE C.BILLFLAG 
                          WHEN 1 THEN ROUND(A.FM*(-1),2)
                          WHEN 0 THEN ROUND(A.FM,2)      
                        END 
                      ELSE 0
                    END
                    ) AS FM
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                LEFT JOIN WM_IOBILL C ON A.BILLGUID=C.GUID
                WHERE C.STATE=1
                GROUP BY A.MGUID,A.WHID,
                B.MCODE,B.MAINUNIT,B.ASSUNIT,B.CONV,B.PLANP)
                 TMPTBL)";
            // The sums sign each detail line by the bill's IOFLAG and BILLFLAG: IOFLAG 1 adds with
            // BILLFLAG 1 and subtracts with 0, IOFLAG 0 reverses both, and other IOFLAG values add
            // 0; an unlisted BILLFLAG yields NULL, which SUM skips. FM is rounded to 2 places per
            // line before summing. The WHERE on C.STATE drops detail lines with no bill despite
            // the LEFT JOIN. PM is PLANP × N1, DM is FM − PM and PP0 is PLANP/CONV. Example: a
            // receipt of 10 and a delivery of 4 sum to N1 6.
            cmd = db.GetSqlStringCommand(sql);
            db.ExecuteNonQuery(cmd, dbTrans);
            // Runs after the insert so the average uses the rebuilt FM and N1; rows with N1 0 keep
            // the 0 placeholder until the restore below.
            sql = "UPDATE WM_MATSTOCK SET FP1=FM/N1 WHERE N1<>0";
            cmd = db.GetSqlStringCommand(sql);
            db.ExecuteNonQuery(cmd, dbTrans);
            //---
            //---数量为0的物料恢复原单价
            sql = "SELECT MGUID,WHID FROM WM_MATSTOCK WHERE N1=0";
            cmd = db.GetSqlStringCommand(sql);
            DataTable dtNZero = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            string mGuid, whid;
            DataRow[] drs;
            double curFP1;
            foreach (DataRow dr in dtNZero.Rows)
            {
                mGuid = dr["MGUID"].ToString();
                whid = dr["WHID"].ToString();
                // The snapshot is searched by MGUID and WHID; a pair that had no earlier row keeps
                // FP1 at 0.
                drs = dt.Select("MGUID='" + mGuid + "' AND WHID='" + whid + "'");
                if (drs.Length > 0)
                {

                    curFP1 = Convert.ToDouble(drs[0]["FP1"]);
                    sql = "UPDATE WM_MATSTOCK SET FP1=" + SqlHelper.Parameter("FP1", SolvarixDB.Business) + " WHERE MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
                    cmd = db.GetSqlStringCommand(sql);
                    db.AddInParameter(cmd, "FP1", DbType.Double, curFP1);
                    db.AddInParameter(cmd, "MGUID", DbType.String, mGuid);
                    db.AddInParameter(cmd, "WHID", DbType.String, whid);
                    db.ExecuteNonQuery(cmd, dbTrans);
                }
            }
            // FP0 is derived last so it follows both the recomputed and the restored FP1. FP0 is
            // not in the insert's column list, so rows whose CONV is not positive keep whatever
            // the insert left there.
            sql = "UPDATE WM_MATSTOCK SET FP0=FP1/CONV WHERE CONV>0";
            cmd = db.GetSqlStringCommand(sql);
            db.ExecuteNonQuery(cmd, dbTrans);



            //---
        }
        #endregion
        #region 刷新<仓库物料批次-刷新数量>
        /// <summary>
        /// Empties the location/batch table and reinserts counts summed from confirmed bill lines
        /// per material, warehouse, position and dbo.KYUPPER of the batch, signed by IOFLAG and
        /// BILLFLAG as in the warehouse rebuild. Lines whose batches give the same dbo.KYUPPER
        /// value merge into one row, and that value is what gets stored. Unlike the warehouse
        /// rebuild, the bill is joined with INNER JOIN and the per-line rounding step does not
        /// apply, since no FM is kept here.
        /// </summary>
        private static void RefreshWarehouseDetailStock(Database db, DbTransaction dbTrans)
        {
            string sql = "DELETE FROM WM_MATSTOCKDETAIL";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.ExecuteNonQuery(cmd, dbTrans);
            sql = @"INSERT INTO WM_MATSTOCKDETAIL(MGUID,WHID,WHPOSID,MATBATCH,MCODE,MAINUNIT,ASSUNIT,CONV,N1,N0) 
                (SELECT A.MGUID,A.WHID,A.WHPOSID,dbo.KYUPPER(A.MATBATCH) AS MATBATCH,B.MCODE,B.MAINUNIT,B.ASSUNIT,B.CONV,
                SUM(CASE C.IOFLAG 
                      WHEN 1 THEN 
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N1      
                          WHEN 0 THEN A.N1*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N1*(-1) 
                          WHEN 0 THEN A.N1      
                        END 
                      ELSE 0
                    END
                    ) AS N1,
                SUM(CASE C.IOFLAG 
                      WHEN 1 THEN 
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N0      
                          WHEN 0 THEN A.N0*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE C.BILLFLAG 
                          WHEN 1 THEN A.N0*(-1) 
                          WHEN 0 THEN A.N0      
                        END 
                      ELSE 0
                    END
                    ) AS N0 
                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                INNER JOIN WM_IOBILL C ON A.BILLGUID=C.GUID
                WHERE C.STATE=1
                GROUP BY A.MGUID,A.WHID,A.WHPOSID,dbo.KYUPPER(A.MATBATCH),
                B.MCODE,B.MAINUNIT,B.ASSUNIT,B.CONV)";
            cmd = db.GetSqlStringCommand(sql);
            db.ExecuteNonQuery(cmd, dbTrans);
        }
        #endregion
        #endregion

        #region 更新单价和金额
        /// <summary>
        /// Instance method that shifts FM of one warehouse row by diffMoney and re-derives DM and
        /// the prices from it. The new FM is written out as FM+(diff) in every expression because a
        /// right-hand FM in an UPDATE refers to the value before the statement. Two statements
        /// split on N1, so FP1 and FP0 are recomputed only where N1 is non-zero and zero-N1 rows
        /// just get FM and DM. Example: FM 100, diff 0.05, N1 10, N0 20, PM 90 give FM 100.05, DM
        /// 10.05, FP1 10.005 and FP0 5.0025.
        /// </summary>
        public void UpdateMoneyAndPrice(string mGuid, string whid, double diffMoney, Database db, DbTransaction dbTrans)
        {
            // Rounded before use, so the amount added matches the 2-place precision UpdateStock
            // keeps for FM.
            diffMoney = BillFrameWork.Round(diffMoney, 2);
            string sql;
            DbCommand cmd;
            sql = @"UPDATE WM_MATSTOCK SET FM=FM+(" + diffMoney + "),DM=FM+(" + diffMoney + ")-PM,FP1=(FM+(" + diffMoney
                + "))/N1,FP0=(FM+(" + diffMoney + "))/N0 WHERE N1<>0 "
                + " AND WHID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, whid);
            db.AddInParameter(cmd, "p2", DbType.String, mGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
            sql = @"UPDATE WM_MATSTOCK SET FM=FM+(" + diffMoney + "),DM=FM+(" + diffMoney
                + ")-PM WHERE N1=0 "
                + " AND WHID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND MGUID=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "p1", DbType.String, whid);
            db.AddInParameter(cmd, "p2", DbType.String, mGuid);
            db.ExecuteNonQuery(cmd, dbTrans);
        }
        #endregion

        #region 审核时重新计算单价和金额
        /// <summary>
        /// Recomputes FM of one material per warehouse from all of its confirmed bill lines, signed
        /// by IOFLAG and BILLFLAG as in the rebuild but summed unrounded and rounded once at the
        /// end. Each warehouse row then gets that FM and DM = FM − PM, plus FP1 = FM/N1 and FP0 =
        /// FM/N0 where N1 is non-zero. Counts are not touched, and warehouses without confirmed
        /// lines keep their FM. Example: lines of +50.004 and −20.001 sum to 30.003, which is
        /// stored as 30.00.
        /// </summary>
        public void UpdateMoneyAndPrice(string mGuid, Database db, DbTransaction dbTrans)
        {
            //---计算
            string sql = @"SELECT A.MGUID,A.WHID,                       
                         SUM(CASE C.IOFLAG 
                              WHEN 1 THEN 
                                CASE C.BILLFLAG 
                                  WHEN 1 THEN A.FM      
                                  WHEN 0 THEN A.FM*(-1) 
                                END 
                              WHEN 0 THEN  
                                CASE C.BILLFLAG 
                                  WHEN 1 THEN A.FM*(-1) 
                                  WHEN 0 THEN A.FM      
                                END 
                              ELSE 0
                            END
                            ) AS FM
                        FROM WM_IOBILLDETAIL A 
                        INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                        LEFT JOIN WM_IOBILL C ON A.BILLGUID=C.GUID
                        WHERE C.STATE=1 AND A.MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " GROUP BY A.MGUID,A.WHID ";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "MGUID", DbType.String, mGuid);
            DataTable dtStock = db.ExecuteDataSet(cmd, dbTrans).Tables[0];
            string whid;
            double fm;
            foreach (DataRow dr in dtStock.Rows)
            {
                whid = dr["WHID"].ToString();
                fm = BillFrameWork.Round(Convert.ToDouble(dr["FM"]), 2);
                // fm is already rounded, so the same value goes into FM, DM and both price
                // divisions; the N1<>0 condition keeps the division away from a zero N1.
                sql = @"UPDATE WM_MATSTOCK SET FM=" + fm + ",FP1=" + fm
                + "/N1,FP0=" + fm + "/N0,DM=" + fm + "-PM WHERE MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND N1<>0 ";
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "MGUID", DbType.String, mGuid);
                db.AddInParameter(cmd, "WHID", DbType.String, whid);
                db.ExecuteNonQuery(cmd, dbTrans);
                // Zero-N1 rows get only FM and DM, so their last prices stay as they were.
                sql = @"UPDATE WM_MATSTOCK SET FM=" + fm + ",DM=" + fm + "-PM WHERE MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND N1=0 ";
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "MGUID", DbType.String, mGuid);
                db.AddInParameter(cmd, "WHID", DbType.String, whid);
                db.ExecuteNonQuery(cmd, dbTrans);
            }
        }
        #endregion

        /// <summary>
        /// 查询库存物料
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetStockMaterialsByWhid(XmlDocument xmlDoc)
        {
            // Lists warehouse stock rows joined with the material master, filtered by whichever of
            // the WHID, MCODE, MNAME, SPECS, MNEMONICCODE and MSID nodes are present and
            // non-empty; a missing node adds no condition. It opens its own Database and runs
            // without a transaction. Any exception is caught and its message returned in ERROR,
            // with XML left unassigned.
            OperateResult rslt = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
                XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
                XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
                XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
                XmlNode eleMnemonicCode = xmlDoc.SelectSingleNode("//MNEMONICCODE");
                XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
                string[] msArray = new string[0];
                // MSID may list several categories separated by commas; each entry becomes one OR
                // term below.
                if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
                {
                    string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                    msArray = arrTmp;
                }
                // UNITFLAG is fixed to '1' for every row, and N1 and N0 are returned a second time
                // as SN1 and SN0.
                string sql = @"SELECT A.MGUID,A.WHID,A.N1,A.N1 AS SN1,A.N0,A.N0 AS SN0,'1' AS UNITFLAG,
                                B.MCODE,B.MNAME,B.SPECS,B.MATERIAL,B.IMAGECODE,B.EQUIPGUID,B.EQUIPCODE,B.EQUIPNAME,B.EQUIPMODEL,B.MSID,B.ISCURRENTMAT,B.MAINUNIT,B.ASSUNIT,B.CONV,B.ADDEDTAX,B.MP,B.AP,B.PP,B.BATCHFLAG 
                                FROM WM_MATSTOCK A 
                                INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                WHERE 1=1 ";
                //> 助忆码
                sql += (eleMnemonicCode == null || string.IsNullOrEmpty(eleMnemonicCode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MNEMONICCODE", eleMnemonicCode.InnerText.Trim(), true, true);

                //> 物料编码
                sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MCODE", eleMcode.InnerText.Trim(), true, true);

                //> 物料名称
                sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MNAME", eleMname.InnerText.Trim(), true, true);

                //> 规格型号
                sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.SPECS", eleSpecs.InnerText.Trim(), true, true);

                //> 仓库
                sql += (eleWhid == null || string.IsNullOrEmpty(eleWhid.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.WHID", eleWhid.InnerText.Trim(), false, false);

                // The group starts from the always-false 1<>1 so each OR term can be appended the
                // same way and empty entries can be skipped. Example: '01,,02' gives (1<>1 OR the
                // term for 01 OR the term for 02). If every entry is empty the group stays false
                // and no rows are returned.
                if (msArray.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msArray.Length; i++)
                    {
                        sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("B.MSID", msArray[i], false, true);
                    }
                    sql += " ) ";
                }
                sql += " ORDER BY B.MCODE";
                DbCommand dbCmd = db.GetSqlStringCommand(sql);
                rslt.XML = Solvarix.Common.DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception err)
            {
                rslt.ERROR = err.Message;
            }
            return rslt;
        }

        /// <summary>
        /// 获取物料明细
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetDetail(XmlDocument xmlDoc)
        {
            // Returns every location/batch row of one warehouse and material, with the position's
            // name found by joining WHPOSID against WM_WAREHOUSE.WHID. Both the WHID and MGUID
            // nodes are required; a missing node throws inside the try and comes back in ERROR.
            // Rows are ordered by position name and then batch.
            OperateResult rslt = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
                XmlNode eleMgui = xmlDoc.SelectSingleNode("//MGUID");
                string sql = @"SELECT A.*,B.WHNAME AS WHPOSNAME
                                FROM  WM_MATSTOCKDETAIL A 
                                LEFT JOIN WM_WAREHOUSE B ON A. WHPOSID=B.WHID
                                WHERE 1=1 AND A.WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " AND A.MGUID =" + SqlHelper.Parameter("MGUID", SolvarixDB.Business);
                sql += " ORDER BY B.WHNAME,A.MATBATCH";
                DbCommand dbCmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCmd, "WHID", DbType.String, eleWhid.InnerText.Trim());
                db.AddInParameter(dbCmd, "MGUID", DbType.String, eleMgui.InnerText.Trim());
                rslt.XML = Solvarix.Common.DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception err)
            {
                rslt.ERROR = err.Message;
            }
            return rslt;
        }

        /// <summary>
        /// 获取物料总库存（可能为0）
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetMaterialsStockDetail(XmlDocument xmlDoc)
        {
            // Returns location stock per material joined with master data, the query being chosen
            // by MATCH. An absent, empty or any value other than '0' keeps one row per material,
            // warehouse, position and batch, grouped on the batch without selecting it. '0' merges
            // batches into one row per position and adds a GUID column built by dbo.KYCONCAT from
            // MGUID, WHID and WHPOSID.
            OperateResult rslt = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            try
            {
                XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
                XmlNode eleMgui = xmlDoc.SelectSingleNode("//MGUIDLIST");
                XmlNode eleMatch = xmlDoc.SelectSingleNode("//MATCH");
                string sql = @"SELECT A.*,'1' AS UNITFLAG,
                                B.MCODE,B.MNAME,B.SPECS,B.MATERIAL,B.IMAGECODE,B.EQUIPGUID,B.EQUIPCODE,B.EQUIPNAME,B.EQUIPMODEL,B.MSID,B.ISCURRENTMAT,B.MAINUNIT,B.ASSUNIT,B.CONV,B.ADDEDTAX,B.MP,B.AP,B.PP,B.BATCHFLAG 
                                FROM 
                                (SELECT C.MGUID,C.WHID,C.WHPOSID,SUM(C.N1) AS N1,SUM(C.N0) AS N0,D.WHNAME AS WHPOSNAME
                                 FROM WM_MATSTOCKDETAIL C LEFT JOIN WM_WAREHOUSE D ON C.WHPOSID=D.WHID 
                                 GROUP BY C.MGUID,C.WHID,C.WHPOSID,C.MATBATCH, D.WHNAME
                                )A 
                                INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                WHERE 1=1 ";
                // This branch assigns the same text as the initialisation above, so only MATCH '0'
                // actually changes the query.
                if (eleMatch == null || string.IsNullOrEmpty(eleMatch.InnerText))
                {
                    sql = @"SELECT A.*,'1' AS UNITFLAG,
                                B.MCODE,B.MNAME,B.SPECS,B.MATERIAL,B.IMAGECODE,B.EQUIPGUID,B.EQUIPCODE,B.EQUIPNAME,B.EQUIPMODEL,B.MSID,B.ISCURRENTMAT,B.MAINUNIT,B.ASSUNIT,B.CONV,B.ADDEDTAX,B.MP,B.AP,B.PP,B.BATCHFLAG 
                                FROM 
                                (SELECT C.MGUID,C.WHID,C.WHPOSID,SUM(C.N1) AS N1,SUM(C.N0) AS N0,D.WHNAME AS WHPOSNAME
                                 FROM WM_MATSTOCKDETAIL C LEFT JOIN WM_WAREHOUSE D ON C.WHPOSID=D.WHID 
                                 GROUP BY C.MGUID,C.WHID,C.WHPOSID,C.MATBATCH, D.WHNAME
                                )A 
                                INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                WHERE 1=1 ";

                }
                else if (eleMatch.InnerText.Trim() == "0")
                {
                    sql = @"SELECT A.*,'1' AS UNITFLAG,dbo.KYCONCAT(dbo.KYCONCAT(A.MGUID,A.WHID),A.WHPOSID) AS GUID,
                                B.MCODE,B.MNAME,B.SPECS,B.MATERIAL,B.IMAGECODE,B.EQUIPGUID,B.EQUIPCODE,B.EQUIPNAME,B.EQUIPMODEL,B.MSID,B.ISCURRENTMAT,B.MAINUNIT,B.ASSUNIT,B.CONV,B.ADDEDTAX,B.MP,B.AP,B.PP,B.BATCHFLAG 
                                FROM 
                                (SELECT C.MGUID,C.WHID,C.WHPOSID,SUM(C.N1) AS N1,SUM(C.N0) AS N0,D.WHNAME AS WHPOSNAME
                                 FROM WM_MATSTOCKDETAIL C LEFT JOIN WM_WAREHOUSE D ON C.WHPOSID=D.WHID 
                                 GROUP BY C.MGUID,C.WHID,C.WHPOSID, D.WHNAME
                                )A 
                                INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID
                                WHERE 1=1 ";
                }

                //> 仓库
                sql += (eleWhid == null || string.IsNullOrEmpty(eleWhid.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.WHID", eleWhid.InnerText.Trim(), false, false);
                // MGUIDLIST is split on commas into numbered placeholders MGUID0, MGUID1 and so
                // on, bound below in the same order; 'a,b' yields B.GUID IN with two placeholders.
                // Entries are not trimmed, and an empty entry still becomes a parameter.
                string[] guidArray = (eleMgui == null || string.IsNullOrEmpty(eleMgui.InnerText)) ? new string[0] : eleMgui.InnerText.Split(',');
                if (guidArray.Length > 0)
                {
                    sql += " AND B.GUID IN (";
                    for (int i = 0; i < guidArray.Length; i++)
                    {
                        sql += (i > 0 ? "," : "") + SqlHelper.Parameter("MGUID" + i, SolvarixDB.Business);
                    }
                    sql += ")";
                }
                sql += " ORDER BY B.MCODE";
                DbCommand dbCmd = db.GetSqlStringCommand(sql);
                for (int i = 0; i < guidArray.Length; i++)
                {
                    db.AddInParameter(dbCmd, "MGUID" + i, DbType.String, guidArray[i]);
                }
                rslt.XML = Solvarix.Common.DataSetCast.DataSetToXml(db.ExecuteDataSet(dbCmd), "R");
            }
            catch (Exception err)
            {
                rslt.ERROR = err.Message;
            }
            return rslt;
        }

        /// <summary>
        /// 物料收发存查询
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public OperateResult GetBalance(XmlDocument xmlDoc)
        {
            // Builds the receipt/issue/balance report as seven separate result sets: materials,
            // opening balances, period receipts, period issues, planned prices, categories and
            // warehouses. Each set is turned into XML under its own label, and the seven documents
            // are placed in that order under one Data element. GetPlanP throws when EDATE lies in
            // no account period, which surfaces here in ERROR. GetBalanceNew instead folds the
            // first five sets into one query.
            OperateResult rslt = new OperateResult();

            try
            {
                DataSet dsMats = GetMaterialList(xmlDoc);
                DataSet dsPre = GetBalanceBroughtForward(xmlDoc);
                DataSet dsIn = GetBalanceIn(xmlDoc);
                DataSet dsOut = GetBalanceOut(xmlDoc);
                DataSet dsPlanp = GetPlanP(xmlDoc);
                DataSet dsMs = GetMatsSort();
                DataSet dsWh = GetWarehouse();
                XmlDocument xmlDocMats = new XmlDocument();
                XmlDocument xmlDocPre = new XmlDocument();
                XmlDocument xmlDocIn = new XmlDocument();
                XmlDocument xmlDocOut = new XmlDocument();
                XmlDocument xmlDocPlanP = new XmlDocument();
                XmlDocument xmlDocMs = new XmlDocument();
                XmlDocument xmlDocWh = new XmlDocument();
                xmlDocMats.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsMats, "R", "MATS"));
                xmlDocPre.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsPre, "R", "PRE"));
                xmlDocIn.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsIn, "R", "IN"));
                xmlDocOut.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsOut, "R", "OUT"));
                xmlDocPlanP.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsPlanp, "R", "PLANP"));
                xmlDocMs.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsMs, "R", "MSSORT"));
                xmlDocWh.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsWh, "R", "WH"));
                XmlDocument xmlTmp = new XmlDocument();
                XmlElement eleData = xmlTmp.CreateElement("Data");
                xmlTmp.AppendChild(eleData);
                eleData.InnerXml = xmlDocMats.OuterXml + xmlDocPre.OuterXml + xmlDocIn.OuterXml + xmlDocOut.OuterXml + xmlDocPlanP.OuterXml + xmlDocMs.OuterXml + xmlDocWh.OuterXml;

                rslt.XML = xmlTmp.OuterXml;
            }
            catch (Exception err)
            {
                rslt.ERROR = err.Message;
            }
            return rslt;
        }


        /// <summary>
        /// Runs the whole report as one statement: the material list drives it, and the opening,
        /// receipt and issue aggregates are LEFT JOINed on MGUID and WHID, with missing sums turned
        /// into 0 so the arithmetic never meets NULL. Ending values are opening + in − out; for
        /// example PREN1 5, IN1 10 and ON1 3 give EN1 12, and the same holds for N0 and FM. The
        /// pieces come from the Sql-suffixed builders, which inline their dates and ids because
        /// this command is run without parameters.
        /// </summary>
        private DataSet GetBalanceRec(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string matSql = GetMaterialListSql(xmlDoc);
            string preSql = GetBalanceBroughtForwardSql(xmlDoc);
            string inSql = GetBalanceInSql(xmlDoc);
            string outSql = GetBalanceOutSql(xmlDoc);
            string calnp = GetPlanPSql(xmlDoc);
            string sql = @"SELECT * FROM
                            (SELECT TMPTBL.*,
                            PREN1+IN1-ON1 AS EN1, 
                            PREN0+IN0-ON0 AS EN0,
                            PREFM+IFM-OFM AS EFM
                            FROM
                            (
                            SELECT MAT.*,
                            (CASE WHEN PRE.N1 IS NULL THEN 0 ELSE PRE.N1 END) AS PREN1,
                            (CASE WHEN PRE.N0 IS NULL THEN 0 ELSE PRE.N0 END) AS PREN0,
                            (CASE WHEN PRE.FM IS NULL THEN 0 ELSE PRE.FM END) AS PREFM,

                            (CASE WHEN CIN.N1 IS NULL THEN 0 ELSE CIN.N1 END) AS IN1,
                            (CASE WHEN CIN.N0 IS NULL THEN 0 ELSE CIN.N0 END) AS IN0,
                            (CASE WHEN CIN.FM IS NULL THEN 0 ELSE CIN.FM END) AS IFM,

                            (CASE WHEN COUT.N1 IS NULL THEN 0 ELSE COUT.N1 END) AS ON1,
                            (CASE WHEN COUT.N0 IS NULL THEN 0 ELSE COUT.N0 END) AS ON0,
                            (CASE WHEN COUT.FM IS NULL THEN 0 ELSE COUT.FM END) AS OFM,

                            MATP.PLANP AS PLANP1

                            FROM  (" + matSql + @") MAT ";
            sql += " LEFT JOIN (" + preSql + ") PRE ON MAT.MGUID=PRE.MGUID AND MAT.WHID=PRE.WHID";
            sql += " LEFT JOIN (" + inSql + ") CIN ON MAT.MGUID=CIN.MGUID AND MAT.WHID=CIN.WHID";
            sql += " LEFT JOIN (" + outSql + ") COUT ON MAT.MGUID=COUT.MGUID AND MAT.WHID=COUT.WHID";

            // Planned prices are joined by material only, and DISTINCT collapses the copies that
            // the stock join inside GetPlanPSql produces for a material held in several
            // warehouses.
            sql += " LEFT JOIN (SELECT DISTINCT MGUID,PLANP FROM (" + calnp + ") MATPP) MATP ON MAT.MGUID=MATP.MGUID) TMPTBL) TMPTBL1";
            sql += " WHERE 1=1 ";
            // NOINOUTNODIS and NOENDMONEYNODIS must both be present, since their InnerText is read
            // without a null check. A value of '1' hides rows with no movement in the period, or
            // rows whose ending N1 and FM are both zero, respectively.
            if (xmlDoc.SelectSingleNode("//NOINOUTNODIS").InnerText == "1")
            {
                sql += " AND (NOT (IN1=0 AND IFM=0 AND ON1=0 AND OFM=0)) ";
            }
            if (xmlDoc.SelectSingleNode("//NOENDMONEYNODIS").InnerText == "1")
            {
                sql += " AND (NOT (EN1=0 AND EFM=0)) ";
            }
            // Sorting happens only at this outer level; the nested material list carries no ORDER
            // BY, which SQL Server rejects inside a derived table without TOP.
            sql += " ORDER BY MCODE,MSID";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            return db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// Wraps the single-query result of GetBalanceRec as MATS, together with the category and
        /// warehouse lists as MSSORT and WH, under one Data element. Any failure, including a
        /// missing account period or a missing filter node, comes back in ERROR.
        /// </summary>
        public OperateResult GetBalanceNew(XmlDocument xmlDoc)
        {
            OperateResult rslt = new OperateResult();

            try
            {
                DataSet dsRec = GetBalanceRec(xmlDoc);
                DataSet dsMs = GetMatsSort();
                DataSet dsWh = GetWarehouse();

                XmlDocument xmlDocRec = new XmlDocument();
                XmlDocument xmlDocMs = new XmlDocument();
                XmlDocument xmlDocWh = new XmlDocument();
                xmlDocRec.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsRec, "R", "MATS"));
                xmlDocMs.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsMs, "R", "MSSORT"));
                xmlDocWh.LoadXml(Solvarix.Common.DataSetCast.DataSetToXml(dsWh, "R", "WH"));

                XmlDocument xmlTmp = new XmlDocument();
                XmlElement eleData = xmlTmp.CreateElement("Data");
                xmlTmp.AppendChild(eleData);
                eleData.InnerXml = xmlDocRec.OuterXml + xmlDocMs.OuterXml + xmlDocWh.OuterXml;
                rslt.XML = xmlTmp.OuterXml;
            }
            catch (Exception err)
            {
                rslt.ERROR = err.Message;
            }
            return rslt;
        }



        #region 获取收发存表中的物料列表
        /// <summary>
        /// 获取收发存表中的物料列表
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        private DataSet GetMaterialList(XmlDocument xmlDoc)
        {
            //> 结束日期
            string eDate = xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim();
            //> 开始日期
            string bDate = xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim();
            // Lists the material/warehouse pairs that appear on bill lines up to the end date,
            // with master data, category name and warehouse name. Bill state is not filtered here,
            // so lines of unconfirmed bills also bring a pair into the list. The EDATE and BDATE
            // nodes are both required because their InnerText is read straight away.
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasTransFer = xmlDoc.SelectSingleNode("//HASTRANSFER"); //0不含调拨单 1含调拨单
            XmlNode eleHasInOut = xmlDoc.SelectSingleNode("//HASINOUT"); //0不仅含发生物料 1只含有发生物料
            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            // WHID may be a comma list here as well, with each entry becoming an OR term, unlike
            // GetStockMaterialsByWhid where it is a single value.
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            //取物料列表
            string sql = @"SELECT A.MGUID,B.MCODE,B.MNAME,B.SPECS,A.WHID,B.MSID,B.MAINUNIT,B.ASSUNIT,C.MSNAME,D.WHNAME,B.MP,B.AP,B.PP,B.PRICEPLAN,B.PLANP  
                            FROM (SELECT AA.MGUID,AA.WHID FROM WM_IOBILLDETAIL AA LEFT JOIN WM_IOBILL E ON AA.BILLGUID=E.GUID ";
            // The end date is moved to the following day and compared with <, so bills at any time
            // on the end day are included.
            sql += " WHERE E.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(eDate.Trim()).AddDays(1), SolvarixDB.Business);
            // HASINOUT '1' adds the BDATE lower bound, leaving only pairs with lines inside the
            // period; otherwise any line before the end qualifies.
            if (eleHasInOut != null && !string.IsNullOrEmpty(eleHasInOut.InnerText) && eleHasInOut.InnerText.Trim() == "1")
            {
                sql += " AND E.ACCOUNTDATE >=" + SqlHelper.SqlDate(Convert.ToDateTime(bDate.Trim()), SolvarixDB.Business);
            }
            if (eleHasTransFer != null && !string.IsNullOrEmpty(eleHasTransFer.InnerText) && eleHasTransFer.InnerText.Trim() == "0")
            {
                // Excluding transfers here leaves out both BILLTYPE 50 and 51, as the out and in
                // queries do.
                sql += " AND E.BILLTYPE NOT IN (50,51) ";
            }
            // Grouping the inner select by MGUID and WHID yields each pair once, however many
            // lines it has.
            sql += @" GROUP BY AA.MGUID,AA.WHID) A 
                            INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                            LEFT JOIN WM_MATSORT C ON C.MSID=B.MSID 
                            LEFT JOIN WM_WAREHOUSE D ON A.WHID=D.WHID WHERE 1=1 ";
            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.SPECS", eleSpecs.InnerText.Trim(), true, true);

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("B.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            sql += " ORDER BY B.MCODE,B.MSID";
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            return db.ExecuteDataSet(dbCmd);
        }
        #endregion

        #region 获取收发存表中的物料列表sql
        /// <summary>
        /// 获取收发存表中的物料列表
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        private string GetMaterialListSql(XmlDocument xmlDoc)
        {
            //> 结束日期
            string eDate = xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim();
            //> 开始日期
            string bDate = xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim();
            // Builds the same material list as GetMaterialList, as text for GetBalanceRec to nest,
            // with the same date, HASINOUT and HASTRANSFER rules.
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasTransFer = xmlDoc.SelectSingleNode("//HASTRANSFER"); //0不含调拨单 1含调拨单
            XmlNode eleHasInOut = xmlDoc.SelectSingleNode("//HASINOUT"); //0不仅含发生物料 1只含有发生物料
            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);

            //取物料列表
            string sql = @"SELECT A.MGUID,B.MCODE,B.MNAME,B.SPECS,A.WHID,B.MSID,B.MAINUNIT,B.ASSUNIT,C.MSNAME,D.WHNAME,B.MP,B.AP,B.PP,B.PRICEPLAN,B.PLANP  
                            FROM (SELECT AA.MGUID,AA.WHID FROM WM_IOBILLDETAIL AA LEFT JOIN WM_IOBILL E ON AA.BILLGUID=E.GUID ";
            sql += " WHERE E.ACCOUNTDATE <" + SqlHelper.SqlDate(Convert.ToDateTime(eDate.Trim()).AddDays(1), SolvarixDB.Business);
            if (eleHasInOut != null && !string.IsNullOrEmpty(eleHasInOut.InnerText) && eleHasInOut.InnerText.Trim() == "1")
            {
                sql += " AND E.ACCOUNTDATE >=" + SqlHelper.SqlDate(Convert.ToDateTime(bDate.Trim()), SolvarixDB.Business);
            }
            // Uses the same BILLTYPE exclusion as GetMaterialList, so both report forms list the
            // same pairs for the same filter.
            if (eleHasTransFer != null && !string.IsNullOrEmpty(eleHasTransFer.InnerText) && eleHasTransFer.InnerText.Trim() == "0")
            {
                sql += " AND E.BILLTYPE NOT IN (50,51) ";
            }
            sql += @" GROUP BY AA.MGUID,AA.WHID) A 
                            INNER JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                            LEFT JOIN WM_MATSORT C ON C.MSID=B.MSID 
                            LEFT JOIN WM_WAREHOUSE D ON A.WHID=D.WHID WHERE 1=1 ";
            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.SPECS", eleSpecs.InnerText.Trim(), true, true);

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("B.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            // Returned without ORDER BY and without parameters so the text can sit inside a FROM
            // clause.
            return sql;
        }
        #endregion

        #region 获取收发存表中的物料期初数量和金额
        /// <summary>
        /// Computes the opening balance per material and warehouse from confirmed bills (STATE 1)
        /// dated before BDATE, plus every confirmed bill whose ACCOUNTMONTH is 0 whatever its date.
        /// Lines are signed by IOFLAG and BILLFLAG as in the stock rebuild. Example: before BDATE a
        /// receipt of 10 and an issue of 4, plus an ACCOUNTMONTH 0 receipt of 3, give N1 9. The
        /// period queries exclude ACCOUNTMONTH 0, so those lines are counted here only once.
        /// </summary>
        private DataSet GetBalanceBroughtForward(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DateTime roundedDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            string epDate = xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim();
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasInOut = xmlDoc.SelectSingleNode("//HASINOUT"); //0不仅含发生物料 1只含有发生物料
            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }
            //> 收发表期初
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
                          WHEN 1 THEN A.N0      
                          WHEN 0 THEN A.N0*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.N0*(-1) 
                          WHEN 0 THEN A.N0      
                        END 
                      ELSE 0
                    END
                    ) AS N0,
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
                INNER JOIN WM_MATCODE C ON A.MGUID=C.GUID

                WHERE B.STATE=1 ";
            // With HASINOUT '1', only materials having a bill line inside the period are kept; the
            // subquery matches on MGUID alone, so a material that moved in one warehouse keeps its
            // opening rows in every warehouse.
            if (eleHasInOut != null && !string.IsNullOrEmpty(eleHasInOut.InnerText) && eleHasInOut.InnerText.Trim() == "1")
            {
                sql += @" AND A.MGUID IN(SELECT AA.MGUID FROM WM_IOBILLDETAIL AA LEFT JOIN WM_IOBILL E ON AA.BILLGUID=E.GUID WHERE E.ACCOUNTDATE <"
                    + SqlHelper.SqlDate(Convert.ToDateTime(epDate.Trim()).AddDays(1), SolvarixDB.Business)
                    + " AND  E.ACCOUNTDATE >=" + SqlHelper.SqlDate(roundedDate, SolvarixDB.Business) + ") ";
            }
            // BDATE is bound as a parameter here, while GetBalanceBroughtForwardSql writes the
            // same date into the text.
            sql += " AND ((B.ACCOUNTDATE<" + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ") OR (B.ACCOUNTMONTH=0))";

            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", eleSpecs.InnerText.Trim(), true, true);

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            // One row per material and warehouse; pairs with no qualifying lines produce no row,
            // which GetBalanceRec turns into 0.
            sql += " GROUP BY A.MGUID,A.WHID";
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbCmd, "ACCOUNTDATE", DbType.DateTime, roundedDate);
            return db.ExecuteDataSet(dbCmd);
        }
        #endregion

        #region 获取收发存表中的物料期初数量和金额sql
        /// <summary>
        /// Same opening-balance query as GetBalanceBroughtForward, returned as text with BDATE
        /// inlined through SqlHelper.SqlDate so GetBalanceRec can nest it in a command that has no
        /// parameters.
        /// </summary>
        private string GetBalanceBroughtForwardSql(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DateTime roundedDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            string epDate = xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim();
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasInOut = xmlDoc.SelectSingleNode("//HASINOUT"); //0不仅含发生物料 1只含有发生物料
            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }
            //> 收发表期初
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
                          WHEN 1 THEN A.N0      
                          WHEN 0 THEN A.N0*(-1) 
                        END 
                      WHEN 0 THEN  
                        CASE B.BILLFLAG 
                          WHEN 1 THEN A.N0*(-1) 
                          WHEN 0 THEN A.N0      
                        END 
                      ELSE 0
                    END
                    ) AS N0,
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
                INNER JOIN WM_MATCODE C ON A.MGUID=C.GUID

                WHERE B.STATE=1 ";
            if (eleHasInOut != null && !string.IsNullOrEmpty(eleHasInOut.InnerText) && eleHasInOut.InnerText.Trim() == "1")
            {
                sql += @" AND A.MGUID IN(SELECT AA.MGUID FROM WM_IOBILLDETAIL AA LEFT JOIN WM_IOBILL E ON AA.BILLGUID=E.GUID WHERE E.ACCOUNTDATE <"
                    + SqlHelper.SqlDate(Convert.ToDateTime(epDate.Trim()).AddDays(1), SolvarixDB.Business)
                    + " AND  E.ACCOUNTDATE >=" + SqlHelper.SqlDate(roundedDate, SolvarixDB.Business) + ") ";
            }
            sql += " AND ((B.ACCOUNTDATE<" + SqlHelper.SqlDate(roundedDate, SolvarixDB.Business) + ") OR (B.ACCOUNTMONTH=0))";

            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", eleSpecs.InnerText.Trim(), true, true);

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            sql += " GROUP BY A.MGUID,A.WHID";
            return sql;
        }
        #endregion

        #region 获取收发存表中的物料期间入库数量和金额
        /// <summary>
        /// Sums confirmed receipts (IOFLAG 1) per material and warehouse with ACCOUNTDATE from
        /// BDATE up to, but not including, the day after EDATE. Each line is signed by BILLFLAG
        /// only: 1 adds and 0 subtracts. Example: receipts of 8 and 5 and a BILLFLAG 0 line of 2
        /// give N1 11. Bills with ACCOUNTMONTH 0 are left to the opening balance.
        /// </summary>
        private DataSet GetBalanceIn(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DateTime roundedDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            DateTime epDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim());
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasTransFer = xmlDoc.SelectSingleNode("//HASTRANSFER"); //0不含调拨单 1含调拨单

            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }

            string sql = @"SELECT 
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N1      
                      WHEN 0 THEN A.N1*(-1) 
                    END 
                    ) AS N1,
                    SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N0      
                      WHEN 0 THEN A.N0*(-1) 
                    END 
                    ) AS N0,
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM,
                A.MGUID,A.WHID 

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID
                INNER JOIN WM_MATCODE C ON A.MGUID=C.GUID

                WHERE B.STATE=1 AND B.IOFLAG=1 AND B.ACCOUNTMONTH<>0 "
                        + " AND (B.ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + ") AND "
                        + "(B.ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + ")";
            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", eleSpecs.InnerText.Trim(), true, true);

            // Excluding transfers removes only BILLTYPE 51 on this receipt side; GetBalanceOut
            // removes 50 on the issue side.
            if (eleHasTransFer != null && !string.IsNullOrEmpty(eleHasTransFer.InnerText) && eleHasTransFer.InnerText.Trim() == "0")
            {
                sql += " AND B.BILLTYPE<>51 ";
            }

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            sql += " GROUP BY A.MGUID,A.WHID";
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbCmd, "BDATE", DbType.DateTime, roundedDate);
            // The upper bound is the day after EDATE, compared with <, so the whole end day is
            // included.
            db.AddInParameter(dbCmd, "EDATE", DbType.DateTime, epDate.AddDays(1));
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// Text form of GetBalanceIn with both dates inlined for nesting by GetBalanceRec; the
        /// filters and signs are identical.
        /// </summary>
        private string GetBalanceInSql(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DateTime roundedDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            DateTime epDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim());
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasTransFer = xmlDoc.SelectSingleNode("//HASTRANSFER"); //0不含调拨单 1含调拨单

            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }

            string sql = @"SELECT 
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N1      
                      WHEN 0 THEN A.N1*(-1) 
                    END 
                    ) AS N1,
                    SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N0      
                      WHEN 0 THEN A.N0*(-1) 
                    END 
                    ) AS N0,
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM,
                A.MGUID,A.WHID 

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID
                INNER JOIN WM_MATCODE C ON A.MGUID=C.GUID

                WHERE B.STATE=1 AND B.IOFLAG=1 AND B.ACCOUNTMONTH<>0 "
                        + " AND (B.ACCOUNTDATE>=" + SqlHelper.SqlDate(roundedDate, SolvarixDB.Business) + ") AND "
                        + "(B.ACCOUNTDATE<" + SqlHelper.SqlDate(epDate.AddDays(1), SolvarixDB.Business) + ")";
            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", eleSpecs.InnerText.Trim(), true, true);

            if (eleHasTransFer != null && !string.IsNullOrEmpty(eleHasTransFer.InnerText) && eleHasTransFer.InnerText.Trim() == "0")
            {
                sql += " AND B.BILLTYPE<>51 ";
            }

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            sql += " GROUP BY A.MGUID,A.WHID";
            return sql;
        }
        #endregion

        #region 获取收发存表中的物料期间出库数量和金额
        /// <summary>
        /// Mirror of GetBalanceIn for IOFLAG 0 bills. The sums come out positive for issues, which
        /// is why GetBalanceRec subtracts them. Example: issues of 3 and 2 and a BILLFLAG 0 line of
        /// 1 give ON1 4.
        /// </summary>
        private DataSet GetBalanceOut(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DateTime roundedDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            DateTime epDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim());
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasTransFer = xmlDoc.SelectSingleNode("//HASTRANSFER"); //0不含调拨单 1含调拨单

            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }

            string sql = @"SELECT 
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N1      
                      WHEN 0 THEN A.N1*(-1) 
                    END 
                    ) AS N1,
                    SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N0      
                      WHEN 0 THEN A.N0*(-1) 
                    END 
                    ) AS N0,
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM,
                A.MGUID,A.WHID 

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID
                INNER JOIN WM_MATCODE C ON A.MGUID=C.GUID

                WHERE B.STATE=1 AND B.IOFLAG=0 AND B.ACCOUNTMONTH<>0 "
                        + " AND (B.ACCOUNTDATE>=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business) + ") AND "
                        + "(B.ACCOUNTDATE<" + SqlHelper.Parameter("EDATE", SolvarixDB.Business) + ")";
            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", eleSpecs.InnerText.Trim(), true, true);

            if (eleHasTransFer != null && !string.IsNullOrEmpty(eleHasTransFer.InnerText) && eleHasTransFer.InnerText.Trim() == "0")
            {
                // Excluding transfers removes only BILLTYPE 50 on the issue side.
                sql += " AND B.BILLTYPE<>50 ";
            }

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            sql += " GROUP BY A.MGUID,A.WHID";
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbCmd, "BDATE", DbType.DateTime, roundedDate);
            db.AddInParameter(dbCmd, "EDATE", DbType.DateTime, epDate.AddDays(1));
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// Text form of GetBalanceOut with both dates inlined for nesting by GetBalanceRec.
        /// </summary>
        private string GetBalanceOutSql(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DateTime roundedDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            DateTime epDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim());
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");
            XmlNode eleHasTransFer = xmlDoc.SelectSingleNode("//HASTRANSFER"); //0不含调拨单 1含调拨单

            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }

            string sql = @"SELECT 
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N1      
                      WHEN 0 THEN A.N1*(-1) 
                    END 
                    ) AS N1,
                    SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.N0      
                      WHEN 0 THEN A.N0*(-1) 
                    END 
                    ) AS N0,
                SUM(CASE B.BILLFLAG 
                      WHEN 1 THEN A.FM     
                      WHEN 0 THEN A.FM*(-1) 
                    END                       
                    ) AS FM,
                A.MGUID,A.WHID 

                FROM WM_IOBILLDETAIL A 
                INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID
                INNER JOIN WM_MATCODE C ON A.MGUID=C.GUID

                WHERE B.STATE=1 AND B.IOFLAG=0 AND B.ACCOUNTMONTH<>0 "
                        + " AND (B.ACCOUNTDATE>=" + SqlHelper.SqlDate(roundedDate, SolvarixDB.Business) + ") AND "
                        + "(B.ACCOUNTDATE<" + SqlHelper.SqlDate(epDate.AddDays(1), SolvarixDB.Business) + ")";
            //> 物料编码
            sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MCODE", eleMcode.InnerText.Trim(), true, true);

            //> 物料名称
            sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.MNAME", eleMname.InnerText.Trim(), true, true);

            //> 规格型号
            sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("C.SPECS", eleSpecs.InnerText.Trim(), true, true);

            if (eleHasTransFer != null && !string.IsNullOrEmpty(eleHasTransFer.InnerText) && eleHasTransFer.InnerText.Trim() == "0")
            {
                sql += " AND B.BILLTYPE<>50 ";
            }

            //> 物料类别
            if (msArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < msArray.Length; i++)
                {
                    sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.MSID", msArray[i], false, true);
                }
                sql += " ) ";
            }

            //> 仓库
            if (whArray.Length > 0)
            {
                sql += " AND (1<>1 ";
                for (int i = 0; i < whArray.Length; i++)
                {
                    sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("A.WHID", whArray[i], false, false);
                }
                sql += " ) ";
            }
            sql += " GROUP BY A.MGUID,A.WHID";
            return sql;
        }
        #endregion

        #region 获取收发存表中的物料计划价
        /// <summary>
        /// Looks up the account period whose BDATE..EDATE range contains the report's end date,
        /// both bounds being bound to EDATE, and returns MGUID and PLANP from the planned prices of
        /// that period, filtered like the other queries. When no period matches it throws. The
        /// warehouse filter goes through a LEFT JOIN on WM_MATSTOCK, so a material stocked in
        /// several warehouses appears once per stock row.
        /// </summary>
        private DataSet GetPlanP(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            DateTime epDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim());
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");


            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }


            string sql = @"SELECT GUID FROM WM_ACCOUNTPERIOD WHERE BDATE<=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business)
                + @" AND EDATE>=" + SqlHelper.Parameter("EDATE", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbCmd, "BDATE", DbType.DateTime, epDate);
            db.AddInParameter(dbCmd, "EDATE", DbType.DateTime, epDate);
            object obj = db.ExecuteScalar(dbCmd);
            // ExecuteScalar gives null for no row and DBNull for a NULL GUID, whose ToString is
            // empty, so both cases reach the throw below.
            if (obj != null && obj.ToString() != "")
            {
                sql = @"SELECT A.MGUID,A.PLANP FROM WM_MATPLANPRICE A
                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                LEFT JOIN WM_MATSTOCK C ON C.MGUID=A.MGUID 
                LEFT JOIN WM_MATSORT D ON D.MSID=B.MSID 
                WHERE A.APGUID=" + SqlHelper.Parameter("APGUID", SolvarixDB.Business);

                //> 物料编码
                sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MCODE", eleMcode.InnerText.Trim(), true, true);

                //> 物料名称
                sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MNAME", eleMname.InnerText.Trim(), true, true);

                //> 规格型号
                sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.SPECS", eleSpecs.InnerText.Trim(), true, true);

                //> 物料类别
                if (msArray.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msArray.Length; i++)
                    {
                        // Categories are matched on D.MSID from WM_MATSORT, joined through the
                        // material's MSID.
                        sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("D.MSID", msArray[i], false, true);
                    }
                    sql += " ) ";
                }

                //> 仓库
                if (whArray.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < whArray.Length; i++)
                    {
                        sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.WHID", whArray[i], false, false);
                    }
                    sql += " ) ";
                }
                dbCmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCmd, "APGUID", DbType.String, obj.ToString());

                return db.ExecuteDataSet(dbCmd);
            }
            else
            {
                throw new Exception("超出会计期间。");
            }
        }

        /// <summary>
        /// Text form of GetPlanP: the period is still looked up while the text is built, and its
        /// GUID is quoted into the text instead of bound, so GetBalanceRec can nest the query
        /// without parameters. It throws under the same condition as GetPlanP.
        /// </summary>
        private string GetPlanPSql(XmlDocument xmlDoc)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            Convert.ToDateTime(xmlDoc.SelectSingleNode("//BDATE").InnerText.Trim());
            DateTime epDate = Convert.ToDateTime(xmlDoc.SelectSingleNode("//EDATE").InnerText.Trim());
            XmlNode eleMcode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode eleMname = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode eleSpecs = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode eleMsid = xmlDoc.SelectSingleNode("//MSID");
            XmlNode eleWhid = xmlDoc.SelectSingleNode("//WHID");


            string[] msArray = new string[0];
            if (eleMsid != null && !string.IsNullOrEmpty(eleMsid.InnerText))
            {
                string[] arrTmp = eleMsid.InnerText.Trim().Split(',');
                msArray = arrTmp;
            }
            string[] whArray = new string[0];
            if (eleWhid != null && !string.IsNullOrEmpty(eleWhid.InnerText))
            {
                string[] arrTmp = eleWhid.InnerText.Trim().Split(',');
                whArray = arrTmp;
            }


            string sql = @"SELECT GUID FROM WM_ACCOUNTPERIOD WHERE BDATE<=" + SqlHelper.Parameter("BDATE", SolvarixDB.Business)
                + @" AND EDATE>=" + SqlHelper.Parameter("EDATE", SolvarixDB.Business);
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(dbCmd, "BDATE", DbType.DateTime, epDate);
            db.AddInParameter(dbCmd, "EDATE", DbType.DateTime, epDate);
            object obj = db.ExecuteScalar(dbCmd);
            if (obj != null && obj.ToString() != "")
            {
                sql = @"SELECT A.MGUID,A.PLANP FROM WM_MATPLANPRICE A
                LEFT JOIN WM_MATCODE B ON A.MGUID=B.GUID 
                LEFT JOIN WM_MATSTOCK C ON C.MGUID=A.MGUID 
                LEFT JOIN WM_MATSORT D ON D.MSID=B.MSID 
                WHERE A.APGUID='" + obj.ToString() + "'";

                //> 物料编码
                sql += (eleMcode == null || string.IsNullOrEmpty(eleMcode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MCODE", eleMcode.InnerText.Trim(), true, true);

                //> 物料名称
                sql += (eleMname == null || string.IsNullOrEmpty(eleMname.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.MNAME", eleMname.InnerText.Trim(), true, true);

                //> 规格型号
                sql += (eleSpecs == null || string.IsNullOrEmpty(eleSpecs.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("B.SPECS", eleSpecs.InnerText.Trim(), true, true);

                //> 物料类别
                if (msArray.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < msArray.Length; i++)
                    {
                        sql += (msArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("D.MSID", msArray[i], false, true);
                    }
                    sql += " ) ";
                }

                //> 仓库
                if (whArray.Length > 0)
                {
                    sql += " AND (1<>1 ";
                    for (int i = 0; i < whArray.Length; i++)
                    {
                        sql += (whArray[i] == "") ? "" : " OR " + SqlHelper.SqlLike("C.WHID", whArray[i], false, false);
                    }
                    sql += " ) ";
                }
                return sql;
            }
            else
            {
                throw new Exception("超出会计期间。");
            }
        }
        #endregion

        #region 增加物料分类和仓库分类

        /// <summary>
        /// 获取物料类别列表
        /// </summary>
        /// <returns></returns>
        private DataSet GetMatsSort()
        {
            // Returns categories up to MSLEVEL 5, ordered by MSID, for the report's category list.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = "SELECT MSID,MSNAME,MSLEVEL FROM WM_MATSORT WHERE MSLEVEL<=5 ORDER BY MSID";
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            return db.ExecuteDataSet(dbCmd);
        }

        /// <summary>
        /// 获取仓库列表
        /// </summary>
        /// <returns></returns>
        private DataSet GetWarehouse()
        {
            // Returns warehouses whose FLAG is 0, ordered by SHOWORDER, for the report's warehouse
            // list.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            string sql = "SELECT WHID,WHNAME FROM WM_WAREHOUSE WHERE FLAG=0 ORDER BY SHOWORDER";
            DbCommand dbCmd = db.GetSqlStringCommand(sql);
            return db.ExecuteDataSet(dbCmd);
        }

        #endregion
    }
}
