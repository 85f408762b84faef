/*
 * Defines the opening-balance receipt bill, an InBill subclass that OriginalFactory.Create builds
 * with the caller's Database and DbTransaction. It fixes the bill type and the code prefix. It
 * books the bill to accounting month 0 of the bill date's year. It refuses to run once the
 * materials system state is 1, makes no account-date check, and rejects only zero line quantities.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using Solvarix.Common;
using System.Data.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
    /// <summary>
    /// 期初入库单
    /// </summary>
    class Original : InBill
    {
        public Original(Database db, DbTransaction dbTransaction)
            : base(db, dbTransaction)
        {

        }

        protected override BillType BillType
        {
            get
            {
                return BillType.Original;
            }
        }

        protected override string BillID
        {
            get
            {
                return "QCRKD";
            }
        }

        /// <summary>
        /// 会计期间为0
        /// </summary>
        protected override int? AccountMonth
        {
            get { return 0; }
        }

        /// <summary>
        /// 取单据的会计年
        /// </summary>
        protected override int? AccountYear
        {
            get { return AccountDate.Year; }
        }

        /// <summary>
        /// The opening receipt can no longer be created or changed once Sys.CurrentState is 1; any
        /// other state lets the operation proceed.
        /// </summary>
        protected override void ValidateSysStatus()
        {
            if (Sys.CurrentState == 1)
            {
                throw new Exception("物资系统已启用，不能进行期初入库相关操作。");
            }
        }

        protected override void ValidateAccountDate()
        {

        }

        protected override void ValidateMasterInfo()
        {
            ValidateBillCode();
            ValidateWarehouseStateAndRight(true);//会计期间是否结账
        }

        public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
        {
            // A zero quantity on any line aborts the bill and reports that line's ShowOrder
            // number; negative quantities are not rejected here.
            if (mat.N1.Value == 0)
            {
                throw new Exception("第" + mat.ShowOrder + "行物料数量不能为0。");
            }
        }
    }

    public class OriginalFactory : InBillFactory
    {
        public override Bill Create(Database db, DbTransaction dbTransaction)
        {
            return new Original(db, dbTransaction);
        }
    }
}
