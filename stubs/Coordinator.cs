// 替身：交通协调服务器，接收路口请求（RequestModel）与离开通知（RequestLeavedModel），一个交汇点同时只授权给一台设备（Stubs.exe coordinator URL）
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Coordinator
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// 交汇点地标编码 -> 占用它的设备编码
        /// </summary>
        private readonly Dictionary<string, string> holders = new Dictionary<string, string>();

        public Coordinator Start(string url)
        {
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            HttpServer.Serve(listener, context =>
            {
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                byte[] reply = Encoding.UTF8.GetBytes(Answer(body));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            });
            return this;
        }

        /// <summary>
        /// 占用该交汇点的设备编码，空闲时为 null
        /// </summary>
        public string Holder(string point)
        {
            lock (holders)
            {
                string holder;
                return holders.TryGetValue(point, out holder) ? holder : null;
            }
        }

        public void Stop()
        {
            listener.Close();
        }

        private string Answer(string body)
        {
            int code = 0;
            string msg = "成功";
            try
            {
                JObject request = JObject.Parse(body);
                string equipment = (string)request["equipmentCode"];
                string point = (string)request["interchangePointCode"];
                lock (holders)
                {
                    string holder;
                    if (string.IsNullOrEmpty(equipment))
                    {
                        code = -1;
                        msg = "设备编码为空";
                    }
                    else if (point == null)
                    {
                        // 离开通知：释放该设备占用的交汇点
                        foreach (string held in holders.Where(h => h.Value == equipment).Select(h => h.Key).ToList()) holders.Remove(held);
                    }
                    else if (holders.TryGetValue(point, out holder) && holder != equipment)
                    {
                        code = -1;
                        msg = "交汇点" + point + "已被" + holder + "占用";
                    }
                    else
                    {
                        holders[point] = equipment;
                    }
                }
            }
            catch (Exception ex)
            {
                code = -1;
                msg = ex.Message;
            }
            return JsonConvert.SerializeObject(new { code = code, msg = msg, data = "" });
        }
    }
}
