using System;
using System.IO;

namespace Pelvito.Example
{
    // The example host: runs a script (a file argument, or standard input) against the platform, printing each result
    // and what the peripherals signal.
    public static class Program
    {
        public static int Main(string[] args)
        {
            var platform = new Platform(Console.Out);
            using(var script = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
            {
                platform.RunScript(script);
            }
            return 0;
        }
    }
}
