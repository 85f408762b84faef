/*
 * Reads and writes warehouse-system parameters stored as SPID/SPVALUE rows in WM_SYSPARAMETER.
 * Each typed property calls Get(spid), which uppercases the id, reads the value on a new database
 * connection and yields "0" when the row is missing, empty or unreadable; the property then
 * converts that string to a number. Get() returns all parameters at once as XML: a template of
 * defaults, plus SysState, overlaid with whichever stored rows match its element names. Update
 * takes such an XML document and upserts each child of Data in its own transaction, refusing a
 * change to DELIVERYEXCEEDALLOWED while negative stock amounts exist.
 */
using System;
using System.Xml;
using Solvarix.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.SyncPlant.Common;
using System.Data.Common;
using System.Data;
namespace Solvarix.SyncPlant.MIS.Bll.WM.SysConfig
{
    /// <summary>
    /// 系统参数存储
    /// </summary>
    public class Parameters
    {
        /// <summary>
        /// 物料自动编码
        /// </summary>
        public static int MaterialAutoCode
        {
            // Every property re-reads the database on each access. A stored value that is not a
            // whole number in Int16 range makes Convert.ToInt16 throw; the int return type only
            // widens the short.
            get { return Convert.ToInt16(Get("MaterialAutoCode")); }
        }

        public static int DefaultPricePlan
        {
            get { return Convert.ToInt16(Get("DefaultPricePlan")); }
        }

        public static int SupplierAutoCode
        {
            get { return Convert.ToInt16(Get("SupplierAutoCode")); }
        }

        /// <summary>
        /// 记录物料的货位组合
        /// </summary>
        public static int WarehousePositionUsed
        {
            get { return Convert.ToInt16(Get("WarehousePositionUsed")); }
        }

        /// <summary>
        /// 启用物料调换
        /// </summary>
        public static int CurrentMaterialUsed
        {
            get { return Convert.ToInt16(Get("CurrentMaterialUsed")); }
        }

        /// <summary>
        /// 启用短缺料调换
        /// </summary>
        public static int MaterialReplacedWithAll
        {
            get { return Convert.ToInt16(Get("MaterialReplacedWithAll")); }
        }

        /// <summary>
        /// 供应商强制到明细分类
        /// </summary>
        public static int SupplierWithEndSort
        {
            get { return Convert.ToInt16(Get("SupplierWithEndSort")); }
        }

        /// <summary>
        /// 物料强制到明细分类
        /// </summary>
        public static int MaterialWithEndSort
        {
            get { return Convert.ToInt16(Get("MaterialWithEndSort")); }
        }

        /// <summary>
        /// 采购订单-允许多次下达采购订单
        /// </summary>
        public static int RequirementTimesOrderAllowed
        {
            get { return Convert.ToInt16(Get("RequirementTimesOrderAllowed")); }
        }

        /// <summary>
        /// 采购订单-允许从物料生成采购订单
        /// </summary>
        public static int PurchaseOrderFromMat
        {
            get { return Convert.ToInt16(Get("PurchaseOrderFromMat")); }
        }

        /// <summary>
        /// 采购订单-允许从计划生成采购订单
        /// </summary>
        public static int PurchaseOrderFromPlan
        {
            get { return Convert.ToInt16(Get("PurchaseOrderFromPlan")); }
        }

        /// <summary>
        /// 到货单-允许从物料手工添加生成到货单
        /// </summary>
        public static int ArrivalOrderFromMat
        {
            get { return Convert.ToInt16(Get("ArrivalOrderFromMat")); }
        }

        /// <summary>
        /// 到货单-允许从采购订单生成到货单
        /// </summary>
        public static int ArrivalOrderFromPurchase
        {
            get { return Convert.ToInt16(Get("ArrivalOrderFromPurchase")); }
        }

        /// <summary>
        /// 采购发票-单价超过采购订单范围的比例
        /// </summary>
        public static double APExceedPricePercent
        {
            get { return Convert.ToDouble(Get("APExceedPricePercent")); }
        }
        /// <summary>
        /// 采购发票退货单-允许从物料手工添加生成到货单
        /// </summary>
        public static int RetrunedPurchaseInvoiceFromMat
        {
            // The key passed to Get is spelled differently from this property's name; only the key
            // has to match the stored SPID and the XML element.
            get { return Convert.ToInt16(Get("ReturnedPurchaseInvoiceFromMat")); }
        }

        /// <summary>
        /// 采购发票退货单-允许从采购发票生成退货单
        /// </summary>
        public static int RetrunedPurchaseInvoiceFromArrival
        {
            get { return Convert.ToInt16(Get("ReturnedPurchaseInvoiceFromArrival")); }
        }

