using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

namespace SST.Dapper
{
    /// <summary>
    /// Runs SQL through Dapper on a connection opened for each call.
    /// </summary>
    public static class DapperDataLayer
    {
        public static List<T> Query<T>(string connectionString, string sql)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
                return connection.Query<T>(sql).ToList();
        }

        /// <summary>
        /// Returns the number of rows affected; param holds the values of the @names in the SQL.
        /// </summary>
        public static int Execute(string connectionString, string sql, object param = null)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
                return connection.Execute(sql, param);
        }
    }
}
