/*
 * Always returns 0, because no return value of Card_Start, Write or WriteBit is examined. The
 * properties printed at the end are the only output.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Examples
{
    /// <summary>
    /// 006：iocard DESCRIPTION PORT0HEX PORT1HEX，启动板卡，写两个口，写一位，跑一会儿消息循环后打印状态
    /// </summary>
    public static class IOCardExample
    {
        public static int Run(string[] args)
        {
            IO_Card_1730U.IO_Card card = new IO_Card_1730U.IO_Card();
            card.Card_Start(args[0], 50);
            // PORT0HEX and PORT1HEX are parsed in base 16, so "0F" gives 15 and anything above FF
            // throws OverflowException.
            card.Write(0, 2, new byte[] { Convert.ToByte(args[1], 16), Convert.ToByte(args[2], 16) });
            card.WriteBit(1, 7, 1);
            Stopwatch watch = Stopwatch.StartNew();
            // Application.DoEvents processes the thread's Windows message queue for about 300 ms,
            // with a 10 ms sleep between passes.
            while (watch.ElapsedMilliseconds < 300)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Console.WriteLine("Info: " + card.Info);
            Console.WriteLine("Results: " + card.Results);
            Console.WriteLine("Input1: " + card.Input1.ToString("X2") + " Input2: " + card.Input2.ToString("X2"));
            Console.WriteLine("Output1: " + card.Output1.ToString("X2") + " Output2: " + card.Output2.ToString("X2"));
            return 0;
        }
    }
}
