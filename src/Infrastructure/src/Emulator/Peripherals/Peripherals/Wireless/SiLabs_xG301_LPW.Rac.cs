/*
 * Models the radio controller's state machine. Register callbacks and incoming frames move
 * racState through warm-up, search, frame, transmit and power-down states, and every move goes
 * through RAC_ChangeState, which keeps a three-deep history, raises the state-change flags and
 * notifies the FRC and MODEM parts. Timed steps, the 100 µs warm-up and the frame air time, share
 * one one-shot timer that holds a single pending action, so scheduling a step replaces whatever
 * was pending and RAC_Cancel drops it. InitializeRac must run before ResetRac or any scheduling,
 * because those use racTimer.
 */
using System;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Time;

namespace Pelvito.Renode.Peripherals.Wireless
{
    // RAC (radio controller): the radio state machine, TX/RX sequencing and IRadio.ReceiveFrame
    public partial class SiLabs_xG301_LPW
    {
        /// <summary>
        /// Accepts a frame only while the receiver is in RxSearch and passes it through the MODEM,
        /// FRC, AGC and PROTIMER hooks in that order, with the done flags set before the PROTIMER
        /// events fire.
        /// </summary>
        public void ReceiveFrame(byte[] frame, IRadio sender)
        {
            if(racState != RAC_State.RxSearch)
            {
                this.Log(LogLevel.Debug, "Frame of {0} bytes dropped: the receiver is not searching (state {1})", frame.Length, racState);
                return;
            }
            // RAC_UpdateRx returns early while the state is RxFrame, so RX enable changes made
            // during the hooks below do not move the state; the decision after FRC_EndRxFrame
            // reads RAC_RxEnabled instead.
            RAC_ChangeState(RAC_State.RxFrame);
            MODEM_OnFrameReceived();
            FRC_StoreRxFrame(frame);
            AGC_OnFrameReceived();
            SetFlags(frcRxDoneFlag, frcSeqRxDoneFlag);
            PROTIMER_OnRadioEvent(PROTIMER_Event.RxDone);
            PROTIMER_OnRadioEvent(PROTIMER_Event.TxOrRxDone);
            FRC_EndRxFrame();
            // A hook or PROTIMER event may already have moved the state, for example through a TX
            // request or RXDIS, and then that state is kept. Otherwise the history after a frame
            // with RX still enabled reads RxSearch, Rx2Rx, RxFrame.
            if(racState == RAC_State.RxFrame)
            {
                if(RAC_RxEnabled)
                {
                    RAC_ChangeState(RAC_State.Rx2Rx);
                    RAC_ChangeState(RAC_State.RxSearch);
                }
                else
                {
                    RAC_ChangeState(RAC_State.RxPowerDown);
                    RAC_ChangeState(RAC_State.Off);
                }
            }
            UpdateInterrupts();
        }

        private void InitializeRac()
        {
            // The timer counts at 1 MHz, so one tick is one microsecond and RAC_Schedule can put
            // microseconds straight into Limit; it starts disabled and is one-shot, so each
            // schedule fires once.
            racTimer = new LimitTimer(machine.ClockSource, 1000000, this, "rac", 1, Direction.Ascending, false, WorkMode.OneShot, true, true);
            racTimer.LimitReached += RAC_OnTimer;
        }

        private void ResetRac()
        {
            // Cancelling first keeps an action scheduled before the reset from firing afterwards.
            RAC_Cancel();
            racTimer.Reset();
            // This is set directly rather than through RAC_ChangeState, so a reset raises no
            // state-change flag and sends no FRC or MODEM notification.
            racState = racPreviousState1 = racPreviousState2 = racPreviousState3 = RAC_State.Off;
            txEnable = false;
            rxCal = false;
            racStart8CRequested = false;
            racStartC4Requested = false;
        }

