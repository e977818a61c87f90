/*
 * Models a watchdog that counts its clock from the start of each period up to a timeout, raising
 * interrupt flags on the way and requesting a machine reset when the timeout expires. Software
 * turns it on through EN, keeps it alive with CMD.CLEAR (which restarts the period and flags a
 * window interrupt if it comes too early), and picks the period, warning point and window through
 * CFG. One LimitTimer is re-armed for each stage: OnTimerLimitReached moves from the warning stage
 * to the timeout stage, and cyclesBeforeStage carries the count across that hand-over. Hooks
 * registered on the EMU at first enable freeze and resume the timer around EM1 and EM2 when CFG
 * does not let it run there, and the LOCK key gates changes to EN.
 */
using System;
using System.Collections.Generic;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Timers;
using Pelvito.Renode.Time;

namespace Pelvito.Renode.Peripherals.Miscellaneous.SiLabs
{
    /// <summary>
    /// Register model of one watchdog instance; the interrupt line is IRQ, and the counting is
    /// delegated to a single one-shot LimitTimer whose limit is reset for every stage.
    /// </summary>
    public class SiLabs_WDOG_1 : SiLabsPeripheral
    {
        /// <summary>
        /// The instance index selects the clock that RefreshClockFrequency asks the CMU for and
        /// tags every log line.
        /// </summary>
        public SiLabs_WDOG_1(Machine machine, uint instance = 0) : base(machine, true)
        {
            this.instance = instance;
            IRQ = new GPIO();

            // The timer counts upward in one-shot mode, so each expiry fires LimitReached once and
            // waits for StartTimer to arm it again; its starting limit and frequency are replaced
            // before each run.
            timer = new LimitTimer(machine.ClockSource, WdogDefaultFrequency, this,
                                   $"wdog{instance}", ulong.MaxValue,
                                   Direction.Ascending, false, WorkMode.OneShot,
                                   true, true, 1);
            timer.LimitReached += OnTimerLimitReached;
        }

        protected override void UpdateInterrupts()
        {
            // The line is high while any of the five flags is set together with its matching
            // enable bit, e.g. WARN set with IEN.WARN clear leaves it low.
            var irq = if_tout_bit.Value && ien_tout_bit.Value
                   || if_warn_bit.Value && ien_warn_bit.Value
                   || if_win_bit.Value && ien_win_bit.Value
                   || if_pem0_bit.Value && ien_pem0_bit.Value
                   || if_pem1_bit.Value && ien_pem1_bit.Value;
            IRQ.Set(irq);
        }

        /// <summary>
        /// Clears the flags only; callers follow with UpdateInterrupts so that the IRQ line drops
        /// as well.
        /// </summary>
        private void ClearInterruptFlags()
        {
            if_tout_bit.Value = false;
            if_warn_bit.Value = false;
            if_win_bit.Value = false;
            if_pem0_bit.Value = false;
            if_pem1_bit.Value = false;
        }

        /// <summary>
        /// Handles the end of either stage: a warning expiry flags WARN and arms the rest of the
        /// period, while a timeout expiry flags TOUT, stops counting and may reset the machine.
        /// </summary>
        private void OnTimerLimitReached()
        {
            if(!Enabled)
            {
                return; // stale event from a timer stopped before this callback ran
            }

            if(currentStage == Stage.Warning)
            {
                Logger.DebugLog(this, "WDOG{0} warning interrupt", instance);
                if_warn_bit.Value = true;
                UpdateInterrupts();

                // Both values are read again here, so a CFG change made during the warning stage
                // affects the length of the remaining stage.
                ulong timeout = GetTimeoutCycles();
                ulong warn = GetWarnCycles();

                // The warning part already elapsed is kept so GetCurrentCounter keeps measuring
                // from the start of the period; e.g. PERSEL=0 and WARNSEL=2 give warn=5 and
                // timeout=9, so this stage runs 4 more cycles and the counter goes from 5 to 9.
                cyclesBeforeStage = warn;
                currentStage = Stage.Timeout;
                StartTimer(timeout - warn);
                return;
            }

            // Stage.Timeout
            Logger.DebugLog(this, "WDOG{0} timeout reached", instance);
            if_tout_bit.Value = true;
            UpdateInterrupts();
            // After a timeout the timer stays stopped and currentStage stays Timeout until EN is
            // toggled or a SW clear calls ScheduleNextEvent.
            timer.Enabled = false;

            // WDOGRSTDIS reads inversely: EN (0) lets the timeout reset the machine, DIS (1)
            // leaves only the TOUT flag.
            if(cfg_wdogrstdis_bit.Value == CFG_WDOGRSTDIS.EN)
            {
                this.Log(LogLevel.Warning, "WDOG{0} timeout expired: requesting machine reset", instance);
                machine.RequestReset();
            }
        }

