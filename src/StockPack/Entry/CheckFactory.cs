/*
 * Gives InBillFactory callers a new Check bound to the supplied database and transaction.
 */
using System.Web;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
    public class CheckFactory : InBillFactory
    {
        public override Bill Create(Database db, DbTransaction dbTransaction)
        {
            return new Check(db, dbTransaction);
        }
    }
}
