using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private double MODEM_AirTimeMicroseconds(int frameBytes)
        {
            // preamble (TXBASES bases of BASEBITS + 1 bits) + sync word (SYNCBITS + 1 bits) + payload, at the fixed bit rate
            var bits = g_34_field_1.Value * (g_34_field_8.Value + 1) + (g_25_field_1.Value + 1) + 8UL * (ulong)frameBytes;
            return bits * 1_000_000.0 / MODEM_BitRate;
        }

        private void MODEM_OnStateChanged(bool rxState)
        {
            g_11_field_1.Value = rxState ? MODEM_DemodulatorState.FrameSearch : MODEM_DemodulatorState.Off;
        }

        private void MODEM_OnTxStart()
        {
            SetFlags(g_3_field_3, g_7_field_3);
            SetFlags(g_3_field_2, g_7_field_2);
            UpdateInterrupts();
        }

        private void MODEM_OnTxDone()
        {
            SetFlags(g_3_field_1, g_7_field_1);
            UpdateInterrupts();
        }

        private void MODEM_OnFrameReceived()
        {
            SetFlags(g_3_field_10, g_7_field_10);
            SetFlags(g_3_field_11, g_7_field_11);
            g_11_field_1.Value = MODEM_DemodulatorState.RxFrame;
            UpdateInterrupts();
        }

        private void RefreshCb2Cb3()
        {
            UpdateInterrupts();
        }

        private bool r_modsense_disable_256qam_masking()
        {
            return true;
        }

        private ulong r_cca_detected_dbm()
        {
            return 0;
        }

        private bool r_demod_ok()
        {
            return false;
        }

        // the AGC's last clear-channel decision: the channel was busy
        private bool r_cca_detected()
        {
            return agcCcaBusy.Value;
        }

        private IFlagRegisterField g_3_field_1, g_3_field_2, g_3_field_3, g_3_field_5, g_3_field_10, g_3_field_11,
            g_3_field_12, g_3_field_14, g_3_field_17, g_5_field_1, g_5_field_2, g_5_field_3, g_5_field_4, g_5_field_5,
            g_5_field_10, g_5_field_11, g_5_field_12, g_5_field_14, g_5_field_17, g_7_field_1, g_7_field_2, g_7_field_3,
            g_7_field_5, g_7_field_10, g_7_field_11, g_7_field_12, g_7_field_14, g_7_field_17, g_9_field_1, g_9_field_2,
            g_9_field_3, g_9_field_4, g_9_field_5, g_9_field_10, g_9_field_11, g_9_field_12, g_9_field_14, g_9_field_17,
            g_25_field_3, g_25_field_4, g_217_field_7, g_217_field_8, g_217_field_9, g_218_field_1, g_218_field_2,
            g_222_field_1, g_56_field_4;
        private IValueRegisterField g_24_field_7, g_24_field_8, g_25_field_1, g_31_field_1, g_34_field_1, g_34_field_8,
            g_213_field_1, g_214_field_1, g_215_field_1, g_216_field_1, g_11_field_3, g_56_field_1, g_56_field_2,
            g_56_field_3, g_56_field_6, g_57_field_1, g_57_field_2, g_57_field_3, g_57_field_4;
        private IEnumRegisterField<Enumeration_O> g_24_field_3;
        private IEnumRegisterField<Enumeration_M> g_24_field_4;
        private IEnumRegisterField<Enumeration_K> g_24_field_9;
        private IEnumRegisterField<MODEM_DemodulatorState> g_11_field_1;
        private IEnumRegisterField<Enumeration_N> g_56_field_7;

        private const double MODEM_BitRate = 250_000;

        private enum MODEM_DemodulatorState
        {
            Off = 0,
            TimingSearch = 1,
            PreambleSearch = 2,
            FrameSearch = 3,
            RxFrame = 4,
        }

        private enum Enumeration_O
        {
            Value0 = 0,
        }

        private enum Enumeration_M
        {
            Value0 = 0,
        }

        private enum Enumeration_K
        {
            Value0 = 0,
        }

        private enum Enumeration_N
        {
            Value0 = 0,
        }
    }
}
