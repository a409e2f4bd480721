// 替身：S7 客户端库与其后的西门子 PLC，进程内运行；每个 PLC 地址的 DB 区放在本进程所有客户端共用的内存里
using System;
using System.Collections.Generic;
using System.Net;

namespace s7api.net
{
    public class S7Client
    {
        /// <summary>
        /// 每个 DB 区的字节数
        /// </summary>
        private const int DbSize = 65536;
        private static readonly Dictionary<string, Dictionary<int, byte[]>> plcs = new Dictionary<string, Dictionary<int, byte[]>>();
        private Dictionary<int, byte[]> plc;

        /// <summary>
        /// ConnectTo here only parses the address and attaches to an in-process store, opening no
        /// network connection; a real S7 client connects to the PLC over TCP.
        /// </summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip)) return 1;
            lock (plcs)
            {
                if (!plcs.TryGetValue(ip.ToString(), out plc))
                {
                    plc = new Dictionary<int, byte[]>();
                    plcs[ip.ToString()] = plc;
                }
            }
            return 0;
        }

        public int Disconnect()
        {
            plc = null;
            return 0;
        }

        public int DBRead(int dbNumber, int start, int size, byte[] buffer)
        {
            byte[] db = Area(dbNumber, start, size, buffer);
            if (db == null) return 2;
            lock (db) Array.Copy(db, start, buffer, 0, size);
            return 0;
        }

        public int DBWrite(int dbNumber, int start, int size, byte[] buffer)
        {
            byte[] db = Area(dbNumber, start, size, buffer);
            if (db == null) return 2;
            lock (db) Array.Copy(buffer, 0, db, start, size);
            return 0;
        }

        /// <summary>
        /// 未连接，或起始与长度超出 DB 区或缓冲区时为 null
        /// </summary>
        private byte[] Area(int dbNumber, int start, int size, byte[] buffer)
        {
            Dictionary<int, byte[]> current = plc;
            if (current == null || buffer == null || start < 0 || size < 0 || start + size > DbSize || size > buffer.Length) return null;
            lock (current)
            {
                byte[] db;
                // A DB that does not exist yet is created here, zero-filled, on first access; a
                // real Siemens PLC reports an error for a missing DB.
                if (!current.TryGetValue(dbNumber, out db))
                {
                    db = new byte[DbSize];
                    current[dbNumber] = db;
                }
                return db;
            }
        }
    }
}
