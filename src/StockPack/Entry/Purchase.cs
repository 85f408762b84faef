/*
 * Implements the purchase stock-in bill on top of InBill. It requires a supplier, and it checks
 * each material line for a nonzero quantity, a nonzero unit price and a source reference. On
 * confirm and undo-confirm it writes back to the bills each line came from. Normal bills hand each
 * line to ArrivalOrder. Red-flush (Rubric) bills first pass lines that have an OBDID to
 * ReturnedPurchaseInvoice, then adjust the red-flushed totals on the blue WM_IOBILLDETAIL row
 * named by RubricOBDID, then move the arrival order's in-stock count the opposite way. Every read
 * and write uses the database and transaction given to the constructor, so they commit or roll
 * back together with the bill.
 */
using System;
using System.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.StockPack;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Solvarix.SyncPlant.MIS.Bll.WM.PurchasePack;

namespace Solvarix.SyncPlant.MIS.Bll.WM.StockPack.Entry
{
	/// <summary>
	/// 采购入库单
	/// </summary>
	internal class Purchase : InBill
	{
		/// <summary>
		/// The database and transaction go to the base class; the source-bill updates below read
		/// them back as _db and _dbTransaction.
		/// </summary>
		public Purchase(Database db, DbTransaction dbTransaction)
			: base(db, dbTransaction)
		{

		}

		protected override BillType BillType
		{
			get
			{
				return Solvarix.SyncPlant.MIS.Bll.WM.StockPack.BillType.Purchase;
			}
		}

		protected override string BillID
		{
			get { return "CGRKD"; }
		}

		/// <summary>
		/// The supplier check runs first, so a bill without SGuid fails before the code, account
		/// date or warehouse checks are made.
		/// </summary>
		protected override void ValidateMasterInfo()
		{
			if (string.IsNullOrEmpty(this.SGuid))
			{
				throw new Exception("请选择供应商。");
			}

			ValidateBillCode();
			ValidateAccountDate();
			ValidateWarehouseStateAndRight(true);
		}

		/// <summary>
		/// Only an exact zero is rejected, so negative quantities or prices pass these checks.
		/// </summary>
		public override void ValidateMaterialNumber(BillMaterial mat, double enterTotalNumber, double enterWHTotalNumber)
		{
			if (mat.N1.Value == 0)
			{
				throw new Exception("第" + mat.ShowOrder + "行物料数量不能为0。");
			}

			if (mat.FP1.Value == 0)
			{
				throw new Exception("第" + mat.ShowOrder + "行物料单价不能为0。");
			}

			// A line fails only when all three source references are empty; any one of them is
			// enough.
			if (string.IsNullOrEmpty(mat.OBID) && string.IsNullOrEmpty(mat.OBDID) && string.IsNullOrEmpty(mat.RubricOBDID))
			{
				throw new Exception("第" + mat.ShowOrder + "行物料源单号或源单明细号未设置。");
			}
		}			

