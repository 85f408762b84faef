/*
 * Fixed contract state codes: Approve1–Approve5 are 0–4, then Reject 5, Invalid 6, End 7.
 */
namespace Solvarix.SyncPlant.MIS.Bll.WM.ContractPack
{
    // 合同状态
    public enum ContractState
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
