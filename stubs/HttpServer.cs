// 替身共用：HttpListener 的后台接收循环（Nancy 替代品与交通协调服务器替身都用它）
using System;
using System.Net;
using System.Threading;

namespace Stubs
{
    public static class HttpServer
    {
        /// <summary>
        /// 启动 listener，在后台线程接收请求，每个请求交给线程池中的 handle
        /// </summary>
        public static void Serve(HttpListener listener, Action<HttpListenerContext> handle)
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(o => handle(context));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
