/*
 * Abstract factory base grouping the factories that create inbound bills.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
    public abstract class InBillFactory : BillFactory
    {
        #region 构造函数

        protected InBillFactory()
        {
        }

        #endregion
    }
}