		/// <summary>
		/// 更新源单
		/// </summary>
		protected override void UpdateOriginalBill(BillMaterial mat)
		{
			// A bill flag other than Normal or Rubric updates no source bill.
			if (this.BillFlag == BillFlag.Normal)
			{
				ArrivalOrder arrOrder = new ArrivalOrder();
				arrOrder.StockInConfirmCallBack(mat, this._db, this._dbTransaction);
			}
			else if (this.BillFlag == BillFlag.Rubric)
			{
				if (!string.IsNullOrEmpty(mat.OBDID))//白单来
				{
					ReturnedPurchaseInvoice returnInvoice = new ReturnedPurchaseInvoice();
					returnInvoice.StockInConfirmCallBack(mat, this._db, this._dbTransaction);
				}
	
				// LEFTN and LEFTM are what is still open for red-flushing on the blue line: its
				// quantity and money minus what earlier red bills already took.
				string sql = "SELECT OBID,OBDID,N1-RUBRICN1 AS LEFTN,FM-RUBRICMONEY AS LEFTM,RUBRICN1,RUBRICN0,RUBRICMONEY,INVOICETYPE FROM WM_IOBILLDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
				DbCommand dbCommand = this._db.GetSqlStringCommand(sql);
				this._db.AddInParameter(dbCommand, "p1", DbType.String, mat.RubricOBDID);
				DataTable dt = this._db.ExecuteDataSet(dbCommand, this._dbTransaction).Tables[0];
				if (dt.Rows.Count > 0)
				{
					// Example: blue N1 10 with RUBRICN1 4 leaves 6, so a red line of 7 is
					// rejected, while a red line of 5 passes and RUBRICN1 becomes 9.
					double canRubricN1 = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["LEFTN"]), 6);
					double canRubricMoney = BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["LEFTM"]), 2);
					// Only blue lines with invoice type 0 or 1 may be red-flushed; the message
					// names these as current-period estimate and current-period invoice.
					if (Convert.ToInt32(dt.Rows[0]["INVOICETYPE"]) != 0 && Convert.ToInt32(dt.Rows[0]["INVOICETYPE"]) != 1)
					{
						throw new Exception("第" + mat.ShowOrder + "行物料对应蓝单的到票类别必须是本期估价或本期到票。");
					}

					if (mat.N1.Value > canRubricN1)
					{
						throw new Exception("第" + mat.ShowOrder + "行物料红冲数量不能超过对应蓝单的可红冲数量。");
					}

					if (mat.FM.Value > canRubricMoney)
					{
						throw new Exception("第" + mat.ShowOrder + "行物料红冲金额不能超过对应蓝单的可红冲金额。");
					}

