/*
 * Mc and S7 parse their arguments, open the PLC link, write, read back from the same place and
 * print each call's result. They return 1 only when the link fails to open. Ini writes a key only
 * when a value is given and always reads it back.
 */
using System;
using AGVSystem.Cls;

namespace Examples
{
    /// <summary>
    /// 001：三菱 PLC（mc HOST PORT VALUE）、西门子 S7 PLC（s7 IP DB START BYTE...）、ini 读写（ini FILE SECTION KEY [VALUE]）
    /// </summary>
    public static class AGVSystemClsExample
    {
        public static int Mc(string[] args)
        {
            Cls_Mc_Mitsubishi plc = new Cls_Mc_Mitsubishi(args[0], int.Parse(args[1]), 0);
            bool open = plc.OpenLinkPLC();
            Console.WriteLine("OpenLinkPLC: " + open);
            if (!open) return 1;
            // VALUE goes to addr_write_go and a fixed 1 goes to addr_mb. The read below takes
            // length_read words starting at addr_write_go.
            Console.WriteLine("WritePlcData(addr_write_go): " + plc.WritePlcData((int)Cls_Plc_Info.Op_Info.addr_write_go, int.Parse(args[2])));
            Console.WriteLine("WritePlcData(addr_mb): " + plc.WritePlcData((int)Cls_Plc_Info.Op_Info.addr_mb, 1));
            int[] values;
            Console.WriteLine("ReadPlcData: " + plc.ReadPlcData((int)Cls_Plc_Info.Op_Info.addr_write_go, (int)Cls_Plc_Info.Op_Info.length_read, out values));
            Console.WriteLine("words: " + string.Join(" ", values));
            Console.WriteLine("CloseLinkPLC: " + plc.CloseLinkPLC());
            return 0;
        }

        public static int S7(string[] args)
        {
            Cls_Profinet_Siemens plc = new Cls_Profinet_Siemens(args[0], 0, 0);
            int db = int.Parse(args[1]);
            int start = int.Parse(args[2]);
            // Every argument after START is one byte to write. "s7 HOST 10 4 1 2 3" writes 1, 2
            // and 3 to DB 10 from byte 4. byte.Parse throws on anything outside 0 to 255.
            byte[] data = new byte[args.Length - 3];
            for (int i = 0; i < data.Length; i++) data[i] = byte.Parse(args[3 + i]);
            bool connect = plc.Connect();
            Console.WriteLine("Connect: " + connect);
            if (!connect) return 1;
            Console.WriteLine("Write: " + plc.Write(db, start, data.Length, data));
            byte[] read = new byte[data.Length];
            Console.WriteLine("Read: " + plc.Read(db, start, read.Length, read));
            Console.WriteLine("bytes: " + string.Join(" ", read));
            Console.WriteLine("Disconnect: " + plc.Disconnect());
            return 0;
        }

        public static int Ini(string[] args)
        {
            // FileRW takes the section, key and value first and the file path last, so the file
            // argument is passed at the end here.
            if (args.Length > 3) Console.WriteLine("WriteIniValue: " + FileRW.WriteIniValue(args[1], args[2], args[3], args[0]));
            Console.WriteLine("ReadIniValue: " + FileRW.ReadIniValue(args[1], args[2], args[0]));
            return 0;
        }
    }
}
