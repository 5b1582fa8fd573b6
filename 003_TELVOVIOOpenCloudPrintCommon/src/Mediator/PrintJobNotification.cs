using System;
using MediatR;

namespace TELVOVIO.OpenCloudPrint.Mediator
{
    /// <summary>
    /// A print job's state, published to be recorded in print_job. OperationType "update" names
    /// the row by ID; ID is the row's id, Status a print_job code.
    /// </summary>
    public class PrintJobNotification : INotification
    {
        public string OperationType { get; set; }

        public long? ID { get; set; }

        public string JobID { get; set; }

        public int? Status { get; set; }

        public string PrintName { get; set; }

        public int? Num { get; set; }

        public int? Version { get; set; }

        public string Note { get; set; }

        public DateTime? CreateTime { get; set; }

        public DateTime? UpdateTime { get; set; }
    }
}
