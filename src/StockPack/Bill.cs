/*
 * Stores, edits, deletes and searches stock in/out bills, each made of a master row in WM_IOBILL
 * and detail rows in WM_IOBILLDETAIL, using one Enterprise Library Database and an optional
 * transaction passed in by the caller. Insert, Update and Delete each run their validation chain
 * first, then write the master row, then the detail rows, and then recompute the bill total from
 * the detail rows. Subclasses supply the bill type, the in/out flag and the confirm, undo and
 * per-material checks. The undo-confirm helpers reload a stored bill and its materials into this
 * object and check that no later document depends on them. UpdateStamp acts as an optimistic
 * concurrency token that every write refreshes and that update and undo compare with the stored
 * value. The static Query and QueryDetail methods build filtered searches across warehouses from
 * an XML request and run outside any transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;

using Solvarix.SyncPlant.Common;
using Solvarix.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.SysConfig;
using Solvarix.SyncPlant.MIS.Bll.WM.BaseData;
using System.Xml;


namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// 出入库单
    /// </summary>
    public abstract class Bill : SysConfig.BillType
    {
        /// <summary>
        /// Every instance command runs on this database, together with _dbTransaction; the static
        /// Query and QueryDetail methods create their own Database instead and do not use it.
        /// </summary>
        protected Database _db;
        /// <summary>
        /// Passed to every ExecuteNonQuery, ExecuteDataSet and ExecuteScalar call here, so master
        /// and detail writes share the caller's unit of work; nothing in this class commits or
        /// rolls it back.
        /// </summary>
        protected DbTransaction _dbTransaction;
        private string _BillCode;
        /// <summary>
        /// Starts as an empty list, so Insert and Update can loop over it without a null check
        /// unless a caller assigns null through BillMaterials.
        /// </summary>
        private List<BillMaterial> _billMaterials = new List<BillMaterial>();

        /// <summary>
        /// Only stores the connection objects; no state is read from the database until a
        /// validation, write or load method is called.
        /// </summary>
        public Bill(Database db, DbTransaction dbTransaction)
        {
            _db = db;
            _dbTransaction = dbTransaction;
        }

        /// <summary>
        /// 是否要检查物料数量
        /// </summary>
        public bool NeedCheckMatNumber { get; set; }
        /// <summary>
        /// 是否要检查单据编号重复
        /// </summary>
        public bool NeedCheckBillCode { get; set; }

        /// <summary>
        /// 保存各类单据的表
        /// </summary>
        protected override string TypeTable
        {
            // Table name handed to the inherited BillType members; the same table is hard-coded in
            // every SQL string below, so the two have to name the same table.
            get { return "WM_IOBILL"; }
        }

        /// <summary>
        /// 通用字段
        /// </summary>
        protected override string TableField
        {
            // Column name handed to the inherited BillType members; it matches the BILLID column
            // that holds BillCode in the SQL below.
            get { return "BILLID"; }
        }

        /// <summary>
        /// 单据Guid
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// 单号
        /// </summary>
        public virtual string BillCode
        {
            get
            {
                // Lazy numbering: a code is produced only when none has been set and the inherited
                // AutoCode() returns 1; for any other AutoCode result an empty code is returned
                // unchanged, and nothing is cached.
                if (string.IsNullOrEmpty(_BillCode))
                {
                    // 判断是否自动产生
                    int autoCode = this.AutoCode();
                    if (autoCode == 1)
                    {
                        // The generated code is cached in _BillCode, so the master insert, every
                        // detail row and ValidateBillCode all read the same number within one save
                        // instead of generating a fresh one on each read.
                        _BillCode = this.GenerateCode(_db, _dbTransaction);
                        return _BillCode;
                    }
                    else
                    {
                        return _BillCode;
                    }
                }
                return _BillCode;
            }
            // Assigning a non-empty value skips generation entirely, and ValidateRecordStatus and
            // UndoConfirm_Init use this to restore the stored code; assigning null or empty lets
            // the next read generate a new one.
            set { _BillCode = value; }
        }

        /// <summary>
        /// 子类别Guid。
        /// </summary>
        public string ChildType { get; set; }

        /// <summary>
        /// 会计年。
        /// </summary>
        protected virtual int? AccountYear { get; set; }

        /// <summary>
        /// 会计月
        /// </summary>
        protected virtual int? AccountMonth { get; set; }

        /// <summary>
        /// 业务日期
        /// </summary>
        public DateTime AccountDate { get; set; }

        /// <summary>
        /// 表示从此单据中出来的物料是否需要详细出库信息
        /// False表示还需要最详细的描述 True表示不再需要描述
        /// </summary>
        public BillFlag BillFlag { get; set; }

        /// <summary>
        /// 仓库。
        /// </summary>
        public string WHID { get; set; }

        /// <summary>
        /// 发票号。
        /// </summary>
        public string InvoiceNO { get; set; }

        /// <summary>
        /// SGuid
        /// </summary>
        public string SGuid { get; set; }

        /// <summary>
        /// 供应商合同相关联
        /// </summary>
        public string OBID { get; set; }

        /// <summary>
        /// 合计金额。
        /// </summary>
        protected double? SumMoney { get; set; }

        /// <summary>
        /// 单据状态。
        /// </summary>
        public int? State { get; set; }

        /// <summary>
        /// 操作员Guid
        /// </summary>
        protected string CreatorGuid
        {
            // Read from Login each time the property is accessed, so the insert records whoever is
            // logged in at the moment the command is built.
            get { return Login.UserGuid; }
        }

        /// <summary>
        /// 操作员工号
        /// </summary>
        protected string CreatorID
        {
            get { return Login.Username; }
        }

        /// <summary>
        /// 操作员姓名
        /// </summary>
        protected string CreatorName
        {
            get { return Login.PersonName; }
        }

        /// <summary>
        /// 操作日期。
        /// </summary>
        protected DateTime CreateDate
        {
            // Evaluated on every read, so each access returns the current clock time;
            // InsertBillMasterInfo reads it exactly once, when it adds the CREATEDATE parameter.
            get { return DateTime.Now; }
        }

        /// <summary>
        /// 需用部门的名称
        /// </summary>
        public string RequsiteName { get; set; }

        #region FlowHelper

        /// <summary>
        /// 经办人
        /// </summary>
        public string Acceptor { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 更新校验
        /// </summary>
        public double? UpdateStamp { get; set; }

        #endregion

        /// <summary>
        /// 本单据下的物料集合。
        /// </summary>
        public List<BillMaterial> BillMaterials
        {
            // Insert and Update write exactly this list as detail rows, and
            // UndoConfirm_InitMaterials appends to it.
            get { return _billMaterials; }
            // Replacing the list replaces what the next Insert or Update writes; a null list would
            // make InsertBillDetailInfo and the undo-confirm checks throw.
            set { _billMaterials = value; }
        }

        /// <summary>
        /// 插入
        /// </summary>
        public void Insert()
        {
            // The order matters: validation runs before any write, the master insert assigns the
            // Guid that every detail row uses as BILLGUID, and the total can only be computed once
            // the detail rows exist.
            ValidateInsert();
            InsertBillMasterInfo();
            InsertBillDetailInfo();
            UpdateBillSumMoney();
        }

        /// <summary>
        /// 插入单据基本信息
        /// </summary>
        protected void InsertBillMasterInfo()
        {
            // Each placeholder comes from SqlHelper.Parameter for the Business database, and its
            // name must match an AddInParameter name below; the column list and the placeholder
            // list must keep the same order.
            string sql = @"INSERT INTO WM_IOBILL
            (GUID,BILLID,BILLTYPE,CHILDTYPE,ACCOUNTYEAR,ACCOUNTMONTH,ACCOUNTDATE,BILLFLAG,IOFLAG,WHID
            ,INVOICENO,SGUID,STATE,CREATORGUID,CREATORID,CREATORNAME,CREATEDATE,REMARK,UPDATESTAMP,REQUSITENAME,ACCEPTOR)
            VALUES
            ("
            + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("BILLTYPE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("CHILDTYPE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("IOFLAG", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("WHID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("INVOICENO", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("STATE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("CREATORID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("CREATORNAME", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("CREATEDATE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("REQUSITENAME", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("ACCEPTOR", SolvarixDB.Business) + ")";
            DbCommand cmd = _db.GetSqlStringCommand(sql);


            // A fresh 32-character uppercase hex GUID without hyphens ("N" format) is assigned on
            // every insert and overwrites any Guid already set, so after Insert the object refers
            // to the newly written row.
            Guid = System.Guid.NewGuid().ToString("N").ToUpper();
            _db.AddInParameter(cmd, "GUID", DbType.String, Guid);
            // Reading BillCode here can trigger automatic numbering; the cached result is reused
            // by the detail rows.
            _db.AddInParameter(cmd, "BILLID", DbType.String, BillCode);
            _db.AddInParameter(cmd, "BILLTYPE", DbType.Int32, Convert.ToInt32(BillType));
            _db.AddInParameter(cmd, "CHILDTYPE", DbType.String, ChildType);
            // AccountYear and AccountMonth are nullable; among the shown code only
            // ValidateAccountDate fills them, so the row stores whatever they hold when the insert
            // runs, null included.
            _db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.Int32, AccountYear);
            _db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.Int32, AccountMonth);
            _db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, AccountDate);
            _db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, Convert.ToInt32(BillFlag));
            // IOFlag comes from the abstract subclass property, which separates in and out bills
            // sharing this table; Find filters on the same value.
            _db.AddInParameter(cmd, "IOFLAG", DbType.Int32, IOFlag);
            _db.AddInParameter(cmd, "WHID", DbType.String, WHID);
            _db.AddInParameter(cmd, "INVOICENO", DbType.String, InvoiceNO);
            _db.AddInParameter(cmd, "SGUID", DbType.String, SGuid);
            // State must be set before Insert, because State.Value throws
            // InvalidOperationException when it is null.
            _db.AddInParameter(cmd, "STATE", DbType.Int32, State.Value);
            _db.AddInParameter(cmd, "CREATORGUID", DbType.String, CreatorGuid);
            _db.AddInParameter(cmd, "CREATORID", DbType.String, CreatorID);
            _db.AddInParameter(cmd, "CREATORNAME", DbType.String, CreatorName);
            _db.AddInParameter(cmd, "CREATEDATE", DbType.DateTime, CreateDate);
            _db.AddInParameter(cmd, "REMARK", DbType.String, Remark);
            _db.AddInParameter(cmd, "REQUSITENAME", DbType.String, RequsiteName);
            _db.AddInParameter(cmd, "ACCEPTOR", DbType.String, Acceptor);
            // The stamp is the current time as an OLE Automation date (a double), kept on the
            // object as well as written, so a later Update or undo-confirm on this instance passes
            // the stamp check.
            UpdateStamp = DateTime.Now.ToOADate();
            _db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, UpdateStamp);
            _db.ExecuteNonQuery(cmd, _dbTransaction);
        }



        /// <summary>
        /// 插入单据明细基本信息。
        /// </summary>
        protected void InsertBillDetailInfo()
        {
            // One INSERT statement is prepared once and executed once per material; the column and
            // placeholder lists must stay aligned with the parameter declarations and assignments
            // below.
            string sql = @"INSERT INTO WM_IOBILLDETAIL
            (GUID,BILLGUID,BILLID,BILLFLAG,SHOWORDER
            ,MGUID,MCODE,MNAME,SPECS,MATERIAL,IMAGECODE,EQUIPGUID,EQUIPCODE,EQUIPNAME,EQUIPMODEL,MSID
            ,MAINUNIT,ASSUNIT,CONV,ADDEDTAX,MUNIT,UNITFLAG,N1,N0,FP1,FP0,PP1,PP0,FM,PM,DM,TM
            ,WHID,WHPOSID,MATBATCH,INVOICENO,SGUID,DEPTGUID,DEPTNAME,CSID,PID,OBID,OBDID
            ,INVOICETYPE,HASINVOICE,RUBRICOBDID,RUBRICN1,RUBRICN0,RUBRICMONEY,OM,BLENDDID,REMARK,SPECID,SPECNAME)
            VALUES
            ("
            + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("BILLGUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("BILLID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("SHOWORDER", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MGUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MCODE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MNAME", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("SPECS", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MATERIAL", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("IMAGECODE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("EQUIPGUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("EQUIPCODE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("EQUIPNAME", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("EQUIPMODEL", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MSID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MAINUNIT", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("ASSUNIT", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("CONV", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("ADDEDTAX", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MUNIT", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("UNITFLAG", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("N1", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("N0", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("FP1", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("FP0", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("PP1", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("PP0", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("FM", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("PM", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("DM", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("TM", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("WHID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("WHPOSID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("MATBATCH", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("INVOICENO", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("SGUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("DEPTNAME", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("PID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("OBID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("OBDID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("INVOICETYPE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("HASINVOICE", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("RUBRICOBDID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("RUBRICN1", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("RUBRICN0", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("RUBRICMONEY", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("OM", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("BLENDDID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("REMARK", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("SPECID", SolvarixDB.Business) + ","
            + SqlHelper.Parameter("SPECNAME", SolvarixDB.Business) + ")";
            DbCommand cmd = _db.GetSqlStringCommand(sql);

            // Parameters are declared without values so the same command object can be reused;
            // each loop pass overwrites every value with SetParameterValue before executing.
            _db.AddInParameter(cmd, "GUID", DbType.String);
            _db.AddInParameter(cmd, "BILLGUID", DbType.String);
            _db.AddInParameter(cmd, "BILLID", DbType.String);
            _db.AddInParameter(cmd, "BILLFLAG", DbType.String);
            _db.AddInParameter(cmd, "SHOWORDER", DbType.Int32);
            _db.AddInParameter(cmd, "MGUID", DbType.String);
            _db.AddInParameter(cmd, "MCODE", DbType.String);
            _db.AddInParameter(cmd, "MNAME", DbType.String);
            _db.AddInParameter(cmd, "SPECS", DbType.String);
            _db.AddInParameter(cmd, "MATERIAL", DbType.String);
            _db.AddInParameter(cmd, "IMAGECODE", DbType.String);
            _db.AddInParameter(cmd, "EQUIPGUID", DbType.String);
            _db.AddInParameter(cmd, "EQUIPCODE", DbType.String);
            _db.AddInParameter(cmd, "EQUIPNAME", DbType.String);
            _db.AddInParameter(cmd, "EQUIPMODEL", DbType.String);
            _db.AddInParameter(cmd, "MSID", DbType.String);
            _db.AddInParameter(cmd, "MAINUNIT", DbType.String);
            _db.AddInParameter(cmd, "ASSUNIT", DbType.String);
            _db.AddInParameter(cmd, "CONV", DbType.Double);
            _db.AddInParameter(cmd, "ADDEDTAX", DbType.Double);
            _db.AddInParameter(cmd, "MUNIT", DbType.String);
            _db.AddInParameter(cmd, "UNITFLAG", DbType.Int32);
            _db.AddInParameter(cmd, "N1", DbType.Double);
            _db.AddInParameter(cmd, "N0", DbType.Double);
            _db.AddInParameter(cmd, "FP1", DbType.Double);
            _db.AddInParameter(cmd, "FP0", DbType.Double);
            _db.AddInParameter(cmd, "PP1", DbType.Double);
            _db.AddInParameter(cmd, "PP0", DbType.Double);
            _db.AddInParameter(cmd, "FM", DbType.Double);
            _db.AddInParameter(cmd, "PM", DbType.Double);
            _db.AddInParameter(cmd, "DM", DbType.Double);
            _db.AddInParameter(cmd, "TM", DbType.Double);
            _db.AddInParameter(cmd, "WHID", DbType.String);
            _db.AddInParameter(cmd, "WHPOSID", DbType.String);
            _db.AddInParameter(cmd, "MATBATCH", DbType.String);
            _db.AddInParameter(cmd, "INVOICENO", DbType.String);
            _db.AddInParameter(cmd, "SGUID", DbType.String);
            _db.AddInParameter(cmd, "DEPTGUID", DbType.String);
            _db.AddInParameter(cmd, "DEPTNAME", DbType.String);
            _db.AddInParameter(cmd, "CSID", DbType.String);
            _db.AddInParameter(cmd, "PID", DbType.String);
            _db.AddInParameter(cmd, "OBID", DbType.String);
            _db.AddInParameter(cmd, "OBDID", DbType.String);
            _db.AddInParameter(cmd, "INVOICETYPE", DbType.Int32);
            _db.AddInParameter(cmd, "HASINVOICE", DbType.Int32);
            _db.AddInParameter(cmd, "RUBRICOBDID", DbType.String);
            _db.AddInParameter(cmd, "RUBRICN1", DbType.Double);
            _db.AddInParameter(cmd, "RUBRICN0", DbType.Double);
            _db.AddInParameter(cmd, "RUBRICMONEY", DbType.Double);
            _db.AddInParameter(cmd, "OM", DbType.Double);
            _db.AddInParameter(cmd, "BLENDDID", DbType.String);
            _db.AddInParameter(cmd, "REMARK", DbType.String);
            _db.AddInParameter(cmd, "SPECID", DbType.String);
            _db.AddInParameter(cmd, "SPECNAME", DbType.String);
            

            // Each material becomes one detail row; an empty list writes no detail rows, and the
            // SUMMONEY update that follows then sets the total to the SQL SUM over no rows.
            foreach (BillMaterial mat in BillMaterials)
            {
                // GetGuid is read once for each row and supplies the detail row's own GUID,
                // separate from the bill's Guid written to BILLGUID.
                _db.SetParameterValue(cmd, "GUID", mat.GetGuid);
                // Links the row to the master written just before; Update keeps the same Guid, so
                // rewritten rows still point to the existing master.
                _db.SetParameterValue(cmd, "BILLGUID", Guid);
                // BillCode and BillFlag are copied from the master onto every detail row, so these
                // columns must be rewritten on Update whenever the master values change, which
                // Update does by deleting and reinserting all detail rows.
                _db.SetParameterValue(cmd, "BILLID", BillCode);
                _db.SetParameterValue(cmd, "BILLFLAG", Convert.ToInt32(BillFlag));
                _db.SetParameterValue(cmd, "SHOWORDER", mat.ShowOrder);
                _db.SetParameterValue(cmd, "MGUID", mat.MGuid);
                _db.SetParameterValue(cmd, "MCODE", mat.MCode);
                _db.SetParameterValue(cmd, "MNAME", mat.MName);
                _db.SetParameterValue(cmd, "SPECS", mat.Specs);
                _db.SetParameterValue(cmd, "MATERIAL", mat.Material);
                _db.SetParameterValue(cmd, "IMAGECODE", mat.ImageCode);
                _db.SetParameterValue(cmd, "EQUIPGUID", mat.EquipGuid);
                _db.SetParameterValue(cmd, "EQUIPCODE", mat.EquipCode);
                _db.SetParameterValue(cmd, "EQUIPNAME", mat.EquipName);
                _db.SetParameterValue(cmd, "EQUIPMODEL", mat.EquipModel);
                _db.SetParameterValue(cmd, "MSID", mat.MSID);
                _db.SetParameterValue(cmd, "MAINUNIT", mat.MainUnit);
                _db.SetParameterValue(cmd, "ASSUNIT", mat.AssUnit);
                _db.SetParameterValue(cmd, "CONV", mat.Conv);
                _db.SetParameterValue(cmd, "ADDEDTAX", mat.AddedTax);
                _db.SetParameterValue(cmd, "MUNIT", mat.MUnit);
                // UnitFlag is nullable; ValidateMaterialBasic rejects a row where it is unset, and
                // Convert.ToInt32 turns a null value into 0.
                _db.SetParameterValue(cmd, "UNITFLAG", Convert.ToInt32(mat.UnitFlag));
                _db.SetParameterValue(cmd, "N1", mat.N1);
                _db.SetParameterValue(cmd, "N0", mat.N0);
                _db.SetParameterValue(cmd, "FP1", mat.FP1);
                _db.SetParameterValue(cmd, "FP0", mat.FP0);
                _db.SetParameterValue(cmd, "PP1", mat.PP1);
                _db.SetParameterValue(cmd, "PP0", mat.PP0);
                _db.SetParameterValue(cmd, "FM", mat.FM);
                _db.SetParameterValue(cmd, "PM", mat.PM);
                _db.SetParameterValue(cmd, "DM", mat.DM);
                _db.SetParameterValue(cmd, "TM", mat.TM);
                _db.SetParameterValue(cmd, "WHID", mat.WHID);
                _db.SetParameterValue(cmd, "WHPOSID", mat.WHPosID);
                _db.SetParameterValue(cmd, "MATBATCH", mat.MatBatch);
                _db.SetParameterValue(cmd, "INVOICENO", mat.InvoiceNO);
                _db.SetParameterValue(cmd, "SGUID", mat.SGuid);
                _db.SetParameterValue(cmd, "DEPTGUID", mat.DeptGuid);
                _db.SetParameterValue(cmd, "DEPTNAME", mat.DeptName);
                _db.SetParameterValue(cmd, "CSID", mat.Csid);
                _db.SetParameterValue(cmd, "PID", mat.ProjectID);
                _db.SetParameterValue(cmd, "OBID", mat.OBID);
                _db.SetParameterValue(cmd, "OBDID", mat.OBDID);
                // Enum values are stored as integers; UndoConfirm_InitMaterials casts INVOICETYPE
                // back to InvoiceKind, so the enum numbering and the stored values must stay in
                // step.
                _db.SetParameterValue(cmd, "INVOICETYPE", Convert.ToInt32(mat.InvoiceKind));
                // The boolean is stored as 1 or 0, and UndoConfirm_InitMaterials reads it back as
                // true only when the stored value equals 1.
                _db.SetParameterValue(cmd, "HASINVOICE", mat.HasInvoice ? 1 : 0);
                _db.SetParameterValue(cmd, "RUBRICOBDID", mat.RubricOBDID);
                _db.SetParameterValue(cmd, "RUBRICN1", mat.RubricN1);
                _db.SetParameterValue(cmd, "RUBRICN0", mat.RubricN0);
                _db.SetParameterValue(cmd, "RUBRICMONEY", mat.RubricMoney);
                _db.SetParameterValue(cmd, "OM", mat.OM);
                _db.SetParameterValue(cmd, "BLENDDID", mat.BlandDID);
                _db.SetParameterValue(cmd, "REMARK", mat.Remark);
                _db.SetParameterValue(cmd, "SPECID", mat.SpecID);
                _db.SetParameterValue(cmd, "SPECNAME", mat.SpecName);
                // Executed inside the loop on the shared transaction, one round trip per material,
                // so a failure on any row stops the remaining rows and leaves the rollback to the
                // caller.
                _db.ExecuteNonQuery(cmd, _dbTransaction);
            }
        }

        /// <summary>
        /// 本单据的具体业务类型：入库或出库。
        /// </summary>
        protected abstract BillType BillType { get; }

        /// <summary>
        /// 出入库标志
        /// </summary>
        protected abstract int IOFlag { get; }

        /// <summary>
        /// 确认单据
        /// </summary>
        public abstract void Confirm();

        /// <summary>
        /// 反确认单据
        /// </summary>
        public abstract void UndoConfirm();

        /// <summary>
        /// 验证单据基本信息
        /// </summary>
        protected abstract void ValidateMasterInfo();

        /// <summary>
        /// 验证单据明细
        /// </summary>
        public abstract void ValidateDetailInfo();

        /// <summary>
        /// 验证物料数量
        /// </summary>
        public abstract void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber);

        /// <summary>
        /// 反确认时验证物料数量
        /// </summary>
        public abstract void ValidateMaterielNumber_UndoConfirm(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber);

        /// <summary>
        /// 生成物料的其它属性
        /// </summary>
        public abstract void GenerateOtherAttributes(BillMaterial mat, DataRow dr, bool isPlanMat);

        /// <summary>
        /// 物料的进一步验证
        /// </summary>
        public abstract void ValidateMaterialFarther(BillMaterial mat);


        /// <summary>
        ///修改单据基本信息
        /// </summary>
        public void Update()
        {
            // Details are replaced wholesale rather than matched row by row: all existing rows for
            // Guid are deleted and the current BillMaterials are inserted again, so the list must
            // hold every row the bill should keep, not just the changed ones.
            ValidateUpdate();
            UpdateBillMasterInfo();
            DeleteDetail();
            InsertBillDetailInfo();
            UpdateBillSumMoney();
        }


        /// <summary>
        /// 修改单据基本信息。
        /// </summary>
        protected void UpdateBillMasterInfo()
        {
            // Only the editable header fields are set; BILLID, BILLTYPE, IOFLAG, STATE, INVOICENO
            // and the creator columns keep their stored values, and the row is located by Guid.
            string sql = @"UPDATE WM_IOBILL SET CHILDTYPE=" + SqlHelper.Parameter("CHILDTYPE", SolvarixDB.Business)
            + ",BILLFLAG=" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business)
            + ",WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business)
            + ",SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business)
            + ",ACCOUNTYEAR=" + SqlHelper.Parameter("ACCOUNTYEAR", SolvarixDB.Business)
            + ",ACCOUNTMONTH=" + SqlHelper.Parameter("ACCOUNTMONTH", SolvarixDB.Business)
            + ",ACCOUNTDATE=" + SqlHelper.Parameter("ACCOUNTDATE", SolvarixDB.Business)
            + ",REMARK=" + SqlHelper.Parameter("REMARK", SolvarixDB.Business)
            + ",REQUSITENAME=" + SqlHelper.Parameter("REQUSITENAME", SolvarixDB.Business)
            + ",ACCEPTOR=" + SqlHelper.Parameter("ACCEPTOR", SolvarixDB.Business)
            + ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
            + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);

            // Guid must be the stored bill's key; ValidateUpdate checks that it is present before
            // this runs.
            _db.AddInParameter(cmd, "GUID", DbType.String, Guid);
            _db.AddInParameter(cmd, "CHILDTYPE", DbType.String, ChildType);
            _db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, Convert.ToInt32(BillFlag));
            _db.AddInParameter(cmd, "WHID", DbType.String, WHID);
            _db.AddInParameter(cmd, "SGUID", DbType.String, SGuid);
            _db.AddInParameter(cmd, "ACCOUNTYEAR", DbType.String, AccountYear);
            _db.AddInParameter(cmd, "ACCOUNTMONTH", DbType.String, AccountMonth);
            _db.AddInParameter(cmd, "ACCOUNTDATE", DbType.DateTime, AccountDate);
            _db.AddInParameter(cmd, "REMARK", DbType.String, Remark);
            _db.AddInParameter(cmd, "REQUSITENAME", DbType.String, RequsiteName);
            _db.AddInParameter(cmd, "ACCEPTOR", DbType.String, Acceptor);
            // A new stamp is written with the change and kept on the object, so any other client
            // still holding the old stamp fails the ValidateRecordStatus comparison.
            UpdateStamp = DateTime.Now.ToOADate();
            _db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, UpdateStamp);
            _db.ExecuteNonQuery(cmd, _dbTransaction);
        }


        /// <summary>
        /// 更新汇总的金额。
        /// </summary>
        protected void UpdateBillSumMoney()
        {
            // The same GUID placeholder appears twice in the SQL text, and a single parameter
            // supplies both uses; SUMMONEY becomes the sum of FM over all detail rows of this
            // bill.
            string sql = "UPDATE WM_IOBILL SET SUMMONEY=(SELECT SUM(FM) FROM WM_IOBILLDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business) + ") WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "GUID", DbType.String, Guid);
            _db.ExecuteNonQuery(cmd, _dbTransaction);
        }

        /// <summary>
        /// 更新单据的状态
        /// </summary>
        protected void UpdateBillStatusAndAffirmant(int state)
        {
            // The affirmant columns default to empty strings, so any state other than 1 clears the
            // confirming user rather than leaving the previous one in place.
            string AffirmantGUID = string.Empty;
            string AffirmantID = string.Empty;
            string AffirmantName = string.Empty;
            // State 1 is the confirmed state checked by ValidateDelete, ValidateRecordStatus and
            // Query, and only then is the current login recorded as the confirming user.
            if (state == 1)
            {
                AffirmantGUID = Login.UserGuid;
                AffirmantID = Login.Username;
                AffirmantName = Login.PersonName;
            }

            string sql = "UPDATE WM_IOBILL SET STATE=" + SqlHelper.Parameter("STATE", SolvarixDB.Business)
            + ",AFFIRMANTGUID=" + SqlHelper.Parameter("AFFIRMANTGUID", SolvarixDB.Business)
            + ",AFFIRMANTID=" + SqlHelper.Parameter("AFFIRMANTID", SolvarixDB.Business)
            + ",AFFIRMANTNAME=" + SqlHelper.Parameter("AFFIRMANTNAME", SolvarixDB.Business)
            + ",UPDATESTAMP=" + SqlHelper.Parameter("UPDATESTAMP", SolvarixDB.Business)
            + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            // The stamp is refreshed on every status change, so a client that loaded the bill
            // before confirm or undo fails its next stamp check.
            UpdateStamp = DateTime.Now.ToOADate();
            _db.AddInParameter(cmd, "GUID", DbType.String, Guid);
            _db.AddInParameter(cmd, "STATE", DbType.Int32, state);
            _db.AddInParameter(cmd, "UPDATESTAMP", DbType.Double, UpdateStamp);
            _db.AddInParameter(cmd, "AFFIRMANTGUID", DbType.String, AffirmantGUID);
            _db.AddInParameter(cmd, "AFFIRMANTID", DbType.String, AffirmantID);
            _db.AddInParameter(cmd, "AFFIRMANTNAME", DbType.String, AffirmantName);

            _db.ExecuteNonQuery(cmd, _dbTransaction);
        }

        /// <summary>
        /// 删除单据。
        /// </summary>
        public virtual void Delete()
        {
            // ValidateDelete throws before any row is removed if the bill is missing, already
            // confirmed, or owned by another user.
            ValidateDelete();
            string sql = "DELETE FROM WM_IOBILL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, Guid);
            _db.ExecuteNonQuery(cmd, _dbTransaction);
            // The master row is deleted first and the detail rows second, on the same transaction.
            DeleteDetail();
        }

        /// <summary>
        /// 删除单据明细。
        /// </summary>
        protected void DeleteDetail()
        {
            // Removes every detail row whose BILLGUID is this bill's Guid; Update relies on it to
            // clear old rows before reinserting them.
            string sql = "DELETE FROM WM_IOBILLDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, Guid);
            _db.ExecuteNonQuery(cmd, _dbTransaction);
        }

        /// <summary>
        /// 反确认初始化
        /// </summary>
        protected virtual void UndoConfirm_Init()
        {
            // Reloads the header fields needed for undo from the stored row, while checking that
            // the caller's stamp still matches.
            string sql = "SELECT BILLID,ACCOUNTDATE,BILLFLAG,WHID,STATE,UPDATESTAMP FROM WM_IOBILL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, Guid);
            DataTable dt = _db.ExecuteDataSet(cmd, _dbTransaction).Tables[0];

            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                // Both stamps are converted back to DateTime and compared with a tolerance of
                // 0.001 ms, so any later write, which stores a new Now-based stamp, makes the
                // difference exceed it; UpdateStamp must be set, because the cast throws on null.
                TimeSpan ts = DateTime.FromOADate((double)(UpdateStamp))
                        - DateTime.FromOADate(Convert.ToDouble(dr["UPDATESTAMP"]));
                if (Math.Abs(ts.TotalMilliseconds) > 0.001)
                {
                    throw new Exception("此单据已被其他用户处理。");
                }
                // Stored values replace whatever the caller supplied for these header fields, so
                // the undo checks work on the database state.
                BillCode = dr["BILLID"].ToString();
                AccountDate = Convert.ToDateTime(dr["ACCOUNTDATE"]);
                BillFlag = (BillFlag)Convert.ToInt32(dr["BILLFLAG"]);
                WHID = dr["WHID"].ToString();
                State = Convert.ToInt32(dr["STATE"]);
            }
            else
            {
                throw new Exception("未找到对应单据。");
            }

            // Materials are loaded only after the header checks pass, and they are appended to
            // BillMaterials without clearing it first.
            UndoConfirm_InitMaterials();
        }

        /// <summary>
        /// 反确认初始化物料
        /// </summary>
        protected void UndoConfirm_InitMaterials()
        {
            // Rows are loaded in SHOWORDER order, so the row numbers in error messages follow the
            // order the user sees.
            string sql = "SELECT * FROM WM_IOBILLDETAIL WHERE BILLGUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " ORDER BY SHOWORDER";
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, Guid);
            DataTable dt = _db.ExecuteDataSet(cmd, _dbTransaction).Tables[0];
            // Only the fields the undo checks need are copied; any other BillMaterial property
            // keeps its default value.
            foreach (DataRow dr in dt.Rows)
            {
                BillMaterial billMat = new BillMaterial();
                billMat.Guid = dr["GUID"].ToString();
                billMat.MGuid = dr["MGUID"].ToString();
                billMat.ShowOrder = Convert.ToInt32(dr["SHOWORDER"]);
                // N1 is converted without a DBNull check, so a null N1 column throws here, and the
                // value is rounded to 6 decimal places with BillFrameWork.Round.
                billMat.N1 = BillFrameWork.Round(Convert.ToDouble(dr["N1"]), 6);
                // Nullable columns such as N0, PP1, PP0, CONV and RUBRICN1 are copied only when
                // present, leaving the property's default otherwise.
                if (DBNull.Value != dr["N0"]) { billMat.N0 = BillFrameWork.Round(Convert.ToDouble(dr["N0"]), 6); }
                if (DBNull.Value != dr["PP1"]) { billMat.PP1 = Convert.ToDouble(dr["PP1"]); }
                if (DBNull.Value != dr["PP0"]) { billMat.PP0 = Convert.ToDouble(dr["PP0"]); }
                // FM is rounded to 2 decimal places and, like SHOWORDER and UNITFLAG, is read
                // without a DBNull check.
                billMat.FM = BillFrameWork.Round(Convert.ToDouble(dr["FM"]), 2);
                billMat.MCode = Convert.ToString(dr["MCODE"]);
                billMat.MainUnit = Convert.ToString(dr["MAINUNIT"]);
                billMat.AssUnit = Convert.ToString(dr["ASSUNIT"]);
                if (DBNull.Value != dr["CONV"]) { billMat.Conv = Convert.ToDouble(dr["CONV"]); }
                billMat.UnitFlag = Convert.ToInt32(dr["UNITFLAG"]);
                billMat.WHID = Convert.ToString(dr["WHID"]);
                billMat.WHPosID = Convert.ToString(dr["WHPOSID"]);
                // Convert.ToString turns a DBNull MATBATCH into an empty string, which keeps the
                // ToUpper call in ValidateDetailInfo_UndoConfirm from meeting a null.
                billMat.MatBatch = Convert.ToString(dr["MATBATCH"]);
                billMat.OBID = Convert.ToString(dr["OBID"]);
                billMat.OBDID = Convert.ToString(dr["OBDID"]);
                billMat.RubricOBDID = Convert.ToString(dr["RUBRICOBDID"]);
                if (dr["RUBRICN1"] != DBNull.Value) { billMat.RubricN1 = BillFrameWork.Round(Convert.ToDouble(dr["RUBRICN1"]), 6); }
                if (DBNull.Value != dr["INVOICETYPE"]) { billMat.InvoiceKind = (InvoiceKind)Convert.ToInt32(dr["INVOICETYPE"]); }
                if (DBNull.Value != dr["HASINVOICE"]) { billMat.HasInvoice = Convert.ToInt32(dr["HASINVOICE"]) == 1 ? true : false; }
                billMat.BlandDID = Convert.ToString(dr["BLENDDID"]);
                // Each row is appended, so calling this twice on one object doubles the list and
                // the quantity totals built from it.
                BillMaterials.Add(billMat);
            }
        }

        /// <summary>
        /// 生成IN列表的参数占位符
        /// </summary>
        private static string InParameterList(string name, string values)
        {
            // Builds one placeholder per comma-separated item, named by appending the index; for
            // example name CHILDTYPE and values "A,B,C" give placeholders CHILDTYPE0, CHILDTYPE1
            // and CHILDTYPE2 joined by commas, ready for an IN list.
            string[] items = values.Split(',');
            string[] names = new string[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                names[i] = SqlHelper.Parameter(name + i, SolvarixDB.Business);
            }
            return string.Join(",", names);
        }

        /// <summary>
        /// 添加IN列表的参数值
        /// </summary>
        private static void AddInParameterList(Database db, DbCommand cmd, string name, string values)
        {
            // Splits the same string the same way as InParameterList, so the parameter names match
            // the placeholders one for one; items are not trimmed, so "A, B" binds " B" with its
            // leading space.
            string[] items = values.Split(',');
            for (int i = 0; i < items.Length; i++)
            {
                db.AddInParameter(cmd, name + i, DbType.String, items[i]);
            }
        }

        /// <summary>
        /// 查询单据。
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public virtual DataSet Find(XmlDocument xmlDoc)
        {
            // Each optional filter node is tested twice, once to add its SQL condition and once to
            // add its parameter, and the two tests must stay identical or the command ends up with
            // a missing or unused parameter.
            XmlNode BDateNode = xmlDoc.SelectSingleNode("//BDATE");
            XmlNode EDateNode = xmlDoc.SelectSingleNode("//EDATE");
            XmlNode WHIDNode = xmlDoc.SelectSingleNode("//WHID");
            XmlNode creatorGuidNode = xmlDoc.SelectSingleNode("//CREATORGUID");
            XmlNode printStateNode = xmlDoc.SelectSingleNode("//STATE");
            XmlNode BillFlagNode = xmlDoc.SelectSingleNode("//BILLFLAG");
            XmlNode sguidNode = xmlDoc.SelectSingleNode("//SGUID");
            XmlNode childTypeNode = xmlDoc.SelectSingleNode("//CHILDTYPE");
            XmlNode csidNode = xmlDoc.SelectSingleNode("//CSID");
            XmlNode deptguidNode = xmlDoc.SelectSingleNode("//DEPTGUID");
            // Bill type and in/out flag always come from this instance, so Find only returns bills
            // of the subclass's own kind; the LEFT JOINs add the warehouse, supplier and
            // child-type names without dropping bills whose lookup row is missing.
            string sql = "SELECT A.*,B.WHNAME,C.SNAME,D.TYPENAME FROM WM_IOBILL A "
                + " LEFT JOIN WM_WAREHOUSE B ON A.WHID=B.WHID "
                + " LEFT JOIN WM_SUPPLIER C ON A.SGUID=C.GUID "
                + " LEFT JOIN WM_OTHERBILLTYPE D ON A.CHILDTYPE=D.GUID "
                + " WHERE " + " A.BILLTYPE=" + SqlHelper.Parameter("BILLTYPE", SolvarixDB.Business) + " AND A.IOFLAG=" + SqlHelper.Parameter("IOFLAG", SolvarixDB.Business);
            if (BDateNode != null && !string.IsNullOrEmpty(BDateNode.InnerText))
            {
                sql += " AND A.ACCOUNTDATE>=" + SqlHelper.Parameter("BACCOUNTDATE", SolvarixDB.Business);
            }
            // The end date is paired with a strict less-than and a value one day later, so bills
            // dated anywhere on the chosen end day are included.
            if (EDateNode != null && !string.IsNullOrEmpty(EDateNode.InnerText))
            {
                sql += " AND A.ACCOUNTDATE<" + SqlHelper.Parameter("EACCOUNTDATE", SolvarixDB.Business);
            }
            if (WHIDNode != null && !string.IsNullOrEmpty(WHIDNode.InnerText))
            {
                sql += " AND A.WHID=" + SqlHelper.Parameter("WHID", SolvarixDB.Business);
            }
            if (creatorGuidNode != null && !string.IsNullOrEmpty(creatorGuidNode.InnerText))
            {
                sql += " AND A.CREATORGUID=" + SqlHelper.Parameter("CREATORGUID", SolvarixDB.Business);
            }
            if (printStateNode != null && !string.IsNullOrEmpty(printStateNode.InnerText))
            {
                sql += " AND A.STATE=" + SqlHelper.Parameter("STATE", SolvarixDB.Business);
            }
            if (BillFlagNode != null && !string.IsNullOrEmpty(BillFlagNode.InnerText))
            {
                sql += " AND A.BILLFLAG=" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business);
            }
            if (sguidNode != null && !string.IsNullOrEmpty(sguidNode.InnerText))
            {
                sql += " AND A.SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business);
            }
            if (childTypeNode != null && !string.IsNullOrEmpty(childTypeNode.InnerText))
            {
                sql += " AND A.CHILDTYPE=" + SqlHelper.Parameter("CHILDTYPE", SolvarixDB.Business);
            }
            // CSID and DEPTGUID are tested after trimming, unlike the earlier nodes, so a
            // whitespace-only value skips these filters; they match bills having at least one
            // detail row with that value.
            if (csidNode != null && !string.IsNullOrEmpty(csidNode.InnerText.Trim()))
            {
                sql += " AND A.GUID IN (SELECT E.BILLGUID FROM WM_IOBILLDETAIL E WHERE E.CSID=" + SqlHelper.Parameter("CSID", SolvarixDB.Business) + ")";
            }
            if (deptguidNode != null && !string.IsNullOrEmpty(deptguidNode.InnerText.Trim()))
            {
                sql += " AND A.GUID IN (SELECT F.BILLGUID FROM WM_IOBILLDETAIL F WHERE F.DEPTGUID=" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ")";
            }
            // Newest business dates come first.
            sql += " ORDER BY A.ACCOUNTDATE DESC";
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "BILLTYPE", DbType.Int32, Convert.ToInt32(BillType));
            _db.AddInParameter(cmd, "IOFLAG", DbType.Int32, IOFlag);
            if (BDateNode != null && !string.IsNullOrEmpty(BDateNode.InnerText))
            {
                _db.AddInParameter(cmd, "BACCOUNTDATE", DbType.DateTime, Convert.ToDateTime(BDateNode.InnerText));
            }
            if (EDateNode != null && !string.IsNullOrEmpty(EDateNode.InnerText))
            {
                // An EDATE of day D becomes the bound "before midnight at the start of D+1", which
                // keeps the whole of day D.
                _db.AddInParameter(cmd, "EACCOUNTDATE", DbType.DateTime, (Convert.ToDateTime(EDateNode.InnerText).AddDays(1)));
            }
            if (WHIDNode != null && !string.IsNullOrEmpty(WHIDNode.InnerText))
            {
                _db.AddInParameter(cmd, "WHID", DbType.String, WHIDNode.InnerText.Trim());
            }
            if (creatorGuidNode != null && !string.IsNullOrEmpty(creatorGuidNode.InnerText))
            {
                _db.AddInParameter(cmd, "CREATORGUID", DbType.String, creatorGuidNode.InnerText.Trim());
            }
            if (printStateNode != null && !string.IsNullOrEmpty(printStateNode.InnerText))
            {
                // STATE and BILLFLAG text is converted with Convert.ToInt32, so non-numeric text
                // throws FormatException before the query runs.
                _db.AddInParameter(cmd, "STATE", DbType.Int32, Convert.ToInt32(printStateNode.InnerText));
            }
            if (BillFlagNode != null && !string.IsNullOrEmpty(BillFlagNode.InnerText))
            {
                _db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, Convert.ToInt32(BillFlagNode.InnerText));
            }
            if (sguidNode != null && !string.IsNullOrEmpty(sguidNode.InnerText))
            {
                _db.AddInParameter(cmd, "SGUID", DbType.String, sguidNode.InnerText.Trim());
            }
            if (childTypeNode != null && !string.IsNullOrEmpty(childTypeNode.InnerText))
            {
                _db.AddInParameter(cmd, "CHILDTYPE", DbType.String, childTypeNode.InnerText.Trim());
            }
            if (csidNode != null && !string.IsNullOrEmpty(csidNode.InnerText.Trim()))
            {
                _db.AddInParameter(cmd, "CSID", DbType.String, csidNode.InnerText.Trim());
            }
            if (deptguidNode != null && !string.IsNullOrEmpty(deptguidNode.InnerText.Trim()))
            {
                _db.AddInParameter(cmd, "DEPTGUID", DbType.String, deptguidNode.InnerText.Trim());
            }
            // Runs on the instance transaction, so the search sees rows this transaction has
            // written but not yet committed.
            return _db.ExecuteDataSet(cmd, _dbTransaction);
        }

        /// <summary>
        /// 跨仓库查询单据
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public static DataSet Query(XmlDocument xmlDoc)
        {
            // Static search across warehouses that opens its own Business database and runs
            // without a transaction; it returns only confirmed bills (STATE=1).
            Database _db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // IOFLAG is required: its InnerText is read at the AddInParameter call without a null
            // check, so a request without an IOFLAG node throws NullReferenceException.
            XmlNode iofalgNode = xmlDoc.SelectSingleNode("//IOFLAG");
            XmlNode BDateNode = xmlDoc.SelectSingleNode("//BDATE");
            XmlNode EDateNode = xmlDoc.SelectSingleNode("//EDATE");
            XmlNode SpecsNode = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode MCODENode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode MNAMENode = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode billidNode = xmlDoc.SelectSingleNode("//BILLID");
            XmlNode whidNode = xmlDoc.SelectSingleNode("//WHID");
            XmlNode billtypeNode = xmlDoc.SelectSingleNode("//BILLTYPE");
            XmlNode BillFlagNode = xmlDoc.SelectSingleNode("//BILLFLAG");
            XmlNode supplyNode = xmlDoc.SelectSingleNode("//SUPPLY");
            XmlNode childTypeNode = xmlDoc.SelectSingleNode("//CHILDTYPE");
            XmlNode creatorIDNode = xmlDoc.SelectSingleNode("//CREATOR");
            XmlNode deptNode = xmlDoc.SelectSingleNode("//DEPTGUID");
            XmlNode invoicnoNode = xmlDoc.SelectSingleNode("//INVOICENO");

            // Joining the detail table lets the material filters work at bill level, and DISTINCT
            // folds the repeated bill rows back to one; because E.DEPTNAME is also selected, a
            // bill whose detail rows carry different department names appears once per name.
            string sql = "SELECT DISTINCT A.*,B.WHNAME,C.SNAME,D.TYPENAME,E.DEPTNAME FROM WM_IOBILL A "
                + " LEFT JOIN WM_WAREHOUSE B ON A.WHID=B.WHID "
                + " LEFT JOIN WM_SUPPLIER C ON A.SGUID=C.GUID "
                + " LEFT JOIN WM_OTHERBILLTYPE D ON A.CHILDTYPE=D.GUID "
                + " LEFT JOIN WM_IOBILLDETAIL  E ON E.BILLGUID=A.GUID"
                + " WHERE " + " A.STATE=1 AND " + " A.IOFLAG=" + SqlHelper.Parameter("IOFLAG", SolvarixDB.Business);
            if (BDateNode != null && !string.IsNullOrEmpty(BDateNode.InnerText))
            {
                sql += " AND A.ACCOUNTDATE>=" + SqlHelper.Parameter("BACCOUNTDATE", SolvarixDB.Business);
            }
            if (EDateNode != null && !string.IsNullOrEmpty(EDateNode.InnerText))
            {
                sql += " AND A.ACCOUNTDATE<" + SqlHelper.Parameter("EACCOUNTDATE", SolvarixDB.Business);
            }
            string[] WH = new string[] { };
            // Warehouse IDs arrive as a comma-separated list and are OR-ed after the always-false
            // "1<>1", so only listed warehouses match.
            if (whidNode != null && !string.IsNullOrEmpty(whidNode.InnerText))
            {
                WH = whidNode.InnerText.Trim().Split(',');
                sql += " AND (1<>1 ";
                for (int i = 0; i < WH.Length; i++)
                {
                    // Empty items are skipped; for example "W1,,W2" yields two conditions, while a
                    // value of only "," yields "(1<>1 )", which matches no rows.
                    sql += (WH[i] == "" ? "" : " OR " + SqlHelper.SqlLike("B.WHID", WH[i], false, true));
                }
                sql += " ) ";
            }
            if (creatorIDNode != null && !string.IsNullOrEmpty(creatorIDNode.InnerText))
            {
                // The creator text is uppercased before it is passed to SqlLike with the
                // CREATORNAME column.
                sql += " AND " + Solvarix.Common.SqlHelper.SqlLike("A.CREATORNAME", creatorIDNode.InnerText.Trim().ToUpper(), true, true);

            }
            if (BillFlagNode != null && !string.IsNullOrEmpty(BillFlagNode.InnerText))
            {
                sql += " AND A.BILLFLAG=" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business);
            }
            if (supplyNode != null && !string.IsNullOrEmpty(supplyNode.InnerText))
            {
                sql += " AND A.SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business);
            }
            if (childTypeNode != null && !string.IsNullOrEmpty(childTypeNode.InnerText))
            {
                // Child types and bill types accept comma-separated lists and are bound as one
                // parameter per item through InParameterList and AddInParameterList.
                sql += " AND A.CHILDTYPE IN (" + InParameterList("CHILDTYPE", childTypeNode.InnerText) + ")";
            }
            if (billidNode != null && !string.IsNullOrEmpty(billidNode.InnerText))
            {
                sql += " AND " + SqlHelper.SqlLike("A.BILLID", billidNode.InnerText.Trim(), true, true);
            }
            if (billtypeNode != null && !string.IsNullOrEmpty(billtypeNode.InnerText))
            {
                sql += " AND A.BILLTYPE IN (" + InParameterList("BILLTYPE", billtypeNode.InnerText) + ")";
            }

            if (deptNode != null && !string.IsNullOrEmpty(deptNode.InnerText.Trim()))
            {
                sql += " AND A.GUID IN (SELECT F.BILLGUID FROM WM_IOBILLDETAIL F WHERE F. DEPTGUID=" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business) + ")";
            }
            // Material name, specification and code filters apply to the joined detail rows, so a
            // bill matches when any one of its rows matches.
            sql += ((MNAMENode == null || string.IsNullOrEmpty(MNAMENode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("E.MNAME", MNAMENode.InnerText.Trim(), true, true) + "");
            sql += ((SpecsNode == null || string.IsNullOrEmpty(SpecsNode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("E.SPECS", SpecsNode.InnerText.Trim(), true, true) + "");
            sql += ((MCODENode == null || string.IsNullOrEmpty(MCODENode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("E.MCODE", MCODENode.InnerText.Trim(), true, true) + "");
            // The invoice number is compared for equality with dbo.kyupper applied to the column,
            // against a parameter value uppercased in C# at the binding below.
            sql += ((invoicnoNode == null || string.IsNullOrEmpty(invoicnoNode.InnerText)) ? "" : " AND dbo.kyupper(E.INVOICENO)=" + SqlHelper.Parameter("INVOICENO", SolvarixDB.Business));
            sql += " ORDER BY A.ACCOUNTDATE DESC";

           
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            // The flag text is passed as-is with DbType.Int16 and left to the provider to convert.
            _db.AddInParameter(cmd, "IOFLAG", DbType.Int16, iofalgNode.InnerText.Trim());
            if (BDateNode != null && !string.IsNullOrEmpty(BDateNode.InnerText))
            {
                _db.AddInParameter(cmd, "BACCOUNTDATE", DbType.DateTime, Convert.ToDateTime(BDateNode.InnerText));
            }
            if (EDateNode != null && !string.IsNullOrEmpty(EDateNode.InnerText))
            {
                _db.AddInParameter(cmd, "EACCOUNTDATE", DbType.DateTime, (Convert.ToDateTime(EDateNode.InnerText).AddDays(1)));
            }
            if (BillFlagNode != null && !string.IsNullOrEmpty(BillFlagNode.InnerText))
            {
                _db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, Convert.ToInt32(BillFlagNode.InnerText));
            }
            if (supplyNode != null && !string.IsNullOrEmpty(supplyNode.InnerText))
            {
                _db.AddInParameter(cmd, "SGUID", DbType.String, supplyNode.InnerText.Trim());
            }
            if (childTypeNode != null && !string.IsNullOrEmpty(childTypeNode.InnerText))
            {
                AddInParameterList(_db, cmd, "CHILDTYPE", childTypeNode.InnerText);
            }
            if (billtypeNode != null && !string.IsNullOrEmpty(billtypeNode.InnerText))
            {
                AddInParameterList(_db, cmd, "BILLTYPE", billtypeNode.InnerText);
            }
            if (deptNode != null && !string.IsNullOrEmpty(deptNode.InnerText.Trim()))
            {
                _db.AddInParameter(cmd, "DEPTGUID", DbType.String, deptNode.InnerText.Trim());
            }
            if (invoicnoNode != null && !string.IsNullOrEmpty(invoicnoNode.InnerText))
            {
                _db.AddInParameter(cmd, "INVOICENO", DbType.String, invoicnoNode.InnerText.ToUpper());
            }
            // Unlike Find, no transaction is passed, so uncommitted writes from another unit of
            // work are not visible here.
            return _db.ExecuteDataSet(cmd);
            
        }


        /// <summary>
        /// 跨仓库查询单据详细
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public static DataSet QueryDetail(XmlDocument xmlDoc)
        {
            // Static detail-level search across warehouses; each result row is one detail line of
            // a confirmed bill (E.STATE=1), with header, warehouse, position, supplier, sort and
            // material-code columns joined in.
            Database _db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            XmlNode iofalgNode = xmlDoc.SelectSingleNode("//IOFLAG");
            XmlNode BDateNode = xmlDoc.SelectSingleNode("//BDATE");
            XmlNode EDateNode = xmlDoc.SelectSingleNode("//EDATE");
            XmlNode SpecsNode = xmlDoc.SelectSingleNode("//SPECS");
            XmlNode MCODENode = xmlDoc.SelectSingleNode("//MCODE");
            XmlNode MSORTNode = xmlDoc.SelectSingleNode("//MSORT");
            XmlNode MNAMENode = xmlDoc.SelectSingleNode("//MNAME");
            XmlNode billidNode = xmlDoc.SelectSingleNode("//BILLID");
            XmlNode whidNode = xmlDoc.SelectSingleNode("//WHID");
            XmlNode billtypeNode = xmlDoc.SelectSingleNode("//BILLTYPE");
            XmlNode BillFlagNode = xmlDoc.SelectSingleNode("//BILLFLAG");
            XmlNode supplyNode = xmlDoc.SelectSingleNode("//SUPPLY");
            XmlNode childTypeNode = xmlDoc.SelectSingleNode("//CHILDTYPE");
            XmlNode creatorIDNode = xmlDoc.SelectSingleNode("//CREATOR");
            XmlNode deptNode = xmlDoc.SelectSingleNode("//DEPTGUID");
            XmlNode invoicnoNode = xmlDoc.SelectSingleNode("//INVOICENO");
            XmlNode SpecGuidNode = xmlDoc.SelectSingleNode("//SPECGUID");
            // ORDERKEY is optional; it is trimmed and uppercased, and it is appended to the ORDER
            // BY clause as text rather than bound as a parameter.
            string orderKey = "";
            if (xmlDoc.SelectSingleNode("//ORDERKEY") != null)
                orderKey = xmlDoc.SelectSingleNode("//ORDERKEY").InnerText.Trim().ToUpper();
            // Any character other than letters, digits, underscore, dot, comma or space empties
            // the key, which falls back to the default ordering; for example "A.MCODE,E.BILLID"
            // passes, while "A.MCODE;" is cleared.
            foreach (char ch in orderKey)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != ',' && ch != ' ')
                {
                    orderKey = "";
                    break;
                }
            }

            // X.Ap, X.MP and X.PP come from the material master matched by MGUID, and WHPOSNAME
            // comes from a second join of the warehouse table on the position ID.
            string sql = "SELECT DISTINCT A.*,B.WHNAME ,G.WHNAME AS WHPOSNAME,C.SNAME,D.TYPENAME,E.IOFLAG,E.BILLTYPE,E.CREATORNAME,E.REQUSITENAME,E.ACCOUNTDATE,F.MSNAME,X.Ap,X.MP,X.PP FROM WM_IOBILLDETAIL A "
                       + " LEFT JOIN WM_WAREHOUSE B ON A.WHID=B.WHID"
                       + " LEFT JOIN WM_WAREHOUSE G ON A.WHPOSID=G.WHID"
                       + " LEFT JOIN WM_SUPPLIER C ON A.SGUID=C.GUID"
                       + " LEFT JOIN WM_IOBILL  E ON E.GUID=A.BILLGUID"
                         + " LEFT JOIN WM_OTHERBILLTYPE D ON E.CHILDTYPE=D.GUID"
                       + " LEFT JOIN WM_MATSORT  F ON F.MSID=A.MSID" 
                       + " LEFT JOIN WM_MATCODE  X ON X.GUID=A.MGUID"
                       + " WHERE E.STATE=1 ";
            // Unlike Query, the in/out flag is optional here, so leaving it out returns both
            // directions.
            if (iofalgNode != null && !string.IsNullOrEmpty(iofalgNode.InnerText))
            {
                sql += " AND E.IOFLAG=" + SqlHelper.Parameter("IOFLAG", SolvarixDB.Business);
            }
            if (BDateNode != null && !string.IsNullOrEmpty(BDateNode.InnerText))
            {
                sql += " AND E.ACCOUNTDATE>=" + SqlHelper.Parameter("BACCOUNTDATE", SolvarixDB.Business);
            }
            if (EDateNode != null && !string.IsNullOrEmpty(EDateNode.InnerText))
            {
                sql += " AND E.ACCOUNTDATE<" + SqlHelper.Parameter("EACCOUNTDATE", SolvarixDB.Business);
            }
            // In this method the invoice number is matched through SqlLike on the detail column,
            // rather than the uppercase equality used by Query.
            if (invoicnoNode != null && !string.IsNullOrEmpty(invoicnoNode.InnerText))
            {
                sql += " AND " + SqlHelper.SqlLike("A.INVOICENO", invoicnoNode.InnerText.Trim(), true, true);
            }
            
            string[] WH = new string[] { };
            if (whidNode != null && !string.IsNullOrEmpty(whidNode.InnerText))
            {
                WH = whidNode.InnerText.Trim().Split(',');
                // Same always-false OR chain as in Query, applied to the detail row's warehouse,
                // and the material sort list below works the same way.
                sql += " AND (1<>1 ";
                for (int i = 0; i < WH.Length; i++)
                {
                    sql += (WH[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.WHID", WH[i], false, true));
                } 
                sql += " ) ";
            }
            string[] MSortArr = new string[] { };
            if (MSORTNode != null && !string.IsNullOrEmpty(MSORTNode.InnerText))
            {
                MSortArr = MSORTNode.InnerText.Trim().Split(',');
                sql += " AND (1<>1 ";
                for (int i = 0; i < MSortArr.Length; i++)
                {
                    sql += (MSortArr[i] == "" ? "" : " OR " + SqlHelper.SqlLike("A.MSID", MSortArr[i], false, true));
                }
                sql += " ) ";
            }
            if (creatorIDNode != null && !string.IsNullOrEmpty(creatorIDNode.InnerText))
            {
                // One creator text is matched against either the creator name or the creator ID,
                // grouped in parentheses so that the OR does not escape the surrounding ANDs.
                sql += " AND (" + Solvarix.Common.SqlHelper.SqlLike("E.CREATORNAME", creatorIDNode.InnerText.Trim().ToUpper(), true, true);
                sql += " OR " + Solvarix.Common.SqlHelper.SqlLike("E.CREATORID", creatorIDNode.InnerText.Trim().ToUpper(), true, true) + ")";
            }
            if (BillFlagNode != null && !string.IsNullOrEmpty(BillFlagNode.InnerText))
            {
                sql += " AND E.BILLFLAG=" + SqlHelper.Parameter("BILLFLAG", SolvarixDB.Business);
            }
            if (supplyNode != null && !string.IsNullOrEmpty(supplyNode.InnerText))
            {
                sql += " AND E.SGUID=" + SqlHelper.Parameter("SGUID", SolvarixDB.Business);
            }
            if (childTypeNode != null && !string.IsNullOrEmpty(childTypeNode.InnerText))
            {
                sql += " AND E.CHILDTYPE IN (" + InParameterList("CHILDTYPE", childTypeNode.InnerText) + ")";
            }
            if (billidNode != null && !string.IsNullOrEmpty(billidNode.InnerText))
            {
                sql += " AND " + SqlHelper.SqlLike("E.BILLID", billidNode.InnerText.Trim(), true, true);
            }
            if (billtypeNode != null && !string.IsNullOrEmpty(billtypeNode.InnerText))
            {
                sql += " AND E.BILLTYPE IN (" + InParameterList("BILLTYPE", billtypeNode.InnerText) + ")";
            }           
            if (deptNode != null && !string.IsNullOrEmpty(deptNode.InnerText.Trim()))
            {
                // The department is matched on the detail row itself, so only the matching lines
                // are returned, not every line of a matching bill.
                sql += " AND A.DEPTGUID=" + SqlHelper.Parameter("DEPTGUID", SolvarixDB.Business);
            }
            if (SpecGuidNode != null && !string.IsNullOrEmpty(SpecGuidNode.InnerText))
            {
                sql += " AND A.SPECID=" + SqlHelper.Parameter("SPECID", SolvarixDB.Business);
            }
            sql += ((MNAMENode == null || string.IsNullOrEmpty(MNAMENode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MNAME", MNAMENode.InnerText.Trim(), true, true) + "");
            sql += ((SpecsNode == null || string.IsNullOrEmpty(SpecsNode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.SPECS", SpecsNode.InnerText.Trim(), true, true) + "");
            sql += ((MCODENode == null || string.IsNullOrEmpty(MCODENode.InnerText)) ? "" : " AND " + SqlHelper.SqlLike("A.MCODE", MCODENode.InnerText.Trim(), true, true) + "");
            string sortType = "";
            if (orderKey != "")
            {
                // When a sort key survives the filter, a SORTTYPE node must exist, since its
                // InnerText is read without a null check; any value other than ASC or DESC
                // (ignoring case) is dropped, so the database's default direction applies.
                sortType = xmlDoc.SelectSingleNode("//SORTTYPE").InnerText.Trim();
                if (!sortType.Equals("ASC", StringComparison.OrdinalIgnoreCase) && !sortType.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                {
                    sortType = "";
                }
            }
            // Default order: newest date first, then material code, then in/out flag descending.
            sql += " ORDER BY " + (orderKey == "" ? " E.ACCOUNTDATE DESC,A.MCODE ASC,E.IOFLAG DESC" : orderKey + " " + sortType);
          
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            if (iofalgNode != null && !string.IsNullOrEmpty(iofalgNode.InnerText))
            {
                // Every parameter added below must sit behind the same condition as its
                // placeholder above, which is why each test is repeated.
                _db.AddInParameter(cmd, "IOFLAG", DbType.Int16, iofalgNode.InnerText.Trim());
            }
            if (BDateNode != null && !string.IsNullOrEmpty(BDateNode.InnerText))
            {
                _db.AddInParameter(cmd, "BACCOUNTDATE", DbType.DateTime, Convert.ToDateTime(BDateNode.InnerText));
            }
            if (EDateNode != null && !string.IsNullOrEmpty(EDateNode.InnerText))
            {
                _db.AddInParameter(cmd, "EACCOUNTDATE", DbType.DateTime, (Convert.ToDateTime(EDateNode.InnerText).AddDays(1)));
            }
            if (BillFlagNode != null && !string.IsNullOrEmpty(BillFlagNode.InnerText))
            {
                _db.AddInParameter(cmd, "BILLFLAG", DbType.Int32, Convert.ToInt32(BillFlagNode.InnerText));
            }
            if (supplyNode != null && !string.IsNullOrEmpty(supplyNode.InnerText))
            {
                _db.AddInParameter(cmd, "SGUID", DbType.String, supplyNode.InnerText.Trim());
            }
            if (childTypeNode != null && !string.IsNullOrEmpty(childTypeNode.InnerText))
            {
                AddInParameterList(_db, cmd, "CHILDTYPE", childTypeNode.InnerText);
            }
            if (billtypeNode != null && !string.IsNullOrEmpty(billtypeNode.InnerText))
            {
                AddInParameterList(_db, cmd, "BILLTYPE", billtypeNode.InnerText);
            }
            if (deptNode != null && !string.IsNullOrEmpty(deptNode.InnerText.Trim()))
            {
                _db.AddInParameter(cmd, "DEPTGUID", DbType.String, deptNode.InnerText.Trim());
            }
            if (SpecGuidNode != null && !string.IsNullOrEmpty(SpecGuidNode.InnerText))
            {
                _db.AddInParameter(cmd, "SPECID", DbType.String, SpecGuidNode.InnerText.Trim());
            }
            // Runs outside any transaction on the database created above.
            return _db.ExecuteDataSet(cmd);
            
        }
        

        /// <summary>
        /// 获取单据基本信息
        /// </summary>
        public DataSet GetMasterInfo(string guid)
        {
            // Returns the bill row for the given guid with the warehouse, child-type and supplier
            // names; the guid argument is used instead of the instance's Guid.
            string sql = "SELECT IO.*,WH.WHNAME,OTP.TYPENAME,SP.SNAME FROM WM_IOBILL IO"
                + " LEFT JOIN WM_WAREHOUSE WH ON IO.WHID=WH.WHID "
                + " LEFT JOIN WM_OTHERBILLTYPE OTP ON IO.CHILDTYPE=OTP.GUID "
                + " LEFT JOIN WM_SUPPLIER SP ON IO.SGUID=SP.GUID "
                + " WHERE IO.GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, guid);
            return _db.ExecuteDataSet(cmd, _dbTransaction);
        }

        /// <summary>
        /// 获取单据明细。
        /// </summary>

        public DataSet GetDetailInfo(string guid)
        {
            // Returns the detail rows of the given bill in SHOWORDER order, with material-master,
            // warehouse, position, supplier, charge sort, project and requisition names joined in.
            string sql = "SELECT IO.*"
        + " ,MAT.BATCHFLAG "
        + " ,MAT.PRICEPLAN "
        + " ,MAT.PLANP "
        + " ,MAT.CSTORAGE "
        + " ,MAT.LSTOCKPRI "
        + " ,MAT.PP "
        + " ,MAT.MP "
        + " ,MAT.AP "
        + " ,WH.WHNAME "
        + " ,WHPOS.WHNAME AS WHPOSNAME "
        + " ,SP.SNAME "
        + " ,CS.CSNAME "
        + " ,PROJ.PNAME "
        + " ,RE.REQUISITENAME "
        + " , IOBILL.REQUSITENAME "
        + " FROM WM_IOBILLDETAIL IO"
        + " LEFT JOIN WM_MATCODE MAT ON IO.MGUID=MAT.GUID "
        + " LEFT JOIN WM_WAREHOUSE WH ON IO.WHID=WH.WHID "
        + " LEFT JOIN WM_WAREHOUSE WHPOS ON IO.WHPOSID=WHPOS.WHID"
        + " LEFT JOIN WM_SUPPLIER SP ON IO.SGUID=SP.GUID "
        + " LEFT JOIN WM_CHARGESORT CS ON IO.CSID=CS.CSID "
        + " LEFT JOIN WM_PROJECT PROJ ON IO.PID=PROJ.PID "
        + " LEFT JOIN WM_REQUISITION RE ON IO.OBID=RE.GUID "
        + " LEFT JOIN WM_IOBILLDETAIL IO1 ON IO1.GUID=IO.RUBRICOBDID "
        + " LEFT JOIN WM_IOBILL IOBILL ON IO1.BILLGUID= IOBILL.GUID "
        + " WHERE IO.BILLGUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " ORDER BY IO.SHOWORDER "
        ;
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, guid);
            return _db.ExecuteDataSet(cmd, _dbTransaction);
        }

        /// <summary>
        /// 更新原始单据
        /// </summary>
        protected virtual void UpdateOriginalBill(BillMaterial mat) { }

        /// <summary>
        /// 取消确认前更新原始单据
        /// </summary>
        protected virtual void UpdateOriginalBill_UndoConfirm(BillMaterial mat) { }

        #region 验证

        /// <summary>
        /// 删除单据之前验证。
        /// </summary>
        protected virtual void ValidateDelete()
        {
            // The Guid presence check and the system-enabled check run before the database is
            // read.
            ValidateParemeter_Guid();
            ValidateSysStatus();
            // 已确认的单据不能删除
            string sql = "SELECT CREATORGUID,STATE FROM WM_IOBILL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, Guid);
            DataTable dt = _db.ExecuteDataSet(cmd, _dbTransaction).Tables[0];
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                // A confirmed bill (STATE 1) cannot be deleted and has to be unconfirmed first.
                if (Convert.ToInt32(dr["STATE"]) == 1)
                {
                    throw new Exception("此单据已确认，不能删除。");
                }
                // Only the creator may delete; the stored CREATORGUID is trimmed before it is
                // compared with the current login's guid.
                if (dr["CREATORGUID"].ToString().Trim() != Login.UserGuid)
                {
                    throw new Exception("只能删除本人编制的单据。");
                }
            }
            else
            {
                throw new Exception("未找到对应单据。");
            }
        }


        /// <summary>
        /// 修改单据之前验证。
        /// </summary>
        protected virtual void ValidateUpdate()
        {
            // Update needs both the Guid and the caller's stamp, then checks the system, the
            // stored state and stamp, and finally the subclass's header and detail rules.
            ValidateParemeter_Guid();
            ValidateParemeter_Stamp();
            ValidateSysStatus();
            ValidateRecordStatus();
            ValidateMasterInfo();
            ValidateDetailInfo();
        }

        /// <summary>
        /// 新增单据之前验证。
        /// </summary>
        protected virtual void ValidateInsert()
        {
            // No Guid or stamp checks run, because InsertBillMasterInfo assigns a fresh Guid and
            // stamp itself.
            ValidateSysStatus();
            ValidateMasterInfo();
            ValidateDetailInfo();
        }

        /// <summary>
        /// 反确认前验证
        /// </summary>
        protected virtual void ValidateUndoConfirm()
        {
            // The header checks run before the detail checks, which rely on BillMaterials having
            // been filled by UndoConfirm_Init.
            ValidateMasterInfo_UndoConfirm();
            ValidateDetailInfo_UndoConfirm();
        }

        /// <summary>
        /// 验证参数
        /// </summary>
        protected void ValidateParemeter_Guid()
        {
            // Rejects a null or empty Guid, since every update, delete and undo statement locates
            // its rows by it.
            if (string.IsNullOrEmpty(Guid))
            {
                throw new Exception("缺少Guid参数。");
            }
        }

        /// <summary>
        /// 验证参数
        /// </summary>
        protected void ValidateParemeter_Stamp()
        {
            // The stamp compare in ValidateRecordStatus casts UpdateStamp to double, which would
            // throw on null, so this check must come first.
            if (!UpdateStamp.HasValue)
            {
                throw new Exception("缺少UpdateStamp参数。");
            }
        }

        /// <summary>
        /// 验证物资系统是否已经启用
        /// </summary>
        protected virtual void ValidateSysStatus()
        {
            // A Sys.CurrentState of 0 blocks insert, update and delete.
            if (Sys.CurrentState == 0)
            {
                throw new Exception("物资系统尚未启用，不能进行操作。");
            }
        }

        /// <summary>
        /// 验证单据编号
        /// </summary>
        protected void ValidateBillCode()
        {
            // Skipped unless NeedCheckBillCode is set; when it runs, a match against any bill in
            // the table counts as a duplicate.
            if (NeedCheckBillCode)
            {
                string sql = "SELECT count(*) FROM WM_IOBILL WHERE dbo.kyupper(BILLID)=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
                DbCommand cmd = _db.GetSqlStringCommand(sql);
                // The code is uppercased here and dbo.kyupper is applied to the stored column, so
                // "ab-1" and "AB-1" count as the same code; reading BillCode may generate it
                // first.
                _db.AddInParameter(cmd, "p1", DbType.String, BillCode.ToUpper());
                if (Convert.ToInt32(_db.ExecuteScalar(cmd, _dbTransaction)) > 0)
                {
                    throw new Exception("单据编号已存在。");
                }
            }
        }

        /// <summary>
        /// 验证会计期间
        /// </summary>
        protected virtual void ValidateAccountDate()
        {
            // CheckAccountDate works out the accounting year and month for AccountDate and writes
            // them back, so this call is what fills AccountYear and AccountMonth before a write.
            int accountYear, accountMonth;
            BaseData.AccountPeriod.CheckAccountDate(AccountDate, _db, _dbTransaction, out accountYear, out accountMonth);
            AccountYear = accountYear;
            AccountMonth = accountMonth;
        }

        /// <summary>
        /// 验证仓库
        /// </summary>
        /// <param name="checkRight">是否检查用户的操作权限</param>
        protected virtual void ValidateWarehouseStateAndRight(bool checkRight)
        {
            // A bill without a warehouse fails here before the warehouse state and access check
            // runs.
            if (string.IsNullOrEmpty(WHID))
            {
                throw new Exception("仓库属性未设置。");
            }
            BaseData.Warehouse.CheckStateAndRight(WHID, checkRight, _db, _dbTransaction);
        }

        /// <summary>
        /// 反确认前验证
        /// </summary>
        protected virtual void ValidateMasterInfo_UndoConfirm()
        {
            // Requires a loaded State; a State of 0 means not confirmed and cannot be undone, and
            // a null State throws from .Value.
            if (State.Value == 0)
            {
                throw new Exception("此单据尚未确认，不能进行反确认。");
            }
            // Undo checks the warehouse state without the user-rights check, then re-derives the
            // accounting period from the stored date.
            ValidateWarehouseStateAndRight(false);
            ValidateAccountDate();
        }

        /// <summary>
        /// Blocks undo when either query finds this detail row's Guid referenced, both checks
        /// reusing the single p1 parameter.
        /// </summary>
        private void CheckUsed(BillMaterial mat)
        {
            //是否已被领料单引用
            String sql = "SELECT COUNT(1) FROM WM_IOBILLDETAIL WHERE (RUBRICOBDID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + " OR OBDID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + ")";
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, mat.Guid);
            // The first query counts detail rows that point to this row as RUBRICOBDID or OBDID;
            // any count above zero stops the undo.
            if (Convert.ToInt32(_db.ExecuteScalar(cmd, _dbTransaction)) > 0)
            {
                throw new Exception("单据已被引用，不能取消确认。");
            }

            //到货通知单明细
            sql = "SELECT COUNT(1) FROM WM_ARRIVALORDERDETAIL WHERE (OBMGUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business) + ")";
            cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, mat.Guid);
            // The second query looks for arrival order detail rows whose OBMGUID points to this
            // row.
            if (Convert.ToInt32(_db.ExecuteScalar(cmd, _dbTransaction)) > 0)
            {
                throw new Exception("单据已被引用，不能取消确认。");
            }
        }

        /// <summary>
        /// 反确认前验证
        /// </summary>
        protected virtual void ValidateDetailInfo_UndoConfirm()
        {
            // A bill with no materials cannot be undone; each row is checked for references,
            // invoice and blend state, and warehouse before its quantity is checked.
            if (BillMaterials.Count > 0)
            {
                //初始每个物料在此单据的汇总数量
                Dictionary<string, double> allMatTotalNumber = new Dictionary<string, double>();
                //初始每个物料在此单据的每个仓库+位置+编号的汇总数量
                Dictionary<string, double> whMatTotalNumber = new Dictionary<string, double>();
                // The key combines material, warehouse, position and uppercased batch; it is
                // reassigned for every row.
                string whFlag = "";
                foreach (BillMaterial mat in BillMaterials)
                {
                    //是否已被领料单引用
                    CheckUsed(mat);

                    //只有未勾兑、未红冲的专用发票物料才能取消确认
                    if (mat.InvoiceKind != InvoiceKind.EvaluationCurrent
                        || (BillFlag == BillFlag.Normal && mat.RubricN1 != null && mat.RubricN1 != 0)
                        || mat.HasInvoice || !string.IsNullOrEmpty(mat.BlandDID))
                    {
                        // Reached unless the row's InvoiceKind is EvaluationCurrent, its
                        // HasInvoice is false, its BlandDID is empty, and, for a Normal bill, its
                        // RubricN1 is null or 0.
                        throw new Exception("单据已被勾兑或红冲过，不能取消确认。");
                    }
                    // This may clear WHPosID when position management is off, which happens before
                    // the position is concatenated into the totals key.
                    ValidateMaterialWarehouse(mat);

                    //按物资统计本单的领用总量。
                    if (!allMatTotalNumber.ContainsKey(mat.MGuid))
                    {
                        // Totals are per-material running sums; N1 must have a value or .Value
                        // throws.
                        allMatTotalNumber.Add(mat.MGuid, mat.N1.Value);
                    }
                    else
                    {
                        allMatTotalNumber[mat.MGuid] = allMatTotalNumber[mat.MGuid] + mat.N1.Value;
                    }

                    //按物资+仓库+位置+编号统计本单的领用总量。
                    whFlag = mat.MGuid + mat.WHID + mat.WHPosID + mat.MatBatch.ToUpper();
                    if (!whMatTotalNumber.ContainsKey(whFlag))
                    {
                        whMatTotalNumber.Add(whFlag, mat.N1.Value);
                    }
                    else
                    {
                        whMatTotalNumber[whFlag] = whMatTotalNumber[whFlag] + mat.N1.Value;
                    }

                    // The totals passed are running sums up to and including this row, not the
                    // bill's final totals; for example two rows of one material with N1 of 3 and 5
                    // pass 3 on the first call and 8 on the second.
                    ValidateMaterielNumber_UndoConfirm(mat, allMatTotalNumber[mat.MGuid], whMatTotalNumber[whFlag]);

                }
            }
            else
            {
                // The message asks the user to add materials.
                throw new Exception("请设置物料。");
            }
        }

        /// <summary>
        /// 验证确认状态。
        /// </summary>
        protected void ValidateRecordStatus()
        {
            // One read supplies the stored code, confirmation state and stamp used by the update
            // checks.
            string sql = "SELECT STATE,UPDATESTAMP,BILLID,CREATORGUID FROM WM_IOBILL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "p1", DbType.String, Guid);
            DataTable dt = _db.ExecuteDataSet(cmd, _dbTransaction).Tables[0];
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                // The stored bill code overwrites the caller's value, so an Update keeps the
                // existing number on both master and detail rows.
                BillCode = dr["BILLID"].ToString();
                // A confirmed bill cannot be edited.
                if (Convert.ToInt32(dr["STATE"]) == 1)
                {
                    throw new Exception("此单据已确认，不能修改。");
                }
                // Same 0.001 ms stamp comparison as UndoConfirm_Init; any write by another session
                // since this client loaded the bill changes the stored stamp and the update is
                // refused.
                TimeSpan ts = DateTime.FromOADate((double)(UpdateStamp))
                    - DateTime.FromOADate(Convert.ToDouble(dr["UPDATESTAMP"]));
                if (Math.Abs(ts.TotalMilliseconds) > 0.001)
                {
                    throw new Exception("此单据已被其他用户处理。");
                }
            }
            else
            {
                throw new Exception("未找到对应单据。");
            }
        }

        /// <summary>
        /// 验证物料金额
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="enterTotalMoney">物料在本单据中的总金额。</param>
        public void ValidateMaterialMoney(BillMaterial mat, double enterTotalMoney)
        {
        }

        protected virtual void ValidateMaterialWarehouse(BillMaterial mat)
        {
            // The error message names the row by ShowOrder so the user can find the line.
            if (string.IsNullOrEmpty(mat.WHID))
            {
                throw new Exception("第" + mat.ShowOrder + "行物料仓库属性未设置。");
            }
            // When warehouse position management is off, any position on the row is cleared, so it
            // is saved as null; otherwise the position is checked through Warehouse.CheckPosition.
            if (Parameters.WarehousePositionUsed == 0)//不启用仓库货位管理时
            {
                mat.WHPosID = null;
            }
            else
            {
                BaseData.Warehouse.CheckPosition(mat.WHPosID, mat.ShowOrder, _db, _dbTransaction);
            }
        }

        /// <summary>
        /// 物料基本检查
        /// </summary>
        /// <param name="mat"></param>
        protected void ValidateMaterialBasic(BillMaterial mat)
        {
            // Each check raises an error naming the row's ShowOrder; the checks stop at the first
            // failure.
            if (string.IsNullOrEmpty(mat.MGuid))
            {
                throw new Exception("第" + mat.ShowOrder + "行物料MGuid属性尚未设置");
            }
            if (!mat.UnitFlag.HasValue)
            {
                throw new Exception("第" + mat.ShowOrder + "行物料是否主计量单位属性未设置!");
            }
            // N has to have a value; zero passes, and only negative quantities are rejected.
            if (!mat.N.HasValue)
            {
                throw new Exception("第" + mat.ShowOrder + "行物料数量未设置!");
            }
            else
            {
                if (mat.N.Value < 0)
                {
                    throw new Exception("第" + mat.ShowOrder + "行物料数量必须大于等于0!");
                }
            }
        }
        #endregion
    }

}
