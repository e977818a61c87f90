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
        public void ReceiveFrame(byte[] frame, IRadio sender)
        {
            if(racState != Enumeration_AB.RxSearch)
            {
                this.Log(LogLevel.Debug, "Frame of {0} bytes dropped: the receiver is not searching (state {1})", frame.Length, racState);
                return;
            }
            RAC_ChangeState(Enumeration_AB.RxFrame);
            MODEM_OnFrameReceived();
            FRC_StoreRxFrame(frame);
            AGC_OnFrameReceived();
            SetFlags(regC27Field5, regC42Field5);
            PROTIMER_OnRadioEvent(PROTIMER_Event.RxDone);
            PROTIMER_OnRadioEvent(PROTIMER_Event.TxOrRxDone);
            FRC_EndRxFrame();
            if(racState == Enumeration_AB.RxFrame)
            {
                if(RAC_RxEnabled)
                {
                    RAC_ChangeState(Enumeration_AB.Rx2Rx);
                    RAC_ChangeState(Enumeration_AB.RxSearch);
                }
                else
                {
                    RAC_ChangeState(Enumeration_AB.RxPowerDown);
                    RAC_ChangeState(Enumeration_AB.Off);
                }
            }
            UpdateInterrupts();
        }

        private void InitializeRac()
        {
            racTimer = new LimitTimer(machine.ClockSource, 1000000, this, "rac", 1, Direction.Ascending, false, WorkMode.OneShot, true, true);
            racTimer.LimitReached += RAC_OnTimer;
        }

        private void ResetRac()
        {
            RAC_Cancel();
            racTimer.Reset();
            racState = racPreviousState1 = racPreviousState2 = racPreviousState3 = Enumeration_AB.Off;
            txEnable = false;
            rxCal = false;
            racStart8CRequested = false;
            racStartC4Requested = false;
        }

        private void RAC_RequestTx()
        {
            if(field_306.Value || RAC_TxInProgress)
            {
                this.Log(LogLevel.Debug, "TX request ignored (force-disabled: {0}, state {1})", field_306.Value, racState);
                return;
            }
            RAC_Cancel();
            txEnable = true;
            RAC_ChangeState(Enumeration_AB.TxWarm);
            RAC_Schedule(RAC_WarmUpMicroseconds, RAC_StartTx);
        }

        private void RAC_UpdateRx()
        {
            if(field_306.Value || RAC_TxInProgress || racState == Enumeration_AB.RxFrame)
            {
                return;
            }
            if(RAC_RxEnabled)
            {
                if(racState == Enumeration_AB.Off)
                {
                    RAC_ChangeState(Enumeration_AB.RxWarm);
                    RAC_Schedule(RAC_WarmUpMicroseconds, () => RAC_ChangeState(Enumeration_AB.RxSearch));
                }
            }
            else if(RAC_IsRxState(racState))
            {
                RAC_LeaveRx();
            }
        }

        private void RAC_StartTx()
        {
            RAC_ChangeState(Enumeration_AB.Tx);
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

        private void RAC_FinishTx(bool sent)
        {
            if(sent)
            {
                SetFlags(regC27Field1, regC42Field1);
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

        private void RAC_EndTx()
        {
            RAC_Cancel();
            txEnable = false;
            RAC_ChangeState(Enumeration_AB.TxPowerDown);
            RAC_ChangeState(RAC_RxEnabled ? Enumeration_AB.RxSearch : Enumeration_AB.Off);
        }

        private void RAC_LeaveRx()
        {
            RAC_Cancel();
            RAC_ChangeState(Enumeration_AB.RxPowerDown);
            RAC_ChangeState(Enumeration_AB.Off);
        }

        // Cancels pending actions and TX, then moves to `state` unless already there
        private void RAC_ForceState(Enumeration_AB state)
        {
            RAC_Cancel();
            txEnable = false;
            if(racState != state)
            {
                RAC_ChangeState(state);
            }
        }

        private void RAC_ChangeState(Enumeration_AB state)
        {
            racPreviousState3 = racPreviousState2;
            racPreviousState2 = racPreviousState1;
            racPreviousState1 = racState;
            racState = state;
            SetFlags(field_312, field_320);
            FRC_OnRacStateChanged(state);
            MODEM_OnStateChanged(RAC_IsRxState(state));
            UpdateInterrupts();
        }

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
            var action = racPendingAction;
            racPendingAction = null;
            action?.Invoke();
        }

        private void RAC_ApplyForceDisable()
        {
            if(field_306.Value)
            {
                RAC_ForceState(Enumeration_AB.Off);
            }
            else
            {
                RAC_UpdateRx();
            }
        }

        private static bool RAC_IsRxState(Enumeration_AB state)
        {
            return state >= Enumeration_AB.RxWarm && state <= Enumeration_AB.Rx2Tx;
        }

        private static bool RAC_IsTxState(Enumeration_AB state)
        {
            return state >= Enumeration_AB.TxWarm && state <= Enumeration_AB.Tx2Tx;
        }

        private bool RAC_TxInProgress => racState == Enumeration_AB.TxWarm || racState == Enumeration_AB.Tx;

        private bool RAC_RxEnabled => field_365.Value != 0 || rxCal || protimerRxRequest;

        // RXENSRCEN written
        private void dzk(uint oldValue, uint newValue)
        {
            RAC_UpdateRx();
        }

        private ulong dzl(ulong value)
        {
            return field_365.Value;
        }

        private Enumeration_AB dzm(Enumeration_AB value)
        {
            return racState;
        }

        private bool dzn(bool value)
        {
            return txEnable;
        }

        private bool dzo(bool value)
        {
            return RAC_RxEnabled;
        }

        private ulong dzp(ulong value)
        {
            return txEnable ? 1UL : 0UL;
        }

        private Enumeration_AB dzq(Enumeration_AB value)
        {
            return racPreviousState1;
        }

        private Enumeration_AB dzr(Enumeration_AB value)
        {
            return racPreviousState2;
        }

        private Enumeration_AB dzs(Enumeration_AB value)
        {
            return racPreviousState3;
        }

        private Enumeration_AB dzt(Enumeration_AB value)
        {
            return racState;
        }

        // FORCEDISABLE written
        private void dzu(bool oldValue, bool newValue)
        {
            RAC_ApplyForceDisable();
        }

        private void dzv(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                this.Log(LogLevel.Debug, "RAC CTRL bit 26 written");
            }
        }

        // CTRL changed
        private void dzw(uint oldValue, uint newValue)
        {
            RAC_ApplyForceDisable();
        }

        // TXEN
        private void dzx(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                RAC_RequestTx();
            }
        }

        // FORCETX
        private void dzy(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                RAC_RequestTx();
            }
        }

        // CLEARTXEN
        private void dzz(bool oldValue, bool newValue)
        {
            if(!newValue)
            {
                return;
            }
            txEnable = false;
            if(racState == Enumeration_AB.TxWarm)
            {
                RAC_Cancel();
                RAC_ChangeState(RAC_RxEnabled ? Enumeration_AB.RxSearch : Enumeration_AB.Off);
            }
        }

        // TXDIS
        private void eaa(bool oldValue, bool newValue)
        {
            if(newValue && RAC_TxInProgress)
            {
                RAC_EndTx();
            }
        }

        // RXCAL
        private void eab(bool oldValue, bool newValue)
        {
            if(newValue)
            {
                rxCal = true;
                RAC_UpdateRx();
            }
        }

        // RXDIS
        private void eac(bool oldValue, bool newValue)
        {
            if(!newValue)
            {
                return;
            }
            rxCal = false;
            protimerRxRequest = false;
            if(RAC_IsRxState(racState))
            {
                RAC_LeaveRx();
            }
        }

        // FORCESTATE written
        private void ead(Enumeration_AB oldValue, Enumeration_AB newValue)
        {
            field_307.Value = true;
            switch(newValue)
            {
                case Enumeration_AB.RxWarm:
                case Enumeration_AB.RxSearch:
                case Enumeration_AB.RxFrame:
                case Enumeration_AB.RxPowerDown:
                case Enumeration_AB.Rx2Rx:
                case Enumeration_AB.RxOverflow:
                    RAC_ForceState(Enumeration_AB.RxSearch);
                    break;
                case Enumeration_AB.TxWarm:
                case Enumeration_AB.Tx:
                    RAC_RequestTx();
                    break;
                default:
                    RAC_ForceState(newValue);
                    break;
            }
            field_307.Value = false;
        }

        private void eae(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void eaf(bool oldValue, bool newValue)
        {
            racStart8CRequested |= newValue;
        }

        // done once the start bit has been written 1
        private bool eag(bool value)
        {
            return racStart8CRequested;
        }

        private void eah(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void eai(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void eaj(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eak(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eal(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eam(bool oldValue, bool newValue) => UpdateInterrupts();
        private void ean(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eao(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eap(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eaq(bool oldValue, bool newValue) => UpdateInterrupts();

        private void ear(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void eas(uint oldValue, uint newValue)
        {
            UpdateInterrupts();
        }

        private void eat(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eau(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eav(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eaw(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eax(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eay(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eaz(bool oldValue, bool newValue) => UpdateInterrupts();
        private void eba(bool oldValue, bool newValue) => UpdateInterrupts();

        private void ebb(ulong oldValue, ulong newValue)
        {
        }

        private void ebc(bool oldValue, bool newValue)
        {
        }

        private bool ebd(bool value)
        {
            return value;
        }

        private void ebe(bool oldValue, bool newValue)
        {
            racStartC4Requested |= newValue;
        }

        // done once the start bit has been written 1
        private bool ebf(bool value)
        {
            return racStartC4Requested;
        }

        private const double RAC_WarmUpMicroseconds = 100;

        private IFlagRegisterField field_305, field_306, field_307, field_311, field_312, field_313, field_316, field_317,
            field_318, field_319, field_320, field_321, field_322, field_323, field_324, field_325, field_326, field_327,
            field_328, field_329, field_330, field_331, field_332, field_333, field_334, field_335, field_336, field_337,
            field_338, field_339, field_340, field_341, field_342, field_343, field_344, field_345, field_346, field_347,
            field_348, field_349, field_350, field_351, field_352, field_353, field_354, field_355, field_356, field_357,
            field_358, field_359, field_361, field_362, field_363, field_366, field_367, field_370, field_372;
        private IValueRegisterField field_309, field_310, field_364, field_365;
        private IEnumRegisterField<Enumeration_AB> field_308;
        private IEnumRegisterField<Enumeration_Z> field_314;
        private IEnumRegisterField<Enumeration_AD> field_371;
        private IEnumRegisterField<Enumeration_AA> field_368;
        private IEnumRegisterField<Enumeration_AC> field_369;
        private readonly IValueRegisterField[] field_315 = new IValueRegisterField[8];
        private readonly IValueRegisterField[] field_360 = new IValueRegisterField[4];

        private bool rxCal;
        private bool txEnable;
        private bool racStart8CRequested, racStartC4Requested;
        private Enumeration_AB racState, racPreviousState1, racPreviousState2, racPreviousState3;
        private LimitTimer racTimer;
        private Action racPendingAction;

        public enum Enumeration_AB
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
