/*
 * Exercises the watchdog model end to end through the platform's bus. Each test writes CFG, IEN
 * and EN, advances simulated time in microseconds, and checks three things: the IF register, the
 * IRQ line and a count of machine reset requests. Times are given in watchdog clock cycles, with
 * half-cycle offsets so each check falls between two ticks rather than on one. Resets subscribes
 * its counter before time advances, and Start returns a platform already counting from its enable
 * write.
 */
using System;
using Pelvito.Example;

namespace Pelvito.Tests
{
    // SiLabs_WDOG_1 at "wdog", driven through the bus as firmware would (32768 Hz unless the CMU says otherwise).
    public class WatchdogTests
    {
        [Fact]
        public void TimeoutRaisesInterruptAndRequestsReset()
        {
            var p = new Platform();
            var resets = Resets(p);
            p.Write("wdog", Ien, 0x1F);
            p.Write("wdog", En, 1);                 // reset CFG: PERSEL 15, T = 262145 cycles ≈ 8.00003 s
            // 7.99 s is just short of the 8.00003 s timeout, so neither a reset nor a flag yet;
            // the next 0.02 s crosses it.
            p.Advance(7.99e6);
            Assert.Equal(0, resets());
            Assert.Equal(0u, p.Read("wdog", If));
            p.Advance(0.02e6);
            Assert.Equal(1, resets());
            // Only bit 0 is set, although IEN enabled bits 0 to 4.
            Assert.Equal(0x1u, p.Read("wdog", If));
            Assert.True(p.Watchdog.IRQ.IsSet);
            p.Advance(20e6);                        // the counter stopped at the timeout
            Assert.Equal(1, resets());
        }

        [Fact]
        public void TimeoutWithResetDisabledOnlyRaisesTheFlag()
        {
            var p = Start(0x100);                   // WDOGRSTDIS, PERSEL 0: T = 9 cycles
            var resets = Resets(p);
            p.Advance(9.5 * Cycle);
            Assert.Equal(0x1u, p.Read("wdog", If));
            Assert.Equal(0, resets());
        }

        [Fact]
        public void WarningInterruptPrecedesTheTimeout()
        {
            var p = Start(0x02000000, ien: 0x2);    // PERSEL 0, WARNSEL 2: warning at 5 cycles
            var resets = Resets(p);
            // 4.5 cycles is before the 5-cycle warning and 5.5 is after it. The warning alone sets
            // IF bit 1 and IRQ, with no reset.
            p.Advance(4.5 * Cycle);
            Assert.Equal(0u, p.Read("wdog", If));
            Assert.False(p.Watchdog.IRQ.IsSet);
            p.Advance(1 * Cycle);
            Assert.Equal(0x2u, p.Read("wdog", If));
            Assert.True(p.Watchdog.IRQ.IsSet);
            Assert.Equal(0, resets());
            p.Advance(4 * Cycle);                   // the count went on to the timeout at 9 cycles
            Assert.Equal(0x3u, p.Read("wdog", If));
            Assert.Equal(1, resets());
        }

        [Fact]
        public void EarlyClearRaisesWindowInterruptButStillClears()
        {
            var p = Start(0x40000000);              // PERSEL 0, WINSEL 4: window ends at 5 cycles
            var resets = Resets(p);
            // The clear at 2.5 cycles is inside the window that ends at 5, so it sets the window
            // flag, IF bit 2.
            p.Advance(2.5 * Cycle);
            p.Write("wdog", Cmd, 1);
            Assert.Equal(0x4u, p.Read("wdog", If));
            p.Write("wdog", If + Clr, 0x4);
            p.Advance(6 * Cycle);                   // past the window, before the timeout of the cleared count
            // This clear comes 8.5 cycles after the first one, outside the window, so it raises no
            // flag.
            p.Write("wdog", Cmd, 1);
            Assert.Equal(0u, p.Read("wdog", If));
            // 8 and then 9.5 cycles after the second clear: the reset lands only past 9, which
            // shows the early clear still restarted the count.
            p.Advance(8 * Cycle);
            Assert.Equal(0, resets());
            p.Advance(1.5 * Cycle);
            Assert.Equal(1, resets());
        }

        [Fact]
        public void ClearRestartsTheCountUnlessClearSourceIsPrs()
        {
            var p = Start(0x0);                     // PERSEL 0: T = 9 cycles
            var resets = Resets(p);
            p.Advance(7 * Cycle);
            // Writing 1 through CMD's set alias also issues the clear. The timeout then needs a
            // full 9 cycles from here, not 2 more from the start.
            p.Write("wdog", Cmd + Set, 1);
            p.Advance(7 * Cycle);
            Assert.Equal(0, resets());
            p.Advance(2.5 * Cycle);
            Assert.Equal(1, resets());

            var prs = Start(0x1);                   // CLRSRC = PRSSRC0: a software clear is ignored

            var prsResets = Resets(prs);
            prs.Advance(7 * Cycle);
            // The ignored clear leaves the original count running, so the reset comes at 9.5
            // cycles from the enable.
            prs.Write("wdog", Cmd, 1);
            prs.Advance(2.5 * Cycle);
            Assert.Equal(1, prsResets());
        }

