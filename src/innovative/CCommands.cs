/*
 * Supplies the byte values that CNV11 sends and compares: a command byte leads each request,
 * generic responses are matched at reply index 0, and poll events are matched from index 1 onward.
 */
namespace io.api.innovative
{
    /// <summary>
    /// SSP command bytes, generic responses and validator poll events; every value is distinct,
    /// as nv200 maps bytes back to these names.
    /// </summary>
    public class CCommands
    {
        // commands
        public const byte SSP_CMD_RESET = 0x01;
        /// <summary>
        /// CNV11 sends this followed by two 0xFF bytes.
        /// </summary>
        public const byte SSP_CMD_SET_INHIBITS = 0x02;
        public const byte SSP_CMD_SETUP_REQUEST = 0x05;
        public const byte SSP_CMD_HOST_PROTOCOL_VERSION = 0x06;
        public const byte SSP_CMD_POLL = 0x07;
        public const byte SSP_CMD_DISABLE = 0x09;
        public const byte SSP_CMD_ENABLE = 0x0A;
        public const byte SSP_CMD_GET_SERIAL_NUMBER = 0x0C;
        public const byte SSP_CMD_SYNC = 0x11;
        public const byte SSP_CMD_LAST_REJECT_CODE = 0x17;
        public const byte SSP_CMD_GET_NOTE_POSITIONS = 0x41;
        public const byte SSP_CMD_SET_VALUE_REPORTING_TYPE = 0x45;
        public const byte SSP_CMD_SET_GENERATOR = 0x4A;
        public const byte SSP_CMD_SET_MODULUS = 0x4B;
        public const byte SSP_CMD_REQUEST_KEY_EXCHANGE = 0x4C;
        // generic responses
        public const byte SSP_RESPONSE_OK = 0xF0;
        /// <summary>
        /// CheckGenericResponses turns each of these into a text message; a value not listed here
        /// becomes "not recognised".
        /// </summary>
        public const byte SSP_RESPONSE_COMMAND_NOT_KNOWN = 0xF2;
        public const byte SSP_RESPONSE_WRONG_NO_PARAMETERS = 0xF3;
        public const byte SSP_RESPONSE_PARAMETER_OUT_OF_RANGE = 0xF4;
        public const byte SSP_RESPONSE_COMMAND_CANNOT_BE_PROCESSED = 0xF5;
        public const byte SSP_RESPONSE_SOFTWARE_ERROR = 0xF6;
        public const byte SSP_RESPONSE_FAIL = 0xF8;
        /// <summary>
        /// DoPoll returns false on this code without reporting it.
        /// </summary>
        public const byte SSP_RESPONSE_KEY_NOT_SET = 0xFA;
        // poll events
        public const byte SSP_POLL_RESET = 0xF1;
        /// <summary>
        /// In a poll reply this is followed by a channel byte, where 0 means the note is still
        /// being read.
        /// </summary>
        public const byte SSP_POLL_NOTE_READ = 0xEF;
        /// <summary>
        /// Followed by the credited channel byte.
        /// </summary>
        public const byte SSP_POLL_CREDIT = 0xEE;
        public const byte SSP_POLL_REJECTING = 0xED;
        /// <summary>
        /// Makes DoPoll send SSP_CMD_LAST_REJECT_CODE to fetch the reason.
        /// </summary>
        public const byte SSP_POLL_REJECTED = 0xEC;
        public const byte SSP_POLL_STACKING = 0xCC;
        public const byte SSP_POLL_STACKED = 0xEB;
        public const byte SSP_POLL_SAFE_JAM = 0xEA;
        public const byte SSP_POLL_UNSAFE_JAM = 0xE9;
        public const byte SSP_POLL_DISABLED = 0xE8;
        public const byte SSP_POLL_STACKER_FULL = 0xE7;
        /// <summary>
        /// Followed by a channel byte.
        /// </summary>
        public const byte SSP_POLL_FRAUD_ATTEMPT = 0xE6;
        public const byte SSP_POLL_CASHBOX_REMOVED = 0xE3;
        public const byte SSP_POLL_CASHBOX_REPLACED = 0xE4;
    }
}
