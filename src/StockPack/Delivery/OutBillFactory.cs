using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    /// <summary>
    /// 出库或损益单据工厂
    /// </summary>
    public abstract class OutBillFactory : BillFactory
    {
        /// <summary>
        /// 创建不同类型的出库或损益单据工厂
        /// </summary>
        protected OutBillFactory() { }
    }

    /// <summary>
    /// 盘点损溢单据工厂
    /// </summary>
    public class CheckFactory : OutBillFactory
    {
        /// <summary>
        /// 创建不同类型的出库或损益单据 
        /// </summary>
        /// <param name="db">DB实例</param>
        /// <param name="dbTransaction"></param>
        /// <returns>Bill抽象类实例</returns>
        public override Bill Create(Database db, DbTransaction dbTransaction)
        {
            // Each call returns a new stocktaking-loss bill bound to the given database and
            // transaction.
            return new Check(db, dbTransaction);
        }
    }
}
