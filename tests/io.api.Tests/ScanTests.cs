/*
 * Checks that ioBoard.connect given only devices finds a board on /dev/ttyUSB81 by scanning, for
 * both data lengths. It also checks that the port and length are written to Config.ini in the
 * current directory and that a later ioBoard connects from that file.
 */
using System.Collections.Generic;
using System.IO;
using io.api;
using Xunit;

namespace io.api.Tests
{
    /// <summary>Port scans see every cable linked under /dev, so they run alone.</summary>
    [Collection("scan")]
    public class BoardScanTests
    {
        [Theory]
        [InlineData("", 32)]
        [InlineData("length=22", 22)]
        public void AutoScanFindsBoardAndConfigRemembersIt(string options, int length)
        {
            // With connect false, the scan in the body is the first connection.
            using (var rig = new Rig(options, "/dev/ttyUSB81", connect: false))
            {
                rig.IO.connect(rig.Devices);
                var ini = new clsIni(Path.Combine(rig.Dir, "Config.ini"));
                Assert.Equal("/dev/ttyUSB81", ini.ReadString("IO_BOARD", "COM", ""));
                Assert.Equal(length, ini.ReadInteger("IO_BOARD", "DATA_LENGTH", 0));
                rig.IO.hello();
                var e = rig.Wait("000");
                Assert.Equal("TOKEN_ATM", e.D("product"));
                Assert.Equal("1.02", e.D("version"));
                rig.IO.enable();
                rig.Wait("001");
                rig.IO.close();

                // A new ioBoard with no devices must come up on the saved port and length; the
                // first one was closed so the port is free.
                var again = new ioBoard();
                var events = new List<string>();
                again.callBackEvent = events.Add;
                again.connect(new List<Device>());
                Assert.Equal("/dev/ttyUSB81", again.Port.PortName);
                Assert.Equal(length, again.DataLength);
                again.close();
            }
        }
    }
}
