// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using System.Collections.Generic;
using Pelvito.Renode.Core;

namespace Pelvito.Renode.Logging
{
    public enum LogLevel
    {
        Noisy = -1,
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }

    public readonly record struct LogEntry(IEmulationElement Source, LogLevel Level, string Message);

    // In-memory log sink; entries record the emitting element.
    public static class Logger
    {
        public static void Log(this IEmulationElement element, LogLevel type, string message, params object[] args)
        {
            string text;
            try
            {
                text = (args != null && args.Length > 0) ? string.Format(message, args) : message;
            }
            catch(FormatException)
            {
                text = message;
            }
            catch(ArgumentNullException)
            {
                text = message;
            }
            lock(sync)
            {
                entries.Add(new LogEntry(element, type, text ?? string.Empty));
            }
        }

        public static void NoisyLog(this IEmulationElement element, string message, params object[] args)
        {
            Log(element, LogLevel.Noisy, message, args);
        }

        public static void DebugLog(this IEmulationElement element, string message, params object[] args)
        {
            Log(element, LogLevel.Debug, message, args);
        }

        public static void WarningLog(this IEmulationElement element, string message, params object[] args)
        {
            Log(element, LogLevel.Warning, message, args);
        }

        public static void ErrorLog(this IEmulationElement element, string message, params object[] args)
        {
            Log(element, LogLevel.Error, message, args);
        }

        public static IReadOnlyList<LogEntry> Entries
        {
            get
            {
                lock(sync)
                {
                    return entries.ToArray();
                }
            }
        }

        private static readonly object sync = new object();
        private static readonly List<LogEntry> entries = new List<LogEntry>();
    }
}
