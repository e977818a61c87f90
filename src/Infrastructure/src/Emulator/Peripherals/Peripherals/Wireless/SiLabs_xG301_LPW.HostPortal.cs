using Pelvito.Renode.Core.Structure.Registers;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW
    {
        private readonly IFlagRegisterField[] field_150 = new IFlagRegisterField[32], field_151 = new IFlagRegisterField[32];
        private readonly IValueRegisterField[] field_152 = new IValueRegisterField[8];
        private bool HOSTPORTAL_PowerUpRequest;
        // the power-up acknowledge follows the request at once
        private bool HOSTPORTAL_PowerUpAck => HOSTPORTAL_PowerUpRequest;
    }
}
