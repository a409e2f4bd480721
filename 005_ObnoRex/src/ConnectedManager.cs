/*
 * Wraps the plain HTTP and ping calls used to talk to the crossing server. PostForUrl sends a
 * UTF-8 JSON body with a fixed adapter header and returns the response text; GetUrl does the same
 * for GET. Both report problems as sentinel strings instead of exceptions: "-1" for an empty URL
 * and "-2" for any failure. Callers have to tell these apart from real replies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;

namespace ObnoRex
{
    public class ConnectedManager
    {
        /// <summary>
        /// Pings only the host part of the URL with a 150 ms timeout. An empty URL returns false,
        /// while a malformed one makes the Uri constructor throw out of this method.
        /// </summary>
        public bool isOpen(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            Ping p = new Ping();
            Uri uri = new Uri(url);
            PingReply pr = p.Send(uri.Host, 150);
            p.Dispose();
            if (pr.Status == IPStatus.Success)
            {
                return true;
            }
            else
                return false;
        }
        public string GetUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return "-1";
                }
               
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "GET";
                request.ContentType = "application/json";
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string responseString = streamReader.ReadToEnd();
                streamReader.Close();
                response.Close();
                return responseString;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return "-2";
            }
           
        }
        public string PostForUrl(string url, string postdb)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return "-1";
                }
                // Content-Length is set from the encoded bytes, not from the string, so multibyte
                // text such as Chinese messages gets the correct length.
                byte[] bytes = Encoding.UTF8.GetBytes(postdb);
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                SetHeaderValue(request.Headers, "owl-ois-adapter-tag", "SYNOLOR");
                // 请求的方法采用POST
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                // 创建请求流
                Stream stream = request.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();

                // 读取相应
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string responseString = streamReader.ReadToEnd();
                streamReader.Close();
                response.Close();
                return responseString;
            }
            catch (Exception ex)
            {
                Console.WriteLine("服务错误：" + ex.ToString() + "提示：" + ex.StackTrace);
                return "-2";
            }
        }

        #region 设置header参数
        /// <summary>
        /// Writes the header directly into the collection's non-public InnerCollection, found by
        /// reflection. Where that property does not exist, the method does nothing and the request
        /// goes out without the header.
        /// </summary>
        public static void SetHeaderValue(WebHeaderCollection header, string name, string value)
        {
            var property = typeof(WebHeaderCollection).GetProperty("InnerCollection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (property != null)
            {
                var collection = property.GetValue(header, null) as System.Collections.Specialized.NameValueCollection;
                collection[name] = value;
            }
        }
        #endregion
    }
}
