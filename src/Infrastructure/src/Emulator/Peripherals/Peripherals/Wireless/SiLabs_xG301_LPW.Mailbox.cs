using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private readonly IValueRegisterField[] rfmailboxJ1 = new IValueRegisterField[4], fswmailboxJ1 = new IValueRegisterField[4];
        private readonly IFlagRegisterField[] rfmailboxJ5 = new IFlagRegisterField[4], rfmailboxJ6 = new IFlagRegisterField[4],
            fswmailboxJ5 = new IFlagRegisterField[4], fswmailboxJ6 = new IFlagRegisterField[4];

        private enum RfMailboxRegisters : long
        {
            RFREME_REG_J_1 = 0x00,
            RFREME_REG_J_2 = 0x04,
            RFREME_REG_J_3 = 0x08,
            RFREME_REG_J_4 = 0x0C,
            RFREME_REG_J_5 = 0x10,
            RFREME_REG_J_6 = 0x14,
        }

        private enum FsmMailboxRegisters : long
        {
            REG_J_1 = 0x00,
            REG_J_2 = 0x04,
            REG_J_3 = 0x08,
            REG_J_4 = 0x0C,
            REG_J_5 = 0x10,
            REG_J_6 = 0x14,
        }
    }
}
