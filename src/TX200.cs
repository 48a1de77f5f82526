/*
 * Drives a card reader on an ioBoard serial port: it builds fixed-size command packets for
 * settings and data writes, and decodes the reader's packets into a JsonReply. Outgoing packets
 * share one layout: a 0xF5 head, the device ID, a Card command byte, a payload, a four-byte
 * timestamp ending just before the checksum, the checksum, and a 0xFA tail at IO.IndexDataTail.
 * Enable and Disable are Set calls with fixed Setting masks, and Parse keeps the Enabled property
 * in step with what the reader reports. The send methods read IO, so it must be assigned first;
 * otherwise the call fails and returns the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace io.api
{
    /// TX200 讀卡機
    public class TX200 : CardReader
    {
        /// <summary>
        /// 建構函式
        /// </summary>
        public TX200()
        {
            // ID is written into byte 1 of every outgoing packet.
            ID = DeviceID.CARD_READER;

            //板上型號
            Part = PartType.TX200;

            //目前非36，因為第 37~64 BYTE 為 DataReadBuf 
            DataLengthExtend = 64;
        }

        /// <summary>
        /// 啟用
        /// </summary>
        /// <returns></returns>
        public override string Enable()
        {
            // Enabled, LED, NFC and QR; the buzzer stays off.
            return Set((byte)Setting.EnableALL);
        }

        /// <summary>
        /// 停用
        /// </summary>
        /// <returns></returns>
        public override string Disable()
        {
            // DisableALL is zero, so every feature bit, Enabled included, is cleared.
            return Set((byte)Setting.DisableALL);
        }

        /// <summary>
        /// 設定
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public override string Set(byte setting)
        {
            // Packet length and tail position both come from IO, so this method and WriteData
            // follow whatever layout that board object defines.
            try
            {
                //封包
                byte[] packet = new byte[IO.DataLength];

                packet[0] = 0xF5;
                packet[1] = (byte)ID;
                // The command byte reuses Card.Setting, the same code Parse recognises when the
                // reader reports its current settings.
                packet[2] = (byte)Card.Setting;
                // The mask goes out unchecked. For example, Enabled plus LED is 0x40 | 0x20 =
                // 0x60.
                packet[3] = setting;

                //stamp
                SetTimeStamp(ref packet, IO.IndexDataTail - 5);

                //check sum
                packet[IO.IndexDataTail - 1] = ioBoard.GetCheckSum(packet);

                //packet tail
                packet[IO.IndexDataTail] = 0xFA;

                //write
                lock (IO.Port) IO.Port.Write(packet, 0, packet.Length);

                // The timestamp is filled before the checksum, so the checksum covers it. The
                // returned text is the dash-separated hex of the sent packet, and callers can tell
                // success from failure only by its content.
                string str = BitConverter.ToString(packet);

                Log.Write(str);

                return str;
            }
            catch (Exception ex)
            {
                // On failure, such as IO being unset, the exception is logged with the setting
                // value, and its message is returned in place of the hex string.
                CatchException(ex, System.Reflection.MethodInfo.GetCurrentMethod(), setting);
                return ex.Message;
            }
        }

        /// <summary>
        /// 寫入資料
        /// 04 卡機會更新狀態與執行封包

        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public override string WriteData(byte[] data)
        {
            try
            {
                //封包
                byte[] packet = new byte[IO.DataLength];

                packet[0] = 0xF5;
                packet[1] = (byte)ID;
                packet[2] = (byte)Card.WriteData;

                // Payload bytes start at index 3, and copying stops after index IO.IndexDataTail -
                // 5, which the timestamp then overwrites, so no data byte reaches the checksum or
                // tail. For instance, with IndexDataTail 63 up to 56 bytes land at 3..58, and byte
                // 58 is then replaced.
                for (int i = 0; i < data.Length; i++)
                {
                    packet[3 + i] = data[i];

                    if (3 + i >= IO.IndexDataTail - 5)
                    {
                        break;
                    }
                }

                //stamp
                SetTimeStamp(ref packet, IO.IndexDataTail - 5);

                //check sum
                packet[IO.IndexDataTail - 1] = ioBoard.GetCheckSum(packet);

                //packet tail
                packet[IO.IndexDataTail] = 0xFA;

                //write
                lock (IO.Port) IO.Port.Write(packet, 0, packet.Length);

                string str = BitConverter.ToString(packet);

                Log.Write(str);

                return str;
            }
            catch (Exception ex)
            {
                // A null data array fails on data.Length and is logged as a null parameter.
                CatchException(ex, System.Reflection.MethodInfo.GetCurrentMethod(), data);
                return ex.Message;
            }
        }

        /// <summary>
        /// 解析封包
        /// </summary>
        /// <param name="dataInput"></param>
        /// <returns></returns>
        public override JsonReply Parse(byte[] dataInput)
        {
            //回傳結構
            JsonReply json = new JsonReply();

            //通訊有進來，回覆連線中
            json.success = true;
            // success is true for any packet that reaches here, even one that fails to decode.
            // action stays UnknownAction unless a case below sets it, as with an unlisted command
            // byte or a short QR packet.
            json.action = ioAction.CardReader.UnknownAction;

            try
            {
                //卡機執行的動作
                Card doWhat = (Card)dataInput[2];

                //卡號
                List<byte> cardID = new List<byte>();

                //卡片型號
                List<byte> cardSN = new List<byte>();

                // dataInput[2] is the command byte. In the card cases, a packet shorter than 15
                // bytes throws IndexOutOfRangeException; the catch absorbs it and leaves any
                // action already set.
                switch (doWhat)
                {
                    //M1 卡片寫入成功
                    case Card.WriteSuccess:

                    //M1 卡片解析
                    case Card.M1:

                    //M1 卡 Mifare的密碼`
                    case Card.M1_InvalidKey:

                        //資訊紀錄
                        Enabled = true;

                        //區分UID讀入成功 或 唯一讀入成功
                        if (doWhat == Card.M1)
                        {
                            // The three cases share this block and differ only in the action. Each
                            // sets Enabled, because a card event means the reader is active, and
                            // each reads the card ID from bytes 3..6 and the serial from bytes
                            // 7..14.
                            json.action = ioAction.CardReader.ReadM1Card;
                        }
                        else if (doWhat == Card.M1_InvalidKey)
                        {
                            json.action = ioAction.CardReader.ReadM1Card_InvalidKey;
                        }
                        else if (doWhat == Card.WriteSuccess)
                        {
                            json.action = ioAction.CardReader.WriteSuccess;
                        }

                        //資料 第3~6 bytes
                        cardID.Add(dataInput[3]);
                        cardID.Add(dataInput[4]);
                        cardID.Add(dataInput[5]);
                        cardID.Add(dataInput[6]);

                        //資料 第7~14 bytes
                        cardSN.Add(dataInput[7]);
                        cardSN.Add(dataInput[8]);
                        cardSN.Add(dataInput[9]);
                        cardSN.Add(dataInput[10]);
                        cardSN.Add(dataInput[11]);
                        cardSN.Add(dataInput[12]);
                        cardSN.Add(dataInput[13]);
                        cardSN.Add(dataInput[14]);

                        break;

                    //QR Code
                    case Card.QR:
                        // A QR result counts only when the packet is exactly 64 bytes; otherwise
                        // action stays UnknownAction, yet card_type and the data fields below are
                        // still filled.
                        if (dataInput.Length == 64)
                        {
                            //資訊紀錄
                            Enabled = true;

                            json.action = ioAction.CardReader.ReadQrCode;
                        }
                        break;

                    //寫入模式錯誤
                    case Card.WriteFailed:

                        //錯誤訊息
                        json.action = ioAction.CardReader.WriteFailed;

                        // Byte 3 is a bit mask, so several errors can be reported at once.
                        Error error = (Error)dataInput[3];

                        foreach (Error value in Enum.GetValues(typeof(Error)))
                        {
                            if (value == Error.NONE)
                            {
                                continue;
                            }

                            // Every error except NONE yields a key, so the reply lists all six
                            // flags. For example, byte 0x06 gives no_open and id_different True
                            // and the other four False.
                            string key = value.ToString().ToLower();

                            bool alert = error.HasFlag(value);

                            json.data.Add(key, alert.ToString());
                        }

                        break;

                    //讀卡機設定
                    case Card.Setting:

                        //設定回傳
                        json.action = ioAction.CardReader.Setting;

                        //設定值
                        Setting s = (Setting)dataInput[3];

                        //檢測
                        bool enabled = false;
                        bool qrCode = false;
                        bool m1card = false;
                        bool ledw = false;

                        // The Buzzer bit is not reported. Enabled is cleared on the else branch
                        // and then set again from enabled below, so both paths end with the
                        // property equal to the reported bit. For example, a mask of 0x28 reports
                        // enabled False, qr_code False, m1_card True and led_white True.
                        if (s.HasFlag(Setting.Enabled)) enabled = true; else Enabled = false;
                        if (s.HasFlag(Setting.QR)) qrCode = true;
                        if (s.HasFlag(Setting.NFC)) m1card = true;
                        if (s.HasFlag(Setting.LED)) ledw = true;

                        //json
                        json.data.Add("enabled", enabled.ToString());
                        json.data.Add("qr_code", qrCode.ToString());
                        json.data.Add("m1_card", m1card.ToString());
                        json.data.Add("led_white", ledw.ToString());

                        //程式用
                        Enabled = enabled;

                        break;
                }

                //讀取到卡片
                if (doWhat == Card.M1 || doWhat == Card.M1_InvalidKey || doWhat == Card.QR)
                {
                    //Type
                    json.data.Add("card_type", ((byte)doWhat).ToString());
                }
                
                //M1 卡資訊
                if (doWhat == Card.M1 || doWhat == Card.M1_InvalidKey || doWhat == Card.WriteSuccess || doWhat == Card.QR)
                {
                    //取得資料區
                    List<byte> lst_data = new List<byte>(dataInput);

                    // Each RemoveAt drops the current last element, so these six calls strip the
                    // six trailing bytes of the packet.
                    lst_data.RemoveAt(dataInput.Length - 1);
                    lst_data.RemoveAt(dataInput.Length - 2);
                    lst_data.RemoveAt(dataInput.Length - 3);
                    lst_data.RemoveAt(dataInput.Length - 4);
                    lst_data.RemoveAt(dataInput.Length - 5);
                    lst_data.RemoveAt(dataInput.Length - 6);

                    // Only the four card ID bytes are removed here, so the eight serial bytes stay
                    // and lead the data area. For QR, cardID is empty and nothing is removed.
                    for (int i = 0; i < cardID.Count; i++)
                    {
                        lst_data.RemoveAt(3);
                    }

                    // Removing from the highest index down keeps the lower indices valid while the
                    // three header bytes go. A 64-byte M1 packet ends with 64 - 6 - 4 - 3 = 51
                    // bytes.
                    lst_data.RemoveAt(2);
                    lst_data.RemoveAt(1);
                    lst_data.RemoveAt(0);

                    byte[] data = lst_data.ToArray();

                    string dataHex = BitConverter.ToString(data);

                    // Trailing zero bytes are trimmed from the hex text only: 41-42-00-00 becomes
                    // 41-42, then 4142 once the dashes go. The length check stops at one byte, so
                    // an all-zero area leaves 00.
                    while (dataHex.Length > 3 && dataHex.Substring(dataHex.Length - 3) == "-00")
                    {
                        dataHex = dataHex.Remove(dataHex.Length - 3);
                    }

                    dataHex = dataHex.Replace("-", "");

                    // Both text forms drop NUL characters from either end, and bytes that are not
                    // valid text decode to replacement characters rather than failing.
                    string dataAscii = Encoding.ASCII.GetString(data).Trim('\0');
                    string dataUtf8 = Encoding.UTF8.GetString(data).Trim('\0');

                    //完整資訊
                    json.data.Add("card_id", BitConverter.ToString(cardID.ToArray()));
                    json.data.Add("card_sn", BitConverter.ToString(cardSN.ToArray()));
                    // read_data keeps the untrimmed bytes, trailing zeros included.
                    json.data.Add("read_data", BitConverter.ToString(data));
                    json.data.Add("hex", dataHex);
                    json.data.Add("ascii", dataAscii);
                    json.data.Add("utf8", dataUtf8);
                }

                //取得時戳
                JsonReply.GetTimeStamp(ref json, dataInput);

            }
            catch (Exception ex)
            {
                // Any failure is logged, and the partly filled reply is still returned with
                // success true.
                CatchException(ex, System.Reflection.MethodInfo.GetCurrentMethod());
            }

            return json;
        }

        /// <summary>
        /// 動作類型 1 byte
        /// 04 會回傳以下封包
        /// </summary>
        public enum Card : byte
        {
            /// <summary>
            /// 寫入成功
            /// </summary>
            WriteSuccess = 0,

            /// <summary>
            /// 讀取到卡片 M1
            /// </summary>
            M1,

            /// <summary>
            /// 讀取到卡片 QR code
            /// </summary>
            QR,

            /// <summary>
            /// 讀取到卡片 M1 卡密碼錯誤 使用唯一辨識碼取代
            /// </summary>
            M1_InvalidKey,

            /// <summary>
            /// 寫入卡片失敗
            /// </summary>
            WriteFailed,

            /// <summary>
            /// 寫入資料
            /// </summary>
            WriteData,

            /// <summary>
            /// 設定
            /// </summary>
            Setting
        }

        /// <summary>
        /// 錯誤資訊
        /// </summary>
        enum Error : byte
        {
            /// <summary>
            /// 無錯誤
            /// </summary>
            NONE = 0b00000000,

            /// <summary>
            /// 寫入no echo
            /// </summary>
            NO_ECHO = 0b00000001,

            /// <summary>
            /// 寫入時未找到卡片
            /// </summary>
            NO_OPEN = 0b00000010,

            /// <summary>
            /// 寫入卡ID錯誤
            /// </summary>
            ID_DIFFERENT = 0b00000100,

            /// <summary>
            /// 寫入卡SN錯誤
            /// </summary>
            SN_DIFFERENT = 0b00001000,

            /// <summary>
            /// 寫入錯誤
            /// </summary>
            WRITE_ERROR = 0b00010000,

            /// <summary>
            /// 寫入後確認：資料與所寫不同
            /// </summary>
            WRITE_CHECK_FAILED = 0b00100000
        }

        /// <summary>
        /// 設定
        /// </summary>
        public enum Setting : byte
        {
            /// <summary>
            /// 關閉全部
            /// </summary>
            DisableALL = 0b00000000,

            /// <summary>
            /// QR Code
            /// </summary>
            QR = 0b00000001,

            /// <summary>
            /// NFC 渦輪感測
            /// </summary>
            NFC = 0b00001000,

            /// <summary>
            /// 蜂鳴器
            /// </summary>
            Buzzer = 0b00010000,

            /// <summary>
            /// LED 白燈
            /// </summary>
            LED = 0b00100000,

            /// <summary>
            /// 啟用
            /// </summary>
            Enabled = 0b01000000,

            /// <summary>
            /// 啟用全部
            /// </summary>
            EnableALL = 0b01101001
        }
    }
}
