// Stand-in for the I/O board and the devices behind it (token acceptor, token hopper, card
// reader, NDE and NDR note dispensers): a device, not rebuilt. It plays the board firmware, which
// shares the library's Encryption secret, and computes every reply from its state and from what
// it receives (../shared/board.md).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using io.api;

namespace DeviceSim
{
    public class Board : SimDevice
    {
        private readonly int length = 32;
        private readonly byte version = 0x22;
        private readonly byte product = 2;
        private readonly byte[] serial = new byte[12];
        private readonly Encryption aes = new Encryption();
        private readonly List<byte> input = new List<byte>();
        private readonly object sendLock = new object();
        private readonly Random random = new Random();
        public bool Enabled { get; private set; }
        public ushort Flags { get; private set; }
        public byte Error { get; private set; }
        private TimeSpan clockOffset = TimeSpan.Zero;
        private DateTime lastSet = DateTime.Now;
        private int counter;

        // Hopper
        public uint Tokens { get; private set; } = 1000;
        private uint accumulation, lastSetting, lastPaid, leakCount;
        // Token acceptor: the stamp of the token frame that waits for its confirm
        private byte[] pendingToken;
        // Card reader
        private byte readerSetting;
        private byte[] cardUid, cardText;
        // NDE
        public int NdeNotes { get; private set; } = 100;
        private char ndeStatus = 'r', ndeCode = '0';
        private int ndeCount;
        // NDR
        public int NdrUpper { get; private set; } = 100;
        public int NdrLower { get; private set; } = 100;
        private byte[] ndrCounts = new byte[6];
        private readonly List<byte> ndrStatus = new List<byte>(), ndrDispenseStatus = new List<byte>();
        private byte ndrId;
        private const string NdrSerial = "NDR-SIM00001";

        public Board(string options = "")
        {
            Name = "board";
            foreach (var opt in options.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = opt.Split('=');
                int value = kv[1].StartsWith("0x") ? Convert.ToInt32(kv[1], 16) : int.Parse(kv[1]);
                if (kv[0] == "version") version = (byte)value;
                else if (kv[0] == "length") length = value;
                else if (kv[0] == "product") product = (byte)value;
            }
            random.NextBytes(serial);
        }

        private DateTime Now => DateTime.Now + clockOffset;

        /// <summary>
        /// The board's 4-byte stamp: month, day, hour, minute, second and a 6-bit counter.
        /// </summary>
        private uint Stamp()
        {
            var t = Now;
            counter = (counter + 1) & 0x3F;
            return (uint)t.Month << 28 | (uint)t.Day << 23 | (uint)t.Hour << 18 | (uint)t.Minute << 12
                 | (uint)t.Second << 6 | (uint)counter;
        }

        /// <summary>
        /// Frames and writes a reply: fill sets the payload, then the stamp (where it leaves an 0x80
        /// frame's AES block whole), checksum and tail are added. A 64-byte frame keeps 0xFA out of
        /// bytes 31..62 by stepping the counter.
        /// </summary>
        private byte[] Send(byte cmd, Action<byte[]> fill, int len = 0, byte[] stamp = null)
        {
            if (len == 0) len = length;
            byte[] d = new byte[len];
            d[0] = 0xF5;
            d[1] = cmd;
            fill?.Invoke(d);
            do
            {
                if (cmd != 0x80 || len - 6 >= 20)
                    Array.Copy(stamp ?? BitConverter.GetBytes(Stamp()), 0, d, len - 6, 4);
                d[len - 2] = 0;
                for (int i = 0; i < len - 2; i++)
                    d[len - 2] ^= d[i];
                d[len - 1] = 0xFA;
            } while (stamp == null && Array.IndexOf(d, (byte)0xFA, Math.Min(31, len - 1)) != len - 1);
            Write(d);
            return d;
        }

        private void Write(byte[] d)
        {
            lock (sendLock)
            {
                Print("send " + BitConverter.ToString(d));
                cable.Write(d);
            }
        }

        private void Status(byte cmd)
        {
            Send(cmd, d => { d[2] = (byte)Flags; d[3] = (byte)(Flags >> 8); d[4] = Error; });
        }

