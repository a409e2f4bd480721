// 替代品：APIContainer 所用的 Nancy 成员，按其调用方写成；NancyHost 用 HttpListener 服务已加载程序集中的每个 NancyModule 子类
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Nancy
{
    public class Request
    {
        /// <summary>
        /// 查询参数，Query["id"] 没有时为 null
        /// </summary>
        public NameValueCollection Query { get; set; }
        public Stream Body { get; set; }
    }

    public class NancyModule
    {
        internal readonly Dictionary<string, Func<dynamic, object>> Routes = new Dictionary<string, Func<dynamic, object>>();

        public Request Request { get; set; }

        public void Get(string path, Func<dynamic, object> action)
        {
            Routes["GET " + path.Trim('/')] = action;
        }

        public void Post(string path, Func<dynamic, object> action)
        {
            Routes["POST " + path.Trim('/')] = action;
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// 把请求正文的 JSON 转成 T
        /// </summary>
        public static T Bind<T>(this NancyModule module)
        {
            using (StreamReader reader = new StreamReader(module.Request.Body, Encoding.UTF8))
            {
                // This stub binds only the JSON body, whereas Nancy also binds query, form and
                // route values.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class NancyHost
    {
        private readonly Uri baseUri;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// 启动时已加载程序集中的 NancyModule 子类
        /// </summary>
        private List<Type> moduleTypes;

        public NancyHost(Uri baseUri)
        {
            this.baseUri = baseUri;
            string prefix = baseUri.ToString();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        public void Start()
        {
            moduleTypes = ModuleTypes().ToList();
            Stubs.HttpServer.Serve(listener, Handle);
        }

        private static IEnumerable<Type> ModuleTypes()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    if (type.IsSubclassOf(typeof(NancyModule)) && !type.IsAbstract) yield return type;
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Substring(baseUri.AbsolutePath.TrimEnd('/').Length);
            string key = context.Request.HttpMethod + " " + path.Trim('/');
            try
            {
                foreach (Type type in moduleTypes)
                {
                    NancyModule module = (NancyModule)Activator.CreateInstance(type);
                    Func<dynamic, object> action;
                    // Only an exact method-and-path key matches here, whereas Nancy also matches
                    // route patterns such as {id}.
                    if (!module.Routes.TryGetValue(key, out action)) continue;
                    module.Request = new Request { Query = context.Request.QueryString, Body = context.Request.InputStream };
                    // Handlers get null here, where Nancy passes the captured route parameters.
                    object result = action(null);
                    // Any result is written out as its ToString text. Nancy would instead send a
                    // returned Response with that response's own status and headers.
                    byte[] body = Encoding.UTF8.GetBytes(result == null ? "" : result.ToString());
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    return;
                }
                context.Response.StatusCode = 404;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
