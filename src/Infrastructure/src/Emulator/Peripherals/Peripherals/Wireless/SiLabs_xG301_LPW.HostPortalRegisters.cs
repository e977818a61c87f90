using System.Collections.Generic;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Core.Structure.RegistersCollections;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.CPU;
using Pelvito.Renode.Peripherals.Miscellaneous.SiLabs;
using Pelvito.Renode.Peripherals.Network;
using Pelvito.Renode.Utilities;

namespace Pelvito.Renode.Peripherals.Wireless
{
    public partial class SiLabs_xG301_LPW : IBusPeripheral, IRadio, INetworkInterface, ISiLabs_ProtocolTimer, ISiLabs_PacketTraceSniffer
    {
        private DoubleWordRegisterCollection BuildHostPortalRegistersCollection()
        {
            var hostPortalRegistersMap = new Dictionary<long, DoubleWordRegister>
            {
                {0x04, new DoubleWordRegister(this)
                    .WithReservedBits(1, 31)
                    .WithFlag(0, name: "REG_E_2_FIELD_1", mode: FieldMode.Read | FieldMode.Write,
                        writeCallback: (_, value) =>
                        {
                            HOSTPORTAL_PowerUpRequest = value;
                        },
                        valueProviderCallback: _ => HOSTPORTAL_PowerUpRequest)
                },
                {0x08, new DoubleWordRegister(this)
                    .WithReservedBits(1, 31)
                    .WithFlag(0, name: "REG_E_3_FIELD_1", mode: FieldMode.Read,
                        valueProviderCallback: _ => HOSTPORTAL_PowerUpAck)
                },
                {0x14, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[0], name: "REG_E_6_FIELD_1")
                },
                {0x18, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[1], name: "REG_E_7_FIELD_1")
                },
                {0x1C, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[2], name: "REG_E_8_FIELD_1")
                },
                {0x20, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[3], name: "REG_E_9_FIELD_1")
                },
                {0x24, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[4], name: "REG_E_10_FIELD_1")
                },
                {0x28, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[5], name: "REG_E_11_FIELD_1")
                },
                {0x2C, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[6], name: "REG_E_12_FIELD_1")
                },
                {0x30, new DoubleWordRegister(this)
                    .WithValueField(0, 32, out field_152[7], name: "REG_E_13_FIELD_1")
                },
                {0x0C, new DoubleWordRegister(this)
                    .WithFlag(0, out field_150[0], name: "REG_E_4_FIELD_1")
                    .WithFlag(1, out field_150[1], name: "REG_E_4_FIELD_2")
                    .WithFlag(2, out field_150[2], name: "REG_E_4_FIELD_3")
                    .WithFlag(3, out field_150[3], name: "REG_E_4_FIELD_4")
                    .WithFlag(4, out field_150[4], name: "REG_E_4_FIELD_5")
                    .WithFlag(5, out field_150[5], name: "REG_E_4_FIELD_6")
                    .WithFlag(6, out field_150[6], name: "REG_E_4_FIELD_7")
                    .WithFlag(7, out field_150[7], name: "REG_E_4_FIELD_8")
                    .WithFlag(8, out field_150[8], name: "REG_E_4_FIELD_9")
                    .WithFlag(9, out field_150[9], name: "REG_E_4_FIELD_10")
                    .WithFlag(10, out field_150[10], name: "REG_E_4_FIELD_11")
                    .WithFlag(11, out field_150[11], name: "REG_E_4_FIELD_12")
                    .WithFlag(12, out field_150[12], name: "REG_E_4_FIELD_13")
                    .WithFlag(13, out field_150[13], name: "REG_E_4_FIELD_14")
                    .WithFlag(14, out field_150[14], name: "REG_E_4_FIELD_15")
                    .WithFlag(15, out field_150[15], name: "REG_E_4_FIELD_16")
                    .WithFlag(16, out field_150[16], name: "REG_E_4_FIELD_17")
                    .WithFlag(17, out field_150[17], name: "REG_E_4_FIELD_18")
                    .WithFlag(18, out field_150[18], name: "REG_E_4_FIELD_19")
                    .WithFlag(19, out field_150[19], name: "REG_E_4_FIELD_20")
                    .WithFlag(20, out field_150[20], name: "REG_E_4_FIELD_21")
                    .WithFlag(21, out field_150[21], name: "REG_E_4_FIELD_22")
                    .WithFlag(22, out field_150[22], name: "REG_E_4_FIELD_23")
                    .WithFlag(23, out field_150[23], name: "REG_E_4_FIELD_24")
                    .WithFlag(24, out field_150[24], name: "REG_E_4_FIELD_25")
                    .WithFlag(25, out field_150[25], name: "REG_E_4_FIELD_26")
                    .WithFlag(26, out field_150[26], name: "REG_E_4_FIELD_27")
                    .WithFlag(27, out field_150[27], name: "REG_E_4_FIELD_28")
                    .WithFlag(28, out field_150[28], name: "REG_E_4_FIELD_29")
                    .WithFlag(29, out field_150[29], name: "REG_E_4_FIELD_30")
                    .WithFlag(30, out field_150[30], name: "REG_E_4_FIELD_31")
                    .WithFlag(31, out field_150[31], name: "REG_E_4_FIELD_32")
                        .WithChangeCallback((_, __) => UpdateInterrupts())
                },
                {0x10, new DoubleWordRegister(this)
                    .WithFlag(0, out field_151[0], name: "REG_E_5_FIELD_1")
                    .WithFlag(1, out field_151[1], name: "REG_E_5_FIELD_2")
                    .WithFlag(2, out field_151[2], name: "REG_E_5_FIELD_3")
                    .WithFlag(3, out field_151[3], name: "REG_E_5_FIELD_4")
                    .WithFlag(4, out field_151[4], name: "REG_E_5_FIELD_5")
                    .WithFlag(5, out field_151[5], name: "REG_E_5_FIELD_6")
                    .WithFlag(6, out field_151[6], name: "REG_E_5_FIELD_7")
                    .WithFlag(7, out field_151[7], name: "REG_E_5_FIELD_8")
                    .WithFlag(8, out field_151[8], name: "REG_E_5_FIELD_9")
                    .WithFlag(9, out field_151[9], name: "REG_E_5_FIELD_10")
                    .WithFlag(10, out field_151[10], name: "REG_E_5_FIELD_11")
                    .WithFlag(11, out field_151[11], name: "REG_E_5_FIELD_12")
                    .WithFlag(12, out field_151[12], name: "REG_E_5_FIELD_13")
                    .WithFlag(13, out field_151[13], name: "REG_E_5_FIELD_14")
                    .WithFlag(14, out field_151[14], name: "REG_E_5_FIELD_15")
                    .WithFlag(15, out field_151[15], name: "REG_E_5_FIELD_16")
                    .WithFlag(16, out field_151[16], name: "REG_E_5_FIELD_17")
                    .WithFlag(17, out field_151[17], name: "REG_E_5_FIELD_18")
                    .WithFlag(18, out field_151[18], name: "REG_E_5_FIELD_19")
                    .WithFlag(19, out field_151[19], name: "REG_E_5_FIELD_20")
                    .WithFlag(20, out field_151[20], name: "REG_E_5_FIELD_21")
                    .WithFlag(21, out field_151[21], name: "REG_E_5_FIELD_22")
                    .WithFlag(22, out field_151[22], name: "REG_E_5_FIELD_23")
                    .WithFlag(23, out field_151[23], name: "REG_E_5_FIELD_24")
                    .WithFlag(24, out field_151[24], name: "REG_E_5_FIELD_25")
                    .WithFlag(25, out field_151[25], name: "REG_E_5_FIELD_26")
                    .WithFlag(26, out field_151[26], name: "REG_E_5_FIELD_27")
                    .WithFlag(27, out field_151[27], name: "REG_E_5_FIELD_28")
                    .WithFlag(28, out field_151[28], name: "REG_E_5_FIELD_29")
                    .WithFlag(29, out field_151[29], name: "REG_E_5_FIELD_30")
                    .WithFlag(30, out field_151[30], name: "REG_E_5_FIELD_31")
                    .WithFlag(31, out field_151[31], name: "REG_E_5_FIELD_32")
                        .WithChangeCallback((_, __) => UpdateInterrupts())
                },
            };

            return new DoubleWordRegisterCollection(this, hostPortalRegistersMap);
        }
    }
}
