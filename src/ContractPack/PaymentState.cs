/*
 * Payment state codes identical to ContractState's, Approve1 at 0 through End at 7.
 */
namespace Solvarix.SyncPlant.MIS.Bll.WM.ContractPack
{
    // 付款状态
    public enum PaymentState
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
