/*
 * Tests the nv200 and smartHopper classes against DeviceSim Nv200 and SmartHopper devices on paths
 * in a fresh directory, through the JSON callbacks each class raises with an action code. Events
 * keeps those callbacks, and its Wait moves a mark past each match, so successive waits read
 * events in order and a repeated action needs a second wait. Device state is read from the sim's
 * Lines and Levels. The scan tests put devices on /dev paths and check that a constructor without
 * a path finds them and saves the port to Config.ini.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceSim;
using io.api.innovative;
using Newtonsoft.Json.Linq;
using Xunit;

namespace io.api.Tests
{
    /// <summary>Collects JSON callbacks and waits for an action.</summary>
    public class Events
    {
        readonly List<JObject> list = new List<JObject>();
        /// <summary>
        /// Index in list where Wait starts searching; only Mark and Wait move it.
        /// </summary>
        int mark;

        public void Add(string json)
        {
            lock (list) list.Add(JObject.Parse(json));
        }

        public void Mark()
        {
            lock (list) mark = list.Count;
        }

        public JObject Wait(string action, int ms = 5000)
        {
            for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(10))
                lock (list)
                {
                    var e = list.Skip(mark).FirstOrDefault(j => (string)j["action"] == action);
                    if (e != null)
                    {
                        // The mark moves just past the match, so the next wait for the same action
                        // needs a later event.
                        mark = list.IndexOf(e) + 1;
                        return e;
                    }
                }
            // The failure lists only actions after the mark, those the test has not yet consumed.
            lock (list)
                throw new Xunit.Sdk.XunitException("no " + action + "; got " + string.Join(",", list.Skip(mark).Select(j => j["action"])));
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own sim, path and event
    /// list.
    /// </summary>
    public class Nv200Tests : IDisposable
    {
        readonly Nv200 sim = new Nv200();
        readonly string path;
        readonly Events events = new Events();
        /// <summary>
        /// Set by Run; Dispose stops it only while it is still running.
        /// </summary>
        nv200 validator;

        public Nv200Tests()
        {
            path = Path.Combine(Rig.NewDir(), "nv200");
            sim.Start(path);
        }

        public void Dispose()
        {
            if (validator != null && validator.Running)
                validator.stop();
            sim.Stop();
        }

        nv200 Run()
        {
            validator = new nv200(path);
            validator.callBackEvent = events.Add;
            validator.run();
            // The second 301 comes once MainLoop has read the serial number and let go of the port.
            events.Wait("301");
            events.Wait("301");
            return validator;
        }

        [Fact]
        public void KeepsAnsweringPortOrReadsConfig()
        {
            // With a path, PortName is that path; without one it comes from the COM key of the
            // NV200 section in Config.ini in the current directory.
            Assert.Equal(path, new nv200(path).PortName);
            new clsIni(Path.Combine(Environment.CurrentDirectory, "Config.ini")).WriteString("NV200", "COM", path);
            Assert.Equal(path, new nv200().PortName);
        }

        [Fact]
        public void RunReportsNoteEvents()
        {
            Run();
            // Run has already read the serial number from the sim.
            Assert.Equal("1234567", validator.serialNumber);
            // Events must come in the order 305, 306, 309, 307, since each wait searches only
            // after the previous match.
            sim.Control("note 3");
            var read = events.Wait("305");
            Assert.Equal("100", (string)read["data"]["value"]);
            Assert.Equal("True", (string)read["data"]["complete"]);
            events.Wait("306");
            Assert.Equal("100", (string)events.Wait("309")["data"]["value"]);
            events.Wait("307");
        }

        [Fact]
        public void InhibitedChannelRejectsAndCashbox()
        {
            Run();
            // The third flag is false; after 304 the sim's note 3 is answered by 310 and then 311
            // with the message Channel inhibited.
            validator.setChennels(new[] { true, true, false });
            events.Wait("304");
            sim.Control("note 3");
            events.Wait("310");
            Assert.Equal("Channel inhibited", (string)events.Wait("311")["data"]["message"]);
            // Cashbox off and on must give 312 and then 313.
            sim.Control("cashbox off");
            events.Wait("312");
            sim.Control("cashbox on");
            events.Wait("313");
        }

        [Fact]
        public void StopEndsPolling()
        {
            Run();
            // A second run ends the first loop before its own starts: one poll every 500 ms.
            validator.run();
            events.Wait("301");
            events.Wait("301");
            // Lines starting cmd 07 are counted as polls.
            Func<int> pollCount = () => { lock (sim.Lines) return sim.Lines.Count(l => l.StartsWith("cmd 07")); };
            int before = pollCount();
            Thread.Sleep(2000);
            // Over 2000 ms the range 2 to 5 leaves room for timing around the expected four.
            Assert.InRange(pollCount() - before, 2, 5);

            validator.stop();
            events.Wait("302");
            // After 302, 700 ms lets a poll already under way land before counting; no new cmd 07
            // entries over the next 1200 ms shows polling has stopped.
            Thread.Sleep(700);
            int polls = sim.Lines.Count(l => l.StartsWith("cmd 07"));
            Thread.Sleep(1200);
            Assert.Equal(polls, sim.Lines.Count(l => l.StartsWith("cmd 07")));
            Assert.False(validator.Running);
        }

        [Fact]
        public void ResetReconnectsAndPollingGoesOn()
        {
            Run();
            // The mark skips the startup events; reset must give 303, 397 and 301, then a second
            // 303 with the message Unit reset.
            events.Mark();
            validator.reset();
            events.Wait("303");
            events.Wait("397");
            events.Wait("301");
            Assert.Equal("Unit reset", (string)events.Wait("303")["data"]["message"]);
            sim.Control("note 1");
            // A note still reaching 307 shows polling went on over the reconnected port.
            events.Wait("307");
        }

        [Fact]
        public void LostDeviceDisconnects()
        {
            Run();
            // With the sim gone, 397 must come first, then 396 within 15 s.
            sim.Stop();
            events.Wait("397");
            events.Wait("396", 15000);
            // The pause lets the loop end after raising 396 before Running is read.
            Thread.Sleep(200);
            Assert.False(validator.Running);
        }
    }

    public class SmartHopperTests : IDisposable
    {
        readonly SmartHopper sim = new SmartHopper();
        readonly string path;
        readonly Events events = new Events();
        readonly smartHopper hopper;

        public SmartHopperTests()
        {
            path = Path.Combine(Rig.NewDir(), "hopper");
            sim.Start(path);
            // Built on the sim's path before each test; the tests call its operations directly
            // without run.
            hopper = new smartHopper(path);
            hopper.callBackEvent = events.Add;
        }

        public void Dispose()
        {
            // Closes the port through SSPComms, since these tests never start a loop to stop.
            hopper.SSPComms.CloseComPort();
            sim.Stop();
        }

        [Fact]
        public void CheckLevelConnectsAndReportsLevels()
        {
            Assert.Equal(path, hopper.PortName);
            // checkLevel must raise 201 then 255 with all four counts at zero, and Running is
            // false afterwards.
            hopper.checkLevel();
            events.Wait("201");
            var levels = events.Wait("255");
            Assert.All(new[] { "coin1", "coin5", "coin10", "coin20" }, k => Assert.Equal("0", (string)levels["data"][k]));
            Assert.False(hopper.Running);
        }

        [Fact]
        public void SetAndAddLevels()
        {
            // setLevel sets a count and addLevel adds to it: 20, then 20 + 5 = 25, then set to 7,
            // which shows in Levels[0], so coin1 is the first slot.
            hopper.setLevel("1", 20);
            Assert.Equal("20", (string)events.Wait("255")["data"]["coin1"]);
            hopper.addLevel("1", 5);
            Assert.Equal("25", (string)events.Wait("255")["data"]["coin1"]);
            hopper.setLevel("1", 7);
            Assert.Equal("7", (string)events.Wait("255")["data"]["coin1"]);
            Assert.Equal(7, sim.Levels[0]);
        }

        [Fact]
        public void PayoutByCountAndByAmount()
        {
            hopper.setLevel("1", 5);
            hopper.setLevel("5", 2);
            hopper.setLevel("10", 2);
            events.Mark();
            // Counts per coin are two 1s, no 5s and one 10, so 206 reports 2 + 10 = 12 and Levels
            // goes from 5,2,2,0 to 3,2,1,0.
            Assert.True(hopper.payout(2, 0, 1));
            events.Wait("205");
            Assert.Equal("12", (string)events.Wait("206")["data"]["value"]);
            Assert.Equal(new[] { 3, 2, 1, 0 }, sim.Levels);

            // 16.00 from 3,2,1,0 takes one 10, one 5 and one 1, leaving 2,1,0,0.
            Assert.True(hopper.payout("16.00"));
            Assert.Equal(new[] { 2, 1, 0, 0 }, sim.Levels);
            // With 1 as the smallest coin, 0.50 can't be paid, so payout returns false and Levels
            // stay as they were.
            Assert.False(hopper.payout("0.50"));
            Assert.Equal(new[] { 2, 1, 0, 0 }, sim.Levels);
        }

        [Fact]
        public void FailedPollDuringPayoutReconnectsAndFollowsIt()
        {
            hopper.setLevel("1", 5);
            // The sim gets forget as soon as 205 arrives, so a poll fails mid-payout; 297 must
            // follow and 206 must still report the value 2. The match is on JSON text with no
            // space after the colon.
            hopper.callBackEvent = json =>
            {
                events.Add(json);
                if (json.Contains("\"action\":\"205\""))
                    sim.Control("forget");
            };
            events.Mark();
            // Two coins of 1 from a level of 5 give the value 2.
            Assert.True(hopper.payout(2, 0, 0));
            events.Wait("205");
            events.Wait("297");
            Assert.Equal("2", (string)events.Wait("206")["data"]["value"]);
        }

        [Fact]
        public void EmptyDeviceEmptiesEveryLevel()
        {
            hopper.setLevel("20", 3);
            events.Mark();
            // emptyDevice must raise 212 then 213 and leave every slot at zero.
            hopper.emptyDevice();
            events.Wait("212");
            events.Wait("213");
            Assert.All(sim.Levels, l => Assert.Equal(0, l));
        }

        [Fact]
        public void ResetThenNextOperationWorks()
        {
            hopper.reset();
            events.Wait("203");
            // The mark comes after 203, so the 201 and 255 waited for must come from setLevel
            // after the reset.
            events.Mark();
            hopper.setLevel("5", 4);
            events.Wait("201");
            Assert.Equal("4", (string)events.Wait("255")["data"]["coin5"]);
        }

        [Fact]
        public void SerialNumberIsPadded()
        {
            Assert.Equal("1234567", hopper.GetSerialNumber());
        }
    }

    /// <summary>
    /// Joins the scan collection with the other tests that link cables under /dev.
    /// </summary>
    [Collection("scan")]
    public class SspScanTests
    {
        [Fact]
        public void ValidatorScanFindsStandIn()
        {
            string dir = Rig.NewDir();
            var sim = new Nv200();
            sim.Start("/dev/ttyUSB84");
            try
            {
                // Without a path, nv200 must find /dev/ttyUSB84 itself and save it under the NV200
                // section's COM key in Config.ini of the new directory.
                var validator = new nv200();
                Assert.Equal("/dev/ttyUSB84", validator.PortName);
                Assert.Equal("/dev/ttyUSB84", new clsIni(Path.Combine(dir, "Config.ini")).ReadString("NV200", "COM", ""));
                var events = new Events();
                validator.callBackEvent = events.Add;
                // Both the 1100 return and a 300 event whose top-level success field is true are
                // required.
                Assert.Equal(1100, validator.asyncScanComPort());
                Assert.True((bool)events.Wait("300")["success"]);
            }
            finally
            {
                sim.Stop();
            }
        }

        [Fact]
        public void HopperScanFindsStandIn()
        {
            string dir = Rig.NewDir();
            var sim = new SmartHopper();
            sim.Start("/dev/ttyUSB85");
            try
            {
                // The hopper saves its port under the SMART_HOPPER section instead.
                Assert.Equal("/dev/ttyUSB85", new smartHopper().PortName);
                Assert.Equal("/dev/ttyUSB85", new clsIni(Path.Combine(dir, "Config.ini")).ReadString("SMART_HOPPER", "COM", ""));
            }
            finally
            {
                sim.Stop();
            }
        }
    }
}
