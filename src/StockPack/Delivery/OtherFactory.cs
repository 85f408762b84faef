/*
 * Factory that gives OutBillFactory callers a new Other bill bound to the given database and
 * transaction.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    /// <summary>
    /// 其他出库单
    /// </summary>
    public class OtherFactory : OutBillFactory
    {
        public override Bill Create(Database db, DbTransaction dbTransaction)
        {
            return new Other(db, dbTransaction);
        }

    }
}
