// 替代品：欧姆龙 PLC 替身，按 Host Link（C-mode）帧读写 DM 区和 HR 区（Stubs.exe omron PORT）
using System;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public class OmronPlc : DeviceServer
    {
        /// <summary>
        /// DM 区字存储
        /// </summary>
        public readonly ushort[] DM = new ushort[10000];
        /// <summary>
        /// HR 区字存储，客户端只读，由启动替身的代码设置
        /// </summary>
        public readonly ushort[] HR = new ushort[10000];

        protected override void Serve(NetworkStream stream)
        {
            StringBuilder frame = new StringBuilder();
            while (true)
            {
                char c = (char)ReadExact(stream, 1)[0];
                if (c != '\r')
                {
                    frame.Append(c);
                    continue;
                }
                string reply = Answer(frame.ToString());
                frame.Clear();
                if (reply == null) continue;
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string FCS(string value)
        {
            int bcc = 0;
            foreach (char c in value) bcc ^= c;
            return bcc.ToString("X2");
        }

        /// <summary>
        /// frame 为去掉 CR 的一帧："@" + 单元号 + 指令码 + 正文 + FCS + "*"
        /// </summary>
        private string Answer(string frame)
        {
            if (frame.Length < 8 || frame[0] != '@' || !frame.EndsWith("*")) return null;
            string unit = frame.Substring(1, 2);
            string code = frame.Substring(3, 2);
            string body = frame.Substring(0, frame.Length - 3);
            string text = body.Substring(5);
            string endCode = "00";
            string data = "";
            try
            {
                if (FCS(body) != frame.Substring(frame.Length - 3, 2))
                {
                    endCode = "13";
                }
                else if (code == "WD")
                {
                    int address = int.Parse(text.Substring(0, 4));
                    for (int i = 4; i + 4 <= text.Length; i += 4)
                    {
                        DM[address++] = Convert.ToUInt16(text.Substring(i, 4), 16);
                    }
                }
                else if (code == "RD" || code == "RH")
                {
                    ushort[] area = code == "RD" ? DM : HR;
                    int address = int.Parse(text.Substring(0, 4));
                    int count = int.Parse(text.Substring(4, 4));
                    for (int i = 0; i < count; i++)
                    {
                        data += area[address + i].ToString("X4");
                    }
                }
                else
                {
                    // WH and every code other than WD, RD and RH are refused here. A real Host
                    // Link PLC also writes HR words with WH.
                    endCode = "16";
                }
            }
            catch (Exception)
            {
                endCode = "15";
                data = "";
            }
            // The reply always goes in one frame, whereas a real Host Link unit splits long
            // responses into several frames.
            string reply = "@" + unit + code + endCode + data;
            return reply + FCS(reply) + "*\r";
        }
    }
}
