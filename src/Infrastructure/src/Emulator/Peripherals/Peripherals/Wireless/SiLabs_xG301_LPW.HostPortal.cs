/*
 * Host portal state: 32 interrupt flag and enable slots, eight value fields, and a power-up
 * request that Reset clears.
 */
using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        /// <summary>
        /// Arrays of 32, one field for each bit of the flag and enable registers.
        /// </summary>
        private readonly IFlagRegisterField[] hostPortalInterruptFlags = new IFlagRegisterField[32], hostPortalInterruptEnables = new IFlagRegisterField[32];
        private readonly IValueRegisterField[] hostPortalValueFields = new IValueRegisterField[8];
        private bool HOSTPORTAL_PowerUpRequest;
        // the power-up acknowledge follows the request at once
        private bool HOSTPORTAL_PowerUpAck => HOSTPORTAL_PowerUpRequest;
    }
}