        /// <summary>
        /// 请购单-允许从物料手工添加生成请购单
        /// </summary>
        public static int RequisitionFromMat
        {
            get { return Convert.ToInt16(Get("RequisitionFromMat")); }
        }

        /// <summary>
        /// 请购单-允许从物料需求单检索生成请购单
        /// </summary>
        public static int RequisitionFromQuirement
        {
            get { return Convert.ToInt16(Get("RequisitionFromQuirement")); }
        }

        /// <summary>
        /// 请购单-请购时提醒检查物料库存信息
        /// </summary>
        public static int RequisitionCheckWhenApply
        {
            get { return Convert.ToInt16(Get("RequisitionCheckWhenApply")); }
        }

        /// <summary>
        /// 请购单-审核时提醒检查物料库存信息
        /// </summary>
        public static int RequisitionCheckWhenAudit
        {
            get { return Convert.ToInt16(Get("RequisitionCheckWhenAudit")); }
        }

        /// <summary>
        /// 请购单-批准时提醒检查物料库存信息  　
        /// </summary>
        public static int RequisitionCheckWhenApprove
        {
            get { return Convert.ToInt16(Get("RequisitionCheckWhenApprove")); }
        }

        /// <summary>
        /// 采购计划-允许多次下达采购计划
        /// </summary>
        public static int RequirementTimesPlanAllowed
        {
            get { return Convert.ToInt16(Get("RequirementTimesPlanAllowed")); }
        }

        /// <summary>
        /// 采发比价表-询比价格参考基价采用
        /// </summary>
        public static int RequestPriceTaxIncluded
        {
            get { return Convert.ToInt16(Get("RequestPriceTaxIncluded")); }
        }

        /// <summary>
        /// 控制短缺料申请费用
        /// </summary>
        public static int ControlRequisitionFee
        {
            get { return Convert.ToInt16(Get("ControlRequisitionFee")); }
        }

        /// <summary>
        /// 短缺料到货单确认到货时，自动结束未到货数为0时采购订单
        /// </summary>
        public static int CloseArrivalOrderAlways
        {
            get { return Convert.ToInt16(Get("CloseArrivalOrderAlways")); }
        }

        /// <summary>
        /// 根据不到位领料电子回执结束短缺料申请
        /// </summary>
        public static int CloseRequisitionAlways
        {
            get { return Convert.ToInt16(Get("CloseRequisitionAlways")); }
        }

        /// <summary>
        /// 允许投标采购产生的电子回执数量超情况
        /// </summary>
        public static double EDNumberPercent
        {
            get { return Convert.ToDouble(Get("EDNumberPercent")); }
        }

        /// <summary>
        /// 允许超库存出库
        /// </summary>
        public static int DeliveryExceedAllowed
        {
            get { return Convert.ToInt16(Get("DeliveryExceedAllowed")); }
        }

        /// <summary>
        /// 仓库参数-操作时区分仓库权限
        /// </summary>
        public static int WarehouseWithRights
        {
            get { return Convert.ToInt16(Get("WarehouseWithRights")); }
        }

