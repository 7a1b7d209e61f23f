using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;

namespace Continua.Tests.Web
{
    /// <summary>
    /// The web application folder as the README serves it (src/Continua/Web, built), and an ASP.NET
    /// application domain over it in which a test renders a view from a model it fills. The domain's folder holds
    /// the web folder's config and views and a bin/ with the web folder's assemblies and this test assembly.
    /// </summary>
    public sealed class WebFolder : MarshalByRefObject
    {
        public static string Root => FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public static string Path => System.IO.Path.Combine(Root, "src", "Continua", "Web");

        private static string FindRoot(string folder)
        {
            while (!File.Exists(System.IO.Path.Combine(folder, "Continua.sln")))
                folder = System.IO.Path.GetDirectoryName(folder);
            return folder;
        }

        public static WebFolder CreateDomain()
        {
            var folder = ProgramRunner.NewFolder();
            foreach (var file in new[] { "Web.config", "Global.asax" })
                Link(System.IO.Path.Combine(Path, file), System.IO.Path.Combine(folder, file));
            Link(System.IO.Path.Combine(Path, "Views"), System.IO.Path.Combine(folder, "Views"));
            var bin = Directory.CreateDirectory(System.IO.Path.Combine(folder, "bin")).FullName;
            var tests = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(System.IO.Path.Combine(Path, "bin")).Concat(Directory.GetFiles(tests, "xunit*.dll")))
                Link(file, System.IO.Path.Combine(bin, System.IO.Path.GetFileName(file)));
            Link(typeof(WebFolder).Assembly.Location, System.IO.Path.Combine(bin, System.IO.Path.GetFileName(typeof(WebFolder).Assembly.Location)));
            var domain = (WebFolder)ApplicationHost.CreateApplicationHost(typeof(WebFolder), "/", folder);
            domain.Start();
            return domain;
        }

        /// <summary>
        /// Starts the application with its first request, as a host does.
        /// </summary>
        private void Start()
        {
            var request = new Request();
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(TimeSpan.FromMinutes(1));
        }

        private static void Link(string target, string link)
        {
            if (!File.Exists(link) && !Directory.Exists(link))
                System.Diagnostics.Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
        }

        /// <summary>
        /// Compiles every view of the folder and returns the errors, one line each.
        /// </summary>
        public string[] CompileViews()
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
            return Directory.GetFiles(System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, "Views"), "*.cshtml", SearchOption.AllDirectories)
                .Where(f => System.IO.Path.GetFileName(f) != "_ViewStart.cshtml")
                .Select(f => "~/Views/" + f.Substring(System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, "Views").Length + 1))
                .Select(v =>
                {
                    try
                    {
                        BuildManager.GetCompiledType(v);
                        return null;
                    }
                    catch (HttpCompileException e)
                    {
                        return v + ": " + string.Join("; ", e.Results.Errors.Cast<System.CodeDom.Compiler.CompilerError>().Select(x => x.ErrorText));
                    }
                })
                .Where(e => e != null)
                .ToArray();
        }

        /// <summary>
        /// Renders a view of a controller (a partial one without the layout) from the model that the static
        /// method modelFactory of type factoryType makes in this domain.
        /// </summary>
        public string Render(string controller, string view, bool partial, Type factoryType, string modelFactory)
        {
            var model = factoryType.GetMethod(modelFactory).Invoke(null, null);
            var writer = new StringWriter();
            var httpContext = new HttpContext(new SimpleWorkerRequest("", "", writer));
            HttpContext.Current = httpContext;
            var routeData = new RouteData();
            routeData.Values["controller"] = controller;
            routeData.Values["action"] = view;
            var context = new ControllerContext(new HttpContextWrapper(httpContext), routeData, new ViewController());
            var engine = new Continua.Web.ViewEngine();
            var found = partial ? engine.FindPartialView(context, view, false) : engine.FindView(context, view, null, false);
            found.View.Render(new ViewContext(context, found.View, new ViewDataDictionary(model), new TempDataDictionary(), writer), writer);
            return writer.ToString();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private class ViewController : Controller
        {
        }

        private class Request : SimpleWorkerRequest
        {
            public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);

            public Request() : base("", "", TextWriter.Null)
            {
            }

            public override void EndOfRequest()
            {
                Done.Set();
            }
        }
    }
}
