using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        // CRC CTRL: configuration only, read by the FRC when it appends the CRC (CRC length = crcWidth + 1 bytes)
        private IValueRegisterField field_46;
        private IEnumRegisterField<CRC_Width> crcWidth;
        private IFlagRegisterField crcByteReverse;

        /// <summary>
        /// The enum value plus one is the byte count, so Width24 (2) appends 3 CRC bytes.
        /// </summary>
        public enum CRC_Width
        {
            Width8 = 0,
            Width16 = 1,
            Width24 = 2,
            Width32 = 3,
        }
    }
}
