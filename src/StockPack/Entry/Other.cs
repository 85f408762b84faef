/*
 * Implements the "other inbound" bill as an InBill subclass. OtherFactory creates it with the
 * database and transaction that its queries run in. GenerateOtherAttributes fills a BillMaterial
 * from a data row and derives quantities and prices in the main and auxiliary units.
 * ValidateMasterInfo checks the header, and ValidateMaterialNumber is left empty so no stock check
 * is made. AutoCode and GenerateCode first read the AUTOCODE flag of the chosen bill category
 * (ChildType). Only when that flag is not 1 do they fall back to the bill type's own rule, looked
 * up by BillID.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.Bll.Frame;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
    /// <summary>
    /// 其它入库单为模块设计的示例。
    /// </summary>
    internal class Other : InBill
    {
        public Other(Database db, DbTransaction dbTransaction) : base(db, dbTransaction) { }

        protected override BillType BillType
        {
            get { return Solvarix.SyncPlant.MIS.Bll.WM.StockPack.BillType.OtherIn; }
        }

        protected override string BillID
        {
            // Key used to find this bill type's row in WM_BILLTYPE when the category has no coding
            // rule of its own.
            get { return "QTRKD"; }
        }

        /// <summary>
        /// 设置物料字段。
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="dr"></param>
        /// <param name="isPlanMat"></param>
        public override void GenerateOtherAttributes(BillMaterial mat, DataRow dr, bool isPlanMat)
        {
            mat.MCode = dr["MCODE"].ToString();
            mat.MName = dr["MNAME"].ToString();
            // Optional text columns turn DBNull into an empty string, while MCODE and MNAME are
            // read without a null check.
            mat.Specs = (dr["SPECS"] != DBNull.Value) ? dr["SPECS"].ToString() : string.Empty;
            mat.Material = (dr["MATERIAL"] != DBNull.Value) ? dr["MATERIAL"].ToString() : string.Empty;
            mat.ImageCode = (dr["IMAGECODE"] != DBNull.Value) ? dr["IMAGECODE"].ToString() : string.Empty;
            mat.EquipGuid = (dr["EQUIPGUID"] != DBNull.Value) ? dr["EQUIPGUID"].ToString() : string.Empty;
            mat.EquipCode = (dr["EQUIPCODE"] != DBNull.Value) ? dr["EQUIPCODE"].ToString() : string.Empty;
            mat.EquipName = (dr["EQUIPNAME"] != DBNull.Value) ? dr["EQUIPNAME"].ToString() : string.Empty;
            mat.EquipModel = (dr["EQUIPMODEL"] != DBNull.Value) ? dr["EQUIPMODEL"].ToString() : string.Empty;
            mat.MSID = (dr["MSID"] != DBNull.Value) ? dr["MSID"].ToString() : string.Empty;
            mat.MainUnit = (dr["MAINUNIT"] != DBNull.Value) ? dr["MAINUNIT"].ToString() : string.Empty;
            mat.AssUnit = (dr["ASSUNIT"] != DBNull.Value) ? dr["ASSUNIT"].ToString() : string.Empty;
            // The main/auxiliary conversion below runs in the main-unit and plan-price branches
            // only when both an auxiliary unit and a rate exist.
            bool isHaveConvUnit = dr["ASSUNIT"] != DBNull.Value && dr["CONV"] != DBNull.Value;
            if (dr["CONV"] != DBNull.Value)
            {
                mat.Conv = Convert.ToDouble(dr["CONV"]);
            }
            mat.AddedTax = Convert.ToDouble(dr["ADDEDTAX"]);
            Stock.GetMaterialRealPrice(mat.MGuid, mat.WHID, _db, _dbTransaction);
            // When UnitFlag is 1, the entered quantity N and price P are in the main unit and are
            // stored as N1 and FP1.
            if (mat.UnitFlag.Value == 1)
            {//主辅单位结算方式
                mat.MUnit = dr["MAINUNIT"].ToString();
                mat.N1 = mat.N;
                mat.FP1 = mat.P;
                // When there is a nonzero quantity and the amount is present and nonzero, the price is
                // recomputed as amount divided by quantity. For example, FM 100 with N1 4 gives
                // FP1 25.
                if (mat.N1.Value != 0 && (mat.FM != 0 && mat.FM != null))
                {
                    mat.FP1 = mat.FM / mat.N1;
                }
                if (isHaveConvUnit)
                {
                    // For example, N1 4, Conv 12 and FP1 25 give N0 48 and FP0 of about 2.08.
                    mat.N0 = mat.N1 * mat.Conv;
                    mat.FP0 = mat.FP1 / mat.Conv;
                }
            }
            else
            {
                // Otherwise the entry is in the auxiliary unit, so N and P become N0 and FP0, and
                // the main-unit values are derived from them.
                mat.MUnit = dr["ASSUNIT"].ToString();
                mat.N0 = mat.N;
                mat.FP0 = mat.P;
                if (mat.N0.Value != 0 && (mat.FM != 0 && mat.FM != null))
                {
                    mat.FP0 = mat.FM / mat.N0;
                }
                // In this branch the rate is required, whatever isHaveConvUnit says, and the check
                // comes before the division by Conv. For example, N0 48, Conv 12 and FP0 2 give N1
                // 4 and FP1 24.
                if (mat.Conv == 0)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料单位换算率不能为0!");
                }
                mat.N1 = mat.N0 / mat.Conv;
                mat.FP1 = mat.FP0 * mat.Conv;
            }
            if (isPlanMat)
            {
                // Plan values are per main unit. PM is N1 times PP1 rounded to 2 places, and DM is
                // the gap to the actual amount. For example, N1 4, PP1 23.5 and FM 100 give PM 94
                // and DM 6.
                mat.PP1 = Convert.ToDouble(dr["PLANP"]);
                if (isHaveConvUnit)
                {
                    mat.PP0 = mat.PP1 / mat.Conv;
                }
                mat.PM = BillFrameWork.Round(mat.N1.Value * mat.PP1.Value, 2);
                mat.DM = mat.FM - mat.PM;
            }
        }

        /// <summary>
        /// 需要验证的表头信息：单据日期，单据编码，单据类别，仓库权限及状态。
        /// </summary>
        protected override void ValidateMasterInfo()
        {
            // The category is checked first because both coding methods look up WM_OTHERBILLTYPE
            // by ChildType.
            if (string.IsNullOrEmpty(ChildType))
            {
                throw new Exception("请选择单据类别。");
            }

            ValidateBillCode();
            ValidateAccountDate();
            ValidateWarehouseStateAndRight(true);
        }

        /// <summary>
        /// 设置物料数量时需验证数量合法性。
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="enterTotalNumber"></param>
        /// <param name="enterWHTotalNumber"></param>
        public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
            //其它入库单不需验证库存
        }

        /// <summary>
        /// 单据类别自动编码，0不自动编码，其它值为不同的自动规则
        /// </summary>
        /// <returns></returns>
        public override int AutoCode()
        {
            DbCommand cmd;
            DbCommand cmd1;

            cmd1 = _db.GetSqlStringCommand("SELECT AUTOCODE FROM WM_OTHERBILLTYPE WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business));
            _db.AddInParameter(cmd1, "P1", DbType.String, ChildType);
            // A category flag of 1 means it has its own coding rule, and the bill type's flag is
            // not read.
            object autocode = _db.ExecuteScalar(cmd1, _dbTransaction);
            //autocode为1时单据类别规则编码，不读取单据类型规则编码
            if (Convert.ToInt32(autocode) == 1)
            {
                return 1;
            }

            cmd = _db.GetSqlStringCommand("SELECT AUTOCODE FROM WM_BILLTYPE WHERE BILLID=" + SqlHelper.Parameter("P1", SolvarixDB.Business));
            _db.AddInParameter(cmd, "P1", DbType.String, BillID);
            autocode = _db.ExecuteScalar(cmd, _dbTransaction);
            // If no row matches, ExecuteScalar gives null, which is not DBNull, and
            // Convert.ToInt32 turns it into 0. A NULL column value also ends at 0.
            if (autocode != DBNull.Value)
            {
                return Convert.ToInt32(autocode);
            }

            return 0;
        }


        public override string GenerateCode(Database db, DbTransaction dbTrans)
        {
            DbCommand cmd1;
            DbCommand cmd;
            string sql;

            cmd1 = _db.GetSqlStringCommand("SELECT AUTOCODE FROM WM_OTHERBILLTYPE WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business));
            _db.AddInParameter(cmd1, "P1", DbType.String, ChildType);
            object autocode = _db.ExecuteScalar(cmd1, _dbTransaction);
            //autocode为1时单据类别规则编码，不读取单据类型规则编码
            if (Convert.ToInt32(autocode) == 1)
            {
                // Reads the category's prefix, date format, separator and running-number length to
                // build the code's fixed head.
                sql = @"SELECT PREFIX,DATEFORMAT,CONCAT,RUNNINGNOLEN FROM WM_OTHERBILLTYPE WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "p1", DbType.String, ChildType);

                DataSet ds = db.ExecuteDataSet(cmd, dbTrans);
                DataTable dt = ds.Tables[0];
                string prefix = "", dateParKylen = "", concat = "";
                int runLen = 0;
                string imposeBillID = "1";
                if (dt.Rows.Count > 0)
                {
                    prefix = dt.Rows[0]["PREFIX"].ToString();
                    dateParKylen = dt.Rows[0]["DATEFORMAT"].ToString();
                    concat = dt.Rows[0]["CONCAT"].ToString();
                    runLen = Convert.ToInt32(dt.Rows[0]["RUNNINGNOLEN"]);
                    // With a date format, today's date in invariant culture goes between the
                    // prefix and the separator. Without one, PREFIX "QT" and CONCAT "-" give
                    // "QT-".
                    if (dateParKylen != "")
                    {
                        DateTime dt1 = DateTime.Now;
                        dateParKylen = dt1.Date.ToString(dateParKylen, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        prefix = prefix + dateParKylen + concat;//前辍
                    }
                    else
                    {
                        prefix = prefix + concat;
                    }
                }
                else
                {
                    // With no category row, the prefix is empty and runLen stays 0.
                    prefix = "";
                }
                // Candidate codes must start with the head and be exactly head length plus runLen
                // long. They are sorted descending as strings, so the highest number comes first
                // when runs are zero-padded.
                sql = "SELECT BILLID FROM " +
                    "  WM_IOBILL " +
                    "  WHERE BILLID LIKE " + SqlHelper.Parameter("P2", SolvarixDB.Business) +
                    " AND dbo.kylength(BILLID)=" + Convert.ToString(prefix.Length + runLen) +
                    " ORDER BY BILLID " +
                    " DESC";
                cmd = db.GetSqlStringCommand(sql);
                db.AddInParameter(cmd, "P2", DbType.String, prefix + "%");
                ds = db.ExecuteDataSet(cmd, dbTrans);
                dt = ds.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    //代码段监测规则编码
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string strCode = dt.Rows[i][TableField].ToString();
                        strCode = strCode.Substring(strCode.Length - runLen);
                        int intCode = 0;
                        if (int.TryParse(strCode, out intCode))
                        {
                            intCode = Convert.ToInt32(strCode);
                            intCode = intCode + 1;
                            imposeBillID = Convert.ToString(intCode);//存储当前已经使用过的单据号
                            break;
                        }
                    }
                }

                // The incremented number must fit the running length. For example, runLen 3 after
                // 999 gives "1000" and throws.
                if (imposeBillID.Length > runLen)
                {
                    //如果流水号长度不够，则报错提示
                    throw new Exception("设置的流水号长度不足，自动编码失败。");
                }
                // Zero-pads to the running length, so head "QT-", number "42" and runLen 4 give
                // "QT-0042".
                return prefix + imposeBillID.PadLeft(runLen, '0');
            }
            else
            {
                //单据类别无规则，则用自己的单据类别规则
                sql = "SELECT AUTOCODE FROM WM_BILLTYPE WHERE BILLID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
                cmd = _db.GetSqlStringCommand(sql);
                _db.AddInParameter(cmd, "P1", DbType.String, BillID);
                autocode = _db.ExecuteScalar(cmd, _dbTransaction);
                // When the bill type's flag is 1, the base class generates the code. Otherwise the
                // BillCode already on the bill is returned unchanged.
                if (Convert.ToInt32(autocode) == 1)
                {
                    return base.GenerateCode(db, dbTrans);
                }
                else
                {//否则自动编码失败
                    return BillCode;
                }
            }
        }
    }

    public class OtherFactory : InBillFactory
    {
        /// <summary>
        /// Each call builds a new Other bound to the given database and transaction.
        /// </summary>
        public override Bill Create(Database db, DbTransaction dbTransaction)
        {
            return new Other(db, dbTransaction);
        }
    }
}
