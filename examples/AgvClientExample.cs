/*
 * Opens the AgvClient link and returns 1 at once if that fails. Otherwise every call's result is
 * printed, and the link is closed before returning 0.
 */
using System;

namespace Examples
{
    /// <summary>
    /// 003：omron HOST PORT STATION ADDRESS VALUEHEX，写 DM 字、读回，读同地址的 HR 字
    /// </summary>
    public static class AgvClientExample
    {
        public static int Run(string[] args)
        {
            AgvClient.AgvClient plc = new AgvClient.AgvClient(args[0], int.Parse(args[1]));
            string station = args[2];
            int address = int.Parse(args[3]);
            bool open = plc.OpenLinkPLC();
            Console.WriteLine("OpenLinkPLC: " + open);
            if (!open) return 1;
            // VALUEHEX is passed on as the raw string and is not parsed here.
            Console.WriteLine("WritePlcDMValue: " + plc.WritePlcDMValue(station, address, args[4]));
            int value;
            Console.WriteLine("ReadPlcDMValue: " + plc.ReadPlcDMValue(station, address, out value) + " value " + value.ToString("X4"));
            // value is reused, so this line shows the HR read, formatted as four hex digits like
            // the DM one.
            Console.WriteLine("ReadPlcHRValue: " + plc.ReadPlcHRValue(station, address, out value) + " value " + value.ToString("X4"));
            Console.WriteLine("CloseLinkPLC: " + plc.CloseLinkPLC());
            return 0;
        }
    }
}
