/*
 * Tests AgvClient's Omron DM and HR word access in two ways. The first is against the OmronPlc
 * stub. The second is against a scripted listener that replays fixed Host Link style reply frames,
 * so that framing and timing cases can be forced. Each stub test opens, uses and closes its own
 * client and stops its stub. The scripted tests check that replies split across TCP segments are
 * joined and that a reply arriving late is not matched to the next request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
            // The data argument is hex text: "BEEF" ends up as 0xBEEF in DM120, and 0 means
            // success.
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
            // The HR word is set directly in the stub before connecting, so the read shows only
            // what the PLC holds.
            plc.HR[15] = 0x1234;
            AgvClient.AgvClient client = Open(plc);
            int value;
            Assert.Equal(0, client.ReadPlcHRValue("01", 15, out value));
            Assert.Equal(0x1234, value);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void ReadAfterCloseFailsUntilReopened()
        {
            OmronPlc plc = (OmronPlc)new OmronPlc().Start(0);
            AgvClient.AgvClient client = Open(plc);
            Assert.Equal(0, client.WritePlcDMValue("00", 1, "0001"));
            client.CloseLinkPLC();
            int value;
            // A read on a closed link returns -1 and also sets the out value to -1.
            Assert.Equal(-1, client.ReadPlcDMValue("00", 1, out value));
            Assert.Equal(-1, value);
            Assert.True(client.OpenLinkPLC());
            Assert.Equal(0, client.ReadPlcDMValue("00", 1, out value));
            Assert.Equal(1, value);
            client.CloseLinkPLC();
            plc.Stop();
            // With the stub stopped, the port refuses connections and reopening fails.
            Assert.False(client.OpenLinkPLC());
        }

        /// <summary>
        /// 只接一个连接的 PLC：依次读每条指令（到 CR 为止），等 delays[i] 毫秒后送出 replies[i]，应答在 '|' 处分两次送出
        /// </summary>
        private static int ScriptedPlc(int[] delays, params string[] replies)
        {
            // Port 0 lets the system choose a free loopback port, and the chosen port is returned
            // below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    for (int i = 0; i < replies.Length; i++)
                    {
                        // Bytes are thrown away up to the carriage return, so one whole command is
                        // consumed per scripted reply, whatever it contains.
                        while (stream.ReadByte() != '\r')
                        {
                        }
                        // The delay runs before any byte of the reply is sent, which lets a test
                        // push a reply past the client's wait.
                        Thread.Sleep(delays[i]);
                        // Each piece is sent with a 100 ms pause after it, so the client usually
                        // receives a split reply as separate reads.
                        foreach (string piece in replies[i].Split('|'))
                        {
                            stream.Write(Encoding.ASCII.GetBytes(piece), 0, piece.Length);
                            Thread.Sleep(100);
                        }
                    }
                }
                listener.Stop();
            });
            // As a background thread it cannot keep the test process alive if the client never
            // sends all the commands.
            thread.IsBackground = true;
            thread.Start();
            // The listener is already started, so the client's connect is queued even if the
            // thread has not reached AcceptTcpClient yet.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ReplySplitAcrossSegmentsIsJoined()
        {
            // The frame is split after "@00RD00", and the data "002A" only parses as 0x2A once
            // both pieces are joined.
            AgvClient.AgvClient client = new AgvClient.AgvClient("127.0.0.1", ScriptedPlc(new[] { 0 }, "@00RD00|002A25*\r"));
            Assert.True(client.OpenLinkPLC());
            int value;
            Assert.Equal(0, client.ReadPlcDMValue("00", 1, out value));
            Assert.Equal(0x2A, value);
        }

        [Fact]
        public void LateReplyIsNotTakenForTheNextRead()
        {
            // The first reply waits 700 ms and the second is sent at once; they carry the values 1
            // and 2.
            AgvClient.AgvClient client = new AgvClient.AgvClient("127.0.0.1", ScriptedPlc(new[] { 700, 0 }, "@00RD00000157*\r", "@00RD00000254*\r"));
            Assert.True(client.OpenLinkPLC());
            int value;
            // The client gives up before the delayed reply arrives, so the first read fails with
            // -1.
            Assert.Equal(-1, client.ReadPlcDMValue("00", 1, out value));
            // The stale frame carrying 0001 arrives first, so getting 2 shows it was discarded
            // rather than taken for this read.
            Assert.Equal(0, client.ReadPlcDMValue("00", 2, out value));
            Assert.Equal(2, value);
        }
    }
}
