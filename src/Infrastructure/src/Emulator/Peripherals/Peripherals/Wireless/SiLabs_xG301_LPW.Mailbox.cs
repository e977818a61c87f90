/*
 * Two mailboxes, RF and FSW, each with four message fields and four interrupt flag and enable
 * bits. Both use the same register layout. UpdateInterrupts reads each mailbox's InterruptFlags
 * and InterruptEnables offsets to drive RfMailboxIRQ and FswMailboxIRQ.
 */
using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private readonly IValueRegisterField[] rfMailboxMessages = new IValueRegisterField[4], fswMailboxMessages = new IValueRegisterField[4];
        private readonly IFlagRegisterField[] rfMailboxInterruptFlags = new IFlagRegisterField[4], rfMailboxInterruptEnables = new IFlagRegisterField[4],
            fswMailboxInterruptFlags = new IFlagRegisterField[4], fswMailboxInterruptEnables = new IFlagRegisterField[4];

        /// <summary>
        /// Four 32-bit messages at 0x00 to 0x0C, then flags at 0x10 and enables at 0x14.
        /// </summary>
        private enum RfMailboxRegisters : long
        {
            Message0 = 0x00,
            Message1 = 0x04,
            Message2 = 0x08,
            Message3 = 0x0C,
            InterruptFlags = 0x10,
            InterruptEnables = 0x14,
        }

        private enum FswMailboxRegisters : long
        {
            Message0 = 0x00,
            Message1 = 0x04,
            Message2 = 0x08,
            Message3 = 0x0C,
            InterruptFlags = 0x10,
            InterruptEnables = 0x14,
        }
    }
}
