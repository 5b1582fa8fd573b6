// Stand-in for the OWIN self-host packages (Owin, Microsoft.Owin.Hosting and the Web API OWIN
// adapter), which no registry here serves: the members that Startup and WebApiOwinHost call.
// WebApp.Start runs the startup class's Configuration, takes the HttpConfiguration given to
// UseWebApi and serves it with a Web API HttpServer behind System.Net.HttpListener.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;

namespace Owin
{
    /// <summary>
    /// The application being built by a startup class.
    /// </summary>
    public interface IAppBuilder
    {
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Serves the Web API configuration with this application.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            // This stub accepts only a builder made by WebApp.Start and keeps the configuration on
            // it, while Katana's UseWebApi adds its middleware to any IAppBuilder.
            var builder = app as Microsoft.Owin.Hosting.AppBuilder;
            if (builder == null)
            {
                throw new ArgumentException("The application builder must come from WebApp.Start.", nameof(app));
            }
            builder.Configuration = config;
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    /// <summary>
    /// The application builder handed to the startup class; it keeps the Web API configuration.
    /// </summary>
    internal class AppBuilder : global::Owin.IAppBuilder
    {
        public HttpConfiguration Configuration { get; set; }
    }

    public static class WebApp
    {
        /// <summary>
        /// Configures a new TStartup and serves it on the URL prefix (the host may be * or +) until
        /// the returned object is disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            MethodInfo configure = typeof(TStartup).GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) });
            if (configure == null)
            {
                throw new MissingMethodException(typeof(TStartup).FullName, "Configuration");
            }
            try
            {
                configure.Invoke(Activator.CreateInstance<TStartup>(), new object[] { builder });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            // This stub throws when Configuration never calls UseWebApi, while Katana starts the
            // host with whatever the startup registered.
            if (builder.Configuration == null)
            {
                throw new InvalidOperationException(typeof(TStartup).FullName + ".Configuration did not call UseWebApi.");
            }
            return new WebApiListener(new HttpServer(builder.Configuration), url.EndsWith("/") ? url : url + "/");
        }
    }

    /// <summary>
    /// Hands each request of an HttpListener, on its own task, to a Web API HttpServer.
    /// </summary>
    internal sealed class WebApiListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HttpServer server;
        private readonly HttpMessageInvoker invoker;
        private readonly Task loop;
        private volatile bool stopping;

        public WebApiListener(HttpServer server, string prefix)
        {
            this.server = server;
            invoker = new HttpMessageInvoker(server, false);
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch
            {
                invoker.Dispose();
                server.Dispose();
                throw;
            }
            loop = Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            if (stopping)
            {
                return;
            }
            stopping = true;
            listener.Close();
            loop.Wait(TimeSpan.FromSeconds(5));
            invoker.Dispose();
            server.Dispose();
        }

        private async Task AcceptLoop()
        {
            while (!stopping)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (stopping || e is ObjectDisposedException || e is HttpListenerException)
                {
                    break;
                }
                Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                using (HttpRequestMessage request = ToRequestMessage(context.Request))
                using (HttpResponseMessage answer = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                {
                    await Send(answer, response, context.Request.HttpMethod != "HEAD").ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Web API request " + context.Request.Url + " failed: " + e);
                try
                {
                    response.StatusCode = 500;
                    response.ContentLength64 = 0;
                }
                catch (Exception)
                {
                    // The status line is already sent.
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                    // The client has gone or the listener is closed.
                }
            }
        }

        private static HttpRequestMessage ToRequestMessage(HttpListenerRequest source)
        {
            var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url);
            var body = new MemoryStream();
            if (source.HasEntityBody)
            {
                source.InputStream.CopyTo(body);
            }
            var content = new ByteArrayContent(body.ToArray());
            bool contentHeaders = false;
            foreach (string name in source.Headers.AllKeys)
            {
                string[] values = source.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                {
                    contentHeaders |= content.Headers.TryAddWithoutValidation(name, values);
                }
            }
            if (body.Length > 0 || contentHeaders)
            {
                request.Content = content;
            }
            else
            {
                content.Dispose();
            }
            request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => source.IsLocal);
            return request;
        }

        private static async Task Send(HttpResponseMessage answer, HttpListenerResponse response, bool withBody)
        {
            response.StatusCode = (int)answer.StatusCode;
            if (answer.ReasonPhrase != null)
            {
                response.StatusDescription = answer.ReasonPhrase;
            }
            foreach (var header in answer.Headers)
            {
                if (header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    response.KeepAlive = answer.Headers.ConnectionClose != true;
                    continue;
                }
                foreach (string value in header.Value)
                {
                    response.AppendHeader(header.Key, value);
                }
            }
            byte[] body = new byte[0];
            if (answer.Content != null)
            {
                body = await answer.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                foreach (var header in answer.Content.Headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        response.ContentType = string.Join(", ", header.Value);
                    }
                    else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (string value in header.Value)
                        {
                            response.AppendHeader(header.Key, value);
                        }
                    }
                }
            }
            response.ContentLength64 = body.Length;
            if (withBody)
            {
                await response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
        }
    }
}
