/*
 * Serves two HTTP routes through Nancy: a GET at api/get that returns a fixed prefix followed by
 * the id query value, and a POST at api/sendpermission that binds a SendModel from the body, logs
 * it, and answers with a serialized ResponseModel. The routes are registered in the constructor,
 * so they exist as soon as Nancy builds the module for a request.
 */
using System;
using Nancy;
using Nancy.ModelBinding;

namespace ObnoRex
{
    public class APIContainer : NancyModule
    {
        public APIContainer()
        {
            Get("api/get", parameters =>
            {
                return GetStr(parameters);
            });

            Post("api/sendpermission", parameters =>
            {
               return UpdateTraffic(parameters);
            });


        }

        private object GetStr(dynamic o)
        {
            try
            {
                string id = Request.Query["id"];
                return "test Api" + id;
            }
            catch(Exception ex)
            {
                return ex.ToString();
            }
           
        }

        private object UpdateTraffic(dynamic o)
        {
            ResponseModel responseModel = new ResponseModel();
            try
            {
                // Only these two crossing point codes are accepted: interchangePointCode "282"
                // gives code 0, while "281" gives code -2 with the not-found message. A null code
                // makes Equals throw, which lands in the catch as code -1.
                string[] rfids = { "280", "282" };
                var result = this.Bind<SendModel>();
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                WriteTxt.SaveLog1("接收到授权请求！" + json, "api日志", "插件日志");
                if (result.interchangePointCode.Equals(rfids[0])||result.interchangePointCode.Equals(rfids[1]))
                {
                    responseModel.code = 0;
                    responseModel.msg = "成功";
                    responseModel.data = "";
                }
                else
                {
                    responseModel.code = -2;
                    responseModel.msg = "交汇点地标不存在！";
                }
            }
            catch (Exception ex)
            {
                // msg keeps the ResponseModel constructor default here; only code and data are
                // overwritten, and data carries the full exception text.
                responseModel.code = -1;
                responseModel.data = "服务器错误："+ex.ToString();
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(responseModel);
        }

        public object Root(dynamic o)
        {
            return null;
           
        }
    }
}
