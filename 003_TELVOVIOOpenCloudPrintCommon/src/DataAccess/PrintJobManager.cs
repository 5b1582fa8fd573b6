/*
 * Maps print_job rows to and from PrintJob objects. Every public method opens its own connection
 * through PrintJobDatabase.Open, which also creates the table if it is missing, and disposes that
 * connection when it returns. Insert and Update both go through Execute, which binds every
 * PrintJob field as a parameter. AddParameter turns nulls into SQL NULL, so the coalesce in Update
 * can tell an omitted field from a set one.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using TELVOVIO.OpenCloudPrint.DataAccess.Entities;

namespace TELVOVIO.OpenCloudPrint.DataAccess
{
    /// <summary>
    /// Reads and writes the rows of print_job in the local database.
    /// </summary>
    public class PrintJobManager
    {
        /// <summary>
        /// The order matters: GetList reads these columns at ordinals 1 to 8 after id at 0, and the
        /// values list in Insert follows the same order.
        /// </summary>
        private const string Columns = "job_id, print_name, num, status, note, version, create_time, update_time";

        /// <summary>
        /// Every row, in id order.
        /// </summary>
        public List<PrintJob> GetList()
        {
            var jobs = new List<PrintJob>();
            using (var connection = PrintJobDatabase.Open(PrintJobDatabase.ConnectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "select id, " + Columns + " from print_job order by id";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        jobs.Add(new PrintJob
                        {
                            id = reader.GetInt64(0),
                            job_id = reader.IsDBNull(1) ? null : reader.GetString(1),
                            print_name = reader.IsDBNull(2) ? null : reader.GetString(2),
                            num = reader.IsDBNull(3) ? (int?)null : Convert.ToInt32(reader.GetValue(3)),
                            status = reader.IsDBNull(4) ? (int?)null : Convert.ToInt32(reader.GetValue(4)),
                            note = reader.IsDBNull(5) ? null : reader.GetString(5),
                            version = reader.IsDBNull(6) ? (int?)null : Convert.ToInt32(reader.GetValue(6)),
                            create_time = reader.IsDBNull(7) ? (DateTime?)null : reader.GetDateTime(7),
                            update_time = reader.IsDBNull(8) ? (DateTime?)null : reader.GetDateTime(8)
                        });
                    }
                }
            }
            return jobs;
        }

        /// <summary>
        /// The id of the newest row of the job, or null when it has none.
        /// </summary>
        public long? FindId(string jobId)
        {
            using (var connection = PrintJobDatabase.Open(PrintJobDatabase.ConnectionString))
            using (var command = connection.CreateCommand())
            {
                // max() always returns one row; when no row matches, its value is NULL, which
                // arrives as DBNull.
                command.CommandText = "select max(id) from print_job where job_id = @job_id";
                AddParameter(command, "@job_id", jobId);
                var id = command.ExecuteScalar();
                // Example: if job "A" has rows with id 4 and 9, the result is 9; if it has no
                // rows, the result is null.
                return id == null || id is DBNull ? (long?)null : Convert.ToInt64(id);
            }
        }

        /// <summary>
        /// Inserts the job as a new row.
        /// </summary>
        public void Insert(PrintJob job)
        {
            // byId is false, so job.id is not bound and the database assigns the autoincrement id.
            Execute("insert into print_job (" + Columns + ") values (@job_id, @print_name, @num, @status, @note, @version, @create_time, @update_time)", job, false);
        }

        /// <summary>
        /// Updates the row of job.id; a null value keeps the row's.
        /// </summary>
        public void Update(PrintJob job)
        {
            // Because of coalesce, a field cannot be set back to NULL through this method. If no
            // row has job.id, nothing changes and no error is raised.
            Execute("update print_job set job_id = coalesce(@job_id, job_id), print_name = coalesce(@print_name, print_name), num = coalesce(@num, num), status = coalesce(@status, status), note = coalesce(@note, note), version = coalesce(@version, version), create_time = coalesce(@create_time, create_time), update_time = coalesce(@update_time, update_time) where id = @id", job, true);
        }

        private void Execute(string sql, PrintJob job, bool byId)
        {
            using (var connection = PrintJobDatabase.Open(PrintJobDatabase.ConnectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Only the Update statement refers to @id.
                if (byId)
                {
                    AddParameter(command, "@id", job.id);
                }
                AddParameter(command, "@job_id", job.job_id);
                AddParameter(command, "@print_name", job.print_name);
                AddParameter(command, "@num", job.num);
                AddParameter(command, "@status", job.status);
                AddParameter(command, "@note", job.note);
                AddParameter(command, "@version", job.version);
                AddParameter(command, "@create_time", job.create_time);
                AddParameter(command, "@update_time", job.update_time);
                command.ExecuteNonQuery();
            }
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null int? boxes to null and becomes DBNull.Value, which gives SQL NULL. Example:
            // num left null makes coalesce(@num, num) keep the stored num.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
