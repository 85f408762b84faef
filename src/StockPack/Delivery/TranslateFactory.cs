/*
 * Builds a Translate bill on the given database and transaction for code that works through
 * OutBillFactory.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Delivery
{
    public class TranslateFactory : OutBillFactory
    {
        public override Bill Create(Database db, DbTransaction dbTransaction)
        {
            return new Translate(db, dbTransaction);
        }
    }
}
