// Stand-in for Swashbuckle (Swagger generation for ASP.NET Web API), a library that no registry
// here serves: a plain stand-in with the members that Startup calls. It runs the caller's
// configuration and does nothing else; no Swagger document or UI is served.
using System;
using System.Web.Http;

namespace Swashbuckle.Application
{
    public class SwaggerDocsConfig
    {
        /// <summary>
        /// Names the one API version; nothing is generated from it.
        /// </summary>
        public void SingleApiVersion(string version, string title)
        {
        }
    }

    public class SwaggerEnabledConfiguration
    {
        /// <summary>
        /// Does nothing: no Swagger UI is served.
        /// </summary>
        public void EnableSwaggerUi()
        {
        }
    }

    public static class HttpConfigurationExtensions
    {
        /// <summary>
        /// Runs configure on a new SwaggerDocsConfig; the HttpConfiguration is left as it is.
        /// </summary>
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            configure?.Invoke(new SwaggerDocsConfig());
            return new SwaggerEnabledConfiguration();
        }
    }
}
