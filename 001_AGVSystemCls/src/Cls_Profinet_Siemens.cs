/*
 * Thin wrapper around an s7api.net S7Client for one Siemens PLC, reached by IP, rack and slot. The
 * constructor only stores these settings, and Connect opens the link. Read and Write then move raw
 * bytes of a data block, and Disconnect closes the link. Every method turns the client's integer
 * result into a bool, where only 0 counts as success and the code itself is discarded.
 */
namespace AGVSystem.Cls
{
    public class Cls_Profinet_Siemens
    {
        /// <summary>
        /// One client per instance, which every method below uses.
        /// </summary>
        s7api.net.S7Client client_profinet = new s7api.net.S7Client();


        //PLC参数
        /// <summary>
        /// 机架号，IP地址默认设置
        /// 这个是跟PLC的CPU型号有关系
        /// 1200、1500：0
        /// 300、400：2
        /// </summary>
        private int Rack = 0;


        /// <summary>
        /// 槽位号，IP地址默认设置
        /// 这个是跟PLC的CPU型号有关系
        /// 1200、1500：0
        /// 300、400：1
        /// </summary>
        private int Slot = 0;

        //设备IP地址
        string IpAddress = "";

        /// <summary>
        /// 连接到s7 PLC
        /// </summary>
        /// <param name="ip">Ip地址</param>
        /// <param name="rack">机架号</param>
        /// <param name="slot">槽位号</param>
        public Cls_Profinet_Siemens(string ip, int rack, int slot)
        {
            this.Rack = rack;
            this.Slot = slot;
            this.IpAddress = ip;
        }

        // 建立连接
        public bool Connect()
        {
            int result = 0;
            // 建立连接
            result = client_profinet.ConnectTo(this.IpAddress, this.Rack, this.Slot);   //通过机架号和槽号进行连接
            if (result == 0)
                return true;
            else
                return false;
        }

        //断开连接
        public bool Disconnect()
        {
            int result = 0;
            result = client_profinet.Disconnect();
            if (result == 0)
                return true;
            else
                return false;
        }

        //读取
        public bool Read(int dbNumber, int start_address, int size, byte[] buffer)
        {
            int result = 0;
            // buffer is the caller's array, passed straight to DBRead.
            result = client_profinet.DBRead(dbNumber, start_address, size, buffer);

            if (result != 0)
            {
                return false;
            }
            else
            { 
                return true;
            }

        }

        //写入
        public bool Write(int dbNumber, int start_address, int size, byte[] buffer)
        {
            int result = 0;
            // buffer supplies the bytes handed to DBWrite, and the result code is reduced to a
            // bool as in Read.
            result = client_profinet.DBWrite(dbNumber, start_address, size, buffer);

            if (result != 0)
            {
                return false;
            }
            else
            { 
                return true;
            }

        }
    }
}