        /// <summary>
        /// Starts a fresh period from zero; called when EN goes from 0 to 1 and on every accepted
        /// SW clear, and it is the only place where a changed CMU clock is picked up.
        /// </summary>
        private void ScheduleNextEvent()
        {
            if(!Enabled)
            {
                return;
            }

            if(!RefreshClockFrequency())
            {
                // the CMU does not currently supply the watchdog clock (CLKSEL=DISABLED); the watchdog does not tick,
                // and will be re-scheduled once the clock returns
                this.Log(LogLevel.Warning, "WDOG{0}: enabled while the CMU has WDOG{0}CLKCTRL.CLKSEL=DISABLED; the watchdog will not tick", instance);
                timer.Enabled = false;
                return;
            }

            ulong timeout = GetTimeoutCycles();
            ulong warn = GetWarnCycles();

            // A fresh period has no earlier stage behind it, so the carried count starts at zero.
            cyclesBeforeStage = 0;
            // With the formulas below, warn is p*sel/4+1 and timeout is p+1 with sel at most 3, so
            // warn is below timeout whenever WARNSEL is not DIS; only WARNSEL=DIS goes straight to
            // the timeout stage.
            if(warn > 0 && warn < timeout)
            {
                currentStage = Stage.Warning;
                StartTimer(warn);
            }
            else
            {
                currentStage = Stage.Timeout;
                StartTimer(timeout);
            }
        }

        /// <summary>
        /// Arms the timer for a given number of cycles counted from zero.
        /// </summary>
        private void StartTimer(ulong cycles)
        {
            // restart explicitly: rewriting Limit alone does not preempt a timer already counting a shorter period
            timer.Enabled = false;
            timer.Limit = cycles;
            // Zeroing the value makes the new limit measure from now rather than from whatever the
            // previous stage left in the counter.
            timer.Value = 0;
            timer.Enabled = true;
        }

        /// <summary>
        /// Registers the sleep hooks once per object; if Emu is not yet available the flag stays
        /// false, so the next enable tries again.
        /// </summary>
        private void InitializeEnergyModeHooks()
        {
            if(energyModeHooksInitialized || Emu == null)
            {
                return;
            }

            // EM1 maps to the sleep hooks and EM2 to the deep-sleep hooks, and each hook pair is
            // tied to the same mode so exits match their entries.
            Emu.AddEnterSleepHook(() => EnterEnergyMode(EnergyMode.EM1));
            Emu.AddExitSleepHook(() => ExitEnergyMode(EnergyMode.EM1));
            Emu.AddEnterDeepSleepHook(() => EnterEnergyMode(EnergyMode.EM2));
            Emu.AddExitDeepSleepHook(() => ExitEnergyMode(EnergyMode.EM2));

            // WDOG_Reset leaves this flag set, so a reset followed by a new enable does not
            // register the hooks a second time.
            energyModeHooksInitialized = true;
        }

        /// <summary>
        /// Freezes the count on entry to a low-energy mode unless the watchdog is off, the timer is
        /// already stopped, or CFG lets it run in that mode.
        /// </summary>
        private void EnterEnergyMode(EnergyMode energyMode)
        {
            if(!Enabled || !timer.Enabled || RunsInEnergyMode(energyMode))
            {
                return;
            }

            // settle the counter up to this instant before freezing it
            TrySyncTime();
            timer.Enabled = false;
            // The mode is stored so only the exit hook of that same mode resumes the timer, and a
            // nested exit of the other mode is ignored.
            suspendedInEnergyMode = true;
            suspendedEnergyMode = energyMode;
            Logger.DebugLog(this, "WDOG{0} frozen in {1}", instance, energyMode);
        }

        /// <summary>
        /// Resumes counting from the frozen value, so the remaining part of the stage is neither
        /// restarted nor lost.
        /// </summary>
        private void ExitEnergyMode(EnergyMode energyMode)
        {
            if(!suspendedInEnergyMode || suspendedEnergyMode != energyMode)
            {
                return;
            }

            // The suspension is cleared before the Enabled check so a watchdog disabled while
            // asleep does not resume on a later exit.
            suspendedInEnergyMode = false;
            if(!Enabled)
            {
                return;
            }

            timer.Enabled = true;
            Logger.DebugLog(this, "WDOG{0} resumed after {1}", instance, energyMode);
        }