        [Fact]
        public void FlagAliasesWithEnableDriveIrqAndDisableClearsFlags()
        {
            var p = new Platform();
            p.Write("wdog", Ien + Set, 0x8);
            // With IEN bit 3 set, setting IF bit 3 by software alone drives IRQ.
            p.Write("wdog", If + Set, 0x8);
            Assert.Equal(0x8u, p.Read("wdog", If));
            Assert.True(p.Watchdog.IRQ.IsSet);
            p.Write("wdog", If + Clr, 0x1F);
            Assert.Equal(0u, p.Read("wdog", If));
            Assert.False(p.Watchdog.IRQ.IsSet);
            p.Write("wdog", Ien + Clr, 0x8);
            p.Write("wdog", If + Set, 0x8);         // masked by IEN
            Assert.Equal(0u, p.Read("wdog", Ien));
            Assert.False(p.Watchdog.IRQ.IsSet);

            // The flag from the masked write is still pending, so re-enabling IEN bit 3 and EN
            // brings IRQ back up. Clearing EN then drops EN, IF and IRQ together.
            p.Write("wdog", Ien, 0x8);
            p.Write("wdog", En + Set, 1);
            Assert.True(p.Watchdog.IRQ.IsSet);
            p.Write("wdog", En + Clr, 1);
            Assert.Equal(0u, p.Read("wdog", En));
            Assert.Equal(0u, p.Read("wdog", If));
            Assert.False(p.Watchdog.IRQ.IsSet);
            Assert.Equal(0u, p.Read("wdog", 0x1010)); // unmapped: reads 0
        }

        [Fact]
        public void LockRejectsEnableChangesOnly()
        {
            var p = Start(0x0);
            var resets = Resets(p);
            // Writing 0 to LOCK locks, and STATUS bit 31 reports it. The EN write that follows is
            // dropped.
            p.Write("wdog", Lock, 0);
            Assert.Equal(0x80000000u, p.Read("wdog", Status));
            p.Write("wdog", En, 0);
            Assert.Equal(1u, p.Read("wdog", En));
            p.Write("wdog", Cfg, 0x100);            // CFG still lands while locked
            Assert.Equal(0x100u, p.Read("wdog", Cfg));
            p.Advance(9.5 * Cycle);                 // still counting; WDOGRSTDIS already applies
            Assert.Equal(0x1u, p.Read("wdog", If));
            Assert.Equal(0, resets());

            // Writing this value unlocks, after which EN accepts 0 again.
            p.Write("wdog", Lock, 0xABE8);
            Assert.Equal(0u, p.Read("wdog", Status));
            p.Write("wdog", En, 0);
            Assert.Equal(0u, p.Read("wdog", En));
        }

        [Fact]
        public void CountFreezesInSleepUnlessEm1Run()
        {
            var p = Start(0x0);
            var resets = Resets(p);
            // The count holds at 4 cycles through a full second asleep. After waking, 4.5 more
            // cycles (8.5 total) give no reset, and one more (9.5 total) does.
            p.Advance(4 * Cycle);
            p.Emu.EnterSleep();
            p.Advance(1e6);
            Assert.Equal(0, resets());
            p.Emu.ExitSleep();
            p.Advance(4.5 * Cycle);
            Assert.Equal(0, resets());
            p.Advance(1 * Cycle);
            Assert.Equal(1, resets());

            var run = Start(0x2);                   // EM1RUN

            var runResets = Resets(run);
            // With EM1RUN the count keeps going in sleep and times out at 9.5 cycles.
            run.Emu.EnterSleep();
            run.Advance(9.5 * Cycle);
            Assert.Equal(1, runResets());
        }

        [Fact]
        public void CmuClockDisabledStopsTheCountAndANewFrequencyAppliesOnClear()
        {
            var p = new Platform();
            var resets = Resets(p);
            // A frequency of 0 leaves the watchdog without a clock, so 100 s pass with no count.
            p.Cmu.SetWdogClockFrequency(0, 0);
            p.Write("wdog", Cfg, 0x0);
            p.Write("wdog", En, 1);
            p.Advance(100e6);
            Assert.Equal(0, resets());
            Assert.Equal(0u, p.Read("wdog", If));

            p.Cmu.SetWdogClockFrequency(0, 65536);  // 9 cycles ≈ 137 us
            // The clear picks up the new 65536 Hz clock. There, 9 cycles is about 137.3 us,
            // between the 130 and 140 us checks.
            p.Write("wdog", Cmd, 1);
            p.Advance(130);
            Assert.Equal(0, resets());
            p.Advance(10);
            Assert.Equal(1, resets());
        }

        // Counts the machine's reset requests from now on, as the example host sees them.
        private static Func<int> Resets(Platform p)
        {
            var count = 0;
            // The lambda captures the counter, so events raised before this call are not counted.
            p.Machine.ResetRequested += () => count++;
            return () => count;
        }

        /// <summary>
        /// Returns a platform with CFG and IEN written and the watchdog enabled through EN's set
        /// alias, counting from that write.
        /// </summary>
        private static Platform Start(uint cfg, uint ien = 0)
        {
            var p = new Platform();
            p.Write("wdog", Cfg, cfg);
            p.Write("wdog", Ien, ien);
            p.Write("wdog", En + Set, 1);
            return p;
        }

        /// <summary>
        /// One watchdog tick in microseconds, about 30.52, in the unit that Advance takes.
        /// </summary>
        private const double Cycle = 1e6 / 32768; // microseconds
        private const long En = 0x04, Cfg = 0x08, Cmd = 0x0C, Status = 0x14, If = 0x18, Ien = 0x1C, Lock = 0x20;
        /// <summary>
        /// Offsets of each register's set and clear aliases. A write there sets or clears only the
        /// bits written as 1.
        /// </summary>
        private const long Set = 0x1000, Clr = 0x2000;
    }
}
