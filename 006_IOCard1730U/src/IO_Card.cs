/*
 * Wraps an Automation.BDaq digital input control and digital output control for one device and
 * polls two ports of each into bytes. Card_Start binds both controls to the device described by
 * io_info, sets Info and Results, and starts a Windows Forms timer. Each tick copies ports 0 and 1
 * into the Input and Output properties. Write and WriteBit drive the output ports. Any failed
 * driver call stops the timer, puts the error code's name in Info and clears Results, so
 * Card_Start must succeed before the other calls are useful.
 */
using Automation.BDaq;
using System;
using System.Windows.Forms;


namespace IO_Card_1730U
{
    public class IO_Card
    {
        /// <summary>
        /// A Windows Forms timer raises Tick through the UI message loop, so polling happens on the
        /// UI thread.
        /// </summary>
        private Timer timer = new Timer();
        private InstantDiCtrl instantDiCtrl1 = new InstantDiCtrl();
        private InstantDoCtrl instantDoCtrl1 = new InstantDoCtrl();
        private byte input1 = 0x00;
        private byte input2 = 0x00;
        private byte output1 = 0x00;
        private byte output2 = 0x00;
        private bool results = false;
        public string Info = "";


        /// <summary>
        /// The empty setters discard assignments, so these values change only when timer_Tick reads
        /// the device.
        /// </summary>
        public byte Input1
        {
            get { return input1; }
            set { }
        }
        public byte Input2
        {
            get { return input2; }
            set { }
        }
        public byte Output1
        {
            get { return output1; }
            set { }
        }
        public byte Output2
        {
            get { return output2; }
            set { }
        }
        public bool Results
        {
            get { return results; }
            set { results = value; }
        }
        
        /// <summary>
        /// The interval is in milliseconds. Both controls use device 0 and module 0, with io_info
        /// as the description. Read mode is set for input and write mode for output.
        /// </summary>
        public void Card_Start(string io_info,int interval)
        {
            DeviceInformation CurrentDevInfo_Di = new DeviceInformation();
            CurrentDevInfo_Di.Description = io_info;
            CurrentDevInfo_Di.DeviceMode = AccessMode.ModeRead;
            CurrentDevInfo_Di.DeviceNumber = 0;
            CurrentDevInfo_Di.ModuleIndex = 0;


            DeviceInformation CurrentDevInfo_Do = new DeviceInformation();
            CurrentDevInfo_Do.Description = io_info;
            CurrentDevInfo_Do.DeviceMode = AccessMode.ModeWrite;
            CurrentDevInfo_Do.DeviceNumber = 0;
            CurrentDevInfo_Do.ModuleIndex = 0;
            try
            {
                instantDoCtrl1.SelectedDevice = CurrentDevInfo_Do;
                instantDiCtrl1.SelectedDevice = CurrentDevInfo_Di;
                instantDiCtrl1.SnapStart();
                timer.Interval = interval;
                timer.Enabled = true;
                // Attaching the handler after Enabled is set still catches the first tick, because
                // ticks arrive through the message loop only after this method returns.
                timer.Tick += new EventHandler(timer_Tick);
                Info = "加载板卡驱动OK！";
                results = true;
            }
            catch 
            {
                Info = "无法加载板卡驱动！";
                results = false;
            }
        }
        private void timer_Tick(object sender, EventArgs e)
        {
            ErrorCode err = ErrorCode.Success;
            // Pass 0 fills input1 and output1, and pass 1 fills input2 and output2. Reading the
            // output control reports the levels last written.
            for (int i = 0; i < 2; i++)
            {
                if (i == 0)
                {
                    err = instantDiCtrl1.Read(i, out input1);
                    // 输入读失败时不再读输出，保留输入的错误码
                    if (err == ErrorCode.Success) err = instantDoCtrl1.Read(i, out output1);

                }
                else
                {
                    if (i == 1)
                    {
                        err = instantDiCtrl1.Read(i, out input2);
                        if (err == ErrorCode.Success) err = instantDoCtrl1.Read(i, out output2);
                    }
                }
                // If port 0 reads fine but port 1 input fails, input1 and output1 keep their new
                // values while input2 and output2 keep their old ones.
                if (err != ErrorCode.Success)
                {
                    timer.Enabled = false;
                    this.HandleError(err);
                    return;
                }
            }
        }

        /// <summary>
        /// For example, Write(0, 2, {0x01, 0x80}) sets both ports at once. A failure stops polling,
        /// and no code here restarts the timer.
        /// </summary>
        public void Write(int portstart, int portcount, byte[] portdata)
        {
            ErrorCode err = ErrorCode.Success;
            err = instantDoCtrl1.Write(portstart, portcount, portdata);
            if (err != ErrorCode.Success)
            {
                timer.Enabled = false;
                this.HandleError(err);
            }
        }
        public void WriteBit(int port, int bit, byte data)
        {
            ErrorCode err = ErrorCode.Success;
            err = instantDoCtrl1.WriteBit(port, bit, data);
            if (err != ErrorCode.Success)
            {
                timer.Enabled = false;
                this.HandleError(err);
            }
        }
        /// <summary>
        /// Results stays false after a failure until Card_Start succeeds or a caller sets Results.
        /// </summary>
        private void HandleError(ErrorCode err)
        {
            if (err != ErrorCode.Success)
            {
                Info = err.ToString();
                results = false;
            }
        }
    }
}
