/*
 * Drives a controller board over a serial port. Each command method fills a DataLength-byte frame
 * with 0xF5, a command byte and a payload, puts a checksum at IndexDataTail - 1 and 0xFA at
 * IndexDataTail, then writes the frame to Port under a lock. Hello, Enable and Disable share the
 * Hello command byte and differ only by two marker bytes inside an AES-encrypted 16-byte block.
 * Parse turns replies into a JsonReply and updates Product, Version, SerialNumber, Enabled and the
 * TokenIN and TokenOUT Enabled flags. The first Ping reply starts a timer that keeps pinging while
 * nothing else is sent.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Timers;

namespace io.api
{
    public class MCU : Device
    {
        /// <summary>
        /// Several names share a value: Disable and Reset are both 0x02, and Enable and
        /// CheckComponent are both 0x01. A switch label on either name of a pair matches the same
        /// byte.
        /// </summary>
        enum Cmd : byte
        {
            Hello = 0x00,
            Enable = 0x01,
            Disable = 0x02, Reset = 0x02,
            AccessTime = 0x03,
            Ping = 0x08,
            CheckComponent = 0x01,            
            TurnOnComponent = 0x0C,
            TurnOffComponent = 0x0D,
            BlinkHopperRelay = 0x0E,
            TriggerComponent = 0x0F,
        }

        /// <summary>
        /// Single-bit error flags read from byte 4 of a component reply. The enum has no [Flags]
        /// attribute, so ToString of a combination such as POWER | MANUAL_ALARM (0x05) yields "5"
        /// rather than the names.
        /// </summary>
        public enum ErrorCode : byte { NONE = 0x00, POWER = 0x01, MANUAL_ALARM = 0x04, MEMORY = 0x08, TIME = 0x10, FIRMWARE = 0x20, HOPPER_SENSOR = 0x40, TOKEN_LEAK = 0x80 }
        /// <summary>
        /// Total frame length in bytes. IndexDataTail is the index of the closing 0xFA, and
        /// IndexDataTail - 1 holds the checksum. Both start at zero, so with DataLength 0 every
        /// builder throws on d[0], and its catch returns the exception message.
        /// </summary>
        public int DataLength { get; protected set; } = 0;
        public int IndexDataTail { get; protected set; } = 0;

        /// <summary>
        /// Encrypts the 16-byte block in Hello, Enable and Disable. Hello sets IndexIV before
        /// encrypting; the other two encrypt with whatever index is already set.
        /// </summary>
        public Encryption AES { get; set; } = new Encryption();

        public SerialPort Port { get; protected set; } = new SerialPort();

        public ProductType Product { get; protected set; }
        public byte Version { get; protected set; }
        /// <summary>
        /// Set by Hello and cleared by the first Hello-command reply that Parse sees. Only that
        /// reply is read as the product, version and serial-number handshake; later Hello-command
        /// replies go through the marker checks instead.
        /// </summary>
        private bool isHello { get; set; } = false;

        /// <summary>
        /// Both times are compared with the board clock in a GetTime reply. DataSendTime is stamped
        /// only by SendCmd, not by Ping, and it drives the keep-alive check.
        /// </summary>
        public DateTime DataReceiveTime { get; protected set; }
        public DateTime DataSendTime { get; protected set; }
        public System.Timers.Timer PingTimer { get; set; } = null;

        /// <summary>
        /// Version thresholds compared with Version. That byte holds a major number in its top 3
        /// bits and a minor number in its low 5 bits, so 0x22 decodes as 1.02, the same way Parse
        /// formats base.Version.
        /// </summary>
        public byte ATM1_0 { get; set; } = 0x21;
        public byte ATM2_0 { get; set; } = 0x22;

        /// <summary>
        /// Parse touches TokenIN and TokenOUT only when they are non-null; while they are null,
        /// component replies leave no device state behind.
        /// </summary>
        public NoteIn NoteIN { get; protected set; } = null;
        public CoinIn CoinIN { get; protected set; } = null;
        public TokenOut TokenOUT { get; protected set; } = null;
        public CardReader Reader { get; protected set; } = null;
        public TokenIn TokenIN { get; protected set; } = null;
        public NDE NDE1000 { get; protected set; } = null;
        public NDR NDR2000 { get; protected set; } = null;

        public MCU()
        {
            ID = DeviceID.MCU;
            Part = PartType.ioBoard;
            Product = ProductType.None;
        }

        /// <summary>
        /// Common exit for every command except Ping. It stamps DataSendTime, writes the whole
        /// frame, logs it as dash-separated hex and returns that text. On failure it returns the
        /// exception message instead, so a caller gets a string either way.
        /// </summary>
        private string SendCmd(byte[] buffer)
        {
            try
            {
                // Stamped before writing, so it is updated even when Write then throws.
                DataSendTime = DateTime.Now;
                // The keep-alive timer and the parse threads write to the same port.
                lock (Port) Port.Write(buffer, 0, buffer.Length);
                string s = BitConverter.ToString(buffer);
                Log.Write(s);

                return s;
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), buffer);
                return ex.Message;
            }
        }

        public string Hello(int ivIndex = -1)
        {
            try
            {
                isHello = true;

                // An ivIndex of -1 means pick one at random; any other value is used as given.
                if (ivIndex == -1)
                {
                    Random rnd = new Random();
                    // The upper bound of Next is exclusive, so this gives 1 to 10.
                    ivIndex = rnd.Next(1, 11); //init IV of AES256        
                }

                // The same index also goes into d[2] in plain form, so the frame carries the IV
                // index that the encryption used.
                AES.IndexIV = ivIndex;

                //--create ISP part
                byte[] d = new byte[DataLength];
                // Frame header: start byte, command, IV index, then a zero byte. The encrypted
                // block begins at index 4.
                d[0] = 0xF5;
                d[1] = (byte)Cmd.Hello;
                d[2] = Convert.ToByte(ivIndex);
                d[3] = 0x00;

                //---create random 16 bytes
                Random r = new Random();
                Byte[] b = new Byte[16];
                r.NextBytes(b);
                // Plaintext bytes 0 and 1 are the marker pair: 00 00 here, 01 01 in Enable, 02 02
                // in Disable. b[15] is zeroed first so no leftover random value sits in the
                // checksum's own slot while it is computed.
                b[0] = 0x00;
                b[1] = 0x00;
                b[15] = 0x00;
                b[15] = ioBoard.GetCheckSum(b);
                //---encrypt 16 bytes
                byte[] s = AES.Encrypt(b);

                // Copies the whole cipher output into d, starting at index 4.
                for (int i = 0; i <= s.GetUpperBound(0); i++)
                    d[4 + i] = s[i];

                // The checksum slot and the tail are still zero from allocation, so GetCheckSum
                // sees them as zero when it reads d.
                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), ivIndex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Same frame as Hello, but with IV index 0 in d[2] and marker pair 01 01, and it does not
        /// set isHello. Parse sets Enabled true when a Hello-command reply carries 00 00 01 01 in
        /// bytes 2 to 5.
        /// </summary>
        public override string Enable()
        {
            try
            {
                byte[] d = new byte[DataLength];
                d[0] = 0xF5;
                d[1] = (byte)Cmd.Hello;
                d[2] = 0x00;
                d[3] = 0x00;

                //---create random 16 bytes
                Random r = new Random();
                Byte[] b = new Byte[16];
                r.NextBytes(b);
                // This marker pair is what distinguishes Enable from Hello and Disable inside the
                // encrypted block.
                b[0] = 0x01;
                b[1] = 0x01;
                b[15] = 0x00;
                b[15] = ioBoard.GetCheckSum(b);
                //---encrypt 16 bytes
                byte[] s = AES.Encrypt(b);

                for (int i = 0; i <= s.GetUpperBound(0); i++)
                    d[i + 4] = s[i];

                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        /// <summary>
        /// Mirror of Enable with marker pair 02 02. A Hello-command reply carrying 00 00 02 02 in
        /// bytes 2 to 5 makes Parse set Enabled false.
        /// </summary>
        public override string Disable()
        {
            try
            {
                byte[] d = new byte[DataLength];
                d[0] = 0xF5;
                d[1] = (byte)Cmd.Hello;
                d[2] = 0x00;
                d[3] = 0x00;

                //---create random 16 bytes
                Random r = new Random();
                Byte[] b = new Byte[16];
                r.NextBytes(b);
                b[0] = 0x02;
                b[1] = 0x02;
                b[15] = 0x00;
                b[15] = ioBoard.GetCheckSum(b);
                //---encrypt 16 bytes
                byte[] s = AES.Encrypt(b);

                for (int i = 0; i <= s.GetUpperBound(0); i++)
                    d[i + 4] = s[i];

                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string Reset()
        {
            try
            {
                byte[] d = new byte[DataLength];
                Random r = new Random();
                // The whole frame starts as random bytes. Only the header, timestamp, checksum and
                // tail are overwritten, so every other payload byte stays random.
                r.NextBytes(d);

                d[0] = 0xF5;
                d[1] = (byte)Cmd.Reset;
                d[2] = 0x00;
                // SetTimeStamp is given IndexDataTail - 5 as its position. It runs before the
                // checksum is computed, so whatever it writes is part of the checksum input.
                SetTimeStamp(ref d, IndexDataTail - 5);
                // Both tail bytes hold random values at this point. They are zeroed before
                // GetCheckSum reads d, matching the frames built from a fresh zeroed array.
                d[IndexDataTail] = 0x00;
                d[IndexDataTail - 1] = 0x00;
                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        /// <summary>
        /// Sends only the header, with an all-zero payload. Its command byte 0x01 equals Enable's,
        /// and Parse handles the 0x81 reply in the component case.
        /// </summary>
        public string CheckComponent()
        {
            try
            {
                byte[] d = new byte[DataLength];
                d[0] = 0xF5;
                d[1] = (byte)Cmd.CheckComponent;

                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string SetComponent(List<ioComponent.Flag> ComponentList = null, bool On = true)
        {
            try
            {
                byte[] d = new byte[DataLength];
                d[0] = 0xF5;
                // On selects TurnOnComponent and off selects TurnOffComponent. Parse decodes both
                // replies in the component case, but neither can raise an error report there.
                d[1] = (byte)Cmd.TurnOnComponent;
                if (!On)
                    d[1] = (byte)Cmd.TurnOffComponent;

                // Flags are combined into an int. Each flag passes through ushort first, so mask
                // never exceeds 0xFFFF.
                int mask = 0;

                if (ComponentList == null)
                {
                    // A null list means a single ALL_LOW flag.
                    ComponentList = new List<ioComponent.Flag> { ioComponent.Flag.ALL_LOW };
                }
                foreach (ioComponent.Flag comp in ComponentList)
                {
                    mask |= (ushort)comp;
                }

                // GetBytes(int) yields 4 bytes in machine byte order, written to d[2] through
                // d[5]. For example, flags 0x0001 and 0x0004 give mask 0x0005, which is bytes 05
                // 00 00 00 on a little-endian machine.
                Byte[] b = BitConverter.GetBytes(mask);
                Array.Copy(b, 0, d, 2, b.Length);

                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), ComponentList, On);
                return ex.Message;
            }
        }

        public string SetTime(DateTime now)
        {
            try
            {
                byte[] d = new byte[DataLength];
                d[0] = 0xF5;
                d[1] = (byte)Cmd.AccessTime;
                // d[2] = 0 marks a set request, and Parse tags the matching reply SetTime. The
                // clock fields start at d[4].
                d[2] = 0x00;
                d[3] = 0x00;
                d[4] = (byte)now.Second;
                d[5] = (byte)now.Minute;
                d[6] = (byte)now.Hour;
                d[7] = (byte)now.Day;
                d[8] = (byte)now.Month;
                // The year is sent as an offset from 2000 in one byte, so a year of 2000 + n is
                // sent as n.
                d[9] = (byte)(now.Year - 2000);
                byte dow = (byte)now.DayOfWeek;
                // .NET numbers Sunday 0, so it is sent as 7 and weekdays run Monday 1 to Sunday 7.
                if (dow == 0)
                    dow = 7;
                d[10] = dow;
                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), now);
                return ex.Message;
            }
        }

        public string GetTime()
        {
            try
            {
                byte[] d = new byte[DataLength];
                Random r = new Random();
                r.NextBytes(d);
                d[0] = 0xF5;
                d[1] = (byte)Cmd.AccessTime;
                // Subcommand 1 requests the board clock, using the same random fill and tail
                // zeroing as Reset. Parse compares the GetTime reply with DataSendTime and
                // DataReceiveTime.
                d[2] = 0x01;
                d[IndexDataTail] = 0x00;
                d[IndexDataTail - 1] = 0x00;
                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string BlinkHopperRelay()
        {
            try
            {
                byte[] d = new byte[DataLength];
                d[0] = 0xF5;
                // Header-only frame with a zero payload. Parse has no case for its reply code
                // 0x8E, so that reply stays UnknownAction.
                d[1] = (byte)Cmd.BlinkHopperRelay;
                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;
                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string ConfirmError()
        {
            try
            {
                byte[] d = new byte[DataLength];
                Random r = new Random();
                r.NextBytes(d);
                d[0] = 0xF5;
                // Uses Reset's command byte with 02 in d[2], where Reset sends 00. Like Reset, the
                // frame is random-filled with the tail zeroed before the checksum.
                d[1] = (byte)Cmd.Reset;
                d[2] = 0x02;
                d[IndexDataTail] = 0x00;
                d[IndexDataTail - 1] = 0x00;
                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;

                return SendCmd(d);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes directly instead of going through SendCmd, so it neither logs the frame nor
        /// updates DataSendTime. It is called both from Parse and from the timer callback.
        /// </summary>
        public void Ping()
        {
            try
            {
                byte[] d = new byte[DataLength];
                d[0] = 0xF5;
                d[1] = (byte)Cmd.Ping;
                d[2] = 0x01;
                d[IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IndexDataTail] = 0xFA;
                lock (Port) Port.Write(d, 0, d.Length);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// A reply's command byte is the request's command plus 0x80. Any exception is logged and
        /// the reply built up to that point is returned, with success false.
        /// </summary>
        public override JsonReply Parse(byte[] dataInput)
        {
            // Starts as a success with UnknownAction. A reply whose command matches no case comes
            // back with only these defaults.
            JsonReply jsonReply = new JsonReply();
            jsonReply.success = true;
            jsonReply.action = ioAction.MCU.UnknownAction;

            try
            {
                // Examples: a reply byte of 0x88 gives 0x08, which is Ping. 0x81 gives 0x01, which
                // the switch matches through the CheckComponent label. A byte below 0x80 wraps, so
                // 0x05 gives 0x85 and matches no case.
                Cmd cmd = (Cmd)(byte)(dataInput[1] - 0x80);
                switch (cmd)
                {
                    case Cmd.Hello:
                        // A Hello-command reply is the handshake answer only right after Hello().
                        // Otherwise bytes 2 to 5 identify which encrypted command it answers.
                        if (isHello)
                        {
                            isHello = false;

                            Product = (ProductType)dataInput[4];
                            Version = dataInput[5];
                            // The major number is the top 3 bits and the minor number is the low 5
                            // bits, printed with two digits. For example, 0x45 = 0b01000101 gives
                            // 2 and 05, so "2.05".
                            base.Version = (dataInput[5] >> 5).ToString() + ".";
                            base.Version += (dataInput[5] & 0b00011111).ToString("D2");

                            jsonReply.action = ioAction.MCU.Hello;
                            jsonReply.data.Add("product", Product.ToString());
                            jsonReply.data.Add("version", base.Version);

                            // Rebuilt from empty on each handshake as bytes 8 to 19, written as 24
                            // uppercase hex characters with no separators.
                            SerialNumber = "";
                            for (int i = 8; i < 8 + 12; i++)
                                SerialNumber += dataInput[i].ToString("X2");
                            jsonReply.data.Add("serial_number", SerialNumber);
                        }
                        else if (dataInput[2] == 0x00 && dataInput[3] == 0x00 && dataInput[4] == 0x01 && dataInput[5] == 0x01)
                        {
                            jsonReply.action = ioAction.MCU.Enable;
                            Enabled = true;
                        }
                        else if (dataInput[2] == 0x00 && dataInput[3] == 0x00 && dataInput[4] == 0x02 && dataInput[5] == 0x02)
                        {
                            jsonReply.action = ioAction.MCU.Disable;
                            Enabled = false;
                        }
                        else if (dataInput[2] != 0x00 && dataInput[3] == 0x00 && dataInput[4] == 0x03 && dataInput[5] == 0x03)
                        {
                            // A reply with 03 03 in bytes 4 and 5 and a nonzero byte 2 is a Reset
                            // answer, and byte 2 is reported as iv_index.
                            jsonReply.action = ioAction.MCU.Reset;
                            jsonReply.data.Add("iv_index", dataInput[2].ToString());
                        }
                        break;
                    case Cmd.CheckComponent:
                    case Cmd.TurnOnComponent:
                    case Cmd.TurnOffComponent:
                    case Cmd.TriggerComponent:
                        // All four component commands answer with the same layout: a 16-bit
                        // component mask at bytes 2 and 3, read in machine byte order, and an
                        // error byte at 4.
                        jsonReply.action = ioAction.MCU.CheckComponent;

                        ioComponent.Flag component = (ioComponent.Flag)BitConverter.ToUInt16(dataInput, 2);

                        foreach (ioComponent.Flag flags in Enum.GetValues(typeof(ioComponent.Flag)))
                        {
                            string flagName = flags.ToString().ToLower();
                            // Each defined flag is reported under its lowercase name as "True" or
                            // "False".
                            jsonReply.data.Add(flagName, component.HasFlag(flags).ToString());
                        }

                        ErrorCode errorCode = (ErrorCode)dataInput[4];
                        jsonReply.data.Add("error_code", errorCode.ToString());

                        // An error report comes only from a CheckComponent or TriggerComponent
                        // reply with a nonzero error byte that lacks MANUAL_ALARM.
                        if (errorCode != ErrorCode.NONE && cmd != Cmd.TurnOnComponent && cmd != Cmd.TurnOffComponent && !errorCode.HasFlag(ErrorCode.MANUAL_ALARM))
                        {
                            jsonReply.action = ioAction.MCU.ErrorReport;
                            // Lists every ErrorCode name. "none" always reads True, because
                            // HasFlag with a zero value tests no bits.
                            foreach (ErrorCode errors in Enum.GetValues(typeof(ErrorCode)))
                            {
                                string errorName = errors.ToString().ToLower();
                                jsonReply.data.Add(errorName, errorCode.HasFlag(errors).ToString());
                            }

                            // The raw reply is logged only on this error path.
                            Log.Write(BitConverter.ToString(dataInput), ToString());

                            if (TokenOUT != null)//token leak detect disable token pulse
                                TokenOUT.Enabled &= !errorCode.HasFlag(ErrorCode.HOPPER_SENSOR);
                        }

                        // TokenIN follows the TOKEN_IN_ENABLE bit on every component reply,
                        // whether or not an error is reported.
                        if (TokenIN != null)
                            TokenIN.Enabled = component.HasFlag(ioComponent.Flag.TOKEN_IN_ENABLE);

                        if (TokenOUT != null)
                        {
                            // From ATM2_0 upward, this overwrites TokenOUT.Enabled on every
                            // component reply and can switch it back on, which overrides the &=
                            // above. Below that, and before any handshake while Version is 0, only
                            // the error path changes it.
                            if (Version >= ATM2_0)
                                TokenOUT.Enabled = !errorCode.HasFlag(ErrorCode.HOPPER_SENSOR);
                        }
                        break;
                    case Cmd.AccessTime:
                        // Bytes 3 to 10 carry the board clock: a sub-second count, second, minute,
                        // hour, date, month, year offset from 2000, and weekday.
                        jsonReply.data.Add("milli_second", dataInput[3].ToString());
                        jsonReply.data.Add("second", dataInput[4].ToString());
                        jsonReply.data.Add("minute", dataInput[5].ToString());
                        jsonReply.data.Add("hour", dataInput[6].ToString());
                        jsonReply.data.Add("date", dataInput[7].ToString());
                        jsonReply.data.Add("month", dataInput[8].ToString());
                        jsonReply.data.Add("year", dataInput[9].ToString());
                        jsonReply.data.Add("day", dataInput[10].ToString());

                        // Byte 2 echoes the subcommand. Any value other than 0 or 1 leaves
                        // UnknownAction, with the clock fields already added.
                        if (dataInput[2] == 0)
                            jsonReply.action = ioAction.MCU.SetTime;
                        else if (dataInput[2] == 1)
                        {
                            jsonReply.action = ioAction.MCU.GetTime;
                            // Only a GetTime reply carries bytes 11 to 15. set_year adds 2000
                            // here, while year stays raw.
                            jsonReply.data.Add("set_minute", dataInput[11].ToString());
                            jsonReply.data.Add("set_hour", dataInput[12].ToString());
                            jsonReply.data.Add("set_date", dataInput[13].ToString());
                            jsonReply.data.Add("set_month", dataInput[14].ToString());
                            jsonReply.data.Add("set_year", (dataInput[15] + 2000).ToString());

                            try
                            {
                                // The sub-second byte is scaled by 4 into milliseconds, so raw 100
                                // gives 400 ms. A raw value above 249 exceeds 999 ms and, like any
                                // invalid date, throws into the inner catch, which only logs; the
                                // gap fields are then absent.
                                DateTime mcuDT = new DateTime(
                                    int.Parse(jsonReply.data["year"]) + 2000,
                                    int.Parse(jsonReply.data["month"]),
                                    int.Parse(jsonReply.data["date"]),
                                    int.Parse(jsonReply.data["hour"]),
                                    int.Parse(jsonReply.data["minute"]),
                                    int.Parse(jsonReply.data["second"]),
                                    int.Parse(jsonReply.data["milli_second"]) * 4
                                    );

                                TimeSpan delta = DataSendTime - mcuDT;

                                jsonReply.data.Add("time_gap_send", delta.TotalSeconds.ToString("F3"));
                                delta = DataReceiveTime - mcuDT;
                                jsonReply.data.Add("time_gap_receive", delta.TotalSeconds.ToString("F3"));

                                // Only the receive gap is checked, and only when the PC is ahead.
                                // For example, receiving at 12:00:00.600 PC time against a board
                                // time of 12:00:00.200 gives 400 ms and is logged; a board clock
                                // that is ahead is never logged.
                                if (delta.TotalMilliseconds > 250)
                                {
                                    string s = $"PC Time - MCU Time = {delta.TotalMilliseconds.ToString()} msec";
                                    Log.Write(s, "TimeMCU");
                                }

                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex.Message, ToString());
                            }
                        }
                        break;
                    case Cmd.Ping:
                        jsonReply.action = ioAction.MCU.Ping;
                        // Every Ping reply is answered at once. The timer is created only on the
                        // first reply, and nothing in this class stops it.
                        Ping();
                        if (PingTimer == null)
                        {
                            PingTimer = new System.Timers.Timer(2500);
                            PingTimer.Elapsed += new ElapsedEventHandler(PingTimer_Elapsed);
                            PingTimer.Start();
                        }
                        break;
                }
                return jsonReply;
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                jsonReply.success = false;
                return jsonReply;
            }
        }

        private void PingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Ping leaves DataSendTime alone, so once SendCmd has been idle for more than 2.5
                // s, every tick sends a Ping. Any SendCmd call postpones the next one.
                if ((DateTime.Now - DataSendTime).TotalSeconds > 2.5)
                {
                    Ping();
                }
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
            }
        }
    }
}
