/*
 * Builds named targets from key=value arguments, wiring each one's events to console output, then
 * treats every stdin line as a call: Call finds a public method on the target by reflection,
 * Convert turns each word into that parameter's type, and the result or error message is printed.
 * At end of input the board, validator and printer are closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using io.api;
using io.api.innovative;

namespace Example
{
    /// <summary>
    /// The library's example: connects what the arguments name (board=PORT or AUTO_SCAN,
    /// printer=PORT), prints every event as a line, then calls "TARGET.Method arg ..." lines from
    /// stdin on the named target and prints what they return.
    /// </summary>
    public static class Program
    {
        static readonly Dictionary<string, object> Targets = new Dictionary<string, object>();

        public static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                // Splits at the first '=' only, so "printer=a=b" gives the port text "a=b"; keys
                // that match no branch are ignored.
                string[] kv = arg.Split(new[] { '=' }, 2);
                if (kv[0] == "board")
                {
                    var io = new ioBoard();
                    io.callBackEvent = json => Console.WriteLine(json);
                    io.CmdSend += (data, method, a) => Console.WriteLine(method.Name + " " + data);
                    // The list order fixes the names below: tokenin is index 0, tokenout 1, reader
                    // 2, nde 3 and ndr 4, so reordering the list renames them.
                    var devices = new List<Device> { new TW131(), new Hopper(), new TX200(), new NDE(), new NDR() };
                    // With AUTO_SCAN, connect gets only the device list; any other value is passed
                    // as the port, together with the fixed arguments 115200 and 32.
                    if (kv[1] == ioBoard.AutoScan)
                        io.connect(devices);
                    else
                        io.connect(devices, kv[1], 115200, 32);
                    Targets["board"] = io;
                    Targets["tokenin"] = devices[0];
                    Targets["tokenout"] = devices[1];
                    Targets["reader"] = devices[2];
                    Targets["nde"] = devices[3];
                    Targets["ndr"] = devices[4];
                }
                else if (kv[0] == "nv200")
                {
                    var validator = new nv200(kv[1]);
                    validator.callBackEvent = json => Console.WriteLine(json);
                    Targets["nv200"] = validator;
                }
                else if (kv[0] == "hopper")
                {
                    var hopper = new smartHopper(kv[1]);
                    hopper.callBackEvent = json => Console.WriteLine(json);
                    // Registered as smarthopper, not hopper, so input lines must start with
                    // "smarthopper.".
                    Targets["smarthopper"] = hopper;
                }
                else if (kv[0] == "printer")
                {
                    var printer = new Printer(kv[1]);
                    printer.OnNewMessage += msg => Console.WriteLine(msg);
                    Targets["printer"] = printer;
                }
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(Call(line));
                }
                catch (Exception ex)
                {
                    // Invoke wraps a method's exception, so its inner message is printed. A line
                    // that names a known target but has no dot fails on name[1] and is reported
                    // here as well.
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
            }
            (Targets.TryGetValue("board", out object boardTarget) ? boardTarget as ioBoard : null)?.close();
            (Targets.TryGetValue("nv200", out object validatorTarget) ? validatorTarget as nv200 : null)?.stop();
            (Targets.TryGetValue("printer", out object printerTarget) ? printerTarget as Printer : null)?.Close();
        }

        /// <summary>
        /// Takes the first public overload whose parameter count fits and whose arguments convert;
        /// trailing optional parameters may be left off.
        /// </summary>
        static string Call(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return "";
            string[] name = words[0].Split('.');
            if (!Targets.TryGetValue(name[0], out object target))
                return "no target " + name[0];
            string[] texts = words.Skip(1).ToArray();
            // GetMethods returns methods in no guaranteed order, so when several overloads fit,
            // the one tried first is not fixed.
            foreach (var method in target.GetType().GetMethods().Where(m => m.Name == name[1]))
            {
                var ps = method.GetParameters();
                // Skips an overload that has too few parameters, or that would leave a required
                // one unfilled. For example, a method declared like
                // TokenOut.SetTokenAccumulation(UInt32 value = 0) matches a line with no words and
                // receives 0.
                if (texts.Length > ps.Length || ps.Skip(texts.Length).Any(p => !p.IsOptional))
                    continue;
                object[] values;
                try
                {
                    // A conversion that throws moves on to the next overload instead of failing
                    // the line.
                    values = ps.Select((p, i) => i < texts.Length ? Convert(texts[i], p.ParameterType) : p.DefaultValue).ToArray();
                }
                catch (Exception)
                {
                    continue;
                }
                object result = method.Invoke(target, values);
                return method.ReturnType == typeof(void) ? "ok" : (result?.ToString() ?? "null");
            }
            return "no method " + words[0] + " for these arguments";
        }

        static object Convert(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(byte[]))
                return Enumerable.Range(0, text.Length / 2).Select(i => System.Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
            if (type == typeof(char[]))
                return text.ToCharArray();
            // "1" and "0" are accepted as well as true and false in any case; any other text
            // throws.
            if (type == typeof(bool))
                return text == "1" || (text != "0" && bool.Parse(text));
            if (type == typeof(bool[]))
                return text.Split(',').Select(t => (bool)Convert(t, typeof(bool))).ToArray();
            if (type == typeof(List<ioComponent.Flag>))
                return text.Split(',').Select(t => (ioComponent.Flag)Enum.Parse(typeof(ioComponent.Flag), t, true)).ToList();
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            // Other types go through ChangeType with the invariant culture, so "1.5" parses as a
            // double whatever the machine's locale.
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
