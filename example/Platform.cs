/*
 * Builds a Machine, maps peripherals on its system bus and turns script lines into bus word
 * accesses, virtual-time steps, GPIO queries, and memory loads and dumps. Register files each
 * peripheral in three tables (address aliases, logger names, GPIO lines), which the commands and
 * the logger hook read back. Execute splits each line and looks its keyword up in one command
 * table. It turns the usual parse and argument errors into printed messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelvito.Renode.Core;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Example
{
    // Plays the host's part, as a platform description and a monitor script would: creates the machine, maps the
    // peripherals at fixed addresses, and runs script lines of bus accesses, time steps and memory loads.
    public sealed partial class Platform
    {
        /// <summary>
        /// Output falls back to a null writer so Print and the commands can always write. The
        /// logger hook is added only when a real writer is given, and it prints only entries from
        /// elements that Register has named.
        /// </summary>
        public Platform(TextWriter output = null)
        {
            Output = output ?? TextWriter.Null;
            Machine = new Machine();
            Machine.ResetRequested += () => Print("machine reset requested");
            if(output != null)
            {
                Logger.EntryLogged += (element, level, message) =>
                {
                    if(names.TryGetValue(element, out var name))
                    {
                        Print($"{name}: {message}");
                    }
                };
            }

            AddCommand("write", "write <name> <offset> <value>", args => Write(args[0], (long)ParseNumber(args[1]), (uint)ParseNumber(args[2])));
            AddCommand("read", "read <name> <offset>", args =>
            {
                var offset = (long)ParseNumber(args[1]);
                Output.WriteLine("{0}+0x{1:X} = 0x{2:X8}", args[0], offset, Read(args[0], offset));
            });
            AddCommand("run", "run <microseconds>", args => Advance(double.Parse(args[0], CultureInfo.InvariantCulture)));
            AddCommand("gpio", "gpio <name> <line>", args =>
            {
                if(!gpios.TryGetValue($"{args[0]}.{args[1]}", out var gpio))
                {
                    throw new ArgumentException($"no GPIO line {args[0]}.{args[1]}");
                }
                Output.WriteLine("{0}.{1} = {2}", args[0], args[1], gpio.IsSet ? "high" : "low");
            });
            AddCommand("load", "load <address> <hex bytes>", args => Machine.SystemBus.WriteBytes(ParseBytes(args.Skip(1)), ParseNumber(args[0])));
            AddCommand("dump", "dump <address> <count>", args =>
            {
                var address = ParseNumber(args[0]);
                var bytes = Machine.SystemBus.ReadBytes(address, (int)ParseNumber(args[1]));
                for(var i = 0; i < bytes.Length; i += 16)
                {
                    Output.WriteLine("0x{0:X8}: {1}", address + (ulong)i, string.Join(" ", bytes.Skip(i).Take(16).Select(b => b.ToString("X2"))));
                }
            });

            // These run after the base commands, so a peripheral command with the same keyword
            // would replace the base one. Each is a partial method, and a call to one that no part
            // implements compiles to nothing.
            AddWatchdog();
            AddAdams();
            AddEthos();
            AddRadio();
        }

        public Machine Machine { get; }
        public TextWriter Output { get; }
        /// <summary>
        /// Advance turns microseconds into ticks at 10 per microsecond, and Now divides back. For
        /// example, 12345 ticks print as 1234.500 us.
        /// </summary>
        public double Now => Machine.ClockSource.ElapsedVirtualTime.Ticks / 10.0;

        public void Register(string name, IBusPeripheral peripheral, ulong address)
        {
            // A peripheral without IKnownSize gets a 0x4000-byte window. The bus rejects
            // overlapping windows, so the fixed addresses must keep these windows apart.
            var size = peripheral is IKnownSize known ? (ulong)known.Size : 0x4000UL;
            Machine.SystemBus.Register(peripheral, address, size);
            AddAlias(name, address);
            names[peripheral] = name;
            // Each public GPIO property becomes a line named "<name>.<property>" for the gpio
            // command, and every level change on that line is printed.
            foreach(var property in peripheral.GetType().GetProperties().Where(p => p.PropertyType == typeof(GPIO)))
            {
                var gpio = (GPIO)property.GetValue(peripheral);
                var line = $"{name}.{property.Name}";
                gpios[line] = gpio;
                gpio.Changed += level => Print($"{line}: {(level ? "high" : "low")}");
            }
        }

        public void AddAlias(string name, ulong address)
        {
            addresses[name] = address;
        }

        public ulong AddressOf(string name)
        {
            if(!addresses.TryGetValue(name, out var address))
            {
                throw new ArgumentException($"unknown peripheral '{name}'");
            }
            return address;
        }

        public uint Read(string name, long offset)
        {
            // The offset is added to the alias address, so radio block aliases work as names too.
            return Machine.SystemBus.ReadDoubleWord(AddressOf(name) + (ulong)offset);
        }

        public void Write(string name, long offset, uint value)
        {
            Machine.SystemBus.WriteDoubleWord(AddressOf(name) + (ulong)offset, value);
        }

        public void Advance(double microseconds)
        {
            // The time is rounded to whole 100-ns TimeSpan ticks. For example, 2.34 us gives 23.4,
            // which rounds to 23 ticks, so time moves 2.3 us.
            Machine.AdvanceTime(TimeSpan.FromTicks((long)Math.Round(microseconds * 10)));
        }

        public void Print(string message)
        {
            Output.WriteLine("[{0,12:F3} us] {1}", Now, message);
        }

        public void AddCommand(string keyword, string usage, Action<string[]> handler)
        {
            // A repeated keyword replaces the earlier usage and handler.
            commands[keyword] = (usage, handler);
        }

        public bool Execute(string line)
        {
            // Text after the first '#' is a comment. A null separator array splits on any
            // whitespace, so blank and comment-only lines count as success.
            var tokens = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if(tokens.Length == 0)
            {
                return true;
            }
            if(!commands.TryGetValue(tokens[0], out var command))
            {
                Output.WriteLine("error: unknown command '{0}' (known: {1})", tokens[0], string.Join(", ", commands.Keys));
                return false;
            }
            // Only the exception types in the filter below become an error line with the usage
            // text. Any other exception escapes Execute and stops RunScript.
            try
            {
                command.Handler(tokens.Skip(1).ToArray());
                return true;
            }
            catch(Exception e) when(e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException || e is InvalidOperationException)
            {
                Output.WriteLine("error: '{0}': {1} (usage: {2})", line.Trim(), e.Message, command.Usage);
                return false;
            }
        }

        public void RunScript(TextReader script)
        {
            string line;
            while((line = script.ReadLine()) != null)
            {
                // The result is ignored, so a failing line prints its error and the script goes
                // on.
                Execute(line);
            }
        }

        public static ulong ParseNumber(string text)
        {
            // A leading '-' is negated in two's complement, so "-1" gives ulong.MaxValue.
            // Underscores are dropped and "0x" selects hex, so "0x5000_0000" parses to 0x50000000.
            var negative = text.StartsWith("-");
            var digits = negative ? text.Substring(1) : text;
            var value = digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(digits.Substring(2).Replace("_", ""), NumberStyles.HexNumber)
                : ulong.Parse(digits.Replace("_", ""), CultureInfo.InvariantCulture);
            return negative ? (ulong)-(long)value : value;
        }

        public static byte[] ParseBytes(IEnumerable<string> tokens)
        {
            var hex = string.Concat(tokens);
            // Tokens are joined first, so "de ad" and "dead" give the same two bytes. Input with
            // no digits or an odd number of digits is rejected here, and Convert.FromHexString
            // throws FormatException on non-hex digits.
            if(hex.Length == 0 || hex.Length % 2 != 0)
            {
                throw new FormatException("expected hex bytes");
            }
            return Convert.FromHexString(hex);
        }

        partial void AddWatchdog();
        partial void AddAdams();
        partial void AddEthos();
        partial void AddRadio();

        /// <summary>
        /// Maps names to bus addresses. Peripheral names and radio block aliases share this table,
        /// and a repeated name overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, ulong> addresses = new Dictionary<string, ulong>();
        private readonly Dictionary<IEmulationElement, string> names = new Dictionary<IEmulationElement, string>();
        private readonly Dictionary<string, GPIO> gpios = new Dictionary<string, GPIO>();
        private readonly Dictionary<string, (string Usage, Action<string[]> Handler)> commands = new Dictionary<string, (string, Action<string[]>)>();
    }
}
