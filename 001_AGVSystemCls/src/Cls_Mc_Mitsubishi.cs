/*
 * Talks to a Mitsubishi PLC over TCP with binary request frames. OpenLinkPLC subscribes the
 * private handlers and connects, and a successful connect starts a receive loop that passes every
 * received buffer to MitsubishiSocketClient_OnMsgReceived. WritePlcData and ReadPlcData build a
 * frame, set a pending flag, send through a static pool of send arguments, then poll until one of
 * three things happens: the receive handler stores a reply and clears the flag, the link drops, or
 * 1000 short sleeps pass. Replies carry no tag tying them to a request, so each instance should
 * have only one request outstanding at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace AGVSystem.Cls
{
    public class Cls_Mc_Mitsubishi
    {
        #region 构造函数
        /// <summary>
        /// PLC初始化
        /// </summary>
        /// <param name="hostName">PLC地址</param>
        /// <param name="port">PLC 端口号</param>
        public Cls_Mc_Mitsubishi(string hostName, int port, int PLCStaion)
        {
            this.PlcStation = PLCStaion;
            // Uses the last address the DNS lookup returns. The socket made here is only a
            // placeholder, because Connect closes it and opens a fresh one.
            System.Net.IPAddress[] ipAddresses = System.Net.Dns.GetHostAddresses(hostName);
            hostEndPoint = new System.Net.IPEndPoint(ipAddresses[ipAddresses.Length - 1], port);
            clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);          
        }
        #endregion

        #region 变量
        /// <summary>
        /// 每个实例各有一个连接信号
        /// </summary>
        private AutoResetEvent autoConnectEvent = new AutoResetEvent(false);
        #endregion

        #region 连接客户端

        #region connect(端口连接
        private bool Connect()
        {
            // 关闭过的Socket不能再连接，每次连接用新的Socket
            clientSocket.Close();
            clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            using (SocketAsyncEventArgs args = new SocketAsyncEventArgs())
            {
                args.UserToken = clientSocket;
                args.RemoteEndPoint = hostEndPoint;
                args.Completed += OnConnect;
                // 清掉上一次超时的连接迟到的信号
                autoConnectEvent.Reset();
                // When ConnectAsync finishes synchronously, Completed is not raised, so OnConnect
                // is called directly to set connected and signal the wait.
                if (!clientSocket.ConnectAsync(args)) OnConnect(clientSocket, args);
                // Waits at most 1000 ms for OnConnect; on timeout this returns false while the
                // async connect may still be pending. A refused connect also signals, so the
                // result is taken from connected.
                bool isConnected = autoConnectEvent.WaitOne(1000);
                if (isConnected && this.connected)
                {
                    // The receive args are bound to the new socket. OnReceive compares their
                    // UserToken with clientSocket to ignore completions from a socket that a later
                    // Connect has replaced. One receive delivers at most 255 bytes.
                    listenerSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    byte[] buffer = new byte[255];
                    listenerSocketAsyncEventArgs.UserToken = this.clientSocket;
                    listenerSocketAsyncEventArgs.SetBuffer(buffer, 0, buffer.Length);
                    listenerSocketAsyncEventArgs.Completed += OnReceive;
                    // Raises StartListenThread, which OpenLinkPLC wires to Listen, so the first
                    // receive is posted here; with no subscriber this invocation would throw.
                    this.StartListenThread();
                    SocketExtensions.SetKeepAlive(this.clientSocket, 3000UL, 1000UL);
                    return (true);
                }
                else
                    return (false);
            }
        }

       

        private void Listen()
        {
            Socket socketClient = listenerSocketAsyncEventArgs.UserToken as Socket;
            // A synchronous finish does not raise Completed, so OnReceive is called directly.
            // OnReceive calls Listen again after each nonempty receive, which keeps one receive
            // pending while the link is up.
            if (!socketClient.ReceiveAsync(listenerSocketAsyncEventArgs)) OnReceive(socketClient, listenerSocketAsyncEventArgs);
        }

        private void Send(byte[] message)
        {
            // When not connected, nothing is sent, and the caller's wait loop, which also tests
            // connected, ends at once.
            if (this.connected)
            {
                #region use sender pool
                SocketAsyncEventArgs senderSocketAsyncEventArgs = null;

                lock (s_lst)
                {
                    // Take the most recently returned args. An args object goes back to the pool
                    // only from its Completed handler or after a send that completed at once, so it
                    // is reused only after its earlier send has finished.
                    if (s_lst.Count > 0)
                    {
                        senderSocketAsyncEventArgs = s_lst[s_lst.Count - 1];
                        s_lst.RemoveAt(s_lst.Count - 1);
                    }
                }

                // The pool is empty, so new args are made; their Completed handler returns them to
                // the pool once an asynchronous send finishes.
                if (senderSocketAsyncEventArgs == null)
                {
                    senderSocketAsyncEventArgs = new SocketAsyncEventArgs();
                    senderSocketAsyncEventArgs.UserToken = this.clientSocket;
                    senderSocketAsyncEventArgs.RemoteEndPoint = hostEndPoint;
                    senderSocketAsyncEventArgs.Completed += (sender, _e) =>
                    {
                        lock (s_lst)
                        {
                            s_lst.Add(senderSocketAsyncEventArgs);
                        }
                    };
                }
                senderSocketAsyncEventArgs.SetBuffer(message, 0, message.Length);
                if (!clientSocket.SendAsync(senderSocketAsyncEventArgs))
                {
                    // 同步完成时不触发Completed，直接放回对象池
                    lock (s_lst)
                    {
                        s_lst.Add(senderSocketAsyncEventArgs);
                    }
                }
                #endregion
            }
            else
            {
                this.connected = false;
            }

            SendMess = message;
        }
        #endregion


        #region 关闭连接
        /// <summary>
        /// Shutdown and Close share one try. If Shutdown throws, Close is skipped and false is
        /// returned; connected is cleared in every case.
        /// </summary>
        private bool Disconnect()
        {
            bool flag = true;
            try
            {
                this.clientSocket.Shutdown(SocketShutdown.Both);
                this.clientSocket.Close();
            }
            catch (Exception)
            {
                flag = false;
            }
            this.connected = false;
            return flag;
        }
        #endregion

        #region OnConnect
        private void OnConnect(object sender, SocketAsyncEventArgs e)
        {
            // connected is set before the event is signalled, so the thread waiting in Connect
            // reads the outcome as soon as WaitOne returns.
            this.connected = e.SocketError == SocketError.Success;
            autoConnectEvent.Set();
        }
        #endregion

        #region OnReceive
        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            // 重连后，旧Socket上的接收迟到完成，不再处理
            if (e.UserToken != clientSocket) return;
            // The whole 255-byte buffer goes to the handler, not just BytesTransferred bytes, and
            // the handler reads replies at fixed offsets; the next receive is then posted.
            if (e.BytesTransferred != 0)
            {
                OnMsgReceived(e.Buffer);
                Listen();
            }
            else
            {//客户端断连后，一直会收到 空数据“0”
                if (clientSocket.Connected)
                {
                    try
                    {
                        // Complete the close
                        try
                        {
                            clientSocket.Shutdown(SocketShutdown.Both);
                        }
                        catch (Exception) { }
                    }
                    finally
                    {
                        if (clientSocket.Connected)
                        {
                            clientSocket.Close();
                        }
                    }
                }
                // A one-byte zero array is the disconnect marker. The reply handler stores it in
                // place of a reply, so a waiting WritePlcData or ReadPlcData fails its 0xD0 check.
                // No new receive is posted here, so the loop stays stopped until the next Connect.
                byte[] byteMessage = new byte[1];
                byteMessage[0] = 0;
                OnMsgReceived(byteMessage);
                this.connected = false;
            }
        }
        #endregion

        #region OnSend
        private void OnSend(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                OnSended(true);
            }
            else
            {
                OnSended(false);
                ProcessError(e);
            }
        }
        #endregion

        #region ProcessError
        private void ProcessError(SocketAsyncEventArgs e)
        {
            Socket socket = e.UserToken as Socket;
            if (socket.Connected)
            {
                try
                {
                    // Complete the close
                    try
                    {
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception) { }
                }
                finally
                {
                    if (socket.Connected)
                    {
                        socket.Close();
                    }
                }
                this.connected = false;
            }
        }
        #endregion
        #endregion



        #region 事件处理
        public delegate void ReceiveMsgHandler(byte[] info);
        public delegate void StartListenHandler();
        public delegate void SendCompleted(bool successorfalse);
        
        /// <summary>
        /// OnMsgReceived gets either a full receive buffer or the one-byte zero marker that
        /// OnReceive sends when the link closes.
        /// </summary>
        public event ReceiveMsgHandler OnMsgReceived;                       //消息接收
        public event StartListenHandler StartListenThread;                  //信息监听
        public event SendCompleted OnSended;                                //消息发送
        #endregion
        
        #region 变量
        /// <summary>
        /// Replaced on every Connect, while receive args still holding an older socket are ignored
        /// by OnReceive.
        /// </summary>
        public Socket clientSocket;
        /// <summary>
        /// Set by OnConnect and cleared by Disconnect or a zero-byte receive; Send and both wait
        /// loops test it.
        /// </summary>
        public bool connected = false;                          //是否在连线
        private byte[] SendMess;
        private System.Net.IPEndPoint hostEndPoint; //设置IP地址和端口号
        private SocketAsyncEventArgs listenerSocketAsyncEventArgs;
        #endregion

        #region 方法
        #region 发送接收数据
        /// <summary>
        /// 打开通信
        /// </summary>
        /// <returns></returns>
        public bool OpenLinkPLC()
        {
            // 先移除再订阅，重新打开时每个事件处理只订阅一次
            StartListenThread -= MitsubishiSocketClient_StartListenThread;
            OnMsgReceived -= MitsubishiSocketClient_OnMsgReceived;
            OnSended -= MitsubishiSocketClient_OnSended;
            StartListenThread += MitsubishiSocketClient_StartListenThread;
            OnMsgReceived += MitsubishiSocketClient_OnMsgReceived;
            OnSended += MitsubishiSocketClient_OnSended;
            // Connect builds a new socket each time, so calling OpenLinkPLC again reconnects after
            // a drop. It returns false when no connection is made within about one second.
            return Connect();
        }

        /// <summary>
        /// 关闭通信
        /// </summary>
        /// <returns></returns>
        public bool CloseLinkPLC()
        {
            return Disconnect();
        }

        #endregion

        #region 关闭PLC,释放资源
        /// <summary>
        /// 同时关闭本实例的连接信号
        /// </summary>
        public void Dispose()
        {
            // After the event is closed, a later OpenLinkPLC would throw when Connect resets it.
            autoConnectEvent.Close();
            if (clientSocket.Connected) clientSocket.Close();

        }
        #endregion

        #endregion

        #region 事件
        private byte[] RecvBack;
        private void MitsubishiSocketClient_OnSended(bool successorfalse)
        {
            ///发送完成
            if (successorfalse)
            {
            }
            else
            {
            }
        }

        private bool SendmessHas = false;
        private void MitsubishiSocketClient_OnMsgReceived(byte[] info)
        {
            if(SendmessHas)
            {
                if (info[0] != 0)
                {
                    if(info.Length>24)
                    { 
                        if (info[23] == PlcStation)
                        {
                            PCS = info[19];
                            PLCS = info[23];
                            SendmessHas = false;
                        }
                    }
                }
            }
            else
            {
                // A reply with a nonzero first byte goes to a pending write (SendOrRev2 == 1)
                // before a pending read (SendOrRev == 2), so with both pending the write takes the
                // first reply. A reply arriving with neither flag set is dropped. The reply field
                // is assigned before its flag is cleared, so the polling thread finds the data
                // once it sees 0.
                if (info[0] != 0)
                {
                    if (SendOrRev2 == 1)
                    {
                        SendBack = info;
                        SendOrRev2 = 0;
                    }
                    else if (SendOrRev == 2)
                    { 
                        RecvBack = info;
                        SendOrRev = 0;
                    }
                }
                else
                {
                    // A first byte of 0 is the disconnect marker from OnReceive. A one-byte zero
                    // array is stored so the waiting call fails its check and returns false.
                    if (SendOrRev2 == 1)
                    {
                        SendBack = new byte[1];
                        SendBack[0] = 0;
                        SendOrRev2 = 0;
                    }
                    else if (SendOrRev == 2)
                    { 
                        RecvBack =new byte[1];
                        RecvBack[0] =0;
                        SendOrRev = 0;
                    }
                }
            }
        }
        private byte PCS, PLCS;
        private int PlcStation;
        private void MitsubishiSocketClient_StartListenThread()
        {
            Listen();
        }
        #endregion

        #region 三菱PLC封装接口



        public bool WritePlcData(int address, int value) // add是变量地址编号
        {
            // Builds a 23-byte frame that writes one 16-bit word. Bytes 15-16 hold the address and
            // bytes 21-22 the value, both low byte first.
            byte[] instruct = new byte[23];
            instruct[0] = 0x50;
            instruct[1] = 0x00;
            instruct[2] = 0x00;
            instruct[3] = 0xFF;
            instruct[4] = 0xFF;
            instruct[5] = 0x03;
            instruct[6] = 0x00;
            // 0x0E is 14, which equals the count of bytes from index 9 through 22 that follow this
            // length field.
            instruct[7] = 0x0E; //返回数据数
            instruct[8] = 0x00;
            instruct[9] = 0x00;
            instruct[10] = 0x00;
            instruct[11] = 0x01;
            instruct[12] = 0x14;
            instruct[13] = 0x00;
            instruct[14] = 0x00;
            // address and value must each lie in 0-65535, because Convert.ToByte throws
            // OverflowException for a negative part or a high byte above 255. Example: address 600
            // gives 600 % 256 = 88 (0x58) and 600 / 256 = 2.
            instruct[15] = System.Convert.ToByte(address % 256);
            instruct[16] = System.Convert.ToByte(address / 256);
            instruct[17] = 0x00;
            instruct[18] = 0xA8;
            // Bytes 19-20 sit where ReadPlcData puts its word count, and here they give a count of
            // 1.
            instruct[19] = 0x01;
            instruct[20] = 0x00;
            instruct[21] = System.Convert.ToByte(value % 256);
            instruct[22] = System.Convert.ToByte(value / 256);
            

            bool Recv = false;                      //返回消息 
            // The flag is set before Send, so even an immediate reply finds the write pending.
            SendOrRev2 = 1;
            Send(instruct);

            int num = 0;

            //接壤等待数据
            while (SendOrRev2 != 0 & connected & num < 1000)
            {
                // Polls up to 1000 times with 1 ms sleeps, and stops sooner when the handler
                // clears the flag or connected turns false.
                Thread.Sleep(1);            //释放cpu,执行权让其他线程执行
                num++;
            }

            // A flag of 0 means the handler stored either a reply or the one-byte marker. Success
            // needs byte 0 = 0xD0, byte 5 = 3, byte 7 = 2 and byte 10 = 0; any exception leaves
            // the result false.
            if (SendOrRev2 == 0)
            {
                try
                {
                    if (SendBack[0] == 0xD0 && SendBack[5] == 3 && SendBack[7] == 2 && SendBack[10] == 0)
                    {
                        Recv = true;
                    }
                    else
                    {
                        Recv = false;
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // On a timeout or lost link the flag is cleared, so a late reply is not taken as
                // the answer to a later write.
                SendOrRev2 = 0;
            }
            return Recv;
        }
        /// <summary>
        /// The last reply stored for a pending write by the receive handler.
        /// </summary>
        private byte[] SendBack;
              /// <summary>
              /// Holds 2 while ReadPlcData waits for a reply and 0 otherwise.
              /// </summary>
              int SendOrRev = 0;
        /// <summary>
        /// Holds 1 while WritePlcData waits and 0 otherwise; the receive handler tests it first.
        /// </summary>
        int SendOrRev2 = 0;
        public bool ReadPlcData(int address, int length, out int[] IntValue)
        {
            bool Recv = false;
            // IntValue is allocated first, so it holds length zeros when the call times out; a
            // negative length throws here.
            IntValue = new int[length];
            byte[] instruct = new byte[21];
            instruct[0] = 0x50;
            instruct[1] = 0x00;
            instruct[2] = 0x00;
            instruct[3] = 0xFF;
            instruct[4] = 0xFF;
            instruct[5] = 0x03;
            instruct[6] = 0x00;
            // 0x0C is 12, the count of bytes from index 9 through 20.
            instruct[7] = 0x0C;
            instruct[8] = 0x00;
            instruct[9] = 0x00;
            instruct[10] = 0x00;
            instruct[11] = 0x01;
            instruct[12] = 0x04;//04读取字节命令0419
            instruct[13] = 0x00;
            instruct[14] = 0x00;
            instruct[15] = System.Convert.ToByte(address % 256);
            instruct[16] = System.Convert.ToByte(address / 256);
            instruct[17] = 0x00;
            instruct[18] = 0xA8;
            // The word count, low byte first; for example 11 gives bytes 11 and 0. Like the
            // address, it must fit in 0-65535.
            instruct[19] = System.Convert.ToByte(length % 256); // 读取几个数据
            instruct[20] = System.Convert.ToByte(length / 256);

            SendOrRev = 2;
            Send(instruct);

            int num = 0;

            //接壤等待数据
            while (SendOrRev != 0 & connected & num < 1000)
            {
                Thread.Sleep(1);            //释放cpu,执行权让其他线程执行
                num++;
            }
            if (SendOrRev == 0)
            {
                try
                {
                    // The reply is accepted when byte 7 equals 2 + 2 × length, so reading 11 words
                    // expects 24. Words start at byte 11, two bytes each with the low byte first:
                    // bytes 0x34, 0x12 give 52 + 18 × 256 = 4660.
                    if (RecvBack[0] == 0xD0 && RecvBack[5] == 3 && RecvBack[7] == 2 + 2 * length && RecvBack[10] == 0)
                    {
                        Recv = true;
                        for (int i = 0; i < length; i++)
                        {
                            IntValue[i] = RecvBack[11 + (2 * i)] + RecvBack[12 + (2 * i)] * 256;
                        }

                    }
                    else
                    {
                        Recv = false;
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // On a timeout or lost link the flag is cleared, so the handler stops routing
                // replies to this read, and IntValue stays all zeros.
                SendOrRev = 0;
            }
            return Recv;
        }

      



        #endregion
        /// <summary>
        /// A static pool, so one list of send args is shared by every instance, locked on the list
        /// itself.
        /// </summary>
        public static List<SocketAsyncEventArgs> s_lst = new List<SocketAsyncEventArgs>();
    }
}
