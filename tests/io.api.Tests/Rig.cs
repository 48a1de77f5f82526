/*
 * Shared setup for the board tests: Rig starts a DeviceSim Board on a path, points an ioBoard at
 * it and records callbacks. Mark, Wait, Find and SimSaw then poll shared lists under locks until a
 * match appears or the timeout ends. The assembly attribute runs all test classes one at a time,
 * which matters because NewDir changes the process-wide current directory and scans look at every
 * device under /dev.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceSim;
using io.api;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace io.api.Tests
{
    /// <summary>
    /// A fresh current directory, the board stand-in on its own cable, and an ioBoard connected to
    /// it with the devices a program registers; every callback is kept as JSON.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the current directory is already
        /// fresh when the Board starts and the ioBoard connects.
        /// </summary>
        public readonly string Dir = NewDir();
        public readonly Board Sim;
        public readonly ioBoard IO = new ioBoard();
        public readonly List<Device> Devices;
        public readonly List<JObject> Events = new List<JObject>();
        public readonly string PortPath;
        private int mark;

        public Rig(string options = "", string path = null, List<Device> devices = null, bool connect = true)
        {
            // Without a path the cable is a file named board inside Dir.
            PortPath = path ?? Path.Combine(Dir, "board");
            Sim = new Board(options);
            Sim.Start(PortPath);
            // Callbacks may come from another thread, so every add takes the lock.
            IO.callBackEvent = json => { lock (Events) Events.Add(JObject.Parse(json)); };
            Devices = devices ?? new List<Device> { new TW131(), new Hopper(), new TX200(), new NDE(), new NDR() };
            if (connect)
                IO.connect(Devices, PortPath, 115200, options.Contains("length=22") ? 22 : 32);
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ioapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Relative files such as Config.ini then land in a new folder for each test.
            Environment.CurrentDirectory = dir;
            return dir;
        }

        /// <summary>Later waits only see events that come after this call.</summary>
        public void Mark()
        {
            lock (Events) mark = Events.Count;
        }

        public JObject Wait(string action, Func<JObject, bool> where = null, int ms = 3000)
        {
            JObject found = Find(action, where, ms);
            // The message lists the actions of every kept event, including those before the mark.
            Assert.True(found != null, "no " + action + " event; got " + string.Join(",", Events.Select(e => e["action"])));
            return found;
        }

        public JObject Find(string action, Func<JObject, bool> where = null, int ms = 3000)
        {
            for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(5))
                lock (Events)
                {
                    // A hit does not move the mark, so repeated waits for one action return the
                    // same event until Mark is called again.
                    var e = Events.Skip(mark).FirstOrDefault(j => (string)j["action"] == action && (where == null || where(j)));
                    if (e != null)
                        return e;
                }
            return null;
        }

        public bool SimSaw(string text, int ms = 3000)
        {
            for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(5))
                lock (Sim.Lines)
                    if (Sim.Lines.Any(l => l.Contains(text)))
                        return true;
            return false;
        }

        public void Dispose()
        {
            IO.close();
            // PingTimer is stopped on its own after close and may be null.
            IO.PingTimer?.Stop();
            Sim.Stop();
        }
    }

    public static class JsonExtensions
    {
        /// <summary>
        /// Throws if the event has no data object.
        /// </summary>
        public static string D(this JObject e, string key) => (string)e["data"][key];
    }
}