					// RUBRICN0 is written only when the red line carries N0, so a missing N0
					// leaves the blue line's stored value unchanged.
					sql = "UPDATE WM_IOBILLDETAIL SET RUBRICN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
					if (mat.N0 != null)
					{
						sql += ",RUBRICN0=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
					}
					sql += ",RUBRICMONEY= " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
					dbCommand = this._db.GetSqlStringCommand(sql);
					this._db.AddInParameter(dbCommand, "p1", DbType.String, Convert.ToDouble(dt.Rows[0]["RUBRICN1"]) + mat.N1.Value);              
					if (mat.N0 != null)
					{
						this._db.AddInParameter(dbCommand, "p2", DbType.String, Convert.ToDouble(dt.Rows[0]["RUBRICN0"]) + mat.N0.Value);
					}                    
					// New totals are the stored totals plus this line, so several red bills
					// against one blue line add up.
					this._db.AddInParameter(dbCommand, "p3", DbType.Double, BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["RUBRICMONEY"]), 2) + mat.FM.Value);
					this._db.AddInParameter(dbCommand, "p4", DbType.String, mat.RubricOBDID);
					this._db.ExecuteNonQuery(dbCommand, this._dbTransaction);

					//红入时，返冲采购入库的入库情况
					ArrivalOrder arrOrder = new ArrivalOrder();
					// The in-stock count that is reduced belongs to the arrival order behind the
					// blue line (its OBID and OBDID), not to this red line.
					arrOrder.DecreaseInStockNumber(dt.Rows[0]["OBID"].ToString(), dt.Rows[0]["OBDID"].ToString(), mat.N1.Value, mat.N0, mat.ShowOrder,
						this._db, this._dbTransaction);
				}
				else
				{
					// A missing blue line throws, which aborts the whole confirm.
					throw new Exception("第" + mat.ShowOrder + "行物料红冲的蓝字入库单明细已不存在。");
				}
			}
		}

		/// <summary>
		/// 更新源单（反审核）
		/// </summary>
		protected override void UpdateOriginalBill_UndoConfirm(BillMaterial mat)
		{
			// Undo repeats the confirm steps in reverse direction, returning the red totals and
			// arrival counts to their values before the confirm.
			if (this.BillFlag == BillFlag.Normal)
			{
				ArrivalOrder arrOrder = new ArrivalOrder();
				arrOrder.StockInUndoConfirmCallBack(mat, this._db, this._dbTransaction);
			}
			else if (this.BillFlag == BillFlag.Rubric)
			{
				if (!string.IsNullOrEmpty(mat.OBDID))//白单来
				{
					ReturnedPurchaseInvoice returnInvoice = new ReturnedPurchaseInvoice();
					returnInvoice.StockInUndoConfirmCallBack(mat, this._db, this._dbTransaction);
				}

				string sql = "SELECT OBID,OBDID,RUBRICN1,RUBRICN0,RUBRICMONEY FROM WM_IOBILLDETAIL WHERE GUID=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
				DbCommand dbCommand = this._db.GetSqlStringCommand(sql);
				this._db.AddInParameter(dbCommand, "p1", DbType.String, mat.RubricOBDID);
				DataTable dt = this._db.ExecuteDataSet(dbCommand, this._dbTransaction).Tables[0];
				if (dt.Rows.Count > 0)
				{
					// Undo may not remove more than has been red-flushed; with RUBRICN1 9, a line
					// of 5 leaves 4, while a line of 10 throws.
					if (mat.N1.Value > BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["RUBRICN1"]), 6))
					{
						throw new Exception("第" + mat.ShowOrder + "行物料数量不能超过对应蓝单的红冲数量。");
					}

					sql = "UPDATE WM_IOBILLDETAIL SET RUBRICN1=" + SqlHelper.Parameter("p1", SolvarixDB.Business);
					if (mat.N0 != null)
					{
						sql += ",RUBRICN0=" + SqlHelper.Parameter("p2", SolvarixDB.Business);
					}
					sql += ",RUBRICMONEY= " + SqlHelper.Parameter("p3", SolvarixDB.Business) + " WHERE GUID=" + SqlHelper.Parameter("p4", SolvarixDB.Business);
					dbCommand = this._db.GetSqlStringCommand(sql);
					this._db.AddInParameter(dbCommand, "p1", DbType.String, Convert.ToDouble(dt.Rows[0]["RUBRICN1"]) - mat.N1.Value);
					if (mat.N0 != null)
					{
						// This N0 check throws before ExecuteNonQuery, so the update never runs
						// when it fails.
						if (mat.N0.Value > BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["RUBRICN0"]), 6))
						{
							throw new Exception("第" + mat.ShowOrder + "行物料数量不能超过对应蓝单的红冲数量。");
						}
						this._db.AddInParameter(dbCommand, "p2", DbType.String, BillFrameWork.Round(Convert.ToDouble(dt.Rows[0]["RUBRICN0"]), 6) - mat.N0.Value);
					}
					this._db.AddInParameter(dbCommand, "p3", DbType.String, Convert.ToDouble(dt.Rows[0]["RUBRICMONEY"]) - mat.FM);
					this._db.AddInParameter(dbCommand, "p4", DbType.String, mat.RubricOBDID);
					this._db.ExecuteNonQuery(dbCommand, this._dbTransaction);

					//撤销红冲时，返冲被红冲的采购入库单的入库情况
					ArrivalOrder arrOrder = new ArrivalOrder();
					// IncreaseInStockNumber gives back the quantity that DecreaseInStockNumber
					// took from the same arrival order line at confirm.
					arrOrder.IncreaseInStockNumber(dt.Rows[0]["OBID"].ToString(), dt.Rows[0]["OBDID"].ToString(), mat.N1.Value, mat.N0, mat.ShowOrder,
						this._db, this._dbTransaction);
				}
				else
				{
					throw new Exception("第" + mat.ShowOrder + "行物料红冲的蓝字入库单明细已不存在。");
				}
			}
		}
	}

	/// <summary>
	/// Purchase is internal, so callers outside the assembly reach it only through this factory and
	/// see it as a Bill bound to their database and transaction.
	/// </summary>
	public class PurchaseFactory : InBillFactory
	{
		public override Bill Create(Database db, DbTransaction dbTransaction)
		{
			return new Purchase(db, dbTransaction);
		}
	}
}
