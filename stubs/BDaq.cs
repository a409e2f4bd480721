// 替身：研华 PCI-1730U 板卡驱动库与板卡本身，进程内一块卡 "PCI-1730,BID#0"，两个 DI 口各接到同号 DO 口
using System;

namespace Automation.BDaq
{
    public enum AccessMode
    {
        ModeRead,
        ModeWrite,
    }

    public enum ErrorCode
    {
        Success = 0,
        ErrorPortOutOfRange = 1,
        ErrorDeviceIO = 2,
    }

    public class DeviceInformation
    {
        public string Description { get; set; }
        public AccessMode DeviceMode { get; set; }
        public int DeviceNumber { get; set; }
        public int ModuleIndex { get; set; }
    }

    /// <summary>
    /// 板卡：两个 DO 口的输出，DI 口读到的就是它们
    /// </summary>
    internal static class Card
    {
        public const string Description = "PCI-1730,BID#0";
        public static readonly byte[] Outputs = new byte[2];

        public static void Select(DeviceInformation info)
        {
            if (info == null || info.Description != Description) throw new ArgumentException("找不到板卡：" + (info == null ? "" : info.Description));
        }

        public static ErrorCode Read(int port, out byte data)
        {
            data = 0;
            if (port < 0 || port >= Outputs.Length) return ErrorCode.ErrorPortOutOfRange;
            lock (Outputs) data = Outputs[port];
            return ErrorCode.Success;
        }
    }

    public class InstantDiCtrl
    {
        /// <summary>
        /// 不是 Success 时 DI 口读取失败并返回它（输入线路故障），由测试设置
        /// </summary>
        public static ErrorCode ReadError = ErrorCode.Success;

        /// <summary>
        /// 选择板卡，描述不是这块卡时抛出异常
        /// </summary>
        public DeviceInformation SelectedDevice
        {
            set { Card.Select(value); }
        }

        public ErrorCode SnapStart()
        {
            // This stub only returns Success. In the Advantech library, SnapStart starts the DI
            // snap function.
            return ErrorCode.Success;
        }

        public ErrorCode Read(int port, out byte data)
        {
            data = 0;
            if (ReadError != ErrorCode.Success) return ReadError;
            return Card.Read(port, out data);
        }
    }

    public class InstantDoCtrl
    {
        /// <summary>
        /// 选择板卡，描述不是这块卡时抛出异常
        /// </summary>
        public DeviceInformation SelectedDevice
        {
            set { Card.Select(value); }
        }

        public ErrorCode Read(int port, out byte data)
        {
            return Card.Read(port, out data);
        }

        public ErrorCode Write(int startPort, int portCount, byte[] data)
        {
            if (startPort < 0 || portCount < 0 || startPort + portCount > Card.Outputs.Length || data == null || data.Length < portCount) return ErrorCode.ErrorPortOutOfRange;
            lock (Card.Outputs) Array.Copy(data, 0, Card.Outputs, startPort, portCount);
            return ErrorCode.Success;
        }

        public ErrorCode WriteBit(int port, int bit, byte data)
        {
            if (port < 0 || port >= Card.Outputs.Length || bit < 0 || bit > 7) return ErrorCode.ErrorPortOutOfRange;
            lock (Card.Outputs)
            {
                if (data != 0) Card.Outputs[port] |= (byte)(1 << bit);
                else Card.Outputs[port] &= (byte)~(1 << bit);
            }
            return ErrorCode.Success;
        }
    }
}
