using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Solvarix.Common;
using Solvarix.SyncPlant.Common;
using Xunit;

namespace WM.Tests
{
    /// <summary>Loads db/schema.sql afresh, once, into the tests' own private MariaDB on the port that App.config names.</summary>
    public class DbFixture
    {
        public DbFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "db", "start"))) dir = Path.GetDirectoryName(dir);
            ProcessStartInfo start = new ProcessStartInfo("bash", "db/start --reload") { WorkingDirectory = dir, UseShellExecute = false };
            string port = new MySqlConnector.MySqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings[SolvarixDB.Business].ConnectionString).Port.ToString();
            start.EnvironmentVariables["WM_DB_PORT"] = port;
            start.EnvironmentVariables["WM_DB_DIR"] = "/tmp/wm-mariadb-test-" + port;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("db/start failed");
            }
        }
    }

    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture> { }

    /// <summary>Each test runs as one request of the host, with the configured user signed in.</summary>
    [Collection("db")]
    public abstract class DbTest
    {
        protected DbTest()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            Login.SignIn("USER0000000000000000000000000001", "admin", "管理员", "admin", "ORG0000000000000000000000000001");
        }

        protected static XmlDocument Xml(string text)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        /// <summary>The result's XML, failing the test with the code's ERROR when there is one.</summary>
        protected static XmlDocument Ok(OperateResult result)
        {
            Assert.True(string.IsNullOrEmpty(result.ERROR), result.ERROR);
            return result.XML == null ? null : Xml(result.XML);
        }

        /// <summary>The result itself (GUID, CUSTOMERINFO, UPDATESTAMP), failing the test with the code's ERROR.</summary>
        protected static OperateResult Passed(OperateResult result)
        {
            Ok(result);
            return result;
        }

        protected static object Scalar(string sql)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            return db.ExecuteScalar(db.GetSqlStringCommand(sql));
        }

        protected static int Execute(string sql)
        {
            Database db = DatabaseFactory.CreateDatabase(SolvarixDB.Business);
            return db.ExecuteNonQuery(db.GetSqlStringCommand(sql));
        }
    }
}
