/*
 * Drives a Printer against a DeviceSim ReceiptPrinter on the same path and checks what the sim
 * records in its Lines list. Start gives a fresh current directory, starts the sim, then opens the
 * Printer. Printed polls the shared Lines under a lock until enough "line" entries appear. The
 * tests cover column layout, font flags, cutting, paper status and reopening. The scan test checks
 * that ComPortScan finds a printer linked under /dev and leaves no descriptor open on it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceSim;
using Xunit;

namespace io.api.Tests
{
    public class PrinterTests
    {
        static List<string> Printed(ReceiptPrinter sim, int count)
        {
            // Polls up to 200 times at 10 ms, about two seconds, then returns whatever line
            // entries exist, so a slow or missing line fails on the content assertions instead of
            // hanging.
            for (int i = 0; i < 200; i++, Thread.Sleep(10))
                lock (sim.Lines)
                    if (sim.Lines.Count(l => l.StartsWith("line")) >= count)
                        break;
            lock (sim.Lines)
                return sim.Lines.Where(l => l.StartsWith("line")).ToList();
        }

        static (ReceiptPrinter, Printer) Start(string path)
        {
            // The returned path is ignored; the call is kept for the fresh current directory it
            // sets.
            Rig.NewDir();
            var sim = new ReceiptPrinter();
            sim.Start(path);
            return (sim, new Printer(path));
        }

        [Fact]
        public void OpenResetsAndWriteLineLaysOutColumns()
        {
            var (sim, printer) = Start(Path.Combine(Path.GetTempPath(), "printer-" + System.Guid.NewGuid().ToString("N")));
            try
            {
                // Opening is expected to send a reset, and Lines is read here without waiting, so
                // the sleep gives the sim time to record it.
                Thread.Sleep(200);
                Assert.Contains("reset", sim.Lines);

                printer.WriteLine("TOTAL", "3", "12.00");
                printer.WriteLine("A", "B", "C", Printer.FontAlign.BigSize | Printer.FontAlign.Bold | Printer.FontAlign.Center);
                printer.WriteLine(new string('L', 30), new string('M', 30), "R");
                printer.WriteLine("A", new string('M', 20), new string('R', 20));
                printer.WriteLine(new string('L', 40), new string('M', 30), new string('R', 17));
                printer.WriteLine(new string('L', 50));
                printer.Padding = 2;
                printer.WriteLine("飲料", "", "R");
                var lines = Printed(sim, 10);
                // A plain line is 48 characters wide: TOTAL, 18 spaces, 3 at index 23, 19 spaces
                // and 12.00 flush right, 5 + 18 + 1 + 19 + 5 = 48.
                Assert.Equal("line [] TOTAL" + new string(' ', 18) + "3" + new string(' ', 19) + "12.00", lines[0]);
                // With the big size the width halves to 24: A, 10 spaces, B at index 11, 11
                // spaces, C, and the sim shows the flags as B2C.
                Assert.Equal("line [B2C] A" + new string(' ', 10) + "B" + new string(' ', 11) + "C", lines[1]);
                // Thirty L's run past where the middle column would start, so the middle and right
                // texts go to the next entry and this one is padded to 48.
                Assert.Equal("line [] " + new string('L', 30) + new string(' ', 18), lines[2]);
                // Thirty M's centred start at (48 - 30) / 2 = 9: 9 + 30 + 8 + 1 = 48.
                Assert.Equal("line [] " + new string(' ', 9) + new string('M', 30) + new string(' ', 8) + "R", lines[3]);
                // Centred, the 20 M's would start at 14 and run into the right text at 28, so they
                // shift left to end one space before it: 1 + 6 + 20 + 1 + 20 = 48.
                Assert.Equal("line [] A" + new string(' ', 6) + new string('M', 20) + " " + new string('R', 20), lines[4]);
                // Index 5 is not checked; here the middle text starts at the left edge, one space
                // before the 17 R's, 30 + 1 + 17 = 48.
                Assert.Equal("line [] " + new string('M', 30) + " " + new string('R', 17), lines[6]);
                // The 50 L's arrive whole in one entry, longer than the 48 width; index 8 is not
                // checked.
                Assert.Equal("line [] " + new string('L', 50), lines[7]);
                // Padding 2 adds two spaces on each side and the empty middle column adds nothing:
                // 2 + 2 + 41 + 1 + 2 = 48 characters.
                Assert.Equal("line []   飲料" + new string(' ', 41) + "R  ", lines[9]);
            }
            finally
            {
                printer.Close();
                sim.Stop();
            }
        }

        [Fact]
        public void CutAndPaperStates()
        {
            var (sim, printer) = Start(Path.Combine(Path.GetTempPath(), "printer-" + System.Guid.NewGuid().ToString("N")));
            try
            {
                var messages = new List<string>();
                // Only the move to Low is expected to raise a message, and that one carries action
                // 100.
                printer.OnNewMessage += messages.Add;
                printer.CutPaper();
                Thread.Sleep(200);
                Assert.Contains("cut", sim.Lines);

                Assert.Equal(Printer.PaperStatus.Normal, printer.CheckPaper());
                // Each control command to the sim changes what the next CheckPaper returns.
                sim.Control("paper low");
                Assert.Equal(Printer.PaperStatus.Low, printer.CheckPaper());
                Assert.Single(messages);
                Assert.Contains("\"action\": \"100\"", messages[0]);
                sim.Control("off");
                Assert.Equal(Printer.PaperStatus.NotDetected, printer.CheckPaper());
                Thread.Sleep(100);
                sim.Lines.Clear();
                // No paper entry may appear in the 200 ms after power comes back, so the Printer
                // must not query paper on its own when the device returns.
                sim.Control("on");
                Thread.Sleep(200);
                lock (sim.Lines)
                    Assert.DoesNotContain(sim.Lines, l => l.StartsWith("paper"));

                printer.WriteLine("NEXT");
                // Lines was cleared, so the single entry is NEXT padded to the full 48.
                Assert.Equal("line [] NEXT" + new string(' ', 44), Printed(sim, 1).Single());

                printer.Close();
                // The same Printer reopens after Close; AGAIN is the second line entry since the
                // clear.
                printer.Open();
                printer.WriteLine("AGAIN");
                Assert.StartsWith("line [] AGAIN", Printed(sim, 2).Last());
            }
            finally
            {
                printer.Close();
                sim.Stop();
            }
        }
    }

    [Collection("scan")]
    public class PrinterScanTests
    {
        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        static string Readlink(string path)
        {
            var buffer = new byte[256];
            int n = readlink(path, buffer, buffer.Length);
            // readlink returns the byte count with no terminator, or a negative value on failure,
            // which maps to null.
            return n < 0 ? null : System.Text.Encoding.ASCII.GetString(buffer, 0, n);
        }

        [Fact]
        public void ComPortScanFindsPrinter()
        {
            Rig.NewDir();
            var sim = new ReceiptPrinter();
            // The sim links a cable at /dev/ttyUSB83 for the scan to find; the scan collection
            // groups the tests that probe /dev.
            sim.Start("/dev/ttyUSB83");
            try
            {
                Assert.Equal("/dev/ttyUSB83", Printer.ComPortScan());
                // No open descriptor of this process may resolve to the same target as the port,
                // so the scan must close it after finding it.
                Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => Readlink(fd) == Readlink("/dev/ttyUSB83"));
            }
            finally
            {
                sim.Stop();
            }
        }
    }
}
