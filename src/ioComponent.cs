/*
 * Lists the board's component bit flags and gives their names in lower case.
 */
using System;
using System.Collections.Generic;

namespace io.api
{
    public class ioComponent
    {
        /// <summary>
        /// Every member is one bit, except ZERO and ALL_LOW. ALL_LOW covers the whole low byte, so
        /// it includes RELAY through TOKEN_IN_ENABLE. close() turns off ALL_LOW.
        /// </summary>
        public enum Flag : ushort
        {
            ZERO = 0x0000,
            RELAY = 0x0001,
            LED_COIN_IN = 0x0002,
            LED_FETCH = 0x0004,
            LED_SERVICE = 0x0008,
            LED_ALERT = 0x0010,
            TOKEN_IN_ENABLE = 0x0020,
            ALL_LOW = 0x00FF,
            UPPER_DOOR = 0x0100,
            BILL_DOOR = 0x0200,
            COIN_TOKEN_BOXES = 0x0400,
            ENGINEER_MODE = 0x0800,
            SERVICE_BUTTON = 0x1000,
            LOWER_DOOR = 0x2000
        }


        /// <summary>
        /// Names come back ordered by flag value and lower-cased, for example "led_coin_in".
        /// </summary>
        public static List<string> getDataNames()
        {
            string[] strArr = Enum.GetNames(typeof(ioComponent.Flag));
            for (int i = 0; i < strArr.Length; i++)
            {
                strArr[i] = strArr[i].ToLower();
            }
            return new List<string>(strArr);
        }
    }
}
