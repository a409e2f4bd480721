/*
 * Talks to a PLC over a TCP socket by sending hand-built byte frames and waiting for the replies.
 * OpenLinkPLC subscribes the internal handlers to StartListen and OnMsgReceived and then calls
 * Connect. Connect replaces the socket, waits up to a second for the connect result and starts a
 * receive loop on a 100-byte buffer. OnReceive joins the received pieces into whole frames and
 * raises OnMsgReceived, whose handler stores each frame in the slot chosen by SendOrRecv and then
 * resets that field to 0x00. WriteVW and ReadVW set SendOrRecv, send a request and poll until the
 * field returns to 0x00, then send a fixed six-byte frame and wait again for the second reply,
 * which carries the result. All requests share SendOrRecv and the reply slots, so only one request
 * can be in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Protocol.Socket_Uart.S7_200_PPI
{
    /// <summary>
    /// S7_200SocketClient类（用于通过以太网与S7-200 PLC进行PPI通信）
    /// </summary>
    public class S7_200SocketClient
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string IPAdress;

        /// <summary>
        /// 客户端Socket 
        /// </summary>
        public Socket clientSocket;

        /// <summary>
        /// 信号控件
        /// </summary>
        private AutoResetEvent autoConnectEvent = new AutoResetEvent(false);

        /// <summary>
        /// 网络主机の地址
        /// </summary>
        IPEndPoint hostEndPoint;

        /// <summary>
        /// Handlers get each complete frame assembled by OnReceive, or the one-byte {0x00} marker
        /// when the peer closes the connection. OpenLinkPLC subscribes
        /// SimaticSocketClient_OnMsgReceived here.
        /// </summary>
        public delegate void ReceiveMsgHandler(byte[] info);
        public event ReceiveMsgHandler OnMsgReceived;
        /// <summary>
        /// Reply slots filled by SimaticSocketClient_OnMsgReceived: SendDataPro and SendData hold
        /// the first and second replies of a write, and RecvDataPro and RecvData hold those of a
        /// read. A slot holding {0x00} means the connection closed while that reply was awaited.
        /// </summary>
        private byte[] SendDataPro;
        private byte[] RecvDataPro;
        private byte[] SendData;
        private byte[] RecvData;
        /// <summary>
        /// Chooses the slot for the next incoming frame, with 0x01 to 0x04 mapping to SendDataPro,
        /// SendData, RecvDataPro and RecvData. The handler sets it back to 0x00 after storing a
        /// frame, and that reset is what ends the polling loops in WriteVW and ReadVW.
        /// </summary>
        private byte SendOrRecv;

        /// <summary>
        /// Raised by Connect once the connection is up. OpenLinkPLC subscribes
        /// SimaticSocketClient_StartListen, which posts the first receive. With no subscriber,
        /// raising it throws NullReferenceException.
        /// </summary>
        public delegate void StartListeHandler();
        public event StartListeHandler StartListen;

        // 连接标志
        public bool connected = false;

        // 构造函数
        public S7_200SocketClient(string hostName, int port)
        { // 创建网络主机のIP地址
            IPAdress = hostName;
            IPAddress[] address = Dns.GetHostAddresses(hostName);
            // The last address returned by the DNS lookup is used. Connect closes the socket
            // created below and builds a new one before every connection attempt.
            hostEndPoint = new IPEndPoint(address[address.Length - 1], port);

            // 初始化客戶端Socket，选择顺序只能Stream流格式,当有数据需要传输时，选择Tcp协议
            clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// Reused for every receive on the current socket. Its UserToken names that socket, so
        /// OnReceive can drop completions that belong to an earlier one.
        /// </summary>
        private SocketAsyncEventArgs lisnterSocketAsyncEventArgs;

        //连接Socket服务
        private bool Connect()
        {
            // The connect result comes through OnConnect, which sets connected and signals
            // autoConnectEvent. The wait gives up after 1000 ms.
            // 关闭过的Socket不能再连接，每次连接用新的Socket，丢掉没收完的帧
            clientSocket.Close();
            clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            this.buffer = null;
            using (SocketAsyncEventArgs _ConnectSocketAsyncEventArg = new SocketAsyncEventArgs())
            {
                // 用户令牌赋初值clientSocket
                _ConnectSocketAsyncEventArg.UserToken = clientSocket;
                _ConnectSocketAsyncEventArg.RemoteEndPoint = hostEndPoint;
                _ConnectSocketAsyncEventArg.Completed += OnConnect;
                // 异步连接，同步完成时不触发Completed，直接调用
                if (!clientSocket.ConnectAsync(_ConnectSocketAsyncEventArg)) OnConnect(clientSocket, _ConnectSocketAsyncEventArg);
                // 阻塞1000ms
                autoConnectEvent.WaitOne(1000);
                if (connected)
                {
                    // A fresh receive args object is built for each connection and bound to the
                    // new socket and a new 100-byte receiveBuffer.
                    this.lisnterSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    // 用户令牌赋值clientSocket 
                    this.lisnterSocketAsyncEventArgs.UserToken = clientSocket;
                    // 初始化缓冲区
                    this.receiveBuffer = new Byte[100];
                    // Every receive lands at offset 0 of this 100-byte array, so a single callback
                    // never delivers more than 100 bytes.
                    this.lisnterSocketAsyncEventArgs.SetBuffer(this.receiveBuffer, 0, this.receiveBuffer.Length);
                    this.lisnterSocketAsyncEventArgs.Completed += OnReceive;
                    // Raises StartListen, whose handler calls Listen to post the first receive.
                    // Later receives are posted by OnReceive itself.
                    this.StartListen();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConnect(object sender, SocketAsyncEventArgs e)
        {
            // Runs when the connect finishes, either through Completed or directly from Connect.
            // The result is written to connected before the event is set, so Connect can read it
            // once WaitOne returns.
            connected = (e.SocketError == SocketError.Success);
            autoConnectEvent.Set();
        }

        /// <summary>
        /// socket发送  异步
        /// </summary>
        /// <param name="mes"></param>
        public void Send(byte[] mes)
        {
            // When not connected, the message is dropped without sending and no error is reported.
            if (this.connected)
            {
                SocketAsyncEventArgs senderSocketAsyncEventArgs = null;
                lock (s_lst)
                {
                    if (s_lst.Count > 0)
                    {
                        senderSocketAsyncEventArgs = s_lst[s_lst.Count - 1];
                        s_lst.RemoveAt(s_lst.Count - 1);
                    }
                }
                // A new args object is created when the pool is empty. Its Completed handler puts
                // it back into s_lst once the send finishes, so later sends can reuse it. An
                // object only returns to the pool after an asynchronous completion, because
                // Completed does not fire when SendAsync completes synchronously.
                if (senderSocketAsyncEventArgs == null)
                {
                    senderSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    senderSocketAsyncEventArgs.UserToken = this.clientSocket;
                    senderSocketAsyncEventArgs.RemoteEndPoint = clientSocket.RemoteEndPoint;
                    senderSocketAsyncEventArgs.Completed += (_sender, _e) =>
                    {
                        lock (s_lst)
                        {
                            s_lst.Add(senderSocketAsyncEventArgs);
                        }
                    };
                }
                // The buffer is set again on every send, so a reused args object carries only the
                // new message.
                senderSocketAsyncEventArgs.SetBuffer(mes, 0, mes.Length);
                this.clientSocket.SendAsync(senderSocketAsyncEventArgs);
            }
            else
            {
                connected = false;
            }
        }

        /// <summary>
        /// Pool of send args objects, shared by Send and the Completed handlers under a lock. Send
        /// takes objects from the end of the list.
        /// </summary>
        List<SocketAsyncEventArgs> s_lst = new List<SocketAsyncEventArgs>();
        // 监听
        public void Listen()
        {
            try
            {
                // A receive is posted only while connected. Once connected turns false, the
                // receive loop stops until Connect starts a new one.
                if (connected && clientSocket != null)
                {
                    // Uses the socket stored in the args token, which Connect set to the socket it
                    // had just connected.
                    Socket s = lisnterSocketAsyncEventArgs.UserToken as Socket;
                    // 同步完成时不触发Completed，直接处理
                    if (!s.ReceiveAsync(lisnterSocketAsyncEventArgs)) OnReceive(s, lisnterSocketAsyncEventArgs);
                }
            }
            catch (Exception)
            {
                // 无法再接收，按断开处理
                connected = false;
            }
        }

        //断开Socket连接
        private int Disconnect()
        {
            // flag is never changed, so this method, and therefore CloseLinkPLC, always returns 0.
            int flag = 0;
            try
            {
                // Exceptions from Shutdown and Close are both swallowed, so disconnecting a closed
                // or never-connected socket still clears connected.
                clientSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    clientSocket.Close();
                }
                catch (Exception)
                {
                }
            }
            connected = false;
            return flag;
        }




        /// <summary>
        /// receiveBuffer is the target of every receive. buffer holds the bytes of a frame still
        /// being assembled, or null when no frame is pending.
        /// </summary>
        byte[] receiveBuffer;
        byte[] buffer;

        //接受数据
        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            // 重连后，旧Socket上的接收迟到完成，不再处理
            if (e.UserToken != clientSocket) return;
            // Zero bytes transferred means the peer closed the connection. The socket is shut down
            // and closed, connected is cleared, and listeners receive the {0x00} marker.
            if (e.BytesTransferred == 0)
            {
                try
                {
                    try
                    {
                        clientSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    if (clientSocket.Connected)
                    {
                        clientSocket.Close();
                    }

                }
                connected = false;
                //异常报警
                byte[] buff = new byte[1] { 0x00 };
                // The handler turns this marker into {0x00} in the slot of any pending request,
                // which ReadVW reports as -3.
                this.OnMsgReceived(buff);
            }
            else
            {
                // Starts from an empty prefix when no partial frame is pending.
                byte[] head = this.buffer ?? new byte[0];
                // The data is copied out of the shared 100-byte receive buffer, because the next
                // ReceiveAsync reuses that buffer. A reply longer than 100 bytes arrives in more
                // than one callback, so the pieces are joined after what came before.
                this.buffer = new byte[head.Length + e.BytesTransferred];
                head.CopyTo(this.buffer, 0);
                for (int i = 0; i < e.BytesTransferred; i++)
                {
                    buffer[head.Length + i] = e.Buffer[i];
                }
                // 0x68开头的帧共有 长度字节+6 个字节，收满之前留到下一次接收
                if (buffer[0] != 0x68 || (buffer.Length > 1 && buffer.Length >= buffer[1] + 6))
                {
                    // Example: a write confirmation starts with 0x68, 0x12, and 0x12 is 18, so it
                    // is passed on once 24 bytes have arrived. A frame that does not start with
                    // 0x68, such as a one-byte reply, is passed on at once. Any bytes beyond the
                    // computed length are passed on together with the frame.
                    this.OnMsgReceived(this.buffer);
                    this.buffer = null;
                }
                // Posts the next receive after every non-empty callback, whether or not a frame
                // was delivered. After the close branch, no receive is posted.
                Listen();
            }
        }

        // socket接收处理函数
        private void SimaticSocketClient_OnMsgReceived(byte[] info)
        {
            // A first byte of 0x00 is treated as the close marker and stored as a fresh {0x00}. In
            // both branches SendOrRecv goes back to 0x00, so the waiting method stops polling. A
            // frame that arrives while SendOrRecv is 0x00 matches no case and is dropped.
            if (info[0] != 0x00)
            {
                switch (SendOrRecv)
                {
                    case 0x01:
                        SendDataPro = info;
                        SendOrRecv = 0x00;
                        break;
                    case 0x02:
                        SendData = info;
                        SendOrRecv = 0x00;
                        break;
                    case 0x03:
                        RecvDataPro = info;
                        SendOrRecv = 0x00;
                        break;
                    case 0x04:
                        RecvData = info;
                        SendOrRecv = 0x00;
                        break;
                }
            }
            else
            {
                switch (SendOrRecv)
                {
                    case 0x01:
                        SendDataPro = new byte[] { 0x00 };
                        SendOrRecv = 0x00;
                        break;
                    case 0x02:
                        SendData = new byte[] { 0x00 };
                        SendOrRecv = 0x00;
                        break;
                    case 0x03:
                        RecvDataPro = new byte[] { 0x00 };
                        SendOrRecv = 0x00;
                        break;
                    case 0x04:
                        RecvData = new byte[] { 0x00 };
                        SendOrRecv = 0x00;
                        break;

                }
            }
        }

        //打开连接链
        public bool OpenLinkPLC()
        {
            bool flag = false;
            try
            {
                // 先移除再订阅，重新打开时每个事件处理只订阅一次
                this.StartListen -= new StartListeHandler(SimaticSocketClient_StartListen);
                this.OnMsgReceived -= new ReceiveMsgHandler(SimaticSocketClient_OnMsgReceived);
                this.StartListen += new StartListeHandler(SimaticSocketClient_StartListen);
                this.OnMsgReceived += new ReceiveMsgHandler(SimaticSocketClient_OnMsgReceived);
                // Any exception from Connect, including a failed connect or a handler throwing, is
                // turned into false by the catch below.
                flag = Connect();
                if (!flag)
                {
                    return flag;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 关闭连接链
        /// </summary>
        /// <returns></returns>
        public int CloseLinkPLC()
        {
            return Disconnect();
        }

        //开始监听
        void SimaticSocketClient_StartListen()
        {
            // Handler for StartListen; starts the receive loop on the socket Connect has just
            // opened.
            this.Listen();
        }

        //向PLC写入字变量
        public int WriteVW(int stationNO, int address, int value)
        {
            // Returns 0 when the second reply passes Check. It returns -1 on a timeout, on a first
            // reply not starting with 0xE5, or on a second reply that fails Check.
            int flag = -1;
            byte[] Receive = new byte[6];
            // Example: address 100 gives 800, written as 0x03, 0x20, and value 1000 is written as
            // 0x03, 0xE8. Convert.ToByte throws OverflowException when a part is above 255 or
            // negative, so value must lie in 0..65535 and address*8 must be below 65536. Byte 1
            // holds 0x21, which is 33, and OnReceive's rule 33 + 6 gives this frame's 39 bytes.
            byte[] SendMSG = new byte[39]{0x68,0x21,0x21,0x68,(byte)stationNO,0x00,
            0x6C,0x32,0x01,0x00,0x00,0x00,0x00,0x00,0x0E,0x00,0x06,0x05,0x01,0x12,0x0A,0x10,0x04,
            0x00,0x01,0x00,0x01,0x84,0x00,Convert.ToByte((address*8)/256),Convert.ToByte((address*8)%256),0x00,0x04,
            0x00,0x10,Convert.ToByte(value/256),Convert.ToByte(value%256),0x00,0x16};
            // The sum of bytes 4 to 36, modulo 256, replaces the 0x00 at byte 37. Byte 38 stays
            // 0x16.
            int SUM = 0;
            for (int i = 4; i <= 36; i++)
            {
                SUM = SUM + SendMSG[i];
            }
            SendMSG[37] = Convert.ToByte(SUM % 256);
            // Fixed six-byte frame sent after the first reply. The reply to it carries the write
            // result.
            Receive[0] = 0x10;
            Receive[1] = 0x02;
            Receive[2] = 0x00;
            Receive[3] = 0x5C;
            Receive[4] = 0x5E;
            Receive[5] = 0x16;
            // Mode 0x01 routes the first reply into SendDataPro. It is set before Send so that a
            // fast reply is not dropped.
            this.SendOrRecv = 0x01;
            int time = 0;
            this.Send(SendMSG);
            // Polls in 1 ms sleeps for at most 500 rounds. Thread.Sleep(1) can sleep longer than 1
            // ms, so the wait is at least about half a second.
            while (this.SendOrRecv != 0x00 && time < 500)
            {
                Thread.Sleep(1);
                time++;
            }
            // time below 500 means the handler cleared SendOrRecv, so SendDataPro holds this reply
            // or the {0x00} close marker.
            if (time < 500)
            {
                if (SendDataPro[0] == 0xE5)
                {
                    // Mode 0x02 routes the second reply into SendData.
                    this.SendOrRecv = 0x02;
                    int time0 = 0;
                    this.Send(Receive);
                    while (this.SendOrRecv != 0x00 && time0 < 500)
                    {
                        Thread.Sleep(1);
                        time0++;
                    }
                    if (time0 < 500)
                    {
                        // Success requires a second reply of exactly 24 bytes that also matches
                        // the pattern in Check.
                        if (SendData.Length == 24 && Check(this.SendData, stationNO))
                        {
                            flag = 0;
                        }
                        return flag;
                    }
                }
            }
            // On a timeout the mode is cleared, so a late reply is dropped instead of being stored
            // as the answer to a later request.
            this.SendOrRecv = 0x00;
            return flag;
        }

        //向PLC写变量
        public int WriteVW(int stationNO, int address, int[] value)
        {
            int flag = -1;
            // An empty array returns -1 without sending anything.
            if (value.Length < 1) return flag;
            int length = 37;
            byte[] Receive = new byte[6];
            // n words give a frame of 37 + 2n bytes. Example n = 2: a 41-byte frame whose bytes 1
            // and 2 hold 35, with data at bytes 35–38, the checksum at byte 39 and 0x16 at byte
            // 40. OnReceive's rule 35 + 6 gives the same 41 bytes.
            byte[] SendMSG = new byte[length + (value.Length) * 2];
            SendMSG[0] = 0x68;
            SendMSG[1] = (byte)(31 + (value.Length) * 2);
            SendMSG[2] = (byte)(31 + (value.Length) * 2);
            SendMSG[3] = 0x68;
            SendMSG[4] = (byte)stationNO;
            SendMSG[5] = 0x00;
            SendMSG[6] = 0x6C;
            SendMSG[7] = 0x32;
            SendMSG[8] = 0x01;
            SendMSG[9] = 0x00;
            SendMSG[10] = 0x00;
            SendMSG[11] = 0x00;
            SendMSG[12] = 0x00;
            SendMSG[13] = 0x00;
            SendMSG[14] = 0x0E;
            SendMSG[15] = 0x00;
            // Byte 16 is 4 + 2n and byte 24 is n. Both are cast to byte, so large arrays wrap
            // around.
            SendMSG[16] = (byte)(4 + (value.Length) * 2);
            SendMSG[17] = 0x05;
            SendMSG[18] = 0x01;
            SendMSG[19] = 0x12;
            SendMSG[20] = 0x0A;
            SendMSG[21] = 0x10;
            SendMSG[22] = 0x04;
            SendMSG[23] = 0x00;
            SendMSG[24] = (byte)(value.Length);
            SendMSG[25] = 0x00;
            SendMSG[26] = 0x01;
            SendMSG[27] = 0x84;
            SendMSG[28] = 0x00;
            SendMSG[29] = Convert.ToByte((address * 8) / 256);
            SendMSG[30] = Convert.ToByte((address * 8) % 256);
            SendMSG[31] = 0x00;
            SendMSG[32] = 0x04;
            // The data length is given in bits, 16 per word, high byte first.
            SendMSG[33] = (byte)((value.Length) * 2 * 8 / 256);
            SendMSG[34] = (byte)((value.Length) * 2 * 8);
            byte[] valueBytes = new byte[(value.Length) * 2];
            int i = 0;
            // Each int is split into a high and a low byte, with the same 0..65535 range rule as
            // the single-word overload.
            foreach (int v in value)
            {
                valueBytes[i] = Convert.ToByte(v / 256);
                valueBytes[i + 1] = Convert.ToByte(v % 256);
                i = i + 2;
            }
            Array.Copy(valueBytes, 0, SendMSG, 35, valueBytes.Length);
            int SUM = 0;
            // Sums byte 4 through the third-last byte; for n = 2 that is bytes 4 to 38.
            for (int index = 4; index <= SendMSG.Length - 3; index++)
            {
                SUM = SUM + SendMSG[index];
            }
            SendMSG[SendMSG.Length - 2] = Convert.ToByte(SUM % 256);
            SendMSG[SendMSG.Length - 1] = 0x16;
            Receive[0] = 0x10;
            Receive[1] = 0x02;
            Receive[2] = 0x00;
            Receive[3] = 0x5C;
            Receive[4] = 0x5E;
            Receive[5] = 0x16;
            this.SendOrRecv = 0x01;
            int time = 0;
            this.Send(SendMSG);
            while (this.SendOrRecv != 0x00 && time < 500)
            {
                Thread.Sleep(1);
                time++;
            }
            // The handshake and result codes from here on match the single-word overload.
            if (time < 500)
            {
                if (SendDataPro[0] == 0xE5)
                {
                    this.SendOrRecv = 0x02;
                    int time0 = 0;
                    this.Send(Receive);
                    while (this.SendOrRecv != 0x00 && time0 < 500)
                    {
                        Thread.Sleep(1);
                        time0++;
                    }
                    if (time0 < 500)
                    {
                        if (SendData.Length == 24 && Check(this.SendData, stationNO))
                        {
                            flag = 0;
                        }
                        return flag;
                    }
                }
            }
            this.SendOrRecv = 0x00;
            return flag;
        }

        //向PLC读取变量
        public int ReadVW(int stationNO, int length, int address, out int[] value)
        {
            // Returns 0 with value filled when the second reply is long enough. It returns -3 when
            // a reply slot holds the close marker, and -1 otherwise. value is always a new array
            // of length ints, left at zero on failure.
            int flag = -1;
            value = new int[length];
            byte[] Receive = new byte[6];
            // length goes into byte 24 through Convert.ToByte, so it must be 0..255. Byte 1 holds
            // 0x1B, which is 27, and 27 + 6 matches this 33-byte frame. Byte 31 gets the checksum
            // of bytes 4 to 30.
            byte[] SendMSG = new byte[33] {0x68, 0x1B ,0x1B ,0x68, (byte)stationNO, 0x00, 
            0x6C, 0x32, 0x01 ,0x00 ,0x00 ,0x00 ,0x00 ,0x00 ,
            0x0E ,0x00 ,0x00, 0x04, 0x01, 0x12, 0x0A, 0x10, 0x04, 0x00, 
            Convert.ToByte(length),0x00, 0x01, 0x84, 0x00,
            Convert.ToByte((address*8)/256),Convert.ToByte((address*8)%256),0x00,0x16 };
            int SUM = 0;
            for (int i = 4; i <= 30; i++)
            {
                SUM = SUM + SendMSG[i];
            }
            SendMSG[31] = Convert.ToByte(SUM % 256);
            Receive[0] = 0x10;
            Receive[1] = 0x02;
            Receive[2] = 0x00;
            Receive[3] = 0x5C;
            Receive[4] = 0x5E;
            Receive[5] = 0x16;
            // Mode 0x03 routes the first reply into RecvDataPro, and mode 0x04 later routes the
            // second reply into RecvData.
            this.SendOrRecv = 0x03;
            int time = 0;
            this.Send(SendMSG);
            while (this.SendOrRecv != 0x00 && time < 500)
            {
                Thread.Sleep(1);
                time++;
            }
            if (time < 500)
            {
                if (RecvDataPro[0] == 0xE5)
                {
                    this.SendOrRecv = 0x04;
                    int time0 = 0;
                    this.Send(Receive);
                    while (this.SendOrRecv != 0x00 && time0 < 500)
                    {
                        Thread.Sleep(1);
                        time0++;
                    }
                    if (time0 < 500)
                    {
                        // The data words start at byte 25 of the second reply. Example: length 2
                        // needs at least 29 bytes and reads bytes 25–28.
                        if (RecvData.Length >= 25 + (length) * 2)
                        {
                            flag = 0;
                            byte[] valueBytes = new byte[(length) * 2];
                            Array.Copy(RecvData, 25, valueBytes, 0, valueBytes.Length);
                            int j = 0;
                            for (int i = 0; i < length; i++)
                            {
                                // Both branches yield high*256 + low, because the high byte is 0
                                // in the else branch, so each value is unsigned, 0..65535.
                                // Example: 0x03, 0xE8 gives 1000.
                                if (valueBytes[j] > 0x00) value[i] = valueBytes[j] * 256 + valueBytes[j + 1];
                                else value[i] = valueBytes[j + 1];
                                j = j + 2;
                            }
                        }
                        else
                        {
                            // A short reply that starts with 0x00 is the close marker.
                            if (RecvData[0] == 0x00)
                            {
                                flag = -3;
                            }
                        }
                        return flag;
                    }
                }
                else
                {
                    // A first reply that is the close marker gives -3, and the method then falls
                    // through to clear the mode.
                    if (RecvDataPro[0] == 0x00)
                    {
                        flag = -3;
                    }
                }
            }
            this.SendOrRecv = 0x00;
            return flag;
        }

        //检查反馈数据是否正确
        private bool Check(byte[] reply, int stationNO)
        {
            // The reply must be at least 24 bytes long, or indexing throws. WriteVW checks the
            // length before calling this.
            // 源地址是PLC站号，校验和为第4到21字节之和取模256
            int SUM = 0;
            for (int i = 4; i <= 21; i++)
            {
                SUM = SUM + reply[i];
            }
            // Any byte that differs from the expected pattern, including a wrong station number or
            // checksum, makes the method return false.
            if (reply[0] == 0x68 && reply[1] == 0x12 && reply[2] == 0x12 && reply[3] == 0x68
                 && reply[4] == 0x00 && reply[5] == (byte)stationNO && reply[6] == 0x08
                 && reply[7] == 0x32 && reply[8] == 0x03 && reply[9] == 0x00 && reply[10] == 0x00
                 && reply[11] == 0x00 && reply[12] == 0x00 && reply[13] == 0x00
                 && reply[14] == 0x02 && reply[15] == 0x00 && reply[16] == 0x01 && reply[17] == 0x00
                 && reply[18] == 0x00 && reply[19] == 0x05 && reply[20] == 0x01 && reply[21] == 0xFF
                 && reply[22] == SUM % 256 && reply[23] == 0x16)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //释放客户端
        public void Dispose()
        {
            // Closes only the socket. connected and the event subscriptions are left unchanged.
            clientSocket.Close();
        }
    }
}
