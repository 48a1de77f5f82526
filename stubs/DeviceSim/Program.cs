// Stand-ins for the devices io.api drives (see README): DeviceSim.exe NAME=PATH[,options] ...
// starts each named stand-in on its own virtual cable, takes control lines "NAME ..." on stdin and
// ends its cables when stdin closes.
using System;
using System.Collections.Generic;

namespace DeviceSim
{
    public static class Program
    {
        public static SimDevice Create(string name, string options)
        {
            switch (name)
            {
                case "board": return new Board(options);
                case "printer": return new ReceiptPrinter();
                case "nv200": return new Nv200();
                case "hopper": return new SmartHopper();
                default: throw new ArgumentException("unknown stand-in " + name);
            }
        }

        public static int Main(string[] args)
        {
            var sims = new Dictionary<string, SimDevice>();
            foreach (var arg in args)
            {
                int eq = arg.IndexOf('=');
                string name = arg.Substring(0, eq);
                string[] value = arg.Substring(eq + 1).Split(new[] { ',' }, 2);
                var sim = Create(name, value.Length > 1 ? value[1] : "");
                sim.Start(value[0]);
                sims[name] = sim;
                Console.WriteLine(name + ": ready at " + value[0]);
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(new[] { ' ' }, 2);
                if (sims.TryGetValue(w[0], out var sim))
                    sim.Control(w.Length > 1 ? w[1] : "");
                else if (w[0].Length > 0)
                    Console.WriteLine("no stand-in " + w[0]);
            }
            foreach (var sim in sims.Values)
                sim.Stop();
            return 0;
        }
    }
}
