/*
 * Talks to a note validator through the CNV11 base class and reports its events as JSON. The
 * constructor picks a port from its argument, then Config.ini, then a scan of the machine's ports,
 * testing each candidate with a SYNC command. run starts MainLoop on its own thread, which
 * connects with key negotiation and the highest accepted protocol version, then polls every 500 ms
 * and reconnects on failure. Every exchange shown uses the base class's shared cmd and
 * CommandStructure buffers under ComPortBusy, so stop, reset and setChennels from other threads
 * run only between polls. Status and poll results become JsonReply objects that are logged and
 * then passed, serialized, to callBackEvent.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Log;
using BitConverter = System.BitConverter;
using Encoding = System.Text.Encoding;
using System.CodeDom;

namespace io.api.innovative
{
    public class nv200 : CNV11
    {
        public delegate void CallBack(string json);

        public string PortName { get; set; }
        public string serialNumber { get; protected set; }
        public bool Running { get; protected set; }
        private byte SSPAddress { get; set; }
        private Thread runThread { get; set; }
        /// <summary>
        /// Guards the port and the shared command buffers. Monitor locks are re-entrant, so
        /// GetSerialNumber can lock again while MainLoop already holds the lock.
        /// </summary>
        private readonly object ComPortBusy = new object();
        private clsIni ConfigIni { get; set; }
        private Logger Log { get; set; }
        /// <summary>
        /// Maps each CCommands value to its field name, so JSON replies can name the command or
        /// poll byte.
        /// </summary>
        private Dictionary<byte, string> CmdName { get; set; }

        public nv200(string portName = "")
        {
            try
            {
                SSPAddress = 0;
                serialNumber = "";
                PortName = portName;

                string iniFile = System.Environment.CurrentDirectory + @"\Config.ini";
                ConfigIni = new clsIni(iniFile);

                Log = new Logger(Environment.CurrentDirectory + @"\Log\" + GetType().Name, 7);
                CmdName = new Dictionary<byte, string>();
                // Each public field of CCommands becomes one entry. A value that Convert.ToByte
                // cannot turn into a byte, or two fields with the same value, makes this throw,
                // and the catch below then ends construction before the port lookup.
                FieldInfo[] info = typeof(CCommands).GetFields();
                foreach (FieldInfo field in info)
                {
                    string name = field.Name;
                    byte key = Convert.ToByte(field.GetValue(null));
                    CmdName.Add(key, name);
                }

                // Ports are chosen in this order: the argument, then the COM key of section NV200
                // in Config.ini. A port that fails TestComPort is dropped, and every port on the
                // machine is scanned instead.
                if (PortName == "")
                    PortName = ConfigIni.ReadString("NV200", "COM", "");

                if (!TestComPort(PortName))
                    PortName = "";

                if (PortName == "")
                    scanComPort(100, 2);
            }
            catch (Exception ex) { CatchException(ex, MethodBase.GetCurrentMethod(), portName); }
        }

        /// <summary>
        /// Returns this in every case so that calls can chain; the scan result reaches callers only
        /// through the ComScan callback.
        /// </summary>
        public nv200 scanComPort(int msTimeOut, int retry)
        {
            OutputWriteLog(MethodBase.GetCurrentMethod(), msTimeOut, retry);
            try
            {
                // While MainLoop is running it uses the port, so the scan is skipped and reported
                // as a success.
                if (Running)
                {
                    MessageCallBack(Messages.ComScan, true);
                    return this;
                }

                // Sorting and reversing tries names in descending string order, e.g. COM9, COM3,
                // COM10, COM1. The first port that answers is saved to Config.ini for the next
                // start.
                List<string> testPort = new List<string>(SerialPort.GetPortNames());
                testPort.Sort();
                testPort.Reverse();
                foreach (string port in testPort)
                {
                    bool isFound = TestComPort(port, retry, msTimeOut);
                    if (isFound)
                    {
                        PortName = port;
                        ConfigIni.WriteString("NV200", "COM", port);
#pragma warning disable CS4014
                        MessageCallBack(Messages.ComScan, true);
#pragma warning restore CS4014
                        return this;
                    }
                }
#pragma warning disable CS4014
                // After a failed scan over at least one port, the reported port_name is the last
                // port tried, because TestComPort leaves that name in CommandStructure.ComPort.
                MessageCallBack(Messages.ComScan, false);
#pragma warning restore CS4014
            }
            catch (Exception ex) { CatchException(ex, MethodBase.GetCurrentMethod(), msTimeOut, retry); }
            return this;
        }

        /// <summary>
        /// Scans on a new thread and returns at once with timeout × retry + 1000, which is 1100 ms
        /// here, as a wait estimate; the outcome comes through the ComScan callback.
        /// </summary>
        public int asyncScanComPort()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            int timeout = 100;
            int retry = 1;
            Thread thread = new Thread(() => scanComPort(timeout,retry));
            thread.Start();
            return timeout * retry + 1000;
        }

        /// <summary>
        /// Sends SYNC up to retry times, and at least once, then closes the port whatever the
        /// result. Example: retry 2 gives two attempts. The first failure lowers retry to 1, which
        /// is still above 0; the second lowers it to 0 and breaks.
        /// </summary>
        private bool TestComPort(string testPort, int retry = 2, int msTimeOut = 100)
        {
            CommandStructure.ComPort = testPort;
            CommandStructure.SSPAddress = SSPAddress;
            CommandStructure.Timeout = (uint)msTimeOut;

            SSPComms.CloseComPort();
            cmd.EncryptionStatus = false;
            bool openStatus = eSSP.OpenSSPComPort(cmd);
            if (!openStatus)
                return false;
            cmd.CommandData[0] = CCommands.SSP_CMD_SYNC;
            cmd.CommandDataLength = 1;
            bool recv = false;
            do
            {
                lock (ComPortBusy)
                {
                    recv = base.SendCommand(this);
                }
                if (!recv && (retry -= 1) > 0) continue;
                break;
            } while (true);

            SSPComms.CloseComPort();
            return recv;
        }

        /// <summary>
        /// Returns this at once; connection results arrive later through the Connect callback from
        /// MainLoop.
        /// </summary>
        public nv200 run()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            try
            {
                // The old loop ends before the new one starts, so only one thread polls. A call
                // from the loop's own callbacks cannot wait for that loop.
                if (Running)
                {
                    stop();
                    if (runThread != Thread.CurrentThread)
                        runThread.Join();
                }
                runThread = new Thread(() => MainLoop());
                runThread.Start();
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod()); }
            return this;
        }

        public nv200 stop()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            try
            {
                lock (ComPortBusy) { DisableValidator(this); }
                // Clearing Running makes MainLoop leave its loop at the next check, up to one
                // sleep and one poll later, and then close the port.
                Running = false;
                MessageCallBack(Messages.Stop, true);
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod()); }
            return this;
        }

        public nv200 reset()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            try
            {
                // Success is reported whenever Reset returns without throwing.
                lock (ComPortBusy) { Reset(this); }
                MessageCallBack(Messages.Reset, true);
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod()); }
            return this;
        }

        public nv200 setChennels(bool[] ch = null)
        {
            OutputWriteLog(MethodBase.GetCurrentMethod(), ch);
            try
            {
                // Builds a 16-bit mask in which entry i of ch sets bit i; null keeps the default
                // 0x3F, the low six bits. Example: {true, false, true} gives 5, sent as lsb 0x05
                // and msb 0x00. Entries from index 16 on add nothing, because 1 << 16 cast to
                // UInt16 is 0.
                byte lsb = 0x3F;
                byte msb = 0x00;
                if (ch != null)
                {
                    UInt16 u16 = 0x00;
                    for (UInt16 i = 0; i < ch.Length; i++)
                    {
                        if (ch[i])
                        {
                            u16 += (UInt16)(1 << i);
                        }
                    }
                    // BitConverter uses the host's byte order; on a little-endian host, index 0 is
                    // the low byte.
                    lsb = BitConverter.GetBytes(u16)[0];
                    msb = BitConverter.GetBytes(u16)[1];
                }
                lock (ComPortBusy)
                {
                    cmd.CommandData[0] = CCommands.SSP_CMD_SET_INHIBITS;
                    cmd.CommandData[1] = lsb;
                    cmd.CommandData[2] = msb;
                    cmd.CommandDataLength = 3;
                    // A failed send returns without any callback, and SetChannels is reported only
                    // when the generic response check passes.
                    if (!SendCommand(this)) return this;

                    if (CheckGenericResponses(this))
                    {
                        MessageCallBack(Messages.SetChannels, true);
                    }
                }
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod(), ch); }
            return this;
        }

        private string GetSerialNumber()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            try
            {
                lock (ComPortBusy)
                {
                    cmd.CommandData[0] = CCommands.SSP_CMD_GET_SERIAL_NUMBER;
                    cmd.CommandDataLength = 1;
                    bool status = SendCommand(this);
                    MessageCallBack(Messages.CmdSend, status);
                    if (status)
                    {
                        // Bytes 1 to 4 form a big-endian number, shown with at least seven digits.
                        // Example: 00 01 E2 40 is 123456, which gives "0123456". On failure the
                        // previous serialNumber is kept, which is "" until the first success.
                        uint ssn = (uint)cmd.ResponseData[1] << 24;
                        ssn += (uint)cmd.ResponseData[2] << 16;
                        ssn += (uint)cmd.ResponseData[3] << 8;
                        ssn += cmd.ResponseData[4];
                        serialNumber = ssn.ToString().PadLeft(7, '0');
                    }
                }
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod()); }
            return serialNumber;
        }

        /// <summary>
        /// Pairs each argument with the method's parameter at the same position. More arguments
        /// than parameters make GetParameters()[i] throw, and the catch then logs only that error.
        /// </summary>
        private void OutputWriteLog(MethodBase method, params object[] args)
        {
            try
            {
                string str = "Method Name:" + method.Name;
                str += "\r\nParameters:";
                for (int i = 0; i < args.Length; i++)
                {
                    if (method.GetParameters()[i] == null || args[i] == null)
                        str += "\r\n null";
                    else
                        str += "\r\n" + method.GetParameters()[i].Name + "=" + args[i].ToString();
                }
                Log.Write(str);
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message, MethodBase.GetCurrentMethod().Name);
            }
        }

        #region MainLoop
        /// <summary>
        /// Receives each JSON event on the thread that raised it, which for connect and poll events
        /// is the MainLoop thread; exceptions it throws are caught and logged by the callback
        /// methods.
        /// </summary>
        public CallBack callBackEvent { get; set; }

        /// <summary>
        /// Connects once, then polls every 500 ms. After a failed poll it tries to reconnect 3
        /// times. If all fail, it reports Disconnect, clears Running, closes the port and exits
        /// the thread.
        /// </summary>
        public void MainLoop()
        {
            // These values, with a 1500 ms timeout, hold for the whole session and replace those
            // left by TestComPort.
            CommandStructure.ComPort = PortName;
            CommandStructure.SSPAddress = SSPAddress;
            CommandStructure.Timeout = 1500;

            lock (ComPortBusy)
            {
                try
                {
                    // If the first connect fails, Running stays false, so the polling loop is
                    // skipped and the port is closed after the serial number read and the Connect
                    // report.
                    bool status = ConnectToValidator(1);
                    Running = status;
                    GetSerialNumber();
#pragma warning disable CS4014
                    MessageCallBack(Messages.Connect, status);
#pragma warning restore CS4014
                }
                catch (Exception ex)
                { CatchException(ex, MethodBase.GetCurrentMethod()); }
            }
            while (Running)
            {
                // The lock is taken only around each poll, so commands from other threads can run
                // during the 500 ms sleep.
                Thread.Sleep(500);
                try
                {
                    lock (ComPortBusy)
                    {
                        if (!DoPoll(this))
                        {
#pragma warning disable CS4014
                            MessageCallBack(Messages.PollFailed, false);
#pragma warning restore CS4014
                            while (!ConnectToValidator(3))
                            {
#pragma warning disable CS4014
                                MessageCallBack(Messages.Disconnect, false);
#pragma warning restore CS4014
                                Running = false;
                                SSPComms.CloseComPort();
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                { CatchException(ex, MethodBase.GetCurrentMethod()); }
            }
            SSPComms.CloseComPort();
        }

        /// <summary>
        /// Each attempt closes the port and negotiates keys with encryption off, then turns
        /// encryption on for the rest of the setup. A validator whose highest protocol is below 6
        /// is reported as Disconnect and ends all attempts at once. Otherwise setup, inhibits,
        /// enable, value reporting and the stored-note check run in that order, and Connect is
        /// reported.
        /// </summary>
        private bool ConnectToValidator(int attempts)
        {
            for (int i = 0; i < attempts; i++)
            {
                SSPComms.CloseComPort();

                CommandStructure.EncryptionStatus = false;
                if (NegotiateKeys(this))
                {
                    CommandStructure.EncryptionStatus = true;

                    byte maxProtocolVersion = FindMaxProtocolVersion();
                    if (maxProtocolVersion >= 6)
                    {
                        SetProtocolVersion(maxProtocolVersion, this);
                    }
                    else
                    {
                        Log.Write("This program does not support validators under protocol 6!","NV200");
#pragma warning disable CS4014
                        MessageCallBack(Messages.Disconnect, false);
#pragma warning restore CS4014
                        return false;
                    }

                    SetupRequest(this);
                    SetInhibits(this);
                    EnableValidator(this);

                    SetValueReportingType(false, this);
                    CheckForStoredNotes(this);
#pragma warning disable CS4014
                    MessageCallBack(Messages.Connect, true);
#pragma warning restore CS4014
                    return true;
                }
                Thread.Sleep(1);
            }
            return false;
        }

        /// <summary>
        /// Raises the version from 6 until the device replies FAIL and returns the last accepted
        /// version. Example: 6, 7 and 8 accepted and 9 rejected gives 8; a rejected 6 gives 5,
        /// which ConnectToValidator refuses. If nothing is rejected up to 20, the result is 6.
        /// </summary>
        private byte FindMaxProtocolVersion()
        {
            byte hVersion = 6;
            while (true)
            {
                SetProtocolVersion(hVersion, null);
                if (CommandStructure.ResponseData[0] == CCommands.SSP_RESPONSE_FAIL)
                    return --hVersion;
                hVersion += 1;
                if (hVersion > 20)
                    return 6;
            };
        }

        /// <summary>
        /// Each text is both the switch key in ParseMessage and the reported message; a successful
        /// MessageCallBack appends " Success", e.g. "Reset Success".
        /// </summary>
        private static class Messages
        {
            public const string ComScan = "Serial Communication Port Scan";
            public const string Connect = "Connection";
            public const string Disconnect = "Disconnect";
            public const string Stop = "Connection terminated";
            public const string Reset = "Reset";
            public const string PollFailed = "Poll Failed,Attempting to Reconnect...";
            public const string CmdSend = "Send Command";
            public const string SetChannels = "Set Channel Inhibit";
        }

        /// <summary>
        /// Logs the reply indented and passes it in compact form to callBackEvent. A message with
        /// no case in ParseMessage, such as CmdSend, gets an otherwise empty reply with action
        /// Others.
        /// </summary>
        public void MessageCallBack(string message, bool success = false)
        {
            try
            {
                JsonReply json = ParseMessage(message);
                json.success = success;
                if (success)
                    json.data["message"] += " Success";
                Log.Write(JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented));
                string jsonStr = JsonConvert.SerializeObject(json);
                if (callBackEvent != null)
                    callBackEvent(jsonStr);
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod(), message, success); }
        }

        /// <summary>
        /// Most cases describe cmd.ResponseData[0], the first byte of the last command reply, while
        /// PollFailed uses the first byte of the last poll response. Every case sets its own action
        /// over the one ParseCNV11 chose.
        /// </summary>
        private JsonReply ParseMessage(string message)
        {
            JsonReply json = null;
            switch (message)
            {
                case Messages.ComScan:
                    json = ParseCNV11(cmd.ResponseData[0]);
                    json.action = ioAction.NV200.ComPortScan;
                    json.data.Add("port_name", CommandStructure.ComPort);
                    json.data.Add("baud_rate", CommandStructure.BaudRate.ToString());
                    break;
                case Messages.Connect:
                    json = ParseCNV11(cmd.ResponseData[0]);
                    json.action = ioAction.NV200.Run;
                    json.data.Add("connected", true.ToString());
                    break;
                case Messages.Disconnect:
                    json = ParseCNV11(cmd.ResponseData[0]);
                    json.action = ioAction.NV200.Disconnect;
                    json.data.Add("connected", false.ToString());
                    break;
                case Messages.Stop:
                    json = ParseCNV11(cmd.ResponseData[0]);
                    json.action = ioAction.NV200.Stop;
                    json.data.Add("connected", false.ToString());
                    break;
                case Messages.Reset:
                    json = ParseCNV11(cmd.ResponseData[0]);
                    json.action = ioAction.NV200.Reset;
                    json.data.Add("connected", false.ToString());
                    break;
                case Messages.PollFailed:
                    json = ParseCNV11(m_CurrentPollResponse[0]);
                    json.action = ioAction.NV200.PollFailed;
                    json.data.Add("connected", false.ToString());
                    break;
                case Messages.SetChannels:
                    json = ParseCNV11(cmd.ResponseData[0]);
                    json.action = ioAction.NV200.SetChannel;
                    break;
                default:
                    json = new JsonReply();
                    json.action = ioAction.NV200.Others;
                    break;
            }
            json.data.Add("message", message);
            return json;
        }

        public void PollCallBack(string text)
        {
            try
            {
                // Describes byte 1 of the current poll response; for note-read and credit events,
                // ParseCNV11 also passes byte 2 to GetChannelValue.
                JsonReply json = ParseCNV11(m_CurrentPollResponse[1]);
                json.data.Add("message", text);
                Log.Write(JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented));
                string jsonStr = JsonConvert.SerializeObject(json);
                if (callBackEvent != null)
                    callBackEvent(jsonStr);
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod(), text); }
        }

        public void CmdCallBack(string text)
        {
            try
            {
                // Names the command in CommandData[0] rather than a reply byte, so cmd_name is the
                // CCommands field of the command itself.
                JsonReply json = ParseCNV11(cmd.CommandData[0]);
                json.data.Add("message", text);
                Log.Write(JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented));
                string jsonStr = JsonConvert.SerializeObject(json);
                if (callBackEvent != null)
                    callBackEvent(jsonStr);
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod(), text); }
        }

        public void ResponseCallBack(string text)
        {
            try
            {
                JsonReply json = ParseCNV11(cmd.ResponseData[0]);
                json.data.Add("message", text);
                Log.Write(JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented));
                string jsonStr = JsonConvert.SerializeObject(json);
                if (callBackEvent != null)
                    callBackEvent(jsonStr);
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod(), text); }
        }

        public void RejectCallBack(string text)
        {
            try
            {
                // Works like ResponseCallBack except that the action is always NoteRejected.
                JsonReply json = ParseCNV11(cmd.ResponseData[0]);
                json.action = ioAction.NV200.NoteRejected;
                json.data.Add("message", text);
                Log.Write(JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented));
                string jsonStr = JsonConvert.SerializeObject(json);
                if (callBackEvent != null)
                    callBackEvent(jsonStr);
            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod(), text); }
        }

        private JsonReply ParseCNV11(byte cmdByte)
        {
            JsonReply json = new JsonReply();
            try
            {
                // success is set first, so a reply cut short by an exception still reports true
                // with whatever fields were filled.
                json.success = true;
                // cmd_index is the byte's position among CmdName's keys, or -1 when no CCommands
                // field has that value; that case also gets the undefined cmd_name text.
                int index = CmdName.Keys.ToList().IndexOf(cmdByte);
                json.data.Add("cmd_index", index.ToString());
                if (!CmdName.ContainsKey(cmdByte))
                {
                    json.data.Add("cmd_name", "Undefined in CCommands.cs");
                }
                else
                {
                    string name = CmdName[cmdByte];
                    json.data.Add("cmd_name", name);
                }
                // Two upper-case hex digits, e.g. 0x0A gives "0A".
                json.data.Add("cmd_byte", cmdByte.ToString("X2"));
                switch (cmdByte)
                {
                    case CCommands.SSP_POLL_RESET:
                        json.action = ioAction.NV200.Reset;
                        break;
                    case CCommands.SSP_POLL_NOTE_READ:
                        // Integer division by 100: 500 gives 5 and 50 gives 0; complete is "True"
                        // only for a value above 0.
                        int value = GetChannelValue(m_CurrentPollResponse[2]) / 100;
                        bool isComplete = false;
                        if (value > 0)
                            isComplete = true;
                        json.action = ioAction.NV200.NoteRead;
                        json.data.Add("value", value.ToString());
                        json.data.Add("complete", isComplete.ToString());
                        break;
                    case CCommands.SSP_POLL_STACKING:
                        json.action = ioAction.NV200.NoteStacking;
                        break;
                    case CCommands.SSP_POLL_STACKED:
                        json.action = ioAction.NV200.NoteStacked;
                        break;
                    case CCommands.SSP_POLL_STACKER_FULL:
                        json.action = ioAction.NV200.NoteStackerFull;
                        break;
                    case CCommands.SSP_POLL_CREDIT:
                        json.action = ioAction.NV200.Credit;
                        int credit = GetChannelValue(m_CurrentPollResponse[2]) / 100;
                        json.data.Add("value", credit.ToString());
                        break;
                    case CCommands.SSP_POLL_REJECTING:
                        json.action = ioAction.NV200.NoteRejecting;
                        break;
                    case CCommands.SSP_POLL_CASHBOX_REMOVED:
                        json.action = ioAction.NV200.BoxRemoved;
                        break;
                    case CCommands.SSP_POLL_CASHBOX_REPLACED:
                        json.action = ioAction.NV200.BoxReplaced;
                        break;
                    case CCommands.SSP_POLL_DISABLED:
                        json.action = ioAction.NV200.Disabled;
                        break;
                    case CCommands.SSP_POLL_SAFE_JAM:
                        json.action = ioAction.NV200.SafeJam;
                        break;
                    case CCommands.SSP_POLL_UNSAFE_JAM:
                        json.action = ioAction.NV200.UnsafeJam;
                        break;
                    default:
                        json.action = ioAction.NV200.Others;
                        break;
                }

            }
            catch (Exception ex)
            { CatchException(ex, MethodBase.GetCurrentMethod(), cmdByte); }
            return json;
        }

        #endregion MainLoop

        #region ExceptionHandling
        /// <summary>
        /// Logs the failing method's name, its arguments paired by position with its parameters,
        /// and the exception message, under the declaring type's full name. A failure while logging
        /// is itself logged with this method's name.
        /// </summary>
        public void CatchException(Exception ex, MethodBase method, params object[] args)
        {
            try
            {
                string str = "Method Name:" + method.Name;
                str += "\r\nParameters:";
                for (int i = 0; i < args.Length; i++)
                {
                    if (method.GetParameters()[i] == null || args[i] == null)
                        str += "\r\n null";
                    else
                        str += "\r\n" + method.GetParameters()[i].Name + "=" + args[i].ToString();
                }
                str += "\r\n";
                Log.Write(str + ex.Message, method.DeclaringType.FullName);
            }
            catch (Exception e)
            {
                Log.Write(e.Message, MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion ExceptionHandling
    }
}
