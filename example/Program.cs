using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrisaDex.Example
{
    /// <summary>
    /// The start: does the host's part and no more. Usage:
    ///   script FILE.vb                      runs a user's script step with the M91 bound as M91FastHall
    ///   step TYPE Name=Value ... [--script] runs a one-step sequence of that step type
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "script" && args[0] != "step"))
            {
                Console.Error.WriteLine("usage: script FILE.vb | step TYPE [Name=Value ...] [--script]");
                return 2;
            }

            try
            {
                using var host = ExampleHost.Start(Console.Out);
                if (args[0] == "script") return host.RunScript(File.ReadAllText(args[1]));

                bool printScript = args.Contains("--script");
                return host.RunStep(args[1], args.Skip(2).Where(a => a != "--script").ToList(), printScript);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
