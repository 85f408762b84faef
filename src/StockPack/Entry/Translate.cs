/*
 * Implements the transfer-in bill as an InBill subclass, together with a factory that creates it
 * on a given database and transaction. Confirm inserts the bill, books each material line into
 * stock, refreshes that material's stock number and price, and then sets the bill status to 1.
 * UndoConfirm runs the reverse. It requires OBID, locates the confirmed bill of this type through
 * a detail row carrying that OBID, loads its fields and materials, validates them, reverses each
 * stock entry and deletes the bill. All work runs on the shared _db and _dbTransaction, so the
 * caller decides whether it commits.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using System.Collections.Generic;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
    #region Translate
    /// <summary>
    /// 调拨入库单。
    /// </summary>
    internal class Translate : InBill
    {
        #region 构造函数
        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="db">Database对象。</param>
        /// <param name="dbTransaction">DbTransaction对象。</param>
        public Translate(Database db, DbTransaction dbTransaction)
            :
            base(db, dbTransaction)
        {
        }
        #endregion

        #region Protected
        protected override BillType BillType
        {
            get
            {
                // This value is also written into the SQL of UndoConfirm_Init as an integer to
                // restrict the lookup to bills of this type.
                return BillType.MoveIn;
            }
        }
        protected override string BillID
        {
            get
            {
                return "DBRKD";
            }
        }
        #endregion

        #region Public
        /// <summary>
        /// 确认入库。
        /// </summary>
        public override void Confirm()
        {
            // The bill is inserted before any stock entries are posted, and the status update runs
            // only after every material line has been booked.
            Insert();
            foreach (BillMaterial material in BillMaterials)
            {
                //物料库存表，登账
                Stock.Enter(BillFlag, material, _db, _dbTransaction);
                //更新物料相关信息
                Material.UpdateStockNumberAndPrice(material.MGuid, this._db, this._dbTransaction, material.FP1);
            }
            //确认完毕，更新单据状态和审核人。
            UpdateBillStatusAndAffirmant(1);
        }
        #endregion

        #region 确认入库
        #region 具体确认时的验证
        /// <summary>
        /// The confirm-time master checks cover the bill code, the accounting date and the
        /// warehouse state and rights, with false passed as the warehouse flag.
        /// </summary>
        protected override void ValidateMasterInfo()
        {
            ValidateBillCode();
            ValidateAccountDate();
            ValidateWarehouseStateAndRight(false);
        }
        #endregion
        #endregion

        #region 撤消入库
        #region 具体撤消时的验证
        #region 撤消时的验证
        public override void UndoConfirm()
        {
            //判断是否设置了源单
            if (string.IsNullOrEmpty(OBID))
            {
                throw new Exception("未设置源单属性。");
            }
            //验证系统状态
            ValidateSysStatus();
            //初始化撤消入库。
            UndoConfirm_Init();
            // Validation has to follow UndoConfirm_Init, because it works on the Guid,
            // AccountDate, WHID and BillMaterials loaded there.
            ValidateUndoConfirm();
            foreach (BillMaterial material in BillMaterials)
            {
                Stock.UndoEnter(BillFlag, material, _db, _dbTransaction);
                // Unlike Confirm, only the stock number is refreshed here; the price update is not
                // repeated.
                Material.UpdateStockNumber(material.MGuid, _db, _dbTransaction);
            }
            // The bill is deleted only after every material's stock entry has been reversed.
            Delete();
        }
        #endregion

        /// <summary>
        /// 撤消入库前初始化。
        /// </summary>
        protected override void UndoConfirm_Init()
        {
            // The query finds confirmed (BILLFLAG=1) bills of this BillType through any detail row
            // whose OBID matches. Only the first returned row is used.
            string strSql = "SELECT A.BILLGUID,A.BILLID,B.ACCOUNTDATE,B.BILLFLAG,B.WHID FROM WM_IOBILLDETAIL A " +
                            " INNER JOIN WM_IOBILL B ON A.BILLGUID=B.GUID " +
                            " WHERE A.OBID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " AND B.BILLTYPE=" + Convert.ToInt32(BillType) +
                            " AND B.BILLFLAG=1";
            DbCommand dbCommand = _db.GetSqlStringCommand(strSql);
            _db.AddInParameter(dbCommand, "p1", DbType.String, OBID);
            DataTable table = _db.ExecuteDataSet(dbCommand, _dbTransaction).Tables[0];
            if (table.Rows.Count > 0)
            {
                DataRow row = table.Rows[0];
                Guid = row["BILLGUID"].ToString();
                BillCode = row["BILLID"].ToString();
                AccountDate = Convert.ToDateTime(row["ACCOUNTDATE"]);
                // BillFlag is set to Normal directly, even though the query selects B.BILLFLAG.
                BillFlag = BillFlag.Normal;
                WHID = row["WHID"].ToString();
            }
            else
            {
                throw new Exception("未找到对应的调拨入库单。");
            }
            // Materials are loaded after Guid is assigned, since they belong to the bill found
            // above.
            UndoConfirm_InitMaterials();
        }

        protected override void ValidateMasterInfo_UndoConfirm()
        {
            ValidateWarehouseStateAndRight(false);
            ValidateAccountDate();
        }
        /// <summary>
        /// Three running totals are kept: quantity N1 per material, money FM per material and
        /// warehouse, and N1 per material, warehouse, position and upper-cased batch. Each check
        /// receives the totals accumulated so far, including the current line. Example: two lines
        /// for the same material with N1 5 and 3 pass 5 and then 8.
        /// </summary>
        protected override void ValidateDetailInfo_UndoConfirm()
        {
            string rtn;
            string whKey;
            Dictionary<string, double> dic1 = new Dictionary<string, double>();
            Dictionary<string, double> dic2 = new Dictionary<string, double>();
            Dictionary<string, double> dic3 = new Dictionary<string, double>();
            if (BillMaterials.Count > 0)
            {
                foreach (BillMaterial material in BillMaterials)
                {
                    ValidateMaterialWarehouse(material);
                    if (!dic1.ContainsKey(material.MGuid))
                    {
                        dic1.Add(material.MGuid, material.N1.Value);
                    }
                    else
                    {
                        dic1[material.MGuid] += material.N1.Value;
                    }
                    whKey = material.MGuid + material.WHID;
                    if (!dic3.ContainsKey(whKey))
                    {
                        dic3.Add(whKey, material.FM.Value);
                    }
                    else
                    {
                        dic3[whKey] += material.FM.Value;
                    }
                    // The batch is upper-cased, so batches that differ only in letter case share
                    // one total.
                    rtn = material.MGuid + material.WHID + material.WHPosID + material.MatBatch.ToUpper();
                    if (!dic2.ContainsKey(rtn))
                    {
                        dic2.Add(rtn, material.N1.Value);
                    }
                    else
                    {
                        dic2[rtn] += material.N1.Value;
                    }
                    ValidateMaterielNumber_UndoConfirm(material, dic1[material.MGuid], dic2[rtn]);
                    ValidateMaterialMoney(material, dic3[whKey]);
                }
            }
            else
            {
                // An undo with no material lines is rejected before any stock is touched.
                throw new Exception("请设置物料。");
            }
        }
        protected override void ValidateDelete()
        {
        }
        #endregion

        #endregion
    }
    #endregion

    #region TranslateFactory
    /// <summary>
    /// 调拨入库数据操作实例。
    /// </summary>
    public class TranslateFactory : InBillFactory
    {
        /// <summary>
        /// 获得Translate实例。
        /// </summary>
        /// <param name="db">Database对象。</param>
        /// <param name="dbTransaction">DbTransaction对象。</param>
        /// <returns>返回Translate实例。</returns>
        public override Bill Create(Database db, System.Data.Common.DbTransaction dbTransaction)
        {
            // Each call returns a new Translate bound to the caller's database and transaction.
            return new Translate(db, dbTransaction);
        }
    }
    #endregion
}
