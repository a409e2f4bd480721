// 替代品：各设备（PLC）替身共用的本机 TCP 服务端，每个连接一个线程
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public abstract class DeviceServer
    {
        private TcpListener listener;

        /// <summary>
        /// 实际监听的端口，Start(0) 时由系统分配
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public DeviceServer Start(int port)
        {
            // The stub binds only to loopback, so clients must connect from the same machine,
            // unlike a real PLC reached over the network.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            using (client)
                            {
                                Serve(client.GetStream());
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                    t.IsBackground = true;
                    t.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return this;
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>
        /// 处理一个连接，直到对端关闭
        /// </summary>
        protected abstract void Serve(NetworkStream stream);

        protected static byte[] ReadExact(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(data, got, count - got);
                if (n == 0) throw new EndOfStreamException();
                got += n;
            }
            return data;
        }
    }
}