        public static int BarCodeInOut
        {
            get { return Convert.ToInt16(Get("BarCodeInOut")); }
        }
        /// <summary>
        /// 获取物资系统参数XML
        /// </summary>
        /// <returns>物资系统参数XML</returns>
        public static OperateResult Get()
        {
            string XmlParam;
            OperateResult or = new OperateResult();
            XmlDocument xmlDoc = new XmlDocument();
            // 初始化参数
            XmlParam = "<Data>"
                    + "<SysState>" + Sys.CurrentState + "</SysState>"
                    + "<MATERIALAUTOCODE>0</MATERIALAUTOCODE>"
                    + "<DEFAULTPRICEPLAN>0</DEFAULTPRICEPLAN>"
                    + "<SUPPLIERAUTOCODE>0</SUPPLIERAUTOCODE>"
                    + "<WAREHOUSEPOSITIONUSED>0</WAREHOUSEPOSITIONUSED>"
                    + "<CURRENTMATERIALUSED>0</CURRENTMATERIALUSED>"
                    + "<MATERIALREPLACEDWITHALL>1</MATERIALREPLACEDWITHALL>"
                    + "<SUPPLIERWITHENDSORT>1</SUPPLIERWITHENDSORT>"
                    + "<MATERIALWITHENDSORT>1</MATERIALWITHENDSORT>"
                + "<PURCHASEORDERFROMMAT>0</PURCHASEORDERFROMMAT>"
                    + "<PURCHASEORDERFROMPLAN>1</PURCHASEORDERFROMPLAN>"
                    + "<ARRIVALORDERFROMMAT>0</ARRIVALORDERFROMMAT>"
                    + "<ARRIVALORDERFROMPURCHASE>1</ARRIVALORDERFROMPURCHASE>"
                    + "<APEXCEEDPRICEPERCENT>0</APEXCEEDPRICEPERCENT>"
                    + "<RETURNEDPURCHASEINVOICEFROMMAT>0</RETURNEDPURCHASEINVOICEFROMMAT>"
                    + "<RETURNEDPURCHASEINVOICEFROMARRIVAL>1</RETURNEDPURCHASEINVOICEFROMARRIVAL>"
                    + "<REQUISITIONFROMMAT>1</REQUISITIONFROMMAT>"
                    + "<REQUISITIONFROMQUIREMENT>1</REQUISITIONFROMQUIREMENT>"
                    + "<REQUISITIONCHECKWHENAPPLY>0</REQUISITIONCHECKWHENAPPLY>"
                    + "<REQUISITIONCHECKWHENAUDIT>0</REQUISITIONCHECKWHENAUDIT>"
                    + "<REQUISITIONCHECKWHENAPPROVE>0</REQUISITIONCHECKWHENAPPROVE>"
                    + "<REQUIREMENTTIMESPLANALLOWED>0</REQUIREMENTTIMESPLANALLOWED>"
                    + "<REQUESTPRICETAXINCLUDED>1</REQUESTPRICETAXINCLUDED>"
                    + "<CLOSEARRIVALORDERALWAYS>0</CLOSEARRIVALORDERALWAYS>"
                         + "<CLOSEREQUISITIONALWAYS>0</CLOSEREQUISITIONALWAYS>"
                         + "<EDNUMBERPERCENT>0</EDNUMBERPERCENT>"
                    + "<DELIVERYEXCEEDALLOWED>0</DELIVERYEXCEEDALLOWED>"
                    + "<WAREHOUSEWITHRIGHTS>1</WAREHOUSEWITHRIGHTS>"
                    + "<CONTROLREQUISITIONFEE>0</CONTROLREQUISITIONFEE>"
                    + "<BARCODEINOUT>0</BARCODEINOUT>"
                    + "<REQUIREMENTTIMESORDERALLOWED>0</REQUIREMENTTIMESORDERALLOWED></Data>";
            // These defaults apply only to this XML: for a missing row the properties read "0", so
            // WarehouseWithRights returns 0 while this XML reports 1 for WAREHOUSEWITHRIGHTS.
            xmlDoc.LoadXml(XmlParam);

            try
            {
                // All rows are read on a new connection outside any transaction.
                string sql = "SELECT * FROM WM_SYSPARAMETER";
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(sql);
                DataSet ds = db.ExecuteDataSet(dbCommand);
                DataTable dt = ds.Tables[0];

                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each row's SPID is used as an element name in an XPath query; XPath is
                        // case sensitive, so only SPIDs stored in upper case, as Update writes
                        // them, overwrite a default, and rows with no matching element are
                        // ignored.
                        XmlNode node = xmlDoc.SelectSingleNode("//" + dt.Rows[i]["SPID"]);
                        if (node != null)
                            node.InnerText = dt.Rows[i]["SPVALUE"].ToString();
                    }
                }
                // XML is set only when the query succeeds; on failure the caller gets the
                // exception message in ERROR and no XML.
                or.XML = xmlDoc.InnerXml;
            }
            catch (Exception ex)
            {
                or.ERROR = ex.Message;
            }

