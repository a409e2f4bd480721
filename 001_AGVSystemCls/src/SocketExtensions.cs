/*
 * Switches on TCP keep-alive by giving IOControl a 12-byte KeepAliveValues buffer of three 32-bit
 * fields: an on flag of 1, then the two times.
 */
using System;
using System.Net.Sockets;

namespace AGVSystem.Cls
{
    public static class SocketExtensions
    {
        /// <summary>
        /// 打开TCP保活，keepAliveTime为空闲多久后开始探测，keepAliveInterval为探测间隔，单位毫秒
        /// </summary>
        public static void SetKeepAlive(Socket socket, ulong keepAliveTime, ulong keepAliveInterval)
        {
            byte[] inValue = new byte[12];
            BitConverter.GetBytes((uint)1).CopyTo(inValue, 0);
            // Times above uint.MaxValue lose their high bits in this cast.
            BitConverter.GetBytes((uint)keepAliveTime).CopyTo(inValue, 4);
            BitConverter.GetBytes((uint)keepAliveInterval).CopyTo(inValue, 8);
            socket.IOControl(IOControlCode.KeepAliveValues, inValue, null);
        }
    }
}
