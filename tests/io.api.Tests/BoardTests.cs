/*
 * Runs the board API against a simulated board held by a Rig, with a fresh rig for each test. Each
 * test either calls an io.api method or drives the simulator with a Control line. It then waits
 * for the event carrying the expected action code and checks its D fields, or it searches the
 * simulator's Lines log. Mark comes before any action whose code the test has already seen. Some
 * tests also check the simulator's own state (Enabled, Flags) or the files the API writes under
 * the rig's folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using io.api;
using Xunit;

namespace io.api.Tests
{
    public class BoardTests
    {
        /// <summary>
        /// A default rig connects unless it is built with connect: false, so construction alone
        /// must write the port path, 115200 baud and the 32-byte frame length into Config.ini, and
        /// send the simulator a frame whose first two bytes are F5 00.
        /// </summary>
        [Fact]
        public void ConnectWritesPortToConfig()
        {
            using (var rig = new Rig())
            {
                var ini = new clsIni(Path.Combine(rig.Dir, "Config.ini"));
                Assert.Equal(rig.PortPath, ini.ReadString("IO_BOARD", "COM", ""));
                Assert.Equal(115200, ini.ReadInteger("IO_BOARD", "BAUD_RATE", 0));
                Assert.Equal(32, ini.ReadInteger("IO_BOARD", "DATA_LENGTH", 0));
                Assert.Contains(rig.Sim.Lines, l => l.StartsWith("recv F5-00"));
            }
        }

        [Fact]
        public void HelloReportsProductVersionSerialAndSwitchesProduct()
        {
            using (var rig = new Rig())
            {
                rig.IO.hello();
                var e = rig.Wait("000");
                Assert.Equal("TOKEN_ATM", e.D("product"));
                Assert.Equal("1.02", e.D("version"));
                Assert.Matches("^[0-9A-F]{24}$", e.D("serial_number"));
                Assert.Equal(DeviceID.NONE, rig.IO.NDE1000.ID);
            }
        }

        [Fact]
        public void EnableAndDisable()
        {
            using (var rig = new Rig())
            {
                rig.IO.hello();
                rig.Wait("000");
                rig.IO.enable();
                rig.Wait("001");
                Assert.True(rig.IO.Enabled && rig.Sim.Enabled);
                rig.IO.disable();
                rig.Wait("002");
                Assert.False(rig.IO.Enabled || rig.Sim.Enabled);
            }
        }

        [Fact]
        public void ResetChangesIvAndHelloStillDecrypts()
        {
            using (var rig = new Rig())
            {
                rig.IO.hello();
                rig.Wait("000");
                rig.Mark();
                rig.IO.reset();
                var e = rig.Wait("003");
                Assert.InRange(int.Parse(e.D("iv_index")), 1, 10);
                rig.Mark();
                rig.IO.hello();
                Assert.Equal("1.02", rig.Wait("000").D("version"));
            }
        }

        [Fact]
        public void CheckComponentErrorsConfirmAndInputTrigger()
        {
            using (var rig = new Rig())
            {
                rig.IO.checkComponent();
                var e = rig.Wait("004");
                Assert.Equal("NONE", e.D("error_code"));
                foreach (var name in ioComponent.getDataNames())
                    Assert.NotNull(e.D(name));

                rig.Sim.Control("error 40");
                rig.Mark();
                rig.IO.checkComponent();
                Assert.Equal("True", rig.Wait("098").D("hopper_sensor"));

                rig.Mark();
                rig.IO.errorConfirm();
                Assert.Equal("NONE", rig.Wait("004").D("error_code"));

                rig.Mark();
                rig.Sim.Control("input upper_door on");
                Assert.Equal("True", rig.Wait("004").D("upper_door"));
            }
        }

        [Fact]
        public void TurnOnAndOffByFlagAndList()
        {
            using (var rig = new Rig())
            {
                rig.IO.turnOn(new List<ioComponent.Flag> { ioComponent.Flag.LED_ALERT, ioComponent.Flag.RELAY });
                var e = rig.Wait("004", j => j.D("led_alert") == "True");
                Assert.Equal("True", e.D("relay"));
                rig.Mark();
                rig.IO.turnOff(ioComponent.Flag.RELAY);
                e = rig.Wait("004");
                Assert.Equal("False", e.D("relay"));
                Assert.Equal("True", e.D("led_alert"));
            }
        }

        [Fact]
        public void SetTimeThenGetTimeHasSmallGaps()
        {
            using (var rig = new Rig())
            {
                rig.IO.setTime();
                var set = rig.Wait("006", null, 5000);
                Assert.Equal("0", set.D("milli_second"));
                rig.IO.getTime();
                var e = rig.Wait("007");
                Assert.InRange(double.Parse(e.D("time_gap_send")), -0.5, 0.5);
                Assert.InRange(double.Parse(e.D("time_gap_receive")), -0.5, 0.5);
            }
        }

        [Fact]
        public void BoardPingStartsKeepAlive()
        {
            using (var rig = new Rig())
            {
                rig.Sim.Control("ping");
                rig.Wait("009");
                Assert.True(rig.SimSaw("recv F5-08-01"));
                rig.Sim.Lines.Clear();
                Assert.True(rig.SimSaw("recv F5-08-01", 4000), "no keep-alive ping");
            }
        }

        [Fact]
        public void BadChecksumIsDroppedAndBacklogIsReported()
        {
            using (var rig = new Rig())
            {
                // Byte 30 holds the XOR of bytes 0 to 29, as the NDR test builds it. For F5 81
                // followed by zeros that is F5 ^ 81 = 74, so 12 is a bad checksum: the frame must
                // raise no event and must leave a *_ChkSum.txt file under Log/ioBoard.
                var frame = new byte[32];
                frame[0] = 0xF5; frame[1] = 0x81; frame[30] = 0x12; frame[31] = 0xFA;
                rig.Sim.Control("raw " + System.BitConverter.ToString(frame));
                Thread.Sleep(300);
                Assert.Empty(rig.Events);
                Assert.Contains(Directory.GetFiles(Path.Combine(rig.Dir, "Log", "ioBoard"), "*", SearchOption.AllDirectories), f => f.EndsWith("_ChkSum.txt"));

                // With the correct checksum 74, 100 copies sent in one burst must raise the
                // back-log alarm 096, and each copy must still produce its own 004.
                frame[30] = 0x74;
                rig.Sim.Control("raw " + string.Concat(Enumerable.Repeat(System.BitConverter.ToString(frame) + " ", 100)));
                // The alarm dumps the whole queue as text while frames keep arriving, so it can take a while.
                rig.Wait("096", null, 10000);
                // Not a byte of the back-log is lost while the reader and the splitter share the queue.
                System.Func<int> frames = () => { lock (rig.Events) return rig.Events.Count(e => (string)e["action"] == "004"); };
                // Polls for up to about 10 s (100 × 100 ms) until all 100 status events are in.
                // Events is read under its lock because it is still being added to while the test
                // polls.
                for (int i = 0; i < 100 && frames() < 100; i++)
                    Thread.Sleep(100);
                Assert.Equal(100, frames());
            }
        }

        [Fact]
        public void NoiseBeforeAHeadIsDropped()
        {
            using (var rig = new Rig())
            {
                // Three noise bytes before a good frame must not stop that frame from being read.
                var frame = new byte[32];
                frame[0] = 0xF5; frame[1] = 0x81; frame[30] = 0x74; frame[31] = 0xFA;
                string hex = System.BitConverter.ToString(frame);
                rig.Sim.Control("raw 00 11 22 " + hex);
                rig.Wait("004");

                // A tail byte in the noise past index 31, before the head.
                var noise = new byte[40];
                noise[35] = 0xFA;
                rig.Mark();
                rig.Sim.Control("raw " + System.BitConverter.ToString(noise) + "-" + hex);
                rig.Wait("004");
                rig.Mark();
                // A clean frame after the noisy one shows that the parser is back in step.
                rig.Sim.Control("raw " + hex);
                rig.Wait("004");
            }
        }

        [Fact]
        public void CmdSendNamesTheCommandAndCloseTurnsAllOff()
        {
            using (var rig = new Rig())
            {
                var names = new List<string>();
                rig.IO.CmdSend += (data, method, args) => names.Add(method.Name);
                rig.IO.turnOn(ioComponent.Flag.LED_FETCH);
                rig.Wait("004");
                Assert.Equal(new[] { "turnOn" }, names);

                rig.IO.close();
                Assert.False(rig.IO.Port.IsOpen);
                Thread.Sleep(300);
                Assert.False(rig.Sim.Enabled);
                Assert.Equal(0, rig.Sim.Flags & 0xFF);
                Assert.True(rig.SimSaw("recv F5-0D-FF-00"));
            }
        }
    }
}
