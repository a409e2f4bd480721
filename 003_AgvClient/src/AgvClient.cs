/*
 * Talks to an Omron PLC over TCP using Host Link text frames, and each call writes one DM word or
 * reads one DM or HR word. OpenLinkPLC subscribes the internal handlers and connects. Connecting
 * starts a receive loop that joins incoming pieces until a CR and hands each complete reply to the
 * state handler. Each read or write builds a frame with its FCS, sets SendOrRecv to the reply it
 * expects, sends, and then polls. The poll ends when the receive side stores the reply and resets
 * SendOrRecv to 0, or after 500 one-millisecond sleeps. The calling thread and the socket-event
 * threads share SendOrRecv, the reply arrays and received, and the single SendOrRecv value allows
 * one outstanding command at a time.
 */
namespace AgvClient
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// 用法: 通过TCP以Host Link指令读写欧姆龙PLC的DM区和HR区
    /// </summary>
    public class AgvClient
    {
        /// <summary>
        /// ip地址
        /// </summary>
        public string IPAdress;
        /// <summary>
        /// Connect replaces this with a new Socket each time, and OnReceive compares its UserToken
        /// against this field to ignore receives from an earlier socket.
        /// </summary>
        public Socket clientSocket; // 与PLC通讯的Socket
        /// <summary>
        /// Resolved once in the constructor and reused for every reconnect.
        /// </summary>
        private IPEndPoint hostEndPoint;
        /// <summary>
        /// 写DM指令的应答
        /// </summary>
        byte[] SendDataPro;
        /// <summary>
        /// 读DM指令的应答
        /// </summary>
        byte[] RecvDataPro;
        /// <summary>
        /// 状态2对应的应答
        /// </summary>
        byte[] SendData;
        /// <summary>
        /// 读HR指令的应答
        /// </summary>
        byte[] RecvData;
        /// <summary>
        /// 0 空闲
        /// 1 等待写DM应答
        /// 2 等待状态2应答
        /// 3 等待读DM应答
        /// 4 等待读HR应答
        /// 5 指令超时，等它迟到的应答
        /// </summary>
        byte SendOrRecv;
        /// <summary>
        /// Connect recreates this after each successful connect, with UserToken set to that
        /// connection's socket, so Listen receives on the socket the buffer was built for.
        /// </summary>
        private SocketAsyncEventArgs lisnterSocketAsyncEventArgs;
        /// <summary>
        /// 已收到、还没到CR的应答部分
        /// </summary>
        byte[] received = new byte[0];
        //启动监听事件
        public delegate void StartListeHandler();
        //接受信息事件
        public delegate void ReceiveMsgHandler(byte[] info);
        public event StartListeHandler StartListen;
        /// <summary>
        /// Gets either a complete CR-terminated reply or a one-byte array holding 0, which means
        /// the peer closed; OpenLinkPLC wires it to OmrlonSocketClient_OnMsgReceived.
        /// </summary>
        public event ReceiveMsgHandler OnMsgReceived;
        //plc是否已经连接
        public bool connected = false;
        /// <summary>
        /// OnConnect signals this whether the connect succeeded or failed, and Connect waits on it
        /// for at most 1000 ms.
        /// </summary>
        private AutoResetEvent autoConnectEvent = new AutoResetEvent(false);
        /// <summary>
        /// Pool of send argument objects; Send takes one per call and its Completed handler returns
        /// it, so overlapping sends each have their own buffer.
        /// </summary>
        private List<SocketAsyncEventArgs> s_lst = new List<SocketAsyncEventArgs>();
        //构造函数
        public AgvClient(string hostName, int port)
        {
            IPAdress = hostName;
            //获取主机ip
            IPAddress[] addressList = Dns.GetHostAddresses(hostName);
            // The last resolved address is used; if the list is empty the index is -1 and the
            // constructor throws.
            hostEndPoint = new IPEndPoint(addressList[addressList.Length - 1], port);
            //创建 Socket 只通过指定的端点建立 Socket 连接。 
            clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }
        //plc连接
        private bool Connect()
        {
            // 关闭过的Socket不能再连接，每次连接用新的Socket
            clientSocket.Close();
            clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // Partial data from the previous connection must not be put in front of the first
            // reply on the new one. Resetting SendOrRecv to 0 stops a leftover state 5 from
            // delaying the next command in WaitLateReply.
            received = new byte[0];
            this.SendOrRecv = 0;
            using (SocketAsyncEventArgs connectSocketAsyncEventArgs = new SocketAsyncEventArgs())
            {
                connectSocketAsyncEventArgs.UserToken = clientSocket;
                connectSocketAsyncEventArgs.RemoteEndPoint = hostEndPoint;
                //连接到远程主机上后的事件处理，包括连接成功和失败 
                connectSocketAsyncEventArgs.Completed += new System.EventHandler<SocketAsyncEventArgs>(OnConnect);
                //连接完成时触发OnConnect事件，同步完成时不触发，直接调用
                if (!clientSocket.ConnectAsync(connectSocketAsyncEventArgs)) OnConnect(clientSocket, connectSocketAsyncEventArgs);
                //阻塞当前线程，最多等待1秒  
                bool connectSucess = autoConnectEvent.WaitOne(1000);
                //连接成功（连接失败也会触发事件，所以还要看connected）
                if (connectSucess && connected)
                {
                    //新建接收监听，监听完成事件，监听事件为 OnReceive，监听对象为lisnterSocketAsyncEventArgs
                    lisnterSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    // Each receive reads at most 50 bytes, so a longer reply arrives in pieces.
                    // OnReceive joins the pieces until the closing CR.
                    byte[] buffer = new byte[50];
                    lisnterSocketAsyncEventArgs.UserToken = clientSocket;
                    // One buffer serves every receive; OnReceive copies BytesTransferred bytes out
                    // of it before Listen arms it again.
                    lisnterSocketAsyncEventArgs.SetBuffer(buffer, 0, buffer.Length);
                    lisnterSocketAsyncEventArgs.Completed += new System.EventHandler<SocketAsyncEventArgs>(OnReceive);
                    //触发事件 启动监听
                    StartListen();
                    // Reached only after StartListen has armed the first receive; StartListen is
                    // raised without a null check, so Connect relies on OpenLinkPLC having
                    // subscribed first.
                    return true;
                }
                // Returned both when 1000 ms pass with no signal and when the connect completed
                // with an error.
                return false;
            }
        }

        private void OnConnect(object sender, SocketAsyncEventArgs e)
        {
            // 标记是否成功连接到主机
            connected = (e.SocketError == SocketError.Success);
            autoConnectEvent.Set();
        }
        /// <summary>
        /// plc发送指令
        /// </summary>
        /// <param name="mes">指令</param>
        public void Send(string mes)
        {
            if (connected)  //如果Soket已经连接，测向Soket投送消息
            {
                byte[] byteArray = Encoding.Default.GetBytes(mes);

                SocketAsyncEventArgs senderSocketAsyncEventArgs = null;
                //对象池里面有对象可以先拿出来用
                lock (s_lst)
                {
                    if (s_lst.Count > 0)
                    {
                        senderSocketAsyncEventArgs = s_lst[s_lst.Count - 1];
                        s_lst.RemoveAt(s_lst.Count - 1);
                    }
                }
                //如果对象池没有对象，就创建新对象，目的是创建对象越少越好，我们需要对象池中不断重复使用这些对象，创建越多，对系统资源损失越伤
                if (senderSocketAsyncEventArgs == null)
                {
                    senderSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    senderSocketAsyncEventArgs.UserToken = this.clientSocket;
                    senderSocketAsyncEventArgs.RemoteEndPoint = clientSocket.RemoteEndPoint;
                    senderSocketAsyncEventArgs.Completed += (sender, _e) =>
                    {
                        //发送完成后放回对象池
                        lock (s_lst)
                        {
                            this.s_lst.Add(senderSocketAsyncEventArgs);
                        }
                    };
                }
                // The buffer is set on every use because a pooled object still holds the previous
                // frame.
                senderSocketAsyncEventArgs.SetBuffer(byteArray, 0, byteArray.Length);
                //输出指令
                clientSocket.SendAsync(senderSocketAsyncEventArgs);
            }
            else
            {
                // When not connected nothing is sent, so the caller's wait loop runs to its full
                // count and reports -1.
                this.connected = false;
            }
        }

        /// <summary>
        /// 监听
        /// </summary>
        public void Listen()
        {
            // Listen is the only place a receive is armed; OnReceive calls it again after each
            // piece, which forms the receive loop.
            if (this.connected)
            {
                if (clientSocket != null)
                {
                    // ReceiveAsync throws once the socket is closed by Disconnect or Dispose, and
                    // clearing connected here ends the loop.
                    try
                    {
                        //同步完成时不触发Completed，直接处理
                        if (!((Socket)lisnterSocketAsyncEventArgs.UserToken).ReceiveAsync(lisnterSocketAsyncEventArgs)) OnReceive(clientSocket, lisnterSocketAsyncEventArgs);
                    }
                    catch (Exception)
                    {
                        //无法再接收，按断开处理
                        this.connected = false;
                    }
                }
            }
        }
        /// <summary>
        /// plc断开连接
        /// </summary>
        /// <returns></returns>
        private int Disconnect()
        {
            // Always 0; shutdown and close errors are swallowed, so CloseLinkPLC also works on a
            // socket that is already closed or never connected.
            int ret = 0;
            try
            {
                //禁用Socket的发送和接收功能
                clientSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }

            try
            {
                clientSocket.Close();
            }
            catch (Exception)
            {
            }
            this.connected = false;
            return ret;
        }
        /// <summary>
        /// 接收到的指令处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            // 重连后，旧Socket上的接收迟到完成，不再处理
            if (e.UserToken != clientSocket) return;
            if (e.BytesTransferred == 0)//对端关闭了连接，需要断掉本端的连接
            {
                try
                {
                    //禁用Socket的发送和接收功能
                    clientSocket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (this.clientSocket.Connected)
                    {
                        this.clientSocket.Close();
                    }
                }
                this.connected = false;
                // The state handler sees info[0] == 0 and stores a new byte[1] for the pending
                // reply. The waiting method decodes that as a one-character string, rejects it,
                // and returns -1 without waiting for the timeout.
                byte[] state = new byte[1];
                //通知连接已断开
                OnMsgReceived(state);
            }
            else
            {
                //plc接收到的指令，接在之前收到的部分后面
                byte[] info = new byte[received.Length + e.BytesTransferred];
                received.CopyTo(info, 0);
                // Example: with 12 bytes already in received and 5 new bytes, info is 17 bytes
                // long and the new bytes go to positions 12 to 16.
                for (int i = 0; i < e.BytesTransferred; i++)
                {
                    info[received.Length + i] = e.Buffer[i];
                }
                //应答以CR结尾，没收完时留到下一次接收
                if (info[info.Length - 1] == '\r')
                {
                    // Only the last byte is checked, so a piece ending in CR is passed on as one
                    // reply together with everything buffered before it.
                    received = new byte[0];
                    OnMsgReceived(info);
                }
                else
                {
                    // Kept until a later piece ends in CR.
                    received = info;
                }
                // Armed again after every data piece; the branch for a closed peer does not arm
                // another receive.
                Listen();
            }
        }
        /// <summary>
        /// 读取或写入指令返回值
        /// info[0]为0表示连接已断开,此时对应的应答被置为单字节的空数组
        /// </summary>
        /// <param name="info"></param>
        private void OmrlonSocketClient_OnMsgReceived(byte[] info)
        {
            // Dispatches on SendOrRecv. States 1 to 4 each store the reply in their own field and
            // reset to 0, which ends the polling loop in the matching read or write method. In
            // state 0 a reply is not stored anywhere.
            if (info[0] != 0)
            {
                if (this.SendOrRecv == 1)
                {
                    SendDataPro = info;
                    this.SendOrRecv = 0;
                }
                else if (this.SendOrRecv == 2)
                {
                    SendData = info;
                    this.SendOrRecv = 0;

                }
                else if (this.SendOrRecv == 3)
                {

                    RecvDataPro = info;
                    this.SendOrRecv = 0;

                }
                else if (this.SendOrRecv == 4)
                {
                    RecvData = info;
                    this.SendOrRecv = 0;

                }
                else if (this.SendOrRecv == 5)
                {
                    //超时指令迟到的应答，丢弃
                    this.SendOrRecv = 0;
                }
            }
            else
            {
                // On disconnect, state 5 has no branch and stays 5, so the next command's
                // WaitLateReply runs all 500 iterations before sending.
                if (this.SendOrRecv == 1)
                {
                    this.SendDataPro = new byte[1];
                    this.SendOrRecv = 0;
                }
                else if (this.SendOrRecv == 2)
                {
                    this.SendData = new byte[1];
                    this.SendOrRecv = 0;

                }
                else if (this.SendOrRecv == 3)
                {
                    this.RecvDataPro = new byte[1];
                    this.SendOrRecv = 0;
                }
                else if (this.SendOrRecv == 4)
                {
                    this.RecvData = new byte[1];
                    this.SendOrRecv = 0;
                }
            }
        }

        /// <summary>
        /// 初始化订阅两个事件 启动与PLC的Socket监听
        /// </summary>
        public bool OpenLinkPLC()
        {
            bool ret = false;
            // 先移除再订阅，重新打开时每个事件处理只订阅一次
            this.StartListen -= new StartListeHandler(this.OmrlonSocketClient_StartListen);
            this.OnMsgReceived -= new ReceiveMsgHandler(this.OmrlonSocketClient_OnMsgReceived);
            this.StartListen += new StartListeHandler(this.OmrlonSocketClient_StartListen);
            this.OnMsgReceived += new ReceiveMsgHandler(this.OmrlonSocketClient_OnMsgReceived);
            // Connect returns false on a timeout or a failed connect; the event subscriptions stay
            // in place either way.
            ret = this.Connect();
            if (!ret) return ret;
            return true;
        }
        public int CloseLinkPLC()
        {
            return Disconnect();
        }
        private void OmrlonSocketClient_StartListen()
        {
            this.Listen();
        }
        /// <summary>
        /// FCS异或校验 
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        private string FCS(string Value)
        {
            // XOR of every character's ASCII code, returned as two uppercase hex digits. Example:
            // for "@00RD00100001", 0x40 ^ 0x30 ^ 0x30 ^ 0x52 ^ 0x44 gives 0x56. The eight digits
            // cancel out, since eight 0x30 codes and two low-bit 1s XOR to 0, so the result is
            // "56".
            int bcc = 0;
            for (int i = 0; i < Value.Length; i++)
            {
                byte[] bytevalue = Encoding.ASCII.GetBytes(Value.Substring(i, 1));
                bcc ^= bytevalue[0];
            }
            return bcc.ToString("X2");
        }
        /// <summary>
        /// 上一条指令超时时，先等它迟到的应答（最多500毫秒），免得被当成下一条指令的应答
        /// </summary>
        private void WaitLateReply()
        {
            // Example: after a timeout sets state 5, a late reply resets it to 0 inside this loop
            // and the next command sends at once. If no reply comes, the loop ends after 500
            // iterations with the state still 5, and the caller's assignment then overwrites it.
            for (int wait = 0; SendOrRecv == 5 && wait < 500; wait++)
            {
                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// 写DM值
        /// 0 代表写成功
        /// -1 代表写入失败
        /// </summary>
        /// <param name="stationNO"></param>
        /// <param name="address"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public int WritePlcDMValue(string stationNO, int address, string value)
        {

            int writeState = -1;
            string ms = "";
            //地址格式
            string mAddress = "";
            // Example: address 10 becomes "0010" and station "1" becomes "01"; PadLeft never
            // shortens, so a five-digit address makes the frame one character longer.
            mAddress = address.ToString().PadLeft(4, '0');
            stationNO = stationNO.PadLeft(2, '0');
            ms = "@" + stationNO + "WD" + mAddress + value;
            // The FCS covers everything from '@' through the data, then '*' and CR end the frame;
            // value goes in exactly as passed, with no padding or checks.
            ms += FCS(ms) + "*" + '\r';

            WaitLateReply();
            // The state must be set before Send; if it were set after, a quick reply could arrive
            // while the state is still 0 and be lost.
            this.SendOrRecv = 1;
            int timeCount = 0;
            Send(ms);
            // Polls SendOrRecv, which the receive side resets to 0; each count is a Sleep(1), so
            // the limit is at least about half a second.
            while (SendOrRecv != 0 && timeCount < 500)
            {
                Thread.Sleep(1);
                timeCount++;

            }
            // The loop ends early only when SendOrRecv reaches 0, which means the state handler
            // stored either a reply or the one-byte disconnect marker.
            if (timeCount < 500)
            {
                string decodeValue = Encoding.Default.GetString(this.SendDataPro, 0, this.SendDataPro.Length);
                if (decodeValue.Length > 7)
                {
                    // Checks '@' at index 0, the command at 3 to 4, the end code "00" at 5 to 6,
                    // and CR last; a length above 7 ensures indices 0 to 6 exist.
                    if ((decodeValue.Substring(5, 2) == "00") && (decodeValue.Substring(3, 2) == "WD") && (decodeValue.Substring(0, 1) == "@") && decodeValue.Substring(decodeValue.Length - 1, 1) == "\r")
                    {//应答的开头、指令码、结束码和结尾都正确
                        writeState = 0;

                    }
                }
            }
            else
            {
                // On timeout the state becomes 5, so a late reply is dropped instead of being
                // stored as the answer to the next command.
                SendOrRecv = 5;
            }
            return writeState;
        }
        /// <summary>
        /// 读DM值
        /// 0 代表读取到了数据
        /// -1 代表读取失败
        /// </summary>
        /// <param name="PlcNo"></param>
        /// <param name="Addr"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public int ReadPlcDMValue(string PlcNo, int Addr, out int value)
        {

            int readState = -1;
            value = -1;
            string ms = "";
            //地址格式
            string mAddress = "";
            mAddress = Addr.ToString().PadLeft(4, '0');
            PlcNo = PlcNo.PadLeft(2, '0');
            //组装地址指令
            ms = "@" + PlcNo + "RD" + mAddress + "0001";
            // Example: PlcNo "0" and Addr 10 build "@00RD00100001", whose FCS is "56", so
            // "@00RD0010000156*" plus CR is sent; "0001" is the word count.
            ms += FCS(ms) + "*" + '\r';

            WaitLateReply();
            this.SendOrRecv = 3;
            int timeCount = 0;
            Send(ms);
            while (SendOrRecv != 0 && timeCount < 500)
            {
                Thread.Sleep(1);
                timeCount++;

            }
            if (timeCount < 500)
            {
                string decodeValue = Encoding.Default.GetString(this.RecvDataPro, 0, this.RecvDataPro.Length);
                if (decodeValue.Length > 11)
                {
                    if ((decodeValue.Substring(5, 2) == "00") && (decodeValue.Substring(3, 2) == "RD") && (decodeValue.Substring(0, 1) == "@") && decodeValue.Substring(decodeValue.Length - 1, 1) == "\r")
                    {//应答的开头、指令码、结束码和结尾都正确
                        // The four characters after the end code are the word in hex, so
                        // "@00RD00001A" followed by FCS, '*' and CR gives 0x001A = 26. A length
                        // above 11 ensures indices 7 to 10 exist, and Trim removes only the
                        // trailing CR because the reply starts with '@'.
                        value = int.Parse(decodeValue.Trim().Substring(7, 4), System.Globalization.NumberStyles.HexNumber);

                        readState = 0;
                    }
                }
            }
            else
            {
                // State 5 makes a late RD reply get dropped instead of being stored for the next
                // command.
                SendOrRecv = 5;
            }
            return readState;
        }

        /// <summary>
        /// 读HR值
        /// 0 代表读取到了数据
        /// -1 代表读取失败
        /// </summary>
        /// <param name="PlcNo"></param>
        /// <param name="Addr"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public int ReadPlcHRValue(string PlcNo, int Addr, out int Value)
        {

            int readState = -1;
            Value = -1;
            string ms = "";
            //地址格式
            string mAddress = "";
            mAddress = Addr.ToString().PadLeft(4, '0');
            PlcNo = PlcNo.PadLeft(2, '0');
            //组装地址指令
            ms = "@" + PlcNo + "RH" + mAddress + "0001";
            // Same frame layout as the DM read, with RH as the command; the reply is checked for
            // RH and its word is decoded the same way.
            ms += FCS(ms) + "*" + '\r';

            WaitLateReply();
            this.SendOrRecv = 4;
            int timeCount = 0;
            Send(ms);
            while (SendOrRecv != 0 && timeCount < 500)
            {
                Thread.Sleep(1);
                timeCount++;

            }
            if (timeCount < 500)
            {
                // The state handler fills RecvData in state 4; after a disconnect it is a new
                // byte[1], which fails the length test below.
                string decodeValue = Encoding.Default.GetString(this.RecvData, 0, this.RecvData.Length);
                if (decodeValue.Length > 11)
                {
                    if ((decodeValue.Substring(5, 2) == "00") && (decodeValue.Substring(3, 2) == "RH") && (decodeValue.Substring(0, 1) == "@") && decodeValue.Substring(decodeValue.Length - 1, 1) == "\r")
                    {//应答的开头、指令码、结束码和结尾都正确
                        Value = int.Parse(decodeValue.Trim().Substring(7, 4), System.Globalization.NumberStyles.HexNumber);
                        readState = 0;
                    }
                }
            }
            else
            {
                SendOrRecv = 5;
            }
            return readState;
        }
        /// <summary>
        /// 断开连接
        /// </summary>
        public void Dispose()
        {
            // The socket is closed whether or not it connected, and connected is left unchanged.
            this.clientSocket.Close();
        }
    }
}