            return or;
        }

        /// <summary>
        /// 获取物资系统参数
        /// </summary>
        /// <param name="spid">参数ID</param>
        /// <returns>物资系统参数</returns>
        public static string Get(string spid)
        {
            // A missing row makes ExecuteScalar return null, so the ToString call throws and the
            // catch leaves spValue at "0"; any database error ends the same way.
            string spValue = "0";
            try
            {
                string sql = "SELECT SPVALUE FROM WM_SYSPARAMETER WHERE SPID=" + SqlHelper.Parameter("SPID", SolvarixDB.Business);
                // Uppercasing lets the properties pass mixed-case names such as "MaterialAutoCode"
                // and still match the upper-case SPIDs that Update stores.
                spid = spid.ToUpper();
                Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
                DbCommand dbCommand = db.GetSqlStringCommand(sql);
                db.AddInParameter(dbCommand, "SPID", DbType.String, spid);
                spValue = db.ExecuteScalar(dbCommand).ToString();
                // A value stored empty or NULL (a setting posted blank) reads as the default "0".
                if (!string.IsNullOrEmpty(spValue))
                    return spValue;
                else
                    return "0";
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return spValue;
        }
        /// <summary>
        /// 物资系统参数更新
        /// </summary>
        /// <param name="xmlDoc">XML文档</param>
        /// <returns>是否有错误</returns>
        public static OperateResult Update(XmlDocument xmlDoc)
        {
            OperateResult or = new OperateResult();

            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand dbCommand;
            string sql;


            // Each child element of the first Data element is one parameter: its upper-cased name
            // becomes SPID and its trimmed text SPVALUE.
            XmlNode EssentialXmlNode = xmlDoc.SelectSingleNode("//Data");
            XmlNodeList spNodes = EssentialXmlNode.ChildNodes;
            if (spNodes.Count > 0)
            {
                for (int i = 0; i < spNodes.Count; i++)
                {
                    string spid = spNodes[i].Name.ToUpper();

                    // An ACTION child is not stored as a parameter.
                    if (spid == "ACTION")
                        continue;

                    string spValue = spNodes[i].InnerText.Trim();

                    sql = "";
                    // Each parameter gets its own connection and transaction, so parameters
                    // written earlier stay committed when a later one fails.
                    DbConnection conn = db.CreateConnection();
                    try
                    {
                        conn.Open();
                        DbTransaction trans = conn.BeginTransaction();


                        try
                        {
                            // 禁止超库存操作，那么判断实时库存是否存在负数金额，如果存在，那么不允许。
                            if (spid == "DELIVERYEXCEEDALLOWED")
                            {
                                // The negative-stock check runs only when the posted value is "0",
                                // Sys.CurrentState is 1 and the stored value, read through the
                                // DeliveryExceedAllowed property on a separate connection, is not
                                // already 0; e.g. stored 1 and posted 0 triggers it.
                                if (spValue == "0")
                                {
                                    if (Sys.CurrentState == 1)
                                    {
                                        if (spValue != DeliveryExceedAllowed.ToString())
                                        {
                                            sql = "SELECT MGUID FROM WM_MATSTOCK WHERE FM<0";
                                            dbCommand = db.GetSqlStringCommand(sql);
                                            object obj = db.ExecuteScalar(dbCommand, trans);
                                            // ExecuteScalar gives the MGUID of the first row with
                                            // a negative FM, or null when there is none; the throw
                                            // rolls back only this parameter's transaction.
                                            if (obj != null && obj.ToString() != "")
                                            {
                                                throw new Exception("实时库存存在金额为负的物料，【库存参数-允许超库存出库】选项不能更改。");
                                            }
                                        }
                                    }
                                }
                            }

                            sql = "SELECT SPVALUE FROM WM_SYSPARAMETER WHERE SPID=" + SqlHelper.Parameter("SPID", SolvarixDB.Business);
                            dbCommand = db.GetSqlStringCommand(sql);
                            db.AddInParameter(dbCommand, "SPID", DbType.String, spid);
                            object result = db.ExecuteScalar(dbCommand, trans);
                            // This is an upsert: insert the row when none is stored, otherwise
                            // update it, whatever its value.
                            if (result == null)
                            {
                                // Both statements name SPID and SPVALUE the same way, so the two
                                // AddInParameter calls below serve the insert and the update
                                // alike.
                                sql = "INSERT INTO WM_SYSPARAMETER(SPID,SPVALUE)" +
                                      "VALUES(" + SqlHelper.Parameter("SPID", SolvarixDB.Business) + "," + SqlHelper.Parameter("SPVALUE", SolvarixDB.Business) + ")";
                            }
                            else
                            {
                                sql = "UPDATE WM_SYSPARAMETER SET SPVALUE=" + SqlHelper.Parameter("SPVALUE", SolvarixDB.Business) + " WHERE SPID=" + SqlHelper.Parameter("SPID", SolvarixDB.Business);
                            }
                            dbCommand = db.GetSqlStringCommand(sql);
                            db.AddInParameter(dbCommand, "SPID", DbType.String, spid);
                            db.AddInParameter(dbCommand, "SPVALUE", DbType.String, spValue);
                            db.ExecuteNonQuery(dbCommand, trans);
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The failure is recorded and the loop goes on to the next parameter;
                            // ERROR keeps only the message of the last failure.
                            trans.Rollback();
                            or.ERROR = ex.Message;
                        }
                    }
                    finally
                    {
                        // The finally block disposes the connection on every path; an exception
                        // from Open or BeginTransaction is not caught here and leaves Update after
                        // this dispose.
                        conn.Dispose();
                    }

                }
                // The change is logged once per call, and only when no parameter failed.
                if (string.IsNullOrEmpty(or.ERROR))
                    Log.Write("WM_SYSPARAMETER", "物资系统参数", Log.LogType.BillModify, "更新物资系统参数");
            }

            return or;

        }
    }

}
