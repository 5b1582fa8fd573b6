using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;
using TELVOVIO.OpenCloudPrint.Common;

namespace TELVOVIO.OpenCloudPrint.DataAccess
{
    /// <summary>
    /// The local SQLite database: opens connections and creates the print_job table when it is
    /// missing.
    /// </summary>
    public static class PrintJobDatabase
    {
        /// <summary>
        /// The database file Resources\data in the program's folder.
        /// </summary>
        public static readonly string ConnectionString = "Data Source = " + Path.Combine(AppManagementInfo.GetResourcesDir, "data") + ";Version=3";

        /// <summary>
        /// The print_job table; a row inserted without a status is initial (0).
        /// </summary>
        private const string CreatePrintJob = "create table if not exists print_job (id integer primary key autoincrement, job_id text, print_name text, num integer, status integer default 0, note text, version integer, create_time datetime, update_time datetime)";

        /// <summary>
        /// An open connection to the database, with print_job present.
        /// </summary>
        public static DbConnection Open(string connectionString)
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = CreatePrintJob;
                command.ExecuteNonQuery();
            }
            return connection;
        }
    }
}
