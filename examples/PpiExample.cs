/*
 * Returns 1 only when the link cannot be opened. Otherwise each call's result is printed and 0 is
 * returned.
 */
using System;
using System.Linq;
using Protocol.Socket_Uart.S7_200_PPI;

namespace Examples
{
    /// <summary>
    /// 007：ppi HOST PORT STATION ADDRESS VALUE...，写第一个值，再写全部值，读回同样多的字
    /// </summary>
    public static class PpiExample
    {
        public static int Run(string[] args)
        {
            S7_200SocketClient plc = new S7_200SocketClient(args[0], int.Parse(args[1]));
            int station = int.Parse(args[2]);
            int address = int.Parse(args[3]);
            // Values start at the fifth argument; with none given, values[0] below throws
            // IndexOutOfRangeException.
            int[] values = args.Skip(4).Select(int.Parse).ToArray();
            bool open = plc.OpenLinkPLC();
            Console.WriteLine("OpenLinkPLC: " + open);
            if (!open) return 1;
            Console.WriteLine("WriteVW: " + plc.WriteVW(station, address, values[0]));
            // This write starts at the same address, so the first word is written twice. "ppi HOST
            // 2 100 7 8" writes 7, then 7 and 8, both from address 100.
            Console.WriteLine("WriteVW(values): " + plc.WriteVW(station, address, values));
            int[] read;
            // ReadVW takes the count before the address.
            Console.WriteLine("ReadVW: " + plc.ReadVW(station, values.Length, address, out read));
            Console.WriteLine("words: " + string.Join(" ", read));
            Console.WriteLine("CloseLinkPLC: " + plc.CloseLinkPLC());
            return 0;
        }
    }
}
