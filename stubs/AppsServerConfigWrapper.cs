// Stand-in for the maker's application-server configuration (Melnotro.NetConfiguration): the
// settings are read from the web application's Web.config (appSettings and the "TasksService"
// connection string); relative paths are taken from the application's base folder.
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using Npgsql;

namespace Melnotro.NetConfiguration.Classes
{
    public enum DatabaseType
    {
        ORACLE,
        POSTGRESQL
    }

    public sealed class AppsServerConfigWrapper
    {
        public static AppsServerConfigWrapper Instance { get; } = new AppsServerConfigWrapper();

        public string IndetityServiceUrl => Setting("IdentityServiceUrl");

        public string VaultServiceUrl => Setting("VaultServiceUrl");

        /// <summary>The event service stand-in writes to the file this setting names.</summary>
        public string EdsServiceUrl => FullPath(Setting("EdsServiceUrl"));

        public DatabaseType DbType => (DatabaseType)Enum.Parse(typeof(DatabaseType), Setting("DbType"), true);

        public string DbUserName => new NpgsqlConnectionStringBuilder(ConnectionString).Username;

        public string GetDataPath(string name) => Path.Combine(FullPath(Setting("DataPath")), name);

        public DbConnection CreateConnection(bool open)
        {
            var connection = new NpgsqlConnection(ConnectionString);
            if (open)
            {
                connection.Open();
            }

            return connection;
        }

        internal string ConnectionString => ConfigurationManager.ConnectionStrings["TasksService"].ConnectionString;

        private static string Setting(string name) => ConfigurationManager.AppSettings[name];

        private static string FullPath(string path) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
    }
}
