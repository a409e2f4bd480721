/*
 * Drives IO_Card against the Automation.BDaq board stub. Card_Start loads the named device and
 * reports the outcome through Results and Info. A WinForms timer then polls the ports into
 * Input1/Input2 and Output1/Output2. Write and WriteBit set output bytes or single bits. Any
 * failed read or write clears Results, puts the error code's name in Info and stops polling.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Automation.BDaq;
using IO_Card_1730U;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 板卡替身只有一块卡，这些测试依次运行；轮询定时器只在消息循环里走（Xvfb 下的 DISPLAY）
    /// </summary>
    public class IOCardTests
    {
        private static void Pump(int milliseconds)
        {
            // DoEvents in a loop lets the polling timer's ticks run for the given time, and the 5
            // ms sleep keeps the loop from spinning.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        private static IO_Card Start()
        {
            IO_Card card = new IO_Card();
            card.Card_Start("PCI-1730,BID#0", 20);
            Assert.True(card.Results);
            Assert.Equal("加载板卡驱动OK！", card.Info);
            return card;
        }

        [Fact]
        public void PollingShowsWrittenBytesAndWriteBitChangesOneBit()
        {
            IO_Card card = Start();
            card.Write(0, 2, new byte[] { 0x12, 0x34 });
            Pump(200);
            // The test expects the inputs to show the same bytes written to the outputs, 0x12 and
            // 0x34, once a poll has run.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x12, 0x34 }, new[] { card.Input1, card.Input2, card.Output1, card.Output2 });
            card.WriteBit(1, 7, 1);
            card.WriteBit(0, 4, 0);
            Pump(200);
            // Setting bit 7 of port 1 turns 0x34 into 0xB4, and clearing bit 4 of port 0 turns
            // 0x12 into 0x02; every other bit stays the same.
            Assert.Equal(new byte[] { 0x02, 0xB4, 0x02, 0xB4 }, new[] { card.Input1, card.Input2, card.Output1, card.Output2 });
            Assert.True(card.Results);
        }

        [Fact]
        public void UnknownCardIsNotLoaded()
        {
            IO_Card card = new IO_Card();
            // Only a PCI-1730 description loads in this setup, so this one fails with the
            // driver-load message.
            card.Card_Start("PCI-1750,BID#0", 20);
            Assert.False(card.Results);
            Assert.Equal("无法加载板卡驱动！", card.Info);
        }

        [Fact]
        public void FailedInputReadStopsPollingThoughOutputsRead()
        {
            IO_Card card = Start();
            // ReadError is static on the stub and makes input reads fail, so it is reset in
            // finally to keep the later tests running.
            InstantDiCtrl.ReadError = ErrorCode.ErrorDeviceIO;
            try
            {
                Pump(200);
            }
            finally
            {
                InstantDiCtrl.ReadError = ErrorCode.Success;
            }
            Assert.False(card.Results);
            Assert.Equal("ErrorDeviceIO", card.Info);
        }

        [Fact]
        public void WriteToBadPortStopsPolling()
        {
            IO_Card card = Start();
            card.Write(0, 1, new byte[] { 0x01 });
            Pump(200);
            Assert.Equal(0x01, card.Input1);
            // Port 5 is out of range, so the write fails at once, with no pumping needed, and
            // polling stops.
            card.Write(5, 1, new byte[] { 0xFF });
            Assert.False(card.Results);
            Assert.Equal("ErrorPortOutOfRange", card.Info);
            card.Write(0, 1, new byte[] { 0x0F });
            Pump(200);
            // Polling has stopped, so Input1 keeps the last polled 0x01 and never shows the 0x0F
            // written after it.
            Assert.Equal(0x01, card.Input1);
        }
    }
}