        /// <summary>
        /// A request is refused while force-disabled or already in TxWarm or Tx. TxPowerDown does
        /// not count as in progress. Otherwise any pending RX warm-up is dropped and TX starts
        /// after the warm-up.
        /// </summary>
        private void RAC_RequestTx()
        {
            if(racForceDisable.Value || RAC_TxInProgress)
            {
                this.Log(LogLevel.Debug, "TX request ignored (force-disabled: {0}, state {1})", racForceDisable.Value, racState);
                return;
            }
            RAC_Cancel();
            txEnable = true;
            RAC_ChangeState(RAC_State.TxWarm);
            RAC_Schedule(RAC_WarmUpMicroseconds, RAC_StartTx);
        }

        /// <summary>
        /// Re-evaluates RX after an enable source changes. Nothing happens while force-disabled,
        /// transmitting or mid-frame.
        /// </summary>
        private void RAC_UpdateRx()
        {
            if(racForceDisable.Value || RAC_TxInProgress || racState == RAC_State.RxFrame)
            {
                return;
            }
            if(RAC_RxEnabled)
            {
                // Warm-up starts only from Off. With RX enabled in any other non-RX state, such as
                // Shutdown or PowerOn, this call does nothing.
                if(racState == RAC_State.Off)
                {
                    RAC_ChangeState(RAC_State.RxWarm);
                    RAC_Schedule(RAC_WarmUpMicroseconds, () => RAC_ChangeState(RAC_State.RxSearch));
                }
            }
            else if(RAC_IsRxState(racState))
            {
                RAC_LeaveRx();
            }
        }

        /// <summary>
        /// The frame goes out through FrameSent as soon as Tx is entered; the state stays Tx for
        /// the computed air time. A null frame ends TX at once without done flags.
        /// </summary>
        private void RAC_StartTx()
        {
            RAC_ChangeState(RAC_State.Tx);
            var frame = FRC_AssembleTxFrame();
            if(frame == null)
            {
                RAC_FinishTx(false);
                return;
            }
            MODEM_OnTxStart();
            FrameSent?.Invoke(this, frame);
            RAC_Schedule(MODEM_AirTimeMicroseconds(frame.Length), () => RAC_FinishTx(true));
        }

        /// <summary>
        /// The done flags are set before leaving Tx. The PROTIMER events fire only afterwards, once
        /// the state is RxSearch or Off, so a TX request made from those handlers is not refused by
        /// RAC_TxInProgress.
        /// </summary>
        private void RAC_FinishTx(bool sent)
        {
            if(sent)
            {
                SetFlags(frcTxDoneFlag, frcSeqTxDoneFlag);
                SetFlags(regC27Field2, regC42Field2);
                MODEM_OnTxDone();
            }
            RAC_EndTx();
            if(sent)
            {
                PROTIMER_OnRadioEvent(PROTIMER_Event.TxDone);
                PROTIMER_OnRadioEvent(PROTIMER_Event.TxOrRxDone);
            }
            UpdateInterrupts();
        }

        /// <summary>
        /// Passing through TxPowerDown records it in the state history. RX then resumes straight in
        /// RxSearch with no warm-up.
        /// </summary>
        private void RAC_EndTx()
        {
            RAC_Cancel();
            txEnable = false;
            RAC_ChangeState(RAC_State.TxPowerDown);
            RAC_ChangeState(RAC_RxEnabled ? RAC_State.RxSearch : RAC_State.Off);
        }

        private void RAC_LeaveRx()
        {
            RAC_Cancel();
            RAC_ChangeState(RAC_State.RxPowerDown);
            RAC_ChangeState(RAC_State.Off);
        }

        // Cancels pending actions and TX, then moves to `state` unless already there
        private void RAC_ForceState(RAC_State state)
        {
            RAC_Cancel();
            txEnable = false;
            if(racState != state)
            {
                RAC_ChangeState(state);
            }
        }

        /// <summary>
        /// The history shifts on every call, even when the state is unchanged. For example, Off to
        /// RxWarm to RxSearch leaves previous1 at RxWarm and previous2 at Off.
        /// </summary>
        private void RAC_ChangeState(RAC_State state)
        {
            racPreviousState3 = racPreviousState2;
            racPreviousState2 = racPreviousState1;
            racPreviousState1 = racState;
            racState = state;
            SetFlags(racStateChangedFlag, racStateChangedSeqFlag);
            FRC_OnRacStateChanged(state);
            MODEM_OnStateChanged(RAC_IsRxState(state));
            UpdateInterrupts();
        }

