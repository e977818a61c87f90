// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using System.Collections.Generic;

namespace Pelvito.Renode.Peripherals.Miscellaneous.SiLabs
{
    // Clock management unit: only the WDOG clock frequencies (Hz, 0 = clock disabled); default 32768 Hz.
    public class SiLabs_CMU
    {
        public ulong WdogClockFrequency(uint instance)
        {
            return wdogFrequencies.TryGetValue(instance, out var hz) ? hz : DefaultWdogFrequency;
        }

        public void SetWdogClockFrequency(uint instance, ulong hz)
        {
            wdogFrequencies[instance] = hz;
        }

        private readonly Dictionary<uint, ulong> wdogFrequencies = new Dictionary<uint, ulong>();

        private const ulong DefaultWdogFrequency = 32768;
    }

    // Energy management unit: runs the EM1 (sleep) and EM2 (deep sleep) hooks in registration order.
    public class SiLabs_EMU
    {
        public void AddEnterSleepHook(Action hook)
        {
            enterSleep.Add(hook);
        }

        public void AddExitSleepHook(Action hook)
        {
            exitSleep.Add(hook);
        }

        public void AddEnterDeepSleepHook(Action hook)
        {
            enterDeepSleep.Add(hook);
        }

        public void AddExitDeepSleepHook(Action hook)
        {
            exitDeepSleep.Add(hook);
        }

        public void EnterSleep()
        {
            Run(enterSleep);
        }

        public void ExitSleep()
        {
            Run(exitSleep);
        }

        public void EnterDeepSleep()
        {
            Run(enterDeepSleep);
        }

        public void ExitDeepSleep()
        {
            Run(exitDeepSleep);
        }

        private static void Run(List<Action> hooks)
        {
            foreach(var hook in hooks.ToArray())
            {
                hook?.Invoke();
            }
        }

        private readonly List<Action> enterSleep = new List<Action>();
        private readonly List<Action> exitSleep = new List<Action>();
        private readonly List<Action> enterDeepSleep = new List<Action>();
        private readonly List<Action> exitDeepSleep = new List<Action>();
    }
}