        /// <summary>
        /// Maps EM1 and EM2 to their CFG run bits; EM3RUN and the other CFG bits are stored but not
        /// consulted here.
        /// </summary>
        private bool RunsInEnergyMode(EnergyMode energyMode)
        {
            switch(energyMode)
            {
            case EnergyMode.EM1:
                return cfg_em1run_bit.Value == CFG_EM1RUN.ENABLE;
            case EnergyMode.EM2:
                return cfg_em2run_bit.Value == CFG_EM2RUN.ENABLE;
            default:
                throw new ArgumentOutOfRangeException(nameof(energyMode));
            }
        }

        /// <summary>
        /// Returns the cycles elapsed since the period began, e.g. 5 warning cycles plus a timer
        /// value of 2 in the timeout stage gives 7; it returns 0 whenever the timer is stopped,
        /// which includes being frozen in an energy mode and after a timeout.
        /// </summary>
        private ulong GetCurrentCounter()
        {
            return timer.Enabled ? cyclesBeforeStage + timer.Value : 0;
        }

        /// <summary>
        /// The period is 2^(3+PERSEL)+1 cycles: PERSEL=0 gives 9 and PERSEL=15 gives 262145, about
        /// 8 s at the 32768 Hz default.
        /// </summary>
        private ulong GetTimeoutCycles()
        {
            return (1UL << (3 + (int)cfg_persel_field.Value)) + 1;
        }

        /// <summary>
        /// The warning point is a quarter multiple of 2^(3+PERSEL) plus one, with integer division;
        /// e.g. PERSEL=0 and WARNSEL=1 give 8*1/4+1=3, and DIS gives 0, which means no warning
        /// stage.
        /// </summary>
        private ulong GetWarnCycles()
        {
            var warnsel = cfg_warnsel_field.Value;
            if(warnsel == CFG_WARNSEL.DIS)
            {
                return 0;
            }

            return (1UL << (3 + (int)cfg_persel_field.Value)) * (ulong)warnsel / 4 + 1;
        }

        /// <summary>
        /// The window is an eighth multiple of 2^(3+PERSEL) plus one; e.g. PERSEL=1 and WINSEL=3
        /// give 16*3/8+1=7, and DIS gives 0 so no clear is ever too early.
        /// </summary>
        private ulong GetWindowCycles()
        {
            var winsel = cfg_winsel_field.Value;
            if(winsel == CFG_WINSEL.DIS)
            {
                return 0;
            }

            return (1UL << (3 + (int)cfg_persel_field.Value)) * (ulong)winsel / 8 + 1;
        }

        /// <summary>
        /// Returns false for a stopped clock, else updates the timer frequency when it differs; a
        /// change takes effect only at the next ScheduleNextEvent.
        /// </summary>
        private bool RefreshClockFrequency()
        {
            // the instance's clock is 32.768kHz by default and may be redirected through the CMU
            ulong newFrequency = Cmu != null ? Cmu.WdogClockFrequency(instance) : WdogDefaultFrequency;
            // 0 Hz reads as a stopped clock (WDOG{i}CLKCTRL.CLKSEL=DISABLED); there is no meaningful timer period to apply,
            // so the timer keeps its current frequency and the caller decides whether to keep the watchdog enabled
            if(newFrequency == 0)
            {
                return false;
            }
            if(newFrequency != timer.Frequency)
            {
                Logger.DebugLog(this, "WDOG{0} clock frequency changed: {1} Hz -> {2} Hz", instance, timer.Frequency, newFrequency);
                timer.Frequency = newFrequency;
            }
            return true;
        }

        /// <summary>
        /// Maps each register offset to its builder; the collection dispatches accesses to these
        /// offsets.
        /// </summary>
        protected override DoubleWordRegisterCollection BuildRegistersCollection()
        {
            var registersMap = new Dictionary<long, DoubleWordRegister>
            {
                {(long)Registers.Ipversion, GenerateIpversionRegister() },
                {(long)Registers.En, GenerateEnRegister() },
                {(long)Registers.Cfg, GenerateCfgRegister() },
                {(long)Registers.Cmd, GenerateCmdRegister() },
                {(long)Registers.Status, GenerateStatusRegister() },
                {(long)Registers.If, GenerateIfRegister() },
                {(long)Registers.Ien, GenerateIenRegister() },
                {(long)Registers.Lock, GenerateLockRegister() },
                {(long)Registers.Syncbusy, GenerateSyncbusyRegister() },
            };
            return new DoubleWordRegisterCollection(this, registersMap);
        }