        /// <summary>
        /// Only one action can be pending, so this replaces any earlier one. The limit is rounded
        /// up with a floor of one tick: 100 gives 100, 37.4 gives 38, and 0.2 gives 1.
        /// </summary>
        private void RAC_Schedule(double microseconds, Action action)
        {
            racTimer.Enabled = false;
            racTimer.Value = 0;
            racTimer.Limit = (ulong)Math.Max(1, Math.Ceiling(microseconds));
            racPendingAction = action;
            racTimer.Enabled = true;
        }

        private void RAC_Cancel()
        {
            racTimer.Enabled = false;
            racPendingAction = null;
        }

        private void RAC_OnTimer()
        {
            // The pending action is cleared before it runs, so an action that schedules the next
            // step, as RAC_StartTx schedules RAC_FinishTx, keeps that new action.
            var action = racPendingAction;
            racPendingAction = null;
            action?.Invoke();
        }

        private void RAC_ApplyForceDisable()
        {
            if(racForceDisable.Value)
            {
                RAC_ForceState(RAC_State.Off);
            }
            else
            {
                // Clearing force-disable lets RX warm up again if any enable source is still
                // active.
                RAC_UpdateRx();
            }
        }

        /// <summary>
        /// This relies on the enum order: values 1 to 7, RxWarm through Rx2Tx.
        /// </summary>
        private static bool RAC_IsRxState(RAC_State state)
        {
            return state >= RAC_State.RxWarm && state <= RAC_State.Rx2Tx;
        }

        /// <summary>
        /// Values 8 to 12, TxWarm through Tx2Tx.
        /// </summary>
        private static bool RAC_IsTxState(RAC_State state)
        {
            return state >= RAC_State.TxWarm && state <= RAC_State.Tx2Tx;
        }

        private bool RAC_TxInProgress => racState == RAC_State.TxWarm || racState == RAC_State.Tx;

        /// <summary>
        /// RX counts as enabled when any one of the three sources is set. rxCal and
        /// protimerRxRequest stay set until RXDIS clears them.
        /// </summary>
        private bool RAC_RxEnabled => racRxEnableSource.Value != 0 || rxCal || protimerRxRequest;

        // RXENSRCEN written
        private void RAC_OnRxEnableSourceWritten(uint oldValue, uint newValue)
        {
            RAC_UpdateRx();
        }

        /// <summary>
        /// The getters below ignore the stored field value and report the live model state, so
        /// reads always reflect racState and the flags.
        /// </summary>
        private ulong RAC_GetRxEnableSource(ulong value)
        {
            return racRxEnableSource.Value;
        }

        private RAC_State RAC_GetState(RAC_State value)
        {
            return racState;
        }

        private bool RAC_GetTxEnabled(bool value)
        {
            return txEnable;
        }

        private bool RAC_GetRxEnabled(bool value)
        {
            return RAC_RxEnabled;
        }

        /// <summary>
        /// Reads 1 while a TX is enabled and 0 otherwise; no other value is reported.
        /// </summary>
        private ulong RAC_GetTxEnableSource(ulong value)
        {
            return txEnable ? 1UL : 0UL;
        }

        private RAC_State RAC_GetPreviousState1(RAC_State value)
        {
            return racPreviousState1;
        }

        private RAC_State RAC_GetPreviousState2(RAC_State value)
        {
            return racPreviousState2;
        }

        private RAC_State RAC_GetPreviousState3(RAC_State value)
        {
            return racPreviousState3;
        }

        private RAC_State RAC_GetCurrentState(RAC_State value)
        {
            return racState;
        }

        // FORCEDISABLE written
        private void RAC_OnForceDisableWritten(bool oldValue, bool newValue)
        {
            RAC_ApplyForceDisable();
        }

        private void RAC_LogCtrlBit26Written(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                this.Log(LogLevel.Debug, "RAC CTRL bit 26 written");
            }
        }

