/*
 * Abstract base for factories whose Create method builds a Bill from a given Database and
 * DbTransaction.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    public abstract class BillFactory
    {
        #region 构造函数

        protected BillFactory()
        {
        }

        #endregion

        #region 抽象方法

        public abstract Bill Create(Database db, DbTransaction dbTransaction);

        #endregion
    }
}
