using TELVOVIO.OpenCloudPrint.DataAccess;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// Runs SQL on the local SQLite database, print_job present (PrintJobDatabase keeps the schema).
    /// </summary>
    public class SqLiteHelper
    {
        private readonly string connectionString;

        public SqLiteHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Executes the statement on a connection of its own; returns the rows it changed.
        /// </summary>
        public int ExecuteQuery(string sql)
        {
            using (var connection = PrintJobDatabase.Open(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteNonQuery();
            }
        }
    }
}
