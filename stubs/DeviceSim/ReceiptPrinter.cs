// Stand-in for the serial ESC/POS receipt printer: a device, not rebuilt. It decodes what the
// library writes as code page 950, prints each printed line with the modes the ESC/GS codes
// switched on, and answers the paper status query (ESC v) from its paper state.
using System;
using System.Collections.Generic;
using System.Text;

namespace DeviceSim
{
    public class ReceiptPrinter : SimDevice
    {
        private readonly List<byte> line = new List<byte>();
        private readonly Queue<byte> pending = new Queue<byte>();
        private bool bold, big, center, low, off;
        private readonly Encoding big5 = Encoding.GetEncoding(950);

        public ReceiptPrinter()
        {
            Name = "printer";
        }

        public override void Control(string text)
        {
            switch (text.Trim())
            {
                case "paper low": low = true; break;
                case "paper ok": low = false; break;
                case "off": off = true; break;
                case "on": off = false; break;
                default: Print("unknown control " + text); break;
            }
        }

        protected override void Received(byte[] data)
        {
            lock (pending)
            {
                foreach (var b in data)
                    pending.Enqueue(b);
                while (pending.Count > 0)
                {
                    byte b = pending.Peek();
                    if (b == 0x1B || b == 0x1D)
                    {
                        byte[] code = pending.ToArray();
                        // Codes besides ESC @, i and v are taken as three bytes, though ESC/POS
                        // lengths vary; a longer code's extra bytes may land in the printed line.
                        int need = code.Length > 1 && (code[1] == '@' || code[1] == 'i' || code[1] == 'v') ? 2 : 3;
                        if (code.Length < need)
                            return;
                        for (int i = 0; i < need; i++)
                            pending.Dequeue();
                        Escape((char)code[0], (char)code[1], need > 2 ? code[2] : (byte)0);
                    }
                    else if (pending.Dequeue() == '\n')
                    {
                        string modes = (bold ? "B" : "") + (big ? "2" : "") + (center ? "C" : "");
                        Print("line [" + modes + "] " + big5.GetString(line.ToArray()).TrimEnd('\r'));
                        line.Clear();
                    }
                    else
                        line.Add(b);
                }
            }
        }

        private void Escape(char lead, char cmd, byte n)
        {
            // Any nonzero n sets big or bold and only 1 centres; ESC/POS reads size bits, the low
            // bit of ESC E, and 49 as centre too.
            if (lead == 0x1D && cmd == '!')
                big = n != 0;
            else if (cmd == 'E')
                bold = n != 0;
            else if (cmd == 'a')
                center = n == 1;
            else if (cmd == '@')
            {
                bold = big = center = false;
                Print("reset");
            }
            else if (cmd == 'i')
                Print("cut");
            else if (cmd == 'v' && !off)
            {
                Print("paper " + (low ? "low" : "ok"));
                byte status = low ? (byte)0x0C : (byte)0x00;
                // A printer takes a few milliseconds to answer.
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(10);
                    cable.Write(new[] { status });
                }) { IsBackground = true }.Start();
            }
        }
    }
}
