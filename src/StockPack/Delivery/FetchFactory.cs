/*
 * Builds Fetch bills for the OutBill factory. Each Create call returns a new Fetch bound to the
 * given database and transaction.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    public class FetchFactory : OutBillFactory
    {
        public override Bill Create(Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbTransaction dbTransaction)
        {
            return new Fetch(db, dbTransaction);
        }
    }
}
