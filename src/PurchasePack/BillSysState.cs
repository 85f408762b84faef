/*
 * Delivery bill state codes numbered exactly like ContractState and PaymentState, from 0 to 7.
 */
namespace Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack
{
    // 交货单状态
    public enum BillSysState
    {
        Approve1 = 0,
        Approve2 = 1,
        Approve3 = 2,
        Approve4 = 3,
        Approve5 = 4,
        Reject = 5,
        Invalid = 6,
        End = 7
    }

}
