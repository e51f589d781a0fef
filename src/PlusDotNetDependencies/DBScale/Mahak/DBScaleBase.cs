/*
 * Builds a SQL Server connection string from a DBScaleConnectionInfo and checks whether the server
 * can be reached by opening and then closing a connection. Derived classes can reuse
 * GenerateConnection for their own queries.
 */
using System.Data.SqlClient;

namespace PlusDotNetDependencies.DBScale.Mahak
{
    public class DBScaleBase
    {
        /// <summary>
        /// Any exception from Open becomes false, so the caller learns only that the connection
        /// failed, not why.
        /// </summary>
        public bool TestConnection(DBScaleConnectionInfo dBScaleConnection)
        {
            using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
                try
                {
                    cnn.Open();
                    cnn.Close();
                    return true;
                }
                catch
                {
                    return false;
                }
        }


        protected string GenerateConnection(DBScaleConnectionInfo connectionInfo)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.InitialCatalog = connectionInfo.Database;
            builder.DataSource = connectionInfo.Server;
            // Windows authentication is turned off, so UserName and Password alone authenticate
            // the connection.
            builder.IntegratedSecurity = false;
            builder.UserID = connectionInfo.UserName;
            builder.Password = connectionInfo.Password;
            return builder.ConnectionString;
        }
    }
}
