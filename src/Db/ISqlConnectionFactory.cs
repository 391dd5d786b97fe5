using Microsoft.Data.SqlClient;

namespace Erkennung.Db
{
    public interface ISqlConnectionFactory
    {
        /// <summary>
        /// The certificate flag defaults to false for every caller that leaves it out.
        /// </summary>
        public SqlConnection CreateConnection(bool TrustServerCertificate = false);
    }

}
