// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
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

    // Hands each entry at Info level and above, with the element that logged it, to the host through EntryLogged.
    public static class Logger
    {
        public static event Action<IEmulationElement, LogLevel, string> EntryLogged;

        public static void Log(this IEmulationElement element, LogLevel type, string message, params object[] args)
        {
            // Noisy and Debug entries are always dropped in this stub. Renode filters by a log
            // level that can be changed at run time, so those levels can be shown there.
            if(type < LogLevel.Info)
            {
                return;
            }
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
            EntryLogged?.Invoke(element, type, text ?? string.Empty);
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
    }
}
