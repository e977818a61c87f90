/*
 * LPW0 portal state: 32 interrupt flag and enable slots, eight value fields, and a power-up
 * request whose acknowledge equals it. Reset clears the request. UpdateInterrupts reads the
 * InterruptFlags and InterruptEnables offsets from the register map below to drive Lpw0PortalIRQ.
 */
using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private readonly IFlagRegisterField[] lpw0PortalInterruptFlags = new IFlagRegisterField[32], lpw0PortalInterruptEnables = new IFlagRegisterField[32];
        private readonly IValueRegisterField[] LPW0PORTAL_ValueFields = new IValueRegisterField[8];
        private bool LPW0PORTAL_PowerUpRequest;
        // the power-up acknowledge follows the request at once
        private bool LPW0PORTAL_PowerUpAck => LPW0PORTAL_PowerUpRequest;

        /// <summary>
        /// Offsets within the portal's block; the eight value registers are 4 bytes apart, from
        /// 0x14 to 0x30.
        /// </summary>
        private enum LPW0PORTAL_Registers : long
        {
            PowerUpRequest = 0x04,
            PowerUpAck = 0x08,
            InterruptFlags = 0x0C,
            InterruptEnables = 0x10,
            Value0 = 0x14,
            Value1 = 0x18,
            Value2 = 0x1C,
            Value3 = 0x20,
            Value4 = 0x24,
            Value5 = 0x28,
            Value6 = 0x2C,
            Value7 = 0x30,
        }
    }
}
