/*
 * Defines the shared vocabulary between the UI and the SDK. It has byte- and int-backed enums for
 * devices, products, token denominations, currencies and machine parts, plus ioAction, a tree of
 * string action codes. Each nested class of ioAction owns a numeric range: MCU 000–099, NoteIn
 * 100–109, CoinIn 110–119, CardReader 121–129, TokenIn 130–134, TokenOut 140–149, NoteOut 150–169,
 * SmartHopper 200–299, NV200 300–399 and NetWork 900. The leading digits of a code therefore name
 * its device group. Codes are strings compared as text, so leading zeros count: "099" and "99"
 * differ. NoteIn.Version is the one four-character exception.
 */
using System;

namespace io.api
{
	/// <summary>
	/// The values are not contiguous. Casting an arbitrary byte to DeviceID does not validate it,
	/// so an unknown byte yields an undeclared value instead of NONE.
	/// </summary>
	public enum DeviceID : byte
	{
		/// <summary>
		/// NONE is 0xFF because 0x00 already belongs to MCU, so default(DeviceID) is MCU, not NONE.
		/// </summary>
		NONE = 0xFF,

		MCU = 0x00,
		HOPPER = 0x0A,
		HOPPER_EMPTY = 0x0B,
        SMART_HOPPER = 0x0E,
		TW131 = 0x10,
		NDE_L70 = 0x11,
		COIN_IN = 0x12,
		CARD_READER = 0x13,
		NDR = 0x14
	}

    /// <summary>
    /// None = 0 makes an uninitialised field read as None.
    /// </summary>
    public enum ProductType : byte
    {
        None = 0,
        FOOD_ATM = 1,
        TOKEN_ATM = 2
    }
    /// <summary>
    /// This one is backed by int, unlike the byte enums above. D1 to D5 map one to one onto 1 to 5.
    /// </summary>
    public enum TokenType : int
    {
        None = 0,
        D1 = 1,
        D2 = 2,
		D3 = 3,
		D4 = 4,
		D5 = 5
    }

    /// <summary>
    /// There is no None member, so default(Currency) is TWD.
    /// </summary>
    public enum Currency
    {
        TWD = 0,
        PHP = 1
    }
    /// <summary>
    /// Names shared with DeviceID carry different numbers here. For example, NDR is 18 here but
    /// 0x14 (20) in DeviceID, so casting DeviceID.NDR to PartType gives Cashier. Convert between
    /// the two by name, not by cast.
    /// </summary>
    public enum PartType
    {
        None = 0,
        SmartHopper = 1,
        NV200 = 2,
        UCA_ICT = 3,
        ioBoard = 4,
        MainBoard = 5,
        HardDisk = 6,
        CPU = 7,
        PI = 8,
        UCA_TOP = 9,
        TP70 = 10,
        TW131 = 11,
        TX200 = 12,
        AnyDesk = 13,
        Memory = 14,
        Screen = 15,
        Web = 16,
        NDE = 17,
        NDR = 18,
        ATM = 19,
        Cashier = 20,
        OS = 21,
        Hopper = 22,
        Camera = 23,
        Case = 24,
        APEX = 25,
        MAGNUM = 26
    }
	/// <summary>
	/// Output Action - 所有Token在UI, SDK 之間的實際指令都依照此定義
	/// </summary>
	public static class ioAction
	{
        //共用錯誤訊息 ---------------------------------------------------------
        public const string ParseFailed = "099"; //訊息解析失敗     

        /// <summary>    
        /// 主機端指令集
        /// </summary>
        public static class MCU
        {
            /// <summary>
            /// The commands start at 000, and the alarm, power and error codes sit at the top of
            /// the range, from 096 to 099.
            /// </summary>
            public const string Hello = "000";
            public const string Enable = "001";
            public const string Disable = "002";
            public const string Reset = "003";
            public const string CheckComponent = "004";
            public const string CheckDevice = "005"; 
            public const string SetTime = "006";
            public const string GetTime = "007";
            public const string ServiceButton = "008";
            public const string Ping = "009";
            public const string QueueAlarm = "096";
            public const string PowerOff = "097";
            public const string ErrorReport = "098";
            /// <summary>
            /// This is the same string as the shared ParseFailed code, so a "099" reply alone does
            /// not tell an unknown MCU action from a parse failure.
            /// </summary>
            public const string UnknownAction = "099";
        }
        /// <summary>
        /// 140–149, with the error and unknown codes at the top of the range.
        /// </summary>
        public static class TokenOut
		{    
			public const string Output = "140";
            public const string CheckResult = "141";
            public const string Reverse = "142";
            public const string ClearLeak = "146";
            public const string CheckLeak = "147";
            public const string Error = "148";
            public const string UnknownAction = "149";
        }
		/// <summary>
		/// NDE codes use 150–155 and NDR codes use 160–169, both in this one class.
		/// </summary>
		public static class NoteOut
        {
			public const string CheckNdeStatus = "150"; // 檢查狀態
			public const string NdeNoteOut = "151"; // 命令取票
			public const string NdeAck = "152"; // Command ACK (肯定查詢)
			public const string NdeNck = "153"; // Command NCK (否定查詢)
			public const string NdeError = "154";
			public const string NdeFormatError = "155"; // 格式錯誤
			// NDR ---------
			public const string NdrUndefined = "160"; // Undefined
			public const string NdrAck = "161"; // Response ACK (肯定回應)
			public const string NdrNak = "162"; // Response NAK (否定回應)
			public const string NdrCheckCashBox = "163"; // Check Cash Box (檢查錢箱是否被拔出)
			public const string NdrPollStatus = "164"; // Poll Status (機台狀態)
			public const string NdrBoxUseNumber = "165"; // Box Use The Number
			public const string NdrDispenseNumber = "166"; // Dispense Out The Number
			public const string NdrDispenseStatus = "167"; // Dispense Finish Status
			public const string NdrFormatError = "168"; // Format Error
			/// <summary>
			/// This closes the 160s range, mirroring UnknownAction in the other groups.
			/// </summary>
			public const string UnknownAction = "169";
		}
        /// <summary>
        /// TW131
        /// </summary>
        public static class NoteIn
		{
            // TW131 ---------------------------------------------------------  
            public const string PowerON = "100"; //開電
            public const string GetNote = "101";  // 要求收鈔器回饋
            public const string Enable = "102"; // 啟用鈔票分析
            public const string Disable = "103"; // 停用鈔票分析
            public const string DisableReject = "104"; // 停用分析+退鈔
            public const string Accept = "105";
            public const string Reject = "106";
            public const string Clear = "107"; // 清鈔機座
            public const string Error = "108"; //錯誤訊息 
            /// <summary>
            /// This is four characters, outside the 100–109 range of this group, so a check on code
            /// length or range will not match it.
            /// </summary>
            public const string Version = "1001";