        /// <summary>
        /// The base reset runs first, then the watchdog's own timer, stage and interrupt line are
        /// returned to idle.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            WDOG_Reset();
        }

        /// <summary>
        /// Read-only identification register with reset value 1.
        /// </summary>
        protected DoubleWordRegister GenerateIpversionRegister() =>
            new DoubleWordRegister(this, 0x00000001)
            .WithValueField(0, 32, out ipversion_ipversion_field, FieldMode.Read, name: "Ipversion",
                readCallback: (_, __) => { },
                valueProviderCallback: _ => ipversion_ipversion_field.Value
            )
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((_, __) => { })
            ;

        /// <summary>
        /// Bit 0 enables the watchdog through En_En_Write; bit 1 is read-only.
        /// </summary>
        protected DoubleWordRegister GenerateEnRegister() =>
            new DoubleWordRegister(this, 0x00000000)
            .WithFlag(0, out en_en_bit, FieldMode.Read | FieldMode.Write, name: "En",
                readCallback: (_, __) => { },
                writeCallback: (oldValue, newValue) => En_En_Write(oldValue, newValue),
                valueProviderCallback: _ => en_en_bit.Value
            )
            .WithFlag(1, out en_disabling_bit, FieldMode.Read, name: "Disabling",
                readCallback: (_, __) => { },
                valueProviderCallback: _ => en_disabling_bit.Value
            )
            .WithReservedBits(2, 30)
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((_, __) => { })
            ;

        /// <summary>
        /// The reset value 0x000F0000 sets PERSEL to 15 and leaves every other field at 0: SW clear
        /// source, no run in EM1 or EM2, reset on timeout enabled, and no warning or window.
        /// </summary>
        protected DoubleWordRegister GenerateCfgRegister() =>
            new DoubleWordRegister(this, 0x000F0000)
            .WithEnumField<DoubleWordRegister, CFG_CLRSRC>(0, 1, out cfg_clrsrc_bit, FieldMode.Read | FieldMode.Write, name: "Clrsrc",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_clrsrc_bit.Value
            )
            .WithEnumField<DoubleWordRegister, CFG_EM1RUN>(1, 1, out cfg_em1run_bit, FieldMode.Read | FieldMode.Write, name: "Em1run",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_em1run_bit.Value
            )
            .WithEnumField<DoubleWordRegister, CFG_EM2RUN>(2, 1, out cfg_em2run_bit, FieldMode.Read | FieldMode.Write, name: "Em2run",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_em2run_bit.Value
            )
            .WithEnumField<DoubleWordRegister, CFG_EM3RUN>(3, 1, out cfg_em3run_bit, FieldMode.Read | FieldMode.Write, name: "Em3run",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_em3run_bit.Value
            )
            .WithEnumField<DoubleWordRegister, CFG_EM4BLOCK>(4, 1, out cfg_em4block_bit, FieldMode.Read | FieldMode.Write, name: "Em4block",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_em4block_bit.Value
            )
            .WithEnumField<DoubleWordRegister, CFG_DEBUGRUN>(5, 1, out cfg_debugrun_bit, FieldMode.Read | FieldMode.Write, name: "Debugrun",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_debugrun_bit.Value
            )
            .WithReservedBits(6, 2)
            .WithEnumField<DoubleWordRegister, CFG_WDOGRSTDIS>(8, 1, out cfg_wdogrstdis_bit, FieldMode.Read | FieldMode.Write, name: "Wdogrstdis",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_wdogrstdis_bit.Value
            )
            .WithFlag(9, out cfg_prs0missrsten_bit, FieldMode.Read | FieldMode.Write, name: "Prs0missrsten",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_prs0missrsten_bit.Value
            )
            .WithFlag(10, out cfg_prs1missrsten_bit, FieldMode.Read | FieldMode.Write, name: "Prs1missrsten",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_prs1missrsten_bit.Value
            )
            .WithReservedBits(11, 5)
            .WithEnumField<DoubleWordRegister, CFG_PERSEL>(16, 4, out cfg_persel_field, FieldMode.Read | FieldMode.Write, name: "Persel",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_persel_field.Value
            )
            .WithReservedBits(20, 4)
            .WithEnumField<DoubleWordRegister, CFG_WARNSEL>(24, 2, out cfg_warnsel_field, FieldMode.Read | FieldMode.Write, name: "Warnsel",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_warnsel_field.Value
            )
            .WithReservedBits(26, 2)
            .WithEnumField<DoubleWordRegister, CFG_WINSEL>(28, 3, out cfg_winsel_field, FieldMode.Read | FieldMode.Write, name: "Winsel",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => WriteWSTATIC(),
                valueProviderCallback: _ => cfg_winsel_field.Value
            )
            .WithReservedBits(31, 1)
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((oldValue, newValue) => Cfg_Write(oldValue, newValue))
            ;

