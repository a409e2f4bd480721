/*
 * Exercises three AGVSystem.Cls helpers. The Mitsubishi MC client is tested over TCP against a
 * McPlc stub that each test starts on its own port. The Siemens Profinet wrapper runs on the
 * in-process S7Client stub, whose DB memory all clients in the process share per IP address.
 * FileRW's ini reading and writing is tested against a throwaway temp file. Every stub the MC
 * tests start is stopped at the end, so no test depends on another's registers.
 */
using System;
using System.IO;
using AGVSystem.Cls;
using Stubs;
using Xunit;

namespace Tests
{
    public class MitsubishiTests
    {
        /// <summary>
        /// Every MC test connects through this helper, so a failed OpenLinkPLC fails the test at
        /// once.
        /// </summary>
        private static Cls_Mc_Mitsubishi Open(McPlc plc)
        {
            // The stub was started on port 0 so the system picks a free port, and Port reports the
            // one it chose.
            Cls_Mc_Mitsubishi client = new Cls_Mc_Mitsubishi("127.0.0.1", plc.Port, 0);
            Assert.True(client.OpenLinkPLC());
            return client;
        }

        [Fact]
        public void WordsWrittenAreReadBackAtLengthRead()
        {
            // Start returns a shared base type, so the cast is needed to reach the stub's D
            // registers.
            McPlc plc = (McPlc)new McPlc().Start(0);
            Cls_Mc_Mitsubishi client = Open(plc);
            Assert.True(client.WritePlcData((int)Cls_Plc_Info.Op_Info.addr_write_go, 300));
            Assert.True(client.WritePlcData((int)Cls_Plc_Info.Op_Info.addr_mb, 1));
            // This sets the register straight in the stub, bypassing the client, so the read below
            // shows what the PLC itself holds and that 65535 comes back unsigned.
            plc.D[510] = 65535;
            int[] values;
            Assert.True(client.ReadPlcData((int)Cls_Plc_Info.Op_Info.addr_write_go, (int)Cls_Plc_Info.Op_Info.length_read, out values));
            // The expected array puts addr_mb's 1 at index 4 and D[510] at index 10, so it assumes
            // addr_write_go is D500, addr_mb is D504 and length_read is 11 words.
            Assert.Equal(new[] { 300, 0, 0, 0, 1, 0, 0, 0, 0, 0, 65535 }, values);
            Assert.True(client.ReadPlcData((int)Cls_Plc_Info.Op_Info.addr_mb, 1, out values));
            Assert.Equal(new[] { 1 }, values);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void WriteAndReadAfterCloseFailUntilReopened()
        {
            McPlc plc = (McPlc)new McPlc().Start(0);
            Cls_Mc_Mitsubishi client = Open(plc);
            // Register 600 lies outside the block read above, so this test does not depend on the
            // Op_Info addresses.
            Assert.True(client.WritePlcData(600, 7));
            int[] values;
            Assert.True(client.ReadPlcData(600, 1, out values));
            Assert.True(client.CloseLinkPLC());
            // After CloseLinkPLC both calls must report false rather than throw or reconnect on
            // their own.
            Assert.False(client.WritePlcData(600, 8));
            Assert.False(client.ReadPlcData(600, 1, out values));
            // The refused write of 8 must not have reached the stub, so D600 still holds the 7
            // written before the close.
            Assert.Equal(7, plc.D[600]);
            Assert.True(client.OpenLinkPLC());
            Assert.True(client.WritePlcData(600, 9));
            Assert.Equal(9, plc.D[600]);
            client.CloseLinkPLC();
            plc.Stop();
        }

        [Fact]
        public void ConnectFailsWhenRefusedAndOutlivesAnotherClientsDispose()
        {
            McPlc plc = (McPlc)new McPlc().Start(0);
            // A second client that is disposed without ever opening must not disturb the stub or
            // the client opened next.
            new Cls_Mc_Mitsubishi("127.0.0.1", plc.Port, 0).Dispose();
            Cls_Mc_Mitsubishi client = Open(plc);
            client.CloseLinkPLC();
            plc.Stop();
            // Once the stub has stopped, the port refuses connections, and reopening must return
            // false instead of throwing.
            Assert.False(client.OpenLinkPLC());
        }
    }

