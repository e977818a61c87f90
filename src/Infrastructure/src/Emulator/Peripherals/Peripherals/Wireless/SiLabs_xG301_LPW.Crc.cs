using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        // CRC CTRL: configuration only, read by the FRC when it appends the CRC (CRC length = field_47 + 1 bytes)
        private IValueRegisterField field_46;
        private IEnumRegisterField<Enumeration_D> field_47;
        private IFlagRegisterField field_48;

        public enum Enumeration_D
        {
            Width8 = 0,
            Width16 = 1,
            Width24 = 2,
            Width32 = 3,
        }
    }
}