        // CTRL changed
        private void RAC_OnCtrlChanged(uint oldValue, uint newValue)
        {
            RAC_ApplyForceDisable();
        }

        // TXEN
        private void RAC_OnTxEnableCommand(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                RAC_RequestTx();
            }
        }

        // FORCETX
        private void RAC_OnForceTxCommand(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                RAC_RequestTx();
            }
        }

        // CLEARTXEN
        private void RAC_OnClearTxEnableCommand(bool oldValue, bool newValue)
        {
            // Only a rising write acts.
            if(!newValue)
            {
                return;
            }
            txEnable = false;
            // Only TxWarm is aborted, going straight to RxSearch or Off without TxPowerDown. In Tx
            // the frame is already sent, and the transmission still finishes with its done flags.
            if(racState == RAC_State.TxWarm)
            {
                RAC_Cancel();
                RAC_ChangeState(RAC_RxEnabled ? RAC_State.RxSearch : RAC_State.Off);
            }
        }

        // TXDIS
        private void RAC_OnTxDisableCommand(bool oldValue, bool newValue)
        {
            // Ending TX this way sets no done flags and fires no PROTIMER events, even if the
            // frame already went out in Tx.
            if(newValue && RAC_TxInProgress)
            {
                RAC_EndTx();
            }
        }

        // RXCAL
        private void RAC_OnRxCalibrationCommand(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                rxCal = true;
                RAC_UpdateRx();
            }
        }

        // RXDIS
        private void RAC_OnRxDisableCommand(bool oldValue, bool newValue)
        {
            if(!newValue)
            {
                return;
            }
            // RXENSRCEN is left as written, so RAC_RxEnabled can still be true after the state
            // drops to Off.
            rxCal = false;
            protimerRxRequest = false;
            if(RAC_IsRxState(racState))
            {
                RAC_LeaveRx();
            }
        }

        // FORCESTATE written
        private void RAC_OnForceStateWritten(RAC_State oldValue, RAC_State newValue)
        {
            // The active flag is set only while the write is being handled, so it reads true only
            // from callbacks running inside this switch.
            racForceStateActive.Value = true;
            switch(newValue)
            {
                case RAC_State.RxWarm:
                case RAC_State.RxSearch:
                case RAC_State.RxFrame:
                case RAC_State.RxPowerDown:
                case RAC_State.Rx2Rx:
                case RAC_State.RxOverflow:
                    // Every RX-phase state, except Rx2Tx, is forced as RxSearch with no warm-up.
                    // RAC_ForceState does not check force-disable.
                    RAC_ForceState(RAC_State.RxSearch);
                    break;
                case RAC_State.TxWarm:
                case RAC_State.Tx:
                    // TX states go through the normal request path, so they are still refused
                    // while force-disabled or already transmitting.
                    RAC_RequestTx();
                    break;
                default:
                    // Off, Rx2Tx, TxPowerDown, Tx2Rx, Tx2Tx, Shutdown and PowerOn are entered
                    // directly, which also cancels any pending action and clears txEnable.
                    RAC_ForceState(newValue);
                    break;
            }
            racForceStateActive.Value = false;
        }

        private void RAC_OnForceStateChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void RAC_OnStart8CWritten(bool oldValue, bool newValue)
        {
            // The request is sticky: a write of 0 cannot clear it, and only ResetRac does.
            racStart8CRequested |= newValue;
        }

        // done once the start bit has been written 1
        private bool RAC_GetDone8C(bool value)
        {
            return racStart8CRequested;
        }

        private void RAC_OnInterruptFlagsChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void RAC_OnInterruptEnablesChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void RAC_OnSeqFlagBit16Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeqFlagBit17Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeqFlagBit18Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeqFlagBit19Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeqFlagBit20Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeqFlagBit21Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeqFlagBit23Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeqFlagBit24Changed(bool oldValue, bool newValue) => UpdateInterrupts();

        private void RAC_OnSeqInterruptFlagsChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void RAC_OnSeqInterruptEnablesChanged(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void RAC_OnSeq2FlagBit16Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeq2FlagBit17Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeq2FlagBit18Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeq2FlagBit19Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeq2FlagBit20Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeq2FlagBit21Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeq2FlagBit23Changed(bool oldValue, bool newValue) => UpdateInterrupts();
        private void RAC_OnSeq2FlagBit24Changed(bool oldValue, bool newValue) => UpdateInterrupts();

        /// <summary>
        /// The write callbacks here do nothing, and RAC_KeepFlagValue returns the stored value
        /// unchanged.
        /// </summary>
        private void RAC_IgnoreValueWrite(ulong oldValue, ulong newValue)
        {
        }

        private void RAC_IgnoreFlagWrite(bool oldValue, bool newValue)
        {
        }

        private bool RAC_KeepFlagValue(bool value)
        {
            return value;
        }

        private void RAC_OnStartC4Written(bool oldValue, bool newValue)
        {
            // Same sticky OR as the 8C start bit.
            racStartC4Requested |= newValue;
        }

        // done once the start bit has been written 1
        private bool RAC_GetDoneC4(bool value)
        {
            return racStartC4Requested;
        }

        /// <summary>
        /// That is 100 ticks of the 1 MHz racTimer, and the same warm-up applies to both RX and TX.
        /// </summary>
        private const double RAC_WarmUpMicroseconds = 100;

        private IFlagRegisterField field_305, racForceDisable, racForceStateActive, field_311, racStateChangedFlag,
            racStateChangedEnable, field_316, field_317, field_318, field_319, racStateChangedSeqFlag,
            racStateChangedSeqEnable, field_322, field_323, field_324, field_325, field_326, field_327, field_328,
            field_329, field_330, field_331, field_332, field_333, field_334, field_335, field_336, field_337,
            field_338, field_339, field_340, field_341, field_342, field_343, field_344, field_345, field_346,
            field_347, field_348, field_349, field_350, field_351, field_352, field_353, field_354, field_355,
            field_356, field_357, field_358, field_359, field_361, field_362, field_363, field_366, field_367,
            field_370, field_372;
        private IValueRegisterField field_309, field_310, field_364, racRxEnableSource;
        private IEnumRegisterField<RAC_State> racForceState;
        private IEnumRegisterField<Enumeration_Z> field_314;
        private IEnumRegisterField<Enumeration_AD> field_371;
        private IEnumRegisterField<Enumeration_AA> field_368;
        private IEnumRegisterField<Enumeration_AC> field_369;
        private readonly IValueRegisterField[] field_315 = new IValueRegisterField[8];
        private readonly IValueRegisterField[] field_360 = new IValueRegisterField[4];

        private bool rxCal;
        private bool txEnable;
        private bool racStart8CRequested, racStartC4Requested;
        /// <summary>
        /// racPreviousState1 holds the most recent earlier state and racPreviousState3 the oldest;
        /// RAC_ChangeState keeps them.
        /// </summary>
        private RAC_State racState, racPreviousState1, racPreviousState2, racPreviousState3;
        private LimitTimer racTimer;
        /// <summary>
        /// This is the action the next timer expiry will run, or null when nothing is scheduled.
        /// </summary>
        private Action racPendingAction;

        /// <summary>
        /// The numeric order is relied on by RAC_IsRxState and RAC_IsTxState.
        /// </summary>
        public enum RAC_State
        {
            Off = 0,
            RxWarm = 1,
            RxSearch = 2,
            RxFrame = 3,
            RxPowerDown = 4,
            Rx2Rx = 5,
            RxOverflow = 6,
            Rx2Tx = 7,
            TxWarm = 8,
            Tx = 9,
            TxPowerDown = 10,
            Tx2Rx = 11,
            Tx2Tx = 12,
            Shutdown = 13,
            PowerOn = 14
        }

        private enum Enumeration_Z
        {
            Value0 = 0
        }

        private enum Enumeration_AA
        {
            Value0 = 0
        }

        private enum Enumeration_AC
        {
            Value0 = 0
        }

        private enum Enumeration_AD
        {
            Value0 = 0
        }
    }
}
