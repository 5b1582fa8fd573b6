using Microsoft.Owin.Hosting;
using Owin;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Swashbuckle.Application;
using Autofac;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using TELVOVIO.OpenCloudPrint.IOC;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Interfaces;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    /// <summary>
    /// This is the payload type for the sample POST in WebApiOwinHost.RunClientPostAsync.
    /// </summary>
    public class Contact
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class Startup
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host. 

            HttpConfiguration config = new HttpConfiguration();
            // Swagger documentation and its UI are served from the same self-hosted configuration.
            config.EnableSwagger(c => c.SingleApiVersion("v1", "TELVOVIO.OpenCloudPrint.Owin.WebAPI")).EnableSwaggerUi();

            // The controller comes from the URL segment. For example, POST api/print reaches
            // PrintController.Post, and GET api/shutdownserver stops the process.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            appBuilder.UseWebApi(config);
        }
    }
}