        /// <summary>
        /// Write-only command register; writing 1 to CLEAR feeds the watchdog through
        /// Cmd_Clear_Write.
        /// </summary>
        protected DoubleWordRegister GenerateCmdRegister() =>
            new DoubleWordRegister(this, 0x00000000)
            .WithEnumField<DoubleWordRegister, CMD_CLEAR>(0, 1, out cmd_clear_bit, FieldMode.Write, name: "Clear",
                writeCallback: (oldValue, newValue) => Cmd_Clear_Write(oldValue, newValue)
            )
            .WithReservedBits(1, 31)
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((oldValue, newValue) => Cmd_Write(oldValue, newValue))
            ;

        /// <summary>
        /// Only bit 31 is modelled; it reflects the state set by the LOCK register.
        /// </summary>
        protected DoubleWordRegister GenerateStatusRegister() =>
            new DoubleWordRegister(this, 0x00000000)
            .WithReservedBits(0, 31)
            .WithEnumField<DoubleWordRegister, STATUS_LOCK>(31, 1, out status_lock_bit, FieldMode.Read, name: "Lock",
                readCallback: (_, __) => { },
                valueProviderCallback: _ => status_lock_bit.Value
            )
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((_, __) => { })
            ;

        /// <summary>
        /// Interrupt flags are set by the watchdog and can be rewritten by software; If_Write
        /// updates the IRQ line after any change.
        /// </summary>
        protected DoubleWordRegister GenerateIfRegister() =>
            new DoubleWordRegister(this, 0x00000000)
            .WithFlag(0, out if_tout_bit, FieldMode.Read | FieldMode.Write, name: "Tout",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => if_tout_bit.Value
            )
            .WithFlag(1, out if_warn_bit, FieldMode.Read | FieldMode.Write, name: "Warn",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => if_warn_bit.Value
            )
            .WithFlag(2, out if_win_bit, FieldMode.Read | FieldMode.Write, name: "Win",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => if_win_bit.Value
            )
            .WithFlag(3, out if_pem0_bit, FieldMode.Read | FieldMode.Write, name: "Pem0",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => if_pem0_bit.Value
            )
            .WithFlag(4, out if_pem1_bit, FieldMode.Read | FieldMode.Write, name: "Pem1",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => if_pem1_bit.Value
            )
            .WithReservedBits(5, 27)
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((oldValue, newValue) => If_Write(oldValue, newValue))
            ;

        /// <summary>
        /// Enable mask for the five flags; any change re-evaluates the IRQ line.
        /// </summary>
        protected DoubleWordRegister GenerateIenRegister() =>
            new DoubleWordRegister(this, 0x00000000)
            .WithFlag(0, out ien_tout_bit, FieldMode.Read | FieldMode.Write, name: "Tout",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => ien_tout_bit.Value
            )
            .WithFlag(1, out ien_warn_bit, FieldMode.Read | FieldMode.Write, name: "Warn",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => ien_warn_bit.Value
            )
            .WithFlag(2, out ien_win_bit, FieldMode.Read | FieldMode.Write, name: "Win",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => ien_win_bit.Value
            )
            .WithFlag(3, out ien_pem0_bit, FieldMode.Read | FieldMode.Write, name: "Pem0",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => ien_pem0_bit.Value
            )
            .WithFlag(4, out ien_pem1_bit, FieldMode.Read | FieldMode.Write, name: "Pem1",
                readCallback: (_, __) => { },
                writeCallback: (_, __) => { },
                valueProviderCallback: _ => ien_pem1_bit.Value
            )
            .WithReservedBits(5, 27)
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((oldValue, newValue) => Ien_Write(oldValue, newValue))
            ;

        /// <summary>
        /// The key field is write-only; its value matters only through Lock_Lockkey_Write.
        /// </summary>
        protected DoubleWordRegister GenerateLockRegister() =>
            new DoubleWordRegister(this, UnlockKey)
            .WithValueField(0, 16, out lock_lockkey_field, FieldMode.Write, name: "Lockkey",
                writeCallback: (oldValue, newValue) => Lock_Lockkey_Write(oldValue, newValue)
            )
            .WithReservedBits(16, 16)
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((_, __) => { })
            ;

