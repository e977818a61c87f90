/*
 * Keeps the synthesizer's started/stopped state and the IF enable field. A calibration finishes as
 * soon as it is started, raising its done flag in both the interrupt and sequencer flag sets and
 * re-evaluating interrupts immediately.
 */
using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private void SYNTH_Start()
        {
            synthState = SYNTH_State.Started;
        }

        private void SYNTH_Stop()
        {
            synthState = SYNTH_State.Stopped;
        }

        private void SYNTH_EnableIf()
        {
            // This writes the register field itself, so software reads of it see the change.
            synthIfEnabled.Value = true;
        }

        private void SYNTH_DisableIf()
        {
            synthIfEnabled.Value = false;
        }

        private void SYNTH_CalibrationStart()
        {
            // calibration completes at once: IF and SEQIF b2
            SetFlags(synthCalibrationDoneFlag, synthCalibrationDoneSeqFlag);
            UpdateInterrupts();
        }

        private IFlagRegisterField field_377, field_378, synthIfEnabled, synthCalibrationDoneFlag,
            synthCalibrationDoneEnable, field_385, field_386, synthCalibrationDoneSeqFlag,
            synthCalibrationDoneSeqEnable;
        private IValueRegisterField field_379, field_380;
        private IEnumRegisterField<Enumeration_AE> field_382;
        /// <summary>
        /// Set only by SYNTH_Start and SYNTH_Stop; it starts as Stopped, the enum's zero value.
        /// </summary>
        private SYNTH_State synthState;

        public enum Enumeration_AE
        {
            EnumerationAEValue1 = 1,
        }

        // synthesizer stopped / started
        public enum SYNTH_State
        {
            Stopped = 0,
            Started = 1,
        }
    }
}
