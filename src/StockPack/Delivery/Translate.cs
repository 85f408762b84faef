/*
 * Implements the transfer-out delivery bill on top of OutBill, working on the caller's database
 * and transaction. Confirm inserts the bill, then posts a stock delivery for each material and
 * refreshes that material's stock number, before setting the bill status and adjusting stock
 * money. ValidateDetailInfo checks each row and, when quantity checks are on, keeps running totals
 * per material, per material and warehouse, and per material, warehouse, position and batch, which
 * it passes to the base checks. UndoConfirm finds the confirmed bill from its source ID, reloads
 * it, validates it, reverses each material's delivery and then deletes the bill.
 */
using System;
using System.Collections.Generic;
using Solvarix.SyncPlant.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using Solvarix.Common;
using BaseData = Solvarix.SyncPlant.MIS.Bll.WM.BaseData;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    class Translate : OutBill
    {
        public Translate(Database db, DbTransaction dbTransaction)
            : base(db, dbTransaction)
        {
        }

        protected override BillType BillType
        {
            get { return BillType.MoveOut; }
        }

        protected override string BillID
        {
            get { return "DBCKD"; }
        }

        /// <summary>
        /// Insert runs before any stock is moved, and each material's stock number is refreshed
        /// right after its own Stock.Delivery call. The status is set to 1 and stock money is
        /// adjusted only after every material has been posted.
        /// </summary>
        public override void Confirm()
        {
            Insert();

            foreach (BillMaterial mat in BillMaterials)
            {
                Stock.Delivery(BillType, BillFlag, mat, _db, _dbTransaction);
                BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);
            }

            UpdateBillStatusAndAffirmant(1);
            AdjustStockMoney();
        }

        /// <summary>
        /// Master validation for this bill checks only the bill code and the account date.
        /// </summary>
        protected override void ValidateMasterInfo()
        {
            ValidateBillCode();
            ValidateAccountDate();
        }

        public override void ValidateDetailInfo()
        {
            // An empty material list is rejected with a "please select materials" error rather
            // than passing with nothing to check.
            if (BillMaterials.Count > 0)
            {
                string matBatchFlagKey;
                string matKey;
                string matWarehouseKey;

                // The dictionaries are keyed by the material GUID (quantity), by
                // material+warehouse+position+batch (quantity) and by material+warehouse (money).
                // Each key is a plain string concatenation of those fields.
                Dictionary<string, double> dicMatNumberFlag = new Dictionary<string, double>();
                Dictionary<string, double> dicMatNumberWHFlag = new Dictionary<string, double>();
                Dictionary<string, double> dicMatMoneyWHFlag = new Dictionary<string, double>();

                foreach (BillMaterial mat in BillMaterials)
                {
                    ValidateMaterialBasic(mat);
                    ValidateMaterielMoney(mat);
                    ValidateMaterialFarther(mat);

                    // The three totals are built only when NeedCheckMatNumber is set. Otherwise
                    // only the per-row checks above run.
                    if (NeedCheckMatNumber)  //如果需要验证物料数量信息
                    {
                        #region 计算材料大类中的物料总数量

                        if (!dicMatNumberFlag.ContainsKey(mat.MGuid))
                        {
                            dicMatNumberFlag.Add(mat.MGuid, (double)mat.N1);
                        }
                        else
                        {
                            dicMatNumberFlag[mat.MGuid] = dicMatNumberFlag[mat.MGuid] + (double)mat.N1;
                        }

                        #endregion

                        #region 计算材料大类+仓库中的物料总金额

                        matWarehouseKey = mat.MGuid + mat.WHID;
                        if (!dicMatMoneyWHFlag.ContainsKey(matWarehouseKey))
                        {
                            dicMatMoneyWHFlag.Add(matWarehouseKey, (double)mat.FM);
                        }
                        else
                        {
                            dicMatMoneyWHFlag[matWarehouseKey] = dicMatMoneyWHFlag[matWarehouseKey] + (double)mat.FM;
                        }

                        #endregion

                        #region 计算材料大类+仓库+库位+批次的物料总数量

                        // Upper-casing the batch makes batch codes that differ only in letter case
                        // add into the same total.
                        matBatchFlagKey = mat.MGuid + mat.WHID + mat.WHPosID + mat.MatBatch.ToUpper();
                        if (!dicMatNumberWHFlag.ContainsKey(matBatchFlagKey))
                        {
                            dicMatNumberWHFlag.Add(matBatchFlagKey, (double)mat.N1);
                        }
                        else
                        {
                            dicMatNumberWHFlag[matBatchFlagKey] = dicMatNumberWHFlag[matBatchFlagKey] + (double)mat.N1;
                        }

                        #endregion

                        // The totals passed are running sums up to and including this row, not
                        // final sums. For example, two rows of one material with N1 of 3 and 4
                        // pass 3 on the first call and 7 on the second.
                        ValidateMaterialNumber(mat, dicMatNumberFlag[mat.MGuid], dicMatNumberWHFlag[matBatchFlagKey]);
                        ValidateMaterialMoney(mat, dicMatMoneyWHFlag[matWarehouseKey]);
                    }
                }
            }
            else
                throw new Exception("请选择物料。");
        }

        /// <summary>
        /// Checks run in this order: quantity N must be above 0, money FM must be set, then FM must
        /// be above 0. Each error message names the row by its ShowOrder.
        /// </summary>
        protected void ValidateMaterielMoney(BillMaterial mat)
        {
            if ((double)mat.N <= 0)
                throw new Exception("第" + mat.ShowOrder + "行物料调拨数量必须大于0。");
            if (mat.FM == null)
                throw new Exception("第" + mat.ShowOrder + "行物料调拨金额未设置。");
            if ((double)mat.FM <= 0)
                throw new Exception("第" + mat.ShowOrder + "行物料调拨金额必须大于0。");
        }

        /// <summary>
        /// Fills the display fields from a material data row, turning null text columns into empty
        /// strings. It then derives the main-unit values (N1, FP1) and the ASSUNIT-side values (N0,
        /// FP0) from the entered quantity N and money FM. For plan materials it also sets the plan
        /// price, the plan money PM and the difference DM.
        /// </summary>
        public override void GenerateOtherAttributes(BillMaterial mat, DataRow dr, bool isPlanMat)
        {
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
            mat.AddedTax = Convert.ToDouble(dr["ADDEDTAX"]);

            // The ASSUNIT-side values need both that unit and a CONV factor. Without both, the
            // main-unit branch leaves N0 and FP0 unset.
            bool usedAssUnit = dr["ASSUNIT"] != DBNull.Value && dr["CONV"] != DBNull.Value;

            if (dr["CONV"] != DBNull.Value)
                mat.Conv = Convert.ToDouble(dr["CONV"]);

            // With UnitFlag 1, N is taken in the main unit. For example, N 10, FM 200 and Conv 12
            // give FP1 20, N0 120 and FP0 about 1.667.
            if (mat.UnitFlag.Value == 1)
            {
                mat.MUnit = dr["MAINUNIT"].ToString();
                mat.N1 = mat.N;
                mat.FP1 = mat.FM / mat.N1;

                if (usedAssUnit)
                {
                    mat.N0 = mat.N1 * mat.Conv;
                    mat.FP0 = mat.FP1 / mat.Conv;
                }
            }
            else
            {
                // Otherwise N is taken in the ASSUNIT unit. For example, N 120, FM 200 and Conv 12
                // give FP0 about 1.667, N1 10 and FP1 20.
                mat.MUnit = dr["ASSUNIT"].ToString();
                mat.N0 = mat.N;
                mat.FP0 = mat.FM / mat.N0;
                mat.N1 = mat.N0 / mat.Conv;
                mat.FP1 = mat.FP0 * mat.Conv;
            }

            if (isPlanMat)
            {
                mat.PP1 = Convert.ToDouble(dr["PLANP"]);
                if (usedAssUnit)
                    mat.PP0 = mat.PP1 / mat.Conv;
                // Plan money is N1 times PLANP, rounded to 2 places, and DM is the entered money
                // minus plan money. For example, N1 10 and PLANP 18.5 give PM 185, and with FM
                // 200, DM is 15.
                mat.PM = BillFrameWork.Round((double)mat.N1 * (double)mat.PP1, 2);
                mat.DM = mat.FM - mat.PM;
            }
        }

        //验证物料数量（计划内领用、计划外领用时验证），当存在有多张单据同步操作某物料时，为真实数据（避免提交时存在其它单据变更数据，出现数量为负数的问题）
        public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
            // 在领料处理界面已验证，此不需验证
        }

        /// <summary>
        /// OBID is required. UndoConfirm_Init loads the stored bill and its materials before
        /// ValidateUndoConfirm runs, and Delete runs only after every material's delivery has been
        /// undone and its stock number refreshed.
        /// </summary>
        public override void UndoConfirm()
        {
            if (string.IsNullOrEmpty(OBID))
                throw new Exception("未设置源单属性。");

            ValidateSysStatus();

            UndoConfirm_Init();

            ValidateUndoConfirm();

            //撤消时入库与调出库（调出库存储过程内执行了撤消调出入库操作）
            foreach (BillMaterial mat in BillMaterials)
            {
                //调出库，源单批次为标识批次时生成调拨入库单
                Stock.UndoDelivery(BillFlag, mat, _db, _dbTransaction);
                BaseData.Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);//维护物料的库存数量
            }

            //删除单据
            Delete();
        }

        protected override void UndoConfirm_Init()
        {
            // Finds the bill through detail rows whose OBID matches, limited to this bill type and
            // BILLFLAG 1. The master fields are read only from the first row returned.
            string sql = @"SELECT A.BILLGUID,A.BILLID,B.ACCOUNTDATE,B.BILLFLAG,B.WHID FROM WM_IOBILLDETAIL A "
                       + " INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID "
                       + " WHERE A.OBID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND B.BILLTYPE=" + (int)BillType
                       + " AND B.BILLFLAG=1";
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, OBID);

            DataTable dt = _db.ExecuteDataSet(cmd, _dbTransaction).Tables[0];

            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];

                Guid = dr["BILLGUID"].ToString();
                BillCode = dr["BILLID"].ToString();
                AccountDate = Convert.ToDateTime(dr["ACCOUNTDATE"]);
                // BillFlag is set to Normal here instead of being read from the BILLFLAG column,
                // which the query already limits to 1.
                BillFlag = BillFlag.Normal;
                WHID = dr["WHID"].ToString();
            }
            else
                throw new Exception("未找到对应的调拨出库单。");

            // Materials are loaded only after Guid and the other master fields have been set from
            // the query.
            UndoConfirm_InitMaterials();
        }

        protected override void ValidateMasterInfo_UndoConfirm()
        {
            //校验调拨出库库房的出库权限
            ValidateWarehouseStateAndRight(false);
            //校验库存账日期锁定的情况（最近会计日）
            ValidateAccountDate();
        }

        protected override void ValidateDelete()
        {
            // 此单据没有校验登记状态的必要
        }
    }
}
