// 替代品：三菱 PLC 替身，按 MC 协议 3E 二进制帧读写 D 寄存器（Stubs.exe mc PORT）
using System;
using System.Net.Sockets;

namespace Stubs
{
    public class McPlc : DeviceServer
    {
        /// <summary>
        /// D 寄存器字存储
        /// </summary>
        public readonly ushort[] D = new ushort[65536];

        protected override void Serve(NetworkStream stream)
        {
            while (true)
            {
                byte[] head = ReadExact(stream, 9);
                byte[] body = ReadExact(stream, head[7] + head[8] * 256);
                int command = body[2] + body[3] * 256;
                int address = body[6] + body[7] * 256 + body[8] * 65536;
                int count = body[10] + body[11] * 256;
                byte[] data = new byte[0];
                int endCode = 0;
                // Only D words are kept here, and any other device gets an error end code. A real
                // MELSEC PLC also serves M, X, Y and other device areas.
                if (body[9] != 0xA8 || address + count > D.Length)
                {
                    endCode = 0xC056;
                }
                else if (command == 0x1401)
                {
                    for (int i = 0; i < count; i++)
                    {
                        D[address + i] = (ushort)(body[12 + 2 * i] + body[13 + 2 * i] * 256);
                    }
                }
                else if (command == 0x0401)
                {
                    data = new byte[2 * count];
                    for (int i = 0; i < count; i++)
                    {
                        data[2 * i] = (byte)(D[address + i] % 256);
                        data[2 * i + 1] = (byte)(D[address + i] / 256);
                    }
                }
                else
                {
                    endCode = 0xC059;
                }
                byte[] reply = new byte[11 + data.Length];
                reply[0] = 0xD0;
                Array.Copy(head, 2, reply, 2, 5);
                reply[7] = (byte)((2 + data.Length) % 256);
                reply[8] = (byte)((2 + data.Length) / 256);
                reply[9] = (byte)(endCode % 256);
                reply[10] = (byte)(endCode / 256);
                Array.Copy(data, 0, reply, 11, data.Length);
                stream.Write(reply, 0, reply.Length);
            }
        }
    }
}
