/*
 * Models the AGC's RSSI and clear-channel state, kept in plain fields outside the register
 * collection. A received frame copies RxFrameRssi into both the current and the frame RSSI.
 * Writing 1 to RSSISTART samples ChannelRssi and compares it with the signed CCA threshold; the
 * result sets the busy or the clear flag pair. The RSSI register getters encode these fields on
 * each read. ResetAgc marks both values unmeasured, so they read -128 until set.
 */
using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private void AGC_OnFrameReceived()
        {
            // Both the current and the frame RSSI take the frame's value, so a later RSSI read
            // matches the last frame until the next RSSISTART.
            agcFrameRssi = agcRssi = RxFrameRssi;
            agcFrameRssiValid = agcRssiValid = true;
        }

        /// <summary>
        /// Marking both values invalid makes the RSSI registers read 0x80 (-128 dBm) after reset.
        /// </summary>
        private void ResetAgc()
        {
            agcRssiValid = false;
            agcFrameRssiValid = false;
            agcRssi = 0;
            agcFrameRssi = 0;
        }

        private void AGC_OnRssiStartWrite(bool oldValue, bool newValue)
        {
            // Only a write of 1 starts a measurement; a write of 0 changes nothing, whatever the
            // old value was.
            if(!newValue)
            {
                return;
            }
            agcRssi = ChannelRssi;
            agcRssiValid = true;
            SetFlags(regA18Field1, regA44Field1);
            SetFlags(regA18Field5, regA44Field5);

            // the channel is busy when the measured energy reaches the CCA threshold (signed dBm)
            var busy = agcRssi >= (sbyte)agcCcaThreshold.Value;
            // Example: a threshold field of 0xB5 is -75 as sbyte. ChannelRssi -100 is below it, so
            // the channel is clear; -60 would mark it busy.
            agcCcaBusy.Value = busy;
            if(busy)
            {
                SetFlags(agcCcaBusyFlag, agcSeqCcaBusyFlag);
            }
            else
            {
                SetFlags(agcCcaClearFlag, agcSeqCcaClearFlag);
            }
            // The IRQ lines are refreshed once, after every flag from this measurement is set.
            UpdateInterrupts();
        }

        // RSSI registers: integer dBm in [15:8] (two's complement), quarter dB in [7:6]; -128 dBm while not measured
        private ulong AGC_GetRssiFraction(ulong value)
        {
            // agcRssi holds whole dBm only, so the quarter-dB bits always read 0.
            return 0;
        }

        private ulong AGC_GetRssiInteger(ulong value)
        {
            // The written value argument is ignored; the result comes from the sampled RSSI state.
            return AGC_EncodeRssi(agcRssiValid, agcRssi);
        }

        private ulong AGC_GetFrameRssiFraction(ulong value)
        {
            return 0;
        }

        private ulong AGC_GetFrameRssiInteger(ulong value)
        {
            return AGC_EncodeRssi(agcFrameRssiValid, agcFrameRssi);
        }

        private static ulong AGC_EncodeRssi(bool valid, int dbm)
        {
            // Keeps the low byte in two's complement: -40 becomes 0xD8. An unmeasured value reads
            // 0x80, which is -128.
            return valid ? (ulong)(dbm & 0xFF) : 0x80;
        }

        private IFlagRegisterField agcCcaBusy, regA18Field1, agcCcaBusyFlag, regA18Field5, regA18Field9, regA18Field10,
            agcCcaClearFlag, regA19Field1, agcCcaBusyInterruptEnable, regA19Field5, regA19Field9, regA19Field10,
            agcCcaClearInterruptEnable, regA44Field1, agcSeqCcaBusyFlag, regA44Field5, regA44Field9, regA44Field10,
            agcSeqCcaClearFlag, regA45Field1, agcSeqCcaBusyInterruptEnable, regA45Field5, regA45Field9, regA45Field10,
            agcSeqCcaClearInterruptEnable, regA42Field2, regA9Field6, regA15Field4;
        private IValueRegisterField regA42Field1, regA8Field3, agcCcaThreshold, regA9Field2, regA9Field3, regA15Field2,
            regA46Field1, regA46Field2;
        private IEnumRegisterField<Enumeration_C> regA4Field4;
        private IEnumRegisterField<Enumeration_A> regA9Field4;
        private IEnumRegisterField<Enumeration_B> regA9Field5;

        private bool agcRssiValid;
        private int agcRssi;
        private bool agcFrameRssiValid;
        private int agcFrameRssi;

        private enum Enumeration_A
        {
            Value0 = 0,
        }

        private enum Enumeration_B
        {
            Value0 = 0,
        }

        private enum Enumeration_C
        {
            Idle = 0,
        }
    }
}
