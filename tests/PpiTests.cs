/*
 * Tests S7_200SocketClient's reading and writing of V-memory words over TCP. The tests run against
 * a PpiPlc stub that exposes its V bytes and is started per test on a free port. They cover single
 * and multi-word transfers, reconnecting after close, and a peer that has closed the connection.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Protocol.Socket_Uart.S7_200_PPI;
using Stubs;
using Xunit;

namespace Tests
{
    public class PpiTests
    {
        private const int Station = 2;

        private static S7_200SocketClient Open(PpiPlc plc)
        {
            S7_200SocketClient client = new S7_200SocketClient("127.0.0.1", plc.Port);
            Assert.True(client.OpenLinkPLC());
            return client;
        }

        [Fact]
        public void OneWordIsWrittenAndReadBack()
        {
            PpiPlc plc = (PpiPlc)new PpiPlc().Start(0);
            S7_200SocketClient client = Open(plc);
            Assert.Equal(0, client.WriteVW(Station, 100, 300));
            // 300 is 0x012C and is stored high byte first: V100 = 0x01 and V101 = 0x2C.
            Assert.Equal(new byte[] { 0x01, 0x2C }, new[] { plc.V[100], plc.V[101] });
            int[] values;
            Assert.Equal(0, client.ReadVW(Station, 1, 100, out values));
            Assert.Equal(new[] { 300 }, values);
            // A write to station 3 also succeeds, and the 7 is the low byte of the word at 102, so
            // it lands in V103.
            Assert.Equal(0, client.WriteVW(3, 102, 7));
            Assert.Equal(7, plc.V[103]);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void SeveralWordsAreWrittenAndReadBack()
        {
            PpiPlc plc = (PpiPlc)new PpiPlc().Start(0);
            S7_200SocketClient client = Open(plc);
            Assert.Equal(0, client.WriteVW(Station, 200, new[] { 1, 65535, 4660, 0 }));
            int[] values;
            Assert.Equal(0, client.ReadVW(Station, 4, 200, out values));
            Assert.Equal(new[] { 1, 65535, 4660, 0 }, values);
            // An empty array is rejected with -1.
            Assert.Equal(-1, client.WriteVW(Station, 200, new int[0]));
            // 40 words, 1000 to 1039, cover 80 bytes of V memory starting at V300.
            int[] many = Enumerable.Range(1000, 40).ToArray();
            Assert.Equal(0, client.WriteVW(Station, 300, many));
            Assert.Equal(0, client.ReadVW(Station, 40, 300, out values));
            Assert.Equal(many, values);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void ReadAfterCloseFailsUntilReopened()
        {
            PpiPlc plc = (PpiPlc)new PpiPlc().Start(0);
            S7_200SocketClient client = Open(plc);
            Assert.Equal(0, client.WriteVW(Station, 10, 5));
            client.CloseLinkPLC();
            int[] values;
            // Any nonzero code counts as failure here, since only success is pinned to 0.
            Assert.NotEqual(0, client.ReadVW(Station, 1, 10, out values));
            Assert.True(client.OpenLinkPLC());
            Assert.Equal(0, client.ReadVW(Station, 1, 10, out values));
            Assert.Equal(new[] { 5 }, values);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void WriteAfterPeerClosedFails()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            S7_200SocketClient client = new S7_200SocketClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(client.OpenLinkPLC());
            // The accepted connection is closed at once, so the client holds a socket whose peer
            // is gone.
            listener.AcceptTcpClient().Close();
            listener.Stop();
            // The pause lets the close reach the client before the write is tried.
            Thread.Sleep(100);
            Assert.Equal(-1, client.WriteVW(Station, 10, 5));
        }
    }
}
