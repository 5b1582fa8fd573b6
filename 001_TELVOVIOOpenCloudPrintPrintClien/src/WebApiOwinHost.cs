/*
 * Starts and stops a self-hosted OWIN Web API server that runs the Startup configuration at a
 * configured address. StartOwinHostAsync and StopOwinHostAsync share the owinHostServer handle.
 * Start disposes any running host before opening a new one, and stop disposes the handle and
 * clears it. Start reports failure as false instead of throwing. The two RunClient methods send
 * test requests to the host's own address and log the results.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using Microsoft.Owin.Hosting;
using Owin;
using Autofac;
using TELVOVIO.OpenCloudPrint.IOC;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    public class WebApiOwinHost : TELVOVIO.OpenCloudPrint.Interfaces.IWebApiOwinHost
    {
        /// <summary>
        /// Read from the WebApiOwinHostAddress app setting, with a built-in local default on port
        /// 9112 when the setting is absent or empty. It may hold "*" as a host wildcard, which the
        /// client calls below replace with a concrete host.
        /// </summary>
        private string baseAddress = string.IsNullOrEmpty(ConfigurationManager.AppSettings["WebApiOwinHostAddress"]) ?
            "http://localhost:9112/" : ConfigurationManager.AppSettings["WebApiOwinHostAddress"];

        /// <summary>
        /// Handle of the running host, or null when stopped; disposing it stops listening.
        /// </summary>
        private IDisposable owinHostServer = null;

        private static ILogFactory log4NetFactory = new Log4NetFactory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Task<bool> StartOwinHostAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Disposing first lets a repeated start reopen the same address.
                if (owinHostServer != null)
                {
                    owinHostServer.Dispose();
                }
                owinHostServer = WebApp.Start<Startup>(url: baseAddress);
                logger.Info("Http service Start,listening on " + baseAddress);

                // A missing StartWebApiSwagger setting converts to false; when true, the Swagger
                // UI is opened through the shell with "*" replaced by localhost. A value that is
                // not a boolean throws after the host is already listening, so the task then
                // returns false while the host stays up.
                if (Convert.ToBoolean(ConfigurationManager.AppSettings["StartWebApiSwagger"]) == true)
                {
                    Process.Start(baseAddress.Replace("*", "localhost") + "swagger");
                }
                return true;
            }).ContinueWith<bool>(task =>
            {
                // Any exception from starting is logged and turned into false, so callers never
                // see it thrown.
                if (task.IsFaulted == true)
                {
                    logger.Error(task.Exception);
                    logger.Info("Http service start error.");
                    return false;
                }
                else return true;
            });
        }


        /// <summary>
        /// 异步停止服务监听
        /// </summary>
        public async Task StopOwinHostAsync()
        {
            await Task.Factory.StartNew(() =>
            {
                if (owinHostServer != null)
                {
                    owinHostServer.Dispose();
                    // Clearing the handle keeps a later start from disposing it again.
                    owinHostServer = null;
                }
                logger.Info("Http host Stop!");
            });
        }

        /// <summary>
        /// 异步执行WebApi Get测试
        /// </summary>
        public async Task RunClientGetAsync()
        {
            await Task.Factory.StartNew(() =>
            {
                HttpClient client = new HttpClient();
                // Test GET to api/values at the host's own address, with "*" replaced by
                // 127.0.0.1. Failures are logged by the continuation and not rethrown.
                var response = client.GetAsync(baseAddress.Replace("*", "127.0.0.1") + "api/values").Result;
                logger.Info(response);
                logger.Info(response.Content.ReadAsStringAsync().Result);
            }).ContinueWith(task =>
            {
                if (task.IsFaulted == true)
                {
                    logger.Error(task.Exception);
                }
            });
        }

        /// <summary>
        /// 异步执行WebApi Post测试
        /// </summary>
        public async Task RunClientPostAsync()
        {
            // Test POST of a sample Contact to api/contact. There is no continuation, so a
            // non-success status raised by EnsureSuccessStatusCode propagates to the awaiting
            // caller.
            await Task.Factory.StartNew(() =>
            {
                var client = new HttpClient();

                var newContact = new Contact
                {
                    Age = 100,
                    Name = "Sample Tester"
                };

                var address = baseAddress.Replace("*", "127.0.0.1") + "api/contact";
                var uri = new Uri(address);

                var response = client.PostAsJsonAsync(uri.ToString(), newContact).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();

                var resultContact = response.Content.ReadAsAsync<Contact>().GetAwaiter().GetResult();

                logger.Info($"Result: Name: {resultContact.Name} Age: {resultContact.Age}");
            });

        }
    }
}