    public class SiemensTests
    {
        [Fact]
        public void BytesWrittenAreReadBack()
        {
            Cls_Profinet_Siemens plc = new Cls_Profinet_Siemens("127.0.0.1", 0, 0);
            Assert.True(plc.Connect());
            Assert.True(plc.Write(1, 10, 3, new byte[] { 1, 2, 3 }));
            // The second instance differs only in its last argument and must still see the bytes
            // the first one wrote.
            Cls_Profinet_Siemens other = new Cls_Profinet_Siemens("127.0.0.1", 0, 1);
            Assert.True(other.Connect());
            byte[] buffer = new byte[4];
            // Reading from offset 9 takes one byte that was never written (0) followed by the
            // three written bytes.
            Assert.True(other.Read(1, 9, 4, buffer));
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, buffer);
            // Here 65535 + 4 is greater than the stub's 65536-byte DB, so the stub returns 2 and
            // the wrapper reports false.
            Assert.False(other.Read(1, 65535, 4, buffer));
            Assert.True(plc.Disconnect());
            // Disconnect clears the stub's connection, so a later read finds no PLC and fails.
            Assert.False(plc.Read(1, 10, 3, buffer));
        }

        [Fact]
        public void ConnectToBadAddressFails()
        {
            // IPAddress.TryParse rejects a host name, so the stub's ConnectTo returns 1 and
            // Connect reports false.
            Assert.False(new Cls_Profinet_Siemens("plc-not-an-ip", 0, 0).Connect());
        }
    }

    public class IniTests
    {
        [Fact]
        public void ValueIsWrittenReadOverwrittenAndMissingKeyIsEmpty()
        {
            // A GUID name gives each run a fresh file that no earlier run has written.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                // WriteIniValue reports success with a nonzero return, so each write is only
                // checked as not 0.
                Assert.NotEqual(0, FileRW.WriteIniValue("PLC", "IP", "127.0.0.1", file));
                Assert.NotEqual(0, FileRW.WriteIniValue("PLC", "Port", "5000", file));
                Assert.NotEqual(0, FileRW.WriteIniValue("AGV", "IP", "10", file));
                Assert.Equal("127.0.0.1", FileRW.ReadIniValue("PLC", "IP", file));
                // Overwriting a key must replace its value in place and leave the other keys and
                // sections unchanged.
                FileRW.WriteIniValue("PLC", "IP", "127.0.0.2", file);
                Assert.Equal("127.0.0.2", FileRW.ReadIniValue("PLC", "IP", file));
                Assert.Equal("5000", FileRW.ReadIniValue("PLC", "Port", file));
                Assert.Equal("10", FileRW.ReadIniValue("AGV", "IP", file));
                Assert.Equal("", FileRW.ReadIniValue("PLC", "Missing", file));
                // Writing a null value removes the key, so reading it afterwards gives the same
                // empty string as a key that never existed.
                FileRW.WriteIniValue("PLC", "Port", null, file);
                Assert.Equal("", FileRW.ReadIniValue("PLC", "Port", file));
                // A file that does not exist reads as an empty string, not as an error.
                Assert.Equal("", FileRW.ReadIniValue("PLC", "IP", file + ".missing"));
                FileRW.WriteIniValue("PLC", "Long", new string('x', 2000), file);
                // The test expects reads to cut the 2000-character value down to 1023 characters.
                Assert.Equal(1023, FileRW.ReadIniValue("PLC", "Long", file).Length);
            }
            finally
            {
                // Deletion runs in finally so a failed assertion does not leave the temp file
                // behind.
                File.Delete(file);
            }
        }
    }
}
