/*
 * Drives an IO board over a serial port. connect picks the port from Config.ini or by scanning,
 * and starts three loops that run while the port is open. PushQueue copies bytes into InputQueue.
 * PopQueue cuts frames from 0xF5 to 0xFA and starts a DataParseProc thread for each. That thread
 * decrypts if needed, checks the XOR checksum, builds JSON through JsonReply.Format and calls
 * callBackEvent. TimeSyncLoop waits for the DoTimeSync flag. The lower-case command methods
 * forward to the board or a registered device and report through CmdSend. connect must run first,
 * since it sets Port, DeviceList and the device slots.
 */
using io.api;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace io.api
{
    public class ioBoard : MCU
    {
        /// <summary>
        /// Receives JSON strings from DataParseProc and QueueAlarm.
        /// </summary>
        public delegate void CallBack(string json);

        /// <summary>
        /// Called on the PopQueue thread or on per-frame worker threads, never on the thread that
        /// called connect. When it is null, parsed replies are dropped.
        /// </summary>
        public ioBoard.CallBack callBackEvent { get; set; }

        /// <summary>
        /// Rebuilt by connect with the board first, then each filled device slot in a fixed order.
        /// set swaps entries in place.
        /// </summary>
        public List<Device> DeviceList { get; internal set; }
        /// <summary>
        /// Holds the IO_BOARD section with keys COM, BAUD_RATE and DATA_LENGTH.
        /// </summary>
        public clsIni ConfigIni { get; protected set; }
        /// <summary>
        /// Used as a port name meaning "search for the board".
        /// </summary>
        public const string AutoScan = "AUTO_SCAN";

        // 緩衝緩存 數據撐停
        Queue<byte> InputQueue = new Queue<byte>();
        #region 連線相關

        /// <summary>
        /// Order of attempts: the saved or given port, then a full scan. Example: Config.ini holds
        /// COM3, 9600, 32. connect tests COM3 at 9600. If that fails, the scan tries every port,
        /// but only at 9600 and length 32, because the lists were narrowed. With no saved baud or
        /// length, each port gets 4 baud rates × 2 lengths, which is 8 tries. Devices are
        /// registered even when opening the port fails.
        /// </summary>
        public ioBoard connect(List<Device> devices, string portName = AutoScan
                             , int baudRate = 0, int dataLength = 0)
        {
            // 配置文件路徑
            string configPath = Environment.CurrentDirectory + "\\Config.ini";
            // 區分大小寫
            ConfigIni = new clsIni(configPath);
            // If either number is missing, the caller's port name is dropped too, so the config
            // file decides all three values.
            if (baudRate <= 0 || dataLength <= 0)
            {
                portName = AutoScan;
            }

            // 自動搜尋
            if (portName == AutoScan)
            {
                portName = ConfigIni.ReadString("IO_BOARD", "COM", AutoScan);
                baudRate = ConfigIni.ReadInteger("IO_BOARD", "BAUD_RATE", baudRate);
                dataLength = ConfigIni.ReadInteger("IO_BOARD", "DATA_LENGTH", dataLength);
                // A saved value of 0 keeps the full default list for that setting.
                if (baudRate != 0)
                    BaudRateList = new List<int>() { baudRate };
                if (dataLength != 0)
                    LengthList = new List<int>() { dataLength };
            }

            DataLength = dataLength;
            // IndexDataTail is the frame's last index, for example 31 for a 32-byte frame.
            // PopQueue relies on both values.
            IndexDataTail = dataLength - 1;

            bool connectSuccess = false;
            // An empty saved port name skips the direct test and goes straight to the scan.
            if (portName.Length > 0)
                connectSuccess = TestComPort(portName, baudRate);
            // Settings are written back only after the board has answered on them.
            if (connectSuccess)
            {
                ConfigIni.WriteString("IO_BOARD", "COM", portName);
                ConfigIni.WriteInteger("IO_BOARD", "BAUD_RATE", baudRate);
                ConfigIni.WriteInteger("IO_BOARD", "DATA_LENGTH", dataLength);
            }
            else
                portName = AutoScan;

            try
            {
                // Tries every port, then every baud rate, then every length, and stops all three
                // loops at the first answer. DataLength is set before each try, so a hit leaves it
                // matching the saved length.
                if (portName == AutoScan)
                {
                    bool searchBreak = false;
                    foreach (var tryPortName in SerialPort.GetPortNames())
                    {
                        foreach (var tryBaudRate in BaudRateList)
                        {
                            foreach (var tryLength in LengthList)
                            {
                                try
                                {
                                    DataLength = tryLength;
                                    IndexDataTail = tryLength - 1;
                                    // 找到IO BOARD 就結束搜尋
                                    searchBreak = TestComPort(tryPortName, tryBaudRate);
                                    if (searchBreak)
                                    {
                                        portName = tryPortName;
                                        baudRate = tryBaudRate;
                                        dataLength = tryLength;
                                        ConfigIni.WriteString("IO_BOARD", "COM", portName);
                                        ConfigIni.WriteInteger("IO_BOARD", "BAUD_RATE", baudRate);
                                        ConfigIni.WriteInteger("IO_BOARD", "DATA_LENGTH", dataLength);
                                        break;
                                    }
                                }
                                catch (Exception e)
                                {
                                    CatchException(e, MethodBase.GetCurrentMethod(), devices, portName, baudRate, dataLength);
                                }
                                // Runs only after a failed try. On a hit, the break skips it and
                                // Port remains the object TestComPort opened for the winning port.
                                // If nothing answers, Port keeps the name "ScanFailed", so Open
                                // below throws and the outer catch closes it.
                                Port.Close();
                                Port.PortName = "ScanFailed";
                            }
                            if (searchBreak) { break; }
                        }
                        if (searchBreak){ break; }
                    }
                }
                // Port is still null only if TestComPort never ran.
                if (Port == null)
                    Port = new SerialPort(portName);
                Port.BaudRate = baudRate;
                Port.Open();

                // Each loop checks Port.IsOpen, so close() ends all three. They are foreground
                // threads, so they keep the process alive until then.
                Thread pushQueueThrd = new Thread(PushQueue);
                pushQueueThrd.Start();

                Thread popQueueThrd = new Thread(PopQueue);
                popQueueThrd.Start();

                Thread syncLoopThrd = new Thread(TimeSyncLoop);
                syncLoopThrd.Start();
            }
            catch (Exception e)
            {
                // The threads have not started at this point, but device registration below still
                // runs.
                CatchException(e, MethodBase.GetCurrentMethod(), devices, portName, baudRate, dataLength);
                if (Port != null)
                    Port.Close();
            }

            // 所有的DEVICE放進List
            try
            {
                // Slots are matched on the direct base type, or on the exact type for NDE and NDR.
                // A later device of the same kind overwrites an earlier one, so each slot holds at
                // most one device. Every device gets IO set, but only slotted devices reach
                // DeviceList.
                foreach (var dvc in devices)
                {
                    var parent = dvc.GetType().BaseType;
                    dvc.IO = this;
                    if (parent == typeof(NoteIn))
                    {
                        this.NoteIN = (NoteIn)dvc;
                    }

                    if (parent == typeof(CoinIn))
                    {
                        this.CoinIN = (CoinIn)dvc;
                    }

                    if (parent == typeof(TokenOut))
                    {
                        this.TokenOUT = (TokenOut)dvc;
                    }

                    if (parent == typeof(CardReader))
                    {
                        this.Reader = (CardReader)dvc;
                    }

                    if (parent == typeof(TokenIn))
                    {
                        this.TokenIN = (TokenIn)dvc;
                    }

                    if (dvc.GetType() == typeof(NDE))
                    {
                        this.NDE1000 = (NDE)dvc;
                    }

                    if (dvc.GetType() == typeof(NDR))
                    {
                        this.NDR2000 = (NDR)dvc;
                    }
                }

                DeviceList = new List<Device>();
                DeviceList.Add(this);
                if (NoteIN != null) DeviceList.Add(NoteIN);
                if (CoinIN != null) DeviceList.Add(CoinIN);
                if (TokenOUT != null) DeviceList.Add(TokenOUT);
                if (Reader != null) DeviceList.Add(Reader);
                if (TokenIN != null) DeviceList.Add(TokenIN);
                if (NDE1000 != null) DeviceList.Add(NDE1000);
                if (NDR2000 != null) DeviceList.Add(NDR2000);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), devices, portName, baudRate, dataLength);
            }


            return this;
        }

        /// <summary>
        /// Needs DeviceList from connect; without it the resulting exception is reported and
        /// nothing changes. The first entry whose direct base type matches the new device's is
        /// removed before the new device is appended.
        /// </summary>
        public ioBoard set(Device device)
        {
            try
            {
                var parent = device.GetType().BaseType;

                // 若有舊的設備替換 先取出再加入
                var device4del = DeviceList.Find(pre => pre.GetType().BaseType == parent);
                if (device4del != null)
                    DeviceList.Remove(device4del);
                DeviceList.Add(device);

                if (parent == typeof(NoteIn))
                {
                    this.NoteIN = (NoteIn)device;
                }

                if (parent == typeof(CoinIn))
                {
                    this.CoinIN = (CoinIn)device;
                }

                if (parent == typeof(TokenOut))
                {
                    this.TokenOUT = (TokenOut)device;
                }

                if (parent == typeof(CardReader))
                {
                    this.Reader = (CardReader)device;
                }

                if (parent == typeof(TokenIn))
                {
                    this.TokenIN = (TokenIn)device;
                }

                if (device.GetType() == typeof(NDE))
                {
                    this.NDE1000 = (NDE)device;
                }

                if (device.GetType() == typeof(NDR))
                {
                    this.NDR2000 = (NDR)device;
                }

                device.IO = this;
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), device);
            }

            return this;
        }

        /// <summary>
        /// Replaces Port on every call, so afterwards Port is the last port tested. It sends a
        /// hello and waits 100 ms. One byte is read with a 100 ms timeout, and a 0xF5 head byte
        /// proves a board is listening. Both the success path and the timeout path close the port
        /// before returning.
        /// </summary>
        private bool TestComPort(string testPort, int testBaudRate)
        {
            try
            {
                Port = new SerialPort(testPort, testBaudRate);
                Port.ReadTimeout = 100;
                Port.Open();

                Hello(-1);

                // 等待接收
                Thread.Sleep(100);

                // 讀取回覆的第一個byte
                var firstByte = (byte)Port.ReadByte();

                // 第一byte為包頭 0xF5 表示此序列埠有支援的IO
                if (firstByte == 0xF5)
                {
                    Port.Close();
                    return true;
                }

                // 序列埠進入測試完成
                Port.Close();
            }
            catch (TimeoutException)
            {
                Port.Close();
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), testPort, testBaudRate);
            }


            return false;
        }

        /// <summary>
        /// Order matters: each device, the board included, is disabled and the outputs are switched
        /// off while the port is still open. Closing the port then ends the three loops.
        /// </summary>
        public void close()
        {
            try
            {
                foreach (var dvc in DeviceList)
                    dvc.Disable();
                turnOff(ioComponent.Flag.ALL_LOW);
                if (Port != null)
                    Port.Close();
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
        }

        #endregion

        #region 多執行緒操作
        /// <summary>
        /// 讀取單一byte並存進queue暫存
        /// </summary>
        private void PushQueue()
        {
            try
            {
                // Only this thread fills InputQueue. PopQueue drains it at the same time on
                // another thread, so both take the queue's lock.
                while (Port.IsOpen)
                {
                    // ReadByte cannot block here, because BytesToRead was checked first.
                    // DataReceiveTime ends up as the arrival time of the newest byte.
                    while (Port.BytesToRead > 0)
                    {
                        DataReceiveTime = DateTime.Now;
                        // 讀取串列埠資料
                        var word = (byte)Port.ReadByte();
                        lock (InputQueue)
                            InputQueue.Enqueue(word);
                    }

                    // Sleeps only when idle, so a busy port is drained without pauses.
                    if (Port.BytesToRead == 0)
                        Thread.Sleep(1);
                }
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// 取出queue資料 並交由執行緒處理
        /// </summary>
        private void PopQueue()
        {
            try
            {
                while (Port.IsOpen)
                {
                    // 資料長度不足時強制暫停
                    if (InputQueue.Count < DataLength)
                    {
                        // 不管什麼CPU速度下只要下Sleep 1都會很佔CPU資源
                        Thread.Sleep(1);
                    }
                    else
                    {
                        // Raised when more than 20 frames are waiting, for example more than 640
                        // bytes with 32-byte frames. The queue is reported but not cleared.
                        if (InputQueue.Count > DataLength * 20)
                            QueueAlarm();
                        byte[] _buffer;
                        lock (InputQueue)
                        {
                            // The copy has DataLength × 20 zero bytes added after the real data.
                            // Zeros never match 0xF5 or 0xFA, and the extra room keeps reads such
                            // as list[i_head + 1] or a tail search past the last real byte in
                            // range.
                            _buffer = new byte[InputQueue.Count + DataLength * 20];
                            // 讀取當前所有資料
                            InputQueue.CopyTo(_buffer, 0);
                        }

                        // 切割多筆資料
                        List<byte> list = new List<byte>(_buffer);
                        // The head is the first 0xF5 anywhere in the copy, including junk before a
                        // real frame.
                        int i_head = list.IndexOf(0xF5);
                        // The tail search starts at the earliest position a full frame from the
                        // head could end.
                        int i_bottom = list.IndexOf(0xFA, i_head + IndexDataTail);
                        // 雜訊資料的位置
                        List<int> noiseIndex = new List<int>();

                        // 無包頭資料
                        if (i_head == -1)
                        {
                            // 清除無包頭資料
                            List<byte> _list = new List<byte>();
                            // With no 0xF5 head, every byte copied above is thrown away as noise.
                            lock (InputQueue)
                                for (int i = 0; i < list.Count - DataLength * 20; i++)
                                {
                                    // The loop count, list.Count minus the padding, equals the
                                    // number of bytes copied. The queue still holds at least that
                                    // many, because only this thread removes bytes.
                                    if (InputQueue.Count > 0)
                                        _list.Add(InputQueue.Dequeue());
                                }
                            Debug.WriteLine("無頭資料->" + BitConverter.ToString(_list.ToArray()), "雜訊");
                            Log.Write(BitConverter.ToString(_list.ToArray()), "NoLead");
                        }
                        else
                        {
                            // 無包尾資料
                            if (i_bottom < IndexDataTail)
                            {
                                continue;
                            }
                            // 資料長度異常
                            else if ((i_bottom - i_head) != DataLength - 1) 
                            {
                                // CCD 在某些條碼下會出現長度為50以上的問題 還是不敢拿掉
                                if (list[i_head + 1] == 0x93 && ((i_bottom - i_head) == Reader.DataLengthExtend - 1))
                                {
                                    // 資料正常 不做後續動作
                                }
                                else
                                {
                                    // Marking head through tail as noise means the dequeue below
                                    // keeps nothing. data stays empty and no parse thread starts
                                    // for this span.
                                    for (int i = i_head; i <= i_bottom; i++)
                                    {
                                        noiseIndex.Add(i);
                                    }
                                    int len = i_bottom - i_head + 1;
                                    byte[] temp = new byte[len];
                                    list.CopyTo(i_head, temp, 0, len);
                                    var log4noise = string.Format("資料長度異常->{0} 共 {1} Bytes"
                                                                , BitConverter.ToString(temp),len.ToString());
                                    Debug.WriteLine(log4noise, "雜訊");
                                    Log.Write(BitConverter.ToString(temp), "Length");


                                }
                            }

                            List<byte> data = new List<byte>();
                            // Removes every byte up to the tail, including any junk before the
                            // head. Only the unmarked bytes from the head on make up the frame.
                            lock (InputQueue)
                                for (int i = 0; i <= i_bottom; i++)
                                {
                                    // At least i_bottom + 1 bytes remain in the queue, because
                                    // PushQueue only adds bytes after the copy was taken.
                                    byte temp = InputQueue.Dequeue();
                                    if (i < i_head || noiseIndex.Contains(i))
                                    {
                                        continue;
                                    }
                                    else
                                        data.Add(temp);
                                }
                            if (data.Count > 0)
                            {
                                // Each frame is parsed on its own thread, so callbacks for close
                                // frames can arrive out of order. ReceiveTime is the newest byte's
                                // time as of this moment.
                                var arg = new DataThreadArgument() {Data = data,ReceiveTime=DataReceiveTime };

                                Thread dataThrd = new Thread(new ParameterizedThreadStart(DataParseProc));
                                dataThrd.Start(arg);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
        }


        /// <summary>
        /// The hex dump is built under the queue lock, so it does not mix with PushQueue writes.
        /// success is set true so the alarm reaches callBackEvent like a normal reply.
        /// </summary>
        private void QueueAlarm()
        {
            try
            {
                var _str = "";
                lock (InputQueue)
                    foreach (var _byte in InputQueue)
                        _str += _byte.ToString("X2") + " ";
                _str = _str.Trim();
                var reply = new JsonReply();
                reply.success = true;
                reply.action = ioAction.MCU.QueueAlarm;
                reply.data.Add("queue_count", InputQueue.Count.ToString());
                reply.data.Add("command", _str);
                var _json = JsonConvert.SerializeObject(reply);

                if (callBackEvent != null)
                    callBackEvent(_json);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Bundles the frame and its time into one object, because ParameterizedThreadStart passes
        /// a single argument.
        /// </summary>
        struct DataThreadArgument
        {
            public List<byte> Data;
            public DateTime ReceiveTime;
        }
        /// <summary>
        /// Also writes the shared DataReceiveTime. A second byte of 0x80 marks an encrypted frame.
        /// Byte 2, when nonzero, selects the IV index; zero keeps the current one. The 16 bytes
        /// starting at index 4 are replaced by their decrypted form. If decryption fails, the frame
        /// is dropped.
        /// </summary>
        private void DataParseProc(object arg)
        {
            try
            {
                DataThreadArgument thrdArgData = (DataThreadArgument)arg;
                List<byte> data = thrdArgData.Data;
                DataReceiveTime = thrdArgData.ReceiveTime;
                if (data[1] == 0x80)
                {
                    // Parse threads share AES, so the IV index is set and used under its lock.
                    lock (AES)
                    {
                        if(data[2]>0)
                        {
                            AES.IndexIV=data[2];
                        }
                        try
                        {
                            byte[] cipherData = new byte[16];
                            data.CopyTo(4,cipherData,0,cipherData.Length);
                            var plainData= AES.Decrypt(cipherData);
                            data.RemoveRange(4,cipherData.Length);
                            data.InsertRange(4,plainData);
                        }
                        catch(Exception e)
                        {
                            CatchException(e,MethodBase.GetCurrentMethod(),arg);
                            return;
                        }
                    }
                }
                var logData = BitConverter.ToString(data.ToArray());


                // 驗證資料正確性
                byte[] temp = new byte[data.Count - 2];
                Array.Copy(data.ToArray(), temp, temp.Length);
                if (data[data.Count - 2] != GetCheckSum(temp) && data[1] != 0x80)
                {
                    // 核對和錯誤
                    System.Diagnostics.Debug.WriteLine(logData, "核對和錯誤");
                    Log.Write(logData, "ChkSum");
                    return;
                }

                string json = JsonReply.Format(data.ToArray(), DeviceList);

                // 回傳完整資料
                if (callBackEvent != null)
                    callBackEvent(json);

                var logData2 = BitConverter.ToString(data.ToArray()).Replace('-', ' ');
                // Logged only after the callback returns, stamped with the ticks captured when the
                // frame was queued.
                this.Log.Write(logData2, timeTicks:thrdArgData.ReceiveTime.Ticks);

            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), arg);
            }
        }

        #endregion

        #region 時間校正串聯
        /// <summary>
        /// Set by setTime and cleared by TimeSyncLoop once the time has been sent.
        /// </summary>
        bool DoTimeSync { get; set; }
        private void TimeSyncLoop()
        {
            try
            {
                while (Port.IsOpen)
                {
                    if (DoTimeSync)
                    {
                        // Busy-waits until the clock is within the first 10 ms of a second and the
                        // seconds value is 57 or lower. For example, a request at 12:00:30.500
                        // sends at 12:00:31.000. A request at 12:00:58.500 waits through :58 and
                        // :59 and sends at 12:01:00.000.
                        for (var now = DateTime.Now; now.Second > 57 || now.Millisecond > 10; now = DateTime.Now) { }
                        SetTime(DateTime.Now);
                        DoTimeSync = false;
                    }
                    Thread.Sleep(1);
                }
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
        }
        #endregion

        #region Util

        /// <summary>
        /// XOR of all bytes. An empty array gives 0, and the order of the bytes does not change the
        /// result.
        /// </summary>
        public static byte GetCheckSum(byte[] byteData)
        {
            byte tl = 0;
            for (int i = 0; i < byteData.Length; i++)
                tl = (byte)(tl ^ byteData[i]);
            return tl;
        }

        /// <summary>
        /// 產品切換 目前有食品販賣機 (FOOD) 與代幣販賣機(TOKEN)
        /// 回傳MCU 機台識別值
        /// </summary>
        public ProductType ProductSwitch()
        {
            // Does not change Product; it only clears one device's ID. A food machine clears the
            // note acceptor's ID, and a token machine clears the NDE's ID. Any other product
            // changes nothing.
            try
            {
                if (Product == ProductType.FOOD_ATM)
                {
                    if (NoteIN != null)
                        NoteIN.SetDeciveID(DeviceID.NONE);
                }
                else if (Product == ProductType.TOKEN_ATM)
                {
                    if (NDE1000 != null)
                        NDE1000.SetDeciveID(DeviceID.NONE);
                }
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
            return Product;
        }
        #endregion

        #region 命令介面

        public delegate void CommandSend(string data, MethodBase method, params object[] args);
        public event CommandSend CmdSend;

        /// <summary>
        /// Frame 1 is the method that called SendEvent, for example turnOn, and it is passed to
        /// CmdSend handlers with the arguments. data is returned unchanged.
        /// </summary>
        internal string SendEvent(string data, params object[] args)
        {
            StackTrace st = new StackTrace();

            var method = st.GetFrame(1).GetMethod();
            if (CmdSend != null)
            {
                CmdSend(data, method, args);
            }
            return data;
        }



        public string BufferLog = "";
        /// <summary>
        /// 與IO-BOARD梆手，檢查IO-BOARD板子是否正常連線
        /// </summary>
        public string hello(int ivIndex=-1)
        {
            string returnMsg;
            try
            {
                returnMsg = Hello(ivIndex);
                // Yields up to 100000 times until Product is no longer None. Each pass also calls
                // ProductSwitch, so the device ID change is applied again every time. Product is
                // expected to be set elsewhere as the board's answer is parsed.
                int timeOut = 100000;
                while (ProductSwitch() == ProductType.None && timeOut-- > 0)
                    Thread.Yield();
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), ivIndex);
                // On failure, the exception message is what gets returned and sent to CmdSend.
                returnMsg = e.Message;
            }
            return SendEvent(returnMsg,ivIndex);
        }

        public string enable()
        {
            return SendEvent(Enable());
        }

        public string disable()
        {
            return SendEvent(Disable());
        }

        public string reset()
        {
            return SendEvent(Reset());
        }

        public string checkComponent()
        {
            return SendEvent(CheckComponent());
        }

        public void setTime()
        {
            // Only raises the flag. TimeSyncLoop sends the time later at a second boundary, so
            // this returns before the board is set and raises no CmdSend.
            DoTimeSync = true;
        }

        public string getTime()
        {
            return SendEvent(GetTime());
        }

        public string turnOn(List<ioComponent.Flag> list = null)
        {
            return SendEvent(SetComponent(list, true), list);
        }

        public string turnOff(List<ioComponent.Flag> list = null)
        {
            return SendEvent(SetComponent(list, false), list);
        }

        public string turnOn(ioComponent.Flag component)
        {
            List<ioComponent.Flag> list = new List<ioComponent.Flag>();
            list.Add(component);
            // A single flag is wrapped in a list for SetComponent, but CmdSend receives the bare
            // flag.
            return SendEvent(SetComponent(list, true), component);
        }

        public string turnOff(ioComponent.Flag component)
        {
            List<ioComponent.Flag> list = new List<ioComponent.Flag>();
            list.Add(component);
            return SendEvent(SetComponent(list, false), component);
        }

        public string blinkRelay()
        {
            return SendEvent(BlinkHopperRelay());
        }

        public string errorConfirm()
        {
            return SendEvent(ConfirmError());
        }

        public string enableNoteIn()
        {
            // This method and the other device wrappers below throw NullReferenceException if
            // connect or set never filled that device's slot.
            return SendEvent(NoteIN.Enable());
        }

        public string disableNoteIn()
        {
            return SendEvent(NoteIN.Disable());
        }

        public string resetNoteIn()
        {
            return SendEvent(NoteIN.Reset());
        }

        public string acceptNoteIn()
        {
            return SendEvent(NoteIN.Accept());
        }

        public string rejectNoteIn()
        {
            return SendEvent(NoteIN.Reject());
        }

        public string enableCoinIn()
        {
            return SendEvent(CoinIN.Enable());
        }

        public string disableCoinIn()
        {
            return SendEvent(CoinIN.Disable());
        }

        public string checkCoinIn()
        {

            return SendEvent(CoinIN.Check());
        }

        public string enableTokenIn()
        {
            return SendEvent(TokenIN.Enable());
        }

        public string disableTokenIn()
        {
            return SendEvent(TokenIN.Disable());
        }

        public string checkTokenIn()
        {
            return SendEvent(TokenIN.Check());
        }

        public string tokenOut(uint value)
        {
            return SendEvent(TokenOUT.OutToken(value), value);
        }
        public string emptyToken()
        {
            return SendEvent(TokenOUT.ClearToken());
        }
        public string checkTokenOut()
        {
            return SendEvent(TokenOUT.CheckOut());
        }
        public string reverseTokenOut()
        {
            return SendEvent(TokenOUT.Reverse());
        }
        public string clearTokenLeak()
        {
            return SendEvent(TokenOUT.ClearLeak());
        }
        public string checkTokenLeak()
        {
            return SendEvent(TokenOUT.CheckLeak());
        }

        public string checkNDE()
        {
            return SendEvent(NDE1000.CheckStatus());
        }

        public string clearErrorNDE()
        {
            return SendEvent(NDE1000.ClearError());
        }

        public string ndeNoteOut(ushort value)
        {
            return SendEvent(NDE1000.DispenseNote(value), value);
        }


        /// <summary>
        /// 取得/設定要求analyze狀態的啟用與否
        /// </summary>
        /// <param name="OnOff">設定NDE要求狀態啟用(false 可用來停止取號)</param>
        /// <returns>設定成功與否</returns>
        public bool setNdeAutoCheck(bool OnOff)
        {
            // Goes straight to the NDE without SendEvent, so CmdSend is not raised.
            return NDE1000.SetAutoCheck(OnOff);
        }

        public string ndrNoteOut(ushort upper, ushort lower)
        {
            return SendEvent(NDR2000.BillDispense(upper, lower), upper, lower);
        }

        public string ndrCheckCashBox()
        {
            return SendEvent(NDR2000.CheckCashBox());
        }

        public string resetNDR()
        {
            return SendEvent(NDR2000.Reset());
        }

        public string ndrPollStatus()
        {
            return SendEvent(NDR2000.PollStatus());
        }

        public string ndrBoxUseNumber()
        {
            return SendEvent(NDR2000.GetCashboxUseNumber());
        }

        public string ndrDispenseNumber()
        {
            return SendEvent(NDR2000.GetDispenseNumber());
        }

        public string ndrDispenseStatus()
        {
            return SendEvent(NDR2000.DispenseMonitorStatus());
        }
        public string getNdrSerialNumber()
        {
            return SendEvent(NDR2000.GetSerialNumber(10));
        }

        public string enableCardReader()
        {
            return SendEvent(Reader.Enable());
        }

        public string disableCardReader()
        {
            return SendEvent(Reader.Disable());
        }

        public string setCardReader(byte setting)
        {
            return SendEvent(Reader.Set(setting), setting);
        }

        public string writeCardData(byte[] data)
        {
            return SendEvent(Reader.WriteData(data), data);
        }

        /// <summary>
        /// Scan order per port, fastest first. connect replaces the list with the single saved
        /// value when one exists.
        /// </summary>
        List<int> BaudRateList = new List<int>() { 115200, 38400, 19200, 9600 };
        /// <summary>
        /// Frame lengths tried per baud rate. The chosen one becomes DataLength.
        /// </summary>
        List<int> LengthList = new List<int>() { 32, 22 };
        #endregion

        #region TEST
        public string test()
        {
            
            return "";
        }
        #endregion
    }
}
