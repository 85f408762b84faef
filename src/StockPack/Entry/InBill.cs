/*
 * Posts inbound stock bills: IOFlag is 1, and the subclasses supply the concrete bill. Validation
 * comes first. ValidateDetailInfo checks each line, and ValidateMaterialFarther loads the line's
 * material record. When a line's quantity or amount is missing, ValidateMaterialFarther fills in
 * the derived fields through GenerateOtherAttributes. Confirm then saves the bill and, for each
 * line, enters stock, refreshes the material's stock number and price, and updates the original
 * bill, before setting the status to 1. UndoConfirm validates and initialises first, reverses each
 * line's entry, and resets the status to 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
    abstract class InBill : Bill
    {
        #region 构造函数

        public InBill(Database db, DbTransaction dbTransaction)
            : base(db, dbTransaction)
        {
        }

        #endregion

        #region 虚拟属性

        /// <summary>
        /// 出入库标志 1：入库，2：出库。
        /// </summary>
        protected override int IOFlag
        {
            get { return 1; }
        }

        #endregion

        #region 虚拟方法

        public override void Confirm()
        {
            // An empty Guid marks a bill not yet stored, so it is inserted with its bill code
            // checked. Otherwise the stored bill is updated with the code check switched off.
            if (string.IsNullOrEmpty(Guid))//GUID控制代码生成来源
            {
                NeedCheckBillCode = true;
                Insert();
            }
            else
            {
                NeedCheckBillCode = false;//在编辑界面，需要设置该属性,控制控制代码生成来源
                Update();
            }

            foreach (BillMaterial mat in BillMaterials)
            {
                // Stock is entered before the material's stock number and price are refreshed from
                // the line's main unit price FP1.
                Stock.Enter(this.BillFlag, mat, this._db, _dbTransaction);
                Material.UpdateStockNumberAndPrice(mat.MGuid, _db, _dbTransaction, mat.FP1);
                UpdateOriginalBill(mat);
            }

            // The status goes to 1 only after every line has been posted, all on the same
            // transaction.
            UpdateBillStatusAndAffirmant(1);
        }

        public override void UndoConfirm()
        {
            // The guid, stamp and system status checks, UndoConfirm_Init and ValidateUndoConfirm
            // all run before any line's stock entry is reversed.
            ValidateParemeter_Guid();
            ValidateParemeter_Stamp();
            ValidateSysStatus();

            UndoConfirm_Init();

            ValidateUndoConfirm();

            foreach (BillMaterial mat in BillMaterials)
            {
                Stock.UndoEnter(this.BillFlag, mat, this._db, _dbTransaction);
                // Unlike Confirm, only the stock number is refreshed here, not the price.
                Material.UpdateStockNumber(mat.MGuid, _db, _dbTransaction);

                UpdateOriginalBill_UndoConfirm(mat);
            }

            UpdateBillStatusAndAffirmant(0);

        }

        /// <summary>
        /// 生成物料其他属性。
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="dr"></param>
        /// <param name="isPlanMat"></param>
        public override void GenerateOtherAttributes(BillMaterial mat, DataRow dr, bool isPlanMat)
        {
            //物料档案信息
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

            // CONV is left unchanged when the column is null. isAss is true only when both ASSUNIT
            // and CONV are present.
            if (dr["CONV"] != DBNull.Value)
            {
                mat.Conv = Convert.ToDouble(dr["CONV"]);
            }

            // ADDEDTAX is read without a DBNull check; ValidateMaterialFarther throws on a null
            // ADDEDTAX before it calls this method.
            mat.AddedTax = Convert.ToDouble(dr["ADDEDTAX"]);
            
            //其它业务属性
            bool isAss = (dr["ASSUNIT"] != DBNull.Value && dr["CONV"] != DBNull.Value);

            //表头数量、金额计算
            if (mat.UnitFlag.Value == 1)//主数量主单价
            {
                // UnitFlag 1 means N is in the main unit. Example: N=10, FM=200 gives N1=10 and
                // FP1=20. With Conv=5 it also gives N0=50 and FP0=4. A zero N sets the prices to 0
                // and avoids dividing by zero.
                mat.MUnit = dr["MAINUNIT"].ToString();

                mat.N1 = mat.N;
                if (mat.N1 != 0)
                {
                    mat.FP1 = mat.FM / mat.N1;
                     if (isAss)
                     {
                         mat.N0 = mat.N1 * mat.Conv;
                         mat.FP0 = mat.FP1 / mat.Conv;//暂不考虑换算误差
                     }
                }
                else
                {
                    mat.FP1 = 0;
                    if (isAss)
                    {
                        mat.N0 = 0;
                        mat.FP0 = 0;
                    }
                }
            }
            else//辅助数量辅助单价
            {
                // Any UnitFlag other than 1 treats N as the auxiliary quantity. Example: N=50,
                // FM=200, Conv=5 gives N0=50, FP0=4, N1=10 and FP1=20.
                mat.MUnit = dr["ASSUNIT"].ToString();

                mat.N0 = mat.N;
                if (mat.N0 != 0)
                {
                    mat.FP0 = mat.FM / mat.N0;//暂不考虑换算误差
                    // The zero check comes after FP0 is computed but before the division by Conv.
                    if (mat.Conv == 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料单位换算率不能为0。");
                    }
                    mat.N1 = mat.N0 / mat.Conv;
                    mat.FP1 = mat.FP0 * mat.Conv;
                }
                else
                {
                    mat.N1 = 0;
                    mat.FP0 = 0;
                    mat.FP1 = 0;
                }
            }

            //收货单据，表体还有：PP1（计划单价）,PM（计划金额）,DM（差异金额）
            if (isPlanMat)
            {
                // For plan-priced materials the plan amount is worked out from the main quantity.
                // Example: N1=10 and PLANP=18 give PM=180, so FM=200 gives DM=20.
                mat.PP1 = Convert.ToDouble(dr["PLANP"]);
                
                if (isAss)
                {
                    mat.PP0 = mat.PP1 / mat.Conv;
                }

                mat.PM = BillFrameWork.Round(mat.N1.Value * mat.PP1.Value, 2);
                mat.DM = mat.FM - mat.PM;
            }

            //以下计算与供应商相关。
            mat.TM = BillFrameWork.Round(mat.FM.Value * mat.AddedTax, 2);

        }

        /// <summary>
        /// 验证单据明细信息。
        /// </summary>
        public override void ValidateDetailInfo()
        {
            #region 验证

            // A bill with no lines throws at once.
            if (this.BillMaterials.Count > 0)
            {
                string key;
                Dictionary<string, double> checkMaterialList = new Dictionary<string, double>();
                Dictionary<string, double> checkMaterialWHList = new Dictionary<string, double>();
                foreach (BillMaterial mat in BillMaterials)
                {
                    // ValidateMaterialFarther runs before the totals below read N1.Value. When N1
                    // was null it is filled in there through GenerateOtherAttributes.
                    ValidateMaterialBasic(mat);
                    ValidateMaterialMoney(mat);
                    ValidateMaterialWarehouse(mat);
                    ValidateMaterialFarther(mat);


                    // Running totals are kept per material and per material, warehouse, position
                    // and upper-cased batch. Batches that differ only in letter case therefore add
                    // into one total.
                    if (NeedCheckMatNumber)
                    {
                        if (!checkMaterialList.ContainsKey(mat.MGuid))
                        {
                            checkMaterialList.Add(mat.MGuid, mat.N1.Value);
                        }
                        else
                        {
                            checkMaterialList[mat.MGuid] = checkMaterialList[mat.MGuid] + mat.N1.Value;
                        }

                        key = mat.MGuid + mat.WHID + mat.WHPosID + mat.MatBatch.ToUpper();
                        if (!checkMaterialWHList.ContainsKey(key))
                        {
                            checkMaterialWHList.Add(key, mat.N1.Value);
                        }
                        else
                        {
                            checkMaterialWHList[key] = checkMaterialWHList[key] + mat.N1.Value;
                        }

                        // Each call receives the totals up to and including the current line. Two
                        // lines of the same material with 3 and 4 give 3 on the first call and 7
                        // on the second.
                        ValidateMaterialNumber(mat, checkMaterialList[mat.MGuid], checkMaterialWHList[key]);
                    }

                }
            }
            else
            {
                throw new Exception("请选择物料。");
            }

            #endregion
        }

        #endregion

        #region 保护方法

        /// <summary>
        /// A missing amount throws, as does a negative one; zero is accepted.
        /// </summary>
        protected void ValidateMaterialMoney(BillMaterial mat)
        {
            if (mat.FM == null)
            {
                throw new Exception("第" + mat.ShowOrder + "行物料入库金额未设置。");
            }
            if (mat.FM.Value < 0)
            {
                throw new Exception("第" + mat.ShowOrder + "行物料入库金额必须大于等于0。");
            }
        }

        #endregion

        #region 虚拟方法

        /// <summary>
        /// 验证物料信息。
        /// </summary>
        /// <param name="mat"></param>
        public override void ValidateMaterialFarther(BillMaterial mat)
        {
            // The material is looked up by its guid as a bound parameter, inside the bill's
            // transaction.
            string sql = "SELECT " +
                "MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL," +
                " MSID,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,BATCHFLAG,PRICEPLAN,PLANP,STOPFLAG,LSTOCKPRI " +
                "FROM WM_MATCODE WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);

            DbCommand dbcSelect = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(dbcSelect, "p1", DbType.String, mat.MGuid);

            DataSet ds = _db.ExecuteDataSet(dbcSelect, this._dbTransaction);


            // Only the first matching row is used. No row means the material no longer exists, and
            // that throws.
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];

                #region 物料是否停用验证

                // The checks run in a fixed order, and the first failure throws with the line's
                // ShowOrder: stopped material, missing batch under batch management, missing
                // auxiliary unit or rate, missing tax rate, and finally plan price.
                if (Convert.ToInt32(dr["STOPFLAG"]) == 1)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料已被停用。");
                }

                #endregion

                #region 物料批次管理验证

                if (Convert.ToInt32(dr["BATCHFLAG"]) == 1 && string.IsNullOrEmpty(mat.MatBatch))
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料采用了批次管理，须设置批次。");
                }

                #endregion

                #region 物料单位验证

                // UnitFlag 0 needs a non-empty ASSUNIT and a non-null CONV, because
                // GenerateOtherAttributes divides by Conv on the auxiliary path.
                if (mat.UnitFlag.Value == 0)
                {
                    if (dr["ASSUNIT"] == DBNull.Value || string.IsNullOrEmpty(dr["ASSUNIT"].ToString()) || dr["CONV"] == DBNull.Value)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料未设置辅助单位或换算率。");
                    }
                }

                #endregion

                #region 物料税率问题

                if (dr["ADDEDTAX"] == DBNull.Value)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料未设置税率。");
                }

                #endregion

                #region 物料计划价类问题

                // PRICEPLAN 3 marks a plan-priced material. Such a material needs a PLANP above 0
                // for the PM and DM calculation.
                bool isPlanMat = Convert.ToInt32(dr["PRICEPLAN"]) == 3;
                if (isPlanMat)
                {
                    if (dr["PLANP"] == DBNull.Value)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料未设置计划单价。");
                    }
                    if (Convert.ToDouble(dr["PLANP"]) <= 0)
                    {
                        throw new Exception("第" + mat.ShowOrder + "行物料计划单价必须大于0。");
                    }
                }

                #endregion


                // Derived fields are generated only when the quantity N1 or the amount FM is
                // missing. Lines that already carry both are kept as they are.
                if (mat.N1 == null || mat.FM == null)
                {
                    GenerateOtherAttributes(mat, dr, isPlanMat);
                }
            }
            else
            {
                throw new Exception("第" + mat.ShowOrder + "行物料已不存在。");
            }

        }

        /// <summary>
        /// 验证物料仓库库存。
        /// </summary>
        /// <param name="mat"></param>
        public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
        }

        public override void ValidateMaterielNumber_UndoConfirm(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
        }
        #endregion
    }
}
