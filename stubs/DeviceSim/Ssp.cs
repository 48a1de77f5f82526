// Stand-ins for the NV200 note validator and the SMART Hopper (SSP devices, not rebuilt). They
// answer only their own address, run the eSSP key exchange and encryption with ITLlib's packet
// code, and compute every reply from their state (../shared/ssp.md).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ITLlib;

namespace DeviceSim
{
    public abstract class SspDevice : SimDevice
    {
        private readonly SSPComms.PacketReader reader = new SSPComms.PacketReader();
        private readonly byte address;
        private readonly Random random = new Random();
        private ulong generator, modulus, slaveRandom;
        private byte[] key;
        private uint expected;
        private bool resetPending;
        protected bool enabled;
        protected byte protocol = 6;
        protected readonly Queue<byte[]> events = new Queue<byte[]>();
        public uint Serial { get; } = 1234567;

        protected SspDevice(byte address)
        {
            this.address = address;
        }

        protected override void Received(byte[] data)
        {
            lock (reader)
                foreach (byte b in data)
                {
                    byte[] packet = reader.Add(b);
                    // Only the address bits are compared and the sequence flag in bit 7 is never
                    // checked, so a repeated packet runs its command again, whereas an SSP device
                    // answers a repeat with its last reply without running the command.
                    if (packet == null || (packet[0] & 0x7F) != address)
                        continue;
                    byte[] request = packet.Skip(1).ToArray();
                    byte[] reply;
                    if (request.Length > 0 && request[0] == 0x7E)
                    {
                        if (key == null)
                            reply = new byte[] { 0xFA };
                        else
                        {
                            byte[] plain = SSPComms.Decrypt(key, request, out uint count);
                            if (plain == null || count != expected)
                            {
                                Print("dropped packet with count " + count);
                                continue;
                            }
                            expected++;
                            byte[] keyUsed = key;
                            reply = SSPComms.Encrypt(keyUsed, count, Handle(plain));
                        }
                    }
                    else
                        reply = Handle(request);
                    cable.Write(SSPComms.Frame(packet[0], reply));
                }
        }

        private byte[] Handle(byte[] r)
        {
            byte[] reply = Answer(r);
            Print("cmd " + BitConverter.ToString(r) + " -> " + BitConverter.ToString(reply));
            return reply;
        }

        private byte[] Answer(byte[] r)
        {
            switch (r[0])
            {
                case 0x11: return Ok();
                case 0x4A: generator = BitConverter.ToUInt64(r, 1); return Ok();
                case 0x4B: modulus = BitConverter.ToUInt64(r, 1); return Ok();
                case 0x4C:
                    if (generator == 0 || modulus == 0)
                        return new byte[] { 0xF8 };
                    slaveRandom = (ulong)random.Next(0x1000, 0x7FFFFFFF) % modulus;
                    ulong host = BitConverter.ToUInt64(r, 1);
                    key = SSPComms.Key(0x0123456701234567, SSPComms.ModPow(host, slaveRandom, modulus));
                    expected = 0;
                    return Ok(BitConverter.GetBytes(SSPComms.ModPow(generator, slaveRandom, modulus)));
                case 0x06:
                    if (r[1] > 7)
                        return new byte[] { 0xF8 };
                    protocol = r[1];
                    return Ok();
                case 0x01:
                    // The reply still goes out with the old key; the key is gone after it.
                    resetPending = true;
                    enabled = false;
                    events.Clear();
                    key = null;
                    return Ok();
                case 0x0A: enabled = true; return Ok();
                case 0x09: enabled = false; return Ok();
                case 0x0C: return Ok(BitConverter.GetBytes(Serial).Reverse().ToArray());
                case 0x07:
                    if (resetPending)
                    {
                        resetPending = false;
                        return Ok(0xF1);
                    }
                    if (!enabled)
                        return Ok(0xE8);
                    lock (events)
                        return events.Count > 0 ? Ok(events.Dequeue()) : Ok();
                default:
                    return Command(r) ?? new byte[] { 0xF2 };
            }
        }

        protected static byte[] Ok(params byte[] data)
        {
            return new byte[] { 0xF0 }.Concat(data).ToArray();
        }

        /// <summary>Loses the eSSP key, as after a link fault: the next encrypted command gets 0xFA.</summary>
        protected void Forget()
        {
            key = null;
        }

        protected void Event(params byte[] data)
        {
            lock (events)
                events.Enqueue(data);
        }

        /// <summary>The device's own commands; null for one it does not model.</summary>
        protected abstract byte[] Command(byte[] r);
    }

    public class Nv200 : SspDevice
    {
        private static readonly int[] Notes = { 20, 50, 100, 200, 500, 1000 };
        private ushort inhibits;
        private byte lastReject;

        public Nv200() : base(0x00)
        {
            Name = "nv200";
        }

