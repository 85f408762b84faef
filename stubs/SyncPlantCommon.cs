// Stand-in for the platform's Solvarix.SyncPlant.Common: the connection names, the operation log
// (written to SYS_LOG) and the sign-in. The platform's sign-in service is not rebuilt: Login only
// holds the user that the host signed in for the current HttpContext.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.Common
{
    public static class SolvarixDB
    {
        public const string Business = "SolvarixDB.Business";
        public const string System = "SolvarixDB.System";
    }

    public static class Log
    {
        public enum LogType
        {
            Insert, INSERT, insert, Add, ADD, 增加, 添加, 新建, 新建记录, 新增, NEW, OPERATETYPE_ADD, A,
            Update, UPDATE, update, U, 修改, 保存, EDIT, Modify, Mod, BillModify, OPERATETYPE_UPDATE, B,
            Delete, DELETE, delete, Del, 删除, 删除记录, OPERATETYPE_DELETE,
            R, Net
        }

        public static void Write(string table, string module, LogType type, string message)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            DbCommand cmd = db.GetSqlStringCommand("INSERT INTO SYS_LOG(TABLENAME,MODULE,LOGTYPE,MESSAGE,USERGUID,PERSONNAME,LOGTIME) VALUES(@TABLENAME,@MODULE,@LOGTYPE,@MESSAGE,@USERGUID,@PERSONNAME,@LOGTIME)");
            db.AddInParameter(cmd, "TABLENAME", DbType.String, table);
            db.AddInParameter(cmd, "MODULE", DbType.String, module);
            db.AddInParameter(cmd, "LOGTYPE", DbType.String, type.ToString());
            db.AddInParameter(cmd, "MESSAGE", DbType.String, message);
            db.AddInParameter(cmd, "USERGUID", DbType.String, Login.UserGuid);
            db.AddInParameter(cmd, "PERSONNAME", DbType.String, Login.PersonName);
            db.AddInParameter(cmd, "LOGTIME", DbType.DateTime, DateTime.Now);
            db.ExecuteNonQuery(cmd);
        }
    }

    public static class Login
    {
        private const string Key = "Login.UserInfo";

        /// <summary>The host's part: the user signed in for the current request.</summary>
        public static void SignIn(string userGuid, string userId, string personName, string username, string orgGuid)
        {
            Dictionary<string, string> user = new Dictionary<string, string>();
            user["USERGUID"] = userGuid;
            user["USERID"] = userId;
            user["PERSONNAME"] = personName;
            user["USERNAME"] = username;
            user["ORGGUID"] = orgGuid;
            HttpContext.Current.Items[Key] = user;
            lock (Common.UserInfo.SignedIn) Common.UserInfo.SignedIn[userGuid] = user;
        }

        public static Dictionary<string, string> UserInfo
        {
            get { return HttpContext.Current.Items[Key] as Dictionary<string, string> ?? new Dictionary<string, string>(); }
        }

        public static string UserGuid { get { return Value("USERGUID"); } }
        public static string PersonName { get { return Value("PERSONNAME"); } }
        public static string Username { get { return Value("USERNAME"); } }

        public static XmlDocument GetDirectSuperiorOrgInfo()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("R")).AppendChild(doc.CreateElement("GUID")).InnerText = Value("ORGGUID");
            return doc;
        }

        private static string Value(string key)
        {
            string value;
            return UserInfo.TryGetValue(key, out value) ? value : null;
        }
    }

    public static class UserInfo
    {
        internal static readonly Dictionary<string, Dictionary<string, string>> SignedIn = new Dictionary<string, Dictionary<string, string>>();

        public static Dictionary<string, string> GetUserInfo(string userGuid)
        {
            lock (SignedIn) return SignedIn[userGuid];
        }
    }
}
