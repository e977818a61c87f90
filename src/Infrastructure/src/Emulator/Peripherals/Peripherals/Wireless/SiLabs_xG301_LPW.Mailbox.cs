using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private readonly IValueRegisterField[] rfMailboxMessages = new IValueRegisterField[4], fswMailboxMessages = new IValueRegisterField[4];
        private readonly IFlagRegisterField[] rfMailboxInterruptFlags = new IFlagRegisterField[4], rfMailboxInterruptEnables = new IFlagRegisterField[4],
            fswMailboxInterruptFlags = new IFlagRegisterField[4], fswMailboxInterruptEnables = new IFlagRegisterField[4];

        private enum RfMailboxRegisters : long
        {
            RfMessage0 = 0x00,
            RfMessage1 = 0x04,
            RfMessage2 = 0x08,
            RfMessage3 = 0x0C,
            RfInterruptFlags = 0x10,
            RfInterruptEnables = 0x14,
        }

        private enum FswMailboxRegisters : long
        {
            FswMessage0 = 0x00,
            FswMessage1 = 0x04,
            FswMessage2 = 0x08,
            FswMessage3 = 0x0C,
            FswInterruptFlags = 0x10,
            FswInterruptEnables = 0x14,
        }
    }
}