        public override void Control(string line)
        {
            var w = line.Trim().Split(' ');
            switch (w[0])
            {
                case "note":
                    int ch = int.Parse(w[1]);
                    if (enabled && (inhibits & (1 << (ch - 1))) != 0)
                    {
                        Event(0xEF, (byte)ch);
                        Event(0xCC);
                        Event(0xEE, (byte)ch);
                        Event(0xEB);
                    }
                    else
                        Reject(0x06);
                    break;
                case "reject": Reject(0x01); break;
                case "cashbox": Event(w[1] == "off" ? (byte)0xE3 : (byte)0xE4); break;
                default: Print("unknown control " + line); break;
            }
        }

        private void Reject(byte reason)
        {
            lastReject = reason;
            Event(0xED);
            Event(0xEC);
        }

        protected override byte[] Command(byte[] r)
        {
            switch (r[0])
            {
                case 0x02: inhibits = BitConverter.ToUInt16(r, 1); return Ok();
                case 0x17: return Ok(lastReject);
                case 0x05:
                    var d = new List<byte> { 0x00 };
                    d.AddRange(Encoding.ASCII.GetBytes("0400PHP"));
                    d.AddRange(new byte[3]);
                    d.Add((byte)Notes.Length);
                    d.AddRange(Notes.Select(n => (byte)Math.Min(n, 255)));
                    d.AddRange(new byte[Notes.Length]);
                    d.AddRange(new byte[] { 0, 0, 100, protocol });
                    foreach (var n in Notes)
                        d.AddRange(Encoding.ASCII.GetBytes("PHP"));
                    foreach (var n in Notes)
                        d.AddRange(BitConverter.GetBytes(n));
                    return Ok(d.ToArray());
            }
            return null;
        }
    }

    public class SmartHopper : SspDevice
    {
        private static readonly int[] Coins = { 100, 500, 1000, 2000 };
        public int[] Levels { get; } = new int[4];

        public SmartHopper() : base(0x10)
        {
            Name = "hopper";
        }

        public override void Control(string line)
        {
            if (line.Trim() == "forget")
                Forget();
            else
                Print("unknown control " + line);
        }

        private int Coin(byte[] r, int index)
        {
            return Encoding.ASCII.GetString(r, index + 4, 3) == "PHP" ? Array.IndexOf(Coins, BitConverter.ToInt32(r, index)) : -1;
        }

        protected override byte[] Command(byte[] r)
        {
            switch (r[0])
            {
                case 0x05:
                    var d = new List<byte> { 0x03 };
                    d.AddRange(Encoding.ASCII.GetBytes("0300PHP"));
                    d.Add(protocol);
                    d.Add((byte)Coins.Length);
                    foreach (var c in Coins)
                        d.AddRange(BitConverter.GetBytes((ushort)c));
                    foreach (var c in Coins)
                        d.AddRange(Encoding.ASCII.GetBytes("PHP"));
                    foreach (var c in Coins)
                        d.AddRange(BitConverter.GetBytes(c));
                    return Ok(d.ToArray());
                case 0x34:
                    int coin = Coin(r, 3);
                    if (coin < 0)
                        return new byte[] { 0xF4 };
                    short level = BitConverter.ToInt16(r, 1);
                    Levels[coin] = level == 0 ? 0 : Levels[coin] + level;
                    return Ok();
                case 0x35:
                    coin = Coin(r, 1);
                    return coin < 0 ? new byte[] { 0xF4 } : Ok(BitConverter.GetBytes((ushort)Levels[coin]));
                case 0x3F:
                    Array.Clear(Levels, 0, Levels.Length);
                    Event(0xC2);
                    Event(0xC3);
                    return Ok();
                case 0x33:
                    return Payout(Greedy(BitConverter.ToInt32(r, 1)));
                case 0x46:
                    int[] counts = new int[Coins.Length];
                    for (int i = 0; i < r[1]; i++)
                    {
                        int c = Coin(r, 2 + 9 * i + 2);
                        if (c < 0)
                            return new byte[] { 0xF4 };
                        counts[c] += BitConverter.ToInt16(r, 2 + 9 * i);
                    }
                    return Payout(counts);
            }
            return null;
        }

        /// <summary>Largest coins first; null when the amount cannot be paid exactly.</summary>
        private int[] Greedy(int amount)
        {
            int[] counts = new int[Coins.Length];
            for (int i = Coins.Length - 1; i >= 0; i--)
            {
                counts[i] = Math.Min(Levels[i], amount / Coins[i]);
                amount -= counts[i] * Coins[i];
            }
            return amount == 0 ? counts : null;
        }

        private byte[] Payout(int[] counts)
        {
            if (!enabled)
                return new byte[] { 0xF5, 0x04 };
            if (counts == null)
                return new byte[] { 0xF5, 0x02 };
            if (counts.Where((n, i) => n > Levels[i]).Any())
                return new byte[] { 0xF5, 0x01 };
            int amount = 0;
            for (int i = 0; i < Coins.Length; i++)
            {
                Levels[i] -= counts[i];
                amount += counts[i] * Coins[i];
            }
            byte[] value = new byte[] { 1 }.Concat(BitConverter.GetBytes(amount)).Concat(Encoding.ASCII.GetBytes("PHP")).ToArray();
            Event(new byte[] { 0xDA }.Concat(value).ToArray());
            Event(new byte[] { 0xD2 }.Concat(value).ToArray());
            return Ok();
        }
    }
}
