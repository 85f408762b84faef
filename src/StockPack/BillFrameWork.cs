/*
 * Runs stock in and out bills through one shared pattern. CreateBillFactory maps a BillType to a
 * factory. CreateBill asks that factory for a Bill bound to a Database and transaction, then
 * copies a BillArg onto it. Run wraps one action on that bill in its own connection and
 * transaction: it commits on success, and on any exception it rolls back and returns the message
 * in OperateResult.ERROR. The methods that return OperateResult all go through Run, and those that
 * save report the bill through Describe. The void methods that take a transaction work inside one
 * their caller owns, so they neither commit nor catch; AddInvoiceNo writes outside any
 * transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack
{
    /// <summary>
    /// 出入库单据框架：按单据类型取得工厂，并在事务中驱动各类单据。
    /// </summary>
    public static class BillFrameWork
    {
        /// <summary>
        /// 金额、数量取整，去掉浮点误差。
        /// </summary>
        public static double Round(double value, int digits)
        {
            // AwayFromZero moves a midpoint away from zero: with 0 digits, 2.5 gives 3 and -2.5
            // gives -3, where the default to-even rounding gives 2 and -2.
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 取得单据工厂，未知类型返回null。
        /// </summary>
        public static BillFactory CreateBillFactory(BillType billType)
        {
            // Entry and Delivery hold factories with the same class names, so the namespace alone
            // decides the direction of the bill. A null factory passed to Run fails inside its
            // try, so the caller gets an ERROR, not an exception.
            switch (billType)
            {
                case BillType.Original: return new Entry.OriginalFactory();
                case BillType.Purchase: return new Entry.PurchaseFactory();
                case BillType.OtherIn: return new Entry.OtherFactory();
                case BillType.MoveIn: return new Entry.TranslateFactory();
                case BillType.CheckFull: return new Entry.CheckFactory();
                case BillType.Fetch: return new Delivery.FetchFactory();
                case BillType.OtherOut: return new Delivery.OtherFactory();
                case BillType.MoveOut: return new Delivery.TranslateFactory();
                case BillType.CheckLose: return new Delivery.CheckFactory();
                default: return null;
            }
        }

        /// <summary>
        /// 是否自动编码（0为手工编码）。
        /// </summary>
        public static OperateResult IsAutoCode(BillFactory factory, XmlDocument xmlDoc)
        {
            // No BillArg is copied; the bill is asked only for its code setting. A missing or
            // empty CHILDTYPE element, looked up anywhere in the request, leaves ChildType null.
            return Run(factory, null, false, (bill, result) =>
            {
                XmlNode childTypeNode = xmlDoc.SelectSingleNode("//CHILDTYPE");
                bill.ChildType = childTypeNode == null || string.IsNullOrEmpty(childTypeNode.InnerText) ? null : childTypeNode.InnerText;
                result.XML = "<Root><R><AUTOCODE>" + bill.AutoCode() + "</AUTOCODE></R></Root>";
            });
        }

        public static OperateResult Find(BillFactory factory, XmlDocument xmlDoc)
        {
            return Run(factory, null, false, (bill, result) => result.XML = DataSetCast.DataSetToXml(bill.Find(xmlDoc), "R"));
        }

        /// <summary>
        /// 取单据主表和明细，用于编辑。
        /// </summary>
        public static OperateResult GetAll(BillFactory factory, string guid)
        {
            return Run(factory, null, false, (bill, result) =>
            {
                XmlDocument master = new XmlDocument();
                XmlDocument mats = new XmlDocument();
                // The result is a Data element holding the first /Root/MASTER node, followed by
                // the whole detail document element.
                master.LoadXml(DataSetCast.DataSetToXml(bill.GetMasterInfo(guid), "MASTER", "Root"));
                mats.LoadXml(DataSetCast.DataSetToXml(bill.GetDetailInfo(guid), "R", "MATS"));
                XmlNode masterNode = master.SelectSingleNode("/Root/MASTER");
                if (masterNode == null)
                {
                    // No master row means no such bill. The throw lets Run roll back and report
                    // the message.
                    throw new Exception("未找到对应单据。");
                }
                result.XML = "<Data>" + masterNode.OuterXml + mats.DocumentElement.OuterXml + "</Data>";
            });
        }

        public static OperateResult Delete(BillFactory factory, BillArg arg)
        {
            // Nothing is described on success, so the result carries only ERROR, and only on
            // failure.
            return Run(factory, arg, false, (bill, result) => bill.Delete());
        }

        public static OperateResult Insert(BillFactory factory, BillArg arg)
        {
            return Run(factory, arg, false, (bill, result) =>
            {
                // Only Insert asks the bill to check its code; Update does not.
                bill.NeedCheckBillCode = true;
                bill.Insert();
                Describe(bill, result);
            });
        }

        public static OperateResult Update(BillFactory factory, BillArg arg)
        {
            return Run(factory, arg, false, (bill, result) => { bill.Update(); Describe(bill, result); });
        }

        /// <summary>
        /// 确认：未保存的单据先保存，再记账。
        /// </summary>
        public static OperateResult Confirm(BillFactory factory, BillArg arg)
        {
            // Confirm and UndoConfirm pass true, so CreateBill sets NeedCheckMatNumber; every
            // other Run call passes false.
            return Run(factory, arg, true, (bill, result) => { bill.Confirm(); Describe(bill, result); });
        }

        /// <summary>
        /// 在调用者的事务中生成并确认单据（盘点损溢单）。
        /// </summary>
        public static void Confirm(BillFactory factory, BillArg arg, Database db, DbTransaction dbTrans)
        {
            // Unlike the Run-based overload, this one neither commits nor catches. An exception
            // reaches the caller, who owns the transaction and decides on rollback.
            Bill bill = CreateBill(factory, arg, true, db, dbTrans);
            bill.Confirm();
        }

        public static OperateResult UndoConfirm(BillFactory factory, BillArg arg)
        {
            return Run(factory, arg, true, (bill, result) => { bill.UndoConfirm(); Describe(bill, result); });
        }

        /// <summary>
        /// 首次入库引用，增加发票号。
        /// </summary>
        public static void AddInvoiceNo(string billGuid, string invoiceNo)
        {
            // Uses its own connection outside any caller's transaction. An unknown GUID updates no
            // row and raises nothing.
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand("UPDATE WM_IOBILL SET INVOICENO=" + SqlHelper.Parameter("INVOICENO", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("GUID", SolvarixDB.Business));
            db.AddInParameter(cmd, "INVOICENO", DbType.String, invoiceNo);
            db.AddInParameter(cmd, "GUID", DbType.String, billGuid);
            db.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// 调拨确认：生成并确认调拨出库单和调拨入库单，明细的OBID为调拨单GUID。
        /// </summary>
        public static void TransferStockConfirm(string transferGuid, BillArg outArg, BillArg inArg, Database db, DbTransaction dbTrans)
        {
            foreach (BillArg arg in new BillArg[] { outArg, inArg })
            {
                // Both BillArg objects are changed in place before any bill is made, so the caller
                // sees BillFlag Normal and State 0 afterwards.
                arg.BillFlag = BillFlag.Normal;
                arg.State = 0;
            }
            Bill outBill = CreateBill(new Delivery.TranslateFactory(), outArg, true, db, dbTrans);
            // OBID is set after CreateBill, which does not copy it, and before Confirm. The out
            // bill is confirmed before the in bill, both in the caller's transaction.
            outBill.OBID = transferGuid;
            outBill.Confirm();
            Bill inBill = CreateBill(new Entry.TranslateFactory(), inArg, true, db, dbTrans);
            inBill.OBID = transferGuid;
            inBill.Confirm();
        }

        /// <summary>
        /// 调拨取消确认：先撤消调拨入库单，再撤消调拨出库单。
        /// </summary>
        public static void TransferStockUndoConfirm(string transferGuid, Database db, DbTransaction dbTrans)
        {
            // Each undo finds its bill by source GUID alone. UndoBySource copies no BillArg and
            // leaves NeedCheckMatNumber as the factory made it.
            UndoBySource(new Entry.TranslateFactory(), transferGuid, db, dbTrans);
            UndoBySource(new Delivery.TranslateFactory(), transferGuid, db, dbTrans);
        }

        /// <summary>
        /// 盘点取消确认：撤消盘盈入库单和盘亏出库单。
        /// </summary>
        public static void CheckStockUndoConfirm(string checkGuid, Database db, DbTransaction dbTrans)
        {
            UndoBySource(new Entry.CheckFactory(), checkGuid, db, dbTrans);
            UndoBySource(new Delivery.CheckFactory(), checkGuid, db, dbTrans);
        }

        private static void UndoBySource(BillFactory factory, string sourceGuid, Database db, DbTransaction dbTrans)
        {
            Bill bill = factory.Create(db, dbTrans);
            bill.OBID = sourceGuid;
            bill.UndoConfirm();
        }

        private static Bill CreateBill(BillFactory factory, BillArg arg, bool checkNumber, Database db, DbTransaction dbTrans)
        {
            Bill bill = factory.Create(db, dbTrans);
            // Set before the arg check, so it applies even when arg is null.
            bill.NeedCheckMatNumber = checkNumber;
            if (arg != null)
            {
                // Every listed field is copied as given, nulls included, so an empty value in the
                // BillArg overwrites whatever the factory set.
                bill.Guid = arg.Guid;
                bill.BillCode = arg.BillCode;
                bill.WHID = arg.WHID;
                bill.BillFlag = arg.BillFlag;
                bill.ChildType = arg.ChildType;
                bill.SGuid = arg.SGuid;
                bill.RequsiteName = arg.RequsiteName;
                bill.Acceptor = arg.Acceptor;
                bill.AccountDate = arg.AccountDate;
                bill.InvoiceNO = arg.InvoiceNO;
                bill.Remark = arg.Remark;
                bill.State = arg.State;
                bill.UpdateStamp = arg.UpdateStamp;
                bill.BillMaterials = arg.BillMaterials;
            }
            return bill;
        }

        /// <summary>
        /// 保存后的单据GUID、单号和时间戳。
        /// </summary>
        private static void Describe(Bill bill, OperateResult result)
        {
            result.GUID = bill.Guid;
            result.CUSTOMERINFO = bill.BillCode;
            // A bill without a stamp leaves UPDATESTAMP null, and Show then omits it.
            result.UPDATESTAMP = bill.UpdateStamp.HasValue ? bill.UpdateStamp.Value.ToString("R") : null;
        }

        /// <summary>
        /// 在一个事务中执行单据操作，失败时回滚并返回错误信息。
        /// </summary>
        private static OperateResult Run(BillFactory factory, BillArg arg, bool checkNumber, Action<Bill, OperateResult> action)
        {
            OperateResult result = new OperateResult();
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            // The using disposes the connection after the commit or the rollback.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The transaction exists before the bill, so factory.Create and everything the
                // action reads or writes share it.
                DbTransaction dbTrans = conn.BeginTransaction();
                try
                {
                    Bill bill = CreateBill(factory, arg, checkNumber, db, dbTrans);
                    action(bill, result);
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception rolls back, even one raised before a write. Fields the action
                    // set before failing stay in the result next to ERROR.
                    dbTrans.Rollback();
                    result.ERROR = ex.Message;
                }
            }
            return result;
        }
    }
}
