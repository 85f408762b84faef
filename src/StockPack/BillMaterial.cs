using System;
using System.Data.Common;

using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;

using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.Bll.Frame;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using Solvarix.SyncPlant.MIS.Bll.WM;



namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// 单据保存时的物料行信息。
    /// 最原始保存的传过来的XML，可以保存的物料行所有数据项。
    /// </summary>
    public class BillMaterial
    {
        /// <summary>
        /// 显示的顺序，在保存时通过编辑的Grid自动产生，并检查必须由小到大，按1步进。
        /// </summary>
        public int ShowOrder { get; set; }

     

        /// <summary>
        /// 物料GUID
        /// </summary>
        public string MGuid { get; set; }
        /// <summary>
        /// 物料名称。
        /// </summary>
        internal string MName { get; set; }
        /// <summary>
        /// 物料编码，从中查询在物料主表中的GUID。
        /// </summary>
        internal string MCode { get; set; }
        /// <summary>
        /// 规格。
        /// </summary>
        internal string Specs { get; set; }
        /// <summary>
        /// 材质。
        /// </summary>
        internal string Material { get; set; }
        /// <summary>
        /// 图号。
        /// </summary>
        internal string ImageCode { get; set; }
        internal string Guid { get; set; }
        /// <summary>
        /// A new value is built on every read and is never cached: an uppercase 32-character hex
        /// GUID with no dashes. Reading it twice gives two different values.
        /// </summary>
        internal string GetGuid { get { return System.Guid.NewGuid().ToString("N").ToUpper(); } }
        /// <summary>
        /// 当单据为为已确认时，主单位的单据数量。
        /// </summary>
        public double? N { set; get; }
        /// <summary>
        /// 当单据为为已确认时，主单位的实际结算库存式数量。
        /// </summary>
        internal double? N1 { set; get; }
        /// <summary>
        /// 当单据为为已确认时，主单位的实际物理库存式数量。
        /// </summary>
        internal double? N0 { set; get; }
        /// <summary>
        /// 计价单位和数量的标志位，为 0 时用 数量*单价=金额。为 1 时用 数量+单价*换算率=金额。系统传过来什么就保存什么，它是由物料引用而来，但不保存物料的。
        /// </summary>
        public int? UnitFlag { set; get; }
        /// <summary>
        /// 辅助单位、辅助单价
        /// </summary>
        public double? P { set; get; }
        /// <summary>
        /// Only declared, with no logic attached here; its meaning depends on the code that sets
        /// it.
        /// </summary>
        public double? FM { set; get; }
        /// <summary>
        /// 仓库ID。
        /// </summary>
        public string WHID { get; set; }
        /// <summary>
        /// 库位ID。
        /// </summary>
        public string WHPosID { get; set; }
        /// <summary>
        /// 物料批次。
        /// </summary>
        public string MatBatch { get; set; }
        /// <summary>
        /// 备注。
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 物料的设备GUID。
        /// </summary>
        internal string EquipGuid { get; set; }
        /// <summary>
        /// 设备编码，从中查询在物料主表中的GUID。
        /// </summary>
        internal string EquipCode { get; set; }
        /// <summary>
        /// 设备名称。
        /// </summary>
        internal string EquipName { get; set; }
        /// <summary>
        /// 型号。
        /// </summary>
        internal string EquipModel { get; set; }
        /// <summary>
        /// 分类ID。
        /// </summary>
        internal string MSID { get; set; }
        /// <summary>
        /// 主单位ID，从主单位GUID转换保存。
        /// </summary>
        internal string MainUnit { get; set; }
        /// <summary>
        /// 辅助单位GUID根据需要保存。
        /// </summary>
        internal string AssUnit { get; set; }
        /// <summary>
        /// 税率。直接取物料中的税率。
        /// </summary>
        internal double AddedTax { get; set; }
        /// <summary>
        /// 辅助单位换算率，入库单可以不填，出库单则一定是要填写的，因为它是由用户自己填写的。
        /// </summary>
        internal double? Conv { get; set; }
        /// <summary>
        /// 出入库的单位，从辅助单位大于转换过来，就是辅助单位的ID，这和ERP的单位关系不一样，主要和显示有关。
        /// </summary>
        internal string MUnit { get; set; }
        /// <summary>
        /// 主单位单价
        /// </summary>
        internal double? FP1 { set; get; }
        /// <summary>
        /// 单位计价时的主单价`
        /// </summary>
        internal double? FP0 { set; get; }
        /// <summary>
        /// 主实时单价`
        /// </summary>
        internal double? PP1 { set; get; }
        /// <summary>
        /// 单位计价时的实时单价
        /// </summary>
        internal double? PP0 { set; get; }
        /// <summary>
        /// 含税主单价，含税系统中不保存辅助单位金额、辅助单价、实时辅助单价，当在业务处理中有实时辅助单价的需要时，
        /// 直接推算出。
        /// 含税单价 * 数量 ＝ 含税金额
        /// 不含税单价 * 数量 ＝ 不含税金额
        /// 含税金额 / 不含税金额=税率
        /// </summary>
        internal double? PM { set; get; }
        /// <summary>
        /// 主单位实时单价
        /// </summary>
        internal double? DM { set; get; }
        /// <summary>
        /// 主金额。
        /// </summary>
        internal double? TM { set; get; }
        /// <summary>
        /// 随货同行发票类型。
        /// </summary>
        internal InvoiceKind InvoiceKind { get; set; }
        /// <summary>
        /// 是否有发票。
        /// </summary>
        internal Boolean HasInvoice { get; set; }
        /// <summary>
        /// 入库单的物料明细中指定的发票号，保存在计划明细中，出库完成时生成发票，且扣除物料金额和数量。
        /// </summary>
        public string InvoiceNO { get; set; }

        #region 账页
        /// <summary>
        /// 供应商GUID为在单据保存是传入的，其中入库为供应商，出库为客户，调拨单时入库和出库时均为供应商。
        /// </summary>
        public string SGuid { get; set; }
        /// <summary>
        /// 部门GUID为在单据保存是传入的，其中入库部门为领料部门，入库时为当前登录人所在部门。
        /// </summary>
        public string DeptGuid { get; set; }
        /// <summary>
        /// 部门名称。
        /// </summary>
        public string DeptName { get; set; }


        #endregion


        #region 项目专项
        /// <summary>
        /// 规格型号。
        /// </summary>
        public string SpecID { get; set; }
        /// <summary>
        /// 规格型号。
        /// </summary>
        public string SpecName { get; set; }
        /// <summary>
        /// Only declared, with no logic attached here.
        /// </summary>
        public string Csid { get; set; }
        /// <summary>
        /// 项目GUID。为项目服务。
        /// </summary>
        public string ProjectID { get; set; }
        #endregion


        #region 银行账预算科目使用到的字段
        /// <summary>
        /// 银行账报表类型，从单据保存是传过来，内部不保存物料所属银行账信息。
        /// </summary>
        public string OBID { get; set; }
        /// <summary>
        /// 银行账科目GUID。从单据保存是传过来。
        /// </summary>
        public string OBDID { get; set; }

        /// <summary>
        /// 占用集合中的科目编码。
        /// </summary>
        internal string RubricOBDID { get; set; }
        /// <summary>
        /// 占用银行账中的实际结算库存式主单位主数量。
        /// </summary>
        internal double? RubricN1 { get; set; }
        /// <summary>
        /// 占用银行账中的实际物理库存式主单位主数量。
        /// </summary>
        internal double? RubricN0 { get; set; }
        /// <summary>
        /// 占用银行账中的主单位主金额。
        /// 实际会计科目记账中的金额最后根据调拨方向反方向直接取负值在处理。
        /// </summary>
        internal double? RubricMoney { get; set; }
        /// <summary>
        /// 业务金额，处理中确定，无论入库或调拨还是出库一律保存为正值，配置表里定义了借方和贷方科目，
        /// COUNTMARK是对借贷增减金额的修正，即是否让金额为负。
        ///这样在一张单据中的有全涉及库存增减项目金额和不涉及驻场增减项目金额时不会出现问题。
        /// </summary>
        internal double? OM { set; get; }
        /// <summary>
        /// 银行账作为预算控制的需要按行业主管可能进行配置DIY，需要中间类型记账，也可进行配置，也可直接在界面修改数据，在修改前可以从中自动取数。
        /// 这个数据是用于界面在自动到后台是分离出的直接影响用户修改数据。
        /// </summary>
        internal string BlandDID { get; set; }
        #endregion
    }
}
