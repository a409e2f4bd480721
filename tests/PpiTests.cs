using Protocol.Socket_Uart.S7_200_PPI;
using Stubs;
using Xunit;

namespace Tests
{
    public class PpiTests
    {
        /// <summary>
        /// WriteVW 的应答检查要求站号 2
        /// </summary>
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
            Assert.Equal(new byte[] { 0x01, 0x2C }, new[] { plc.V[100], plc.V[101] });
            int[] values;
            Assert.Equal(0, client.ReadVW(Station, 1, 100, out values));
            Assert.Equal(new[] { 300 }, values);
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
            Assert.Equal(-1, client.WriteVW(Station, 200, new int[0]));
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void ReadAfterCloseFails()
        {
            PpiPlc plc = (PpiPlc)new PpiPlc().Start(0);
            S7_200SocketClient client = Open(plc);
            Assert.Equal(0, client.WriteVW(Station, 10, 5));
            client.CloseLinkPLC();
            int[] values;
            Assert.NotEqual(0, client.ReadVW(Station, 1, 10, out values));
            plc.Stop();
        }
    }
}
