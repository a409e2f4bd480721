using System;

namespace ObnoRex
{
    /// <summary>
    /// Crossing request sent to requestUrl; time fields use yyyyMMddHHmmssfff.
    /// </summary>
    public class RequestModel
    {
        /// <summary>
        /// 设备编码
        /// </summary>
        public string equipmentCode{get;set;}
         /// <summary>
         /// 请求编码
         /// </summary>
        public string requestCode{get;set;}
        /// <summary>
        /// yyyyMMddHHmmssfff 到达请求点时间
        /// </summary>
        public string arriveTime{get;set;}
        /// <summary>
        /// 任务优先级
        /// </summary>
        public int taskPriority{get;set;}
        /// <summary>
        /// yyyyMMddHHmmssfff 任务截至时间
        /// </summary>
        public String taskDeadLine{get;set;}
        /// <summary>
        /// 允许排队等待
        /// </summary>
        public bool allowedQueueUp{get;set;}
        /// <summary>
        /// 交汇点地标编码
        /// </summary>
        public string interchangePointCode{get;set;}

    }

    public class RequestLeavedModel
    {
        public string adapterCode { get; set; }
        /// <summary>
        /// 设备编码
        /// </summary>
        public string equipmentCode { get; set; }
        /// <summary>
        /// 请求编码
        /// </summary>
        public string requestCode { get; set; }
        /// <summary>
        /// yyyyMMddHHmmssfff 离开时间
        /// </summary>
        public string leaveTime { get; set; }

    }

    /// <summary>
    /// Permission body bound from the coordinator's POST to api/sendpermission.
    /// </summary>
    public class SendModel
    {
        /// <summary>
        /// 设备编码
        /// </summary>
        public string equipmentCode { get; set; }
        /// <summary>
        /// 请求编码
        /// </summary>
        public string requestCode { get; set; }
        /// <summary>
        ///yyyyMMddHHmmssfff 发送授权请求时间
        /// </summary>
        public string issueTime { get; set; }
        /// <summary>
        /// 授权计算结果
        /// </summary>
        public int permissionResult { get; set; }
        /// <summary>
        /// 交汇区域编码
        /// </summary>
        public string interchangeRegionCode { get; set; }
        /// <summary>
        /// 交汇点地标编码
        /// </summary>
        public string interchangePointCode { get; set; }
    }

    /// <summary>
    /// The defaults describe a failure, so a reply whose code field is missing reads as -1.
    /// </summary>
    public class ResponseModel
    {
        /// <summary>
        /// 0成功 -1 失败
        /// </summary>
        public int code { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
        public ResponseModel()
        {
            code = -1;
            msg = "初始化错误！";
            data = "服务器错误！"; 
        }
    }
}