        protected override void Received(byte[] data)
        {
            lock (input)
            {
                input.AddRange(data);
                while (true)
                {
                    int head = input.IndexOf(0xF5);
                    if (head < 0) { input.Clear(); return; }
                    input.RemoveRange(0, head);
                    if (input.Count < length) return;
                    if (input[length - 1] != 0xFA) { input.RemoveAt(0); continue; }
                    byte[] frame = input.GetRange(0, length).ToArray();
                    input.RemoveRange(0, length);
                    Print("recv " + BitConverter.ToString(frame));
                    try { Handle(frame); }
                    catch (Exception ex) { Print("error " + ex.Message); }
                }
            }
        }

        private void Handle(byte[] f)
        {
            switch (f[1])
            {
                case 0x00: Crypto(f); break;
                case 0x01: Status(0x81); break;
                case 0x02:
                    if (f[2] == 0x00)
                    {
                        Flags &= 0xFF00;
                        int index;
                        do index = random.Next(1, 11); while (index == aes.IndexIV);
                        aes.IndexIV = index;
                        SendCrypto((byte)index, 0x03, 0x03);
                    }
                    else if (f[2] == 0x02)
                    {
                        Error = 0;
                        Status(0x81);
                    }
                    break;
                case 0x0C:
                case 0x0D:
                    ushort mask = (ushort)(BitConverter.ToUInt16(f, 2) & 0x00FF);
                    Flags = f[1] == 0x0C ? (ushort)(Flags | mask) : (ushort)(Flags & ~mask);
                    Status((byte)(f[1] | 0x80));
                    break;
                case 0x0E:
                    Flags |= (ushort)ioComponent.Flag.RELAY;
                    new Timer(_ => Flags &= unchecked((ushort)~ioComponent.Flag.RELAY), null, 100, Timeout.Infinite);
                    break;
                case 0x03: Time(f); break;
                case 0x08: break;
                case 0x0A:
                case 0x0B: Hopper(f); break;
                case 0x10:
                    if (pendingToken != null && f.Skip(2).Take(4).SequenceEqual(pendingToken))
                        pendingToken = null;
                    break;
                case 0x11: Nde(f); break;
                case 0x13: Reader(f); break;
                case 0x14: Ndr(f); break;
            }
        }

        #region board
        private void Crypto(byte[] f)
        {
            if (f[2] != 0)
                aes.IndexIV = f[2];
            byte[] block = aes.Decrypt(f.Skip(4).Take(16).ToArray());
            if (block[0] == 0 && block[1] == 0)
                SendCrypto(f[2], product, version, 0, 0);
            else if (block[0] == 1 && block[1] == 1)
            {
                Enabled = true;
                SendCrypto(0, 1, 1);
            }
            else if (block[0] == 2 && block[1] == 2)
            {
                Enabled = false;
                SendCrypto(0, 2, 2);
            }
        }

        private void SendCrypto(byte index, params byte[] head)
        {
            byte[] block = new byte[16];
            random.NextBytes(block);
            Array.Copy(head, block, head.Length);
            if (head.Length == 4)
                Array.Copy(serial, 0, block, 4, 12);
            byte[] cipher = aes.Encrypt(block);
            Send(0x80, d => { d[2] = index; Array.Copy(cipher, 0, d, 4, 16); });
        }

        private void Time(byte[] f)
        {
            if (f[2] == 0)
            {
                var set = new DateTime(f[9] + 2000, f[8], f[7], f[6], f[5], f[4]);
                clockOffset = set - DateTime.Now;
                lastSet = set;
            }
            var t = Now;
            Send(0x83, d =>
            {
                d[2] = f[2];
                d[3] = (byte)(t.Millisecond / 4);
                d[4] = (byte)t.Second; d[5] = (byte)t.Minute; d[6] = (byte)t.Hour;
                d[7] = (byte)t.Day; d[8] = (byte)t.Month; d[9] = (byte)(t.Year - 2000);
                d[10] = (byte)(t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek);
                if (f[2] == 1)
                {
                    d[11] = (byte)lastSet.Minute; d[12] = (byte)lastSet.Hour; d[13] = (byte)lastSet.Day;
                    d[14] = (byte)lastSet.Month; d[15] = (byte)(lastSet.Year - 2000);
                }
            });
        }