        /// <summary>
        /// Read-only busy flag for command synchronisation.
        /// </summary>
        protected DoubleWordRegister GenerateSyncbusyRegister() =>
            new DoubleWordRegister(this, 0x00000000)
            .WithFlag(0, out syncbusy_cmd_bit, FieldMode.Read, name: "Cmd",
                readCallback: (_, __) => { },
                valueProviderCallback: _ => syncbusy_cmd_bit.Value
            )
            .WithReservedBits(1, 31)
            .WithReadCallback((_, __) => { })
            .WithWriteCallback((_, __) => { })
            ;

        /// <summary>
        /// Applies EN changes: locked changes are reverted, 0 to 1 starts a period, 1 to 0 stops
        /// and clears everything; writing the same value again does nothing, so rewriting EN=1 does
        /// not restart the period.
        /// </summary>
        private void En_En_Write(bool oldValue, bool newValue)
        {
            if(status_lock_bit.Value == STATUS_LOCK.LOCKED && oldValue != newValue)
            {
                this.Log(LogLevel.Warning, "WDOG{0}: write to EN ignored, register is locked", instance);
                // The field has already taken the written value, so it is put back by hand to make
                // the lock hold.
                en_en_bit.Value = oldValue;
                return;
            }

            if(!oldValue && newValue)
            {
                Logger.DebugLog(this, "WDOG{0} enabled", instance);
                // Hooks are registered before scheduling so that a sleep entered right after
                // enabling can freeze the new period.
                InitializeEnergyModeHooks();
                ScheduleNextEvent();
            }
            else if(oldValue && !newValue)
            {
                Logger.DebugLog(this, "WDOG{0} disabled", instance);
                // Stopping the timer first means a LimitReached already queued finds Enabled false
                // and returns.
                timer.Enabled = false;
                cyclesBeforeStage = 0;
                // The stage, carried count and suspension are reset so the next enable starts from
                // a clean period.
                currentStage = Stage.Warning;
                suspendedInEnergyMode = false;
                ClearInterruptFlags();
                UpdateInterrupts();
            }
        }

        /// <summary>
        /// Only logs when CFG is written while locked; it does not restore the previous value.
        /// </summary>
        protected void Cfg_Write(uint oldValue, uint newValue)
        {
            if(status_lock_bit.Value == STATUS_LOCK.LOCKED)
            {
                this.Log(LogLevel.Error, "Cfg: Write access to a locked register");
            }
        }

        /// <summary>
        /// Feeds the watchdog: acts only on a CLEARED write while enabled and with CLRSRC=SW,
        /// checks the window, then restarts the period.
        /// </summary>
        private void Cmd_Clear_Write(CMD_CLEAR oldValue, CMD_CLEAR newValue)
        {
            if(newValue != CMD_CLEAR.CLEARED)
            {
                return;
            }
            if(!Enabled)
            {
                return;
            }

            if(cfg_clrsrc_bit.Value != CFG_CLRSRC.SW)
            {
                this.Log(LogLevel.Warning, "WDOG{0}: SW clear ignored, CLRSRC is PRSSRC0 (PRS clear is not modelled)", instance);
                return;
            }

            // The counter is read before ScheduleNextEvent resets it; e.g. PERSEL=0 and WINSEL=4
            // give window 5, so a clear at count 3 sets WIN, yet the period is still restarted.
            if(cfg_winsel_field.Value != CFG_WINSEL.DIS)
            {
                ulong counter = GetCurrentCounter();
                ulong window = GetWindowCycles();
                if(counter < window)
                {
                    // clearing too early raises the window interrupt
                    Logger.DebugLog(this, "WDOG{0} window interrupt (counter={1} < window={2})", instance, counter, window);
                    if_win_bit.Value = true;
                    UpdateInterrupts();
                }
            }

            Logger.DebugLog(this, "WDOG{0} cleared by SW", instance);
            // A clear always restarts from the warning stage, even after WARN has fired, and
            // re-arms a watchdog that stopped at a timeout.
            ScheduleNextEvent();
        }

        /// <summary>
        /// Only logs when CMD is written while locked; the clear itself is handled by the field
        /// callback.
        /// </summary>
        protected void Cmd_Write(uint oldValue, uint newValue)
        {
            if(status_lock_bit.Value == STATUS_LOCK.LOCKED)
            {
                this.Log(LogLevel.Error, "Cmd: Write access to a locked register");
            }
        }

