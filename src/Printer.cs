/*
 * Drives a receipt printer on a serial port by writing text and escape-sequence strings. The
 * constructor opens the port and resets the printer. Send reopens and re-initializes a closed port
 * before writing, while the private WriteLine returns at once on a closed port. The public
 * WriteLine lays up to three columns into fixed-width lines and hands each line to the private
 * WriteLine, which wraps it in style on/off codes. CheckPaper uses Query to send a status request
 * and collect the reply bytes, and ComPortScan uses CheckPaper to find a port that answers.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace io.api
{
    public class Printer
    {
        /// <summary>
        /// ESC @, which resets the printer's modes: sent by Initialize and after every paper check.
        /// </summary>
        private const string RESET = ESC + "@";
        private const string ESC = "\x1B";
        private const string GS = "\x1D";
        private const string FULL_CUTT = ESC + "i";
        private const string BOLD_ON = ESC + "E" + "\x01";
        private const string BOLD_OFF = ESC + "E" + "\x00";
        private const string DOUBLE_13 = GS + "!" + "\x12";
        private const string DOUBLE_ON = GS + "!" + "\x14";
        private const string DOUBLE_OFF = GS + "!" + "\x00";
        private const string CENTER = ESC + "a" + "\x01";
        private const string CENTER_OFF = ESC + "a" + "\x00";
        private const string CHECK_PAPER = ESC + "v";

        /// <summary>
        /// Bit flags: each style has its own bit (1, 16, 256), so styles combine with |. For
        /// example, Bold | Center is 257, and WriteLine tests each style with HasFlag.
        /// </summary>
        public enum FontAlign
        {
            Standard = 0,
            Bold = 1,
            BigSize = 1 << 4,
            Center = 1 << 8
        }

        public SerialPort Port { get; protected set; }
        public string PortName { get; set; }
        public event NewMessage OnNewMessage;
        public delegate void NewMessage(string msg);

        /// <summary>
        /// Spaces added before the left column and after the right column by the public WriteLine.
        /// For example, 2 turns "A" into "  A" and "B" into "B  ", and these spaces count in the
        /// width checks.
        /// </summary>
        public int Padding { get; set; }

        public Printer(string portName)
        {
            PortName = portName;
            Port = new SerialPort(portName);
            // Port converts each written string to bytes with code page 950; the column layout
            // below counts chars, not bytes.
            Port.Encoding = Encoding.GetEncoding(950);
            // Open throws if the port cannot be opened, so construction fails before Initialize;
            // ComPortScan relies on that exception to move on to the next port.
            Port.Open();
            Initialize();
        }

        public void Close()
        {
            Port.Close();
        }

        public void Open()
        {
            Port.Open();
        }

        /// <summary>
        /// Returns the first port whose printer answers the paper-status query, or an empty string
        /// if none does. Open errors are swallowed and the next port is tried. Each port is closed
        /// again after its query.
        /// </summary>
        public static string ComPortScan()
        {
            string[] ports = SerialPort.GetPortNames();
            foreach (var p in ports)
            {
                try
                {
                    Printer printer = new Printer(p);
                    Printer.PaperStatus st = printer.CheckPaper();
                    printer.Close();
                    // NotDetected means Query collected no byte before its timeout, so any reply
                    // at all, even one giving Low, counts as a printer.
                    if (st != Printer.PaperStatus.NotDetected)
                        return p;
                }
                catch
                { }
            }
            // The order from GetPortNames decides which port wins when several answer.
            return "";
        }

        public void Initialize()
        {
            if (Port.IsOpen)
            {
                // Dropping buffered bytes first keeps a stale reply from being read as the answer
                // to the next Query.
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                // Send finds the port open here and writes directly, so Initialize and Send do not
                // call each other in a loop.
                Send(RESET);
            }
        }

        /// <summary>
        /// Recreates and reopens the port when needed; after reopening, Initialize clears the
        /// buffers and sends RESET before the requested text is written.
        /// </summary>
        private void Send(string text)
        {
            if (Port == null)
                Port = new SerialPort(PortName);
            if (!Port.IsOpen)
            {
                Port.Open();
                Initialize();
            }
            Port.Write(text);
        }

        /// <summary>
        /// Resends the query every msecRetry ms until any byte arrives, then reads whatever is
        /// buffered. After msecTimeout ms the worker task is told to stop, and it has ended before
        /// this returns.
        /// </summary>
        private byte[] Query(string query, int msecRetry = 50, int msecTimeout = 200)
        {
            // Clearing before sending keeps old bytes from being taken as this reply.
            if (Port.IsOpen)
                Port.DiscardInBuffer();
            Send(query);
            List<byte> data = new List<byte>();
            var cancel = new CancellationTokenSource();
            var task = new Task(() => 
            {
                // With the defaults the first send is followed by a resend about every 50 ms, so
                // roughly four more sends fit in the 200 ms wait before cancellation.
                while (Port.BytesToRead == 0 && !cancel.IsCancellationRequested)
                {
                    Task.Delay(msecRetry).Wait();
                    if (Port.BytesToRead == 0)
                        Send(query);
                }
                // Reads only what is already buffered, so a reply that arrives in pieces can end
                // after the first piece; a -1 from ReadByte ends the task.
                while (Port.BytesToRead > 0 && !cancel.IsCancellationRequested)
                {
                    int v = Port.ReadByte();
                    if (0 <= v && v < 256) data.Add((byte)v);
                    else if (v == -1) return;
                };
            });
            task.Start();
            // Wait returns true as soon as the task finishes. Otherwise the flag is raised, and
            // the second Wait blocks until the task sees it, up to one msecRetry delay later, so
            // data is read only after the task has ended.
            if (!task.Wait(msecTimeout))
            {
                cancel.Cancel();
                task.Wait();
            }
            // Bytes arriving after the task stopped are dropped so they are not read as the reply
            // to the next query.
            Port.DiscardInBuffer();
            return data.ToArray();
        }

        private void WriteLine(string text, FontAlign setting = FontAlign.Standard)
        {
            if (!Port.IsOpen)
                return;
            // Each mode set here is switched off after the line, so the next call starts in the
            // standard style.
            bool bold = setting.HasFlag(FontAlign.Bold);
            bool big = setting.HasFlag(FontAlign.BigSize);
            bool center = setting.HasFlag(FontAlign.Center);
            if (bold)
                Send(BOLD_ON);
            if (big)
                Send(DOUBLE_13);
            if (center)
                Send(CENTER);
            // Port.WriteLine appends the port's NewLine to the text.
            Port.WriteLine(text);
            if (bold)
                Send(BOLD_OFF);
            if (big)
                Send(DOUBLE_OFF);
            if (center)
                Send(CENTER_OFF);
        }

        public void WriteLine(string textLeft, string textCenter = "", string textRight = "", FontAlign setting = FontAlign.Standard)
        {
            textLeft = textLeft.PadLeft(textLeft.Length + Padding);
            textRight = textRight.PadRight(textRight.Length + Padding);
            // Width is 48 columns normally and 24 with BigSize. Each placement removes as many
            // spaces as it inserts, so a line stays exactly width chars unless one column is
            // itself longer than width.
            int width = 48;
            if (setting.HasFlag(FontAlign.BigSize))
                width = 24;
            string text = "";
            for (int i = 0; i < width; i++)
                text += " ";
            // All three columns fit with at least two separating spaces. Example, width 48,
            // Padding 0, "Item", "x2", "$10": 4+2+3+2 = 11 ≤ 48; left starts at 0, centre at
            // (48-2)/2 = 23 and right at 48-3 = 45.
            if ((textLeft.Length + textCenter.Length + textRight.Length + 2) <= width)
            {
                text = text.Remove(0, textLeft.Length);
                text = text.Insert(0, textLeft);
                int len = textCenter.Length;
                int pl = (width - len) / 2;
                // A centred position that would overlap the left column is moved to one space past
                // it.
                if (!(pl > textLeft.Length))
                    pl = textLeft.Length + 1;
                // Ends the centre column at least one space before the right column.
                if (pl + len >= width - textRight.Length)
                    pl = width - textRight.Length - len - 1;
                text = text.Remove(pl, len);
                text = text.Insert(pl, textCenter);
                len = textRight.Length;
                pl = width - len;
                // The centre column already ends before this position, so the right column keeps
                // its place.
                if (!(pl > textCenter.Length))
                    pl = textCenter.Length + 1;
                text = text.Remove(pl, len);
                text = text.Insert(pl, textRight);
                WriteLine(text, setting);
            }
            else if ((textLeft.Length + textCenter.Length + 1) <= width)
            {
                text = text.Remove(0, textLeft.Length);
                text = text.Insert(0, textLeft);
                int len = textCenter.Length;
                int pl = (width - len) / 2;
                if (!(pl > textLeft.Length))
                    pl = textLeft.Length + 1;
                text = text.Remove(pl, len);
                text = text.Insert(pl, textCenter);
                WriteLine(text, setting);
                text = "";
                for (int i = 0; i < width; i++)
                    text += " ";
                len = textRight.Length;
                // Math.Max and Math.Min keep Remove inside the line when textRight is wider than
                // width; the text then starts at 0 and that line grows past width.
                pl = Math.Max(width - len, 0);
                text = text.Remove(pl, Math.Min(len, width));
                text = text.Insert(pl, textRight);
                WriteLine(text, setting);
            }
            else if ((textCenter.Length + textRight.Length + 1) <= width)
            {
                text = text.Remove(0, Math.Min(textLeft.Length, width));
                text = text.Insert(0, textLeft);
                WriteLine(text, setting);
                text = "";
                for (int i = 0; i < width; i++)
                    text += " ";
                int len;
                int pl;
                len = textCenter.Length;
                // Centres the column unless that leaves less than one space before the right
                // column. Example, width 24 with centre and right of 10 chars each: (24-10)/2 = 7,
                // but 24-10-10-1 = 3, so the centre fills columns 3–12 and the right column starts
                // at 14.
                pl = Math.Min((width - len) / 2, width - textRight.Length - len - 1);
                text = text.Remove(pl, len);
                text = text.Insert(pl, textCenter);
                len = textRight.Length;
                pl = width - len;
                if (!(pl > textCenter.Length))
                    pl = textCenter.Length + 1;
                text = text.Remove(pl, len);
                text = text.Insert(pl, textRight);
                WriteLine(text, setting);
            }
            else
            {
                text = text.Remove(0, Math.Min(textLeft.Length, width));
                text = text.Insert(0, textLeft);
                WriteLine(text, setting);
                text = "";
                for (int i = 0; i < width; i++)
                    text += " ";
                int len;
                int pl;
                len = textCenter.Length;
                pl = Math.Max((width - len) / 2, 0);
                text = text.Remove(pl, Math.Min(len, width));
                text = text.Insert(pl, textCenter);
                WriteLine(text, setting);
                text = "";
                for (int i = 0; i < width; i++)
                    text += " ";
                len = textRight.Length;
                pl = Math.Max(width - len, 0);
                text = text.Remove(pl, Math.Min(len, width));
                text = text.Insert(pl, textRight);
                WriteLine(text, setting);
            }
        }

        public void CutPaper()
        {
            // With SerialPort's default NewLine of "\n", these four calls emit six line feeds
            // before the cut command. They write straight to Port, so a closed port is not
            // reopened here.
            Port.WriteLine("\n");
            Port.WriteLine("\n");
            Port.WriteLine("");
            Port.WriteLine("");
            Send(FULL_CUTT);
        }

        public enum PaperStatus
        {
            NotDetected = 0,
            Normal = 1,
            Low = 2
        }

        public PaperStatus CheckPaper()
        {
            PaperStatus ret = PaperStatus.NotDetected;
            var response = Query(CHECK_PAPER);
            // The last byte decides the result, and every non-zero byte raises its own shortage
            // event; an empty reply leaves NotDetected. Example: {0x00} gives Normal, while {0x00,
            // 0x01} gives Low and one event.
            foreach(var b in response)
            {
                if (b == 0)
                    ret = PaperStatus.Normal;
                else
                {
                    ret = PaperStatus.Low;
                    OnNewMessage?.Invoke(Message.PaperShortage());
                }
            }
            Send(RESET);
            return ret;
        }

        public class Action
        {
            public const string PaperShortage = "100";
        }

        public static class Message
        {
            public static string PaperShortage()
            {
                // Through dynamic, the JObject gains an "action" property, so this returns a JSON
                // object whose action is Action.PaperShortage, as formatted by JObject.ToString.
                dynamic json = new Newtonsoft.Json.Linq.JObject();
                json.action = Action.PaperShortage;
                return json.ToString();
            }
        }

    }
}
