using System;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Time;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private void InitializeProtimer()
        {
            // counts nanoseconds from the last reference point (exact, so no fraction of a cycle is lost) and fires at the next due event
            protimerTimer = new LimitTimer(machine.ClockSource, ProtimerNanosecondsPerSecond, this, "protimer", ulong.MaxValue, Direction.Ascending, false, WorkMode.OneShot, true);
            protimerTimer.LimitReached += ProtimerTimerElapsed;
        }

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
            protimerRandom = 1;
            ProtimerReschedule();
        }

        private void PROTIMER_OnRadioEvent(PROTIMER_Event ev)
        {
            ProtimerSync();
            var pre = (ulong)(protimerPhase / ProtimerCycle);
            for(var i = 0; i < PROTIMER_captureCompareChannel.Length; i++)
            {
                var channel = PROTIMER_captureCompareChannel[i];
                if(!channel.Enable.Value || channel.Mode.Value != Enumeration_Q.Capture || !ProtimerInputSelected(channel.InputSelect.Value, ev))
                {
                    continue;
                }
                if(channel.CaptureValid.Value)
                {
                    SetFlags(channel.CaptureOverflowFlag, channel.SeqCaptureOverflowFlag);
                }
                channel.PreValue.Value = pre;
                channel.BaseValue.Value = protimerBase;
                channel.WrapValue.Value = protimerWrap;
                channel.CaptureValid.Value = true;
                SetFlags(channel.Flag, channel.SeqFlag);
                ProtimerMatrixEvent(PROTIMER_Event.CaptureCompare0 + i);
            }
            ProtimerMatrixEvent(ev);
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void Reg3Field5Changed(Enumeration_U oldValue, Enumeration_U newValue)
        {
            ProtimerReschedule();
        }

        private void Reg3Field6Changed(Enumeration_P oldValue, Enumeration_P newValue)
        {
            ProtimerReschedule();
        }

        private void Reg3Field7Changed(Enumeration_Y oldValue, Enumeration_Y newValue)
        {
            ProtimerReschedule();
        }

        // START
        private void Reg4Field1Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerStart();
            }
        }

        // RTC-synchronised START
        private void Reg4Field2Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerStart();
                SetFlags(field_270, field_289);
            }
        }

        // STOP
        private void Reg4Field3Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerSync();
                protimerRunning = false;
                ProtimerReschedule();
            }
        }

        // PRECNT clear
        private void Reg4Field4Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerSync();
                protimerPhase = 0;
                ProtimerReschedule();
            }
        }

        // BASECNT clear
        private void Reg4Field5Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerSync();
                protimerBase = 0;
                ProtimerReschedule();
            }
        }

        // WRAPCNT clear
        private void Reg4Field6Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerSync();
                protimerWrap = 0;
                ProtimerReschedule();
            }
        }

        private void Reg4Field7Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStart(0);
            }
        }

        private void Reg4Field8Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStop(0);
            }
        }

        private void Reg4Field9Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStart(1);
            }
        }

        private void Reg4Field10Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStop(1);
            }
        }

        // LBT start: the channel is always clear
        private void Reg4Field11Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                SetFlags(field_257, field_283);
                ProtimerMatrixEvent(PROTIMER_Event.LbtSuccess);
                ProtimerReschedule();
            }
        }

        private void Reg4Field13Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStart(2);
            }
        }

        private void Reg4Field14Write(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                ProtimerTimeoutStop(2);
            }
        }

        // LBT stop: nothing is running
        private void Reg4Field15Write(bool oldValue, bool newValue)
        {
        }

        private void Reg4Written(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private bool Reg6Field1Value(bool value)
        {
            return protimerRunning;
        }

        private ulong Reg7Field1Value(ulong value)
        {
            ProtimerPeek(out var pre, out _, out _);
            return pre;
        }

        private void Reg8Field1Write(ulong oldValue, ulong newValue)
        {
            ProtimerSync();
            protimerBase = newValue;
        }

        private ulong Reg8Field1Value(ulong value)
        {
            ProtimerPeek(out _, out var baseValue, out _);
            return baseValue;
        }

        private void Reg8Written(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void Reg9Field1Write(ulong oldValue, ulong newValue)
        {
            ProtimerSync();
            protimerWrap = newValue;
        }

        private ulong Reg9Field1Value(ulong value)
        {
            ProtimerPeek(out _, out _, out var wrap);
            return wrap;
        }

        private void Reg9Written(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private ulong Reg10Field1Value(ulong value)
        {
            return Reg7Field1Value(value);
        }

        private ulong Reg11Field1Value(ulong value)
        {
            return Reg8Field1Value(value);
        }

        private ulong Reg12Field1Value(ulong value)
        {
            return Reg9Field1Value(value);
        }

        private ulong Reg48Field1Value(ulong value)
        {
            return Reg7Field1Value(value);
        }

        private ulong Reg49Field1Value(ulong value)
        {
            return Reg8Field1Value(value);
        }

        private ulong Reg50Field1Value(ulong value)
        {
            return Reg9Field1Value(value);
        }

        private void Reg14Written(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void Reg15Written(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void Reg16Written(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
        }

        private void Reg29Field1Write(ulong oldValue, ulong newValue)
        {
            protimerRandom = newValue == 0 ? (ushort)1 : (ushort)newValue;
        }

        // 16-bit Galois LFSR, taps 0xB400: every read gives the next value
        private ulong Reg29Field1Value(ulong value)
        {
            var feedback = (protimerRandom & 1) != 0;
            protimerRandom >>= 1;
            if(feedback)
            {
                protimerRandom ^= 0xB400;
            }
            return protimerRandom;
        }

        // A cleared flag makes the next event that sets it due again
        private void Reg30Changed(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void Reg31Changed(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void Reg32Changed(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void Reg33Changed(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        // RXCTRL: a new configuration starts disarmed; Always holds at the moment of the write
        private void Reg34Changed(uint oldValue, uint newValue)
        {
            protimerRxArmed = false;
            protimerRxClearArmed = false;
            ProtimerRxMatrix(PROTIMER_Event.Always);
            ProtimerReschedule();
        }

        // TXCTRL
        private void Reg35Changed(uint oldValue, uint newValue)
        {
            protimerTxArmed = false;
            ProtimerTxMatrix(PROTIMER_Event.Always);
            ProtimerReschedule();
        }

        private void Reg41Changed(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void Reg42Changed(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void Reg43Changed(uint oldValue, uint newValue)
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        private void Reg44Changed(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void CaptureCompareChannelReg0Written(int index, uint oldValue, uint newValue)
        {
            PROTIMER_captureCompareChannel[index].CaptureValid.Value = false;
            ProtimerReschedule();
        }

        private void CaptureCompareChannelReg1Write(int index, ulong oldValue, ulong newValue)
        {
            ProtimerReschedule();
        }

        private ulong CaptureCompareChannelReg1Value(int index, ulong value)
        {
            return value;
        }

        private void CaptureCompareChannelReg2Write(int index, ulong oldValue, ulong newValue)
        {
            ProtimerReschedule();
        }

        private ulong CaptureCompareChannelReg2Value(int index, ulong value)
        {
            return value;
        }

        private void CaptureCompareChannelReg3Write(int index, ulong oldValue, ulong newValue)
        {
            ProtimerReschedule();
        }

        private ulong CaptureCompareChannelReg3Value(int index, ulong value)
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
            ProtimerSync();
            if(field_299.Value)
            {
                protimerPhase = 0;
                protimerBase = 0;
                protimerWrap = 0;
            }
            protimerRunning = true;
            ProtimerReschedule();
        }

        private void ProtimerTimeoutStart(int index)
        {
            ProtimerSync();
            var timeout = PROTIMER_timeoutCounter[index];
            timeout.PrescalerCount.Value = timeout.PrescalerTop.Value;
            timeout.Count.Value = timeout.CountTop.Value;
            timeout.Running.Value = true;
            timeout.Synced.Value = timeout.SyncSource.Value == Enumeration_W.Disabled;
            ProtimerReschedule();
        }

        private void ProtimerTimeoutStop(int index)
        {
            ProtimerSync();
            PROTIMER_timeoutCounter[index].Running.Value = false;
            ProtimerReschedule();
        }

        private void ProtimerTimerElapsed()
        {
            ProtimerReschedule();
            UpdateInterrupts();
        }

        // Moves the reference point to now and returns the precounter overflows since the previous one.
        // Leaves the timer stopped at 0: ProtimerReschedule starts it again.
        private ulong ProtimerTakeTicks()
        {
            if(!protimerCounting)
            {
                return 0;
            }
            var elapsed = protimerTimer.Value * ProtimerRate + protimerPhase;
            protimerTimer.Enabled = false;
            protimerTimer.Value = 0;
            protimerPhase = elapsed % protimerPeriod;
            return (ulong)UInt128.Min(elapsed / protimerPeriod, ulong.MaxValue);
        }

        // Brings the counters up to now. Only the last tick can be the due one (ProtimerReschedule makes sure of that):
        // it is taken with its flags and events, also when something else reaches this instant before the timer event.
        private void ProtimerSync()
        {
            var ticks = ProtimerTakeTicks();
            if(ticks != 0 && ticks >= protimerDueTicks)
            {
                ProtimerAdvanceCounters(ticks - 1, ref protimerBase, ref protimerWrap);
                protimerDueTicks = ulong.MaxValue;
                ProtimerTick();
            }
            else
            {
                ProtimerAdvanceCounters(ticks, ref protimerBase, ref protimerWrap);
                protimerDueTicks = protimerDueTicks == ulong.MaxValue ? ulong.MaxValue : protimerDueTicks - ticks;
            }
        }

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
            pre = (ulong)(phase / ProtimerCycle) & 0xFFFF;
        }

        // Advances the base and wrap counters by `ticks` precounter overflows, setting no flag and raising no event
        private void ProtimerAdvanceCounters(ulong ticks, ref ulong baseValue, ref ulong wrap)
        {
            var baseOverflows = 0UL;
            if(protimerBaseSource == Enumeration_P.PreCounterOverflow)
            {
                baseOverflows = ProtimerCount(ref baseValue, protimerBaseTop, ticks);
            }
            ProtimerCount(ref wrap, protimerWrapTop, ProtimerWrapInput(ticks, baseOverflows));
        }

        private ulong ProtimerWrapInput(ulong ticks, ulong baseOverflows)
        {
            switch(protimerWrapSource)
            {
            case Enumeration_Y.PreCounterOverflow:
                return ticks;
            case Enumeration_Y.BaseCounterOverflow:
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
                value += steps;
                return 0;
            }
            var period = top + 1;
            value = (steps - first) % period;
            return 1 + (steps - first) / period;
        }

        private static ulong ProtimerStepsToOverflow(ulong value, ulong top)
        {
            return value <= top ? top - value + 1 : 0x1_0000_0000UL - value;
        }

        // Increments until the counter next equals `target` (at least one step); ulong.MaxValue: never
        private static ulong ProtimerStepsTo(ulong value, ulong target, ulong top)
        {
            if(target > value && (value > top || target <= top))
            {
                return target - value;
            }
            return target <= top ? ProtimerStepsToOverflow(value, top) + target : ulong.MaxValue;
        }

        // One precounter overflow, with every flag and event it brings
        private void ProtimerTick()
        {
            var baseOverflow = false;
            var wrapOverflow = false;
            if(protimerBaseSource == Enumeration_P.PreCounterOverflow)
            {
                baseOverflow = ProtimerCount(ref protimerBase, protimerBaseTop, 1) != 0;
            }
            if(ProtimerWrapInput(1, baseOverflow ? 1UL : 0) != 0)
            {
                wrapOverflow = ProtimerCount(ref protimerWrap, protimerWrapTop, 1) != 0;
            }
            SetFlags(field_262, field_287);
            if(baseOverflow)
            {
                SetFlags(field_236, field_277);
            }
            if(wrapOverflow)
            {
                SetFlags(field_295, field_291);
            }
            for(var i = 0; i < PROTIMER_captureCompareChannel.Length; i++)
            {
                var channel = PROTIMER_captureCompareChannel[i];
                if(ProtimerCompareArmed(channel)
                    && (!channel.PreMatchEnable.Value || channel.PreValue.Value == 0)
                    && (!channel.BaseMatchEnable.Value || channel.BaseValue.Value == protimerBase)
                    && (!channel.WrapMatchEnable.Value || channel.WrapValue.Value == protimerWrap))
                {
                    SetFlags(channel.Flag, channel.SeqFlag);
                    ProtimerMatrixEvent(PROTIMER_Event.CaptureCompare0 + i);
                }
            }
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
            var source = (Enumeration_W)(ev - PROTIMER_Event.PreCounterOverflow + 1);
            for(var i = 0; i < PROTIMER_timeoutCounter.Length; i++)
            {
                var timeout = PROTIMER_timeoutCounter[i];
                if(!timeout.Running.Value)
                {
                    continue;
                }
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
            var timeout = PROTIMER_timeoutCounter[index];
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
                    ProtimerMatrixEvent(PROTIMER_Event.Timeout0Underflow + index);
                    if(timeout.Mode.Value == Enumeration_V.OneShot)
                    {
                        timeout.Running.Value = false;
                        return;
                    }
                    timeout.Count.Value = timeout.CountTop.Value;
                }
            }
            if(timeout.Count.Value == timeout.CountCompare.Value && timeout.PrescalerCount.Value == timeout.PrescalerCompare.Value)
            {
                SetFlags(timeout.MatchFlag, timeout.SeqMatchFlag);
                ProtimerMatrixEvent(PROTIMER_Event.Timeout0Match + index);
            }
        }

        private static bool ProtimerInputSelected(Enumeration_R input, PROTIMER_Event ev)
        {
            return (input == Enumeration_R.TxDone && ev == PROTIMER_Event.TxDone)
                || (input == Enumeration_R.RxDone && ev == PROTIMER_Event.RxDone)
                || (input == Enumeration_R.TxOrRxDone && ev == PROTIMER_Event.TxOrRxDone);
        }

        private static bool ProtimerCompareArmed(PROTIMER_CaptureCompareChannel channel)
        {
            return channel.Enable.Value && channel.Mode.Value == Enumeration_Q.Compare
                && (channel.PreMatchEnable.Value || channel.BaseMatchEnable.Value || channel.WrapMatchEnable.Value);
        }

        private void ProtimerMatrixEvent(PROTIMER_Event ev)
        {
            ProtimerTxMatrix(ev);
            ProtimerRxMatrix(ev);
        }

        private void ProtimerTxMatrix(PROTIMER_Event ev)
        {
            if(field_293.Value == ev)
            {
                protimerTxArmed = true;
            }
            if(protimerTxArmed && field_294.Value == ev)
            {
                protimerTxArmed = false;
                RAC_RequestTx();
            }
        }

        private void ProtimerRxMatrix(PROTIMER_Event ev)
        {
            var request = protimerRxRequest;
            if(field_275.Value == ev)
            {
                protimerRxArmed = true;
            }
            if(protimerRxArmed && field_276.Value == ev)
            {
                protimerRxArmed = false;
                request = true;
            }
            if(field_273.Value == ev)
            {
                protimerRxClearArmed = true;
            }
            if(protimerRxClearArmed && field_274.Value == ev)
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
            return field_293.Value == ev || field_294.Value == ev || field_273.Value == ev || field_274.Value == ev
                || field_275.Value == ev || field_276.Value == ev;
        }

        private bool ProtimerEventMatters(PROTIMER_Event ev, IFlagRegisterField flag, IFlagRegisterField seqFlag)
        {
            if(!flag.Value || !seqFlag.Value || ProtimerEventUsed(ev))
            {
                return true;
            }
            if(ev < PROTIMER_Event.PreCounterOverflow || ev > PROTIMER_Event.WrapCounterOverflow)
            {
                return false;
            }
            var source = (Enumeration_W)(ev - PROTIMER_Event.PreCounterOverflow + 1);
            foreach(var timeout in PROTIMER_timeoutCounter)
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
            protimerBaseSource = field_238.Value;
            protimerWrapSource = field_297.Value;
            protimerBaseTop = field_239.Value;
            protimerWrapTop = field_298.Value;
            protimerPeriod = (((UInt128)field_266.Value + 1) * 65536 + field_265.Value) * ProtimerNanosecondsPerSecond;
            protimerCounting = protimerRunning && field_264.Value == Enumeration_U.Clock;
            if(!protimerCounting)
            {
                return;
            }
            protimerPhase %= protimerPeriod;
            var ticks = ProtimerTicksToNextEvent();
            var limit = ulong.MaxValue;
            if(ticks != ulong.MaxValue)
            {
                protimerDueTicks = ticks;
                var nanoseconds = (ticks * protimerPeriod - protimerPhase + ProtimerRate - 1) / ProtimerRate;
                limit = (ulong)UInt128.Clamp(nanoseconds, 1, ulong.MaxValue);
            }
            protimerTimer.Value = 0;
            protimerTimer.Limit = limit;
            protimerTimer.Enabled = true;
        }

        // Precounter overflows until the next one that sets a clear flag or feeds a consumer (a lower bound is fine)
        private ulong ProtimerTicksToNextEvent()
        {
            var next = ulong.MaxValue;
            if(ProtimerEventMatters(PROTIMER_Event.PreCounterOverflow, field_262, field_287))
            {
                return 1;
            }
            if(ProtimerEventMatters(PROTIMER_Event.BaseCounterOverflow, field_236, field_277))
            {
                next = Math.Min(next, ProtimerTicksToBaseOverflows(1));
            }
            if(ProtimerEventMatters(PROTIMER_Event.WrapCounterOverflow, field_295, field_291))
            {
                next = Math.Min(next, ProtimerTicksToWrapOverflow());
            }
            foreach(var timeout in PROTIMER_timeoutCounter)
            {
                // each source event steps the count, so TOUTxCNT reads the current count and a write to it takes effect
                if(timeout.Running.Value && timeout.Synced.Value)
                {
                    next = Math.Min(next, ProtimerTicksToSourceEvent(timeout.Source.Value));
                }
            }
            for(var i = 0; i < PROTIMER_captureCompareChannel.Length; i++)
            {
                var channel = PROTIMER_captureCompareChannel[i];
                if(ProtimerCompareArmed(channel) && ProtimerEventMatters(PROTIMER_Event.CaptureCompare0 + i, channel.Flag, channel.SeqFlag))
                {
                    next = Math.Min(next, ProtimerTicksToCompare(channel));
                }
            }
            return next;
        }

        // Precounter overflows until the next event of a timeout counter's source
        private ulong ProtimerTicksToSourceEvent(Enumeration_W source)
        {
            switch(source)
            {
            case Enumeration_W.PreCounterOverflow:
                return 1;
            case Enumeration_W.BaseCounterOverflow:
                return ProtimerTicksToBaseOverflows(1);
            case Enumeration_W.WrapCounterOverflow:
                return ProtimerTicksToWrapOverflow();
            default:
                return ulong.MaxValue;
            }
        }

        private ulong ProtimerTicksToBaseOverflows(ulong count)
        {
            if(protimerBaseSource != Enumeration_P.PreCounterOverflow || count == ulong.MaxValue)
            {
                return ulong.MaxValue;
            }
            var ticks = ProtimerStepsToOverflow(protimerBase, protimerBaseTop) + (UInt128)(count - 1) * (protimerBaseTop + 1);
            return (ulong)UInt128.Min(ticks, ulong.MaxValue);
        }

        private ulong ProtimerTicksToWrapOverflow()
        {
            return ProtimerTicksToWrapSteps(ProtimerStepsToOverflow(protimerWrap, protimerWrapTop));
        }

        // Precounter overflows until the wrap counter has counted `steps` times
        private ulong ProtimerTicksToWrapSteps(ulong steps)
        {
            switch(protimerWrapSource)
            {
            case Enumeration_Y.PreCounterOverflow:
                return steps;
            case Enumeration_Y.BaseCounterOverflow:
                return ProtimerTicksToBaseOverflows(steps);
            default:
                return ulong.MaxValue;
            }
        }

        // Earliest tick at which every enabled comparison can hold: each one's own next hit, the latest of them
        private ulong ProtimerTicksToCompare(PROTIMER_CaptureCompareChannel channel)
        {
            var ticks = 1UL;
            if(channel.PreMatchEnable.Value && channel.PreValue.Value != 0)
            {
                return ulong.MaxValue;
            }
            if(channel.BaseMatchEnable.Value)
            {
                var target = channel.BaseValue.Value;
                var baseTicks = protimerBaseSource == Enumeration_P.PreCounterOverflow
                    ? ProtimerStepsTo(protimerBase, target, protimerBaseTop)
                    : (protimerBase == target ? 1 : ulong.MaxValue);
                ticks = Math.Max(ticks, baseTicks);
            }
            if(channel.WrapMatchEnable.Value)
            {
                var target = channel.WrapValue.Value;
                ulong wrapTicks;
                if(protimerWrapSource == Enumeration_Y.Disabled
                    || (protimerWrap == target && ProtimerTicksToWrapSteps(1) > 1))
                {
                    wrapTicks = protimerWrap == target ? 1 : ulong.MaxValue;
                }
                else
                {
                    var steps = ProtimerStepsTo(protimerWrap, target, protimerWrapTop);
                    wrapTicks = steps == ulong.MaxValue ? ulong.MaxValue : ProtimerTicksToWrapSteps(steps);
                }
                ticks = Math.Max(ticks, wrapTicks);
            }
            return ticks;
        }

        // Time inside a precounter period is kept exactly in units of 1/(65536 * 10^9) PROTIMER clock cycles
        private static UInt128 ProtimerRate => (UInt128)ProtimerClockFrequency * 65536;   // units per nanosecond
        private static UInt128 ProtimerCycle => (UInt128)65536 * ProtimerNanosecondsPerSecond;

        private LimitTimer protimerTimer;
        private bool protimerRunning;
        private bool protimerCounting;
        private UInt128 protimerPeriod = ProtimerCycle;   // one precounter period: INT + 1 + FRAC/65536 cycles
        private UInt128 protimerPhase;                    // part of the current period elapsed at the reference point
        private ulong protimerDueTicks = ulong.MaxValue;   // ticks from the reference point to the scheduled event
        private ulong protimerBase;
        private ulong protimerWrap;
        private ulong protimerBaseTop;
        private ulong protimerWrapTop;
        private Enumeration_P protimerBaseSource;
        private Enumeration_Y protimerWrapSource;
        private bool protimerTxArmed;
        private bool protimerRxArmed;
        private bool protimerRxClearArmed;
        private bool protimerRxRequest;
        private ushort protimerRandom;

        private const ulong ProtimerNanosecondsPerSecond = 1_000_000_000;
        private const ulong ProtimerClockFrequency = 38_400_000;

        private IFlagRegisterField field_236, field_237, field_243, field_245, field_246, field_248, field_249, field_250,
            field_251, field_253, field_254, field_255, field_257, field_258, field_259, field_260, field_261, field_262,
            field_263, field_270, field_271, field_272, field_277, field_278, field_279, field_280, field_281, field_282,
            field_283, field_284, field_285, field_286, field_287, field_288, field_289, field_290, field_291, field_292,
            field_295, field_296, field_299;
        private IValueRegisterField field_239, field_240, field_241, field_242, field_244, field_247, field_252, field_256,
            field_265, field_266, field_267, field_268, field_269, field_298;
        private IEnumRegisterField<Enumeration_P> field_238;
        private IEnumRegisterField<Enumeration_U> field_264;
        private IEnumRegisterField<Enumeration_Y> field_297;
        private IEnumRegisterField<PROTIMER_Event> field_273, field_274, field_275, field_276, field_293, field_294;
        private readonly IValueRegisterField[] field_235 = new IValueRegisterField[8];
        private readonly PROTIMER_TimeoutCounter[] PROTIMER_timeoutCounter =
        {
            new PROTIMER_TimeoutCounter(), new PROTIMER_TimeoutCounter(), new PROTIMER_TimeoutCounter()
        };
        private readonly PROTIMER_CaptureCompareChannel[] PROTIMER_captureCompareChannel =
        {
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(),
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(),
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(),
            new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel(), new PROTIMER_CaptureCompareChannel()
        };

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

        public enum Enumeration_R
        {
            Prs = 0,
            TxDone = 1,
            RxDone = 2,
            TxOrRxDone = 3,
        }

        private enum Enumeration_U
        {
            Disabled = 0,
            Clock = 1,
        }

        private enum Enumeration_P
        {
            Disabled = 0,
            PreCounterOverflow = 1,
        }

        private enum Enumeration_Y
        {
            Disabled = 0,
            PreCounterOverflow = 1,
            BaseCounterOverflow = 2,
        }

        private enum Enumeration_W
        {
            Disabled = 0,
            PreCounterOverflow = 1,
            BaseCounterOverflow = 2,
            WrapCounterOverflow = 3,
        }

        private enum Enumeration_V
        {
            Free = 0,
            OneShot = 1,
        }

        private enum Enumeration_Q
        {
            Compare = 0,
            Capture = 1,
        }

        private class PROTIMER_TimeoutCounter
        {
            public IEnumRegisterField<Enumeration_W> Source, SyncSource;
            public IEnumRegisterField<Enumeration_V> Mode;
            public IFlagRegisterField Running, Synced, UnderflowFlag, UnderflowInterruptEnable, MatchFlag, MatchInterruptEnable,
                SeqUnderflowFlag, SeqUnderflowInterruptEnable, SeqMatchFlag, SeqMatchInterruptEnable;
            public IValueRegisterField PrescalerCount, Count, PrescalerTop, CountTop, PrescalerCompare, CountCompare;
        }

        private class PROTIMER_CaptureCompareChannel
        {
            public IFlagRegisterField Enable, PreMatchEnable, BaseMatchEnable, WrapMatchEnable, CaptureValid, Flag, InterruptEnable,
                CaptureOverflowFlag, CaptureOverflowInterruptEnable, SeqFlag, SeqInterruptEnable, SeqCaptureOverflowFlag,
                SeqCaptureOverflowInterruptEnable;
            public IEnumRegisterField<Enumeration_Q> Mode;
            public IEnumRegisterField<Enumeration_R> InputSelect;
            public IValueRegisterField PreValue, BaseValue, WrapValue, Field_405, Field_404, Field_42, Field_41;
        }
    }
}