            /// <summary>
            /// Unknown codes use the last value of each group's decade, as with 119, 129 and 149
            /// elsewhere.
            /// </summary>
            public const string UnknownAction = "109";
        }
        /// <summary>
        /// NV200
        /// </summary>
        public static class NV200
        {
            /// <summary>
            /// This mirrors the SmartHopper layout one hundred higher: 300–316 for state events,
            /// and 396–399 for the Disconnect, PollFailed, SendCmdFailed and Others codes that
            /// match 296–299.
            /// </summary>
            public const string ComPortScan = "300";
            public const string Run = "301";
            public const string Stop = "302";
            public const string Reset = "303";
            public const string SetChannel = "304";
            public const string NoteRead = "305";
            public const string NoteStacking = "306";
            public const string NoteStacked = "307";
            public const string NoteStackerFull = "308";
            public const string Credit = "309";
            public const string NoteRejecting = "310";
            public const string NoteRejected = "311";
            public const string BoxRemoved = "312";
            public const string BoxReplaced = "313";

            public const string Disabled = "314";
            public const string SafeJam = "315";
            public const string UnsafeJam = "316";        
            public const string Disconnect = "396";
            public const string PollFailed = "397";
            public const string SendCmdFailed = "398";
            public const string Others = "399";
        }
        public static class NetWork
        {
            /// <summary>
            /// This reuses the ComPortScan name under a separate 900 range.
            /// </summary>
            public const string ComPortScan = "900";
        }
        /// <summary>
        /// Smart Hopper
        /// </summary>
        public static class SmartHopper
        {
            /// <summary>
            /// smartHopper reports every event with one of these codes. Codes 200–213 are commands
            /// and device states, 250 and 255 are replies, and 294–299 are failures, with Others as
            /// the fallback.
            /// </summary>
            public const string ComPortScan = "200";
            public const string Run = "201";
            public const string Stop = "202";
            public const string Reset = "203";

            public const string Disabled = "204";
            public const string Dispensing = "205";
            public const string Dispensed = "206";
            public const string CoinsLow = "207";
            public const string Empty = "208";
            public const string Jamed = "209";
            public const string Halted = "210";
            public const string CmdTimeOut= "211";
            public const string Emptying = "212";
            public const string Emptied  = "213";

            /// <summary>
            /// ParseCHopper sends this when the byte it parses is the SSP OK response.
            /// </summary>
            public const string ResponsOK = "250";
            /// <summary>
            /// LevelCallBack uses this for every coin level report.
            /// </summary>
            public const string CoinLevel = "255";

            public const string CmdNotProcess = "294";
            public const string Fraud = "295";

            /// <summary>
            /// HopperLoop sends this after the reconnect attempts fail.
            /// </summary>
            public const string Disconnect = "296";
            public const string PollFailed = "297";
            public const string SendCmdFailed = "298";
            public const string Others = "299";            
        }
        public static class CardReader
        {
            /// <summary>
            /// Codes start at 121, so 120 is left unassigned.
            /// </summary>
            public const string ReadM1Card = "121";
            public const string ReadQrCode = "122";
            public const string ReadM1Card_InvalidKey = "123";
            public const string WriteFailed = "124";
            public const string WriteSuccess = "125";
            public const string Setting = "128";
            public const string UnknownAction = "129";
        }
        public static class TokenIn
        {
            public const string GetToken = "130";
            /// <summary>
            /// Unlike the other groups, this unknown code is 134, not 139.
            /// </summary>
            public const string UnknownAction = "134";
        }        
        public static class CoinIn
		{
			public const string GetCoin = "110"; // 收到1幣
			public const string ACK = "111"; //ACK (肯定回應)
			public const string NCK = "112"; //NCK (否定回應)
			public const string Enabled = "113"; //控制硬幣辨識器開始辨識
			public const string Disabled = "114"; //停止辨識原有所有幣別
            /// <summary>
            /// This sits between Disabled (114) and UnknownAction (119), leaving 115–117
            /// unassigned.
            /// </summary>
            public const string ObsoleteCMD = "118";
            public const string UnknownAction = "119";
		}      
    }
}
