/*
 * Supplies the byte values that CHopper sends and compares: command bytes lead each request,
 * generic responses are matched at reply index 0, and poll events are matched from index 1 onward.
 */
namespace io.api.innovative.SSP
{
    /// <summary>
    /// SSP command bytes, generic responses and SMART Hopper poll events; every value is distinct,
    /// as smartHopper maps bytes back to these names.
    /// </summary>
    public class CHooperCommands
    {
        // commands
        public const byte SSP_CMD_RESET = 0x01;
        public const byte SSP_CMD_SETUP_REQUEST = 0x05;
        public const byte SSP_CMD_HOST_PROTOCOL_VERSION = 0x06;
        public const byte SSP_CMD_POLL = 0x07;
        public const byte SSP_CMD_DISABLE = 0x09;
        public const byte SSP_CMD_ENABLE = 0x0A;
        public const byte SSP_CMD_GET_SERIAL_NUMBER = 0x0C;
        public const byte SSP_CMD_SYNC = 0x11;
        /// <summary>
        /// CHopper follows this with a 4-byte amount, three currency letters and one more byte.
        /// </summary>
        public const byte SSP_CMD_PAYOUT_AMOUNT = 0x33;
        /// <summary>
        /// Followed by a 2-byte level, then the coin's 4-byte value and currency.
        /// </summary>
        public const byte SSP_CMD_SET_DENOMINATION_LEVEL = 0x34;
        /// <summary>
        /// The reply carries the level as two bytes after the OK byte.
        /// </summary>
        public const byte SSP_CMD_GET_DENOMINATION_LEVEL = 0x35;
        public const byte SSP_CMD_EMPTY_ALL = 0x3F;
        /// <summary>
        /// Followed by an entry count, the entries and one more byte.
        /// </summary>
        public const byte SSP_CMD_PAYOUT_BY_DENOMINATION = 0x46;
        public const byte SSP_CMD_SET_GENERATOR = 0x4A;
        public const byte SSP_CMD_SET_MODULUS = 0x4B;
        public const byte SSP_CMD_REQUEST_KEY_EXCHANGE = 0x4C;
        // generic responses
        public const byte SSP_RESPONSE_OK = 0xF0;
        public const byte SSP_RESPONSE_COMMAND_NOT_KNOWN = 0xF2;
        public const byte SSP_RESPONSE_WRONG_NO_PARAMETERS = 0xF3;
        public const byte SSP_RESPONSE_PARAMETER_OUT_OF_RANGE = 0xF4;
        public const byte SSP_RESPONSE_COMMAND_CANNOT_BE_PROCESSED = 0xF5;
        public const byte SSP_RESPONSE_SOFTWARE_ERROR = 0xF6;
        public const byte SSP_RESPONSE_FAIL = 0xF8;
        public const byte SSP_RESPONSE_KEY_NOT_SET = 0xFA;
        // poll events
        public const byte SSP_POLL_RESET = 0xF1;
        public const byte SSP_POLL_DISABLED = 0xE8;
        /// <summary>
        /// This and SSP_POLL_DISPENSED are followed by a count byte and that many 7-byte
        /// value-and-currency entries.
        /// </summary>
        public const byte SSP_POLL_DISPENSING = 0xDA;
        public const byte SSP_POLL_DISPENSED = 0xD2;
        public const byte SSP_POLL_EMPTYING = 0xC2;
        /// <summary>
        /// Makes DoPoll read all levels again after the events are handled.
        /// </summary>
        public const byte SSP_POLL_EMPTIED = 0xC3;
        public const byte SSP_POLL_COINS_LOW = 0xD3;
        public const byte SSP_POLL_EMPTY = 0xD4;
        public const byte SSP_POLL_JAMMED = 0xD5;
        public const byte SSP_POLL_HALTED = 0xD6;
        public const byte SSP_POLL_TIMEOUT = 0xD9;
    }
}
