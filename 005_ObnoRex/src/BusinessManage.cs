/*
 * Holds the crossing logic for AGVs. On construction it loads the URL and timing settings from the
 * ApiModel config file and starts a Nancy self host on sendUrl. Its methods post crossing requests
 * and leave notices as JSON to the configured URLs. Request starts a background poll that repeats
 * RequestLeaved until the remote side answers with code 0, while ByLeaved sends a single leave
 * notice. Both posting methods share one lazily created ConnectedManager and log every exchange
 * through WriteTxt.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace ObnoRex
{
    /// <summary>
    /// States an AGV moves through at a crossing; Request acts only on the first value, 开始.
    /// </summary>
    public enum E_State
    {
        开始, 请求中, 收到, 结束,
    }

    /// <summary>
    /// 小车状态数据
    /// </summary>
    public class AgvState
    {
        public int agvid { get; set; }
        public E_State state { get; set; }
    }
    /// <summary>
    /// 参数配置类
    /// </summary>
    public class ApiModel
    {
        /// <summary>
        /// 路口请求url接口
        /// </summary>
        public string requestUrl { get; set; }
        /// <summary>
        /// 离开url接口
        /// </summary>
        public string leaveUrl { get; set; }
        /// <summary>
        /// 权限url接口
        /// </summary>
        public string sendUrl { get; set; }
        /// <summary>
        /// 请求秒
        /// </summary>
        public int requestSecond { get; set; }
        /// <summary>
        /// 等待请求地标
        /// </summary>
        public string waitRfidList { get; set; }
        /// <summary>
        /// 离开请求地标
        /// </summary>
        public string leavedRfidList { get; set; }
        /// <summary>
        /// 自动移除时间（小时）
        /// </summary>
        public int AutoTime { get; set; }
    }

    public class BusinessManage
    {
        private ConnectedManager _webClient;
        /// <summary>
        /// Created on first use and then reused by every post from this instance.
        /// </summary>
        private ConnectedManager webClient
        {
            get
            {
                if (_webClient != null) return _webClient;
                _webClient = new ConnectedManager();
                return _webClient;
            }
        }

        private ApiModel _apiModel;
        public ApiModel apiModel
        {
            // When no config has been assigned, the getter builds and keeps a default model that
            // sets only the three URLs and leaves every other field at zero or null.
            get
            {
                if (_apiModel != null) return _apiModel;
                _apiModel = new ApiModel()
                {
                    requestUrl = "http://192.168.128.1:8080",
                    leaveUrl= "http://192.168.128.1:8080",
                    sendUrl= "http://192.168.128.1:8080",
                };
                return _apiModel;
            }
            set
            {
                _apiModel = value;
            }
        }
        public BusinessManage()
        {
            
            try
            {
                ConfigBiz cb = new ConfigBiz();
                // ReadDb creates an empty file and returns null when ApiModel.json is missing, so
                // on a first run the exception below is thrown and logged, and the default model
                // stays in place.
                string result = cb.ReadDb<ApiModel>();
                if (string.IsNullOrEmpty(result)) throw new Exception("请配置url");
                apiModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiModel>(result);
                // The host listens on sendUrl, where Nancy's default bootstrapper picks up
                // NancyModule types such as APIContainer. Any failure here, including a malformed
                // URI, is only logged, and the instance stays usable with whatever apiModel holds.
                new Nancy.Hosting.Self.NancyHost(new Uri(apiModel.sendUrl)).Start();
                WriteTxt.SaveLog1("启动api！", "插件日志", "插件日志");
            }
            catch (Exception ex)
            {
                WriteTxt.SaveLog1("初始化失败！" + ex.ToString(), "异常日志", "插件日志");
            }
        }
        /// <summary>
        /// 请求
        /// </summary>
        /// <param name="agvid"></param>
        /// <param name="rfid"></param>
        /// <param name="state"></param>
        public void Request(string agvid,string rfid,AgvState state)
        {
            // The state must belong to the same AGV, compared as text: agvid "7" matches
            // state.agvid 7, but "07" does not.
            if (state == null || !state.agvid.ToString().Equals(agvid)) return;
            if (state.state == E_State.开始)
            {
                int requestCount = 0;
                bool result = false;
                // The poll runs on a pool thread, so the caller returns at once. The loop wakes
                // every second, but RequestLeaved is called only on even counts, which is about
                // every two seconds. The loop ends on the first true result and keeps running
                // until one arrives.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    while (!result)
                    {
                        if (requestCount % 2 == 0)
                        {
                            result = RequestLeaved(agvid, rfid);
                        }
                        requestCount++;
                        Thread.Sleep(1000);
                    }
                });

            }
            
        }
        /// <summary>
        /// 请求离开
        /// </summary>
        /// <param name="agvid">agv编码</param>
        /// <param name="rfid">标签</param>
        /// <returns></returns>
        public bool RequestLeaved(string agvid,string rfid)
        {
            try
            {
                if (apiModel == null)
                {
                    WriteTxt.SaveLog1("路口请求时配置为空！", "异常日志", "插件日志");
                    return false;
                }
                if (string.IsNullOrEmpty(agvid)|| string.IsNullOrEmpty(rfid))
                {
                    WriteTxt.SaveLog1("路口请求时请求参数为空！", "异常日志", "插件日志");
                    return false;
                }
                // For agvid "5" and rfid "280" the request code is "AGV5-280". Arrival time and
                // deadline both carry the current time as yyyyMMddHHmmssfff, priority is fixed at
                // 100 and queueing is not allowed.
                RequestModel requestModel = new RequestModel()
                {
                    equipmentCode = agvid,
                    requestCode = "AGV"+agvid+"-"+ rfid,
                    arriveTime = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                    taskPriority = 100,
                    taskDeadLine = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                    allowedQueueUp = false,
                    interchangePointCode = rfid
                };
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(requestModel);
                string result = webClient.PostForUrl(apiModel.requestUrl, json);
                WriteTxt.SaveLog1(string.Format("路口请求url:{0},请求数据:{1}，获取回复：{2}！", apiModel.requestUrl,json,result), "插件日志", "插件日志");
                ResponseModel responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseModel>(result);
                // Only a reply with code 0 counts as success. Any exception, including one raised
                // while parsing a reply that is not a ResponseModel, is logged and returns false.
                if (responseModel.code == 0) return true;
                else return false;
            }
            catch (Exception ex)
            {
                WriteTxt.SaveLog1("路口请求离开异常！" + ex.ToString(), "异常日志", "插件日志");
                return false;
            }
           
        }

        /// <summary>
        /// 请求离开
        /// </summary>
        /// <param name="agvid">agv编码</param>
        /// <param name="rfid">标签</param>
        /// <returns></returns>
        public bool ByLeaved(string agvid, string rfid,string Cross_Location_Go)
        {
            try
            {
                if (apiModel == null)
                {
                    WriteTxt.SaveLog1("离开时请求时配置为空！", "异常日志", "插件日志");
                    return false;
                }
                if (string.IsNullOrEmpty(agvid))
                {
                    WriteTxt.SaveLog1("离开时请求时请求参数为空！", "异常日志", "插件日志");
                    return false;
                }
                // The request code ends with Cross_Location_Go, so agvid "5" with "282" gives
                // "AGV5-282". The adapter code matches the header value ConnectedManager adds to
                // every post.
                RequestLeavedModel requestModel = new RequestLeavedModel()
                {
                    adapterCode = "SYNOLOR",
                    equipmentCode = agvid,
                    requestCode = "AGV" + agvid + "-" +Cross_Location_Go,
                    leaveTime = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                };
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(requestModel);
                string result = webClient.PostForUrl(apiModel.leaveUrl, json);
                WriteTxt.SaveLog1(string.Format("离开请求url:{0},请求数据:{1}，获取回复：{2}！", apiModel.leaveUrl, json, result), "插件日志", "插件日志");
                ResponseModel responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseModel>(result);
                // Same success rule as RequestLeaved: the result is true only on code 0.
                if (responseModel.code == 0) return true;
                else return false;
            }
            catch (Exception ex)
            {
                WriteTxt.SaveLog1("离开时请求离开异常！" + ex.ToString(), "异常日志", "插件日志");
                return false;
            }

        }

        /// <summary>
        /// Both GetStart and GetStop return true and have no other effect.
        /// </summary>
        public bool GetStart()
        {
            return true;
        }

        public bool GetStop()
        {
                return true;
        }
    }
}
