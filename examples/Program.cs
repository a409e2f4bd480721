/*
 * Dispatches to one example by the first argument, passes on the remaining arguments and returns
 * that example's result as the exit code.
 */
using System;
using System.Linq;

namespace Examples
{
    /// <summary>
    /// 各部分的示例，第一个参数选择示例
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the name is empty, which matches no case and falls through to the
            // usage message.
            string name = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            switch (name)
            {
                case "mc": return AGVSystemClsExample.Mc(rest);
                case "s7": return AGVSystemClsExample.S7(rest);
                case "ini": return AGVSystemClsExample.Ini(rest);
                case "sql": return BllSqlExample.Run(rest);
                case "omron": return AgvClientExample.Run(rest);
                case "crossing": return CrossingExample.Run(rest);
                case "obnorex": return ObnoRexExample.Run(rest);
                case "iocard": return IOCardExample.Run(rest);
                case "ppi": return PpiExample.Run(rest);
            }
            // An unknown or missing selector prints usage and exits with 1. Matching is
            // case-sensitive, so "MC" counts as unknown.
            Console.WriteLine("用法: Examples.exe mc|s7|ini|sql|omron|crossing|obnorex|iocard|ppi 参数...");
            return 1;
        }
    }
}