        public override void Control(string line)
        {
            var w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            switch (w[0])
            {
                case "ping": Send(0x88, null); break;
                case "input":
                    var flag = (ushort)(ioComponent.Flag)Enum.Parse(typeof(ioComponent.Flag), w[1].ToUpper());
                    Flags = w[2] == "on" ? (ushort)(Flags | flag) : (ushort)(Flags & ~flag);
                    Status(0x8F);
                    break;
                case "error":
                    Error = Convert.ToByte(w[1], 16);
                    Status(0x8F);
                    break;
                case "raw": Write(Hex(string.Concat(w.Skip(1)))); break;
                case "token": Token(w.Length > 1 && w[1] == "lost"); break;
                case "hopper": Tokens = uint.Parse(w[1]); break;
                case "leak": leakCount = uint.Parse(w[1]); break;
                case "card": Card(w); break;
                case "badkey": Card(w); break;
                case "qr":
                    if ((readerSetting & 0x41) == 0x41)
                    {
                        byte[] text = Encoding.ASCII.GetBytes(line.Trim().Substring(3));
                        Send(0x93, d => { d[2] = 2; Array.Copy(text, 0, d, 3, Math.Min(text.Length, 55)); }, 64);
                    }
                    break;
                case "nde": NdeNotes = int.Parse(w[1]); break;
                case "ndr": NdrUpper = int.Parse(w[1]); NdrLower = int.Parse(w[2]); break;
                default: Print("unknown control " + line); break;
            }
        }
        #endregion

        #region token acceptor and hopper
        /// <summary>
        /// Sends a token frame while TOKEN_IN_ENABLE is on; without a confirm within 500 ms the very
        /// same frame goes again. "lost" drops the confirm, as a noisy line would.
        /// </summary>
        private void Token(bool lost)
        {
            if ((Flags & (ushort)ioComponent.Flag.TOKEN_IN_ENABLE) == 0) return;
            byte[] stamp = BitConverter.GetBytes(Stamp());
            byte[] pending = lost ? new byte[4] { 0xFF, 0xFF, 0xFF, 0xFF } : stamp;
            pendingToken = pending;
            byte[] frame = Send(0x90, null, 0, stamp);
            new Thread(() =>
            {
                Thread.Sleep(500);
                if (pendingToken == pending)
                {
                    pendingToken = null;
                    Write(frame);
                }
            }) { IsBackground = true }.Start();
        }

        private void Hopper(byte[] f)
        {
            bool old = version < 0x22;
            byte id = f[1];
            byte code = old ? (id == 0x0B ? (byte)0 : (byte)1) : f[2];
            if (!old && code > 1)
            {
                switch (code)
                {
                    case 0x02:
                        Send(0x8A, d =>
                        {
                            d[2] = 2;
                            Array.Copy(BitConverter.GetBytes(lastPaid), 0, d, 3, 4);
                            Array.Copy(BitConverter.GetBytes(lastSetting), 0, d, 7, 4);
                            Array.Copy(BitConverter.GetBytes(accumulation), 0, d, 12, 4);
                        });
                        break;
                    case 0x04: Send(0x8A, d => d[2] = 4); break;
                    case 0x05:
                        if (f[3] == 0) leakCount = 0;
                        Send(0x8A, d => { d[2] = 5; Array.Copy(BitConverter.GetBytes(leakCount), 0, d, 3, 3); });
                        break;
                    case 0x06:
                        accumulation = BitConverter.ToUInt32(f, 4);
                        Send(0x8A, d => d[2] = 6);
                        break;
                }
                return;
            }
            uint count = code == 0 ? Tokens : (uint)(f[old ? 2 : 3] | f[old ? 3 : 4] << 8 | f[old ? 4 : 5] << 16);
            new Thread(() => Pay(id, code, count, old)) { IsBackground = true }.Start();
        }

