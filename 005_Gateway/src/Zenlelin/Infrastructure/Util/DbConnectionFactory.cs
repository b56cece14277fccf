using System.Configuration;
using System.Data;
using Mono.Data.Sqlite;
using Zenlelin.Web.Data;

namespace Zenlelin.Infrastructure.Util
{
    /// <summary>
    /// Opens connections to the Gateway's SQLite database (Web.config's "DefaultConnection").
    /// </summary>
    public static class DbConnectionFactory
    {
        // Read once: a process that later starts System.Web's runtime (as a request does) reads its config anew.
        private static readonly string ConnectionString = ConfigurationManager.ConnectionStrings[ApplicationDbContext.ConnectionStringName].ConnectionString;

        public static IDbConnection Open()
        {
            var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
