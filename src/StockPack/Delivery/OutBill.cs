/*
 * Turns outbound and stock-loss bills into stock movements, with all reads and writes going
 * through one caller-supplied database transaction. Confirm saves the bill, moves each detail line
 * out of stock through Stock.Delivery, refreshes the material's stock number, marks the bill
 * confirmed and then balances cost residues in AdjustStockMoney; UndoConfirm validates and
 * reverses the same steps. Detail validation fills missing line values from the WM_MATCODE row
 * before quantities are totalled. Check reworks this flow for stocktaking losses: it always
 * inserts, prices lines from stored prices or the last stock price, and on undo finds its bill by
 * OBID and deletes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.Bll.Frame;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    /// <summary>
    /// 出库或损益单据
    /// </summary>
    internal abstract class OutBill : Bill
    {
        /// <summary>
        /// The Database and transaction are kept by the base class as _db and _dbTransaction, and
        /// every command in this file runs on that transaction, so all writes of one Confirm or
        /// UndoConfirm share it.
        /// </summary>
        public OutBill(Database db, DbTransaction dbTransaction)
            : base(db, dbTransaction)
        {
        }

        /// <summary>
        /// Out bills report 0 as their IOFlag to the base Bill.
        /// </summary>
        protected override int IOFlag
        {
            get { return 0; }
        }

        /// <summary>
        /// 出库或损益单据确认
        /// </summary>
        public override void Confirm()
        {
            // A bill without Guid is inserted with its bill code checked; a bill that already has
            // a Guid is updated with the code check turned off.
            if (string.IsNullOrEmpty(this.Guid))
            {
                this.NeedCheckBillCode = true;
                this.Insert();
            }
            else
            {
                this.NeedCheckBillCode = false;
                this.Update();
            }
            // Per line, the stock movement comes first, then the material's stock number is
            // refreshed, then the source bill is updated, so each refresh follows that line's
            // delivery.
            foreach (var mat in this.BillMaterials)
            {
                Stock.Delivery(this.BillType, this.BillFlag, mat, _db, _dbTransaction);
                BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);
                this.UpdateOriginalBill(mat);
            }
            this.UpdateBillStatusAndAffirmant(1);
            // Runs last because it reads and rewrites this bill's WM_IOBILLDETAIL rows by
            // BILLGUID, which needs the detail rows saved and stock already moved.
            this.AdjustStockMoney();
        }

        /// <summary>
        /// 计算成本均价
        /// </summary>
        protected void AdjustStockMoney()
        {
            // For each line, asks Stock for a money residue of the material in its warehouse; a
            // residue of 0 means nothing to balance and the line is skipped.
            foreach (var mat in this.BillMaterials)
            {
                double origFM;
                Stock.CheckMoneyErrorWhenZeroNumber(mat.MGuid, mat.WHID, _db, _dbTransaction, out origFM);
                if (origFM != 0)
                {
                    #region 平衡成本均价
                    // Sorting by SHOWORDER descending picks the last detail row, since
                    // ExecuteScalar returns only the first column of the first row; the whole
                    // residue lands on that single row.
                    string strSql = "SELECT GUID FROM WM_IOBILLDETAIL WHERE  BILLGUID=" + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) +
                   " AND MGUID=" + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + " AND WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business) + " ORDER BY SHOWORDER DESC";
                    DbCommand command = _db.GetSqlStringCommand(strSql);
                    _db.AddInParameter(command, "BILLGUID", DbType.String, this.Guid);
                    _db.AddInParameter(command, "MGUID", DbType.String, mat.MGuid);
                    _db.AddInParameter(command, "WHID", DbType.String, mat.WHID);
                    object o = _db.ExecuteScalar(command, _dbTransaction);

                    // No matching row gives null, and Convert.ToString(null) is empty, so the row
                    // update is skipped while UpdateBillSumMoney below still runs.
                    if (!string.IsNullOrEmpty(Convert.ToString(o)))//损益单据没有货价调整
                    {
                        string billMatGuid = o.ToString();
                        // The same residue is added to both FM and DM. Example: FM 100.00 with
                        // origFM 0.03 becomes 100.03.
                        strSql = "UPDATE WM_IOBILLDETAIL SET FM=FM+(" + SqlHelper.Parameter("ADDFM", SolvarixDB.Business) + ") ,DM=DM+(" + SqlHelper.Parameter("ADDDM", SolvarixDB.Business) + ") WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        command = _db.GetSqlStringCommand(strSql);
                        _db.AddInParameter(command, "ADDFM", DbType.Double, origFM);
                        _db.AddInParameter(command, "ADDDM", DbType.Double, origFM);
                        _db.AddInParameter(command, "GUID", DbType.String, billMatGuid);
                        _db.ExecuteNonQuery(command, _dbTransaction);
                        //重新计算当前物料的货价
                        strSql = "UPDATE WM_IOBILLDETAIL SET FP1=FM/N1,FP0=CASE WHEN N0=0 THEN FP0 ELSE FM/N0 END WHERE N1<>0 AND GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
                        command = _db.GetSqlStringCommand(strSql);
                        _db.AddInParameter(command, "GUID", DbType.String, billMatGuid);
                        _db.ExecuteNonQuery(command, _dbTransaction);
                    }
                    // Bill totals are recomputed once for every material that had a nonzero
                    // residue.
                    UpdateBillSumMoney();
                    #endregion
                }
            }
        }

        /// <summary>
        /// 出库或损益单据反确认
        /// </summary>
        public override void UndoConfirm()
        {
            // Guid and stamp are checked first, then system status; UndoConfirm_Init prepares the
            // bill state that ValidateUndoConfirm then judges, so these calls cannot be reordered.
            this.ValidateParemeter_Guid();
            this.ValidateParemeter_Stamp();
            this.ValidateSysStatus();
            this.UndoConfirm_Init();
            this.ValidateUndoConfirm();

            // Mirrors Confirm in reverse: Stock.UndoDelivery per line, a stock-number refresh and
            // a rollback of the source bill, after which the bill returns to status 0.
            foreach (var mat in this.BillMaterials)
            {
                Stock.UndoDelivery(this.BillFlag, mat, _db, _dbTransaction);
                BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);
                this.UpdateOriginalBill_UndoConfirm(mat);
            }
            this.UpdateBillStatusAndAffirmant(0);
        }

        /// <summary>
        /// Runs the per-line checks and, when NeedCheckMatNumber is set, keeps running N1 totals
        /// per material and per material, warehouse, position and batch, passing the totals so far
        /// including the current line. Example: two lines of one material with N1 3 and 5 pass 3,
        /// then 8. An empty line list throws.
        /// </summary>
        public override void ValidateDetailInfo()
        {
            if (this.BillMaterials.Count > 0)
            {
                Dictionary<string, double> dicByMatNumber = new Dictionary<string, double>();//物料总出库数量
                Dictionary<string, double> dicByMatWHNumber = new Dictionary<string, double>();//物料批次总出库数量
                foreach (BillMaterial mat in this.BillMaterials)
                {
                    this.ValidateMaterialBasic(mat);
                    this.ValidateMaterialWarehouse(mat);
                    // Must run before the totals, because ValidateMaterialFarther fills N1 on
                    // lines that arrive without it.
                    this.ValidateMaterialFarther(mat);
                    if (this.NeedCheckMatNumber)
                    {
                        #region 验证物料的货位数量是否足够
                        if (!dicByMatNumber.ContainsKey(mat.MGuid))
                        {
                            dicByMatNumber.Add(mat.MGuid, mat.N1.Value);
                        }
                        else
                        {
                            dicByMatNumber[mat.MGuid] += mat.N1.Value;
                        }
                        // The parts are joined with no separator and the batch is upper-cased, so
                        // batches differing only in letter case are totalled together.
                        string key = mat.MGuid + mat.WHID + mat.WHPosID + mat.MatBatch.ToUpper();
                        if (!dicByMatWHNumber.ContainsKey(key))
                        {
                            dicByMatWHNumber.Add(key, mat.N1.Value);
                        }
                        else
                        {
                            dicByMatWHNumber[key] += mat.N1.Value;
                        }
                        this.ValidateMaterialNumber(mat, dicByMatNumber[mat.MGuid], dicByMatWHNumber[key]);
                        #endregion
                    }
                }
            }
            else
            {
                throw new Exception("请选择物料。");
            }
        }

        /// <summary>
        /// Loads the material master row and rejects the line when the material is missing,
        /// stopped, batch-managed without a batch, entered in the auxiliary unit (UnitFlag 0)
        /// without an auxiliary unit or rate, or planned-priced (PRICEPLAN 3) without a positive
        /// PLANP.
        /// </summary>
        public override void ValidateMaterialFarther(BillMaterial mat)
        {
            string strSql = "SELECT MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL, "
                + "MSID,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,BATCHFLAG,PRICEPLAN,PLANP,STOPFLAG,LSTOCKPRI "
                + "FROM WM_MATCODE WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand command = _db.GetSqlStringCommand(strSql);
            _db.AddInParameter(command, "p1", DbType.String, mat.MGuid);
            DataSet ds = _db.ExecuteDataSet(command, _dbTransaction);
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow r = ds.Tables[0].Rows[0];
                if (Convert.ToInt32(r["STOPFLAG"]) == 1)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料已被停用。");
                }
                if (Convert.ToInt32(r["BATCHFLAG"]) == 1 && string.IsNullOrEmpty(mat.MatBatch))
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料采用了批次管理，须设置批次。");
                }
                if (mat.UnitFlag.Value == 0)
                {
                    if (r["ASSUNIT"] == DBNull.Value || r["CONV"] == DBNull.Value)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料未设置辅助单位或换算率。");
                    }
                }
                bool isPlanMat = Convert.ToInt32(r["PRICEPLAN"]) == 3;
                if (isPlanMat)
                {
                    if (r["PLANP"] == DBNull.Value)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料未设置计划单价。");
                    }
                    if (Convert.ToDouble(r["PLANP"]) <= 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料计划单价必须大于0。");
                    }
                }
                // Only lines without N1 get their values derived; a line that already has N1 keeps
                // what it carries.
                if (!mat.N1.HasValue)//系统自动生成数据
                {
                    this.GenerateOtherAttributes(mat, r, isPlanMat);
                }
            }
            else
            {
                throw new Exception("第" + mat.ShowOrder + "行物料已不存在!");
            }
        }

        /// <summary>
        /// Copies descriptive fields from the material row, null columns becoming empty strings,
        /// then derives quantity, unit price and money for both units from N and P in the unit
        /// picked by UnitFlag, where CONV is auxiliary units per main unit.
        /// </summary>
        public override void GenerateOtherAttributes(BillMaterial mat, System.Data.DataRow dr, bool isPlanMat)
        {
            #region 生成数据
            mat.MCode = dr["MCODE"].ToString();
            mat.MName = dr["MNAME"].ToString();
            mat.Specs = dr["SPECS"] != DBNull.Value ? dr["SPECS"].ToString() : string.Empty;
            mat.Material = dr["MATERIAL"] != DBNull.Value ? dr["MATERIAL"].ToString() : string.Empty;
            mat.ImageCode = dr["IMAGECODE"] != DBNull.Value ? dr["IMAGECODE"].ToString() : string.Empty;
            mat.EquipGuid = dr["EQUIPGUID"] != DBNull.Value ? dr["EQUIPGUID"].ToString() : string.Empty;
            mat.EquipCode = dr["EQUIPCODE"] != DBNull.Value ? dr["EQUIPCODE"].ToString() : string.Empty;
            mat.EquipName = dr["EQUIPNAME"] != DBNull.Value ? dr["EQUIPNAME"].ToString() : string.Empty;
            mat.EquipModel = dr["EQUIPMODEL"] != DBNull.Value ? dr["EQUIPMODEL"].ToString() : string.Empty;
            mat.MSID = dr["MSID"] != DBNull.Value ? dr["MSID"].ToString() : string.Empty;
            mat.MainUnit = dr["MAINUNIT"] != DBNull.Value ? dr["MAINUNIT"].ToString() : string.Empty;
            mat.AssUnit = dr["ASSUNIT"] != DBNull.Value ? dr["ASSUNIT"].ToString() : string.Empty;

            // Auxiliary quantity and price are derived in the main-unit branch only when both
            // ASSUNIT and CONV are present.
            bool hasAssUnit = dr["ASSUNIT"] != DBNull.Value && dr["CONV"] != DBNull.Value;
            if (dr["CONV"] != DBNull.Value)
            {
                mat.Conv = Convert.ToDouble(dr["CONV"]);
            }
            mat.AddedTax = Convert.ToDouble(dr["ADDEDTAX"]);
            //取实际费价
            List<double?> realPrice = Stock.GetMaterialRealPrice(mat.MGuid, mat.WHID, _db, _dbTransaction);
            //明细增加的两列，主单位成本均价和辅单位成本均价
            if (mat.UnitFlag.Value == 1)//主单位
            {
                // Main unit: a missing P falls back to realPrice[0]. Example: N 10, P 2.5 and CONV
                // 12 give FM 25.00, N0 120 and FP0 about 0.2083.
                mat.MUnit = dr["MAINUNIT"].ToString();
                mat.N1 = mat.N;
                mat.FP1 = mat.P;
                if (!mat.P.HasValue)
                {
                    mat.FP1 = realPrice[0];
                }
                mat.FM = BillFrameWork.Round(mat.N1.Value * mat.FP1.Value, 2);
                if (hasAssUnit)
                {
                    mat.N0 = mat.N1 * mat.Conv;
                    mat.FP0 = mat.FP1 / mat.Conv;
                }
            }
            else//辅助单位
            {
                // Auxiliary unit: a missing P falls back to realPrice[1]. Example: N 120, P 0.25
                // and CONV 12 give FM 30.00, N1 10 and FP1 3.
                mat.MUnit = dr["ASSUNIT"].ToString();
                mat.N0 = mat.N;
                mat.FP0 = mat.P;
                if (!mat.P.HasValue)
                {
                    mat.FP0 = realPrice[1];
                }
                mat.FM = BillFrameWork.Round(mat.N0.Value * mat.FP0.Value, 2);
                // A rate of exactly 0 is rejected before it is used as the divisor for N1.
                if (mat.Conv == 0 && mat.Conv.HasValue)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料单位换算率不能为0!");
                }
                mat.N1 = mat.N0 / mat.Conv;
                mat.FP1 = mat.FP0 * mat.Conv;
            }
            // For planned-price materials PM is the rounded plan money of N1 and DM the gap to FM.
            // Example: FM 25.00, N1 10 and PLANP 2.4 give PM 24.00 and DM 1.00.
            if (isPlanMat)
            {
                mat.PP1 = Convert.ToDouble(dr["PLANP"]);
                if (hasAssUnit)
                {
                    mat.PP0 = mat.PP1 / mat.Conv;
                }
                mat.PM = BillFrameWork.Round(mat.N1.Value * mat.PP1.Value, 2);
                mat.DM = mat.FM - mat.PM;
            }
            #endregion
        }

        public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
        }

        public override void ValidateMaterielNumber_UndoConfirm(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
        }
    }

    /// <summary>
    /// 盘点损溢单据
    /// </summary>
    internal class Check : OutBill
    {
        /// <summary>
        /// Stocktaking loss bill; it supplies BillType.CheckLose and BillID PKCKD to the base Bill.
        /// </summary>
        public Check(Database db, DbTransaction dbTransaction)
            : base(db, dbTransaction) { }

        protected override BillType BillType { get { return BillType.CheckLose; } }
        protected override string BillID { get { return "PKCKD"; } }

        /// <summary>
        /// Always inserts, so each confirm writes a new bill, and unlike OutBill makes no
        /// UpdateOriginalBill call; AdjustStockMoney still runs last.
        /// </summary>
        public override void Confirm()
        {
            this.Insert();
            foreach (var mat in this.BillMaterials)
            {
                Stock.Delivery(this.BillType, this.BillFlag, mat, _db, _dbTransaction);
                BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);
            }
            this.UpdateBillStatusAndAffirmant(1);
            this.AdjustStockMoney();
        }

        /// <summary>
        /// Master checks are limited to the bill code and the stocktaking account date.
        /// </summary>
        protected override void ValidateMasterInfo()
        {
            this.ValidateBillCode();
            this.ValidateAccountDate();
        }

        /// <summary>
        /// Unlike OutBill, the warehouse check is not run and quantities are always totalled,
        /// without consulting NeedCheckMatNumber.
        /// </summary>
        public override void ValidateDetailInfo()
        {
            if (this.BillMaterials.Count > 0)
            {
                Dictionary<string, double> dicByMatNumber = new Dictionary<string, double>();//物料总出库数量
                Dictionary<string, double> dicByMatWHNumber = new Dictionary<string, double>();//物料批次总出库数量
                foreach (BillMaterial mat in this.BillMaterials)
                {
                    this.ValidateMaterialBasic(mat);
                    this.ValidateMaterialFarther(mat);
                    #region 验证物料的盘点是否足够
                    if (!dicByMatNumber.ContainsKey(mat.MGuid))
                    {
                        dicByMatNumber.Add(mat.MGuid, mat.N1.Value);
                    }
                    else
                    {
                        dicByMatNumber[mat.MGuid] += mat.N1.Value;
                    }
                    string key = mat.MGuid + mat.WHID + mat.WHPosID + mat.MatBatch.ToUpper();
                    if (!dicByMatWHNumber.ContainsKey(key))
                    {
                        dicByMatWHNumber.Add(key, mat.N1.Value);
                    }
                    else
                    {
                        dicByMatWHNumber[key] += mat.N1.Value;
                    }
                    this.ValidateMaterialNumber(mat, dicByMatNumber[mat.MGuid], dicByMatWHNumber[key]);
                    #endregion
                }
            }
            else
            {
                throw new Exception("请选择物料。");
            }
        }

        /// <summary>
        /// Same derivation as OutBill, except the entered P is ignored: a nonzero realPrice entry
        /// is used, an entry of exactly 0 falls back to LSTOCKPRI, and with no LSTOCKPRI the price
        /// is 0.
        /// </summary>
        public override void GenerateOtherAttributes(BillMaterial mat, System.Data.DataRow dr, bool isPlanMat)
        {
            #region 生成数据
            mat.MCode = dr["MCODE"].ToString();
            mat.MName = dr["MNAME"].ToString();
            mat.Specs = dr["SPECS"] != DBNull.Value ? dr["SPECS"].ToString() : string.Empty;
            mat.Material = dr["MATERIAL"] != DBNull.Value ? dr["MATERIAL"].ToString() : string.Empty;
            mat.ImageCode = dr["IMAGECODE"] != DBNull.Value ? dr["IMAGECODE"].ToString() : string.Empty;
            mat.EquipGuid = dr["EQUIPGUID"] != DBNull.Value ? dr["EQUIPGUID"].ToString() : string.Empty;
            mat.EquipCode = dr["EQUIPCODE"] != DBNull.Value ? dr["EQUIPCODE"].ToString() : string.Empty;
            mat.EquipName = dr["EQUIPNAME"] != DBNull.Value ? dr["EQUIPNAME"].ToString() : string.Empty;
            mat.EquipModel = dr["EQUIPMODEL"] != DBNull.Value ? dr["EQUIPMODEL"].ToString() : string.Empty;
            mat.MSID = dr["MSID"] != DBNull.Value ? dr["MSID"].ToString() : string.Empty;
            mat.MainUnit = dr["MAINUNIT"] != DBNull.Value ? dr["MAINUNIT"].ToString() : string.Empty;
            mat.AssUnit = dr["ASSUNIT"] != DBNull.Value ? dr["ASSUNIT"].ToString() : string.Empty;

            bool hasAssUnit = dr["ASSUNIT"] != DBNull.Value && dr["CONV"] != DBNull.Value;
            if (dr["CONV"] != DBNull.Value)
            {
                mat.Conv = Convert.ToDouble(dr["CONV"]);
            }
            mat.AddedTax = Convert.ToDouble(dr["ADDEDTAX"]);
            //取实际费价
            List<double?> realPrice = Stock.GetMaterialRealPrice(mat.MGuid, mat.WHID, _db, _dbTransaction);
            //明细增加的两列，主单位成本均价和辅单位成本均价
            if (mat.UnitFlag.Value == 1)//主单位
            {
                mat.MUnit = dr["MAINUNIT"].ToString();
                mat.N1 = mat.N;
                if (realPrice[0] != 0 || !realPrice[0].HasValue)
                {
                    mat.FP1 = realPrice[0];
                }
                else if (DBNull.Value != dr["LSTOCKPRI"])
                {
                    mat.FP1 = Convert.ToDouble(dr["LSTOCKPRI"]);
                }
                else
                {
                    mat.FP1 = 0;
                }
                mat.FM = BillFrameWork.Round(mat.N1.Value * mat.FP1.Value, 2);
                if (hasAssUnit)
                {
                    mat.N0 = mat.N1 * mat.Conv;
                    mat.FP0 = mat.FP1 / mat.Conv;
                }
            }
            else//辅助单位
            {
                mat.MUnit = dr["ASSUNIT"].ToString();
                mat.N0 = mat.N;
                if (realPrice[1] != 0 || !realPrice[1].HasValue)
                {
                    mat.FP0 = realPrice[1];
                }
                else if (DBNull.Value != dr["LSTOCKPRI"])
                {
                    // LSTOCKPRI is treated as a main-unit price and divided by CONV. Example:
                    // LSTOCKPRI 6 and CONV 12 give FP0 0.5.
                    mat.FP0 = Convert.ToDouble(dr["LSTOCKPRI"]) / mat.Conv;
                }
                else
                {
                    mat.FP0 = 0;
                }
                mat.FM = BillFrameWork.Round(mat.N0.Value * mat.FP0.Value, 2);
                if (mat.Conv == 0 && mat.Conv.HasValue)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料单位换算率不能为0!");
                }
                mat.N1 = mat.N0 / mat.Conv;
                mat.FP1 = mat.FP0 * mat.Conv;
            }
            if (isPlanMat)
            {
                mat.PP1 = Convert.ToDouble(dr["PLANP"]);
                if (hasAssUnit)
                {
                    mat.PP0 = mat.PP1 / mat.Conv;
                }
                mat.PM = BillFrameWork.Round(mat.N1.Value * mat.PP1.Value, 2);
                mat.DM = mat.FM - mat.PM;
            }
            #endregion
        }
        /// <summary>
        /// 出库或损益单据反确认
        /// </summary>
        public override void UndoConfirm()
        {
            // OBID is required because UndoConfirm_Init finds the stored bill through it; with
            // Guid still empty afterwards, nothing is reversed or deleted.
            if (string.IsNullOrEmpty(this.OBID))
            {
                throw new Exception("未设置源单属性。");
            }
            this.ValidateSysStatus();
            this.UndoConfirm_Init();
            //已经生成报损单据
            if (!string.IsNullOrEmpty(this.Guid))
            {
                this.ValidateUndoConfirm();
                foreach (var mat in this.BillMaterials)
                {
                    Stock.UndoDelivery(this.BillFlag, mat, _db, _dbTransaction);
                    BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);
                }
                this.Delete();
            }
        }
        #region 出库或损益单据反确认初始化判断
        /// <summary>
        /// 出库或损益单据反确认初始化数据
        /// </summary>
        protected override void UndoConfirm_Init()
        {
            // Takes the first detail row whose OBID matches, joined to a master of this bill type
            // with BILLFLAG 1, and copies its bill ID, code, account date and warehouse; BillFlag
            // is set to Normal before the lines are loaded.
            string strSql = "SELECT A.BILLGUID,A.BILLID,B.ACCOUNTDATE,B.BILLFLAG,B.WHID FROM WM_IOBILLDETAIL A  INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID " +
                     " WHERE A.OBID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND B.BILLTYPE=" + Convert.ToInt32(this.BillType) + " AND B.BILLFLAG=1";
            DbCommand command = _db.GetSqlStringCommand(strSql);
            _db.AddInParameter(command, "p1", DbType.String, this.OBID);
            DataTable dt = _db.ExecuteDataSet(command, _dbTransaction).Tables[0];
            if (dt.Rows.Count > 0)
            {
                DataRow r = dt.Rows[0];
                this.Guid = r["BILLGUID"].ToString();
                this.BillCode = r["BILLID"].ToString();
                this.AccountDate = Convert.ToDateTime(r["ACCOUNTDATE"]);
                this.BillFlag = BillFlag.Normal;
                this.WHID = r["WHID"].ToString();
                this.UndoConfirm_InitMaterials();
            }
        }
        #endregion
        #region 出库或损益单据反确认属性验证
        /// <summary>
        /// 出库或损益单据反确认主单属性验证
        /// </summary>
        protected override void ValidateMasterInfo_UndoConfirm()
        {
            // Passing false checks only that WHID is set; warehouse rights are not checked on
            // undo.
            this.ValidateWarehouseStateAndRight(false);
            this.ValidateAccountDate();
        }
        /// <summary>
        /// 验证账单日期
        /// </summary>
        protected override void ValidateAccountDate()
        {
            int accountYear, accountMonth;
            // Applies the stocktaking rule to the account date and keeps the returned year and
            // month on the bill.
            BaseData.AccountPeriod.ValidateAccountDateForCheck(this.AccountDate, _db, _dbTransaction, out accountYear, out accountMonth);
            this.AccountYear = accountYear;
            this.AccountMonth = accountMonth;
        }
        /// <summary>
        /// 出库或损益单据反确认明细属性验证
        /// </summary>
        protected override void ValidateDetailInfo_UndoConfirm()
        {
            // On undo only the warehouse of each line is checked; an empty line list throws.
            if (this.BillMaterials.Count > 0)
            {
                foreach (BillMaterial mat in this.BillMaterials)
                {
                    this.ValidateMaterialWarehouse(mat);
                }
            }
            else
            {
                throw new Exception("请设置物料。");
            }
        }
        #endregion
        /// <summary>
        /// 验证是否可删除损益单据
        /// </summary>
        protected override void ValidateDelete()
        {
            //没盘点结果和盘点使用盘点功能的损益单可以不验证
        }

        /// <summary>
        /// 验证明细项仓库
        /// </summary>
        /// <param name="mat"></param>
        protected override void ValidateMaterialWarehouse(BillMaterial mat)
        {
            if (string.IsNullOrEmpty(mat.WHID))
            {
                throw new Exception("第" + mat.ShowOrder + "行物料仓库属性未设置。");
            }
            // With warehouse positions turned off, WHPosID is cleared so the line carries no
            // position.
            if (SysConfig.Parameters.WarehousePositionUsed == 0)
            {
                mat.WHPosID = null;
            }
        }

        #region 验证仓库是否正常
        /// <summary>
        /// 验证仓库，操作其权限
        /// </summary>
        protected override void ValidateWarehouseStateAndRight(bool checkRight)
        {
            if (string.IsNullOrEmpty(this.WHID))
            {
                throw new Exception("仓库属性未设置。");
            }
            // State and rights go through the stocktaking validator only when checkRight is true.
            if (checkRight)
            {
                BaseData.Warehouse.ValidateStateAndRightForCheck(this.WHID, checkRight, _db, _dbTransaction);
            }
        }
        #endregion
    }
}