        private void Pay(byte id, byte code, uint count, bool old)
        {
            lastSetting = count;
            lastPaid = 0;
            bool dry = count > Tokens;
            byte reply = (byte)(id | 0x80);
            Action<byte[]> frame(uint paid, bool done) => d =>
            {
                if (old)
                {
                    Array.Copy(BitConverter.GetBytes(paid), 0, d, 2, 3);
                    d[5] = (byte)(done ? 0 : 1);
                    return;
                }
                d[2] = code;
                Array.Copy(BitConverter.GetBytes(paid), 0, d, 3, 3);
                d[6] = (byte)(done ? 0 : 1);
                if (done)
                {
                    d[11] = (byte)(dry ? 0x40 : 0);
                    Array.Copy(BitConverter.GetBytes(accumulation), 0, d, 12, 4);
                }
            };
            while (lastPaid < count && Tokens > 0)
            {
                Thread.Sleep(20);
                Tokens--;
                lastPaid++;
                accumulation++;
                Send(reply, frame(lastPaid, false));
            }
            Send(reply, frame(lastPaid, true));
        }
        #endregion

        #region card reader
        private void Card(string[] w)
        {
            if (w.Length > 1 && w[1] == "off")
            {
                cardUid = null;
                return;
            }
            if ((readerSetting & 0x48) != 0x48) return;
            cardUid = Hex(w[1]);
            cardText = w[0] == "card" && w.Length > 2 ? Encoding.ASCII.GetBytes(string.Join(" ", w.Skip(2))) : new byte[0];
            SendCard(w[0] == "card" ? (byte)1 : (byte)3, w[0] == "card" ? cardText : new byte[0]);
        }

        /// <summary>
        /// 64-byte card frame: kind, uid, the card's 8-byte serial (from its uid), then its data.
        /// </summary>
        private void SendCard(byte kind, byte[] text)
        {
            Send(0x93, d =>
            {
                d[2] = kind;
                Array.Copy(cardUid, 0, d, 3, 4);
                for (int i = 0; i < 8; i++)
                    d[7 + i] = (byte)(cardUid[i % 4] ^ (0x10 * i));
                Array.Copy(text, 0, d, 15, Math.Min(text.Length, 43));
            }, 64);
        }

        private void Reader(byte[] f)
        {
            if (f[2] == 6)
            {
                readerSetting = f[3];
                Send(0x93, d => { d[2] = 6; d[3] = readerSetting; });
            }
            else if (f[2] == 5)
            {
                if (cardUid == null)
                {
                    Send(0x93, d => { d[2] = 4; d[3] = 0x02; });
                    return;
                }
                int end = length - 7;
                while (end >= 3 && f[end] == 0) end--;
                cardText = f.Skip(3).Take(end - 2).ToArray();
                SendCard(0, cardText);
            }
        }
        #endregion

