/*
 * Turns a received board frame into the JSON text handed to callers. Format offers the frame to
 * each registered device until one parses it, then adds a hex dump of the frame under "command"
 * and serializes the reply. GetTimeStamp unpacks the board's packed clock word into "time_stamp"
 * and "mcu_counter".
 */
using io.api;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace io.api
{
    public class JsonReply
    {
        public bool success { get; set; }
        public string action { get; set; }
        public Dictionary<string, string> data { get; set; }
        /// <summary>
        /// Defaults mean "not parsed": success is false, action is ParseFailed, and data is an
        /// empty dictionary, so callers can add keys without a null check.
        /// </summary>
        public JsonReply()
        {
            this.success = false;
            this.action = ioAction.ParseFailed;
            this.data = new Dictionary<string, string>();
        }


        /// <summary>
        /// The board itself is tried for every frame, whatever its second byte. Any other device is
        /// tried only when byte 1 equals its ID plus 0x80, so a frame needs at least two bytes once
        /// such a device is reached. The first reply whose action is not ParseFailed wins. If none
        /// parses, the default failed reply is sent. DataParseProc passes DeviceList, which has the
        /// board first.
        /// </summary>
        public static string Format(byte[] dataInput, List<Device> listDevices)
        {
            JsonReply reply = new JsonReply();

            foreach (var parent in listDevices)
            {
                if (parent.GetType() == typeof(ioBoard))
                {
                    reply = parent.Parse(dataInput);
                    if (reply.action != ioAction.ParseFailed) break;
                }

                if (dataInput[1] == (byte)parent.ID + 0x80)
                {
                    reply = parent.Parse(dataInput);
                    if (reply.action != ioAction.ParseFailed) break;
                }
            }

            // For example, bytes F5 01 FA give "F5 01 FA". A parser that already set "command"
            // keeps its own value.
            var _data = BitConverter.ToString(dataInput).Replace('-', ' ');
            if (!reply.data.ContainsKey("command"))
                reply.data.Add("command", _data);

            return JsonConvert.SerializeObject(reply);
        }

        /// <summary>
        /// The clock word is read from the four bytes starting six bytes before the end, in the
        /// machine's byte order. Its bit fields, from the top, are month (4 bits), day (5), hour
        /// (5), minute (6), second (6) and counter (6). For example, fields 3, 15, 10, 30, 45, 7
        /// give "YYYY-03-15 10:30:45" and mcu_counter "7". The year comes from the PC clock, not
        /// the frame. Add throws if either key is already present.
        /// </summary>
        public static JsonReply GetTimeStamp(ref JsonReply reply, byte[] dataInput)
        {
            // 板子時間資料，請求日期時間
            var _ts = BitConverter.ToUInt32(dataInput, dataInput.Length - 6);
            var _month = _ts >> 28;
            var _day = (_ts >> 23) & 0b00011111;
            var _hour = (_ts >> 18) & 0b00011111;
            var _minute = (_ts >> 12) & 0b00111111;
            var _second = (_ts >> 6) & 0b00111111;
            var _counter = (_ts) & 0b00111111;
            var str_ts = DateTime.Now.Year.ToString("D4") + "-" + _month.ToString("D2")
                            + "-" + _day.ToString("D2") + " " + _hour.ToString("D2")
                            + ":" + _minute.ToString("D2") + ":" + _second.ToString("D2");
            reply.data.Add("time_stamp", str_ts);

            // 板子計數值
            reply.data.Add("mcu_counter", _counter.ToString());
            return reply;
        }
        /// <summary>
        /// Gives the same JSON shape that Format returns.
        /// </summary>
        public string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
