using Log;
using System;

namespace io.api
{
    /// 版次 XXX v1.3.0

    /// <summary>
    /// 設備基礎結構
    /// </summary>
    public class Device
    {
        /// <summary>
        /// 是否已啟用

        /// ・目的：回應版選擇使用此設備
        /// ・設置：於 Enable() 後設為 true
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// 封包分析資訊

        /// </summary>
        public ioBoard IO { get; set; }

        /// <summary>
        /// 設備 ID

        /// </summary>
        public DeviceID ID { get; protected set; }

        /// <summary>
        /// 實體類型

        /// </summary>
        public PartType Part { get; set; }

        /// <summary>
        /// 硬體類型

        /// </summary>
        public Device RootType
        {
            // Returns the instance itself, typed as Device.
            get { return this; }
        }

        /// <summary>
        /// 紀錄

        /// </summary>
        public Logger Log { get; protected set; }

        /// <summary>
        /// (輸入) 韌體升級程式碼

        /// </summary>
        public string Version { get; set; } = "";

        /// <summary>
        /// (輸入) 顯示客制化序號

        /// </summary>
        public string SerialNumber { get; protected set; } = "";

        /// <summary>
        /// 設定設備啟用
        /// </summary>
        public Device()
        {
            Enabled = false;
            ID = DeviceID.NONE;
            // Every Device builds a Logger under Log\ioBoard, and that constructor prunes the
            // folder to the newest 7 dated folders each time.
            Log = new Logger(Environment.CurrentDirectory + "\\Log\\ioBoard", 7);
        }

        /// <summary>
        /// 過渡設備，請勿使用未來會移除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Device SetDeciveID(DeviceID id)
        {
            ID = id;
            // Returns this so the call can be chained.
            return this;
        }

        /// <summary>
        /// 啟用
        /// </summary>
        /// <returns></returns>
        public virtual string Enable()
        {
            return "virtual";
        }

        /// <summary>
        /// 停用
        /// </summary>
        /// <returns></returns>
        public virtual string Disable()
        {
            return "virtual";
        }

        /// <summary>
        /// 模擬進入函式
        /// 解析封包
        /// </summary>
        /// <returns></returns>
        public virtual JsonReply Parse(byte[] dataInput)
        {
            //回傳結構
            JsonReply json = new JsonReply
            {
                action = ioAction.ParseFailed
            };

            // The base reply carries action 099 and no data.
            return json;
        }

        /// <summary>
        /// 設定時戳
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public static byte[] SetTimeStamp(ref byte[] cmd, int startIndex)
        {
            //長度不足 => 不予處理
            if (cmd.Length < 20)
            {
                // Packets under 20 bytes are returned unstamped.
                return cmd;
            }

            // Packs month (4 bits), day (5), hour (5), minute (6) and second (6), with the month
            // in the last byte. Year is not sent, and the byte casts keep only the low 8 bits. For
            // example, March 15 at 10:30:45 gives 40 EB A9 37 from startIndex.
            try
            {
                //current
                DateTime now = DateTime.Now;

                //事件

                // MM    月
                int Month = ((now.Month & 0b00001111) << 4) | ((now.Day & 0b00011111) >> 1);

                // dd    日                                                                               hh    時                          mm    分(高位)
                int day = ((now.Day & 0b00011111) << 7) | ((now.Hour & 0b00011111) << 2) | ((now.Minute & 0b00110000) >> 4);

                // mm    分(低位)                                                                         ss    秒(高位)
                int min = ((now.Minute & 0b00001111) << 4) | ((now.Second & 0b00111100) >> 2);

                // ss    秒(低位)
                int sec = ((now.Second & 0b00000011) << 6);

                //設定
                cmd[startIndex] = (byte)sec;
                cmd[startIndex + 1] = (byte)min;
                cmd[startIndex + 2] = (byte)day;
                cmd[startIndex + 3] = (byte)Month;
            }
            catch (Exception ex)
            {
                Logger log = new Logger(Environment.CurrentDirectory + "\\Log\\ioBoard", 7);

                log.Write(ex.Message, typeof(Device).FullName);

                // On failure a new 4-byte array is returned and cmd may be partly written. Callers
                // here ignore the return value.
                return new byte[4];
            }

            return cmd;
        }

        /// <summary>
        /// 寫入CatchExceptio錯誤訊息
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="method"></param>
        /// <param name="args"></param>
        public void CatchException(Exception ex, System.Reflection.MethodBase method, params object[] args)
        {
            try
            {
                string msg = "Method Name:" + method.Name;

                msg += "\r\nParameters:";

                for (int i = 0; i < args.Length; i++)
                {
                    // Arguments are matched to parameters by position. More args than parameters
                    // makes GetParameters()[i] throw, and the catch below then logs only that
                    // message.
                    if(method.GetParameters()[i] == null || args[i] == null)
                    {
                        msg += "\r\n null"; 
                    }
                    else
                    {
                        msg = msg + "\r\n" + method.GetParameters()[i].Name + "=" + args[i].ToString(); 
                    }
                }

                msg += "\r\n\r\nStackTrace:\r\n";
                msg += ex.StackTrace;
                msg += "\r\n";

                // The declaring type's full name becomes the file mark, as in
                // 1305_42.117_io.api.TX200.txt.
                Log.Write(msg + ex.Message, method.DeclaringType.FullName);
            }
            catch (Exception base_ex)
            {
                Log.Write(base_ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// 顯示編號
        /// </summary>
        public override string ToString()
        {
            // Shows the DeviceID name, such as CARD_READER for TX200.
            return ID.ToString();
        }

    }
}
