/*
 * Implements an outbound stock bill of the other-out type on top of OutBill, running every lookup
 * on the database and transaction handed to the constructor. Master validation requires a child
 * type before the shared code, date and warehouse checks run. GenerateOtherAttributes fills a bill
 * line from a material data row and derives its main-unit and assist-unit quantities, prices and
 * amounts, using the stock's real price when no price is entered. AutoCode and GenerateCode first
 * read the child type's row in WM_OTHERBILLTYPE, and fall back to the bill type's WM_BILLTYPE
 * setting only when that row does not turn auto-coding on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.WorkFlow;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    /// <summary>
    /// 其他出库单
    /// </summary>
    class Other : OutBill
    {
        /// <summary>
        /// The database and transaction become the _db and _dbTransaction used by the queries
        /// below, so the lookups share the caller's transaction.
        /// </summary>
        public Other(Database db, DbTransaction dbTransaction)
            : base(db, dbTransaction)
        { }

        protected override BillType BillType
        {
            get { return BillType.OtherOut; }
        }

        protected override String BillID
        {
            get { return "QTCKD"; }
        }

        /// <summary>
        /// 必填检查
        /// </summary>
        protected override void ValidateMasterInfo()
        {
            // ChildType is checked first because AutoCode and GenerateCode find the
            // WM_OTHERBILLTYPE row by it; an empty value stops validation before the other checks
            // run.
            if (string.IsNullOrEmpty(ChildType))
            {
                throw new Exception("请选择单据类别。");
            }
            this.ValidateBillCode();
            this.ValidateAccountDate();
            this.ValidateWarehouseStateAndRight(true);
        }

        /// <summary>
        /// 生成物料的其他必要信息
        /// </summary>
        /// <param name="dr">查询物料主数据返回的数据行</param>
        public override void GenerateOtherAttributes(BillMaterial mat, DataRow dr, bool isPlanMat)
        {
            mat.MCode = dr["MCODE"].ToString();
            mat.MName = dr["MNAME"].ToString();
            mat.Specs = dr["SPECS"] != DBNull.Value ? dr["SPECS"].ToString() : String.Empty;
            mat.Material = dr["MATERIAL"] != DBNull.Value ? dr["MATERIAL"].ToString() : String.Empty;
            mat.ImageCode = dr["IMAGECODE"] != DBNull.Value ? dr["IMAGECODE"].ToString() : String.Empty;

            mat.EquipGuid = dr["EQUIPGUID"] != DBNull.Value ? dr["EQUIPGUID"].ToString() : String.Empty;
            mat.EquipCode = dr["EQUIPCODE"] != DBNull.Value ? dr["EQUIPCODE"].ToString() : String.Empty;
            mat.EquipName = dr["EQUIPNAME"] != DBNull.Value ? dr["EQUIPNAME"].ToString() : String.Empty;
            mat.EquipModel = dr["EQUIPMODEL"] != DBNull.Value ? dr["EQUIPMODEL"].ToString() : String.Empty;

            mat.MSID = dr["MSID"] != DBNull.Value ? dr["MSID"].ToString() : String.Empty;
            mat.MainUnit = dr["MAINUNIT"] != DBNull.Value ? dr["MAINUNIT"].ToString() : String.Empty;
            mat.AssUnit = dr["ASSUNIT"] != DBNull.Value ? dr["ASSUNIT"].ToString() : String.Empty;

            // An assist unit counts only when both its name and a conversion rate are present; if
            // CONV is NULL, Conv keeps whatever value the line already had.
            Boolean hasAssUnit = (dr["ASSUNIT"] != DBNull.Value && dr["CONV"] != DBNull.Value);
            if (dr["CONV"] != DBNull.Value)
                mat.Conv = Convert.ToDouble(dr["CONV"]);

            mat.AddedTax = Convert.ToDouble(dr["ADDEDTAX"]);

            // The stock's real average price, used when neither an amount nor a price is entered.
            List<double?> realPrice = Stock.GetMaterialRealPrice(mat.MGuid, mat.WHID, _db, _dbTransaction);

            // UnitFlag 1 takes the entered quantity N and price P as main-unit values, with
            // element 0 of realPrice as the fallback price. Example: N=10, no P, realPrice[0]=2.5
            // gives N1=10, FP1=2.5 and FM=25.00.
            if (mat.UnitFlag.Value == 1)
            {
                mat.MUnit = dr["MAINUNIT"].ToString();
                mat.N1 = mat.N;
                // An entered FM of 0, or a zero quantity, keeps this price, because the
                // recomputation below needs both to be nonzero; FM then stays 0.
                mat.FP1 = mat.P ?? realPrice[0];

                // When a nonzero amount FM is entered, the unit price is recomputed as FM / N1,
                // which keeps price times quantity equal to the amount; without an amount, FM is
                // quantity times price rounded to 2 places.
                if (mat.FM == null)
                    mat.FM = BillFrameWork.Round(mat.N1.Value * mat.FP1.Value, 2);
                else if (mat.N1.Value != 0 && mat.FM != 0)
                    mat.FP1 = mat.FM / mat.N1;

                // N0=N1*Conv makes Conv the number of assist units per main unit: with Conv=4 the
                // example gives N0=40 and FP0=0.625, so both units yield the same amount.
                if (hasAssUnit)
                {
                    mat.N0 = mat.N1 * mat.Conv;
                    mat.FP0 = mat.FP1 / mat.Conv;
                }
            }
            else
            {
                // Otherwise the entry is in the assist unit: N0 and FP0 are filled first, with
                // element 1 of realPrice as the fallback price, and the main-unit values are
                // derived from them.
                mat.MUnit = dr["ASSUNIT"].ToString();
                mat.N0 = mat.N;
                mat.FP0 = mat.P ?? realPrice[1];

                if (mat.FM == null)
                    mat.FM = BillFrameWork.Round(mat.N0.Value * mat.FP0.Value, 2);
                else if (mat.N0.Value != 0 && mat.FM != 0)
                    mat.FP0 = mat.FM / mat.N0;

                // Conv is checked on this path because N0 is divided by it next; ShowOrder
                // identifies the row in the message.
                if (mat.Conv == 0)
                    throw new Exception("第" + mat.ShowOrder + "行物料单位换算率不能为0!");

                // Example: N0=40, FP0=0.625 and Conv=4 give N1=10 and FP1=2.5, so N1*FP1 equals
                // N0*FP0.
                mat.N1 = mat.N0 / mat.Conv;
                mat.FP1 = mat.FP0 * mat.Conv;
            }
            // Plan-priced materials also get a plan price, plan amount and difference; e.g. N1=10
            // and PLANP=2 give PM=20.00, and with FM=25 the difference DM is 5. PM uses the
            // main-unit quantity whichever unit was entered.
            if (isPlanMat)
            {
                mat.PP1 = Convert.ToDouble(dr["PLANP"]);
                if (hasAssUnit)
                    mat.PP0 = mat.PP1 / mat.Conv;

                mat.PM = BillFrameWork.Round(mat.N1.Value * mat.PP1.Value, 2);
                mat.DM = mat.FM - mat.PM;
            }
        }

        /// <summary>
        /// 检查物料出入库数量
        /// </summary>
        /// <param name="mat">单据上物料对象</param>
        /// <param name="enterTotalNumber">录入的数量累加值</param>
        /// <param name="enterWHTotalNumber">录入该仓库的数量累加值</param>
        public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
        }

        /// <summary>
        /// Returns 1 when the child type's row enables auto-coding; otherwise returns the
        /// WM_BILLTYPE AUTOCODE for BillID, or 0 when it is NULL or no row exists, since
        /// Convert.ToInt32 of null is 0.
        /// </summary>
        public override int AutoCode()
        {
            // 其他出库单与其他入库单的编号规范相同，但是存储在不同的表，所以要单独实现
            string sql = "SELECT AUTOCODE FROM WM_OTHERBILLTYPE WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
            DbCommand dbCommand = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(dbCommand, "P1", DbType.String, this.ChildType);
            Object auto = _db.ExecuteScalar(dbCommand, _dbTransaction);
            if (Convert.ToInt32(auto) == 1) return 1;

            sql = "SELECT AUTOCODE FROM WM_BILLTYPE WHERE BILLID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
            dbCommand = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(dbCommand, "P1", DbType.String, BillID);

            auto = _db.ExecuteScalar(dbCommand, _dbTransaction);
            if (auto != DBNull.Value)
                return Convert.ToInt32(auto);

            return 0;
        }

        public override string GenerateCode(Database db, DbTransaction dbTrans)
        {
            string sql = "SELECT AUTOCODE FROM WM_OTHERBILLTYPE WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
            DbCommand dbCommand = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(dbCommand, "P1", DbType.String, this.ChildType);
            Object auto = _db.ExecuteScalar(dbCommand, _dbTransaction);
            if (Convert.ToInt32(auto) == 1)
            {
                // The code is PREFIX, then today's date in DATEFORMAT when one is set, then
                // CONCAT, then a running number zero-padded to RUNNINGNOLEN digits.
                sql = "SELECT PREFIX,DATEFORMAT,CONCAT,RUNNINGNOLEN FROM WM_OTHERBILLTYPE WHERE GUID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "p1", DbType.String, this.ChildType);
                DataSet ds = db.ExecuteDataSet(dbCommand, dbTrans);
                DataTable dt = ds.Tables[0];

                string prefix = "", dateFormat = "", concat = "";
                int runningNoLen = 0;
                string value = "1";
                if (dt.Rows.Count > 0)
                {
                    prefix = dt.Rows[0]["PREFIX"].ToString(); //编码前缀
                    dateFormat = dt.Rows[0]["DATEFORMAT"].ToString();
                    concat = dt.Rows[0]["CONCAT"].ToString();
                    runningNoLen = Convert.ToInt32(dt.Rows[0]["RUNNINGNOLEN"]);
                    if (dateFormat != "")
                    {
                        // 把日期部分转换为字符型
                        dateFormat = DateTime.Now.Date.ToString(dateFormat, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                        prefix = prefix + dateFormat + concat;
                    }
                    else
                    {
                        prefix = prefix + concat;
                    }
                }
                else
                {
                    prefix = "";
                }

                // 从出入库单表取出已有编号
                sql = "SELECT BILLID FROM  WM_IOBILL  WHERE BILLID LIKE " + SqlHelper.Parameter("P1", SolvarixDB.Business) + " AND dbo.kylength(BILLID)=" + Convert.ToString(prefix.Length + runningNoLen) + " ORDER BY BILLID  DESC";
                // Only codes that begin with the full prefix and whose dbo.kylength equals the
                // prefix length plus RUNNINGNOLEN are read, in descending order; with equal
                // lengths and zero padding, descending text order is descending numeric order.
                dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "P1", DbType.String, prefix + "%");
                ds = db.ExecuteDataSet(dbCommand, dbTrans);
                dt = ds.Tables[0];

                //取出流水号，生成下一个编号

                if (dt.Rows.Count > 0)
                {
                    // Rows are scanned from the largest down, and the first whose last
                    // RUNNINGNOLEN characters parse as an integer supplies the next number.
                    // Example: prefix "OUT-", length 4, highest "OUT-0007" gives "8" and the code
                    // "OUT-0008"; with no match the code is "OUT-0001".
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string v = dt.Rows[i][this.TableField].ToString();
                        v = v.Substring(v.Length - runningNoLen);
                        int nn = 0;
                        if (int.TryParse(v, out nn))
                        {
                            nn = Convert.ToInt32(v);
                            nn = nn + 1;    //在原来的基数上加1作为新的键值
                            value = Convert.ToString(nn);
                            break;
                        }
                    }
                }

                // 字符串长度
                if (value.Length > runningNoLen)
                {
                    // Raised when the next number has more digits than RUNNINGNOLEN, e.g. "10000"
                    // after "9999" with length 4, because PadLeft never shortens a string.
                    throw new Exception("设置的流水号长度不足，自动编码失败。");
                }
                return prefix + value.PadLeft(runningNoLen, '0');
            }
            else
            {
                // Without child-type auto-coding, the bill type's own setting chooses between the
                // base generator and the code the user entered.
                sql = "SELECT AUTOCODE FROM WM_BILLTYPE WHERE BILLID=" + SqlHelper.Parameter("P1", SolvarixDB.Business);
                dbCommand = _db.GetSqlStringCommand(sql);
                _db.AddInParameter(dbCommand, "P1", DbType.String, this.BillID);
                auto = _db.ExecuteScalar(dbCommand, _dbTransaction);
                if (Convert.ToInt32(auto) == 1)
                {
                    return base.GenerateCode(db, dbTrans);
                }
                else
                {
                    return this.BillCode;
                }
            }
        }
    }
}
