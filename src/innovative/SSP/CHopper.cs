/*
 * Runs the coin hopper's command-and-reply cycle on top of SspSession: commands are built with
 * Command, sent with SendCommand and checked through Send, and replies are read from
 * cmd.ResponseData. SetupRequest rebuilds m_UnitDataList, and UpdateData refreshes its Level
 * fields. Coins are addressed by a 4-byte value followed by three ASCII currency letters from
 * ValueAndCurrency. NegotiateKeys does not open the port, so OpenComPort comes first. DoPoll turns
 * reply bytes into event messages and stores paid amounts in Global.HOOPER_Paid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace io.api.innovative.SSP
{
    /// <summary>
    /// The SMART Hopper's SSP session: key exchange, setup, coin levels, payouts and polling. Each
    /// method reports through the caller's callbacks; log may be null.
    /// </summary>
    public class CHopper : SspSession
    {
        /// <summary>
        /// Set from reply byte 1 of the setup; '\0' until then.
        /// </summary>
        public char UnitType { get; private set; }
        public int NumberOfChannels => m_UnitDataList.Count;
        /// <summary>
        /// The same list instance backs UnitDataList and NumberOfChannels, so a held reference sees
        /// each rebuild.
        /// </summary>
        public List<HooperChannelData> m_UnitDataList = new List<HooperChannelData>();
        public List<HooperChannelData> UnitDataList => m_UnitDataList;

        public bool OpenComPort(smartHopper log)
        {
            if (eSSP.OpenSSPComPort(cmd))
                return true;
            log?.CmdCallBack("Opening the port failed");
            return false;
        }

        public bool SendCommand(smartHopper log)
        {
            if (eSSP.SSPSendCommand(cmd))
                return true;
            log?.CmdCallBack("Sending command failed");
            return false;
        }

        /// <summary>
        /// Non-OK replies are reported in hex, for example "Command response 0xF5".
        /// </summary>
        private bool CheckGenericResponses(smartHopper log)
        {
            if (cmd.ResponseData[0] == CHooperCommands.SSP_RESPONSE_OK)
                return true;
            log?.ResponseCallBack("Command response 0x" + cmd.ResponseData[0].ToString("X2"));
            return false;
        }

        private bool Send(smartHopper log, params byte[] data)
        {
            Command(data);
            return SendCommand(log) && CheckGenericResponses(log);
        }

        public bool SendSync(smartHopper log)
        {
            return Send(log, CHooperCommands.SSP_CMD_SYNC);
        }

        /// <summary>Syncs and runs the key exchange in clear on the open port.</summary>
        public bool NegotiateKeys(smartHopper log)
        {
            // Unlike the validator's NegotiateKeys, this does not open the port.
            return ExchangeKeys(data => Send(log, data));
        }

        /// <summary>False when the command could not be sent; the reply stays in cmd.</summary>
        public bool SetProtocolVersion(byte version, smartHopper log = null)
        {
            Command(CHooperCommands.SSP_CMD_HOST_PROTOCOL_VERSION, version);
            // Returns true once the command was sent, even when the reply is not OK; the reply is
            // checked only when log is given.
            if (!SendCommand(log))
                return false;
            if (log != null)
                CheckGenericResponses(log);
            return true;
        }

        /// <summary>Rebuilds the channel list from the setup and reads the levels.</summary>
        public void SetupRequest(smartHopper log)
        {
            if (!Send(log, CHooperCommands.SSP_CMD_SETUP_REQUEST))
                return;
            byte[] r = cmd.ResponseData;
            UnitType = (char)r[1];
            int n = r[10];
            // Trace for n = 3: the currency letters start at byte 17, three per channel, and the
            // values start at byte 26, so channel 1's value is bytes 26 to 29.
            int currencies = 11 + 2 * n, values = currencies + 3 * n;
            // Cleared only after a successful reply, so a failed setup keeps the old list.
            m_UnitDataList.Clear();
            for (int i = 0; i < n; i++)
                m_UnitDataList.Add(new HooperChannelData
                {
                    Value = BitConverter.ToInt32(r, values + 4 * i),
                    Currency = Encoding.ASCII.GetChars(r, currencies + 3 * i, 3)
                });
            // Sends one level query per channel.
            UpdateData(log);
        }

        /// <summary>Reads every channel's level.</summary>
        public void UpdateData(smartHopper log)
        {
            foreach (var channel in m_UnitDataList)
                if (Send(log, CHooperCommands.SSP_CMD_GET_DENOMINATION_LEVEL, ValueAndCurrency(channel.Value, channel.Currency)))
                    channel.Level = BitConverter.ToUInt16(cmd.ResponseData, 1);
        }

        private static byte[] ValueAndCurrency(int value, char[] currency)
        {
            // Produces seven bytes: for example, 100 and "EUR" give 64 00 00 00 45 55 52 on a
            // little-endian machine. A currency array shorter than three chars throws.
            return BitConverter.GetBytes(value).Concat(Encoding.ASCII.GetBytes(currency, 0, 3)).ToArray();
        }

        private bool Send(smartHopper log, byte command, byte[] data)
        {
            return Send(log, new[] { command }.Concat(data).ToArray());
        }

        public string GetChannelLevelInfo()
        {
            // For example, a channel of value 50 with level 12 reads "0.5 EUR x 12"; the decimal
            // separator follows the current culture.
            return string.Join("\r\n", m_UnitDataList.Select(c => (c.Value / 100f) + " " + new string(c.Currency) + " x " + c.Level));
        }

        public void EnableValidator(smartHopper log)
        {
            Send(log, CHooperCommands.SSP_CMD_ENABLE);
        }

        public void DisableValidator(smartHopper log = null)
        {
            Send(log, CHooperCommands.SSP_CMD_DISABLE);
        }

        public void Reset(smartHopper log)
        {
            Send(log, CHooperCommands.SSP_CMD_RESET);
        }

        public void EmptyDevice(smartHopper log)
        {
            Send(log, CHooperCommands.SSP_CMD_EMPTY_ALL);
        }

        /// <summary>Level 0 sets the coin's level to zero; any other level is added.</summary>
        public void SetCoinLevelsByCoin(int value, char[] currency, short level, smartHopper log)
        {
            // After the command byte come 9 bytes: level, value, currency.
            Send(log, CHooperCommands.SSP_CMD_SET_DENOMINATION_LEVEL, CHooperHelpers.ConvertInt16ToBytes(level).Concat(ValueAndCurrency(value, currency)).ToArray());
        }

        /// <summary>amount in hundredths; pays it as the hopper chooses, or refuses.</summary>
        public bool PayoutAmount(int amount, char[] currency, smartHopper log)
        {
            // For example, 250 asks for 2.50; the data is the 7-byte value and currency plus the
            // byte 0x58.
            return Send(log, CHooperCommands.SSP_CMD_PAYOUT_AMOUNT, ValueAndCurrency(amount, currency).Concat(new byte[] { 0x58 }).ToArray());
        }

        /// <summary>count entries of 9 bytes in data: 2-byte count, 4-byte value, currency.</summary>
        public bool PayoutByDenomination(byte count, byte[] data, byte length, smartHopper log)
        {
            // Only the first length bytes of data are sent, so data may be a larger buffer.
            return Send(log, CHooperCommands.SSP_CMD_PAYOUT_BY_DENOMINATION, new[] { count }.Concat(data.Take(length)).Concat(new byte[] { 0x58 }).ToArray());
        }

        /// <summary>
        /// Polls once and reports each event before any other command; levels are read again after
        /// a dispensed or emptied event. False when the poll cannot be sent or the hopper has no key.
        /// </summary>
        public bool DoPoll(smartHopper log)
        {
            Command(CHooperCommands.SSP_CMD_POLL);
            if (!SendCommand(log))
                return false;
            // The copy is cut to the reply's length, so the loop stops at the real end and later
            // commands cannot change it.
            byte[] r = cmd.ResponseData.Take(cmd.ResponseDataLength).ToArray();
            // As on the validator, a missing key returns false without being reported; other
            // non-OK replies are reported and polling goes on.
            if (r[0] == CHooperCommands.SSP_RESPONSE_KEY_NOT_SET)
                return false;
            if (r[0] != CHooperCommands.SSP_RESPONSE_OK)
            {
                CheckGenericResponses(log);
                return true;
            }
            bool refresh = false;
            for (int i = 1; i < r.Length; i++)
            {
                switch (r[i])
                {
                    case CHooperCommands.SSP_POLL_DISPENSING:
                    case CHooperCommands.SSP_POLL_DISPENSED:
                        int amount = 0;
                        // Trace: F0 D2 01 followed by a 4-byte 150 and three currency letters
                        // gives an amount of 150, reported as "Dispensed 1.5"; the entries are
                        // summed however many there are.
                        for (int c = 0; c < r[i + 1]; c++)
                            amount += BitConverter.ToInt32(r, i + 2 + 7 * c);
                        if (r[i] == CHooperCommands.SSP_POLL_DISPENSED)
                        {
                            // Overwritten by each dispensed event, so only the last event's amount
                            // is kept; dispensing events leave it alone.
                            Global.HOOPER_Paid = amount / 100.0;
                            refresh = true;
                        }
                        log?.PollCallBack((r[i] == CHooperCommands.SSP_POLL_DISPENSED ? "Dispensed " : "Dispensing ") + amount / 100.0);
                        // Skips the count byte and all entries: in the trace, i goes from 1 to 9,
                        // and the loop's i++ ends it at the reply length of 10.
                        i += 1 + 7 * r[i + 1];
                        break;
                    case CHooperCommands.SSP_POLL_EMPTIED:
                        refresh = true;
                        log?.PollCallBack("Emptied");
                        break;
                    case CHooperCommands.SSP_POLL_RESET: log?.PollCallBack("Unit reset"); break;
                    case CHooperCommands.SSP_POLL_DISABLED: log?.PollCallBack("Unit disabled"); break;
                    case CHooperCommands.SSP_POLL_EMPTYING: log?.PollCallBack("Emptying"); break;
                    case CHooperCommands.SSP_POLL_COINS_LOW: log?.PollCallBack("Coins low"); break;
                    case CHooperCommands.SSP_POLL_EMPTY: log?.PollCallBack("Empty"); break;
                    case CHooperCommands.SSP_POLL_JAMMED: log?.PollCallBack("Jammed"); break;
                    case CHooperCommands.SSP_POLL_HALTED: log?.PollCallBack("Halted"); break;
                    case CHooperCommands.SSP_POLL_TIMEOUT: log?.PollCallBack("Timeout"); break;
                    default: log?.PollCallBack("Unrecognised poll response 0x" + r[i].ToString("X2")); break;
                }
            }
            // Levels are read once, after the whole reply is handled.
            if (refresh)
                UpdateData(log);
            return true;
        }
    }
}
