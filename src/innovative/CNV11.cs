/*
 * Runs the validator's command-and-reply cycle on top of SspSession: commands are built with
 * Command and sent with SendCommand, Send adds the generic response check, and replies are read
 * from cmd.ResponseData. NegotiateKeys is the only method here that opens the port. SetupRequest
 * fills the channel values that GetChannelValue reads, and DoPoll is called repeatedly to turn
 * reply bytes into event messages.
 */
using System;
using System.Collections.Generic;

namespace io.api.innovative
{
    /// <summary>
    /// The validator's SSP session: key exchange, setup, inhibits, enable and polling. Each method
    /// reports through the caller's callbacks; log may be null.
    /// </summary>
    public class CNV11 : SspSession
    {
        /// <summary>
        /// Channel 1 is at index 0; the list stays empty until a setup reply is parsed.
        /// </summary>
        private readonly List<int> channelValues = new List<int>();

        /// <summary>A copy of the last poll reply.</summary>
        public byte[] m_CurrentPollResponse = new byte[255];

        /// <summary>
        /// Reports only a transport failure; the reply itself is not examined.
        /// </summary>
        public bool SendCommand(nv200 log)
        {
            if (eSSP.SSPSendCommand(cmd))
                return true;
            log?.CmdCallBack("Sending command failed");
            return false;
        }

        /// <summary>
        /// Looks at reply byte 0 only: OK returns true silently, and any other value sends a text
        /// to ResponseCallBack and returns false.
        /// </summary>
        public bool CheckGenericResponses(nv200 log)
        {
            string text;
            switch (cmd.ResponseData[0])
            {
                case CCommands.SSP_RESPONSE_OK: return true;
                case CCommands.SSP_RESPONSE_COMMAND_NOT_KNOWN: text = "Command response is UNKNOWN"; break;
                case CCommands.SSP_RESPONSE_WRONG_NO_PARAMETERS: text = "Command response is WRONG PARAMETERS"; break;
                case CCommands.SSP_RESPONSE_PARAMETER_OUT_OF_RANGE: text = "Command response is PARAM OUT OF RANGE"; break;
                case CCommands.SSP_RESPONSE_COMMAND_CANNOT_BE_PROCESSED: text = "Command response is CANNOT PROCESS COMMAND"; break;
                case CCommands.SSP_RESPONSE_SOFTWARE_ERROR: text = "Command response is SOFTWARE ERROR"; break;
                case CCommands.SSP_RESPONSE_FAIL: text = "Command response is FAIL"; break;
                case CCommands.SSP_RESPONSE_KEY_NOT_SET: text = "Command response is KEY NOT SET"; break;
                default: text = "Command response is not recognised"; break;
            }
            log?.ResponseCallBack(text);
            return false;
        }

        private bool Send(nv200 log, params byte[] data)
        {
            Command(data);
            // Short-circuits, so the reply is checked only when the send succeeded; callers parse
            // cmd.ResponseData only on true.
            return SendCommand(log) && CheckGenericResponses(log);
        }

        /// <summary>
        /// Opens the port, then syncs and runs the key exchange in clear.
        /// </summary>
        public bool NegotiateKeys(nv200 log)
        {
            // ExchangeKeys runs only if the port opened, and each of its steps goes through Send,
            // so every step's reply gets the generic check.
            return eSSP.OpenSSPComPort(cmd) && ExchangeKeys(data => Send(log, data));
        }

        /// <summary>The reply stays in cmd, so callers can test for 0xF8.</summary>
        public void SetProtocolVersion(byte version, nv200 log)
        {
            Command(CCommands.SSP_CMD_HOST_PROTOCOL_VERSION, version);
            // Unlike Send, the reply is checked only when log is given, and the result is not
            // returned.
            if (SendCommand(log) && log != null)
                CheckGenericResponses(log);
        }

        /// <summary>Reads the channel values: each 4-byte value times the real value multiplier.</summary>
        public void SetupRequest(nv200 log)
        {
            if (!Send(log, CCommands.SSP_CMD_SETUP_REQUEST))
                return;
            byte[] r = cmd.ResponseData;
            // Trace for n = 2: the multiplier is read from bytes 17 to 19, most significant first,
            // and index then moves to 27. Channel 1's value is bytes 27 to 30 and channel 2's is
            // bytes 31 to 34, each read in BitConverter's byte order.
            int n = r[12];
            int index = 13 + 2 * n;
            int multiplier = r[index] << 16 | r[index + 1] << 8 | r[index + 2];
            index += 4 + 3 * n;
            // Cleared only after a successful reply, so a failed setup keeps the previous values.
            channelValues.Clear();
            for (int i = 0; i < n; i++)
                channelValues.Add(BitConverter.ToInt32(r, index + 4 * i) * multiplier);
        }

        /// <summary>Hundredths; 0 for a channel the setup did not list.</summary>
        public int GetChannelValue(int channel)
        {
            // For example, with two channels, channel 2 gives the second value, while 0 and 3 give
            // 0.
            return channel >= 1 && channel <= channelValues.Count ? channelValues[channel - 1] : 0;
        }

        public void SetInhibits(nv200 log)
        {
            Send(log, CCommands.SSP_CMD_SET_INHIBITS, 0xFF, 0xFF);
        }

