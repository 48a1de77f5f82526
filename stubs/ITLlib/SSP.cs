// Replacement for the validator maker's SSP comms library (ITLlib), written from the library's
// callers: only the members they use. It frames, stuffs and CRC-checks SSP packets, encrypts them
// (eSSP: AES-128 ECB with a Diffie-Hellman key), and sends them on the serial port with the
// command's timeout and retry level. Its packet, CRC and crypto helpers are public so the SSP
// stand-ins reuse them.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Threading;

namespace ITLlib
{
    public class SSP_FULL_KEY
    {
        public ulong FixedKey;
        public ulong VariableKey;
    }

    public class SSP_KEYS
    {
        public ulong Generator;
        public ulong Modulus;
        public ulong HostRandom;
        public ulong HostInter;
        public ulong SlaveInterKey;
        public ulong KeyHost;
    }

    public class SSP_COMMAND
    {
        public string ComPort = "";
        public int BaudRate = 9600;
        public byte SSPAddress;
        public uint Timeout = 500;
        public byte RetryLevel;
        public bool EncryptionStatus;
        public SSP_FULL_KEY Key = new SSP_FULL_KEY();
        public byte[] CommandData = new byte[255];
        public byte CommandDataLength;
        public byte[] ResponseData = new byte[255];
        public byte ResponseDataLength;
    }

    public class SSPComms
    {
        private SerialPort port;
        private bool sequence;
        private uint count;
        private readonly Random random = new Random();

        public bool OpenSSPComPort(SSP_COMMAND cmd)
        {
            try
            {
                CloseComPort();
                port = new SerialPort(cmd.ComPort, cmd.BaudRate, Parity.None, 8, StopBits.Two);
                port.Open();
                return true;
            }
            catch (Exception)
            {
                port = null;
                return false;
            }
        }

        public bool CloseComPort()
        {
            try
            {
                port?.Close();
            }
            catch (Exception)
            {
            }
            port = null;
            return true;
        }

