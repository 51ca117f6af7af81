// Stand-in for EmbedIO and Swan.Logging (not served by any registry here): a small working web server over
// System.Net.HttpListener with the members VelroTo calls: Web API modules whose controllers are routed by
// [Route] (URL-decoded parameters, a new controller per request), a static folder, and 404 where nothing matches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.Files;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace EmbedIO
{
    public enum HttpVerbs { Any, Delete, Get, Head, Options, Patch, Post, Put }

    public enum HttpListenerMode { EmbedIO, Microsoft }

    public enum WebServerState { Created, Loading, Listening, Stopping, Stopped }

    public class WebServerStateChangedEventArgs : EventArgs
    {
        public WebServerState NewState { get; internal set; }
    }

    public class WebServerOptions
    {
        internal string UrlPrefix;

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefix = urlPrefix.EndsWith("/") ? urlPrefix : urlPrefix + "/";
            return this;
        }

        /// <summary>
        /// The mode is ignored, and the stub always uses System.Net.HttpListener. Real EmbedIO can
        /// use its own listener when EmbedIO mode is chosen.
        /// </summary>
        public WebServerOptions WithMode(HttpListenerMode mode) => this;
    }

    public abstract class WebModuleBase
    {
        internal string BaseRoute;

        internal abstract Task<bool> HandleAsync(HttpContext context, string path);
    }

    public class HttpContext
    {
        internal HttpContext(HttpListenerContext context)
        {
            Request = context.Request;
            Response = context.Response;
        }

        public HttpListenerRequest Request { get; }

        public HttpListenerResponse Response { get; }

        public async Task SendStringAsync(string content, string contentType, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(content);
            Response.ContentType = contentType + "; charset=" + encoding.WebName;
            Response.ContentLength64 = bytes.Length;
            await Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Both flags are ignored and the raw output stream is returned. Real EmbedIO can buffer
        /// the response, and can compress it when the client accepts that.
        /// </summary>
        public Stream OpenResponseStream(bool buffered = false, bool preferCompression = true) => Response.OutputStream;
    }

    public class WebServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<WebModuleBase> modules = new List<WebModuleBase>();

        public event EventHandler<WebServerStateChangedEventArgs> StateChanged;

        public WebServer(Func<WebServerOptions, WebServerOptions> configure)
        {
            listener.Prefixes.Add(configure(new WebServerOptions()).UrlPrefix);
        }

        public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule { BaseRoute = baseRoute };
            configure(module);
            modules.Add(module);
            return this;
        }

        /// <summary>
        /// isImmutable is ignored here, as is the flag passed to WithContentCaching. Real EmbedIO
        /// uses them for caching and cache headers.
        /// </summary>
        public WebServer WithStaticFolder(string baseRoute, string fileSystemPath, bool isImmutable, Action<FileModule> configure)
        {
            var module = new FileModule(fileSystemPath) { BaseRoute = baseRoute };
            configure(module);
            modules.Add(module);
            return this;
        }

        public async Task RunAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            listener.Start();
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs { NewState = WebServerState.Listening });
            using (cancellationToken.Register(listener.Stop))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested) { break; }
                    _ = Task.Run(() => HandleAsync(context));
                }
            }
            listener.Close();
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs { NewState = WebServerState.Stopped });
        }

        async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var context = new HttpContext(listenerContext);
            string path = listenerContext.Request.Url.AbsolutePath;
            try
            {
                bool handled = false;
                foreach (var module in modules)
                {
                    string route = module.BaseRoute.TrimEnd('/');
                    if (path != route && !path.StartsWith(route + "/"))
                        continue;
                    string relative = path.Substring(route.Length);
                    if (handled = await module.HandleAsync(context, relative == "" ? "/" : relative))
                        break;
                }
                if (!handled)
                    context.Response.StatusCode = 404;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // Every exception becomes a bare 500 here. Real EmbedIO turns an HttpException
                // thrown by a controller into that exception's own status code.
                try { context.Response.StatusCode = 500; } catch (Exception) { }
            }
            try { context.Response.Close(); } catch (Exception) { }
        }
    }
}

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }

        public string Route { get; }
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public HttpContext HttpContext { get; internal set; }

        public HttpListenerRequest Request => HttpContext.Request;

        public HttpListenerResponse Response => HttpContext.Response;
    }

    public class WebApiModule : WebModuleBase
    {
        readonly List<Type> controllers = new List<Type>();

        public WebApiModule WithController<TController>() where TController : WebApiController, new()
        {
            controllers.Add(typeof(TController));
            return this;
        }

        internal override async Task<bool> HandleAsync(HttpContext context, string path)
        {
            string[] segments = path.Trim('/').Split('/');
            foreach (var type in controllers)
                foreach (var method in type.GetMethods())
                {
                    var route = method.GetCustomAttribute<RouteAttribute>();
                    if (route == null || (route.Verb != HttpVerbs.Any && route.Verb.ToString().ToUpperInvariant() != context.Request.HttpMethod))
                        continue;
                    string[] parts = route.Route.Trim('/').Split('/');
                    var values = new Dictionary<string, string>();
                    bool match = parts.Length == segments.Length;
                    for (int i = 0; match && i < parts.Length; i++)
                    {
                        if (parts[i].StartsWith("{") && parts[i].EndsWith("}"))
                            values[parts[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                        else
                            match = parts[i] == segments[i];
                    }
                    if (!match)
                        continue;
                    var controller = (WebApiController)Activator.CreateInstance(type);
                    controller.HttpContext = context;
                    // Each method parameter must be a string named in the route, and the method
                    // must return Task. Real EmbedIO also converts route values to other parameter
                    // types.
                    await (Task)method.Invoke(controller, method.GetParameters().Select(p => (object)values[p.Name]).ToArray());
                    return true;
                }
            return false;
        }
    }
}

namespace EmbedIO.Files
{
    public class FileModule : WebModuleBase
    {
        readonly string root;

        internal FileModule(string fileSystemPath)
        {
            root = Path.GetFullPath(fileSystemPath);
        }

        public FileModule WithContentCaching(bool value) => this;

        internal override async Task<bool> HandleAsync(HttpContext context, string path)
        {
            string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
                return false;
            context.Response.ContentType = System.Web.MimeMapping.GetMimeMapping(file);
            using (var stream = File.OpenRead(file))
                await stream.CopyToAsync(context.Response.OutputStream);
            return true;
        }
    }
}

namespace Swan.Logging
{
    public static class Logger
    {
        public static void Info(this string message) => Console.WriteLine(message);
    }
}