        public void EnableValidator(nv200 log)
        {
            Send(log, CCommands.SSP_CMD_ENABLE);
        }

        public void DisableValidator(nv200 log)
        {
            Send(log, CCommands.SSP_CMD_DISABLE);
        }

        public void Reset(nv200 log)
        {
            Send(log, CCommands.SSP_CMD_RESET);
        }

        /// <summary>A validator without a note float answers 0xF2, which is not reported.</summary>
        public void SetValueReportingType(bool byChannel, nv200 log)
        {
            Command(CCommands.SSP_CMD_SET_VALUE_REPORTING_TYPE, (byte)(byChannel ? 1 : 0));
            SendCommand(log);
        }

        public void CheckForStoredNotes(nv200 log)
        {
            // Sent without a reply check; the reply is left in cmd.
            Command(CCommands.SSP_CMD_GET_NOTE_POSITIONS);
            SendCommand(log);
        }

        /// <summary>
        /// Polls once and reports each event; false when the poll cannot be sent or the validator
        /// has no key, so the caller reconnects.
        /// </summary>
        public bool DoPoll(nv200 log)
        {
            Command(CCommands.SSP_CMD_POLL);
            if (!SendCommand(log))
                return false;
            // Copies only the reply's length into the 255-byte buffer, so bytes past it can be
            // left over from earlier polls; this is why the loop below stops at length.
            Array.Copy(cmd.ResponseData, m_CurrentPollResponse, cmd.ResponseDataLength);
            byte[] r = m_CurrentPollResponse;
            int length = cmd.ResponseDataLength;
            // A missing key is not reported. Other non-OK replies are reported but still return
            // true, so polling goes on.
            if (r[0] == CCommands.SSP_RESPONSE_KEY_NOT_SET)
                return false;
            if (r[0] != CCommands.SSP_RESPONSE_OK)
            {
                CheckGenericResponses(log);
                return true;
            }
            // Events that carry a channel byte read it with ++i, so it is not taken as the next
            // event. For example, F0 EE 03 reports "Credit, channel 3" and ends the loop.
            for (int i = 1; i < length; i++)
            {
                switch (r[i])
                {
                    case CCommands.SSP_POLL_RESET: log?.PollCallBack("Unit reset"); break;
                    case CCommands.SSP_POLL_NOTE_READ: log?.PollCallBack(r[++i] == 0 ? "Reading note" : "Note in escrow, channel " + r[i]); break;
                    case CCommands.SSP_POLL_CREDIT: log?.PollCallBack("Credit, channel " + r[++i]); break;
                    case CCommands.SSP_POLL_REJECTING: log?.PollCallBack("Rejecting note"); break;
                    case CCommands.SSP_POLL_REJECTED:
                        log?.PollCallBack("Note rejected");
                        // QueryRejection sends a new command through cmd, but the loop keeps
                        // reading r, a separate copy, so the rest of this poll's events are still
                        // handled.
                        QueryRejection(log);
                        break;
                    case CCommands.SSP_POLL_STACKING: log?.PollCallBack("Stacking note"); break;
                    case CCommands.SSP_POLL_STACKED: log?.PollCallBack("Note stacked"); break;
                    case CCommands.SSP_POLL_SAFE_JAM: log?.PollCallBack("Safe jam"); break;
                    case CCommands.SSP_POLL_UNSAFE_JAM: log?.PollCallBack("Unsafe jam"); break;
                    case CCommands.SSP_POLL_DISABLED: log?.PollCallBack("Unit disabled"); break;
                    case CCommands.SSP_POLL_FRAUD_ATTEMPT: log?.PollCallBack("Fraud attempt, channel " + r[++i]); break;
                    case CCommands.SSP_POLL_STACKER_FULL: log?.PollCallBack("Stacker full"); break;
                    case CCommands.SSP_POLL_CASHBOX_REMOVED: log?.PollCallBack("Cashbox removed"); break;
                    case CCommands.SSP_POLL_CASHBOX_REPLACED: log?.PollCallBack("Cashbox replaced"); break;
                    // An unknown byte is reported in hex, and no following bytes are skipped.
                    default: log?.PollCallBack("Unrecognised poll response 0x" + r[i].ToString("X2")); break;
                }
            }
            return true;
        }

        private void QueryRejection(nv200 log)
        {
            if (!Send(log, CCommands.SSP_CMD_LAST_REJECT_CODE))
                return;
            string reason;
            // Byte 0 was already OK, so the reason code is byte 1; codes not listed are shown in
            // hex.
            switch (cmd.ResponseData[1])
            {
                case 0x00: reason = "Note accepted"; break;
                case 0x01: reason = "Note length incorrect"; break;
                case 0x06: reason = "Channel inhibited"; break;
                case 0x07: reason = "Second note inserted"; break;
                case 0x0A: reason = "Note recognised in more than one channel"; break;
                case 0x0C: reason = "Note too long"; break;
                case 0x10: reason = "Note not recognised"; break;
                default: reason = "Reject reason 0x" + cmd.ResponseData[1].ToString("X2"); break;
            }
            log?.RejectCallBack(reason);
        }
    }
}
