/*
 * Handles a stock-check inbound bill. It fills each material line's quantities and prices from a
 * data row, confirms the bill by inserting it and entering every line into stock, and can reverse
 * a confirmed bill that it finds through the source-bill id. The base InBill drives the flow and
 * calls these overrides. All database work goes through the Database and DbTransaction given to
 * the constructor, so one transaction covers the bill insert, the stock entries and the material
 * stock-count updates. Undo relies on UndoConfirm_Init to load Guid, warehouse and materials
 * before validation and stock reversal run.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
    internal class Check : InBill
    {
        /// <summary>
        /// The database and transaction are passed to the base and used by every query and stock
        /// call below; nothing here commits or rolls back.
        /// </summary>
        public Check(Database db, DbTransaction dbTransaction)
            : base(db, dbTransaction)
        { 
        }
        
        /// <summary>
        /// Also filters the undo lookup in UndoConfirm_Init, so only bills of this type are found
        /// there.
        /// </summary>
        protected override BillType BillType {
            get { return BillType.CheckFull; }
        }
        protected override string BillID {
            get { return "PYRKD"; }
        }

        /// <summary>
        /// Order matters: the bill is inserted before any line enters stock, and the status is set
        /// to 1 only after every line has been entered, so an exception on any line leaves the
        /// status unset.
        /// </summary>
        public override void Confirm()
        {
            Insert();

            foreach (BillMaterial mat in BillMaterials)
            { 
                Stock.Enter(BillFlag, mat, _db, _dbTransaction);
                // Refreshes the material's stock number after each entry so it reflects the
                // quantity just added.
                Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);
            }

            UpdateBillStatusAndAffirmant(1);
        }

        protected override void ValidateMasterInfo()
        {
            ValidateBillCode();
            ValidateAccountDate();
        }
        /// <summary>
        /// Rejects a bill with no materials; otherwise each line goes through basic and then
        /// further validation, stopping at the first failing line.
        /// </summary>
        public override void ValidateDetailInfo()
        {
            if (BillMaterials.Count > 0)
            {
                foreach (BillMaterial mat in BillMaterials)
                {
                    ValidateMaterialBasic(mat);
                    ValidateMaterialFarther(mat);
                }
            }
            else
            {
                throw new Exception("请选择物料。");
            }
        }
        /// <summary>
        /// Fills the text fields from the row, turning DBNull into an empty string, then derives
        /// quantities and prices in both units. N is in the main unit when UnitFlag is 1 and in the
        /// assistant unit otherwise, where Conv assistant units make one main unit.
        /// </summary>
        public override void GenerateOtherAttributes(BillMaterial mat, DataRow dr,bool isPlanMat)
        {
            mat.MCode = dr["MCODE"].ToString();
            mat.MName = dr["MNAME"].ToString();

            mat.Specs = dr["SPECS"] != System.DBNull.Value ? dr["SPECS"].ToString() : string.Empty;
            mat.Material = dr["MATERIAL"] != System.DBNull.Value ? dr["MATERIAL"].ToString() : string.Empty;

            mat.ImageCode = dr["IMAGECODE"] != System.DBNull.Value ? dr["IMAGECODE"].ToString() : string.Empty;
            mat.EquipGuid = dr["EQUIPGUID"] != System.DBNull.Value ? dr["EQUIPGUID"].ToString() : string.Empty;
            mat.EquipCode = dr["EQUIPCODE"] != System.DBNull.Value ? dr["EQUIPCODE"].ToString() : string.Empty;
            mat.EquipName = dr["EQUIPNAME"] != System.DBNull.Value ? dr["EQUIPNAME"].ToString() : string.Empty;
            mat.EquipModel = dr["EQUIPMODEL"] != System.DBNull.Value ? dr["EQUIPMODEL"].ToString() : string.Empty;
            mat.MSID = dr["MSID"] != System.DBNull.Value ? dr["MSID"].ToString() : string.Empty;
            mat.MainUnit = dr["MAINUNIT"] != System.DBNull.Value ? dr["MAINUNIT"].ToString() : string.Empty;
            mat.AssUnit = dr["ASSUNIT"] != System.DBNull.Value ? dr["ASSUNIT"].ToString() : string.Empty;

            // The main-to-assistant conversion in the main-unit branch runs only when the row
            // supplies both an assistant unit and a rate.
            bool convIsAssigned = (dr["ASSUNIT"]!= System.DBNull.Value && dr["CONV"] != System.DBNull.Value);
            if (dr["CONV"] != System.DBNull.Value)
            {
                mat.Conv = Convert.ToDouble(dr["CONV"]);
            }

            mat.AddedTax = Convert.ToDouble(dr["ADDEDTAX"]);
            // Index 0 is used below as the main-unit price and index 1 as the assistant-unit
            // price.
            List<double?> realPrice = Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Stock.GetMaterialRealPrice(mat.MGuid, mat.WHID, _db, _dbTransaction);
            if (mat.UnitFlag.Value == 1)
            {
                mat.MUnit = dr["MAINUNIT"].ToString();
                mat.N1 = mat.N;
                // A non-zero real price is used as is; a null or zero price falls back to
                // LSTOCKPRI, then to 0.
                if (realPrice[0] != null && realPrice[0] != 0)
                {
                    mat.FP1 = realPrice[0];
                }
                else
                {
                    if (dr["LSTOCKPRI"] != System.DBNull.Value)
                    {
                        mat.FP1 = Convert.ToDouble(dr["LSTOCKPRI"]);
                    }
                    else
                    {
                        mat.FP1 = 0;
                    }
                }
                // Example: N=10, FP1=6 and Conv=12 give FM=60, N0=120 and FP0=0.5.
                mat.FM = BillFrameWork.Round(mat.N1.Value * mat.FP1.Value, 2);

                if (convIsAssigned)
                {
                    mat.N0 = mat.N1 * mat.Conv;
                    mat.FP0 = mat.FP1 / mat.Conv;
                }
            }
            else
            {
                mat.MUnit = dr["ASSUNIT"].ToString();
                mat.N0 = mat.N;
                if (realPrice[1] != null && realPrice[1] != 0)
                {
                    mat.FP0 = realPrice[1];
                }
                else
                {
                    if (dr["LSTOCKPRI"] != System.DBNull.Value)
                    {
                        // LSTOCKPRI is treated as a main-unit price, so it is divided by Conv;
                        // with 6 and 12 the assistant price is 0.5.
                        mat.FP0 = (Convert.ToDouble(dr["LSTOCKPRI"]) / mat.Conv);
                    }
                    else
                    {
                        mat.FP0 = 0;
                    }
                }
                mat.FM = BillFrameWork.Round(mat.N0.Value * mat.FP0.Value, 2);

                // Conv must be non-zero because the main-unit values are derived by dividing by
                // it; for example N0=24 and Conv=12 give N1=2, and FP0=0.5 gives FP1=6.
                if (mat.Conv == 0) { throw new Exception("第" + mat.ShowOrder + "行物料单位换算率不能为0!"); }
                mat.N1 = mat.N0 / mat.Conv;
                mat.FP1 = mat.FP0 * mat.Conv;
            }
            // Plan-priced lines also get plan values: with N1=10, PLANP=5.5 and FM=60, the result
            // is PM=55 and DM=5.
            if (isPlanMat)
            {
                mat.PP1 = Convert.ToDouble(dr["PLANP"]);
                if (convIsAssigned)
                {
                    mat.PP0 = mat.PP1 / mat.Conv;
                }
                mat.PM = BillFrameWork.Round(mat.N1.Value * mat.PP1.Value, 2);
                mat.DM = mat.FM - mat.PM;
            }
        }

        /// <summary>
        /// Requires the source-bill id. After the system-status check it loads the confirmed bill,
        /// and only when a Guid results does it validate, reverse each line's stock entry, refresh
        /// stock numbers and delete the bill.
        /// </summary>
        public override void UndoConfirm()
        {
            if (string.IsNullOrEmpty(OBID))
            {
                throw new Exception("未设置源单属性。");
            }
            ValidateSysStatus();
            UndoConfirm_Init();
            if (!string.IsNullOrEmpty(Guid))
            {
                ValidateUndoConfirm();

                foreach (BillMaterial mat in BillMaterials)
                { 
                    Stock.UndoEnter(BillFlag, mat, _db, _dbTransaction);
                    Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);
                }
                // The bill is deleted only after every line has been reversed.
                Delete();
            }

        }

        /// <summary>
        /// Finds a bill of this type with flag 1 whose detail references OBID, and uses only the
        /// first matching row. With no match nothing is loaded, and the Guid check in UndoConfirm
        /// then skips the undo.
        /// </summary>
        protected override void UndoConfirm_Init()
        {
            string sqlCmdText = "SELECT A.BILLGUID,A.BILLID,B.ACCOUNTDATE,B.BILLFLAG,B.WHID FROM WM_IOBILLDETAIL A "
                              + " INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID "
                              + " WHERE A.OBID="+Solvarix.Common.SqlHelper.Parameter("p1",Solvarix.SyncPlant.Common.SolvarixDB.Business)
                              +" AND B.BILLTYPE=" + Convert.ToInt32(this.BillType) +" AND B.BILLFLAG=1";
            DbCommand sqlCmd = _db.GetSqlStringCommand(sqlCmdText);
            _db.AddInParameter(sqlCmd, "p1", DbType.String, OBID);
            DataTable dt = _db.ExecuteDataSet(sqlCmd, _dbTransaction).Tables[0];

            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                this.Guid = dr["BILLGUID"].ToString();
                this.BillCode = dr["BILLID"].ToString();
                this.AccountDate = Convert.ToDateTime(dr["ACCOUNTDATE"]);
                // Set to Normal to match the BILLFLAG=1 filter instead of being read from the
                // column.
                this.BillFlag = BillFlag.Normal;
                this.WHID = dr["WHID"].ToString();

                UndoConfirm_InitMaterials();
            }
        }

        /// <summary>
        /// Passes false, so only the presence of the warehouse id is checked, not its state or
        /// rights.
        /// </summary>
        protected override void ValidateMasterInfo_UndoConfirm()
        {
            ValidateWarehouseStateAndRight(false);
            ValidateAccountDate();
        }
        /// <summary>
        /// Uses the check-specific period validation and stores the year and month it resolves on
        /// the bill.
        /// </summary>
        protected override void ValidateAccountDate()
        {
            //检查账务期间
            int accountYear;
            int accountMonth;

            Solvarix.SyncPlant.MIS.Bll.WM.BaseData.AccountPeriod.ValidateAccountDateForCheck(
                this.AccountDate, _db, _dbTransaction,
                out accountYear, out accountMonth);

            this.AccountYear = accountYear;
            this.AccountMonth = accountMonth;
        }
        /// <summary>
        /// Builds running totals while walking the lines: one per material, and one per material,
        /// warehouse, position and upper-cased batch, so batches that differ only in case add
        /// together. Each line is validated against totals that include itself and all earlier
        /// lines; two lines of 3 and 4 for the same material check the second against 7.
        /// </summary>
        protected override void ValidateDetailInfo_UndoConfirm()
        {
            if (BillMaterials.Count > 0)
            {
                string key;
                Dictionary<string, double> materialTotalNumber_Warehouse = new Dictionary<string,double>();
                Dictionary<string, double> materielNumber_WarehousePositionAndMatBatch = new Dictionary<string, double>();
                
                foreach (BillMaterial mat in BillMaterials)
                {
                    // Runs first so that a position id cleared here is what goes into the key.
                    ValidateMaterialWarehouse(mat);
                    key = mat.MGuid;
                    if (!materialTotalNumber_Warehouse.ContainsKey(key))
                    {
                        materialTotalNumber_Warehouse.Add(key,mat.N1.Value);
                    }
                    else
                    {
                        materialTotalNumber_Warehouse[key] = materialTotalNumber_Warehouse[key] + mat.N1.Value;
                    }

                    key = mat.MGuid+mat.WHID+mat.WHPosID+mat.MatBatch.ToUpper();
                    if (!materielNumber_WarehousePositionAndMatBatch.ContainsKey(key))
                    {
                        materielNumber_WarehousePositionAndMatBatch.Add(key, mat.N1.Value);
                    }
                    else
                    {
                        materielNumber_WarehousePositionAndMatBatch[key] = materielNumber_WarehousePositionAndMatBatch[key] + mat.N1.Value;
                    }

                    ValidateMaterielNumber_UndoConfirm(mat, materialTotalNumber_Warehouse[mat.MGuid], materielNumber_WarehousePositionAndMatBatch[key]);
                }
            }
            else
            {
                throw new Exception("请设置物料。");
            }
        }
        /// <summary>
        /// Adds no extra checks before Delete in the undo path.
        /// </summary>
        protected override void ValidateDelete()
        { 
        }

        protected override void ValidateWarehouseStateAndRight(bool checkRight)
        {
            if (string.IsNullOrEmpty(WHID))
            {
                throw new Exception("仓库属性未设置。");
            }
            // Warehouse state and rights are checked only when checkRight is true.
            if (checkRight)
            {
                Solvarix.SyncPlant.MIS.Bll.WM.BaseData.Warehouse.ValidateStateAndRightForCheck(WHID, checkRight, _db, _dbTransaction);
            }
        }
        protected override void ValidateMaterialWarehouse(BillMaterial mat)
        {
            if (string.IsNullOrEmpty(mat.WHID))
            {
                throw new Exception("第" + mat.ShowOrder + "行物料仓库属性未设置。");
            }
            // When warehouse positions are switched off, the position id is cleared; string
            // concatenation treats null as empty, so it adds nothing to the undo totals key.
            if (Solvarix.SyncPlant.MIS.Bll.WM.SysConfig.Parameters.WarehousePositionUsed == 0)
            {
                mat.WHPosID = null;
            }
        }

    }
}
