/*
 * The constructor settles on a serial port: first the argument, then the SMART_HOPPER/COM entry of
 * Config.ini, then a full scan that writes the port it finds back to that file. It also maps each
 * CHooperCommands byte to its field name for reports. The device operations reset, emptyDevice,
 * checkLevel, setLevel, addLevel and both payouts share one path. Connect opens an encrypted
 * session only when Running is false, the command is sent through the inherited CHopper helpers,
 * and HopperLoop polls until Running drops, then closes the port. Running is shared state that
 * ParseCHopper rewrites on every report it builds, so the reported bytes decide how long polling
 * lasts. Errors are logged by CatchException, not rethrown, and results reach the host only as
 * JSON through callBackEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using io.api.innovative;
using io.api.innovative.SSP;
using Log;
using Newtonsoft.Json;

namespace io.api.innovative
{
    /// <summary>
    /// Drives the SMART Hopper over SSP, and reports every step to the host as JSON through
    /// callBackEvent. Each public operation connects if needed, does its work, then polls in
    /// HopperLoop until the device leaves a busy state and the port is closed.
    /// </summary>
    public class smartHopper : CHopper
    {
        /// <summary>
        /// Connect reads this to decide whether to open a session, scanComPort skips scanning while
        /// it is set, and HopperLoop keeps polling while it is true.
        /// </summary>
        public bool Running { get; protected set; }
        /// <summary>
        /// An empty string means no working port is known. Connect uses whatever value is here.
        /// </summary>
        public string PortName { get; protected set; }
        /// <summary>
        /// The empty string means the serial number has not been read yet. GetSerialNumber caches
        /// it here after its first successful read.
        /// </summary>
        public string SerialNumber { get; protected set; }
        private byte SSPAddress { get; set; }
        private Logger Log { get; set; }
        private clsIni ConfigIni { get; set; }
        /// <summary>
        /// Maps each command byte to its CHooperCommands field name, so ParseCHopper can add
        /// cmd_name to replies.
        /// </summary>
        private Dictionary<byte, string> CmdName { get; set; }

        public smartHopper(string portName = "")
        {
            try
            {
                SSPAddress = 0x10;
                PortName = portName;
                SerialNumber = "";

                // The path is relative to the current working directory, not the executable's
                // folder.
                var filePath = Environment.CurrentDirectory + "\\Config.ini";
                ConfigIni = new io.api.clsIni(filePath);

                Log = new Logger(Environment.CurrentDirectory + "\\Log\\" + GetType().Name, 7);
                CmdName = new Dictionary<byte, string>();
                // Every public field of CHooperCommands must convert to a byte. Two fields with
                // the same value make Add throw; the catch below then logs it and skips the port
                // search.
                foreach (FieldInfo e in typeof(CHooperCommands).GetFields())
                {
                    string name = e.Name;
                    byte value = Convert.ToByte(e.GetValue(null));
                    CmdName.Add(value, name);
                }


                // Order of preference: the given name, then the saved port, then a test of that
                // port, and if it fails a full scan with 100 ms timeout and 2 tries per port.
                if (PortName == "") PortName = ConfigIni.ReadString("SMART_HOPPER", "COM", "");
                if (!TestComPort(PortName)) PortName = "";
                if (PortName == "") scanComPort(100, 2);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), portName);
            }
        }

        /// <summary>
        /// Holds the last level text sent, so LevelCallBack can drop repeats.
        /// </summary>
        private string LastLevelText { get; set; }

        /// <summary>
        /// Ports are tried in reverse of the default string sort. For example, COM2, COM3 and COM10
        /// sort as COM10, COM2, COM3, so they are tried as COM3, COM2, COM10.
        /// </summary>
        public smartHopper scanComPort(int msTimeOut, int retry)
        {
            try
            {
                OutputWriteLog(MethodBase.GetCurrentMethod(), msTimeOut, retry);
                // A running session is left untouched, and the scan is reported as successful.
                if (Running) { MessageCallBack(Messages.ComScan, true); return this; }

                var ports = new List<string>(System.IO.Ports.SerialPort.GetPortNames());
                ports.Sort();
                ports.Reverse();
                foreach (var testPort in ports)
                {
                    // TestComPort leaves the port open on success, so the validator is disabled
                    // and the port closed before returning.
                    var success = TestComPort(testPort, retry, msTimeOut);
                    if (success)
                    {
                        DisableValidator();
                        SSPComms.CloseComPort();
                        PortName = testPort;
                        ConfigIni.WriteString("SMART_HOPPER", "COM", testPort);
                        MessageCallBack(Messages.ComScan, true);
                        return this;
                    }
                }
                // The failure report goes out with success false, and PortName keeps its old
                // value.
                MessageCallBack(Messages.ComScan);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), msTimeOut, retry);
            }
            return this;
        }

        /// <summary>
        /// Runs the scan on a thread that is never joined, so the outcome arrives only as the
        /// ComPortScan callback. The return value is a wait hint in ms: 100 × 1 + 1000 = 1100.
        /// </summary>
        public int asyncScanComPort()
        {
            int timeout = 100, retry = 1;
            var t = new Thread(delegate () { scanComPort(timeout, retry); });
            t.Start();

            OutputWriteLog(MethodBase.GetCurrentMethod());
            return timeout * retry + 1000;

        }

        /// <summary>
        /// Opens the port without encryption and sends sync up to retry times. With retry 2 there
        /// are at most two SendSync calls; retry 0 or 1 gives one. The port is closed at the start
        /// of each test, not at the end.
        /// </summary>
        private bool TestComPort(string testPort, int retry = 2, int msTimeOut = 100)
        {
            try
            {
                CommandStructure.ComPort = testPort;
                CommandStructure.SSPAddress = SSPAddress;
                CommandStructure.Timeout = (uint)msTimeOut;
                SSPComms.CloseComPort();
                cmd.EncryptionStatus = false;
                bool success = OpenComPort(this);
                if (!success) return false;
                success = false;
                do
                {
                    success = SendSync(this);
                }
                while (!success && --retry > 0);
                return success;
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), testPort, retry, msTimeOut);
                return false;
            }
        }

        public smartHopper reset()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            Connect();
            try
            {
                // Reset is not reached if Connect failed, but the call is still made on whatever
                // port state Connect left behind.
                Reset(this);
                MessageCallBack(Messages.Reset, true);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
            // HopperLoop runs even after an exception, so the host still gets a poll result and a
            // level report, and the port is closed.
            HopperLoop();
            return this;
        }

        /// <summary>
        /// No success message is sent here. Progress reaches the host through the reports
        /// HopperLoop produces while the device empties.
        /// </summary>
        public smartHopper emptyDevice()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            Connect();

            try
            {
                EmptyDevice(this);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
            HopperLoop();
            return this;
        }

        /// <summary>
        /// Connects and polls only. The level report is suppressed when the text matches the last
        /// one sent.
        /// </summary>
        public smartHopper checkLevel()
        {
            OutputWriteLog(MethodBase.GetCurrentMethod());
            Connect();

            HopperLoop();
            return this;
        }

        public smartHopper setLevel(string coin, short amount, string currency = "PHP")
        {
            OutputWriteLog(MethodBase.GetCurrentMethod(), coin, amount, currency);
            Connect();
            try
            {

                int value = (int)(Convert.ToDouble(coin) * 100);
                SetCoinLevelsByCoin(value, currency.ToCharArray(), 0, this);
                // Sending 0 before amount is what separates this from addLevel, which sends only
                // amount.
                SetCoinLevelsByCoin(value, currency.ToCharArray(), amount, this);
                UpdateData(this);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), coin, amount, currency);
            }
            HopperLoop();
            return this;
        }

        public smartHopper addLevel(string coin, short amount, string currency = "PHP")
        {
            OutputWriteLog(MethodBase.GetCurrentMethod(), coin, amount, currency);
            Connect();
            try
            {

                int value = (int)(Convert.ToDouble(coin) * 100);
                SetCoinLevelsByCoin(value, currency.ToCharArray(), amount, this);
                UpdateData(this);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), coin, amount, currency);
            }
            HopperLoop();
            return this;
        }

        /// <summary>
        /// The three counts fill channels 0, 1 and 2 in that order, so fewer than three channels
        /// makes the assignments throw. The outer catch returns false, and HopperLoop still runs.
        /// </summary>
        public bool payout(short coin1, short coin5, short coin10)
        {
            OutputWriteLog(MethodBase.GetCurrentMethod(), coin1, coin5, coin10);
            Connect();
            bool success = false;
            try
            {
                //create with lenght of denomination
                short[] coinCounts = new short[NumberOfChannels];
                coinCounts[0] = coin1;
                coinCounts[1] = coin5;
                coinCounts[2] = coin10;

                byte channelCount = 0;
                // Each requested channel takes 9 bytes: a 2-byte count, a 4-byte coin value and a
                // 3-character currency. Example: coin1 = 2, coin5 = 0 and coin10 = 1 give
                // channelCount 2 and length 18.
                byte[] DATA = new byte[9 * NumberOfChannels];
                int index = 0;

                byte length = 0;

                for (int i = 0; i < NumberOfChannels; i++)
                {
                    try
                    {
                        // Channels with a zero count are skipped entirely, so a channel's position
                        // in DATA depends on which earlier channels were requested.
                        if (coinCounts[i] != 0)
                        {
                            channelCount++;
                            length += 9;
                            byte[] bytes = CHooperHelpers.ConvertInt16ToBytes(coinCounts[i]);
                            DATA[index++] = bytes[0];
                            DATA[index++] = bytes[1];

                            // The coin value and currency come from the channel's unit data, not
                            // from the arguments.
                            HooperChannelData unitData = UnitDataList[i];
                            bytes = CHooperHelpers.ConvertInt32ToBytes(unitData.Value);
                            DATA[index++] = bytes[0];
                            DATA[index++] = bytes[1];
                            DATA[index++] = bytes[2];
                            DATA[index++] = bytes[3];
                            // Each currency character is truncated to its low byte.
                            DATA[index++] = (byte)unitData.Currency[0];
                            DATA[index++] = (byte)unitData.Currency[1];
                            DATA[index++] = (byte)unitData.Currency[2];
                        }
                    }
                    catch (Exception e)
                    {
                        CatchException(e, MethodBase.GetCurrentMethod(), coin1, coin5, coin10);
                        // This exit skips HopperLoop, unlike the outer catch, so no poll or level
                        // report follows.
                        return false;
                    }
                }

                // DATA may be longer than length, and only that many bytes are meaningful.
                success = PayoutByDenomination(channelCount, DATA, length, this);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), coin1, coin5, coin10);
            }
            HopperLoop();
            return success;
        }

        /// <summary>
        /// Converts the amount text into hundredths. "12.5" becomes "1250", "12.345" is cut to
        /// "1234", "12" becomes "1200", ".5" becomes "50", and in "1.2.3" only the first two parts
        /// count, giving 120.
        /// </summary>
        public bool payout(string amount, char[] currency = null)
        {
            OutputWriteLog(MethodBase.GetCurrentMethod(), amount, currency);
            Connect();
            bool success = false;
            try
            {
                // The currency defaults to PHP when none is given.
                if (currency == null) currency = new char[] { 'P', 'H', 'P' };

                var parts = amount.Split('.');
                string digits = "";
                int hundredths = 0;
                if (parts.Length > 1)
                {
                    if (parts[1].Length == 1) parts[1] = parts[1] + "0";
                    else if (parts[1].Length > 2) parts[1] = parts[1].Substring(0, 2);
                    digits += parts[0] + parts[1];
                }
                else digits += parts[0] + "00";

                try
                {
                    hundredths = int.Parse(digits);
                }
                catch (Exception e)
                {
                    CatchException(e, MethodBase.GetCurrentMethod(), amount, currency);
                    // A parse failure closes the port itself and returns without HopperLoop.
                    SSPComms.CloseComPort();
                    return false;
                }

                // Zero or negative amounts, such as "-1.5" giving -150, send nothing and return
                // false, but still poll once.
                if (hundredths > 0) success = PayoutAmount(hundredths, currency, this);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod(), amount, currency);
            }
            HopperLoop();
            return success;

        }


        /// <summary>
        /// Pairs args with the method's parameters by position. Passing more args than the method
        /// has parameters throws inside the loop, and that is only logged.
        /// </summary>
        private void OutputWriteLog(MethodBase method, params object[] args)
        {
            try
            {
                var msg = "Method Name:" + method.Name;
                msg += "\r\nParameters:";
                for (var i = 0; i < args.Length; i++)
                {
                    if (method.GetParameters()[i] == null || args[i] == null) msg += "\r\n null";
                    else msg += "\r\n" + method.GetParameters()[i].Name + "=" + args[i].ToString();
                }
                Log.Write(msg);
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// On each pass the loop sleeps 500 ms, but only while Running is set. It then polls, and
        /// on a poll failure reports it and tries three reconnects. After that it reports levels.
        /// Exceptions in a pass are logged, and the loop continues if Running is still true. The
        /// port is closed once the loop ends.
        /// </summary>
        private void HopperLoop()
        {
            do
            {

                if (Running) Thread.Sleep(500);

                try
                {
                    if (!DoPoll(this))
                    {
                        // The report clears Running; a successful reconnect puts it back.
                        bool busy = Running;
                        MessageCallBack(Messages.PollFailed);
                        if (!ConnectToValidator(3))
                        {
                            Running = false;
                            MessageCallBack(Messages.Disconnect);
                        }
                        else Running = busy;
                    }
                    // Levels are sent on every pass, but LevelCallBack drops text equal to the
                    // last report.
                    LevelCallBack(GetChannelLevelInfo());
                }
                catch (Exception e)
                {
                    CatchException(e, MethodBase.GetCurrentMethod());
                }
            }
            while (Running);
            SSPComms.CloseComPort();

        }

        private smartHopper Connect()
        {
            try
            {
                // While Running is true, the existing session is reused and no report is sent.
                if (!Running)
                {
                    CommandStructure.ComPort = PortName;
                    CommandStructure.SSPAddress = SSPAddress;
                    CommandStructure.Timeout = 1500;
                    CommandStructure.RetryLevel = 3;
                    var success = ConnectToValidator(1);
                    // Running is set before the report, but the report's ParseCHopper call sets it
                    // again from cmd.CommandData[0].
                    Running = success;
                    MessageCallBack(Messages.Connect, success);
                }
            }
            catch (Exception e)
            {
                CatchException(e, MethodBase.GetCurrentMethod());
            }
            return this;
        }

        public string GetSerialNumber()
        {
            // Once a number is cached it is returned without contacting the device. A failed read
            // leaves "" so the next call tries again.
            if (SerialNumber == "")
            {
                try
                {
                    if (!Running) Connect();
                    cmd.CommandData[0] = CHooperCommands.SSP_CMD_GET_SERIAL_NUMBER;
                    cmd.CommandDataLength = 0x01;
                    bool response = SendCommand(this);
                    if (response)
                    {
                        // Bytes 1 to 4 form the number most significant first: 00 00 30 39 gives
                        // 12345, padded to "0012345".
                        uint number = (uint)cmd.ResponseData[1] << 24;
                        number += (uint)cmd.ResponseData[2] << 16;
                        number += (uint)cmd.ResponseData[3] << 8;
                        number += cmd.ResponseData[4];
                        SerialNumber = number.ToString().PadLeft(7, '0');
                    }
                    // The port is closed here even when the session was already running before the
                    // call.
                    SSPComms.CloseComPort();
                }
                catch (Exception e)
                {
                    CatchException(e, MethodBase.GetCurrentMethod());
                }
            }
            return SerialNumber;
        }

        /// <summary>
        /// Each attempt reopens the port unencrypted, negotiates keys, then turns encryption on. An
        /// unsupported protocol or unit type returns false at once without using the remaining
        /// attempts. Zero attempts returns false.
        /// </summary>
        private bool ConnectToValidator(int attempts)
        {
            for (var i = 0; i < attempts; i++)
            {
                SSPComms.CloseComPort();
                CommandStructure.EncryptionStatus = false;
                if (OpenComPort(this) && NegotiateKeys(this))
                {
                    CommandStructure.EncryptionStatus = true;

                    var maxPVersion = FindMaxProtocolVersion();
                    // This sets the version again because the probe left the device at the last
                    // version it tried.
                    if (maxPVersion >= 6) SetProtocolVersion(maxPVersion, this);
                    else
                    {
                        ResponseCallBack("This program does not support validators under protocol 6!");
                        return false;
                    }

                    SetupRequest(this);
                    if (!IsUnitValid(UnitType))
                    {
                        ResponseCallBack("Unsupported type shown by SMART Hopper, this SDK supports the SMART Hopper only");
                        return false;
                    }
                    EnableValidator(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Probes versions upward from 6 and returns the one below the first FAIL: if 6, 7 and 8
        /// are accepted and 9 fails, it returns 8. A FAIL at 6 returns 5, which the caller rejects.
        /// A send failure, or reaching 21 without a FAIL, returns 6.
        /// </summary>
        private byte FindMaxProtocolVersion()
        {
            byte lversion = 6;
            while (true)
            {
                if (!SetProtocolVersion(lversion) || lversion > 20) return 6;
                if (CommandStructure.ResponseData[0] == CHooperCommands.SSP_RESPONSE_FAIL)
                {
                    return lversion -= 1;
                }
                lversion++;
            }
        }
        /// <summary>
        /// Only unit type 0x03 is accepted.
        /// </summary>
        private bool IsUnitValid(char unitType)
        {
            if (unitType == 0x03) return true;
            else return false;
        }

        /// <summary>
        /// Receives one JSON string per report. When callBackEvent is null, reports are only
        /// logged.
        /// </summary>
        public delegate void CallBack(string json);
        public CallBack callBackEvent { get; set; }
        /// <summary>
        /// On success, " Success" is appended, so "Reset" becomes "Reset Success". The reply is
        /// logged once inside ParseMessage without the suffix and again here.
        /// </summary>
        public void MessageCallBack(string message, bool success = false)
        {
            var jRsp = ParseMessage(message);
            jRsp.success = success;
            if (success) jRsp.data["message"] += " Success";
            Log.Write(JsonConvert.SerializeObject(jRsp, Formatting.Indented));
            var json = JsonConvert.SerializeObject(jRsp);
      
            if (callBackEvent != null) callBackEvent(json);
        }

        /// <summary>
        /// These texts are both the switch keys in ParseMessage and the message sent to the host.
        /// Changing one changes both, and any other text falls to the default case.
        /// </summary>
        static class Messages
        {
            public const String ComScan = "Serial Communication Port Scan";
            public const String Connect = "Connection";
            public const String Disconnect = "Disconnect";
            public const String Stop = "Connection terminated";
            public const String Reset = "Reset";
            public const String PollFailed = "Poll Failed,Attempting to Reconnect...";
        }

        /// <summary>
        /// Every named case parses cmd.CommandData[0], the last command byte sent, and so also
        /// rewrites Running. The default case builds a plain reply with action Others and leaves
        /// Running alone.
        /// </summary>
        private JsonReply ParseMessage(string message)
        {
            JsonReply jRsp = null;
            switch (message)
            {
                case Messages.ComScan:
                    {
                        // ParseCHopper also sets Running from the byte it is given, so reporting a
                        // message can change whether HopperLoop keeps polling.
                        jRsp = ParseCHopper(cmd.CommandData[0]);
                        jRsp.action = ioAction.SmartHopper.ComPortScan;
                        jRsp.data.Add("port_name", CommandStructure.ComPort);
                        jRsp.data.Add("baud_rate", CommandStructure.BaudRate.ToString());
                        break;
                    }
                case Messages.Connect:
                    {
                        jRsp = ParseCHopper(cmd.CommandData[0]);
                        jRsp.action = ioAction.SmartHopper.Run;
                        jRsp.data.Add("connected", true.ToString());
                        break;
                    }
                case Messages.Disconnect:
                    {
                        jRsp = ParseCHopper(cmd.CommandData[0]);
                        jRsp.action = ioAction.SmartHopper.Disconnect;
                        jRsp.data.Add("connected", false.ToString());
                        break;
                    }
                case Messages.Stop:
                    {
                        jRsp = ParseCHopper(cmd.CommandData[0]);
                        jRsp.action = ioAction.SmartHopper.Stop;
                        jRsp.data.Add("connected", false.ToString());
                        break;
                    }
                case Messages.Reset:
                    {
                        jRsp = ParseCHopper(cmd.CommandData[0]);
                        jRsp.action = ioAction.SmartHopper.Reset;
                        jRsp.data.Add("connected", false.ToString());
                        break;
                    }
                case Messages.PollFailed:
                    {
                        jRsp = ParseCHopper(cmd.CommandData[0]);
                        jRsp.action = ioAction.SmartHopper.PollFailed;
                        jRsp.data.Add("connected", false.ToString());
                        break;
                    }
                default:
                    {
                        jRsp = new JsonReply();
                        jRsp.action = ioAction.SmartHopper.Others; break;
                    }
            }
            jRsp.data.Add("message", message);
            Log.Write(JsonConvert.SerializeObject(jRsp, Formatting.Indented));
            return jRsp;
        }

        /// <summary>
        /// Each coin becomes a key built from its value in hundredths: 500 gives "coin5" and 25
        /// gives "coin0.25", formatted with the current culture.
        /// </summary>
        public void LevelCallBack(string text)
        {
            if (LastLevelText == text) return;

            LastLevelText = text;
            var jRsp = new JsonReply();
            jRsp.action = ioAction.SmartHopper.CoinLevel;
            jRsp.data.Add("coin_level", text);

            foreach (var levelInfo in m_UnitDataList)
            {
                var key = (levelInfo.Value / 100f).ToString();
                var value = levelInfo.Level.ToString();

                jRsp.data.Add("coin" + key, value);
            }
            Log.Write(JsonConvert.SerializeObject(jRsp, Formatting.Indented));

            var json = JsonConvert.SerializeObject(jRsp);
            if (callBackEvent != null) callBackEvent(json);
        }
        /// <summary>
        /// Parses ResponseData[1], whereas ResponseCallBack parses ResponseData[0] and CmdCallBack
        /// parses CommandData[0]. All three go through ParseCHopper and so also set Running.
        /// </summary>
        public void PollCallBack(string text)
        {
            var jRsp = ParseCHopper(cmd.ResponseData[1]);
            jRsp.success = true;
            jRsp.data.Add("message", text);
            Log.Write(JsonConvert.SerializeObject(jRsp, Formatting.Indented));
            var json = JsonConvert.SerializeObject(jRsp);
            if (callBackEvent != null) callBackEvent(json);
        }
        public void CmdCallBack(string text)
        {
            var jRsp = ParseCHopper(cmd.CommandData[0]);
            jRsp.data.Add("message", text);
            Log.Write(JsonConvert.SerializeObject(jRsp, Formatting.Indented));
            var json = JsonConvert.SerializeObject(jRsp);
            if (callBackEvent != null) callBackEvent(json);
        }
        public void ResponseCallBack(string text)
        {
            var jRsp = ParseCHopper(cmd.ResponseData[0]);
            jRsp.data.Add("message", text);
            Log.Write(JsonConvert.SerializeObject(jRsp, Formatting.Indented));
            var json = JsonConvert.SerializeObject(jRsp);

            if (callBackEvent != null) callBackEvent(json);
        }


        /// <summary>
        /// Builds the reply for one byte. cmd_index is the byte's position among the CmdName keys,
        /// or -1 when the byte is not a known command. cmd_byte is two hex digits, so 10 gives
        /// "0A".
        /// </summary>
        private JsonReply ParseCHopper(byte cmdByte)
        {
            var jRsp = new JsonReply();
            jRsp.success = true;
            jRsp.action = ioAction.SmartHopper.Others;


            var cmd_index = CmdName.Keys.ToList().IndexOf(cmdByte);
            jRsp.data.Add("cmd_index", cmd_index.ToString());

            if (!CmdName.ContainsKey(cmdByte))
            {
                jRsp.data.Add("cmd_name", "Undefined in CCommands.cs");
            }
            else
            {
                string cmd_name = CmdName[cmdByte];
                jRsp.data.Add("cmd_name", cmd_name);
            }

            jRsp.data.Add("cmd_byte", cmdByte.ToString("X2"));
            // Running is cleared on every parse and set again only for the busy events below. This
            // drives when HopperLoop exits.
            Running = false;
            switch (cmdByte)
            {
                case CHooperCommands.SSP_POLL_RESET: jRsp.action = ioAction.SmartHopper.Reset; break;
                case CHooperCommands.SSP_POLL_DISABLED: jRsp.action = ioAction.SmartHopper.Disabled; break;
                // DISPENSING, EMPTYING and 0xB3 are the only bytes that leave Running true.
                case CHooperCommands.SSP_POLL_DISPENSING: jRsp.action = ioAction.SmartHopper.Dispensing; Running = true; break;
                case CHooperCommands.SSP_POLL_DISPENSED: jRsp.action = ioAction.SmartHopper.Dispensed;
                    // The paid value comes from Global.HOOPER_Paid, not from the polled data.
                    jRsp.data.Add("value", Global.HOOPER_Paid.ToString());
                    break;
                case CHooperCommands.SSP_POLL_COINS_LOW: jRsp.action = ioAction.SmartHopper.CoinsLow; break;
                case CHooperCommands.SSP_POLL_EMPTY: jRsp.action = ioAction.SmartHopper.Empty; break;
                case CHooperCommands.SSP_POLL_JAMMED: jRsp.action = ioAction.SmartHopper.Jamed; break;
                case CHooperCommands.SSP_POLL_HALTED: jRsp.action = ioAction.SmartHopper.Halted; break;
                // Bytes listed with only a break keep the Others action set above and leave
                // Running false.
                case 0xD7: break;
                case 0xD8: break;
                case CHooperCommands.SSP_POLL_TIMEOUT: jRsp.action = ioAction.SmartHopper.CmdTimeOut; break;
                case 0xDC: break;
                case 0xDD: break;
                case 0xDE: break;
                case 0xDF: break;
                case 0xC4: break;
                case 0xC5: break;
                case CHooperCommands.SSP_POLL_EMPTYING: jRsp.action = ioAction.SmartHopper.Emptying; Running = true; break;
                case CHooperCommands.SSP_POLL_EMPTIED: jRsp.action = ioAction.SmartHopper.Emptied; break;
                case 0xE6: jRsp.action = ioAction.SmartHopper.Fraud; break;
                case 0xB3: Running = true; break;
                case 0xB4: break;
                case 0xE5: break;
                case CHooperCommands.SSP_RESPONSE_OK: jRsp.action = ioAction.SmartHopper.ResponsOK; break;
                case CHooperCommands.SSP_RESPONSE_COMMAND_CANNOT_BE_PROCESSED: jRsp.action = ioAction.SmartHopper.CmdNotProcess; break;
                default: jRsp.action = ioAction.SmartHopper.Others; break;
            }

            return jRsp;
        }


        /// <summary>
        /// Uses the same parameter listing as OutputWriteLog, adds the exception message, and tags
        /// the log with the declaring type's full name. It never rethrows, so the caller carries
        /// on. If logging itself fails, that error is written under this method's name.
        /// </summary>
        public void CatchException(Exception ex, MethodBase method, params object[] args)
        {
            try
            {
                var msg = "Method Name:" + method.Name;
                msg += "\r\nParameters:";
                for (var i = 0; i < args.Length; i++)
                {
                    if (method.GetParameters()[i] == null || args[i] == null) msg += "\r\n null";
                    else msg += "\r\n" + method.GetParameters()[i].Name + "=" + args[i].ToString();
                }
                msg += "\r\n";
                Log.Write(msg + ex.Message, method.DeclaringType.FullName);
            }
            catch (Exception e)
            {
                Log.Write(e.Message, MethodBase.GetCurrentMethod().Name);
            }
        }

    }
}
