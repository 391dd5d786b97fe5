/*
 * Builds SQL Server connections from one stored connection string, applying a fixed connect
 * timeout and, on request, forcing certificate trust for that call.
 */
using Microsoft.Data.SqlClient;

namespace Erkennung.Db
{
    public class SqlConnectionFactory : ISqlConnectionFactory
    {
        private readonly string ConnectionString;
        private readonly int ConnectionTimeoutSeconds;

        public SqlConnectionFactory(string ConnectionString, int ConnectionTimeoutSeconds = 31)
        {
            this.ConnectionString = ConnectionString;
            this.ConnectionTimeoutSeconds = ConnectionTimeoutSeconds;
        }

        public SqlConnection CreateConnection(bool TrustServerCertificate = false)
        {
            // Parses the stored string again on every call, so the constructor's timeout always
            // replaces any ConnectTimeout already in the string.
            var Builder = new SqlConnectionStringBuilder(ConnectionString)
            {
                ConnectTimeout = ConnectionTimeoutSeconds
            };
            if (TrustServerCertificate)
            {
                Builder.TrustServerCertificate = true;
            }
            return new SqlConnection(Builder.ConnectionString);
        }
    }
}
