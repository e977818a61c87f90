using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private void AGC_OnFrameReceived()
        {
            AGC_frameRssi = AGC_rssi = RxFrameRssi;
            AGC_frameRssiValid = AGC_rssiValid = true;
        }

        private void ResetAgc()
        {
            AGC_rssiValid = false;
            AGC_frameRssiValid = false;
            AGC_rssi = 0;
            AGC_frameRssi = 0;
        }

        private void OnRegA20Field1Write(bool oldValue, bool newValue)
        {
            if(!newValue)
            {
                return;
            }
            AGC_rssi = ChannelRssi;
            AGC_rssiValid = true;
            SetFlags(regA18Field1, regA44Field1);
            SetFlags(regA18Field5, regA44Field5);

            // the channel is busy when the measured energy reaches the CCA threshold (signed dBm)
            var busy = AGC_rssi >= (sbyte)regA9Field1.Value;
            regA3Field6.Value = busy;
            if(busy)
            {
                SetFlags(regA18Field2, regA44Field2);
            }
            else
            {
                SetFlags(regA18Field11, regA44Field11);
            }
            UpdateInterrupts();
        }

        // RSSI registers: integer dBm in [15:8] (two's complement), quarter dB in [7:6]; -128 dBm while not measured
        private ulong GetRegA6Field1Value(ulong value)
        {
            return 0;
        }

        private ulong GetRegA6Field2Value(ulong value)
        {
            return AGC_EncodeRssi(AGC_rssiValid, AGC_rssi);
        }

        private ulong GetRegA7Field1Value(ulong value)
        {
            return 0;
        }

        private ulong GetRegA7Field2Value(ulong value)
        {
            return AGC_EncodeRssi(AGC_frameRssiValid, AGC_frameRssi);
        }

        private static ulong AGC_EncodeRssi(bool valid, int dbm)
        {
            return valid ? (ulong)(dbm & 0xFF) : 0x80;
        }

        private IFlagRegisterField regA3Field6, regA18Field1, regA18Field2, regA18Field5, regA18Field9, regA18Field10,
            regA18Field11, regA19Field1, regA19Field2, regA19Field5, regA19Field9, regA19Field10, regA19Field11,
            regA44Field1, regA44Field2, regA44Field5, regA44Field9, regA44Field10, regA44Field11, regA45Field1, regA45Field2,
            regA45Field5, regA45Field9, regA45Field10, regA45Field11, regA42Field2, regA9Field6, regA15Field4;
        private IValueRegisterField regA42Field1, regA8Field3, regA9Field1, regA9Field2, regA9Field3, regA15Field2,
            regA46Field1, regA46Field2;
        private IEnumRegisterField<Enumeration_C> regA4Field4;
        private IEnumRegisterField<Enumeration_A> regA9Field4;
        private IEnumRegisterField<Enumeration_B> regA9Field5;

        private bool AGC_rssiValid;
        private int AGC_rssi;
        private bool AGC_frameRssiValid;
        private int AGC_frameRssi;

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
