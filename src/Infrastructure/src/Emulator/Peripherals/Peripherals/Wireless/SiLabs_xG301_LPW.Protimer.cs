/*
 * Emulates the radio protocol timer: a precounter clocked at 38.4 MHz whose overflows (ticks)
 * drive the base and wrap counters, three timeout counters and twelve capture/compare channels.
 * Their events set flags and arm or trigger TX and RX requests through a small event matrix.
 * Instead of stepping every cycle, one nanosecond LimitTimer measures time since a reference point
 * and is set to expire only at the next tick that could set a clear flag or feed a consumer; ticks
 * in between are applied arithmetically, with no side effects. ProtimerSync brings the counters up
 * to now and fires a tick that has become due. ProtimerReschedule, called from the register
 * callbacks that can change timing, syncs under the old configuration, latches the new one and
 * re-arms the timer. Register reads go through ProtimerPeek, which computes current values without
 * moving the reference point.
 */
using System;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Time;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        /// <summary>
        /// Creates the one timer all PROTIMER timing rests on: it counts at 10^9 Hz, so its Value
        /// is nanoseconds since the last reference point, and it starts disabled until
        /// ProtimerReschedule sets a limit and enables it.
        /// </summary>
        private void InitializeProtimer()
        {
            // counts nanoseconds from the last reference point (exact, so no fraction of a cycle is lost) and fires at the next due event
            protimerTimer = new LimitTimer(machine.ClockSource, ProtimerNanosecondsPerSecond, this, "protimer", ulong.MaxValue, Direction.Ascending, false, WorkMode.OneShot, true);
            protimerTimer.LimitReached += ProtimerTimerElapsed;
        }

        /// <summary>
        /// Returns the timer to a stopped, zeroed state. protimerCounting is cleared before the
        /// final ProtimerReschedule so that reschedule's Sync takes no ticks from the timer just
        /// reset; with protimerRunning false, the reschedule then latches the register
        /// configuration and leaves the timer disabled.
        /// </summary>
        private void ResetProtimer()
        {
            protimerTimer.Reset();
            protimerCounting = false;
            protimerRunning = false;
            protimerPhase = 0;
            protimerBase = 0;
            protimerWrap = 0;
            protimerTxArmed = false;
            protimerRxArmed = false;
            protimerRxClearArmed = false;
            protimerRxRequest = false;
            // The shift-and-XOR step in PROTIMER_RandomValue keeps a zero state at zero forever,
            // so the generator restarts at 1.
            protimerRandom = 1;
            ProtimerReschedule();
        }

        /// <summary>
        /// Handles a radio event. Each enabled capture channel whose input matches records the
        /// precounter, base and wrap values as of now. The channel's own event, then the radio
        /// event itself, go through the TX/RX matrix.
        /// </summary>
        private void PROTIMER_OnRadioEvent(PROTIMER_Event ev)
        {
            // Sync first so the captured values, and any tick due at this very instant, reflect
            // the current time.
            ProtimerSync();
            // Whole PROTIMER cycles elapsed in the current precounter period; a phase of 2.5
            // cycles captures 2.
            var pre = (ulong)(protimerPhase / ProtimerCycle);
            for(var i = 0; i < protimerCaptureCompareChannels.Length; i++)
            {
                var channel = protimerCaptureCompareChannels[i];
                if(!channel.Enable.Value || channel.Mode.Value != PROTIMER_CaptureCompareMode.Capture || !ProtimerInputSelected(channel.InputSelect.Value, ev))
                {
                    continue;
                }
                // A capture landing on one still marked valid sets the overflow flags;
                // PROTIMER_ChannelControlWritten clears CaptureValid.
                if(channel.CaptureValid.Value)
                {
                    SetFlags(channel.CaptureOverflowFlag, channel.SeqCaptureOverflowFlag);
                }
                channel.PreValue.Value = pre;
                channel.BaseValue.Value = protimerBase;
                channel.WrapValue.Value = protimerWrap;
                channel.CaptureValid.Value = true;
                SetFlags(channel.Flag, channel.SeqFlag);
                // CaptureCompare0..11 are consecutive enum values, so adding the channel index
                // picks that channel's event.
                ProtimerMatrixEvent(PROTIMER_Event.CaptureCompare0 + i);
            }
            ProtimerMatrixEvent(ev);
            // New captures set flags, which can change which future ticks matter, so the due tick
            // is recomputed.
            ProtimerReschedule();
            UpdateInterrupts();
        }

        /// <summary>
        /// A new source is not applied here: ProtimerReschedule first syncs under the latched old
        /// source and only then latches the new one. The base and wrap source callbacks below work
        /// the same way.
        /// </summary>
        private void PROTIMER_PreCounterSourceChanged(PROTIMER_PreCounterSource oldValue, PROTIMER_PreCounterSource newValue)
        {
            ProtimerReschedule();
        }

        private void PROTIMER_BaseCounterSourceChanged(PROTIMER_BaseCounterSource oldValue, PROTIMER_BaseCounterSource newValue)
        {
            ProtimerReschedule();
        }

        private void PROTIMER_WrapCounterSourceChanged(PROTIMER_WrapCounterSource oldValue, PROTIMER_WrapCounterSource newValue)
        {
            ProtimerReschedule();
        }

        // START
        private void PROTIMER_StartWrite(bool oldValue, bool newValue)
        {
            // Only a write of 1 acts on the command bits; a write of 0 does nothing.
            if(newValue)
            {
                ProtimerStart();
            }
        }

        // RTC-synchronised START
        private void PROTIMER_RtcSyncStartWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerStart();
                // Same start as the plain START command, plus the RTC sync flags.
                SetFlags(protimerRtcSyncFlag, protimerSeqRtcSyncFlag);
            }
        }

        // STOP
        private void PROTIMER_StopWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                // Counts the ticks up to the stop while protimerRunning is still true;
                // ProtimerReschedule then turns counting off, freezing the phase and counters.
                ProtimerSync();
                protimerRunning = false;
                ProtimerReschedule();
            }
        }

        // PRECNT clear
        private void PROTIMER_PreCounterClearWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerSync();
                // Zeroing the phase restarts the precounter at the beginning of a period, so the
                // next tick is a full period away.
                protimerPhase = 0;
                ProtimerReschedule();
            }
        }

        // BASECNT clear
        private void PROTIMER_BaseCounterClearWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                // Sync first so ticks before the clear still advance and flag as usual; the
                // reschedule then measures from the cleared value.
                ProtimerSync();
                protimerBase = 0;
                ProtimerReschedule();
            }
        }

        // WRAPCNT clear
        private void PROTIMER_WrapCounterClearWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerSync();
                protimerWrap = 0;
                ProtimerReschedule();
            }
        }

        /// <summary>
        /// Timeout commands index protimerTimeoutCounters 0..2; a start reloads the counter, while
        /// a stop only halts it.
        /// </summary>
        private void PROTIMER_Timeout0StartWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStart(0);
            }
        }

        private void PROTIMER_Timeout0StopWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStop(0);
            }
        }

        private void PROTIMER_Timeout1StartWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStart(1);
            }
        }

        private void PROTIMER_Timeout1StopWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStop(1);
            }
        }

        // LBT start: the channel is always clear
        private void PROTIMER_LbtStartWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                // Success is reported at once, setting both flags and feeding LbtSuccess to the
                // TX/RX matrix in the same call.
                SetFlags(protimerLbtSuccessFlag, protimerSeqLbtSuccessFlag);
                ProtimerMatrixEvent(PROTIMER_Event.LbtSuccess);
                ProtimerReschedule();
            }
        }

        private void PROTIMER_Timeout2StartWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStart(2);
            }
        }

        private void PROTIMER_Timeout2StopWrite(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStop(2);
            }
        }

        // LBT stop: nothing is running
        private void PROTIMER_LbtStopWrite(bool oldValue, bool newValue)
        {
        }

        private void PROTIMER_CommandWritten(uint oldValue, uint newValue)
        {
            // Commands may have set flags, so the interrupt lines are refreshed after the whole
            // command register is written.
            UpdateInterrupts();
        }

        /// <summary>
        /// Reports protimerRunning rather than the stored field, so START and STOP show up at once.
        /// </summary>
        private bool PROTIMER_RunningValue(bool value)
        {
            return protimerRunning;
        }

        /// <summary>
        /// The live precounter: ProtimerPeek computes it from elapsed time without moving the
        /// reference point, so reads fire no events.
        /// </summary>
        private ulong PROTIMER_PreCounterValue(ulong value)
        {
            ProtimerPeek(out var pre, out _, out _);
            return pre;
        }

        private void PROTIMER_BaseCounterWrite(ulong oldValue, ulong newValue)
        {
            // Sync first so ticks up to now advance the old base. The due tick is recomputed by
            // PROTIMER_BaseCounterWritten, which calls ProtimerReschedule. The wrap counter write
            // below follows the same pattern.
            ProtimerSync();
            protimerBase = newValue;
        }

        private ulong PROTIMER_BaseCounterValue(ulong value)
        {
            ProtimerPeek(out _, out var baseValue, out _);
            return baseValue;
        }

        private void PROTIMER_BaseCounterWritten(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void PROTIMER_WrapCounterWrite(ulong oldValue, ulong newValue)
        {
            ProtimerSync();
            protimerWrap = newValue;
        }

        private ulong PROTIMER_WrapCounterValue(ulong value)
        {
            ProtimerPeek(out _, out _, out var wrap);
            return wrap;
        }

        private void PROTIMER_WrapCounterWritten(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        /// <summary>
        /// Another read path to the live precounter, identical to PROTIMER_PreCounterValue; the
        /// Reg11/Reg12 and Reg48–Reg50 readers do the same for the base and wrap counters.
        /// </summary>
        private ulong Reg10Field1Value(ulong value)
        {
            return PROTIMER_PreCounterValue(value);
        }

        private ulong Reg11Field1Value(ulong value)
        {
            return PROTIMER_BaseCounterValue(value);
        }

        private ulong Reg12Field1Value(ulong value)
        {
            return PROTIMER_WrapCounterValue(value);
        }

        private ulong Reg48Field1Value(ulong value)
        {
            return PROTIMER_PreCounterValue(value);
        }

        private ulong Reg49Field1Value(ulong value)
        {
            return PROTIMER_BaseCounterValue(value);
        }

        private ulong Reg50Field1Value(ulong value)
        {
            return PROTIMER_WrapCounterValue(value);
        }

        /// <summary>
        /// The tops are latched into protimerPeriod, protimerBaseTop and protimerWrapTop by
        /// ProtimerReschedule, after elapsed time has been counted with the old ones.
        /// </summary>
        private void PROTIMER_PreCounterTopWritten(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void PROTIMER_BaseCounterTopWritten(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void PROTIMER_WrapCounterTopWritten(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void PROTIMER_RandomWrite(ulong oldValue, ulong newValue)
        {
            // Zero is replaced by 1 because the LFSR step maps zero onto itself; any other value
            // is cut to 16 bits.
            protimerRandom = newValue == 0 ? (ushort)1 : (ushort)newValue;
        }

        // 16-bit Galois LFSR, taps 0xB400: every read gives the next value
        private ulong PROTIMER_RandomValue(ulong value)
        {
            // Example: from state 1, the low bit is 1, the shift gives 0, and the XOR with the
            // taps gives 0xB400, which is both returned and kept as the next state.
            var feedback = (protimerRandom & 1) != 0;
            protimerRandom >>= 1;
            if(feedback)
            {
                protimerRandom ^= 0xB400;
            }
            return protimerRandom;
        }

        // A cleared flag makes the next event that sets it due again
        private void PROTIMER_InterruptFlagsChanged(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        /// <summary>
        /// Enables only change interrupt lines, never which ticks are scheduled.
        /// </summary>
        private void PROTIMER_InterruptEnablesChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        /// <summary>
        /// Channel flags feed ProtimerEventMatters the same way, so clearing one can bring that
        /// channel's compare back onto the schedule.
        /// </summary>
        private void PROTIMER_ChannelInterruptFlagsChanged(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void PROTIMER_ChannelInterruptEnablesChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        // RXCTRL: a new configuration starts disarmed; Always holds at the moment of the write
        private void PROTIMER_RxControlChanged(uint oldValue, uint newValue)
        {
            protimerRxArmed = false;
            protimerRxClearArmed = false;
            // Passing Always here lets an RX set or clear event of Always act at the moment of the
            // write, provided its arm event, also Always, arms it in the same call.
            ProtimerRxMatrix(PROTIMER_Event.Always);
            // ProtimerEventUsed reads the new event selections, so events the matrix now consumes
            // get scheduled.
            ProtimerReschedule();
        }

        // TXCTRL
        private void PROTIMER_TxControlChanged(uint oldValue, uint newValue)
        {
            protimerTxArmed = false;
            // Same Always handling for TX: with both arm and TX event set to Always, the write
            // requests a transmission at once.
            ProtimerTxMatrix(PROTIMER_Event.Always);
            ProtimerReschedule();
        }

        private void PROTIMER_SeqInterruptFlagsChanged(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void PROTIMER_SeqInterruptEnablesChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void PROTIMER_SeqChannelInterruptFlagsChanged(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void PROTIMER_SeqChannelInterruptEnablesChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void PROTIMER_ChannelControlWritten(int index, uint oldValue, uint newValue)
        {
            // Reconfiguring a channel discards a pending capture, so the next capture does not
            // raise the overflow flags.
            protimerCaptureCompareChannels[index].CaptureValid.Value = false;
            ProtimerReschedule();
        }

        /// <summary>
        /// A new compare target moves the channel's next match, so the due tick is recomputed; the
        /// base and wrap target writes do the same.
        /// </summary>
        private void PROTIMER_ChannelPreWrite(int index, ulong oldValue, ulong newValue)
        {
            ProtimerReschedule();
        }

        /// <summary>
        /// Returns the stored field unchanged: captured and compare values do not advance with
        /// time, so no peek is needed.
        /// </summary>
        private ulong PROTIMER_ChannelPreValue(int index, ulong value)
        {
            return value;
        }

        private void PROTIMER_ChannelBaseWrite(int index, ulong oldValue, ulong newValue)
        {
            ProtimerReschedule();
        }

        private ulong PROTIMER_ChannelBaseValue(int index, ulong value)
        {
            return value;
        }

        private void PROTIMER_ChannelWrapWrite(int index, ulong oldValue, ulong newValue)
        {
            ProtimerReschedule();
        }

        private ulong PROTIMER_ChannelWrapValue(int index, ulong value)
        {
            return value;
        }

        // Reg4…7 carry no channel index: the stored value passes through
        private void CaptureCompareChannelReg4Write(ulong oldValue, ulong newValue)
        {
        }

        private ulong CaptureCompareChannelReg4Value(ulong value)
        {
            return value;
        }

        private void CaptureCompareChannelReg5Write(ulong oldValue, ulong newValue)
        {
        }

        private ulong CaptureCompareChannelReg5Value(ulong value)
        {
            return value;
        }

        private void CaptureCompareChannelReg6Write(ulong oldValue, ulong newValue)
        {
        }

        private ulong CaptureCompareChannelReg6Value(ulong value)
        {
            return value;
        }

        private void CaptureCompareChannelReg7Write(ulong oldValue, ulong newValue)
        {
        }

        private ulong CaptureCompareChannelReg7Value(ulong value)
        {
            return value;
        }

        private void ProtimerStart()
        {
            // Sync before the optional zeroing so ticks up to the start are counted; a START while
            // already running with zero-on-start set restarts the counts from 0.
            ProtimerSync();
            if(protimerZeroOnStart.Value)
            {
                protimerPhase = 0;
                protimerBase = 0;
                protimerWrap = 0;
            }
            protimerRunning = true;
            ProtimerReschedule();
        }

        /// <summary>
        /// Reloads the prescaler and count from their tops. The counter steps on each Source event
        /// once Synced.
        /// </summary>
        private void ProtimerTimeoutStart(int index)
        {
            ProtimerSync();
            var timeout = protimerTimeoutCounters[index];
            timeout.PrescalerCount.Value = timeout.PrescalerTop.Value;
            timeout.Count.Value = timeout.CountTop.Value;
            timeout.Running.Value = true;
            // Synced at once when there is no SyncSource; otherwise ProtimerCounterEvent sets it
            // on the first SyncSource event.
            timeout.Synced.Value = timeout.SyncSource.Value == PROTIMER_TimeoutCounterSource.Disabled;
            ProtimerReschedule();
        }

        private void ProtimerTimeoutStop(int index)
        {
            ProtimerSync();
            protimerTimeoutCounters[index].Running.Value = false;
            ProtimerReschedule();
        }

        private void ProtimerTimerElapsed()
        {
            // Runs at the due tick: the Sync inside ProtimerReschedule applies that tick with its
            // flags and events, the next one is scheduled, and interrupts are refreshed.
            ProtimerReschedule();
            UpdateInterrupts();
        }

        // Moves the reference point to now and returns the precounter overflows since the previous one.
        // Leaves the timer stopped at 0: ProtimerReschedule starts it again.
        private ulong ProtimerTakeTicks()
        {
            // When not counting, the timer is disabled and the phase frozen, so no time has passed
            // for the counters.
            if(!protimerCounting)
            {
                return 0;
            }
            // Timer nanoseconds times ProtimerRate gives PROTIMER units, plus the phase already
            // into the period. Example with INT = FRAC = 0 (period = one cycle): 27 ns give
            // 27·38.4e6·65536 units, which is 1.0368 periods. So 1 tick is returned and 0.0368 of
            // a period stays in protimerPhase.
            var elapsed = protimerTimer.Value * ProtimerRate + protimerPhase;
            protimerTimer.Enabled = false;
            protimerTimer.Value = 0;
            protimerPhase = elapsed % protimerPeriod;
            // Clamped so a very long span with a short period still fits the return type.
            return (ulong)UInt128.Min(elapsed / protimerPeriod, ulong.MaxValue);
        }

        // Brings the counters up to now. Only the last tick can be the due one (ProtimerReschedule makes sure of that):
        // it is taken with its flags and events, also when something else reaches this instant before the timer event.
        private void ProtimerSync()
        {
            var ticks = ProtimerTakeTicks();
            // A sync that takes no ticks fires nothing, whatever protimerDueTicks holds.
            if(ticks != 0 && ticks >= protimerDueTicks)
            {
                // Ticks before the due one advance silently; the due marker is cleared because the
                // scheduled tick has now happened.
                ProtimerAdvanceCounters(ticks - 1, ref protimerBase, ref protimerWrap);
                protimerDueTicks = ulong.MaxValue;
                ProtimerTick();
            }
            else
            {
                ProtimerAdvanceCounters(ticks, ref protimerBase, ref protimerWrap);
                // Keeps the due tick relative to the new reference point: due in 5 with 2 taken
                // leaves 3; MaxValue (nothing scheduled) stays as it is.
                protimerDueTicks = protimerDueTicks == ulong.MaxValue ? ulong.MaxValue : protimerDueTicks - ticks;
            }
        }

        /// <summary>
        /// Same arithmetic as ProtimerTakeTicks on local copies: counters, phase and timer are left
        /// untouched, and no flag or event is produced.
        /// </summary>
        private void ProtimerPeek(out ulong pre, out ulong baseValue, out ulong wrap)
        {
            var ticks = 0UL;
            var phase = protimerPhase;
            if(protimerCounting)
            {
                var elapsed = protimerTimer.Value * ProtimerRate + protimerPhase;
                ticks = (ulong)UInt128.Min(elapsed / protimerPeriod, ulong.MaxValue);
                phase = elapsed % protimerPeriod;
            }
            baseValue = protimerBase;
            wrap = protimerWrap;
            ProtimerAdvanceCounters(ticks, ref baseValue, ref wrap);
            // The precounter reads as whole cycles into the period, kept to 16 bits.
            pre = (ulong)(phase / ProtimerCycle) & 0xFFFF;
        }

        // Advances the base and wrap counters by `ticks` precounter overflows, setting no flag and raising no event
        private void ProtimerAdvanceCounters(ulong ticks, ref ulong baseValue, ref ulong wrap)
        {
            var baseOverflows = 0UL;
            // A disabled base counter holds its value and gives the wrap counter no overflows.
            if(protimerBaseSource == PROTIMER_BaseCounterSource.PreCounterOverflow)
            {
                baseOverflows = ProtimerCount(ref baseValue, protimerBaseTop, ticks);
            }
            ProtimerCount(ref wrap, protimerWrapTop, ProtimerWrapInput(ticks, baseOverflows));
        }

        /// <summary>
        /// Number of increments the wrap counter receives from `ticks` precounter overflows, given
        /// how many of them overflowed the base counter.
        /// </summary>
        private ulong ProtimerWrapInput(ulong ticks, ulong baseOverflows)
        {
            switch(protimerWrapSource)
            {
            case PROTIMER_WrapCounterSource.PreCounterOverflow:
                return ticks;
            case PROTIMER_WrapCounterSource.BaseCounterOverflow:
                return baseOverflows;
            default:
                return 0;
            }
        }

        // Counts `steps` increments of a 32-bit counter that overflows to 0 after `top`; returns the overflows
        private static ulong ProtimerCount(ref ulong value, ulong top, ulong steps)
        {
            var first = ProtimerStepsToOverflow(value, top);
            if(steps < first)
            {
                // No overflow yet: value 3, top 9 and 5 steps leave 8.
                value += steps;
                return 0;
            }
            var period = top + 1;
            // Example: value 3, top 9, 20 steps. It takes 7 steps to the first overflow; the other
            // 13 wrap once more (period 10) and leave 3, so 2 overflows are returned.
            value = (steps - first) % period;
            return 1 + (steps - first) / period;
        }

        private static ulong ProtimerStepsToOverflow(ulong value, ulong top)
        {
            // A value at or below top overflows after passing top (value 7, top 9: 3 steps). A
            // value above top, say after a write or a lowered top, counts on to the 32-bit
            // rollover, taking 2^32 − value steps.
            return value <= top ? top - value + 1 : 0x1_0000_0000UL - value;
        }

        // Increments until the counter next equals `target` (at least one step); ulong.MaxValue: never
        private static ulong ProtimerStepsTo(ulong value, ulong target, ulong top)
        {
            // Reachable directly when the target lies ahead and the counter will not wrap at top
            // before it: either both are within top, or the counter is already above top and
            // climbing toward the rollover.
            if(target > value && (value > top || target <= top))
            {
                return target - value;
            }
            // Otherwise overflow to 0 first, then count up to the target; a target above top is
            // never reached once the counter wraps at top. A target equal to the value costs a
            // full period: value 5, top 9 gives 5 + 5 = 10.
            return target <= top ? ProtimerStepsToOverflow(value, top) + target : ulong.MaxValue;
        }

        // One precounter overflow, with every flag and event it brings
        private void ProtimerTick()
        {
            var baseOverflow = false;
            var wrapOverflow = false;
            if(protimerBaseSource == PROTIMER_BaseCounterSource.PreCounterOverflow)
            {
                // One step, so a nonzero return means exactly one base overflow.
                baseOverflow = ProtimerCount(ref protimerBase, protimerBaseTop, 1) != 0;
            }
            // The wrap counter steps when driven by the precounter, or when driven by the base
            // counter and the base just overflowed.
            if(ProtimerWrapInput(1, baseOverflow ? 1UL : 0) != 0)
            {
                wrapOverflow = ProtimerCount(ref protimerWrap, protimerWrapTop, 1) != 0;
            }
            // Every call here overflows the precounter, so these flags are set unconditionally.
            SetFlags(protimerPreCounterOverflowFlag, protimerSeqPreCounterOverflowFlag);
            if(baseOverflow)
            {
                SetFlags(protimerBaseCounterOverflowFlag, protimerSeqBaseCounterOverflowFlag);
            }
            if(wrapOverflow)
            {
                SetFlags(protimerWrapCounterOverflowFlag, protimerSeqWrapCounterOverflowFlag);
            }
            for(var i = 0; i < protimerCaptureCompareChannels.Length; i++)
            {
                var channel = protimerCaptureCompareChannels[i];
                // Compares are checked after the counters have moved, against the new base and
                // wrap values; the precounter is 0 at an overflow, hence the PreValue test.
                if(ProtimerCompareArmed(channel)
                    && (!channel.PreMatchEnable.Value || channel.PreValue.Value == 0)
                    && (!channel.BaseMatchEnable.Value || channel.BaseValue.Value == protimerBase)
                    && (!channel.WrapMatchEnable.Value || channel.WrapValue.Value == protimerWrap))
                {
                    SetFlags(channel.Flag, channel.SeqFlag);
                    ProtimerMatrixEvent(PROTIMER_Event.CaptureCompare0 + i);
                }
            }
            // Counter events go out after the channel events; each one steps the timeouts using it
            // as source before it reaches the matrix.
            ProtimerCounterEvent(PROTIMER_Event.PreCounterOverflow);
            if(baseOverflow)
            {
                ProtimerCounterEvent(PROTIMER_Event.BaseCounterOverflow);
            }
            if(wrapOverflow)
            {
                ProtimerCounterEvent(PROTIMER_Event.WrapCounterOverflow);
            }
        }

        private void ProtimerCounterEvent(PROTIMER_Event ev)
        {
            // Maps events PreCounterOverflow..WrapCounterOverflow (2..4) onto timeout sources 1..3
            // by their enum values; the calls here pass only those three events.
            var source = (PROTIMER_TimeoutCounterSource)(ev - PROTIMER_Event.PreCounterOverflow + 1);
            for(var i = 0; i < protimerTimeoutCounters.Length; i++)
            {
                var timeout = protimerTimeoutCounters[i];
                if(!timeout.Running.Value)
                {
                    continue;
                }
                // A synced counter steps on its Source. An unsynced one waits for its SyncSource,
                // and the event that syncs it is not counted as a step.
                if(timeout.Synced.Value)
                {
                    if(timeout.Source.Value == source)
                    {
                        ProtimerTimeoutStep(i);
                    }
                }
                else if(timeout.SyncSource.Value == source)
                {
                    timeout.Synced.Value = true;
                }
            }
            ProtimerMatrixEvent(ev);
        }

        private void ProtimerTimeoutStep(int index)
        {
            // Counts down: the prescaler runs from PrescalerTop to 0, and each prescaler reload
            // decrements Count. Underflow comes on the step after both reach 0. Example:
            // PrescalerTop 1 and CountTop 2 underflow every 6 source events, (1 + 1)·(2 + 1).
            var timeout = protimerTimeoutCounters[index];
            if(timeout.PrescalerCount.Value > 0)
            {
                timeout.PrescalerCount.Value--;
            }
            else
            {
                timeout.PrescalerCount.Value = timeout.PrescalerTop.Value;
                if(timeout.Count.Value > 0)
                {
                    timeout.Count.Value--;
                }
                else
                {
                    SetFlags(timeout.UnderflowFlag, timeout.SeqUnderflowFlag);
                    // Timeout0Underflow + index picks this counter's own event; the values for
                    // counters 0..2 are consecutive.
                    ProtimerMatrixEvent(PROTIMER_Event.Timeout0Underflow + index);
                    if(timeout.Mode.Value == PROTIMER_TimeoutMode.OneShot)
                    {
                        timeout.Running.Value = false;
                        // A one-shot counter stops on underflow and skips the match test below.
                        return;
                    }
                    timeout.Count.Value = timeout.CountTop.Value;
                }
            }
            // The match is tested on the state after this step, so a compare pair equal to the top
            // values matches right after a reload.
            if(timeout.Count.Value == timeout.CountCompare.Value && timeout.PrescalerCount.Value == timeout.PrescalerCompare.Value)
            {
                SetFlags(timeout.MatchFlag, timeout.SeqMatchFlag);
                ProtimerMatrixEvent(PROTIMER_Event.Timeout0Match + index);
            }
        }

        private static bool ProtimerInputSelected(PROTIMER_CaptureInput input, PROTIMER_Event ev)
        {
            // Only the TX/RX done inputs match events here; the Prs selection matches none of
            // them.
            return (input == PROTIMER_CaptureInput.TxDone && ev == PROTIMER_Event.TxDone)
                || (input == PROTIMER_CaptureInput.RxDone && ev == PROTIMER_Event.RxDone)
                || (input == PROTIMER_CaptureInput.TxOrRxDone && ev == PROTIMER_Event.TxOrRxDone);
        }

        private static bool ProtimerCompareArmed(PROTIMER_CaptureCompareChannel channel)
        {
            // Needs at least one comparison switched on: with all three off, the match test in
            // ProtimerTick would hold on every tick.
            return channel.Enable.Value && channel.Mode.Value == PROTIMER_CaptureCompareMode.Compare
                && (channel.PreMatchEnable.Value || channel.BaseMatchEnable.Value || channel.WrapMatchEnable.Value);
        }

        private void ProtimerMatrixEvent(PROTIMER_Event ev)
        {
            // Every event goes to both the TX and the RX side, TX first.
            ProtimerTxMatrix(ev);
            ProtimerRxMatrix(ev);
        }

        private void ProtimerTxMatrix(PROTIMER_Event ev)
        {
            // Arming is checked before triggering, so when the arm event and the TX event are the
            // same, one event both arms and requests.
            if(protimerTxArmEvent.Value == ev)
            {
                protimerTxArmed = true;
            }
            if(protimerTxArmed && protimerTxEvent.Value == ev)
            {
                // Disarming on the request gives one RAC_RequestTx per arm.
                protimerTxArmed = false;
                RAC_RequestTx();
            }
        }

        private void ProtimerRxMatrix(PROTIMER_Event ev)
        {
            // Works on a copy so RAC_UpdateRx is called only when the request level actually
            // changes.
            var request = protimerRxRequest;
            if(protimerRxSetArmEvent.Value == ev)
            {
                protimerRxArmed = true;
            }
            if(protimerRxArmed && protimerRxSetEvent.Value == ev)
            {
                protimerRxArmed = false;
                request = true;
            }
            // Clear is applied after set, so if one event both sets and clears, the request ends
            // up cleared.
            if(protimerRxClearArmEvent.Value == ev)
            {
                protimerRxClearArmed = true;
            }
            if(protimerRxClearArmed && protimerRxClearEvent.Value == ev)
            {
                protimerRxClearArmed = false;
                request = false;
            }
            if(request != protimerRxRequest)
            {
                protimerRxRequest = request;
                RAC_UpdateRx();
            }
        }

        private bool ProtimerEventUsed(PROTIMER_Event ev)
        {
            // Events named by any TX or RX matrix selection must be delivered even when their
            // flags are already set.
            return protimerTxArmEvent.Value == ev || protimerTxEvent.Value == ev || protimerRxClearArmEvent.Value == ev || protimerRxClearEvent.Value == ev
                || protimerRxSetArmEvent.Value == ev || protimerRxSetEvent.Value == ev;
        }

        private bool ProtimerEventMatters(PROTIMER_Event ev, IFlagRegisterField flag, IFlagRegisterField seqFlag)
        {
            // A tick producing ev must be scheduled if either flag is still clear (setting it
            // changes state) or the matrix uses ev. For counter overflows, it must also be
            // scheduled if a running, unsynced timeout waits for it as SyncSource. Synced timeouts
            // are scheduled separately in ProtimerTicksToNextEvent.
            if(!flag.Value || !seqFlag.Value || ProtimerEventUsed(ev))
            {
                return true;
            }
            // Past this point only the three counter-overflow events can still matter, through
            // timeout sync.
            if(ev < PROTIMER_Event.PreCounterOverflow || ev > PROTIMER_Event.WrapCounterOverflow)
            {
                return false;
            }
            var source = (PROTIMER_TimeoutCounterSource)(ev - PROTIMER_Event.PreCounterOverflow + 1);
            foreach(var timeout in protimerTimeoutCounters)
            {
                if(timeout.Running.Value && !timeout.Synced.Value && timeout.SyncSource.Value == source)
                {
                    return true;
                }
            }
            return false;
        }

        // Takes the counters to now under the old configuration, then schedules the next due event under the new one
        private void ProtimerReschedule()
        {
            ProtimerSync();
            protimerTimer.Enabled = false;
            protimerDueTicks = ulong.MaxValue;
            // Counting uses these latched copies, which change only here, so field writes have no
            // effect on elapsed ticks until the next reschedule.
            protimerBaseSource = protimerBaseCounterSource.Value;
            protimerWrapSource = protimerWrapCounterSource.Value;
            protimerBaseTop = protimerBaseCounterTop.Value;
            protimerWrapTop = protimerWrapCounterTop.Value;
            // Example: INT 0 and FRAC 32768 give (65536 + 32768)·10^9 units, a period of 1.5
            // cycles.
            protimerPeriod = (((UInt128)protimerPreCounterTopInteger.Value + 1) * 65536 + protimerPreCounterTopFraction.Value) * ProtimerNanosecondsPerSecond;
            // While stopped or without the clock source, the timer stays disabled and the counters
            // keep their values.
            protimerCounting = protimerRunning && protimerPreCounterSource.Value == PROTIMER_PreCounterSource.Clock;
            if(!protimerCounting)
            {
                return;
            }
            // A shorter new period can leave the phase past its end; taking the remainder keeps it
            // inside the period.
            protimerPhase %= protimerPeriod;
            var ticks = ProtimerTicksToNextEvent();
            // With nothing due, the limit is the maximum, but the timer still runs so elapsed time
            // stays measurable for reads and later syncs.
            var limit = ulong.MaxValue;
            if(ticks != ulong.MaxValue)
            {
                protimerDueTicks = ticks;
                // Rounds up so the timer expires at or after the tick boundary and the Sync it
                // triggers takes the due tick. Example: INT = FRAC = 0, phase 0 and 1 tick give
                // 65536·10^9 / (38.4e6·65536) ≈ 26.04 ns, rounded up to 27.
                var nanoseconds = (ticks * protimerPeriod - protimerPhase + ProtimerRate - 1) / ProtimerRate;
                limit = (ulong)UInt128.Clamp(nanoseconds, 1, ulong.MaxValue);
            }
            // Value 0 marks the new reference point; protimerPhase holds the part of the period
            // already elapsed at it.
            protimerTimer.Value = 0;
            protimerTimer.Limit = limit;
            protimerTimer.Enabled = true;
        }

        // Precounter overflows until the next one that sets a clear flag or feeds a consumer (a lower bound is fine)
        private ulong ProtimerTicksToNextEvent()
        {
            // Skipped ticks are applied silently by ProtimerAdvanceCounters, so any tick that can
            // set a clear flag, step a timeout or reach the matrix must be found here or earlier.
            var next = ulong.MaxValue;
            if(ProtimerEventMatters(PROTIMER_Event.PreCounterOverflow, protimerPreCounterOverflowFlag, protimerSeqPreCounterOverflowFlag))
            {
                // Nothing can come sooner than the next tick.
                return 1;
            }
            if(ProtimerEventMatters(PROTIMER_Event.BaseCounterOverflow, protimerBaseCounterOverflowFlag, protimerSeqBaseCounterOverflowFlag))
            {
                next = Math.Min(next, ProtimerTicksToBaseOverflows(1));
            }
            if(ProtimerEventMatters(PROTIMER_Event.WrapCounterOverflow, protimerWrapCounterOverflowFlag, protimerSeqWrapCounterOverflowFlag))
            {
                next = Math.Min(next, ProtimerTicksToWrapOverflow());
            }
            foreach(var timeout in protimerTimeoutCounters)
            {
                // each source event steps the count, so TOUTxCNT reads the current count and a write to it takes effect
                if(timeout.Running.Value && timeout.Synced.Value)
                {
                    next = Math.Min(next, ProtimerTicksToSourceEvent(timeout.Source.Value));
                }
            }
            for(var i = 0; i < protimerCaptureCompareChannels.Length; i++)
            {
                var channel = protimerCaptureCompareChannels[i];
                // A channel whose flags are both set and whose event feeds no matrix selection is
                // left off the schedule.
                if(ProtimerCompareArmed(channel) && ProtimerEventMatters(PROTIMER_Event.CaptureCompare0 + i, channel.Flag, channel.SeqFlag))
                {
                    next = Math.Min(next, ProtimerTicksToCompare(channel));
                }
            }
            return next;
        }

        // Precounter overflows until the next event of a timeout counter's source
        private ulong ProtimerTicksToSourceEvent(PROTIMER_TimeoutCounterSource source)
        {
            // A Disabled source never steps the counter.
            switch(source)
            {
            case PROTIMER_TimeoutCounterSource.PreCounterOverflow:
                return 1;
            case PROTIMER_TimeoutCounterSource.BaseCounterOverflow:
                return ProtimerTicksToBaseOverflows(1);
            case PROTIMER_TimeoutCounterSource.WrapCounterOverflow:
                return ProtimerTicksToWrapOverflow();
            default:
                return ulong.MaxValue;
            }
        }

        private ulong ProtimerTicksToBaseOverflows(ulong count)
        {
            // The base overflows only while driven by the precounter; a count of ulong.MaxValue is
            // treated as never.
            if(protimerBaseSource != PROTIMER_BaseCounterSource.PreCounterOverflow || count == ulong.MaxValue)
            {
                return ulong.MaxValue;
            }
            // Example: base 7, top 9, count 2 gives 3 ticks to the first overflow plus 10 for the
            // next one, 13 in all. UInt128 keeps the product from overflowing before the clamp.
            var ticks = ProtimerStepsToOverflow(protimerBase, protimerBaseTop) + (UInt128)(count - 1) * (protimerBaseTop + 1);
            return (ulong)UInt128.Min(ticks, ulong.MaxValue);
        }

        private ulong ProtimerTicksToWrapOverflow()
        {
            // Wrap steps to its next overflow, converted to ticks through its source.
            return ProtimerTicksToWrapSteps(ProtimerStepsToOverflow(protimerWrap, protimerWrapTop));
        }

        // Precounter overflows until the wrap counter has counted `steps` times
        private ulong ProtimerTicksToWrapSteps(ulong steps)
        {
            switch(protimerWrapSource)
            {
            case PROTIMER_WrapCounterSource.PreCounterOverflow:
                return steps;
            case PROTIMER_WrapCounterSource.BaseCounterOverflow:
                return ProtimerTicksToBaseOverflows(steps);
            default:
                return ulong.MaxValue;
            }
        }

        // Earliest tick at which every enabled comparison can hold: each one's own next hit, the latest of them
        private ulong ProtimerTicksToCompare(PROTIMER_CaptureCompareChannel channel)
        {
            // At least the next tick; each enabled comparison can only push the result later.
            var ticks = 1UL;
            // Compares are tested at precounter overflows, where the precounter is 0, so any other
            // PreValue never matches.
            if(channel.PreMatchEnable.Value && channel.PreValue.Value != 0)
            {
                return ulong.MaxValue;
            }
            if(channel.BaseMatchEnable.Value)
            {
                var target = channel.BaseValue.Value;
                // A base counter that is not counting keeps its value, so it matches on the next
                // tick or never.
                var baseTicks = protimerBaseSource == PROTIMER_BaseCounterSource.PreCounterOverflow
                    ? ProtimerStepsTo(protimerBase, target, protimerBaseTop)
                    : (protimerBase == target ? 1 : ulong.MaxValue);
                ticks = Math.Max(ticks, baseTicks);
            }
            if(channel.WrapMatchEnable.Value)
            {
                var target = channel.WrapValue.Value;
                ulong wrapTicks;
                // The wrap value still holds at the next tick if the wrap counter is disabled, or
                // if it already equals the target and its next step is more than one tick away, as
                // when it is driven by base overflows and the base is 4 ticks from overflowing.
                if(protimerWrapSource == PROTIMER_WrapCounterSource.Disabled
                    || (protimerWrap == target && ProtimerTicksToWrapSteps(1) > 1))
                {
                    wrapTicks = protimerWrap == target ? 1 : ulong.MaxValue;
                }
                else
                {
                    // Otherwise count wrap steps to the target and convert them to ticks; when the
                    // next step falls on the next tick, a current match is lost, and StepsTo
                    // returns a full wrap period.
                    var steps = ProtimerStepsTo(protimerWrap, target, protimerWrapTop);
                    wrapTicks = steps == ulong.MaxValue ? ulong.MaxValue : ProtimerTicksToWrapSteps(steps);
                }
                ticks = Math.Max(ticks, wrapTicks);
            }
            // The latest of the hits is a lower bound: if the comparisons do not all hold at that
            // tick, ProtimerTick sets nothing and the following reschedule looks again.
            return ticks;
        }

        // Time inside a precounter period is kept exactly in units of 1/(65536 * 10^9) PROTIMER clock cycles
        private static UInt128 ProtimerRate => (UInt128)ProtimerClockFrequency * 65536;   // units per nanosecond
        /// <summary>
        /// PROTIMER units per clock cycle; at 38.4e6·65536 units per nanosecond, one cycle is about
        /// 26.04 ns.
        /// </summary>
        private static UInt128 ProtimerCycle => (UInt128)65536 * ProtimerNanosecondsPerSecond;

        private LimitTimer protimerTimer;
        /// <summary>
        /// START/STOP state as software sees it.
        /// </summary>
        private bool protimerRunning;
        /// <summary>
        /// True only while running on the clock source; then the timer runs and its elapsed time
        /// must be counted.
        /// </summary>
        private bool protimerCounting;
        private UInt128 protimerPeriod = ProtimerCycle;   // one precounter period: INT + 1 + FRAC/65536 cycles
        private UInt128 protimerPhase;                    // part of the current period elapsed at the reference point
        private ulong protimerDueTicks = ulong.MaxValue;   // ticks from the reference point to the scheduled event
        /// <summary>
        /// Base and wrap values as of the reference point; current values come from ProtimerPeek,
        /// or from these fields after ProtimerSync.
        /// </summary>
        private ulong protimerBase;
        private ulong protimerWrap;
        /// <summary>
        /// Configuration latched by ProtimerReschedule and used for counting until the next
        /// reschedule.
        /// </summary>
        private ulong protimerBaseTop;
        private ulong protimerWrapTop;
        private PROTIMER_BaseCounterSource protimerBaseSource;
        private PROTIMER_WrapCounterSource protimerWrapSource;
        /// <summary>
        /// TX/RX matrix arm states, and the RX request level last passed to RAC_UpdateRx.
        /// </summary>
        private bool protimerTxArmed;
        private bool protimerRxArmed;
        private bool protimerRxClearArmed;
        private bool protimerRxRequest;
        /// <summary>
        /// LFSR state, kept nonzero by reset and PROTIMER_RandomWrite.
        /// </summary>
        private ushort protimerRandom;

        private const ulong ProtimerNanosecondsPerSecond = 1_000_000_000;
        /// <summary>
        /// Clock rate of the PROTIMER; together with the nanosecond timer it sets ProtimerRate.
        /// </summary>
        private const ulong ProtimerClockFrequency = 38_400_000;

        /// <summary>
        /// Flags come in pairs, a main one and a Seq one, which SetFlags sets together;
        /// ProtimerEventMatters treats an event as pending while either is clear.
        /// </summary>
        private IFlagRegisterField protimerBaseCounterOverflowFlag, protimerBaseCounterOverflowInterruptEnable,
            field_243, field_245, field_246, field_248, field_249, field_250, field_251, field_253, field_254,
            field_255, protimerLbtSuccessFlag, protimerLbtSuccessInterruptEnable, field_259, field_260, field_261,
            protimerPreCounterOverflowFlag, protimerPreCounterOverflowInterruptEnable, protimerRtcSyncFlag,
            protimerRtcSyncInterruptEnable, field_272, protimerSeqBaseCounterOverflowFlag,
            protimerSeqBaseCounterOverflowInterruptEnable, field_279, field_280, field_281, field_282,
            protimerSeqLbtSuccessFlag, protimerSeqLbtSuccessInterruptEnable, field_285, field_286,
            protimerSeqPreCounterOverflowFlag, protimerSeqPreCounterOverflowInterruptEnable, protimerSeqRtcSyncFlag,
            protimerSeqRtcSyncInterruptEnable, protimerSeqWrapCounterOverflowFlag,
            protimerSeqWrapCounterOverflowInterruptEnable, protimerWrapCounterOverflowFlag,
            protimerWrapCounterOverflowInterruptEnable, protimerZeroOnStart;
        private IValueRegisterField protimerBaseCounterTop, field_240, field_241, field_242, field_244, field_247,
            field_252, field_256, protimerPreCounterTopFraction, protimerPreCounterTopInteger, field_267, field_268,
            field_269, protimerWrapCounterTop;
        private IEnumRegisterField<PROTIMER_BaseCounterSource> protimerBaseCounterSource;
        private IEnumRegisterField<PROTIMER_PreCounterSource> protimerPreCounterSource;
        private IEnumRegisterField<PROTIMER_WrapCounterSource> protimerWrapCounterSource;
        private IEnumRegisterField<PROTIMER_Event> protimerRxClearArmEvent, protimerRxClearEvent,
            protimerRxSetArmEvent, protimerRxSetEvent, protimerTxArmEvent, protimerTxEvent;
        private readonly IValueRegisterField[] field_235 = new IValueRegisterField[8];
        /// <summary>
        /// Three timeout counters, indexed by the Timeout commands and matched to the Timeout0..2
        /// events.
        /// </summary>
        private readonly PROTIMER_TimeoutCounter[] protimerTimeoutCounters =
        {
            new PROTIMER_TimeoutCounter(), new PROTIMER_TimeoutCounter(), new PROTIMER_TimeoutCounter()
        };
        /// <summary>
        /// Twelve channels, one per event CaptureCompare0..11.
        /// </summary>
        private readonly PROTIMER_CaptureCompareChannel[] protimerCaptureCompareChannels =
        {
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(),
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(),
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(),
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel()
        };

        /// <summary>
        /// Event numbers shared by the TX/RX matrix selections and the internal events. The code
        /// adds indices to CaptureCompare0, Timeout0Underflow and Timeout0Match, and maps
        /// PreCounterOverflow..WrapCounterOverflow onto PROTIMER_TimeoutCounterSource, so these
        /// runs must stay consecutive.
        /// </summary>
        public enum PROTIMER_Event
        {
            Disabled = 0,
            Always = 1,
            PreCounterOverflow = 2,
            BaseCounterOverflow = 3,
            WrapCounterOverflow = 4,
            Timeout0Underflow = 5,
            Timeout1Underflow = 6,
            Timeout2Underflow = 7,
            Timeout0Match = 8,
            Timeout1Match = 9,
            Timeout2Match = 10,
            CaptureCompare0 = 11,
            CaptureCompare1 = 12,
            CaptureCompare2 = 13,
            CaptureCompare3 = 14,
            CaptureCompare4 = 15,
            CaptureCompare5 = 16,
            CaptureCompare6 = 17,
            CaptureCompare7 = 18,
            CaptureCompare8 = 19,
            CaptureCompare9 = 20,
            CaptureCompare10 = 21,
            CaptureCompare11 = 22,
            TxDone = 23,
            RxDone = 24,
            TxOrRxDone = 25,
            LbtSuccess = 26,
            LbtRetry = 27,
            LbtFailure = 28,
        }

        public enum PROTIMER_CaptureInput
        {
            Prs = 0,
            TxDone = 1,
            RxDone = 2,
            TxOrRxDone = 3,
        }

        private enum PROTIMER_PreCounterSource
        {
            Disabled = 0,
            Clock = 1,
        }

        private enum PROTIMER_BaseCounterSource
        {
            Disabled = 0,
            PreCounterOverflow = 1,
        }

        private enum PROTIMER_WrapCounterSource
        {
            Disabled = 0,
            PreCounterOverflow = 1,
            BaseCounterOverflow = 2,
        }

        /// <summary>
        /// Values 1..3 line up with events 2..4 minus one; ProtimerCounterEvent and
        /// ProtimerEventMatters depend on that.
        /// </summary>
        private enum PROTIMER_TimeoutCounterSource
        {
            Disabled = 0,
            PreCounterOverflow = 1,
            BaseCounterOverflow = 2,
            WrapCounterOverflow = 3,
        }

        private enum PROTIMER_TimeoutMode
        {
            Free = 0,
            OneShot = 1,
        }

        private enum PROTIMER_CaptureCompareMode
        {
            Compare = 0,
            Capture = 1,
        }

        /// <summary>
        /// One timeout counter: PrescalerCount and Count count down, and Synced records whether its
        /// SyncSource event has come.
        /// </summary>
        private class PROTIMER_TimeoutCounter
        {
            public IEnumRegisterField<PROTIMER_TimeoutCounterSource> Source, SyncSource;
            public IEnumRegisterField<PROTIMER_TimeoutMode> Mode;
            public IFlagRegisterField Running, Synced, UnderflowFlag, UnderflowInterruptEnable, MatchFlag, MatchInterruptEnable,
                SeqUnderflowFlag, SeqUnderflowInterruptEnable, SeqMatchFlag, SeqMatchInterruptEnable;
            public IValueRegisterField PrescalerCount, Count, PrescalerTop, CountTop, PrescalerCompare, CountCompare;
        }

        /// <summary>
        /// One capture/compare channel: PreValue, BaseValue and WrapValue are the compare targets
        /// in Compare mode and the captured values in Capture mode.
        /// </summary>
        private class PROTIMER_CaptureCompareChannel
        {
            public IFlagRegisterField Enable, PreMatchEnable, BaseMatchEnable, WrapMatchEnable, CaptureValid, Flag, InterruptEnable,
                CaptureOverflowFlag, CaptureOverflowInterruptEnable, SeqFlag, SeqInterruptEnable, SeqCaptureOverflowFlag,
                SeqCaptureOverflowInterruptEnable;
            public IEnumRegisterField<PROTIMER_CaptureCompareMode> Mode;
            public IEnumRegisterField<PROTIMER_CaptureInput> InputSelect;
            public IValueRegisterField PreValue, BaseValue, WrapValue, Field_405, Field_404, Field_42, Field_41;
        }
    }
}
