// Stand-in for Enterprise Library's Data block (Microsoft.Practices.EnterpriseLibrary.Data), which
// no registry serves: only the members that src/ calls, each handed on to MySqlConnector's
// DbProviderFactory. SQL Server's "DELETE <table> ..." shorthand is given its FROM here.
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        private static readonly Regex DeleteWithoutFrom = new Regex(@"^(\s*DELETE)(?!\s+FROM\b)\s+", RegexOptions.IgnoreCase);
        /// <summary>
        /// Every Database here uses MySqlConnector's factory, and CreateDatabase reads only the
        /// connection string, never its providerName. Enterprise Library instead chooses the
        /// database class and provider from the providerName of the configured connection string.
        /// </summary>
        private readonly DbProviderFactory factory = MySqlConnectorFactory.Instance;
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DbConnection CreateConnection()
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string sql)
        {
            DbCommand command = factory.CreateCommand();
            command.CommandText = DeleteWithoutFrom.Replace(sql, "$1 FROM ");
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType type)
        {
            AddInParameter(command, name, type, null);
        }

        public void AddInParameter(DbCommand command, string name, DbType type, object value)
        {
            DbParameter parameter = factory.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = Coerce(type, value);
            command.Parameters.Add(parameter);
        }

        public void SetParameterValue(DbCommand command, string name, object value)
        {
            command.Parameters[name].Value = Coerce(command.Parameters[name].DbType, value);
        }

        /// <summary>
        /// Like SqlClient, a value given as text for a numeric, date or flag parameter is
        /// converted to the parameter's type before it is sent.
        /// </summary>
        private static object Coerce(DbType type, object value)
        {
            if (value == null) return System.DBNull.Value;
            if (!(value is string)) return value;
            switch (type)
            {
                case DbType.Int16: return System.Convert.ToInt16(value);
                case DbType.Int32: return System.Convert.ToInt32(value);
                case DbType.Int64: return System.Convert.ToInt64(value);
                case DbType.Double: return System.Convert.ToDouble(value);
                case DbType.Decimal: return System.Convert.ToDecimal(value);
                case DbType.Boolean: return System.Convert.ToBoolean(value);
                case DbType.Date:
                case DbType.DateTime: return System.Convert.ToDateTime(value);
                default: return value;
            }
        }

        public DataSet ExecuteDataSet(CommandType type, string sql)
        {
            DbCommand command = GetSqlStringCommand(sql);
            command.CommandType = type;
            return ExecuteDataSet(command);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            using (DbConnection connection = OpenConnection(command))
                return Fill(command);
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            Enlist(command, transaction);
            return Fill(command);
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            using (DbConnection connection = OpenConnection(command))
                return command.ExecuteNonQuery();
        }

        public int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            Enlist(command, transaction);
            return command.ExecuteNonQuery();
        }

        public object ExecuteScalar(DbCommand command)
        {
            using (DbConnection connection = OpenConnection(command))
                return command.ExecuteScalar();
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            Enlist(command, transaction);
            return command.ExecuteScalar();
        }

        private DbConnection OpenConnection(DbCommand command)
        {
            DbConnection connection = CreateConnection();
            connection.Open();
            command.Connection = connection;
            command.Transaction = null;
            return connection;
        }

        private static void Enlist(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
        }

        private DataSet Fill(DbCommand command)
        {
            DataSet dataSet = new DataSet();
            DbDataAdapter adapter = factory.CreateDataAdapter();
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
            return dataSet;
        }
    }

    public static class DatabaseFactory
    {
        private static ConnectionStringSettingsCollection connectionStrings;

        /// <summary>
        /// The connection string of that name in the running program's config file, read as a
        /// file: once the host has set an HttpContext, Mono's ConfigurationManager looks for a web
        /// site's configuration instead.
        /// </summary>
        public static Database CreateDatabase(string name)
        {
            if (connectionStrings == null)
            {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
                connectionStrings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings;
            }
            ConnectionStringSettings settings = connectionStrings[name];
            if (settings == null)
                throw new ConfigurationErrorsException("No connection string named " + name + ".");
            return new Database(settings.ConnectionString);
        }
    }
}
