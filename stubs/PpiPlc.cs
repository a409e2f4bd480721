// 替代品：S7-200 PLC 替身（经串口转以太网），按 PPI 帧读写 V 区字：请求回 E5，轮询帧取响应（Stubs.exe ppi PORT）
using System;
using System.Net.Sockets;

namespace Stubs
{
    public class PpiPlc : DeviceServer
    {
        /// <summary>
        /// V 区字节存储
        /// </summary>
        public readonly byte[] V = new byte[65536];

        protected override void Serve(NetworkStream stream)
        {
            byte[] request = null;
            while (true)
            {
                byte first = ReadExact(stream, 1)[0];
                if (first == 0x10)
                {
                    // 轮询帧 10 02 00 5C 5E 16：送出上一个请求的响应
                    ReadExact(stream, 5);
                    if (request == null) continue;
                    byte[] response = Respond(request);
                    request = null;
                    stream.Write(response, 0, response.Length);
                    continue;
                }
                if (first != 0x68) continue;
                byte[] head = ReadExact(stream, 3);
                byte[] rest = ReadExact(stream, head[0] + 2);
                byte[] frame = new byte[4 + rest.Length];
                frame[0] = first;
                Array.Copy(head, 0, frame, 1, 3);
                Array.Copy(rest, 0, frame, 4, rest.Length);
                if (frame[frame.Length - 2] != Sum(frame) || frame[frame.Length - 1] != 0x16) continue;
                request = frame;
                stream.WriteByte(0xE5);
            }
        }

        /// <summary>
        /// 从目的地址到 FCS 前一个字节之和，取模 256
        /// </summary>
        private static byte Sum(byte[] frame)
        {
            int sum = 0;
            for (int i = 4; i < frame.Length - 2; i++) sum += frame[i];
            return (byte)(sum % 256);
        }

        private byte[] Respond(byte[] request)
        {
            // Only one data item per request is handled, while a real S7-200 can read or write
            // several items in one request.
            int count = request[23] * 256 + request[24];
            // 请求中的地址是位地址（字节地址乘 8）
            int address = (request[28] * 65536 + request[29] * 256 + request[30]) / 8;
            byte[] data = new byte[0];
            if (request[17] == 0x05)
            {
                // 写入的字节数取自数据项的位长度（字节 33、34，高位在前）
                Array.Copy(request, 35, V, address, (request[33] * 256 + request[34]) / 8);
            }
            else
            {
                data = new byte[2 * count];
                Array.Copy(V, address, data, 0, data.Length);
            }
            bool read = request[17] == 0x04;
            byte[] response = new byte[read ? 27 + data.Length : 24];
            byte[] head = { 0x68, (byte)(response.Length - 6), (byte)(response.Length - 6), 0x68, request[5], request[4], 0x08,
                0x32, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, (byte)(read ? 4 + data.Length : 1), 0x00, 0x00, request[17], 0x01, 0xFF };
            Array.Copy(head, response, head.Length);
            if (read)
            {
                response[22] = 0x04;
                response[23] = (byte)(data.Length * 8 / 256);
                response[24] = (byte)(data.Length * 8 % 256);
                Array.Copy(data, 0, response, 25, data.Length);
            }
            response[response.Length - 2] = Sum(response);
            response[response.Length - 1] = 0x16;
            return response;
        }
    }
}
