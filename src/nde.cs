/*
 * Drives a note dispenser reached through the IO board. Each command builds a 10-byte packet:
 * Lead, the two IctID characters, a command letter, four ASCII data bytes, a byte-sum checksum,
 * and End. SendData wraps the packet at index 2 of an IO board frame with a timestamp, a board
 * checksum and 0xFA, then writes it to IO.Port under a lock. Parse takes the 10 bytes at index 2
 * of an incoming frame, checks Ack, Nck, framing and checksum, then decodes status, error and
 * dispense replies. With AutoCheck on, each dispense reply triggers a status request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace io.api
{
    public class NDE : NoteOut
    {
        /// <summary>
        /// Host commands are uppercase letters, and replies are the matching lowercase letters;
        /// ErrorReply 'E' is the exception. Lead, End, Ack and Nck are framing and handshake bytes.
        /// </summary>
        public enum Cmd : byte
        {
            Lead = 0x02,
            End = 0x03,
            Ack = 0x06,
            Nck = 0x0A,
            //from host
            DispenseNotes = (byte)'B',
            CheckNumber = (byte)'C',
            ClearStatus = (byte)'I',
            DisableSwitch = (byte)'K',
            CheckStatus = (byte)'S',
            //from dispenser
            DispenseNotesReply = (byte)'b',
            ClearNumberReply = (byte)'i',
            DisableSwitchReply = (byte)'k',
            CheckStatusReply = (byte)'s',
            CheckNumberReply = (byte)'c',
            ErrorReply = (byte)'E',
        }

        /// <summary>
        /// IctDataFormat uses only the first two characters. A shorter id makes Substring throw
        /// inside the calling command's try block.
        /// </summary>
        private string IctID { get; set; }
        public string Status { get; protected set; }
        public bool AutoCheck { get; private set; } = false;

        private System.Text.Encoding ASCII = System.Text.Encoding.ASCII;

        public NDE(string ictID = "00")
        {
            ID = DeviceID.NDE_L70;
            Part = PartType.NDE;
            IctID = ictID;
        }

        /// <summary>
        /// Sum of all bytes modulo 256. For example, CheckStatus with id "00" packs 02 30 30 53 30
        /// 30 30 30, whose sum 0x175 truncates to 0x75. An empty array gives 0, and a null one
        /// throws into the catch, which also returns 0.
        /// </summary>
        public static byte CheckSum(byte[] array)
        {
            try
            {
                return array.Aggregate((byte)0x00, (byte current, byte b) => (byte)(current + b));
            }
            catch (Exception ex)
            {
                new Device().CatchException(ex, MethodInfo.GetCurrentMethod(), array);
                return 0x00;
            }
        }

        private byte[] IctDataFormat(byte ictByte3, byte ictByte4, byte ictByte5, byte ictByte6, byte ictByte7)
        {
            byte[] ictData = new byte[10];
            ictData[0] = (byte)Cmd.Lead;
            ictData[1] = ASCII.GetBytes(IctID.Substring(0, 1))[0];
            ictData[2] = ASCII.GetBytes(IctID.Substring(1, 1))[0];
            ictData[3] = ictByte3;
            ictData[4] = ictByte4;
            ictData[5] = ictByte5;
            ictData[6] = ictByte6;
            ictData[7] = ictByte7;
            // Bytes 8 and 9 are still zero here, so the checksum equals the sum of bytes 0 to 7.
            // That is the same range Parse checks through ictBuff.
            ictData[8] = CheckSum(ictData);
            ictData[9] = (byte)Cmd.End;

            return ictData;
        }

        private string SendData(byte[] ictData)
        {
            try
            {
                // Board frame: 0xF5, this device's ID byte, the packet at indices 2 to 11, then
                // the timestamp, checksum and 0xFA near the tail. Its sizes come from IO, not from
                // this class.
                byte[] d = new byte[IO.DataLength];
                d[0] = 0xF5;
                d[1] = (byte)ID;
                Array.Copy(ictData, 0, d, 2, ictData.Length);
                SetTimeStamp(ref d, IO.IndexDataTail - 5);
                d[IO.IndexDataTail - 1] = ioBoard.GetCheckSum(d);
                d[IO.IndexDataTail] = 0xFA;

                // Locking IO.Port keeps this write from interleaving with other writes that lock
                // the same port object.
                lock (IO.Port) IO.Port.Write(d, 0, d.Length);
                string s = BitConverter.ToString(d);
                Log.Write(s);

                return s;
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), ictData);
                return ex.Message;
            }
        }

        public string CheckStatus()
        {
            try
            {
                // The status reply is decoded in the CheckStatusReply case, which also updates
                // Enabled.
                byte ictByte3 = (byte)Cmd.CheckStatus;
                byte ictByte4 = ASCII.GetBytes("0")[0];
                byte ictByte5 = ASCII.GetBytes("0")[0];
                byte ictByte6 = ASCII.GetBytes("0")[0];
                byte ictByte7 = ASCII.GetBytes("0")[0];
                byte[] ictData = IctDataFormat(ictByte3, ictByte4, ictByte5, ictByte6, ictByte7);

                return SendData(ictData);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string ClearCount()
        {
            try
            {
                // ClearCount, ClearError and ClearErrorAndCount all send 'I' and differ only in
                // the last data digit: '1', '2' and '3'.
                byte ictByte3 = (byte)Cmd.ClearStatus;
                byte ictByte4 = ASCII.GetBytes("0")[0];
                byte ictByte5 = ASCII.GetBytes("0")[0];
                byte ictByte6 = ASCII.GetBytes("0")[0];
                byte ictByte7 = ASCII.GetBytes("1")[0];
                byte[] ictData = IctDataFormat(ictByte3, ictByte4, ictByte5, ictByte6, ictByte7);

                return SendData(ictData);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string ClearError()
        {
            try
            {
                byte ictByte3 = (byte)Cmd.ClearStatus;
                byte ictByte4 = ASCII.GetBytes("0")[0];
                byte ictByte5 = ASCII.GetBytes("0")[0];
                byte ictByte6 = ASCII.GetBytes("0")[0];
                byte ictByte7 = ASCII.GetBytes("2")[0];
                byte[] ictData = IctDataFormat(ictByte3, ictByte4, ictByte5, ictByte6, ictByte7);

                return SendData(ictData);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string ClearErrorAndCount()
        {
            try
            {
                byte ictByte3 = (byte)Cmd.ClearStatus;
                byte ictByte4 = ASCII.GetBytes("0")[0];
                byte ictByte5 = ASCII.GetBytes("0")[0];
                byte ictByte6 = ASCII.GetBytes("0")[0];
                byte ictByte7 = ASCII.GetBytes("3")[0];
                byte[] ictData = IctDataFormat(ictByte3, ictByte4, ictByte5, ictByte6, ictByte7);

                return SendData(ictData);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod());
                return ex.Message;
            }
        }

        public string DispenseNote(UInt16 value)
        {
            try
            {
                // Zero returns a message without sending anything.
                if (value == 0)
                    return "NDE Dispense Zero";

                // The count goes out as three ASCII decimal digits after a fixed '0'. For example,
                // 7 becomes "007" and 250 stays "250", while thousands are dropped, so 1234 is
                // sent as "234".
                string vHigh = ((value / 100) % 10).ToString();
                string vMid = ((value / 10) % 10).ToString();
                string vLow = ((value / 1) % 10).ToString();

                byte ictByte3 = (byte)Cmd.DispenseNotes;
                byte ictByte4 = ASCII.GetBytes("0")[0];
                byte ictByte5 = ASCII.GetBytes(vHigh)[0];
                byte ictByte6 = ASCII.GetBytes(vMid)[0];
                byte ictByte7 = ASCII.GetBytes(vLow)[0];
                byte[] ictData = IctDataFormat(ictByte3, ictByte4, ictByte5, ictByte6, ictByte7);

                return SendData(ictData);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), value);
                return ex.Message;
            }
        }

        public bool SetAutoCheck(bool OnOff)
        {
            // Parse reads this after every dispense reply.
            AutoCheck = OnOff;
            return AutoCheck;
        }

        private string GetErrorMsg(string code)
        {
            string s;
            // Maps the single ASCII code character from a status or error reply. Matching is exact
            // and case-sensitive, and any character without a case returns "Not Defined code."
            switch (code)
            {
                case "0":
                    s = "Normal";
                    break;
                case "1":
                    s = "no bills during being dispensed by host commend.";
                    break;
                case "2":
                    s = "Jam";
                    break;
                case "3":
                    s = "Chain";
                    break;
                case "4":
                    s = "Half";
                    break;
                case "5":
                    s = "Short";
                    break;
                case "6":
                    s = "no bills during being dispensed by start button.";
                    break;
                case "7":
                    s = "Double";
                    break;
                case "8":
                    s = "over count 4000 pcs";
                    break;
                case "9":
                    s = "E11 -> Receiving error during commnunication test.";
                    break;
                case "A":
                    s = "E12 -> Encoder_error";
                    break;
                case "B":
                    s = "E13 -> IR_LED_L_error";
                    break;
                case "C":
                    s = "E14 ->IR_LED_R_error";
                    break;
                case "D":
                    s = "E15 -> IR_Sensor_L_error";
                    break;
                case "F":
                    s = "E16 -> IR_Sensor_R_error";
                    break;
                case "G":
                    s = "E17 -> IR_Different_error";
                    break;
                case "H":
                    s = "BillLowLevel_warning";
                    break;
                case "I":
                    s = "Low_power_error";
                    break;
                default:
                    s = "Not Defined code.";
                    break;
            }
            return s;
        }

        private byte[] GetIoSubData(byte[] dataInput, int start = 2, int length = 24)
        {
            List<byte> subData = new List<byte>();
            try
            {
                // If the range runs past the end of dataInput, the exception is logged and the
                // bytes copied so far are returned. The result can therefore be shorter than
                // length.
                for (int i = start; i < start + length; i++)
                    subData.Add(dataInput[i]);
            }
            catch (Exception ex)
            {
                CatchException(ex, MethodInfo.GetCurrentMethod(), dataInput, start, length);
            }

            return subData.ToArray();
        }

        public override JsonReply Parse(byte[] dataInput)
        {
            JsonReply jsonReply = new JsonReply();
            jsonReply.success = true;
            // Reply commands without a case, such as ClearNumberReply or CheckNumberReply, keep
            // these defaults.
            jsonReply.action = ioAction.NoteOut.UnknownAction;

            try
            {
                byte[] ictData = new byte[10];
                // Array.Copy throws when dataInput is shorter than 12 bytes, which lands in the
                // outer catch. ictBuff then takes bytes 0 to 7, the range the sender's checksum
                // covers.
                Array.Copy(dataInput, 2, ictData, 0, ictData.Length);
                byte[] ictBuff = new byte[8];
                Array.Copy(ictData, ictBuff, ictBuff.Length);

                //IO Board sub data
                byte[] subData = GetIoSubData(dataInput, 2, IO.DataLength - 8);

                string s = BitConverter.ToString(subData);
                s = s.Replace("-", " ");
                jsonReply.data.Add("io_sub_data", s);

                // Ack and Nck are tested on the first byte alone, before the Lead, End and
                // checksum checks, so those replies need no other framing.
                if (ictData[0] == (byte)Cmd.Ack)
                {
                    jsonReply.action = ioAction.NoteOut.NdeAck;

                    jsonReply.data.Add("code", "ACK");
                    jsonReply.data.Add("message", "Acknowledgment");
                }
                else if (ictData[0] == (byte)Cmd.Nck)
                {
                    jsonReply.action = ioAction.NoteOut.NdeNck;
                    jsonReply.data.Add("code", "NCK");
                    jsonReply.data.Add("message", "Negative-Acknowledgment");
                }
                else if (ictData[0] != (byte)Cmd.Lead)
                {
                    jsonReply.action = ioAction.NoteOut.NdeFormatError;
                    jsonReply.data.Add("message", "No ICT Lead Code");
                    Log.Write(BitConverter.ToString(dataInput), ToString());
                }
                else if (ictData[9] != (byte)Cmd.End)
                {
                    jsonReply.action = ioAction.NoteOut.NdeFormatError;
                    jsonReply.data.Add("message", "No ICT End Code");
                    Log.Write(BitConverter.ToString(dataInput), ToString());
                }
                else if (ictData[8] != CheckSum(ictBuff))
                {
                    // Reached when byte 8 differs from the recomputed sum of bytes 0 to 7.
                    jsonReply.action = ioAction.NoteOut.NdeFormatError;
                    jsonReply.data.Add("message", "Incorrect ICT Check Sum");
                    Log.Write(BitConverter.ToString(dataInput), ToString());
                }
                else
                {
                    // The reply command sits at byte 3, after Lead and the two id characters.
                    switch ((Cmd)ictData[3])
                    {
                        case Cmd.CheckStatusReply:// CHECK STATUS Command Reply

                            jsonReply.action = ioAction.NoteOut.CheckNdeStatus;
                            // Any status reply sets Enabled true, and only status 'e' sets it
                            // false again.
                            Enabled = true;

                            if (ictData[4] == ASCII.GetBytes("w")[0])
                                jsonReply.data.Add("status", "busy");
                            else if (ictData[4] == ASCII.GetBytes("r")[0])
                                jsonReply.data.Add("status", "ready");
                            else if (ictData[4] == ASCII.GetBytes("e")[0])
                            {
                                jsonReply.data.Add("status", "error");
                                Enabled = false;
                            }
                            else if (ictData[4] == ASCII.GetBytes("t")[0])
                                jsonReply.data.Add("status", "test mode");
                            else
                                jsonReply.data.Add("status", "not defined status");

                            // Byte 5 holds the code character, which is looked up the same way as
                            // byte 4 of an error reply.
                            string statusCode = ASCII.GetString(new byte[] { ictData[5] });
                            string statusMessage = GetErrorMsg(statusCode);
                            jsonReply.data.Add("code", statusCode);
                            jsonReply.data.Add("message", statusMessage);
                            break;
                        case Cmd.ErrorReply: // ERROR Msg reply
                            jsonReply.action = ioAction.NoteOut.NdeError;
                            string code = ASCII.GetString(new byte[] { ictData[4] });
                            string msg = GetErrorMsg(code);
                            jsonReply.data.Add("code", code);
                            jsonReply.data.Add("message", msg);
                            break;
                        case Cmd.DispenseNotesReply: // DISPENSE NOTES Command Reply
                            jsonReply.action = ioAction.NoteOut.NdeNoteOut;
                            // Bytes 5 to 7 hold the three ASCII count digits, in the positions
                            // DispenseNote filled. They are reported as text, such as "007".
                            byte[] digits = new byte[3];
                            Array.Copy(ictData, 5, digits, 0, digits.Length);
                            jsonReply.data.Add("value", ASCII.GetString(digits));
                            // The status request is sent from inside Parse, right after the
                            // dispense reply is decoded.
                            if (AutoCheck)
                                CheckStatus();
                            break;
                    }
                }

                // Runs for every reply that reaches this point, including the Ack, Nck and
                // format-error ones.
                JsonReply.GetTimeStamp(ref jsonReply, dataInput);

                return jsonReply;
            }
            catch (Exception ex)
            {
                // The reply is returned as built so far, with success left as it was set at the
                // start.
                CatchException(ex, MethodInfo.GetCurrentMethod(), dataInput);
                return jsonReply;
            }
        }
    }
}
