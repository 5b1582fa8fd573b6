using System;

namespace TELVOVIO.OpenCloudPrint.DataAccess.Entities
{
    /// <summary>
    /// One row of the print_job table; status is 0 initial, 1 printing, 2 done or 3 failed.
    /// </summary>
    public class PrintJob
    {
        public long id { get; set; }

        public string job_id { get; set; }

        public string print_name { get; set; }

        public int? num { get; set; }

        public int? status { get; set; }

        public string note { get; set; }

        public int? version { get; set; }

        public DateTime? create_time { get; set; }

        public DateTime? update_time { get; set; }
    }
}
