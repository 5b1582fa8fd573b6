/*
 * Publishes PrintJobNotification messages through the MediatR container and reads the job table
 * back each time. A first notification inserts the job. A second with the same JobID changes only
 * its status, keeping num, print_name, version and create_time. An "update" carrying the row id
 * sets the status and note. Each publish is waited on before reading, so the handler has finished
 * writing.
 */
using System;
using System.Linq;
using Autofac;
using MediatR;
using TELVOVIO.OpenCloudPrint.DataAccess;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Mediator;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.Model.DataAccess;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.PrintClient
{
    public class PrintJobTests
    {
        [Fact]
        public void PublishedJobsAreRecordedAndTheirStatusMoves()
        {
            Started.Ensure();
            var mediator = MediatorContainer.MediatRContainer.Container.Resolve<IMediator>();
            var jobId = Guid.NewGuid().ToString("N");
            // Milliseconds are set so that the exact equality on create_time checks the stored
            // time keeps them.
            var created = new DateTime(2024, 5, 6, 7, 8, 9, 123);

            mediator.Publish(new PrintJobNotification { JobID = jobId, Status = (int)PrintJobStatus.Printing, PrintName = "PDF", Num = 2, Version = (int)TelegramVersion.V3, CreateTime = created }).Wait();
            mediator.Publish(new PrintJobNotification { JobID = jobId, Status = (int)PrintJobStatus.PrintSuccessH, UpdateTime = DateTime.Now }).Wait();
            var job = new PrintJobManager().GetList().Single(j => j.job_id == jobId);
            // The expected status 2 is the value stored after the second notification. Version V3
            // is stored as 3.
            Assert.Equal(new int?[] { 2, 2, 3 }, new[] { job.status, job.num, job.version });
            Assert.Equal("PDF", job.print_name);
            Assert.Equal(created, job.create_time);

            // The expected value 3 is the stored EnumTaskStatus.PrintFail.
            mediator.Publish(new PrintJobNotification { OperationType = "update", ID = job.id, JobID = jobId, Status = (int)EnumTaskStatus.PrintFail, Note = "failed" }).Wait();
            job = new PrintJobManager().GetList().Single(j => j.job_id == jobId);
            Assert.Equal(3, job.status);
            Assert.Equal("failed", job.note);
        }
    }
}
