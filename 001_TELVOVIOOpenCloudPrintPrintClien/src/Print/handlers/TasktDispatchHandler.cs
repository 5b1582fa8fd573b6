/*
 * Sends prepared documents to one printer: DispathToPrinter configures a
 * RenderMultiPrintServiceImp with the printer, the dispatch id as request id, and the summary's
 * page size and filter, starts rendering, and returns the service's render results as a JSON
 * array.
 */
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;
using TELVOVIO.OpenCloudPrint.PrintClient.Common;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.exception;
using TELVOVIO.OpenCloudPrint.PrintClient.Print.impl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.handlers
{
    public class TasktDispatchHandler
    {
        private string _dispatchId;

        public TasktDispatchHandler(string dispatchId)
        {
            _dispatchId = dispatchId;
        }

        /// <summary>
        /// The render runs as a separate task, but Result blocks until it ends, so the call is
        /// synchronous; an exception inside reaches the caller wrapped in an AggregateException.
        /// </summary>
        public string DispathToPrinter(DocumentSummaryEntiy dse, string printer)
        {
            Task<string> task = Task.Factory.StartNew<string>(() =>
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                RenderMultiPrintServiceImp multiPrintServiceImp = new RenderMultiPrintServiceImp();
                multiPrintServiceImp.printer = printer;
                multiPrintServiceImp.requestId = this._dispatchId;
                multiPrintServiceImp.documentHeight = dse.pageHeight;
                multiPrintServiceImp.documentWidth = dse.pageWidth;
                multiPrintServiceImp.pageFilter = dse.pageFilter;
                multiPrintServiceImp.StartRender(dse.printDocuments);
                stopwatch.Stop();
                return JsonConvert.SerializeObject(multiPrintServiceImp.rdrList);
            });
            return task.Result;
        }
    }
}
