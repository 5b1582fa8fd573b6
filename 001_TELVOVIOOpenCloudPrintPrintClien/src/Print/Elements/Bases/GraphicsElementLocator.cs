/*
 * Finds the element renderers in the running assembly, registers each one in an Autofac container
 * under its class name, and sends drawing calls to them by that name. LoadGraphicsElementAsync
 * must finish before any Execute method is called, because container stays null until then. Each
 * name resolves to one shared instance whose PageEntity is set just before ExecuteRender. Every
 * call for the same name, including ones run through the async overload, therefore uses that same
 * instance and its PageEntity.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using Autofac;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Interfaces;
using Newtonsoft.Json.Linq;
using System.Drawing;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.Elements.Bases
{
    public class GraphicsElementLocator
    {
        public static long GlobalTransactionID = 0;

        /// <summary>
        /// The scan registers into this builder and Build consumes it, so the loading method is
        /// meant to run once.
        /// </summary>
        public static ContainerBuilder containerBuilder = new ContainerBuilder();

        public static IContainer container;

        private static ILogFactory log4NetFactory = new Log4NetFactory(("Config\\log4net.config"), AppDescriptor.AppName);
        private static ILog logger = log4NetFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// 初始化元素列表对象
        /// </summary>
        /// <returns></returns>
        public static Task<bool> LoadGraphicsElementAsync()
        {
              return Task.Factory.StartNew(() =>
              {
                  //解析当前程序集
                  Assembly assembly = Assembly.GetExecutingAssembly();
                  // GetTypes throws ReflectionTypeLoadException if a type cannot load. That faults
                  // the task, and the continuation then returns false.
                  Type[] alltype = assembly.GetTypes();

                  foreach (Type t in alltype)
                  {
                      // The match is on the interface's simple name as a string, so an interface
                      // with this name in any namespace also qualifies.
                      if (t.GetInterface("IRenderGraphicsElement") != null)
                      {
                          //过滤基类
                          if (t.Name.Contains("RenderElementBase") || t.Name.Contains("IRenderGraphicsElement"))
                          {
                              // Any type whose name contains either string is skipped. This covers
                              // the abstract base, which the container could not build.
                              continue;
                          }
                          // The class name is the lookup key, so Text is resolved as "Text".
                          // SingleInstance makes Autofac keep one instance per name for the
                          // container's lifetime.
                          containerBuilder.RegisterType(t).Named<IRenderGraphicsElement>(t.Name).SingleInstance();
                      }
                  }
                  container = containerBuilder.Build();
              }).ContinueWith((task) =>
              {
                  // Errors from the scan or from Build are logged and turned into false, so the
                  // caller learns of failure only through the result.
                  if (task.IsFaulted)
                  {
                      logger.Error(task.Exception);
                      return false;
                  }
                  return true;
              });
        }

        public static JObject ExecuteRenderGraphicsElement(string graphicsElementName, Graphics graphics, JObject jObject, PageEntity pageEntity)
        {

            // ResolveNamed throws ComponentNotRegisteredException for a name with no registration,
            // rather than returning null.
            IRenderGraphicsElement renderGraphicsElement = container.ResolveNamed<IRenderGraphicsElement>(graphicsElementName);
            if (renderGraphicsElement != null)
            {
                renderGraphicsElement.PageEntity = pageEntity;
                // Passes on the element's own result; Text and Water always return null.
                return renderGraphicsElement.ExecuteRender(graphics, jObject);
            }
            return null;
        }

        public static void ExecuteRenderGraphicsElement(string graphicsElementName,Graphics graphics,JObject jObject, PageEntity pageEntity,float pX,float pY,float trHeight,float tdWidth)
        {
            IRenderGraphicsElement renderGraphicsElement = container.ResolveNamed<IRenderGraphicsElement>(graphicsElementName);
            if (renderGraphicsElement != null)
            {
                renderGraphicsElement.PageEntity = pageEntity;
                 renderGraphicsElement.ExecuteRender(graphics, jObject, pX,pY,trHeight,tdWidth);
            }
        }

        /// <summary>
        /// 執行某一個元素渲染開叫
        /// </summary>
        /// <param name="graphicsElementName"></param>
        /// <param name="jObject"></param>
        public static Task ExecuteRenderGraphicsElementAsync(string graphicsElementName, Graphics graphics, JObject jObject, PageEntity pageEntity)
        {
            // Runs on the thread pool. An exception from resolving or drawing ends up in the
            // returned task and is not logged here.
            return Task.Factory.StartNew(() =>
            {
                IRenderGraphicsElement renderGraphicsElement = container.ResolveNamed<IRenderGraphicsElement>(graphicsElementName);
                if (renderGraphicsElement != null)
                {
                    renderGraphicsElement.PageEntity = pageEntity;                  
                    renderGraphicsElement.ExecuteRender(graphics, jObject);  
                }
            });

        }
    }
}
