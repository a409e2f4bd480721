/*
 * AGVID is used twice: as the text id for every call and parsed into agvid. A non-integer id
 * therefore throws before any request is made. Request's result is not printed; only RequestLeaved
 * and ByLeaved are.
 */
using System;
using ObnoRex;

namespace Examples
{
    /// <summary>
    /// 005：obnorex AGVID RFID NEXT，做调度主程序的那部分：创建 BusinessManage，Request、RequestLeaved、ByLeaved，API 保持到回车或输入结束
    /// </summary>
    public static class ObnoRexExample
    {
        public static int Run(string[] args)
        {
            BusinessManage manage = new BusinessManage();
            manage.Request(args[0], args[1], new AgvState() { agvid = int.Parse(args[0]), state = E_State.开始 });
            Console.WriteLine("Request: 已在后台请求");
            Console.WriteLine("RequestLeaved: " + manage.RequestLeaved(args[0], args[1]));
            Console.WriteLine("ByLeaved: " + manage.ByLeaved(args[0], args[1], args[2]));
            Console.WriteLine("API: " + manage.apiModel.sendUrl + "，回车退出");
            Console.ReadLine();
            return 0;
        }
    }
}
