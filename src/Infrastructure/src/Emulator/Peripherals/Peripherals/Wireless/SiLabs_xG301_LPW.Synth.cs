using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private void SYNTH_Start()
        {
            SYNTH_state = Enumeration_AF.EnumerationAFValue1;
        }

        private void SYNTH_Stop()
        {
            SYNTH_state = Enumeration_AF.EnumerationAFValue0;
        }

        private void SYNTH_EnableIf()
        {
            field_381.Value = true;
        }

        private void SYNTH_DisableIf()
        {
            field_381.Value = false;
        }

        private void SYNTH_CalibrationStart()
        {
            // calibration completes at once: IF and SEQIF b2
            SetFlags(field_383, field_387);
            UpdateInterrupts();
        }

        private IFlagRegisterField field_377, field_378, field_381, field_383, field_384, field_385, field_386, field_387, field_388;
        private IValueRegisterField field_379, field_380;
        private IEnumRegisterField<Enumeration_AE> field_382;
        private Enumeration_AF SYNTH_state;

        public enum Enumeration_AE
        {
            EnumerationAEValue1 = 1,
        }

        // synthesizer stopped / started
        public enum Enumeration_AF
        {
            EnumerationAFValue0 = 0,
            EnumerationAFValue1 = 1,
        }
    }
}