        #region NDE
        private void Nde(byte[] f)
        {
            byte[] ict = f.Skip(2).Take(10).ToArray();
            byte sum = 0;
            for (int i = 0; i < 8; i++) sum += ict[i];
            if (ict[0] != 0x02 || ict[9] != 0x03 || ict[8] != sum)
            {
                Send(0x91, d => d[2] = 0x0A);
                return;
            }
            Send(0x91, d => d[2] = 0x06);
            char cmd = (char)ict[3];
            new Thread(() =>
            {
                Thread.Sleep(30);
                if (cmd == 'S')
                    NdeReply(ict, 's', ndeStatus, ndeCode, '0', '0');
                else if (cmd == 'I')
                {
                    if (ict[7] == '1' || ict[7] == '3') ndeCount = 0;
                    if (ict[7] == '2' || ict[7] == '3') { ndeStatus = 'r'; ndeCode = '0'; }
                    NdeReply(ict, 'i', '0', '0', '0', (char)ict[7]);
                }
                else if (cmd == 'B')
                {
                    int want = int.Parse(Encoding.ASCII.GetString(ict, 5, 3));
                    int paid = Math.Min(want, NdeNotes);
                    NdeNotes -= paid;
                    ndeCount += paid;
                    string digits = paid.ToString("D3");
                    NdeReply(ict, 'b', '0', digits[0], digits[1], digits[2]);
                    if (paid < want)
                    {
                        ndeStatus = 'e';
                        ndeCode = '1';
                        NdeReply(ict, 'E', '1', '0', '0', '0');
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void NdeReply(byte[] request, params char[] body)
        {
            byte[] ict = new byte[10];
            ict[0] = 0x02; ict[1] = request[1]; ict[2] = request[2];
            for (int i = 0; i < 5; i++) ict[3 + i] = (byte)body[i];
            for (int i = 0; i < 8; i++) ict[8] += ict[i];
            ict[9] = 0x03;
            Send(0x91, d => Array.Copy(ict, 0, d, 2, 10));
        }
        #endregion

        #region NDR
        private void Ndr(byte[] f)
        {
            int n = f[3];
            byte x = 0;
            for (int i = 2; i < 7 + n; i++) x ^= f[i];
            // Dispenses take two payload bytes, one for a single cassette, the rest none.
            int size = f[6] == 0x32 || f[6] == 0x33 ? 2 : f[6] == 0x38 || f[6] == 0x39 ? 1 : 0;
            if (x != f[7 + n] || n != size)
            {
                NdrSend(0x02);
                return;
            }
            byte[] p = f.Skip(7).Take(n).ToArray();
            switch (f[6])
            {
                case 0x0A: NdrSend(0x01); break;
                case 0x32: NdrSend(0x01); NdrDispense(p[0], p[1], true); break;
                case 0x33: NdrSend(0x01); NdrDispense(p[0], p[1], false); break;
                case 0x38: NdrSend(0x01); NdrDispense(p[0], 0, true); break;
                case 0x39: NdrSend(0x01); NdrDispense(0, p[0], true); break;
                case 49:
                    NdrSend(0x00, (byte)(NdrUpper > 0 ? 0 : 1), (byte)(NdrLower > 0 ? 0 : 1));
                    break;
                case 0x19: NdrSend(0x00, History(ndrStatus, true)); break;
                case 64: NdrSend(0x00, (byte)((NdrUpper > 0 ? 1 : 0) + (NdrLower > 0 ? 1 : 0))); break;
                case 52: NdrSend(0x00, ndrCounts); break;
                case 53: NdrSend(0x00, History(ndrDispenseStatus, false)); break;
                case 0x0C: NdrSend(0x00, Encoding.ASCII.GetBytes(NdrSerial)); break;
                default: NdrSend(0x02); break;
            }
        }

        /// <summary>
        /// Dispense id, then the newest status and five older ones; the machine status history
        /// puts them at every other byte.
        /// </summary>
        private byte[] History(List<byte> list, bool spaced)
        {
            byte[] p = new byte[spaced ? 13 : 7];
            p[0] = ndrId;
            for (int i = 0; i < 6; i++)
            {
                byte s = i < list.Count ? list[list.Count - 1 - i] : (byte)0;
                p[spaced ? 2 + 2 * i : 1 + i] = s;
            }
            return p;
        }

        private void NdrDispense(int upper, int lower, bool pay)
        {
            int up = Math.Min(upper, NdrUpper), dn = Math.Min(lower, NdrLower);
            if (pay)
            {
                NdrUpper -= up;
                NdrLower -= dn;
            }
            ndrId++;
            ndrCounts = new byte[] { (byte)upper, (byte)up, (byte)lower, (byte)dn, 0, 0 };
            bool ok = up == upper && dn == lower;
            ndrDispenseStatus.Add(ok ? (byte)0x22 : (byte)0x33);
            ndrStatus.Add(ok ? (byte)0x00 : up < upper ? (byte)0x19 : (byte)0x1C);
        }

        private void NdrSend(byte cmd, params byte[] payload)
        {
            byte[] p = new byte[6 + payload.Length];
            p[0] = 0x09; p[1] = (byte)payload.Length; p[2] = 0x01; p[3] = 0x00; p[4] = cmd;
            Array.Copy(payload, 0, p, 5, payload.Length);
            for (int i = 0; i < p.Length - 1; i++) p[p.Length - 1] ^= p[i];
            Send(0x94, d => Array.Copy(p, 0, d, 2, p.Length));
        }
        #endregion
    }
}
