// 替身入口：Stubs.exe KIND PORT|URL 启动一个 TCP/HTTP 设备替身，直到进程结束
using System;
using System.Threading;

namespace Stubs
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法: Stubs.exe mc|omron|ppi PORT | Stubs.exe coordinator URL");
                return 1;
            }
            switch (args[0])
            {
                case "mc":
                    new McPlc().Start(int.Parse(args[1]));
                    break;
                case "omron":
                    new OmronPlc().Start(int.Parse(args[1]));
                    break;
                case "ppi":
                    new PpiPlc().Start(int.Parse(args[1]));
                    break;
                case "coordinator":
                    new Coordinator().Start(args[1]);
                    break;
                default:
                    Console.WriteLine("未知替身: " + args[0]);
                    return 1;
            }
            Console.WriteLine(args[0] + " 已启动: " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
