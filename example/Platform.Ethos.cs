using Pelvito.Renode.Peripherals.ARM_Ethos;

namespace Pelvito.Example
{
    // The two NPUs; command streams and tensors are put into memory with the generic load/dump lines.
    public sealed partial class Platform
    {
        public ARM_EthosU55 EthosU55 { get; private set; }
        public ARM_EthosU85 EthosU85 { get; private set; }

        partial void AddEthos()
        {
            EthosU55 = new ARM_EthosU55(Machine, 256);
            EthosU85 = new ARM_EthosU85(Machine, 256);
            Register("ethosu55", EthosU55, 0x5010_0000);
            Register("ethosu85", EthosU85, 0x5020_0000);
        }
    }
}
