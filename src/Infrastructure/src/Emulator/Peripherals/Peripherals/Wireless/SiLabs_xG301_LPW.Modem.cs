/*
 * Modem part of the radio. It estimates a frame's air time from the preamble, sync word and
 * payload bit counts at a fixed 250 kbit/s. It keeps the demodulator state field in step with the
 * radio's RX state: frame search while receiving, off otherwise, and frame received once a frame
 * arrives. TX start, TX done and frame reception each set flag pairs in both interrupt flag sets
 * and refresh the IRQ lines. The CCA result comes from the AGC's last busy decision. Several
 * queries return fixed values.
 */
using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private double MODEM_AirTimeMicroseconds(int frameBytes)
        {
            // preamble (TXBASES bases of BASEBITS + 1 bits) + sync word (SYNCBITS + 1 bits) + payload, at the fixed bit rate
            var bits = modemPreambleBases.Value * (modemPreambleBaseBits.Value + 1) + (modemSyncWordBits.Value + 1) + 8UL * (ulong)frameBytes;
            // Example: 8 preamble bases of 3 + 1 bits (32 bits), a 32-bit sync word and 10 bytes
            // (80 bits) give 144 bits, and 144 * 1e6 / 250000 = 576 µs.
            return bits * 1_000_000.0 / MODEM_BitRate;
        }

        private void MODEM_OnStateChanged(bool rxState)
        {
            // Only two states are set from here: frame search in RX, off otherwise.
            modemDemodulatorState.Value = rxState ? MODEM_DemodulatorState.FrameSearch : MODEM_DemodulatorState.Off;
        }

        private void MODEM_OnTxStart()
        {
            // Sets two flag pairs, then refreshes the lines once.
            SetFlags(g_3_field_3, g_7_field_3);
            SetFlags(g_3_field_2, g_7_field_2);
            UpdateInterrupts();
        }

        private void MODEM_OnTxDone()
        {
            // Sets TX done in both the interrupt and sequencer flag sets.
            SetFlags(modemTxDoneFlag, modemSeqTxDoneFlag);
            UpdateInterrupts();
        }

        private void MODEM_OnFrameReceived()
        {
            SetFlags(g_3_field_10, g_7_field_10);
            SetFlags(g_3_field_11, g_7_field_11);
            // RxFrame holds until the next state change or cleanup moves it back to frame search
            // or off.
            modemDemodulatorState.Value = MODEM_DemodulatorState.RxFrame;
            UpdateInterrupts();
        }

        private void MODEM_UpdateInterrupts()
        {
            UpdateInterrupts();
        }

        private bool MODEM_ModsenseDisable256QamMasking()
        {
            return true;
        }

        private ulong MODEM_CcaDetectedDbm()
        {
            return 0;
        }

        private bool MODEM_DemodOk()
        {
            return false;
        }

        // the AGC's last clear-channel decision: the channel was busy
        private bool MODEM_CcaDetected()
        {
            return agcCcaBusy.Value;
        }

        private IFlagRegisterField modemTxDoneFlag, g_3_field_2, g_3_field_3, g_3_field_5, g_3_field_10, g_3_field_11,
            g_3_field_12, g_3_field_14, g_3_field_17, modemTxDoneInterruptEnable, g_5_field_2, g_5_field_3,
            g_5_field_4, g_5_field_5, g_5_field_10, g_5_field_11, g_5_field_12, g_5_field_14, g_5_field_17,
            modemSeqTxDoneFlag, g_7_field_2, g_7_field_3, g_7_field_5, g_7_field_10, g_7_field_11, g_7_field_12,
            g_7_field_14, g_7_field_17, modemSeqTxDoneInterruptEnable, g_9_field_2, g_9_field_3, g_9_field_4,
            g_9_field_5, g_9_field_10, g_9_field_11, g_9_field_12, g_9_field_14, g_9_field_17, g_25_field_3,
            g_25_field_4, g_217_field_7, g_217_field_8, g_217_field_9, g_218_field_1, g_218_field_2, g_222_field_1,
            g_56_field_4;
        private IValueRegisterField g_24_field_7, g_24_field_8, modemSyncWordBits, g_31_field_1, modemPreambleBases,
            modemPreambleBaseBits, g_213_field_1, g_214_field_1, g_215_field_1, g_216_field_1, g_11_field_3,
            g_56_field_1, g_56_field_2, g_56_field_3, g_56_field_6, g_57_field_1, g_57_field_2, g_57_field_3,
            g_57_field_4;
        private IEnumRegisterField<Enumeration_O> g_24_field_3;
        private IEnumRegisterField<Enumeration_M> g_24_field_4;
        private IEnumRegisterField<Enumeration_K> g_24_field_9;
        private IEnumRegisterField<MODEM_DemodulatorState> modemDemodulatorState;
        private IEnumRegisterField<Enumeration_N> g_56_field_7;

        /// <summary>
        /// At 250 kbit/s, each payload byte adds 32 µs.
        /// </summary>
        private const double MODEM_BitRate = 250_000;

        /// <summary>
        /// The values are the raw codes written into the demodulator state field.
        /// </summary>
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