        /// <summary>
        /// Sends CommandData and waits up to Timeout ms for the reply, sending again up to
        /// RetryLevel times; false when no valid reply came.
        /// </summary>
        public bool SSPSendCommand(SSP_COMMAND cmd)
        {
            if (port == null || !port.IsOpen)
                return false;
            byte[] data = new byte[cmd.CommandDataLength];
            Array.Copy(cmd.CommandData, data, data.Length);
            byte[] key = Key(cmd.Key.FixedKey, cmd.Key.VariableKey);
            if (cmd.EncryptionStatus)
                data = Encrypt(key, count, data);
            sequence = !sequence;
            byte seqId = (byte)((sequence ? 0x80 : 0) | cmd.SSPAddress);
            byte[] frame = Frame(seqId, data);
            for (int attempt = 0; attempt <= cmd.RetryLevel; attempt++)
            {
                try
                {
                    port.DiscardInBuffer();
                    port.Write(frame, 0, frame.Length);
                    byte[] reply = Read(cmd.Timeout, seqId);
                    if (reply == null)
                        continue;
                    if (reply.Length > 0 && reply[0] == 0x7E && cmd.EncryptionStatus)
                    {
                        reply = Decrypt(key, reply, out uint replyCount);
                        if (reply == null || replyCount != count)
                            return false;
                    }
                    if (cmd.EncryptionStatus)
                        count++;
                    Array.Copy(reply, cmd.ResponseData, reply.Length);
                    cmd.ResponseDataLength = (byte)reply.Length;
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        private byte[] Read(uint timeout, byte seqId)
        {
            var reader = new PacketReader();
            var end = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < end)
            {
                if (port.BytesToRead == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                byte[] packet = reader.Add((byte)port.ReadByte());
                if (packet != null && packet[0] == seqId)
                {
                    byte[] data = new byte[packet.Length - 1];
                    Array.Copy(packet, 1, data, 0, data.Length);
                    return data;
                }
            }
            return null;
        }

        /// <summary>Picks the generator and modulus primes and the host's random and intermediate keys.</summary>
        public bool InitiateSSPHostKeys(SSP_KEYS keys, SSP_COMMAND cmd)
        {
            keys.Modulus = RandomPrime(0x40000000, 0x7FFFFFFF);
            keys.Generator = RandomPrime(0x1000, (int)keys.Modulus - 1);
            keys.HostRandom = (ulong)random.Next(0x1000, 0x7FFFFFFF) % keys.Modulus;
            keys.HostInter = ModPow(keys.Generator, keys.HostRandom, keys.Modulus);
            return true;
        }

        /// <summary>The host's key from the device's intermediate key; packet counting starts over.</summary>
        public bool CreateSSPHostEncryptionKey(SSP_KEYS keys)
        {
            keys.KeyHost = ModPow(keys.SlaveInterKey, keys.HostRandom, keys.Modulus);
            count = 0;
            return true;
        }

        private ulong RandomPrime(int min, int max)
        {
            while (true)
            {
                ulong n = (ulong)random.Next(min, max) | 1;
                bool prime = n > 2;
                for (ulong d = 3; prime && d * d <= n; d += 2)
                    prime = n % d != 0;
                if (prime)
                    return n;
            }
        }

        public static ulong ModPow(ulong b, ulong e, ulong m)
        {
            ulong result = 1;
            b %= m;
            for (; e > 0; e >>= 1, b = b * b % m)
                if ((e & 1) != 0)
                    result = result * b % m;
            return result;
        }

        /// <summary>CRC-16, polynomial 0x8005, seed 0xFFFF.</summary>
        public static ushort Crc(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>STX, SEQ/ID, LENGTH, DATA, CRC; every 0x7F after the STX is sent twice.</summary>
        public static byte[] Frame(byte seqId, byte[] data)
        {
            byte[] body = new byte[data.Length + 4];
            body[0] = seqId;
            body[1] = (byte)data.Length;
            Array.Copy(data, 0, body, 2, data.Length);
            ushort crc = Crc(body, 0, data.Length + 2);
            body[data.Length + 2] = (byte)crc;
            body[data.Length + 3] = (byte)(crc >> 8);
            var frame = new List<byte> { 0x7F };
            foreach (byte b in body)
            {
                frame.Add(b);
                if (b == 0x7F)
                    frame.Add(0x7F);
            }
            return frame.ToArray();
        }

        /// <summary>Key: FixedKey then VariableKey, 8 bytes each, little-endian.</summary>
        public static byte[] Key(ulong fixedKey, ulong variableKey)
        {
            byte[] key = new byte[16];
            Array.Copy(BitConverter.GetBytes(fixedKey), 0, key, 0, 8);
            Array.Copy(BitConverter.GetBytes(variableKey), 0, key, 8, 8);
            return key;
        }

        private static ICryptoTransform Aes(byte[] key, bool encrypt)
        {
            var aes = System.Security.Cryptography.Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            return encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        }

        /// <summary>0x7E, then eLENGTH, eCOUNT, eDATA, random packing and eCRC, encrypted.</summary>
        public static byte[] Encrypt(byte[] key, uint count, byte[] data)
        {
            int length = (data.Length + 7 + 15) / 16 * 16;
            byte[] plain = new byte[length];
            new Random().NextBytes(plain);
            plain[0] = (byte)data.Length;
            Array.Copy(BitConverter.GetBytes(count), 0, plain, 1, 4);
            Array.Copy(data, 0, plain, 5, data.Length);
            ushort crc = Crc(plain, 0, length - 2);
            plain[length - 2] = (byte)crc;
            plain[length - 1] = (byte)(crc >> 8);
            byte[] result = new byte[length + 1];
            result[0] = 0x7E;
            Aes(key, true).TransformBlock(plain, 0, length, result, 1);
            return result;
        }

        /// <summary>The plain DATA of an encrypted packet (starting with 0x7E), or null when its CRC fails.</summary>
        public static byte[] Decrypt(byte[] key, byte[] data, out uint count)
        {
            count = 0;
            int length = data.Length - 1;
            if (length < 16 || length % 16 != 0)
                return null;
            byte[] plain = new byte[length];
            Aes(key, false).TransformBlock(data, 1, length, plain, 0);
            if (Crc(plain, 0, length - 2) != (ushort)(plain[length - 2] | plain[length - 1] << 8) || plain[0] > length - 7)
                return null;
            count = BitConverter.ToUInt32(plain, 1);
            byte[] result = new byte[plain[0]];
            Array.Copy(plain, 5, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Takes bytes one at a time and returns SEQ/ID followed by DATA once a whole packet with a
        /// good CRC has come; a doubled 0x7F is one 0x7F, a single one starts a new packet.
        /// </summary>
        public class PacketReader
        {
            private readonly List<byte> buffer = new List<byte>();
            private bool inPacket, stuffed;

            public byte[] Add(byte b)
            {
                if (b == 0x7F && !stuffed)
                {
                    stuffed = true;
                    return null;
                }
                if (stuffed)
                {
                    stuffed = false;
                    if (b != 0x7F || !inPacket)
                    {
                        inPacket = true;
                        buffer.Clear();
                        if (b == 0x7F)
                            return null;
                    }
                }
                if (!inPacket)
                    return null;
                buffer.Add(b);
                if (buffer.Count < 2 || buffer.Count < buffer[1] + 4)
                    return null;
                inPacket = false;
                int n = buffer[1];
                if (Crc(buffer.ToArray(), 0, n + 2) != (ushort)(buffer[n + 2] | buffer[n + 3] << 8))
                    return null;
                byte[] packet = new byte[n + 1];
                packet[0] = buffer[0];
                buffer.CopyTo(2, packet, 1, n);
                return packet;
            }
        }
    }
}
