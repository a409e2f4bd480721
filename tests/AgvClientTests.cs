using Stubs;
using Xunit;

namespace Tests
{
    public class AgvClientTests
    {
        private static AgvClient.AgvClient Open(OmronPlc plc)
        {
            AgvClient.AgvClient client = new AgvClient.AgvClient("127.0.0.1", plc.Port);
            Assert.True(client.OpenLinkPLC());
            return client;
        }

        [Fact]
        public void DmWordIsWrittenAndReadBack()
        {
            OmronPlc plc = (OmronPlc)new OmronPlc().Start(0);
            AgvClient.AgvClient client = Open(plc);
            Assert.Equal(0, client.WritePlcDMValue("0", 120, "BEEF"));
            Assert.Equal(0xBEEF, plc.DM[120]);
            int value;
            Assert.Equal(0, client.ReadPlcDMValue("0", 120, out value));
            Assert.Equal(0xBEEF, value);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void HrWordHeldByPlcIsRead()
        {
            OmronPlc plc = (OmronPlc)new OmronPlc().Start(0);
            plc.HR[15] = 0x1234;
            AgvClient.AgvClient client = Open(plc);
            int value;
            Assert.Equal(0, client.ReadPlcHRValue("01", 15, out value));
            Assert.Equal(0x1234, value);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void ReadAfterCloseFails()
        {
            OmronPlc plc = (OmronPlc)new OmronPlc().Start(0);
            AgvClient.AgvClient client = Open(plc);
            Assert.Equal(0, client.WritePlcDMValue("00", 1, "0001"));
            client.CloseLinkPLC();
            int value;
            Assert.Equal(-1, client.ReadPlcDMValue("00", 1, out value));
            Assert.Equal(-1, value);
            plc.Stop();
        }
    }
}
