/*
 * Carries one bill's master values, such as code, warehouse, status, account date, state and
 * update stamp, together with its list of detail materials, all as plain settable properties with
 * no validation of their own.
 */
using System;
using System.Collections.Generic;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// 单据的主属性和明细属性
    /// </summary>
    public class BillArg
    {
        /// <summary>
        /// Starts as an empty list, so BillMaterials can be counted or iterated without a null
        /// check unless the setter later replaces it.
        /// </summary>
        private List<BillMaterial> _billMateriels = new List<BillMaterial>();
        public string Guid { get; set; }
        public string BillCode { get; set; }
        /// <summary>
        /// 仓库编号
        /// </summary>
        public string WHID
        {
            get;
            set;
        }
        /// <summary>
        /// 单据状态
        /// </summary>
        public BillFlag BillFlag
        {
            get;
            set;
        }
        /// <summary>
        /// 单据子类型
        /// </summary>
        public string ChildType { get; set; }
        public string SGuid { get; set; }
        public string RequsiteName { get; set; }
        public string Acceptor { get; set; }
        public DateTime AccountDate { get; set; }
        public string InvoiceNO { get; set; }
        public string Remark { get; set; }
        public int? State { get; set; }
        public double? UpdateStamp { get; set; }
        public List<BillMaterial> BillMaterials { get { return _billMateriels; } set { _billMateriels = value; } }
    }
}
