/*
 * Stock-bill enums giving explicit numeric codes for bill types, flags, purchase invoice kinds and
 * column markers.
 */
namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    // 单据类型
    public enum BillType
    {
        // 原始类
        Original = 0,

        // 入库单
        Purchase = 11,
        /// <summary>
        /// Inbound types use odd codes, and OtherIn, MoveIn and CheckFull are each one above their
        /// outbound counterparts.
        /// </summary>
        OtherIn = 31,
        MoveIn = 51,
        CheckFull = 61,

        // 出库单
        Fetch = 20,
        /// <summary>
        /// Outbound types are even multiples of ten, but Original at 0 is even too.
        /// </summary>
        OtherOut = 30,
        MoveOut = 50,
        CheckLose = 60
    }

    // 单据种类
    public enum BillFlag
    {
        Rubric = 0,
        Normal = 1      // 正常单
    }

    /// <summary>
    /// 采购发票类型
    /// </summary>
    public enum InvoiceKind
    {
        /// <summary>
        /// Because codes 0 to 7 are set explicitly, reordering these members leaves their numeric
        /// values unchanged.
        /// </summary>
        EvaluationCurrent = 0,
        ArrivalCurrent = 1,
        PartArrivalCurrent = 2,
        ArrivalAfter = 3,
        EvaluationBefore = 4,
        PartArrivalAfter = 5,
        FullArrivalAfter = 6,
        PartArrivalCurrentMonth = 7,
    }

    // 单据状态（WM_IOBILL.STATE）：确认后为 1
    public enum BillState
    {
        Used = 1
    }

    // 单位标记（UNITFLAG）：1 为主单位，对应 N1 数量列
    public enum BillUnitFlag
    {
        MainUnit = 1
    }

    // 出入库标记（IOFLAG）
    public enum BillIOFlag
    {
        InStock = 1
    }
}
