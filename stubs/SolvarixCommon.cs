// Stand-in for the platform library Solvarix.Common (not served by any registry): the result
// envelope, the DataSet-to-XML cast and the SQL text helpers, written for MariaDB.
using System;
using System.Data;
using System.Globalization;
using System.Xml;

namespace Solvarix.Common
{
    public class OperateResult
    {
        public string XML { get; set; }
        public string ERROR { get; set; }
        public string GUID { get; set; }
        public string UPDATESTAMP { get; set; }
        public string CUSTOMERINFO { get; set; }
        public string CUSTOMERINFO1 { get; set; }
    }

    public static class DataSetCast
    {
        /// <summary>Rows of every table as rowElement elements, one child element per column, under rootElement.</summary>
        public static string DataSetToXml(DataSet ds, string rowElement = "R", string rootElement = "Root")
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(rootElement);
            doc.AppendChild(root);
            foreach (DataTable table in ds.Tables)
                foreach (DataRow row in table.Rows)
                {
                    XmlElement r = doc.CreateElement(rowElement);
                    foreach (DataColumn column in table.Columns)
                        r.AppendChild(doc.CreateElement(XmlConvert.EncodeLocalName(column.ColumnName))).InnerText = Text(row[column]);
                    root.AppendChild(r);
                }
            return doc.OuterXml;
        }

        private static string Text(object value)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public static class SqlHelper
    {
        public static string Parameter(string name, string dbKey)
        {
            return "@" + name;
        }

        public static string SqlLike(string column, string value, bool leading = true, bool trailing = true)
        {
            string pattern = value.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
            pattern = (leading ? "%" : "") + pattern + (trailing ? "%" : "");
            return column + " LIKE " + Literal(pattern) + " ESCAPE '!'";
        }

        public static string SqlDate(string date, string dbKey)
        {
            return SqlDate(Convert.ToDateTime(date), dbKey);
        }

        public static string SqlDate(DateTime date, string dbKey)
        {
            return "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        public static string SqlConcat(string dbKey, params string[] columns)
        {
            return "CONCAT(" + string.Join(",", columns) + ")";
        }

        private static string Literal(string text)
        {
            return "'" + text.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }
}
