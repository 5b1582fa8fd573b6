using System.Threading;
using System.Threading.Tasks;
using MediatR;
using TELVOVIO.OpenCloudPrint.DataAccess;
using TELVOVIO.OpenCloudPrint.DataAccess.Entities;

namespace TELVOVIO.OpenCloudPrint.Mediator
{
    /// <summary>
    /// Records a job in print_job: "update" updates the row of the notification's ID; otherwise
    /// the newest row of its JobID is updated when there is one, as a job's status moves while it
    /// prints, else a row is inserted. Values the notification leaves null keep the row's.
    /// </summary>
    public class PrintJobNotificationHandler : INotificationHandler<PrintJobNotification>
    {
        public Task Handle(PrintJobNotification notification, CancellationToken cancellationToken)
        {
            var manager = new PrintJobManager();
            var id = notification.OperationType == "update" ? notification.ID : manager.FindId(notification.JobID);
            var job = new PrintJob
            {
                job_id = notification.JobID,
                print_name = notification.PrintName,
                num = notification.Num,
                status = notification.Status,
                note = notification.Note,
                version = notification.Version,
                create_time = notification.CreateTime,
                update_time = notification.UpdateTime
            };
            if (id.HasValue)
            {
                job.id = id.Value;
                manager.Update(job);
            }
            else
            {
                manager.Insert(job);
            }
            return Task.CompletedTask;
        }
    }
}
