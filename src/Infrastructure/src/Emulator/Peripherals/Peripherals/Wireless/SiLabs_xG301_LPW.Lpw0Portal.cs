using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private readonly IFlagRegisterField[] LPW0PORTAL_F4Flags = new IFlagRegisterField[32], LPW0PORTAL_F5Flags = new IFlagRegisterField[32];
        private readonly IValueRegisterField[] LPW0PORTAL_ValueFields = new IValueRegisterField[8];
        private bool LPW0PORTAL_PowerUpRequest;
        // the power-up acknowledge follows the request at once
        private bool LPW0PORTAL_PowerUpAck => LPW0PORTAL_PowerUpRequest;

        private enum LPW0PORTAL_Registers : long
        {
            Mode0PortalF2 = 0x04,
            Mode0PortalF3 = 0x08,
            Mode0PortalF4 = 0x0C,
            Mode0PortalF5 = 0x10,
            Mode0PortalF6 = 0x14,
            Mode0PortalF7 = 0x18,
            Mode0PortalF8 = 0x1C,
            Mode0PortalF9 = 0x20,
            Mode0PortalF10 = 0x24,
            Mode0PortalF11 = 0x28,
            Mode0PortalF12 = 0x2C,
            Mode0PortalF13 = 0x30,
        }
    }
}