        /// <summary>
        /// Redrives the IRQ line only when the written value differs from the old one.
        /// </summary>
        private void If_Write(uint oldValue, uint newValue)
        {
            if(oldValue != newValue)
            {
                UpdateInterrupts();
            }
        }

        private void Ien_Write(uint oldValue, uint newValue)
        {
            if(oldValue != newValue)
            {
                UpdateInterrupts();
            }
        }

        /// <summary>
        /// Only the exact key unlocks; any other value, e.g. 0, locks the EN field and makes CFG
        /// and CMD writes log errors.
        /// </summary>
        private void Lock_Lockkey_Write(ulong oldValue, ulong newValue)
        {
            status_lock_bit.Value = newValue == UnlockKey ? STATUS_LOCK.UNLOCKED : STATUS_LOCK.LOCKED;
        }

        /// <summary>
        /// Returns the timer and stage state to idle and drops the interrupt line.
        /// </summary>
        private void WDOG_Reset()
        {
            timer.Reset();
            currentStage = Stage.Warning;
            cyclesBeforeStage = 0;
            suspendedInEnergyMode = false;
            IRQ.Unset();
        }

        /// <summary>
        /// The watchdog counts as running exactly when the EN bit is set.
        /// </summary>
        public override bool Enabled => en_en_bit.Value;

        protected override Type RegistersType => typeof(Registers);

        /// <summary>
        /// Interrupt output driven by UpdateInterrupts from the IF and IEN bits.
        /// </summary>
        public GPIO IRQ { get; }

        protected IValueRegisterField ipversion_ipversion_field;
        protected IFlagRegisterField en_en_bit;
        protected IFlagRegisterField en_disabling_bit;
        protected IEnumRegisterField<CFG_CLRSRC> cfg_clrsrc_bit;
        protected IEnumRegisterField<CFG_EM1RUN> cfg_em1run_bit;
        protected IEnumRegisterField<CFG_EM2RUN> cfg_em2run_bit;
        protected IEnumRegisterField<CFG_EM3RUN> cfg_em3run_bit;
        protected IEnumRegisterField<CFG_EM4BLOCK> cfg_em4block_bit;
        protected IEnumRegisterField<CFG_DEBUGRUN> cfg_debugrun_bit;
        protected IEnumRegisterField<CFG_WDOGRSTDIS> cfg_wdogrstdis_bit;
        protected IFlagRegisterField cfg_prs0missrsten_bit;
        protected IFlagRegisterField cfg_prs1missrsten_bit;
        protected IEnumRegisterField<CFG_PERSEL> cfg_persel_field;
        protected IEnumRegisterField<CFG_WARNSEL> cfg_warnsel_field;
        protected IEnumRegisterField<CFG_WINSEL> cfg_winsel_field;
        protected IEnumRegisterField<CMD_CLEAR> cmd_clear_bit;
        protected IEnumRegisterField<STATUS_LOCK> status_lock_bit;
        protected IFlagRegisterField if_tout_bit;
        protected IFlagRegisterField if_warn_bit;
        protected IFlagRegisterField if_win_bit;
        protected IFlagRegisterField if_pem0_bit;
        protected IFlagRegisterField if_pem1_bit;
        protected IFlagRegisterField ien_tout_bit;
        protected IFlagRegisterField ien_warn_bit;
        protected IFlagRegisterField ien_win_bit;
        protected IFlagRegisterField ien_pem0_bit;
        protected IFlagRegisterField ien_pem1_bit;
        protected IValueRegisterField lock_lockkey_field;
        protected IFlagRegisterField syncbusy_cmd_bit;

        protected enum CFG_CLRSRC : ulong
        {
            SW = 0x0,
            PRSSRC0 = 0x1,
        }

        protected enum CFG_DEBUGRUN : ulong
        {
            DISABLE = 0x0,
            ENABLE = 0x1,
        }

        protected enum CFG_EM1RUN : ulong
        {
            DISABLE = 0x0,
            ENABLE = 0x1,
        }

        protected enum CFG_EM2RUN : ulong
        {
            DISABLE = 0x0,
            ENABLE = 0x1,
        }

        protected enum CFG_EM3RUN : ulong
        {
            DISABLE = 0x0,
            ENABLE = 0x1,
        }

        protected enum CFG_EM4BLOCK : ulong
        {
            DISABLE = 0x0,
            ENABLE = 0x1,
        }

