// Stand-in helper (not part of the library): a virtual serial cable. It starts socat with a pty
// pair whose library end is linked at the given path, opens the other end and hands every byte
// read there to the stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace DeviceSim
{
    public class Cable
    {
        private readonly Process socat;
        private readonly SerialPort port;
        private readonly Thread reader;
        private volatile bool running = true;
        private readonly string linkPath;

        public Cable(string path, Action<byte[]> received)
        {
            linkPath = path;
            string simPath = Path.Combine(Path.GetTempPath(), "devsim-" + Guid.NewGuid().ToString("N"));
            if (File.Exists(path))
                File.Delete(path);
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={path} pty,raw,echo=0,link={simPath}") { UseShellExecute = false });
            for (int i = 0; i < 200 && !(File.Exists(path) && File.Exists(simPath)); i++)
                Thread.Sleep(10);
            port = new SerialPort(simPath, 115200);
            port.Open();
            reader = new Thread(() =>
            {
                while (running)
                {
                    try
                    {
                        int n = port.BytesToRead;
                        if (n == 0)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        byte[] data = new byte[n];
                        n = port.Read(data, 0, n);
                        Array.Resize(ref data, n);
                        received(data);
                    }
                    catch (Exception)
                    {
                        if (running)
                            Thread.Sleep(10);
                    }
                }
            }) { IsBackground = true };
            reader.Start();
        }

        public void Write(byte[] data)
        {
            lock (port)
                port.Write(data, 0, data.Length);
        }

        public void Stop()
        {
            running = false;
            reader.Join(500);
            try { port.Close(); } catch (Exception) { }
            try { if (!socat.HasExited) socat.Kill(); socat.WaitForExit(1000); } catch (Exception) { }
            try { File.Delete(linkPath); } catch (Exception) { }
        }
    }

    /// <summary>
    /// A stand-in: Start(path) opens its cable, Control(line) takes a control line, Stop() ends it.
    /// Every line it prints goes to stdout as "NAME: ..." and into Lines for the tests.
    /// </summary>
    public abstract class SimDevice
    {
        protected Cable cable;
        public string Name { get; protected set; }
        public List<string> Lines { get; } = new List<string>();

        public void Start(string path)
        {
            cable = new Cable(path, Received);
        }

        public virtual void Stop()
        {
            cable?.Stop();
        }

        public abstract void Control(string line);

        protected abstract void Received(byte[] data);

        protected void Print(string text)
        {
            lock (Lines)
                Lines.Add(text);
            Console.WriteLine(Name + ": " + text);
        }

        public static byte[] Hex(string hex)
        {
            hex = hex.Replace("-", "").Replace(" ", "");
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
