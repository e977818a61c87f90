/*
 * Creates the clock and energy units, hands both to the watchdog through its Cmu and Emu
 * properties, resets the watchdog and maps it. Two script commands then drive the units. One sets
 * the watchdog clock frequency of a given instance. The other steps the energy mode and echoes the
 * step.
 */
using System;
using Pelvito.Renode.Peripherals.Miscellaneous.SiLabs;

namespace Pelvito.Example
{
    // The Silicon Labs watchdog with the clock (CMU) and energy (EMU) units it hangs on.
    public sealed partial class Platform
    {
        public SiLabs_WDOG_1 Watchdog { get; private set; }
        public SiLabs_CMU Cmu { get; private set; }
        public SiLabs_EMU Emu { get; private set; }

        partial void AddWatchdog()
        {
            Cmu = new SiLabs_CMU();
            Emu = new SiLabs_EMU();
            Watchdog = new SiLabs_WDOG_1(Machine, 0) { Cmu = Cmu, Emu = Emu };
            Watchdog.Reset(); // the host resets every peripheral after creating it
            Register("wdog", Watchdog, 0x4001_8000);

            AddCommand("cmu", "cmu <instance> <hz>", args => Cmu.SetWdogClockFrequency((uint)ParseNumber(args[0]), ParseNumber(args[1])));
            AddCommand("emu", "emu sleep|wake|deepsleep|deepwake", args =>
            {
                switch(args[0])
                {
                case "sleep":
                    Emu.EnterSleep();
                    break;
                case "wake":
                    Emu.ExitSleep();
                    break;
                case "deepsleep":
                    Emu.EnterDeepSleep();
                    break;
                case "deepwake":
                    Emu.ExitDeepSleep();
                    break;
                default:
                    // An unknown step throws before the echo below, so only steps that were
                    // applied get printed.
                    throw new ArgumentException($"unknown energy-mode step '{args[0]}'");
                }
                Print($"emu {args[0]}");
            });
        }
    }
}