        protected enum CFG_PERSEL : ulong
        {
            SEL0 = 0x0,
            SEL1 = 0x1,
            SEL2 = 0x2,
            SEL3 = 0x3,
            SEL4 = 0x4,
            SEL5 = 0x5,
            SEL6 = 0x6,
            SEL7 = 0x7,
            SEL8 = 0x8,
            SEL9 = 0x9,
            SEL10 = 0xA,
            SEL11 = 0xB,
            SEL12 = 0xC,
            SEL13 = 0xD,
            SEL14 = 0xE,
            SEL15 = 0xF,
        }

        protected enum CFG_WARNSEL : ulong
        {
            DIS = 0x0,
            SEL1 = 0x1,
            SEL2 = 0x2,
            SEL3 = 0x3,
        }

        /// <summary>
        /// EN (0) keeps the reset on timeout, DIS (1) suppresses it.
        /// </summary>
        protected enum CFG_WDOGRSTDIS : ulong
        {
            EN = 0x0,
            DIS = 0x1,
        }

        /// <summary>
        /// Each step adds one eighth of the base period to the window that GetWindowCycles
        /// computes.
        /// </summary>
        protected enum CFG_WINSEL : ulong
        {
            DIS = 0x0,
            SEL1 = 0x1,
            SEL2 = 0x2,
            SEL3 = 0x3,
            SEL4 = 0x4,
            SEL5 = 0x5,
            SEL6 = 0x6,
            SEL7 = 0x7,
        }

        /// <summary>
        /// Writing CLEARED requests a feed; UNCHANGED leaves the count running.
        /// </summary>
        protected enum CMD_CLEAR : ulong
        {
            UNCHANGED = 0x0,
            CLEARED = 0x1,
        }

        protected enum Registers
        {
            Ipversion = 0x000,
            En = 0x004,
            Cfg = 0x008,
            Cmd = 0x00c,
            Status = 0x014,
            If = 0x018,
            Ien = 0x01c,
            Lock = 0x020,
            Syncbusy = 0x024,
            Ipversion_SET = 0x1000,
            En_SET = 0x1004,
            Cfg_SET = 0x1008,
            Cmd_SET = 0x100c,
            Status_SET = 0x1014,
            If_SET = 0x1018,
            Ien_SET = 0x101c,
            Lock_SET = 0x1020,
            Syncbusy_SET = 0x1024,
            Ipversion_CLR = 0x2000,
            En_CLR = 0x2004,
            Cfg_CLR = 0x2008,
            Cmd_CLR = 0x200c,
            Status_CLR = 0x2014,
            If_CLR = 0x2018,
            Ien_CLR = 0x201c,
            Lock_CLR = 0x2020,
            Syncbusy_CLR = 0x2024,
            Ipversion_TGL = 0x3000,
            En_TGL = 0x3004,
            Cfg_TGL = 0x3008,
            Cmd_TGL = 0x300c,
            Status_TGL = 0x3014,
            If_TGL = 0x3018,
            Ien_TGL = 0x301c,
            Lock_TGL = 0x3020,
            Syncbusy_TGL = 0x3024,
        }

        /// <summary>
        /// LOCKED makes En_En_Write reject changes to EN.
        /// </summary>
        protected enum STATUS_LOCK : ulong
        {
            UNLOCKED = 0x0,
            LOCKED = 0x1,
        }

        /// <summary>
        /// Which expiry the timer is currently counting toward; a new period always starts at
        /// Warning.
        /// </summary>
        private enum Stage
        {
            Warning,
            Timeout,
        }

        private enum EnergyMode
        {
            EM1,
            EM2,
        }

        /// <summary>
        /// Used when no CMU is attached and as the timer's starting frequency.
        /// </summary>
        private const ulong WdogDefaultFrequency = 32768;
        /// <summary>
        /// Writing this value to LOCK unlocks, and it is also the LOCK register's reset value.
        /// </summary>
        private const ulong UnlockKey = 0xABE8;

        private Stage currentStage;
        /// <summary>
        /// Cycles of the current period spent in earlier stages: 0 during the warning stage, the
        /// warning length once the timeout stage begins.
        /// </summary>
        private ulong cyclesBeforeStage;
        private bool energyModeHooksInitialized;
        /// <summary>
        /// Set only while the timer is frozen by EnterEnergyMode, and cleared by the matching exit,
        /// by disabling or by reset.
        /// </summary>
        private bool suspendedInEnergyMode;
        private EnergyMode suspendedEnergyMode;

        private readonly uint instance;
        /// <summary>
        /// One timer serves both stages, with limit and value rewritten by StartTimer.
        /// </summary>
        private readonly LimitTimer timer;
    }
}
