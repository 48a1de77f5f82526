/*
 * Drives each peripheral behind the board through the simulator: the token acceptor, the token
 * hopper, the card/QR reader, the NDE and NDR dispensers, devices handed in by the caller, and the
 * Example console program. Each test calls an io.api method or a device method, or sends a Control
 * line to the simulator. It then waits for the event with the expected action code and compares
 * its fields or the simulator's counters. Rig.Find with a timeout is used where an event must not
 * appear.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using io.api;
using Xunit;

namespace io.api.Tests
{
    public class TokenInTests
    {
        [Fact]
        public void TokenIsReportedConfirmedAndRepeated()
        {
            using (var rig = new Rig())
            {
                // Before enableTokenIn, a token must raise no 130 within 700. After enabling, flag
                // bit 0x20 is set in the simulator, the token is reported with repeat False, and
                // the simulator receives that event's cmd_reply bytes, so the API answers each
                // token it reports.
                rig.Sim.Control("token");
                Assert.Null(rig.Find("130", null, 700));

                rig.IO.enableTokenIn();
                rig.Wait("004", e => e.D("token_in_enable") == "True");
                Assert.Equal(0x20, rig.Sim.Flags & 0x20);
                rig.Sim.Control("token");
                var token = rig.Wait("130");
                Assert.Equal("False", token.D("repeat"));
                Assert.True(rig.SimSaw("recv " + token.D("cmd_reply")));

                rig.Mark();
                // With token lost, the same token is reported twice, first with repeat False and
                // then with repeat True.
                rig.Sim.Control("token lost");
                rig.Wait("130", e => e.D("repeat") == "False");
                rig.Wait("130", e => e.D("repeat") == "True");

                rig.Mark();
                rig.IO.checkTokenIn();
                rig.Wait("004");

                // A four-byte F5 90 00 FA is shorter than the 32-byte frame, and the first
                // device's Parse must report no success.
                Assert.False(rig.Devices[0].Parse(new byte[] { 0xF5, 0x90, 0x00, 0xFA }).success);
            }
        }
    }

    public class HopperTests
    {
        /// <summary>
        /// Builds a rig with the given simulator options and says hello before returning it, so
        /// every hopper test starts after the 000 reply and with the product's devices in place.
        /// </summary>
        static Rig Hello(string options = "")
        {
            var rig = new Rig(options);
            rig.IO.hello();
            rig.Wait("000");
            rig.Mark();
            return rig;
        }

        [Fact]
        public void TokenOutPaysAndRunsDry()
        {
            using (var rig = Hello())
            {
                // Paying 3 from the simulator's stock leaves 997, so the stock started at 1000,
                // and the payout completes without a sensor error.
                rig.IO.tokenOut(3);
                var e = rig.Wait("140", j => j.D("completed") == "True");
                Assert.Equal("3", e.D("value"));
                Assert.Equal("False", e.D("sensor_error"));
                Assert.Equal(997u, rig.Sim.Tokens);

                // With hopper 2 only two tokens remain, so a request for 5 completes with value 2
                // and sensor_error True. With hopper 4, emptyToken pays all 4 and leaves 0.
                rig.Sim.Control("hopper 2");
                rig.Mark();
                rig.IO.tokenOut(5);
                e = rig.Wait("140", j => j.D("completed") == "True");
                Assert.Equal("2", e.D("value"));
                Assert.Equal("True", e.D("sensor_error"));

                rig.Sim.Control("hopper 4");
                rig.Mark();
                rig.IO.emptyToken();
                Assert.Equal("4", rig.Wait("140", j => j.D("completed") == "True").D("value"));
                Assert.Equal(0u, rig.Sim.Tokens);
            }
        }

        [Fact]
        public void CheckReverseLeakAndAccumulation()
        {
            using (var rig = Hello())
            {
                // One token in the hopper means paying 3 stops at 1, and checkTokenOut then
                // reports 1 paid and 2 still owed.
                rig.Sim.Control("hopper 1");
                rig.IO.tokenOut(3);
                rig.Wait("140", j => j.D("completed") == "True");
                rig.IO.checkTokenOut();
                var e = rig.Wait("141");
                Assert.Equal("1", e.D("token_out"));
                Assert.Equal("2", e.D("token_out_remain"));

                rig.IO.reverseTokenOut();
                rig.Wait("142");

                // leak 4 sets the count that 148 reports, and clearTokenLeak brings it back to 0.
                // The value stored with SetTokenAccumulation returns in the next 141.
                rig.Sim.Control("leak 4");
                rig.IO.checkTokenLeak();
                Assert.Equal("4", rig.Wait("148").D("leak_count"));
                rig.Mark();
                rig.IO.clearTokenLeak();
                Assert.Equal("0", rig.Wait("148").D("leak_count"));

                rig.IO.TokenOUT.SetTokenAccumulation(77);
                rig.Wait("149");
                rig.Mark();
                rig.IO.checkTokenOut();
                Assert.Equal("77", rig.Wait("141").D("token_accumulation"));
            }
        }

        [Fact]
        public void OldBoardUsesOldLayout()
        {
            // version=0x21 makes the simulator report an older board, and payouts must still
            // complete. The predicate picks the empty's 140 by its command text, which starts F5
            // 8B.
            using (var rig = Hello("version=0x21"))
            {
                rig.IO.tokenOut(2);
                Assert.Equal("2", rig.Wait("140", j => j.D("completed") == "True").D("value"));
                rig.Sim.Control("hopper 3");
                rig.Mark();
                rig.IO.emptyToken();
                Assert.Equal("3", rig.Wait("140", j => j.D("completed") == "True" && j.D("command").StartsWith("F5 8B")).D("value"));
                Assert.Equal(0u, rig.Sim.Tokens);
            }
        }
    }

    public class CardReaderTests
    {
        [Fact]
        public void ReadsCardsQrAndWrites()
        {
            using (var rig = new Rig())
            {
                // enableCardReader turns on QR, M1 card reading and the white LED together, all
                // reported in one 128.
                rig.IO.enableCardReader();
                var e = rig.Wait("128");
                Assert.All(new[] { "enabled", "qr_code", "m1_card", "led_white" }, k => Assert.Equal("True", e.D(k)));

                // card <id> <data> presents a card: the 4-byte id comes back hyphenated, the
                // serial has 8 bytes, and the ascii field ends with the data.
                rig.Sim.Control("card 04A1B2C3 HELLO");
                e = rig.Wait("121");
                Assert.Equal("04-A1-B2-C3", e.D("card_id"));
                Assert.Equal(8, e.D("card_sn").Split('-').Length);
                Assert.EndsWith("HELLO", e.D("ascii"));

                // badkey reports the card id in 123, and qr reports its text in 122.
                rig.Sim.Control("badkey 0A0B0C0D");
                Assert.Equal("0A-0B-0C-0D", rig.Wait("123").D("card_id"));
                rig.Sim.Control("qr ABC123");
                Assert.Equal("ABC123", rig.Wait("122").D("ascii"));

                // The written bytes 58 59 read back as XY in 125. With the card removed by card
                // off, a write gives 124 with no_open True.
                rig.IO.writeCardData(new byte[] { 0x58, 0x59 });
                Assert.EndsWith("XY", rig.Wait("125").D("ascii"));
                rig.Sim.Control("card off");
                rig.IO.writeCardData(new byte[] { 0x58 });
                Assert.Equal("True", rig.Wait("124").D("no_open"));

                rig.Mark();
                // After disabling, a presented card must raise no 121 within 500.
                rig.IO.disableCardReader();
                Assert.Equal("False", rig.Wait("128").D("enabled"));
                rig.Sim.Control("card 04A1B2C3 HELLO");
                Assert.Null(rig.Find("121", null, 500));
            }
        }
    }

    public class NdeTests
    {
        [Fact]
        public void CheckDispenseRunOutAndClear()
        {
            using (var rig = new Rig())
            {
                // checkNDE answers 152 and then 150 with status ready.
                rig.IO.checkNDE();
                rig.Wait("152");
                Assert.Equal("ready", rig.Wait("150").D("status"));

                // Dispensing 3 gives a 151 whose value has three digits, and it leaves 97 notes in
                // the simulator.
                rig.IO.ndeNoteOut(3);
                Assert.Equal("003", rig.Wait("151").D("value"));
                Assert.Equal(97, rig.Sim.NdeNotes);

                // With only 2 notes loaded, a request for 5 yields 002 and a 154 with code 1.
                // clearErrorNDE followed by a check brings the status back to ready.
                rig.Sim.Control("nde 2");
                rig.Mark();
                rig.IO.ndeNoteOut(5);
                Assert.Equal("002", rig.Wait("151").D("value"));
                Assert.Equal("1", rig.Wait("154").D("code"));

                rig.Mark();
                rig.IO.clearErrorNDE();
                rig.Wait("152");
                rig.IO.checkNDE();
                Assert.Equal("ready", rig.Wait("150").D("status"));

                Assert.Equal("NDE Dispense Zero", rig.IO.NDE1000.DispenseNote(0));
            }
        }

        [Fact]
        public void AutoCheckFollowsEachDispense()
        {
            using (var rig = new Rig())
            {
                // Once auto-check is on, a dispense's 151 is followed by a 150 without any call to
                // checkNDE.
                Assert.True(rig.IO.setNdeAutoCheck(true));
                rig.IO.ndeNoteOut(1);
                rig.Wait("151");
                rig.Wait("150");
            }
        }
    }

    public class NdrTests
    {
        [Fact]
        public void DispenseAndReadCounts()
        {
            using (var rig = new Rig())
            {
                // After resetNDR, ndrNoteOut(2, 1) takes 2 from the upper cassette and 1 from the
                // lower. 166 shows these as totals and outputs, and the simulator's cassettes drop
                // from 100 each to 98 and 99.
                rig.IO.resetNDR();
                rig.Wait("161");
                rig.Mark();
                rig.IO.ndrNoteOut(2, 1);
                rig.Wait("161");
                rig.IO.ndrDispenseNumber();
                var e = rig.Wait("166");
                Assert.Equal(new[] { "2", "2", "1", "1" }, new[] { "up_total", "up_output", "down_total", "down_output" }.Select(e.D));
                rig.IO.ndrDispenseStatus();
                Assert.Equal("Finished", rig.Wait("167").D("new"));
                Assert.Equal(98, rig.Sim.NdrUpper);
                Assert.Equal(99, rig.Sim.NdrLower);
            }
        }

        [Fact]
        public void StatusQueriesAndSingleCassette()
        {
            using (var rig = new Rig())
            {
                // ndr 5 0 loads 5 notes in the upper cassette and none in the lower, so the cash
                // box check gives Enough and NotEnough and 165 counts one box in use.
                rig.Sim.Control("ndr 5 0");
                rig.IO.ndrCheckCashBox();
                var e = rig.Wait("163");
                Assert.Equal("Enough", e.D("up"));
                Assert.Equal("NotEnough", e.D("down"));
                rig.IO.ndrPollStatus();
                Assert.Equal("Normal", rig.Wait("164").D("new"));
                rig.IO.ndrBoxUseNumber();
                Assert.Equal("1", rig.Wait("165").D("value"));
                Assert.Equal("NDR-SIM00001", rig.IO.getNdrSerialNumber());

                rig.IO.NDR2000.BillDispenseTest(1, 1);
                rig.Wait("161");
                rig.Mark();
                // Dispensing 2 from the upper box leaves 3 of its 5. A dispense from the empty
                // lower box then ends with the status Failed.
                rig.IO.NDR2000.BillDispenseFromUp(2);
                rig.Wait("161");
                rig.IO.ndrDispenseNumber();
                Assert.Equal("2", rig.Wait("166").D("up_output"));
                Assert.Equal(3, rig.Sim.NdrUpper);
                rig.Mark();
                rig.IO.NDR2000.BillDispenseFromDown(1);
                rig.Wait("161");
                rig.IO.ndrDispenseStatus();
                Assert.Equal("Failed", rig.Wait("167").D("new"));
            }
        }

        [Fact]
        public void BadInnerChecksumIsFormatError()
        {
            using (var rig = new Rig())
            {
                // The frame starts F5 94 09 and its byte 30 is set to the XOR of bytes 0 to 29, so
                // it passes the board-level check. The 168 format error therefore has to come from
                // the NDR data inside the frame.
                var f = new byte[32];
                f[0] = 0xF5; f[1] = 0x94; f[2] = 0x09; f[3] = 0x00; f[4] = 0x01; f[5] = 0x00; f[6] = 0x01; f[7] = 0x55;
                for (int i = 0; i < 30; i++) f[30] ^= f[i];
                f[31] = 0xFA;
                rig.Sim.Control("raw " + System.BitConverter.ToString(f));
                rig.Wait("168");
            }
        }
    }

    public class HandedInDeviceTests
    {
        /// <summary>
        /// Device subclasses that return fixed strings, so the test can see which object a call
        /// reached.
        /// </summary>
        class TestNoteIn : NoteIn
        {
            public override string Enable() => "note enable";
            public override string Accept() => "note accept";
        }

        class TestCoinIn : CoinIn
        {
            public override string Check() => "coin check";
        }

        [Fact]
        public void CallerDevicesAreRegisteredAndSwitched()
        {
            var note = new TestNoteIn();
            // With product=1 and caller-supplied devices, the enable, accept and check calls reach
            // those objects. Hello then reports FOOD_ATM and sets the note device's ID to NONE, as
            // happens to NDE1000 under TOKEN_ATM.
            using (var rig = new Rig("product=1", devices: new List<Device> { note, new TestCoinIn() }))
            {
                Assert.Equal("note enable", rig.IO.enableNoteIn());
                Assert.Equal("note accept", rig.IO.acceptNoteIn());
                Assert.Equal("coin check", rig.IO.checkCoinIn());
                rig.IO.hello();
                Assert.Equal("FOOD_ATM", rig.Wait("000").D("product"));
                Assert.Equal(DeviceID.NONE, note.ID);
            }
        }
    }

    public class ExampleTests
    {
        /// <summary>Types one line every 300 ms, as a person would.</summary>
        public class SlowReader : TextReader
        {
            readonly Queue<string> lines;
            public SlowReader(params string[] lines) { this.lines = new Queue<string>(lines); }
            /// <summary>
            /// A null after the last line marks the end of input, as TextReader.ReadLine does.
            /// </summary>
            public override string ReadLine()
            {
                Thread.Sleep(300);
                return lines.Count > 0 ? lines.Dequeue() : null;
            }
        }

        [Fact]
        public void ExampleCallsDeviceTargets()
        {
            // connect: false leaves the port free for Example.Program, which gets the simulator's
            // path through its board= argument.
            using (var rig = new Rig("product=1", connect: false))
            {
                var output = new StringWriter();
                var oldOut = System.Console.Out;
                System.Console.SetOut(output);
                // Each input line is a target.method command with optional arguments. The output
                // must then hold the events for hello (000), the hopper check (141), the reader
                // (128), the NDE status (150) and the NDR reset (161), together with the token-in
                // and relay states.
                System.Console.SetIn(new SlowReader("board.hello", "tokenin.Enable", "tokenout.CheckOut",
                    "reader.Set 105", "nde.CheckStatus", "ndr.Reset", "board.turnOn LED_ALERT,RELAY"));
                try
                {
                    Example.Program.Main(new[] { "board=" + rig.PortPath });
                }
                finally
                {
                    // Console.Out is restored even if Main throws.
                    System.Console.SetOut(oldOut);
                }
                string text = output.ToString();
                foreach (var action in new[] { "000", "141", "128", "150", "161" })
                    Assert.Contains("\"action\":\"" + action + "\"", text);
                Assert.Contains("\"token_in_enable\":\"True\"", text);
                Assert.Contains("\"relay\":\"True\"", text);
            }
        }
    }
}
